/*
 * Three private MySQL-side operations for managing views: listing the views usable in a database,
 * reading an uploaded view script to suggest its names, and replacing or re-describing a stored
 * view. Each opens its own context from _mySQLEQQDbContext, rejects users whose LockoutEnabled is
 * set, calls EnsureDatabaseAssignment and requires an active database row before doing any work.
 * Uploaded bytes are decoded by Utility.ReadTextFromBinary and parsed by MySQLParserHelper, whose
 * result supplies the technical view name and any error messages. GetDatabaseNames then confines
 * the script to the chosen database. UpdateImportedViewMySQL runs the new script through _executor
 * and replays the stored script if that fails, before it saves the metadata row.
 */
using AutoMapper;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Helpers;
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Data.Entity;
using System.Text.RegularExpressions;
using System.Globalization;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMySQL : ManageViewRepositoryBase
    {
        #region GetViewsToUse
        /// <summary>
        /// Returns the active views whose SQLCatalog equals the selected database's name. When
        /// sqlExecId points at a saved query whose source view is not active, that view is appended
        /// as well, so the query's current source still appears in the list.
        /// </summary>
        private GetViewsToUseViewModel GetViewsToUseMySQL(CommonPELRIMEXRequestModel model, int sqlExecId, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                var userAccount = context.tqqaspnetusers.Where(s => s.Id == userId && (bool)!s.LockoutEnabled).FirstOrDefault();
                if (userAccount == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                // The assignment check runs after the user check and before the database row is
                // read, so it sees the raw DatabaseId from the request.
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var checkDB = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var getView = new GetViewsToUseViewModel();

                // The active status is found by matching the enum's description text against
                // StatusDescription. If no row has that text, the active-view list is never
                // assigned to Data.
                string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                var sttActive = context.tqqstatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                if (sttActive != null)
                {
                    // AsEnumerable materialises the rows first, so Mapper.Map runs in memory
                    // rather than being sent to the query provider for translation.
                    var lstView = context.tqqsqlviews.Where(a => a.SQLCatalog.Equals(checkDB.Database) && a.StatusId == sttActive.StatusId).AsEnumerable().Select(f => Mapper.Map<ViewToUseViewModel>(f)).ToList();
                    getView.Data = lstView;

                    foreach (var item in getView.Data)
                    {
                        // This issues one status lookup per listed view. Each item's ViewStatus
                        // comes from its own StatusId.
                        item.ViewStatus = context.tqqstatus.Where(a => a.StatusId == item.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                    }
                }

                // The saved query's FromObjectName names the view it reads from. An unknown
                // sqlExecId simply adds nothing.
                var query = context.tqqsqlexecs.Where(a => a.SQLExecId == sqlExecId).FirstOrDefault();
                if (query != null)
                {
                    var view = context.tqqsqlviews.Where(a => a.SQLName.Equals(query.FromObjectName)).FirstOrDefault();
                    // A view is appended only when its status differs from the active status, or
                    // when no active status exists. This keeps an active view from being listed
                    // twice, but the name lookup is not limited to the current catalog.
                    if (view != null && (sttActive == null || view.StatusId != sttActive.StatusId))
                    {
                        var viewToUseViewModel = Mapper.Map<ViewToUseViewModel>(view);
                        viewToUseViewModel.ViewStatus = context.tqqstatus.Where(a => a.StatusId == view.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                        getView.Data.Add(viewToUseViewModel);
                    }
                }
                return getView;
            }
        }
        #endregion

        #region GetImportViewInfoFromUploadFile
        /// <summary>
        /// Validates an uploaded script without writing anything. It returns the parsed technical
        /// name as SQLName and a readable ViewName derived from it.
        /// </summary>
        private ImportedViewInfoViewModel GetImportViewInfoFromUploadFileMySQL(ImportViewBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                var userAccount = context.tqqaspnetusers.Where(s => s.Id == userId && (bool)!s.LockoutEnabled).FirstOrDefault();
                if (userAccount == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                EnsureDatabaseAssignment(userId, model.UsingDatabaseId);

                var checkDB = context.tqqdatabases.Where(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var importedViewInfoViewModel = new ImportedViewInfoViewModel();
                // A null upload leaves the script empty, and that empty text is still handed to
                // the parser.
                string inputSQlScript = string.Empty;
                if (model.Data != null)
                {
                    inputSQlScript = Utility.ReadTextFromBinary(model.Data);
                }
                MySQLParserHelper parserHelper = new MySQLParserHelper(inputSQlScript);
                parserHelper.ParseFromScript();

                // The loop throws on its first element, so only the first parser error reaches the
                // caller.
                if (parserHelper.result.ErrorMsgs != null && parserHelper.result.ErrorMsgs.Count > 0)
                {
                    foreach (string element in parserHelper.result.ErrorMsgs)
                    {
                        throw new Exception(element);
                    }
                }
                else
                {
                    // 64 characters is the MySQL identifier length limit, and the name must fit it
                    // before it can become a view.
                    if (parserHelper.result.TechnicalImportedViewName.Length > 64)
                    {
                        throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                    }

                    IQueryable<tqqsqlview> isDuplicatedNameList;
                    // A positive SqlViewId means an existing row is being re-imported, so that row
                    // is excluded from the duplicate-name check.
                    if (model.SqlViewId > 0)
                    {
                        isDuplicatedNameList = context.tqqsqlviews.Where(a => a.SQLName.Equals(parserHelper.result.TechnicalImportedViewName) && a.SQLViewId != model.SqlViewId);
                    }
                    else
                    {
                        isDuplicatedNameList = context.tqqsqlviews.Where(a => a.SQLName.Equals(parserHelper.result.TechnicalImportedViewName));
                    }

                    if (isDuplicatedNameList.Count() > 0)
                    {
                        throw new Exception("This technical name already exists on either database or view management table.");
                    }

                    var db = context.tqqdatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                    if (db != null)
                    {
                        // Every database name that GetDatabaseNames finds in the script must equal
                        // db.Database, ignoring case and surrounding spaces. A script that names
                        // no database passes this check.
                        List<string> databaseNames = GetDatabaseNames(inputSQlScript);
                        foreach (var databaseName in databaseNames)
                        {
                            if (!databaseName.Trim().ToLower().Equals(db.Database.ToLower()))
                            {
                                throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", db.Database));
                            }
                        }

                        importedViewInfoViewModel.SQLName = parserHelper.result.TechnicalImportedViewName;
                        // This removes every occurrence of the marker in any casing, not only a
                        // leading one. For example, "vQQ_Sales_Orders_shop" becomes
                        // "_Sales_Orders_shop".
                        var rgxVQQ = new Regex("vQQ|vqq|vQq|vqQ|VQQ|VqQ|VQq|Vqq");
                        string viewNameStep1 = rgxVQQ.Replace(importedViewInfoViewModel.SQLName, "");
                        // The database name is escaped and anchored to the end, so only a trailing
                        // "_<database>" suffix is removed, in any casing. With database "shop",
                        // "_Sales_Orders_shop" becomes "_Sales_Orders", and after replacing
                        // underscores and trimming it becomes "Sales Orders".
                        var rgxDatabaseRepl = new Regex("_" + Regex.Escape(db.Database) + "$", RegexOptions.IgnoreCase);
                        string viewNameStep2 = rgxDatabaseRepl.Replace(viewNameStep1, "");
                        viewNameStep2 = viewNameStep2.Replace("_", " ").Trim();
                        // A fixed en-US culture with user overrides disabled makes the title
                        // casing independent of the server's settings. ToTitleCase leaves words
                        // that are entirely upper case unchanged.
                        CultureInfo cultureInfo = new CultureInfo("en-US", false);
                        TextInfo textInfo = cultureInfo.TextInfo;
                        importedViewInfoViewModel.ViewName = textInfo.ToTitleCase(viewNameStep2);
                    }
                }
                return importedViewInfoViewModel;
            }
        }
        #endregion

        #region UpdateImportedView
        /// <summary>
        /// With a non-empty upload, this replaces the database view and stores the new script.
        /// Without one, it only updates the descriptive fields and status of the existing row.
        /// </summary>
        private UpdateImportedViewViewModel UpdateImportedViewMySQL(ImportViewBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                var userAccount = context.tqqaspnetusers.Where(s => s.Id == userId && (bool)!s.LockoutEnabled).FirstOrDefault();
                if (userAccount == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                EnsureDatabaseAssignment(userId, model.UsingDatabaseId);

                var checkDB = context.tqqdatabases.Where(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var importedViewInfoViewModel = new UpdateImportedViewViewModel();

                // The row being edited must exist before the upload is even decoded. Its old
                // SQLName and ViewContent are needed for renaming checks and rollback.
                var updateView = context.tqqsqlviews.Where(a => a.SQLViewId == model.SqlViewId).FirstOrDefault();
                if (updateView == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                string inputSQlScript = string.Empty;
                if (model.Data != null)
                {
                    inputSQlScript = Utility.ReadTextFromBinary(model.Data);
                }
                // A null or empty upload takes the metadata-only branch further down.
                if (!string.IsNullOrEmpty(inputSQlScript))
                {
                    MySQLParserHelper parserHelper = new MySQLParserHelper(inputSQlScript);
                    parserHelper.ParseFromScript();

                    if (parserHelper.result.ErrorMsgs != null && parserHelper.result.ErrorMsgs.Count > 0)
                    {
                        foreach (string element in parserHelper.result.ErrorMsgs)
                        {
                            throw new Exception(element);
                        }
                    }
                    else
                    {
                        if (parserHelper.result.TechnicalImportedViewName.Length > 64)
                        {
                            throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                        }

                        var isDuplicatedNameList = context.tqqsqlviews.Where(a => a.SQLName.Equals(parserHelper.result.TechnicalImportedViewName) && a.SQLViewId != model.SqlViewId);
                        if (isDuplicatedNameList.Count() > 0)
                        {
                            throw new Exception("This technical name already exists on either database or view management table.");
                        }

                        // The rename comparison ignores case. A changed name is refused while any
                        // saved query still reads from the old name through FromObjectName.
                        if (!parserHelper.result.TechnicalImportedViewName.ToLower().Equals(updateView.SQLName.ToLower()))
                        {
                            // check the view is not used by any query
                            var queries = context.tqqsqlexecs.Where(a => a.FromObjectName.Equals(updateView.SQLName)).ToList();
                            if (queries.Count > 0)
                            {
                                throw new Exception("Some queries are using this view, you cannot change the view name in your new uploaded file.");
                            }
                        }

                        var db = context.tqqdatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                        if (db != null)
                        {
                            List<string> databaseNames = GetDatabaseNames(inputSQlScript);
                            foreach (var databaseName in databaseNames)
                            {
                                if (!databaseName.Trim().ToLower().Equals(db.Database.ToLower()))
                                {
                                    throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", db.Database));
                                }
                            }

                            // The old view in the EQQuery schema is dropped first, so the new
                            // script can create a view with the same name. Backticks are doubled
                            // to keep the name inside the quoted identifier.
                            _executor.ExecuteNonQuery(string.Format("DROP VIEW IF EXISTS `EQQuery`.`{0}`", (updateView.SQLName ?? string.Empty).Replace("`", "``")));
                            // The script is split with this pattern and each non-blank piece runs
                            // in order. When the pattern finds no match, Split returns the whole
                            // script as a single statement.
                            var statementSplitRegex = new Regex(@"^\s*\b;\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                            var subQueries = statementSplitRegex.Split(inputSQlScript);
                            try
                            {
                                foreach (var subQry in subQueries)
                                {
                                    if (subQry.Length > 0 && !string.IsNullOrEmpty(subQry.Trim()))
                                    {
                                        _executor.ExecuteNonQuery(subQry);
                                    }
                                }
                            }
                            catch
                            {
                                // restore the previous view from its stored script
                                _executor.ExecuteNonQuery(string.Format("DROP VIEW IF EXISTS `EQQuery`.`{0}`", (parserHelper.result.TechnicalImportedViewName ?? string.Empty).Replace("`", "``")));
                                // The stored ViewContent is split and replayed the same way as the
                                // new script. A null stored script replays nothing, which leaves
                                // no view behind.
                                foreach (var oldQry in statementSplitRegex.Split(updateView.ViewContent ?? string.Empty))
                                {
                                    if (oldQry.Length > 0 && !string.IsNullOrEmpty(oldQry.Trim()))
                                    {
                                        _executor.ExecuteNonQuery(oldQry);
                                    }
                                }
                                // The rethrow stops the method before the row is changed, so the
                                // stored metadata still describes the restored view. If the
                                // restore itself throws, that exception is the one that
                                // propagates.
                                throw;
                            }

                            // The row is updated only after every statement has succeeded.
                            // Catalog, schema and server are copied from the database row, not
                            // from the request.
                            updateView.SQLName = parserHelper.result.TechnicalImportedViewName;
                            updateView.ViewName = model.ViewName;
                            updateView.ViewContent = inputSQlScript;
                            updateView.SQLCatalog = db.Database;
                            updateView.SQLSchema = db.Schema;
                            updateView.SourceServerName = db.ServerInstance;
                            updateView.SQLTip = model.ViewTip;
                            updateView.SQLComment = model.ViewDescr;
                            updateView.DateLastChanged = DateTime.Now;
                            updateView.IsCreatedView = false;
                            // The status is matched by its enum description. When no row matches,
                            // StatusId keeps its previous value.
                            string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                            var allSavedStatus = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                            if (allSavedStatus != null)
                            {
                                updateView.StatusId = allSavedStatus.StatusId;
                            }

                            // ChangedBy records the user name of the caller, looked up again by
                            // Id. It is left unchanged if that lookup finds nothing.
                            var currentUser = context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                            if (currentUser != null)
                            {
                                updateView.ChangedBy = currentUser.UserName;
                            }

                            context.tqqsqlviews.Attach(updateView);
                            // Marking the entry Modified makes SaveChanges write every mapped
                            // column of the row, not only the fields assigned above.
                            context.Entry(updateView).State = EntityState.Modified;
                            context.SaveChanges();

                            importedViewInfoViewModel.IsSuccess = true;
                            importedViewInfoViewModel.ViewStatus = allSavedStatus.StatusDescription;
                            // The saved script is returned so the caller can show the content that
                            // is now stored.
                            importedViewInfoViewModel.ViewContent = updateView.ViewContent;

                        }
                    }
                }
                else
                {
                    // Only the descriptive fields, timestamp, status and ChangedBy change here.
                    // SQLName, ViewContent, catalog and IsCreatedView keep their stored values,
                    // and no SQL is executed against the view.
                    updateView.ViewName = model.ViewName;
                    updateView.SQLTip = model.ViewTip;
                    updateView.SQLComment = model.ViewDescr;
                    updateView.DateLastChanged = DateTime.Now;
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var allSavedStatus = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (allSavedStatus != null)
                    {
                        updateView.StatusId = allSavedStatus.StatusId;
                    }

                    var currentUser = context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                    if (currentUser != null)
                    {
                        updateView.ChangedBy = currentUser.UserName;
                    }

                    context.tqqsqlviews.Attach(updateView);
                    context.Entry(updateView).State = EntityState.Modified;
                    context.SaveChanges();

                    importedViewInfoViewModel.IsSuccess = true;
                    importedViewInfoViewModel.ViewStatus = allSavedStatus.StatusDescription;
                }

                // IsSuccess is set only on paths that saved the row. If the database row is not
                // found again in the script branch, an unset result is returned and nothing is
                // changed.
                return importedViewInfoViewModel;
            }
        }
        #endregion
    }
}
