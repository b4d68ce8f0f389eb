/*
 * Imports SQL Server view definitions uploaded as files, in four operations: a preview that works
 * out a view's names, creating a view, updating a view, and checking that paired define-clause
 * column types match. Each method opens its own entity context and first checks two things: the
 * user must exist without LockoutEnabled set, and the chosen database record must be active.
 * Failures are reported by throwing. Uploaded bytes become text through Utility.ReadTextFromBinary
 * and are parsed by MSSQLParserHelper.ParseImportView. The parsed name is checked against the
 * 128-character limit and the existing tQQSQLViews names, and every database named in the script
 * must be the chosen one. Create and update save the tQQSQLViews row and then run the script,
 * split on GO lines, inside one transaction.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        /// <summary>
        /// Writes nothing: it only validates the upload and returns the technical name plus a
        /// display name derived from it, using the same steps that CreateImportedViewMSSQL uses
        /// when it names a new row.
        /// </summary>
        private ImportedViewInfoViewModel GetImportViewInfoFromUploadFileMSSQL(ImportViewBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
            {
                // A user whose LockoutEnabled flag is true is treated the same as a missing user.
                var user = db.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();

                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Only an active database record passes; the later tqqDb lookups use the same id
                // without the IsActive filter.
                var database = db.tQQDatabases.Where(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive).FirstOrDefault();

                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                ImportedViewInfoViewModel viewInfo = new ImportedViewInfoViewModel();
                MSSQLParserHelper parser = new MSSQLParserHelper();
                string viewContent = Utility.ReadTextFromBinary(model.Data);
                MSSQLParserResult parseResult = parser.ParseImportView(viewContent);

                // Only the first parse error's message reaches the caller, because the loop throws
                // on its first pass.
                if (parseResult.ParseErrors != null && parseResult.ParseErrors.Count > 0)
                {
                    foreach (ParseError pErr in parseResult.ParseErrors)
                    {
                        throw new Exception(pErr.Message);
                    }
                }
                else
                {
                    // 128 characters is SQL Server's maximum identifier length.
                    if (parseResult.Visitor.TechnicalImportedViewName.Length > 128)
                    {
                        throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 128));
                    }

                    // The Count() check below runs as a query in the database; any row with this
                    // SQLName blocks the import.
                    var views = from a in db.tQQSQLViews
                                where a.SQLName.Equals(parseResult.Visitor.TechnicalImportedViewName)
                                select a;

                    // When a positive SqlViewId identifies a view being re-imported, that view's
                    // own row is excluded so it does not count as its own duplicate.
                    if (model.SqlViewId > 0)
                    {
                        views = from a in db.tQQSQLViews
                                where (a.SQLName.Equals(parseResult.Visitor.TechnicalImportedViewName) && a.SQLViewId != model.SqlViewId)
                                select a;
                    }

                    if (views.Count() > 0)
                    {
                        throw new Exception("This technical name already exists on either database or view management table.");
                    }

                    var tqqDb = db.tQQDatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                    if (tqqDb != null)
                    {
                        // Every database name GetDatabaseNames returns must equal the target
                        // database name after trimming, ignoring case; an empty list passes the
                        // check.
                        List<string> databaseNames = GetDatabaseNames(viewContent);

                        foreach (string name in databaseNames)
                        {
                            if (!name.Trim().ToLower().Equals(tqqDb.Database.ToLower()))
                            {
                                throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", tqqDb.Database));
                            }
                        }

                        // If tqqDb is not found, this block is skipped and viewInfo is returned
                        // with neither name set.
                        viewInfo.SQLName = parseResult.Visitor.TechnicalImportedViewName;
                        // The alternation covers all eight case spellings of "vqq" and removes
                        // every occurrence anywhere in the name, not just a prefix.
                        Regex rxSplit = new Regex("vQQ|vqq|vQq|vqQ|VQQ|VqQ|VQq|Vqq");
                        string temp = rxSplit.Replace(viewInfo.SQLName, "");

                        // Strips a trailing "_" plus the database name, ignoring case;
                        // Regex.Escape keeps characters in the database name from acting as
                        // pattern syntax.
                        var reg = new Regex("_" + Regex.Escape(tqqDb.Database) + "$", RegexOptions.IgnoreCase);
                        temp = reg.Replace(temp, "");

                        temp = temp.Replace("_", " ").Trim();
                        TextInfo _textInfo = new CultureInfo("en-US", false).TextInfo;

                        // Example with database "MyDb": "vQQ_sales_order_MyDb" becomes
                        // "_sales_order_MyDb", then "_sales_order", then "sales order" after the
                        // spaces and Trim, and finally "Sales Order". ToTitleCase leaves words
                        // that are entirely uppercase unchanged, so "SALES order" becomes "SALES
                        // Order".
                        viewInfo.ViewName = _textInfo.ToTitleCase(temp);
                    }
                }

                return viewInfo;
            }
        }

        /// <summary>
        /// Has two paths. When the upload has content, the script is parsed and validated, the old
        /// view is dropped, the row is rewritten and the new script is run. When there is no
        /// content, only the name, tip, comment, status and editor are updated.
        /// </summary>
        private UpdateImportedViewViewModel UpdateImportedViewMSSQL(ImportViewBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
            {
                var user = db.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();

                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var database = db.tQQDatabases.Where(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive).FirstOrDefault();

                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                UpdateImportedViewViewModel viewModel = new UpdateImportedViewViewModel();

                // The row to edit must exist before any content is read or parsed.
                var view = db.tQQSQLViews.Where(a => a.SQLViewId == model.SqlViewId).FirstOrDefault();
                if (view == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // A null Data leaves the content empty, which selects the metadata-only branch
                // below.
                string viewContent = string.Empty;
                if (model.Data != null)
                {
                    viewContent = Utility.ReadTextFromBinary(model.Data);
                }

                if (!string.IsNullOrEmpty(viewContent))
                {
                    MSSQLParserHelper parser = new MSSQLParserHelper();
                    MSSQLParserResult parseResult = parser.ParseImportView(viewContent);

                    if (parseResult.ParseErrors != null && parseResult.ParseErrors.Count > 0)
                    {
                        foreach (ParseError pErr in parseResult.ParseErrors)
                        {
                            throw new Exception(pErr.Message);
                        }
                    }
                    else
                    {
                        if (parseResult.Visitor.TechnicalImportedViewName.Length > 128)
                        {
                            throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 128));
                        }

                        // The row being edited is excluded, so re-uploading a view under its
                        // current name passes.
                        var views = from a in db.tQQSQLViews
                                    where (a.SQLName.Equals(parseResult.Visitor.TechnicalImportedViewName) && a.SQLViewId != model.SqlViewId)
                                    select a;

                        if (views.Count() > 0)
                        {
                            throw new Exception("This technical name already exists on either database or view management table.");
                        }

                        // if user wants to change view name
                        if (!parseResult.Visitor.TechnicalImportedViewName.ToLower().Equals(view.SQLName.ToLower()))
                        {
                            // The rename is blocked if any tQQSQLExecs row has FromObjectName
                            // equal to the old SQLName. The test above ignores case, so a change
                            // that only alters letter case does not count as a rename.
                            List<tQQSQLExec> execs = db.tQQSQLExecs.Where(a => a.FromObjectName.Equals(view.SQLName)).ToList();

                            if (execs.Count > 0)
                            {
                                throw new Exception(@"Some queries are using this view, you cannot change the view name in your new uploaded file.");
                            }
                        }

                        var tqqDb = db.tQQDatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                        if (tqqDb != null)
                        {
                            List<string> databaseNames = GetDatabaseNames(viewContent);

                            foreach (string name in databaseNames)
                            {
                                if (!name.Trim().ToLower().Equals(tqqDb.Database.ToLower()))
                                {
                                    throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", tqqDb.Database));
                                }
                            }

                            // The drop, the row update and the script batches all run inside this
                            // transaction; nothing is committed until Commit below, so an
                            // exception before that leaves the work uncommitted.
                            var transaction = db.Database.BeginTransaction();
                            // Closing brackets are doubled inside the bracketed identifier; for
                            // example, a name a]b becomes [dbo].[a]]b].
                            string quotedViewName = "[dbo].[" + view.SQLName.Replace("]", "]]") + "]";
                            // The quoted name is passed as @p0 for OBJECT_ID and also inlined,
                            // because DROP VIEW needs an identifier rather than a parameter. The
                            // old name is dropped because the new script may create the view under
                            // a different name.
                            db.Database.ExecuteSqlCommand(string.Format("IF  EXISTS (SELECT * FROM sys.views WHERE object_id = OBJECT_ID(@p0)) DROP VIEW {0}", quotedViewName), quotedViewName);

                            view.SQLName = parseResult.Visitor.TechnicalImportedViewName;
                            view.ViewName = model.ViewName;
                            view.ViewContent = viewContent;
                            view.SQLCatalog = tqqDb.Database;
                            view.SQLSchema = tqqDb.Schema;
                            view.SourceServerName = tqqDb.ServerInstance;
                            view.SQLTip = model.ViewTip;
                            view.SQLComment = model.ViewDescr;
                            view.DateLastChanged = DateTime.Now;
                            view.IsCreatedView = false;

                            // The status row is looked up by the description of
                            // Constants.Status.AllSaved; if no row matches, StatusId keeps its
                            // previous value.
                            string sttStr = Constants.Status.AllSaved.GetEnumDescription();
                            var status = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                            if (status != null)
                            {
                                view.StatusId = status.StatusId;
                            }

                            var usr = db.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                            if (usr != null)
                            {
                                view.ChangedBy = usr.UserName;
                            }

                            // Marking the whole entity Modified makes SaveChanges write every
                            // mapped column, not just the ones changed here.
                            db.tQQSQLViews.Attach(view);
                            db.Entry(view).State = System.Data.Entity.EntityState.Modified;
                            db.SaveChanges();

                            // GO is a client-side batch separator and is not valid T-SQL, so the
                            // script is split on any line whose first word is GO, ignoring case
                            // and leading whitespace. Each piece is then executed as its own
                            // command; GOTO does not match, because \b needs a word boundary after
                            // GO.
                            Regex regex = new Regex(@"^\s*\bGO\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                            string[] lines = regex.Split(viewContent);

                            foreach (string line in lines)
                            {
                                // Pieces made only of whitespace, such as the text after a final
                                // GO, are skipped.
                                if (line.Length > 0 && !string.IsNullOrEmpty(line.Trim()))
                                {
                                    db.Database.ExecuteSqlCommand(line);
                                }
                            }

                            transaction.Commit();

                            viewModel.IsSuccess = true;
                            viewModel.ViewStatus = status.StatusDescription;
                            // The returned content is the newly uploaded script just saved to the
                            // row.
                            viewModel.ViewContent = view.ViewContent;
                        }
                    }
                }
                else
                {
                    // Metadata-only path: SQLName, ViewContent and the database view are left as
                    // they are, and no transaction is opened.
                    view.ViewName = model.ViewName;
                    view.SQLTip = model.ViewTip;
                    view.SQLComment = model.ViewDescr;
                    view.DateLastChanged = DateTime.Now;

                    string sttStr = Constants.Status.AllSaved.GetEnumDescription();
                    var status = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (status != null)
                    {
                        view.StatusId = status.StatusId;
                    }

                    var usr = db.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                    if (usr != null)
                    {
                        view.ChangedBy = usr.UserName;
                    }

                    db.tQQSQLViews.Attach(view);
                    db.Entry(view).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();

                    viewModel.IsSuccess = true;
                    viewModel.ViewStatus = status.StatusDescription;
                }

                return viewModel;
            }
        }

        /// <summary>
        /// Creates a new row and then runs the uploaded script to build the view in the target
        /// database. The display name is derived with the same steps as the preview, and the new
        /// row's id is returned; if tqqDb is not found, nothing is created and the id stays unset.
        /// </summary>
        private CreateImportedViewViewModel CreateImportedViewMSSQL(ImportViewBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
            {
                var user = db.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();

                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var database = db.tQQDatabases.Where(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive).FirstOrDefault();

                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                CreateImportedViewViewModel createModel = new CreateImportedViewViewModel();
                MSSQLParserHelper parser = new MSSQLParserHelper();
                string viewContent = string.Empty;
                // With null Data the parser receives an empty string, and the result depends on
                // how it handles that input.
                if (model.Data != null)
                {
                    viewContent = Utility.ReadTextFromBinary(model.Data);
                }

                MSSQLParserResult parseResult = parser.ParseImportView(viewContent);

                if (parseResult.ParseErrors != null && parseResult.ParseErrors.Count > 0)
                {
                    foreach (ParseError pErr in parseResult.ParseErrors)
                    {
                        throw new Exception(pErr.Message);
                    }
                }
                else
                {
                    if (parseResult.Visitor.TechnicalImportedViewName.Length > 128)
                    {
                        throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 128));
                    }

                    // Unlike the update path, nothing is excluded here, so any existing row with
                    // this name blocks creation.
                    var views = from a in db.tQQSQLViews
                                where a.SQLName.Equals(parseResult.Visitor.TechnicalImportedViewName)
                                select a;

                    if (views.Count() > 0)
                    {
                        throw new Exception("This technical name already exists on either database or view management table.");
                    }

                    var tqqDb = db.tQQDatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                    if (tqqDb != null)
                    {
                        List<string> databaseNames = GetDatabaseNames(viewContent);

                        foreach (string name in databaseNames)
                        {
                            if (!name.Trim().ToLower().Equals(tqqDb.Database.ToLower()))
                            {
                                throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", tqqDb.Database));
                            }
                        }

                        tQQSQLView view = new tQQSQLView();

                        view.SQLName = parseResult.Visitor.TechnicalImportedViewName;
                        Regex rxSplit = new Regex("vQQ|vqq|vQq|vqQ|VQQ|VqQ|VQq|Vqq");
                        // These steps match the preview: for example, "vqq_Customer_List_MyDb" on
                        // database "MyDb" becomes the display name "Customer List".
                        view.ViewName = rxSplit.Replace(view.SQLName, "");

                        var reg = new Regex("_" + Regex.Escape(tqqDb.Database) + "$", RegexOptions.IgnoreCase);

                        view.ViewName = reg.Replace(view.ViewName, "");

                        view.ViewName = view.ViewName.Replace("_", " ").Trim();
                        TextInfo _textInfo = new CultureInfo("en-US", false).TextInfo;

                        view.ViewName = _textInfo.ToTitleCase(view.ViewName);
                        view.ViewContent = viewContent;
                        view.SQLCatalog = tqqDb.Database;
                        view.SQLSchema = tqqDb.Schema;
                        view.SourceServerName = tqqDb.ServerInstance;
                        view.SQLTip = model.ViewTip;
                        view.SQLComment = model.ViewDescr;
                        view.DateCreated = DateTime.Now;
                        view.DateLastChanged = DateTime.Now;
                        view.IsCreatedView = false;

                        string sttStr = Constants.Status.AllSaved.GetEnumDescription();
                        var status = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (status != null)
                        {
                            view.StatusId = status.StatusId;
                        }

                        // Both CreatedBy and ChangedBy come from the same user row; if that row is
                        // not found, both are left unset.
                        var usr = db.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                        if (usr != null)
                        {
                            view.CreatedBy = usr.UserName;
                            view.ChangedBy = usr.UserName;
                        }

                        // The transaction is opened only after all validation, so it covers just
                        // the insert and the script execution.
                        var transaction = db.Database.BeginTransaction();
                        db.tQQSQLViews.Add(view);
                        // Saving the row before the script runs means a failing batch throws
                        // before Commit, leaving both the insert and any earlier batches
                        // uncommitted.
                        db.SaveChanges();

                        Regex regex = new Regex(@"^\s*\bGO\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                        string[] lines = regex.Split(viewContent);

                        foreach (string line in lines)
                        {
                            if (line.Length > 0 && !string.IsNullOrEmpty(line.Trim()))
                            {
                                db.Database.ExecuteSqlCommand(line);
                            }
                        }

                        transaction.Commit();

                        // The id returned is the value on the entity after SaveChanges has stored
                        // it.
                        createModel.SQLViewId = view.SQLViewId;
                    }
                }

                return createModel;
            }
        }

        /// <summary>
        /// Checks each left/right column type pair in order and reports the first pair that does
        /// not match, stopping there. An empty Items list returns IsSuccess true with
        /// FailedItemIndex untouched.
        /// </summary>
        private DefineClauseDataTypeColumnViewModel CheckDefineClauseDataTypeMSSQL(DefineClauseDataTypeColumnsBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
            {
                var user = db.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();

                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var database = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();

                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                DefineClauseDataTypeColumnViewModel viewModel = new DefineClauseDataTypeColumnViewModel();
                // Starts as successful and is switched off only by the first incompatible pair.
                viewModel.IsSuccess = true;

                for (int i = 0; i < model.Items.Count; i++)
                {
                    // Reset for each pair, so a compatible earlier pair cannot excuse a later one.
                    bool bIsMinorType = false;

                    // Both datatypes must be the same
                    if (!model.Items[i].LeftDataType.Equals(model.Items[i].RightDataType))
                    {
                        // both are date types other than datetimeoffset
                        if (!model.Items[i].LeftDataType.Equals("datetimeoffset") && !model.Items[i].RightDataType.Equals("datetimeoffset"))
                        {
                            // Comparisons are ordinal and case-sensitive. Pairs whose names both
                            // contain "date", such as "date" and "datetime2", are accepted, but
                            // any pair with exactly "datetimeoffset" on one side, such as
                            // "datetime" with "datetimeoffset", is not accepted by this rule.
                            if (model.Items[i].LeftDataType.Contains("date") && model.Items[i].RightDataType.Contains("date"))
                            {
                                bIsMinorType = true;
                            }
                        }

                        // both are character types (char, varchar, nchar, nvarchar)
                        if (model.Items[i].LeftDataType.Contains("char") && model.Items[i].RightDataType.Contains("char"))
                        {
                            // Any two type names containing "char", such as "varchar" and "nchar",
                            // are accepted, whatever their lengths.
                            bIsMinorType = true;
                        }

                        if (!bIsMinorType)
                        {
                            // Example: items ("int","int"), ("int","bigint") give IsSuccess false
                            // and FailedItemIndex 1, and later items are not checked. Because the
                            // comparison is case-sensitive, "INT" against "int" also fails.
                            viewModel.IsSuccess = false;
                            viewModel.FailedItemIndex = i;
                            break;
                        }
                    }
                }

                return viewModel;
            }
        }
    }
}
