/*
 * Handles the MySQL side of view management: it updates or creates a view that the caller supplies
 * as an uploaded script, compares column data types and changes a view's status. Each method opens
 * its own MySQLEQQueryEntities context. It first requires a user whose LockoutEnabled flag is
 * false and an active tqqdatabase row, and throws a plain Exception when either is missing. Script
 * imports go through four steps in order: decode the uploaded bytes, validate them with
 * MySQLParserHelper, check the database names from GetDatabaseNames, then run the script blocks.
 * Only after those steps is the tqqsqlview row saved under the AllSaved status.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.IRepository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Text.RegularExpressions;
using System.Globalization;
using Constants = WelveRio.Helpers.Constants;
using MySql.Data.MySqlClient;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        /// <summary>
        /// Replaces the script, name and metadata of an existing view row. When new file content is
        /// given, the live view is dropped and the new script is run against MySQL before the row
        /// is saved. When no content is given, only the display fields are saved.
        /// </summary>
        private UpdateImportedViewViewModel UpdateImportedViewMySQL(ImportViewBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities db = new MySQLEQQueryEntities())
            {
                //1. Check if the supplied user exists (which means the request was sent by EagleEye application under that user) or has not been blocked yet.
                tqqaspnetuser user = db.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                //2. check if the database by this id is active
                tqqdatabase db0 = db.tqqdatabases.Where(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive).FirstOrDefault();
                if (db0 == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // IsSuccess stays at its default until a save completes, so any path that returns
                // without saving returns this unchanged model.
                UpdateImportedViewViewModel vm = new UpdateImportedViewViewModel();
                //3.try to get record based on this sqlviewid
                tqqsqlview view = db.tqqsqlviews.Where(a => a.SQLViewId == model.SqlViewId).FirstOrDefault();
                if (view == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // Null Data leaves the content empty, and empty content sends the update down the
                // metadata-only branch further below.
                string fileContent = string.Empty;
                //Ver 11.3.3.0 [START]: change to read text from binary
                if (model.Data != null)
                {
                    fileContent = Utility.ReadTextFromBinary(model.Data);
                }
                //Ver 11.3.3.0 [END]

                //4. Check if the input file is valid with mysql dialect.               
                if (!string.IsNullOrEmpty(fileContent))
                {
                    MySQLParserHelper parser = new MySQLParserHelper(fileContent);
                    parser.ParseFromScript();

                    if (parser.result.ErrorMsgs != null && parser.result.ErrorMsgs.Count > 0)
                    {
                        foreach (string msg in parser.result.ErrorMsgs)
                        {
                            // The throw leaves the loop on its first pass, so only the first
                            // parser error reaches the caller.
                            throw new Exception(msg);
                        }
                    }
                    else
                    {
                        //11.3.2.0
                        if (parser.result.TechnicalImportedViewName.Length > 64)
                        {
                            throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                        }

                        // Excluding this view's own id lets an upload keep its current name while
                        // still rejecting a name already held by any other view row.
                        IQueryable<tqqsqlview> is0 = from a in db.tqqsqlviews
                                                     where a.SQLName.Equals(parser.result.TechnicalImportedViewName) && a.SQLViewId != model.SqlViewId
                                                     select a;
                        if (is0.Count() > 0)
                        {
                            throw new Exception("This technical name already exists on either database or view management table.");
                        }

                        //update 11.3.4.2
                        //before save new file content, we check if any query is using this view or not.
                        //If yes, we will disallow changing to a new view name
                        tqqdatabase oldDatabase;
                        // The comparison ignores case. Renaming is blocked only when some
                        // tqqsqlexec row has a FromObjectName equal to the current SQLName, so a
                        // change of case alone never triggers the check.
                        if (!parser.result.TechnicalImportedViewName.ToLower().Equals(view.SQLName.ToLower()))
                        {
                            List<tqqsqlexec> relatedQueries = db.tqqsqlexecs.Where(a => a.FromObjectName.Equals(view.SQLName)).ToList();
                            if (relatedQueries.Count > 0)
                            {
                                throw new Exception("Some queries are using this view, you cannot change the view name in your new uploaded file.");
                            }
                        }

                        //end update

                        //5. Upload new file to the same database
                        //5a. Drop the current database enforce view using "DROP VIEW IF EXISTS"
                        oldDatabase = db.tqqdatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                        // If no row is found here, nothing is dropped, executed or saved, and vm
                        // is returned with IsSuccess still false.
                        if (oldDatabase != null)
                        {
                            //before execute new uploaded file, we must check if any create database command that does not point to this database exists
                            List<string> statementDbNames = GetDatabaseNames(fileContent);
                            foreach (string dbName in statementDbNames)
                            {
                                // Each database name referenced by the script must match the
                                // target database after trimming and ignoring case. For example, "
                                // Shop" passes against "shop", while "other" throws before
                                // anything is dropped.
                                if (!(dbName.Trim().ToLower()).Equals(oldDatabase.Database.ToLower()))
                                {
                                    throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", oldDatabase.Database));
                                }
                            }

                            // The old view is dropped by its stored name in the EQQuery schema
                            // before the new script runs, so a script that recreates the same name
                            // does not collide. Backticks inside the name are doubled so the whole
                            // name stays one quoted identifier.
                            db.Database.ExecuteSqlCommand(string.Format("DROP VIEW IF EXISTS `EQQuery`.`{0}`", view.SQLName.Replace("`", "``")));

                            //5b. Execute new uploaded file: each block must be separated by "CREATE VIEW".  Final block mut be ended with a semi-colon
                            Regex rg = new Regex(@"^\s*\b;\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                            // The script is split with the pattern above, and each piece that is
                            // not blank is sent as its own command.
                            string[] queryBlocks = rg.Split(fileContent);

                            // A failure in any block starts the restore path below. The row has
                            // not been changed yet at that point, so the stored metadata still
                            // describes the previous view.
                            try
                            {
                                foreach (string queryBlock in queryBlocks)
                                {
                                    if (queryBlock.Length > 0 && !string.IsNullOrEmpty(queryBlock.Trim()))
                                    {
                                        db.Database.ExecuteSqlCommand(queryBlock);
                                    }
                                }
                            }
                            catch
                            {
                                // restore the previous view from its stored script
                                db.Database.ExecuteSqlCommand(string.Format("DROP VIEW IF EXISTS `EQQuery`.`{0}`", (parser.result.TechnicalImportedViewName ?? string.Empty).Replace("`", "``")));
                                // The previous script is split and rerun with the same pattern as
                                // the new one. A null ViewContent becomes an empty string and so
                                // reruns nothing.
                                foreach (string oldBlock in rg.Split(view.ViewContent ?? string.Empty))
                                {
                                    if (oldBlock.Length > 0 && !string.IsNullOrEmpty(oldBlock.Trim()))
                                    {
                                        db.Database.ExecuteSqlCommand(oldBlock);
                                    }
                                }
                                // Rethrowing keeps the original execution error for the caller. If
                                // the restore commands fail themselves, their exception is raised
                                // instead.
                                throw;
                            }

                            // These assignments happen only after every block has run without
                            // error, so the row never names a view whose script failed.
                            view.SQLName = parser.result.TechnicalImportedViewName;
                            view.ViewName = model.ViewName;
                            view.ViewContent = fileContent;
                            view.SQLCatalog = oldDatabase.Database;
                            view.SQLSchema = oldDatabase.Schema;
                            view.SourceServerName = oldDatabase.ServerInstance;
                            //note: currentDb.Database is related to [database name], currentDb.Schema related to schema: [ms-sql, oracle], currentDb.Catalog is related to sql catalog
                            //so if database is mysql, schema = database, catalog = null
                            view.SQLTip = model.ViewTip;
                            view.SQLComment = model.ViewDescr;
                            view.DateLastChanged = DateTime.Now;
                            view.IsCreatedView = false;

                            // The AllSaved status row is found by matching its enum description
                            // text. If no row matches, StatusId keeps its previous value.
                            var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                            tqqstatu stt = db.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                            if (stt != null)
                            {
                                view.StatusId = stt.StatusId;
                            }
                            tqqaspnetuser a_user = db.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                            if (a_user != null)
                            {
                                view.ChangedBy = a_user.UserName;
                            }
                            db.tqqsqlviews.Attach(view);
                            // Setting the state to Modified marks every property as changed, so
                            // SaveChanges writes the whole row back.
                            db.Entry(view).State = EntityState.Modified;
                            db.SaveChanges();

                            vm.IsSuccess = true;
                            vm.ViewStatus = stt.StatusDescription; //11.3.2.1 update
                            // The stored script is echoed back only on this branch. The
                            // metadata-only branch leaves ViewContent unset.
                            vm.ViewContent = view.ViewContent;

                        }
                    }
                }
                else //if we only change view name only without changing content
                {
                    // This branch leaves SQLName, ViewContent and the live MySQL view untouched,
                    // and changes only display text, status and audit fields.
                    view.ViewName = model.ViewName;
                    view.SQLTip = model.ViewTip;
                    view.SQLComment = model.ViewDescr;
                    view.DateLastChanged = DateTime.Now;
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    tqqstatu stt = db.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stt != null)
                    {
                        view.StatusId = stt.StatusId;
                    }
                    tqqaspnetuser a_user = db.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                    if (a_user != null)
                    {
                        view.ChangedBy = a_user.UserName;
                    }
                    db.tqqsqlviews.Attach(view);
                    db.Entry(view).State = EntityState.Modified;
                    db.SaveChanges();

                    vm.IsSuccess = true;
                    vm.ViewStatus = stt.StatusDescription;
                }

                return vm;
            }
        }

        /// <summary>
        /// Runs a new view script against MySQL and inserts a tracking row for it. The display name
        /// is derived from the technical name, and the new row's id is returned. Unlike the update
        /// path, an empty upload is still passed to the parser.
        /// </summary>
        private CreateImportedViewViewModel CreateImportedViewMySQL(ImportViewBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities db = new MySQLEQQueryEntities())
            {
                tqqaspnetuser user = db.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                tqqdatabase db0 = db.tqqdatabases.Where(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive).FirstOrDefault();
                if (db0 == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                CreateImportedViewViewModel vm = new CreateImportedViewViewModel();

                string fileContent = string.Empty;
                //Ver 11.3.3.0 [START]: change to read text from binary
                if (model.Data != null)
                {
                    fileContent = Utility.ReadTextFromBinary(model.Data);
                }

                MySQLParserHelper parser = new MySQLParserHelper(fileContent);
                parser.ParseFromScript();

                if (parser.result.ErrorMsgs != null && parser.result.ErrorMsgs.Count > 0)
                {
                    foreach (string msg in parser.result.ErrorMsgs)
                    {
                        throw new Exception(msg);
                    }
                }
                else
                {
                    //11.3.2.0
                    if (parser.result.TechnicalImportedViewName.Length > 64)
                    {
                        throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                    }

                    // With no id to exclude here, a name held by any existing view row is
                    // rejected.
                    IQueryable<tqqsqlview> is0 = from a in db.tqqsqlviews
                                                 where a.SQLName.Equals(parser.result.TechnicalImportedViewName)
                                                 select a;
                    if (is0.Count() > 0)
                    {
                        throw new Exception("This technical name already exists on either database or view management table.");
                    }

                    tqqdatabase currentDb = db.tqqdatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                    // If the database row is missing, no script runs and the returned SQLViewId
                    // keeps its default value.
                    if (currentDb != null) //db not null
                    {
                        List<string> statementDbNames = GetDatabaseNames(fileContent);

                        foreach (string dbName in statementDbNames)
                        {
                            if (!(dbName.Trim().ToLower()).Equals(currentDb.Database.ToLower()))
                            {
                                throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", currentDb.Database));
                            }
                        }
                        Regex rg = new Regex(@"^\s*\b;\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                        string[] queryBlocks = rg.Split(fileContent);


                        // There is no restore step on this path. When a block throws, the blocks
                        // already run keep their effects and no tracking row is added.
                        foreach (string queryBlock in queryBlocks)
                        {
                            if (queryBlock.Length > 0 && !string.IsNullOrEmpty(queryBlock.Trim()))
                            {
                                db.Database.ExecuteSqlCommand(queryBlock);
                            }
                        }

                        tqqsqlview sql = new tqqsqlview();
                        sql.SQLName = parser.result.TechnicalImportedViewName;

                        // Every occurrence of "vqq", in any of its eight letter-case forms, is
                        // removed wherever it appears in the name. The next steps strip a trailing
                        // "_<database>" ignoring case, turn underscores into spaces and title-case
                        // the result. For example, with database "shop", "vQQ_order_totals_shop"
                        // becomes "_order_totals_shop", then "_order_totals", then "order totals",
                        // and finally "Order Totals".
                        Regex rg0 = new Regex("vQQ|vqq|vQq|vqQ|VQQ|VqQ|VQq|Vqq");
                        sql.ViewName = rg0.Replace(sql.SQLName, "");

                        Regex rg1 = new Regex("_" + Regex.Escape(currentDb.Database) + "$", RegexOptions.IgnoreCase);
                        sql.ViewName = rg1.Replace(sql.ViewName, "");

                        sql.ViewName = sql.ViewName.Replace("_", " ").Trim();

                        // A fixed en-US TextInfo keeps the title-casing independent of the
                        // server's culture. ToTitleCase leaves words written entirely in capitals
                        // unchanged.
                        TextInfo ti0 = new CultureInfo("en-US", false).TextInfo;
                        sql.ViewName = ti0.ToTitleCase(sql.ViewName);

                        sql.ViewContent = fileContent;
                        sql.SQLCatalog = currentDb.Database;
                        sql.SQLSchema = currentDb.Schema;
                        sql.SourceServerName = currentDb.ServerInstance;
                        //note: currentDb.Database is related to [database name], currentDb.Schema related to schema: [ms-sql, oracle], currentDb.Catalog is related to sql catalog
                        //so if database is mysql, schema = database, catalog = null
                        sql.SQLTip = model.ViewTip;
                        sql.SQLComment = model.ViewDescr;
                        sql.DateCreated = DateTime.Now;
                        sql.DateLastChanged = DateTime.Now;
                        sql.IsCreatedView = false;

                        var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                        tqqstatu stt = db.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (stt != null)
                        {
                            sql.StatusId = stt.StatusId;
                        }
                        // Both audit fields take the user's name. If the lookup finds no user,
                        // CreatedBy and ChangedBy are left unset.
                        tqqaspnetuser a_user = db.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                        if (a_user != null)
                        {
                            sql.CreatedBy = a_user.UserName;
                            sql.ChangedBy = a_user.UserName;
                        }
                        db.tqqsqlviews.Add(sql);
                        db.SaveChanges();

                        // The id is read after SaveChanges, so the value assigned when the row was
                        // inserted is the one returned.
                        vm.SQLViewId = sql.SQLViewId;
                    }
                }


                return vm;
            }
        }

        /// <summary>
        /// Checks paired left and right column data types and reports the index of the first pair
        /// whose types are not compatible. Only the user and database checks touch the context.
        /// </summary>
        private DefineClauseDataTypeColumnViewModel CheckDefineClauseDataTypeMySQL(DefineClauseDataTypeColumnsBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities db = new MySQLEQQueryEntities())
            {
                //1. Check if the supplied user exists (which means the request was sent by EagleEye application under that user) or has not been blocked yet.
                tqqaspnetuser user = db.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                //2. check if the database by this id is active
                tqqdatabase db0 = db.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (db0 == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                DefineClauseDataTypeColumnViewModel vm = new DefineClauseDataTypeColumnViewModel();
                vm.IsSuccess = true;
                // A pair passes when its two type strings are equal, or when both contain "char",
                // or when both contain "date" and neither is exactly "datetimeoffset". For
                // example, "varchar"/"char" and "date"/"datetime" pass, while "int"/"bigint"
                // fails. The checks use case-sensitive ordinal comparison, and an empty Items list
                // returns success.
                for (var i = 0; i < model.Items.Count; i++)
                {
                    bool isSimilar = false;
                    if (!model.Items[i].LeftDataType.Equals(model.Items[i].RightDataType))
                    {
                        if (!model.Items[i].LeftDataType.Equals("datetimeoffset") && !model.Items[i].RightDataType.Equals("datetimeoffset"))
                        {
                            if (model.Items[i].LeftDataType.Contains("date") && model.Items[i].RightDataType.Contains("date"))
                            {
                                isSimilar = true;
                            }
                        }

                        if (model.Items[i].LeftDataType.Contains("char") && model.Items[i].RightDataType.Contains("char"))
                        {
                            isSimilar = true;
                        }

                        // The loop stops at the first incompatible pair, so FailedItemIndex holds
                        // the lowest failing index and later pairs are never checked.
                        if (!isSimilar)
                        {
                            vm.IsSuccess = false;
                            vm.FailedItemIndex = i;
                            break;
                        }
                    }

                }

                return vm;
            }
        }

        /// <summary>
        /// Moves a view to a new status, subject to rules about the current status and the license
        /// limit. It records who made the change and when, and reports whether anything was saved.
        /// </summary>
        private BooleanViewModel UpdateViewStatusMySQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities db = new MySQLEQQueryEntities())
            {
                //1. Check if the supplied user exists (which means the request was sent by EagleEye application under that user) or has not been blocked yet.
                tqqaspnetuser user = db.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                //2. check if the database by this id is active
                tqqdatabase db0 = db.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (db0 == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                //3.try to get record based on this sqlviewid
                IQueryable<tqqsqlview> is0 = from s in db.tqqsqlviews
                                             where s.SQLViewId == model.SQLViewId
                                             select s;
                if (is0 == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // The query is executed only at this point. FirstOrDefault yields null when no
                // view has the given id.
                tqqsqlview updatedObj = (from s in is0 select s).FirstOrDefault();
                if (updatedObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                BooleanViewModel vm = new BooleanViewModel(false);
                tqqstatu oldSt = db.tqqstatus.Where(a => a.StatusId == updatedObj.StatusId).FirstOrDefault();
                tqqstatu newSt = db.tqqstatus.Where(a => a.StatusId == model.NewStatusId).FirstOrDefault();
                // If either status id has no row, the status-transition rules are skipped. The
                // audit fields below are still updated and saved.
                if (oldSt != null && newSt != null)
                {
                    #region Check transaction status
                    //11.3.2.1 
                    var InProcessStatusText = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var AllSavedStatusText = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var VoidStatusText = Utility.GetEnumDescription(Constants.Status.Void);

                    List<string> sts = new List<string>()
                    {
                        InProcessStatusText,AllSavedStatusText,VoidStatusText
                    };
                    // Any(...Contains) is true when the current status description contains any of
                    // the three texts as a substring. In that case the method returns false
                    // without saving anything.
                    if (!sts.Any(oldSt.StatusDescription.Contains)) //[current status] can never be [InProcess],[AllSaved] and [VoidStatus]
                    {
                        //If curent status is [AllSaved] and new status is [Active] -> need to check if there is [Active] limitation  policy for this database
                        if (newSt.StatusDescription.Equals(Utility.GetEnumDescription(Constants.Status.Active)))
                        {
                            bool exceedLimit = LicenseHelper.IsExceedActiveView(db0.Database);
                            if (exceedLimit)
                            {
                                throw new Exception(string.Format("Number of active views is exceeded license limitation."));
                            }
                        }

                        // Only the id is copied. The status row itself is not attached to the
                        // view.
                        updatedObj.StatusId = newSt.StatusId;
                    }
                    else
                    {
                        vm.IsSuccess = false;
                        return vm;
                    }
                    #endregion
                }

                updatedObj.ChangedBy = user.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                db.tqqsqlviews.Attach(updatedObj);
                db.Entry(updatedObj).State = EntityState.Modified;
                // Success means SaveChanges reported at least one affected entry. A save that
                // changes nothing returns false.
                vm.IsSuccess = (db.SaveChanges() > 0);

                return vm;
            }
        }

    }
}
