/*
 * Provides the SQL Server versions of three view-management operations: importing a view script,
 * checking column data-type compatibility and changing a view's status. Each one opens a fresh
 * context from the factory, rejects users who are missing or have LockoutEnabled set, calls
 * EnsureDatabaseAssignment, and requires an active tQQDatabases row before doing its work. The
 * import parses the uploaded script and validates the view's technical name. It then saves a
 * tQQSQLView row and runs the script through _executor batch by batch, removing that row again if
 * a batch throws. The status update changes status only when the view's current status is not
 * in-process, all-saved or void.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMSSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Returns a model whose SQLViewId is the new management row's key; if the second database
        /// lookup finds nothing, it returns the model with SQLViewId unset and saves nothing.
        /// </summary>
        private CreateImportedViewViewModel CreateImportedViewMSSQL(ImportViewBindingModel model, string userId)
        {
            using (var db = _sQLServerPELRIMEXDbContext.Create())
            {
                var user = db.tQQAspNetUsers.Where(s => s.Id == userId
                                                && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // ensure user has access to the database
                EnsureDatabaseAssignment(userId, model.UsingDatabaseId);

                var db1 = db.tQQDatabases.Where(s => s.DatabaseId == model.UsingDatabaseId
                                                && s.IsActive == true).FirstOrDefault();
                if (db1 == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                CreateImportedViewViewModel created = new CreateImportedViewViewModel();

                var helper = new MSSQLParserHelper();
                string query = string.Empty;
                // With no uploaded data the parser receives an empty string.
                if (model.Data != null)
                {
                    query = Utility.ReadTextFromBinary(model.Data);
                }
                var parseResult = helper.ParseImportView(query);
                if (parseResult.ParseErrors != null && parseResult.ParseErrors.Count > 0)
                {
                    // The throw inside the loop means only the first parse error ever reaches the
                    // caller.
                    foreach (ParseError error in parseResult.ParseErrors)
                    {
                        throw new Exception(error.Message);
                    }
                }
                else
                {
                    // 128 characters is the SQL Server limit for an identifier, so a longer name
                    // could never be created as a view.
                    if (parseResult.Visitor.TechnicalImportedViewName.Length > 128)
                    {
                        throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 128));
                    }

                    // This duplicate check looks only at SQLName in the management table, using
                    // the database's collation for the comparison.
                    var checkviewname = db.tQQSQLViews.Where(a => a.SQLName.Equals(parseResult.Visitor.TechnicalImportedViewName));
                    if (checkviewname.Count() > 0)
                    {
                        throw new Exception("This technical name already exists on either database or view management table.");
                    }

                    var checkdatabase = db.tQQDatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                    if (checkdatabase != null)
                    {
                        // Every database name found in the script must match this database's name
                        // after trimming and ignoring case; the first mismatch aborts before
                        // anything is saved.
                        var names = GetDatabaseNames(query);
                        foreach (var name in names)
                        {
                            if (!name.Trim().ToLower().Equals(checkdatabase.Database.ToLower()))
                            {
                                throw new Exception($"Create view failed! You cannot create view outside of {checkdatabase.Database} database.");
                            }
                        }

                        // insert to modeling view management table
                        var importedView = new tQQSQLView();
                        importedView.SQLName = parseResult.Visitor.TechnicalImportedViewName;

                        // this code below is used to
                        // replace all uppercase occurence of vQQ,VQQ,VqQ,vQq,...
                        Regex r = new Regex("vQQ|vqq|vQq|vqQ|VQQ|VqQ|VQq|Vqq");
                        // The pattern removes the prefix wherever it occurs in the name, not only
                        // at the start.
                        importedView.ViewName = r.Replace(importedView.SQLName, "");

                        // replace all "_databasename" occurence regardless of their letter cases (upper/lowercase)
                        Regex rdb = new Regex($"_{Regex.Escape(checkdatabase.Database)}$", RegexOptions.IgnoreCase);
                        // The trailing $ anchor means only a suffix is removed; the same text in
                        // the middle of the name is kept.
                        importedView.ViewName = rdb.Replace(importedView.ViewName, "");

                        // change all "_" (underscore) to " " (space)
                        importedView.ViewName = importedView.ViewName.Replace("_", " ").Trim();

                        // change the first letter of words to upper case (title case)
                        System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("en-US", false);
                        System.Globalization.TextInfo textInfo = cultureInfo.TextInfo;
                        // Trace for database "Shop" and SQLName "vqq_order_totals_Shop": the
                        // prefix is removed to give "_order_totals_Shop", the suffix to give
                        // "_order_totals", and underscores plus Trim give "order totals", which
                        // becomes "Order Totals". ToTitleCase leaves words that are entirely upper
                        // case as they are.
                        importedView.ViewName = textInfo.ToTitleCase(importedView.ViewName);

                        importedView.ViewContent = query;
                        importedView.SQLCatalog = checkdatabase.Database;
                        importedView.SQLSchema = checkdatabase.Schema;

                        importedView.SourceServerName = checkdatabase.ServerInstance;
                        importedView.SQLTip = model.ViewTip;
                        importedView.SQLComment = model.ViewDescr;
                        importedView.DateCreated = DateTime.Now;
                        importedView.DateLastChanged = DateTime.Now;
                        importedView.IsCreatedView = false;
                        // If no status row has this description, StatusId keeps its default value.
                        string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                        var status = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if(status != null)
                        {
                            importedView.StatusId = status.StatusId;
                        }
                        var createdUser = db.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                        if(createdUser != null)
                        {
                            importedView.CreatedBy = createdUser.UserName;
                            importedView.ChangedBy = createdUser.UserName;
                        }
                        db.tQQSQLViews.Add(importedView);
                        // The row is committed before the script runs, so the catch below can
                        // delete it by its generated key if execution fails.
                        db.SaveChanges();

                        // execute string query
                        var parametrized = new Regex("^\\s*\\bGO\\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        var createScripts = parametrized.Split(query);
                        try
                        {
                            foreach (string script in createScripts)
                            {
                                // Whitespace-only segments, such as the text after a final GO, are
                                // not sent to the server.
                                if ((script.Length > 0) && (!string.IsNullOrEmpty(script.Trim())))
                                {
                                    _executor.ExecuteNonQuery(script);
                                }
                            }
                        }
                        catch
                        {
                            // Only the management row is undone here; any batches that ran before
                            // the failing one remain applied on the server.
                            db.tQQSQLViews.Remove(importedView);
                            db.SaveChanges();
                            throw;
                        }

                        created.SQLViewId = importedView.SQLViewId;
                    }
                }

                return created;
            }
        }

        /// <summary>
        /// Checks column pairs in order and stops at the first incompatible one. For items
        /// [int,int], [varchar,nvarchar], [int,bigint] the result is IsSuccess false with
        /// FailedItemIndex 2. An empty Items list returns success.
        /// </summary>
        private DefineClauseDataTypeColumnViewModel CheckDefineClauseDataTypeMSSQL(DefineClauseDataTypeColumnsBindingModel model, string userId)
        {
            using (var db = _sQLServerPELRIMEXDbContext.Create())
            {
                var user = db.tQQAspNetUsers.Where(s => s.Id == userId
                                                && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // ensure user has access to the database
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var db1 = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId
                                                && s.IsActive == true).FirstOrDefault();
                if (db1 == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                DefineClauseDataTypeColumnViewModel result = new DefineClauseDataTypeColumnViewModel();
                result.IsSuccess = true;
                for (int i = 0; i < model.Items.Count; i++)
                {
                    bool match = false;
                    // The comparison is ordinal and case-sensitive, so "INT" and "int" go on to
                    // the compatibility rules.
                    if (!model.Items[i].LeftDataType.Equals(model.Items[i].RightDataType))
                    {
                        // datetimeoffset is not treated as compatible with other date types
                        if(!(model.Items[i].LeftDataType.Equals("datetimeoffset") || model.Items[i].RightDataType.Equals("datetimeoffset")))
                        {
                            // date <--> datetime
                            if((model.Items[i].LeftDataType.Contains("date") && model.Items[i].RightDataType.Contains("date")))
                            {
                                match = true;
                            }
                        }
                        // Any two character types match, for example "varchar" with "nchar"; other
                        // differing pairs such as "int" and "bigint" fail.
                        if(model.Items[i].LeftDataType.Contains("char") && model.Items[i].RightDataType.Contains("char"))
                        {
                            match = true;
                        }
                        
                        if(!match)
                        {
                            result.IsSuccess = false;
                            result.FailedItemIndex = i;
                            break;
                        }
                    }
                }

                return result;
            }
        }
        /// <summary>
        /// Returns false without saving when the current status blocks the change. Otherwise it may
        /// set the new status, always stamps ChangedBy and DateLastChanged, and reports whether
        /// SaveChanges wrote any rows.
        /// </summary>
        private BooleanViewModel UpdateViewStatusMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var db = _sQLServerPELRIMEXDbContext.Create())
            {
                var user = db.tQQAspNetUsers.Where(s => s.Id == userId
                                                 && s.LockoutEnabled == false).FirstOrDefault();

                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // ensure user has access to the database
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var db1 = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId
                                                && s.IsActive == true).FirstOrDefault();
                if (db1 == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The view must belong to the catalog and schema of the database named in the
                // request, not just match by id.
                var updatedObj = db.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == db1.Database && s.SQLSchema == db1.Schema);
                if (updatedObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var updatingObj = updatedObj.FirstOrDefault();
                if (updatingObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                var succeed = new BooleanViewModel(false);

                var oldStatus = db.tQQStatus.FirstOrDefault(a => a.StatusId == updatingObj.StatusId);
                var newStatus = db.tQQStatus.FirstOrDefault(a => a.StatusId == model.NewStatusId);
                // If either status id is unknown, the status stays unchanged but the audit fields
                // below are still updated and saved.
                if (oldStatus != null && newStatus != null)
                {
                    string sttInPro = Utility.GetEnumDescription(Constants.Status.InProcess);
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    string sttVoid = Utility.GetEnumDescription(Constants.Status.Void);
                    var statuses = new List<string> { sttInPro, sttStr, sttVoid };
                    // This is a substring test: any current status whose description contains one
                    // of these three descriptions blocks the change.
                    if (!statuses.Any(oldStatus.StatusDescription.Contains))
                    {
                        // do licensing checking first before enabling view
                        if (newStatus.StatusDescription.Equals(Utility.GetEnumDescription(Constants.Status.Active)))
                        {
                            // The license limit is checked only when moving to Active, and before
                            // the new status is assigned, so an exceeded limit leaves the row
                            // untouched.
                            bool exceedActiveview = _licenseHelperWrapper.IsExceedActiveView(db1.Database);
                            if (exceedActiveview)
                            {
                                throw new Exception("Number of active views is exceeded license limitation.");
                            }
                        }

                        updatingObj.StatusId = newStatus.StatusId;
                    }
                    else
                    {
                        succeed.IsSuccess = false;
                        return succeed;
                    }
                }

                // mandatory update
                updatingObj.ChangedBy = user.UserName;
                updatingObj.DateLastChanged = DateTime.Now;

                db.tQQSQLViews.Attach(updatingObj);
                // Marking the entity Modified makes Entity Framework write all of its columns, not
                // only the ones changed above.
                db.Entry(updatingObj).State = EntityState.Modified;

                // SaveChanges returns the number of affected rows, so success means at least one
                // row was written.
                succeed.IsSuccess = (db.SaveChanges() > 0);

                return succeed;
            }
        }
    }
}
