using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryPostgreSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Update views uploaded by excel_fdw extension on PostgreSQL.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private UpdateImportedViewViewModel UpdateImportedViewPostgreSQL(ImportViewBindingModel model, string userId)
        {
            using (var ctx = _postgreSQLEQQDbContext.Create())
            {
                // Only users whose LockoutEnabled flag is false may update; a locked-out user is
                // rejected before any other check.
                tQQAspNetUser user = ctx.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.UsingDatabaseId);

                //check if selected database id is found
                var tdb = ctx.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive == true);
                if (tdb == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                //create sql view DTO to display view upload status widget 
                var updateSqlViewVm = new UpdateImportedViewViewModel();

                //check if sql view is found
                tQQSQLView view = ctx.tQQSQLViews.FirstOrDefault(a => a.SQLViewId == model.SqlViewId);
                if (view==null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View")); 
                }

                string utf8EncodedScript = string.Empty;
                if (model.Data != null)
                {
                    utf8EncodedScript = Utility.ReadTextFromBinary(model.Data);
                }

                // With no file, or a file that reads as empty text, only the descriptive fields
                // are updated and the database objects are left untouched.
                if (string.IsNullOrEmpty(utf8EncodedScript) == false)
                {
                    //parse content to view script object
                    var helper = new Helpers.PostgreSQLParserHelper(utf8EncodedScript);
                    helper.ParseFromScript();

                    // The first parser message aborts the call, so later messages are not
                    // reported.
                    if (helper.result.ErrorMsgs != null && helper.result.ErrorMsgs.Count > 0)
                    {
                        foreach (var msg in helper.result.ErrorMsgs)
                        {
                            throw new Exception(msg);
                        }
                    }
                    else
                    {
                        //check if postgresql view object name greater than 64 chars
                        if (helper.result.TechnicalImportedViewName.Length > 64)
                        {
                            throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                        }

                        // The view being updated is excluded, so re-uploading a script with its
                        // current technical name is allowed.
                        var findExistingUploadedView = ctx.tQQSQLViews.Where(a =>
                            a.SQLName.Equals(helper.result.TechnicalImportedViewName) && a.SQLViewId != model.SqlViewId);

                        if (findExistingUploadedView.Count() > 0)
                        {
                            throw new Exception("This technical name already exists on either database or view management table.");
                        }

                        //If the new updated file has different view name compare to the old view record, we should ensure the old view is not using by any query.
                        //Otherwise, the query will be broken.
                        //If the old technial view name and new technical name is not the same name, this might be a problem.
                        if (helper.result.TechnicalImportedViewName.ToLower().Equals(view.SQLName.ToLower()) == false)
                        {
                            //check if this view is being referenced by other source query.
                            var referencedSqlResults = ctx.tQQSQLExecs.Where(a => a.FromObjectName.Equals(view.SQLName))
                                .ToList();
                            if (referencedSqlResults.Count > 0)
                            {
                                throw new Exception("Some queries are using this view, you cannot change the view name in your new uploaded file.");
                            }
                        }

                        tQQDatabase tdatabase = ctx.tQQDatabases.FirstOrDefault(a => a.DatabaseId == model.UsingDatabaseId);

                        //check if there is no other database allow to create views
                        if (tdatabase != null)
                        {
                            //Ensure there is no other database except from UsingDatabaseId that can create object.
                            //Search agaist the parse server script if there is others database that can create script.
                            List<string> foundCatalogNames = GetDatabaseNames(utf8EncodedScript);
                            // Each catalog name found in the script must equal the database name
                            // plus "_FDW" exactly, after trimming. If no catalog names are found,
                            // the script passes.
                            foreach (string catalog in foundCatalogNames)
                            {
                                if (catalog.Trim().Equals(tdatabase.Database + "_FDW") == false)
                                {
                                    throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", tdatabase.Database));
                                }
                            }

                            //IMPORTANT: must drop the old excel view first, then create new one.
                            _executor.ExecuteNonQuery(string.Format("DROP VIEW IF EXISTS public.\"{0}\"", view.SQLName.Replace("\"", "\"\"")));

                            //If yes then go ahead. 
                            Regex statementSplitRegex = new Regex(@"^\s*\b;\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                            var statements = statementSplitRegex.Split(utf8EncodedScript);
                            // Any failing statement triggers a restore. The new name is dropped in
                            // case it was partly created, and then the previous script stored in
                            // ViewContent is replayed. The exception is then rethrown, so the
                            // entity is never saved and its metadata still describes the old view.
                            try
                            {
                                foreach (var splitStatement in statements)
                                {
                                    if (splitStatement.Length > 0 && !string.IsNullOrEmpty(splitStatement.Trim()))
                                    {
                                        _executor.ExecuteNonQuery(splitStatement);
                                    }
                                }
                            }
                            catch
                            {
                                // restore the previous view from its stored script
                                _executor.ExecuteNonQuery(string.Format("DROP VIEW IF EXISTS public.\"{0}\"", (helper.result.TechnicalImportedViewName ?? string.Empty).Replace("\"", "\"\"")));
                                foreach (var oldStatement in statementSplitRegex.Split(view.ViewContent ?? string.Empty))
                                {
                                    if (oldStatement.Length > 0 && !string.IsNullOrEmpty(oldStatement.Trim()))
                                    {
                                        _executor.ExecuteNonQuery(oldStatement);
                                    }
                                }
                                throw;
                            }


                            // Metadata is overwritten only after every statement of the new script
                            // has run.
                            view.SQLName = helper.result.TechnicalImportedViewName;
                            view.ViewName = model.ViewName;
                            view.ViewContent = utf8EncodedScript;
                            view.SQLCatalog = tdatabase.Database;
                            view.SQLSchema = tdatabase.Schema;  //NOTE: should change to public schema if other schemas are not allow.
                            view.SourceServerName = tdatabase.ServerInstance;
                            view.SQLTip = model.ViewTip;
                            view.SQLComment = model.ViewDescr;
                            view.DateLastChanged = DateTime.Now;
                            // Imported views are flagged as not created in the view designer.
                            view.IsCreatedView = false;

                            //assign default view status
                            string defaultStatus = Utility.GetEnumDescription(Constants.Status.AllSaved);
                            // The status is reset to AllSaved on every re-upload. If no status row
                            // matches that description, StatusId is left unchanged.
                            tQQStatus viewStatus = ctx.tQQStatuses.FirstOrDefault(a => a.StatusDescription == defaultStatus);
                            if (viewStatus != null)
                            {
                                view.StatusId = viewStatus.StatusId;
                            }

                            //writing troubleshoot
                            tQQAspNetUser troubleShootData = ctx.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);
                            if (troubleShootData != null)
                            {
                                view.ChangedBy = troubleShootData.UserName;
                            }

                            // The view was loaded through this context, so Attach leaves it
                            // tracked. Setting Modified writes every mapped column, not just the
                            // changed ones.
                            ctx.tQQSQLViews.Attach(view);
                            ctx.Entry(view).State = EntityState.Modified;
                            ctx.SaveChanges();

                            updateSqlViewVm.IsSuccess = true;
                            updateSqlViewVm.ViewStatus = viewStatus.StatusDescription;  //replace with initial status - all saved
                            updateSqlViewVm.ViewContent = view.ViewContent;
                        }

                    }
                }
                else //no data is submitted. update only non sql content data
                {
                    // The status is reset and ChangedBy is stamped here too, even though no SQL
                    // changed.
                    view.ViewName = model.ViewName;
                    view.SQLTip = model.ViewTip;
                    view.SQLComment = model.ViewDescr;
                    view.DateLastChanged = DateTime.Now;

                    //assign default view status
                    string defaultStatus = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    tQQStatus viewStatus = ctx.tQQStatuses.FirstOrDefault(a => a.StatusDescription == defaultStatus);
                    if (viewStatus != null)
                    {
                        view.StatusId = viewStatus.StatusId;
                    }

                    //troubleshooting data
                    tQQAspNetUser troubleShootData = ctx.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);
                    if (troubleShootData != null)
                    {
                        view.ChangedBy = troubleShootData.UserName;
                    }

                    ctx.tQQSQLViews.Attach(view);
                    ctx.Entry(view).State = EntityState.Modified;
                    ctx.SaveChanges();

                    updateSqlViewVm.IsSuccess = true;
                    updateSqlViewVm.ViewStatus = viewStatus.StatusDescription;  //replace with initial status - all saved

                }

                return updateSqlViewVm;
            }
        }

        /// <summary>
        /// Create views uploaded by excel_fdw extension on PostgreSQL.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private CreateImportedViewViewModel CreateImportedViewPostgreSQL(ImportViewBindingModel model, string userId)
        {
            using (var ctx = _postgreSQLEQQDbContext.Create())
            {
                tQQAspNetUser user = ctx.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.UsingDatabaseId);

                //check if selected database id is found
                var tdb = ctx.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive == true);
                if (tdb == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                //create sql view DTO to display view upload status widget 
                var createSqlViewVm = new CreateImportedViewViewModel();

                string utf8EncodedScript = string.Empty;
                if (model.Data != null)
                {
                    utf8EncodedScript = Utility.ReadTextFromBinary(model.Data);
                }

                //parse content to view script object
                var helper = new Helpers.PostgreSQLParserHelper(utf8EncodedScript);
                // Unlike the update path, the parser runs even when no data was sent, so an empty
                // upload fails through the parser's error messages or the checks that follow.
                helper.ParseFromScript();

                if (helper.result.ErrorMsgs != null && helper.result.ErrorMsgs.Count > 0)
                {
                    foreach (var msg in helper.result.ErrorMsgs)
                    {
                        throw new Exception(msg);
                    }
                }
                else
                {
                    //check if postgresql view object name greater than 64 chars
                    if (helper.result.TechnicalImportedViewName.Length > 64)
                    {
                        throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                    }

                    var findExistingUploadedView = ctx.tQQSQLViews.Where(a =>
                        a.SQLName.Equals(helper.result.TechnicalImportedViewName));

                    // Any view with this technical name blocks creation, because there is no
                    // existing record to exclude.
                    if (findExistingUploadedView.Count() > 0)
                    {
                        throw new Exception("This technical name already exists on either database or view management table.");
                    }

                    tQQDatabase tdatabase = ctx.tQQDatabases.FirstOrDefault(a => a.DatabaseId == model.UsingDatabaseId);
                    // If the database row is missing, nothing is executed or saved, and the
                    // returned model keeps its default SQLViewId.
                    if (tdatabase != null)
                    {
                        //check if there is no other database allow to create views
                        //Ensure there is no other database except from UsingDatabaseId that can create object.
                        //Search agaist the parse server script if there is others database that can create script.
                        List<string> foundCatalogNames = GetDatabaseNames(utf8EncodedScript);
                        foreach (string catalog in foundCatalogNames)
                        {
                            if (catalog.Trim().Equals(tdatabase.Database + "_FDW") == false)
                            {
                                throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", tdatabase.Database));
                            }
                        }

                        //If yes then go ahead. 
                        //we need to split the statements first, because PostgreSQL Npgsql driver and EF is not support multiple sets of instructions: CREATE VIEW ... ; & GRANT ALL PRIVILEGES ...;
                        //Refers: https://stackoverflow.com/questions/24630091/postgresql-execute-multiple-sql-queries-from-file
                        Regex trimmingPgsqlRegexStatement = new Regex(@"(?<!')\s*;\s*(?![^']*')", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        var splitPgsqlStatements = trimmingPgsqlRegexStatement.Split(utf8EncodedScript);
                        // Statements run one at a time with no rollback. If one fails, the earlier
                        // ones stay applied on the server and no tQQSQLView record is saved.
                        foreach (var splitStatement in splitPgsqlStatements)
                        {
                            if (splitStatement.Length>0 && !string.IsNullOrEmpty(splitStatement.Trim()))
                            {
                                _executor.ExecuteNonQuery(splitStatement);
                            }
                        }

                        //pass content to PostgreSQL server excel_fdw extension to create a new view
                        tQQSQLView view = new tQQSQLView();
                        view.SQLName = helper.result.TechnicalImportedViewName;

                        //default create a new excel view with excel name as sql view name
                        System.Text.RegularExpressions.Regex prefixNameRegexPattern = new System.Text.RegularExpressions.Regex("vQQ|vqq|vQq|vqQ|VQQ|VqQ|VQq|Vqq");
                        view.ViewName = prefixNameRegexPattern.Replace(view.SQLName, "");

                        // The database name is regex-escaped and matched case-insensitively only
                        // at the end of the name.
                        Regex endSentenceNameRegexPattern = new Regex("_" + Regex.Escape(tdatabase.Database) + "$", RegexOptions.IgnoreCase);
                        view.ViewName = endSentenceNameRegexPattern.Replace(view.ViewName, "");

                        // Example: SQLName "vQQ_sales_report_FIN" with database "FIN" becomes
                        // "_sales_report_FIN", then "_sales_report", then "sales report", and
                        // finally "Sales Report".
                        view.ViewName = view.ViewName.Replace("_", " ").Trim();
                        // A fixed en-US culture keeps title casing independent of the server
                        // culture. Words that are entirely uppercase are left as they are.
                        System.Globalization.TextInfo viewNameProperCase = new CultureInfo("en-US", false).TextInfo;
                        view.ViewName = viewNameProperCase.ToTitleCase(view.ViewName);
  
                        view.ViewContent = utf8EncodedScript;
                        view.SQLCatalog = tdatabase.Database;
                        view.SQLSchema = tdatabase.Schema;  //NOTE: should change to public schema if other schemas are not allow.
                        view.SourceServerName = tdatabase.ServerInstance;
                        view.SQLTip = model.ViewTip;
                        view.SQLComment = model.ViewDescr;
                        view.DateCreated = DateTime.Now;
                        view.DateLastChanged = DateTime.Now;
                        view.IsCreatedView = false;

                        //assign default view status
                        string defaultStatus = Utility.GetEnumDescription(Constants.Status.AllSaved);
                        tQQStatus viewStatus = ctx.tQQStatuses.FirstOrDefault(a => a.StatusDescription == defaultStatus);
                        if (viewStatus!=null)
                        {
                            view.StatusId = viewStatus.StatusId;
                        }

                        //writing troubleshoot
                        tQQAspNetUser troubleShootData = ctx.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);
                        if (troubleShootData != null)
                        {
                            view.CreatedBy = troubleShootData.UserName;
                            view.ChangedBy = troubleShootData.UserName;
                        }

                        ctx.tQQSQLViews.Add(view);
                        ctx.SaveChanges();

                        // The key is read after SaveChanges, which is when EF fills in a
                        // database-generated key.
                        createSqlViewVm.SQLViewId = view.SQLViewId;
                    }
                }

                return createSqlViewVm;
            }
        }

        /// <summary>
        /// Check if column of same data type exists on postgreSQL
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private DefineClauseDataTypeColumnViewModel CheckDefineClauseDataTypePostgreSQL(DefineClauseDataTypeColumnsBindingModel model, string userId)
        {
            using (var ctx = _postgreSQLEQQDbContext.Create())
            {
                tQQAspNetUser user = ctx.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                //check if selected database id is found
                var tdb = ctx.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive == true);
                if (tdb == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                //create sql view DTO to display view upload status widget 
                var defineClauseDataTypeColumnVm = new DefineClauseDataTypeColumnViewModel();

                // Success is the default, so an empty Items list passes. The loop stops at the
                // first incompatible pair and reports its index.
                defineClauseDataTypeColumnVm.IsSuccess = true;

                for (var index = 0; index < model.Items.Count; index++)
                {
                    bool isFound = false;
                    // Type names are compared with ordinal, case-sensitive string methods.
                    // Identical names always pass.
                    if (model.Items[index].LeftDataType.Equals(model.Items[index].RightDataType) == false)
                    {
                        //check if PostgreSQL empty datetime string can compatible to each other
                        if (model.Items[index].LeftDataType.Equals("datetimeoffset") == false && model.Items[index].RightDataType.Equals("datetimeoffset") == false)
                        {
                            //wildcard search for date type - this is default behaviour
                            if (model.Items[index].LeftDataType.Contains("date") &&
                                model.Items[index].RightDataType.Contains("date"))
                            {
                                isFound = true;
                            }
                        }

                        //wildcard search for charvar type
                        if (model.Items[index].LeftDataType.Contains("char") &&
                            model.Items[index].RightDataType.Contains("char"))
                        {
                            isFound = true;
                        }

                        if (isFound == false)
                        {
                            defineClauseDataTypeColumnVm.IsSuccess = false;
                            defineClauseDataTypeColumnVm.FailedItemIndex = index;
                            break;
                        }
                    }
                }

                return defineClauseDataTypeColumnVm;
            }
        }

        /// <summary>
        /// Update postgreSQL view status
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private BooleanViewModel UpdateViewStatusPostgreSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var ctx = _postgreSQLEQQDbContext.Create())
            {
                tQQAspNetUser user = ctx.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                //check if selected database id is found
                var tdb = ctx.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive == true);
                if (tdb == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var viewResults = from s in ctx.tQQSQLViews
                                  where s.SQLViewId == model.SQLViewId
                                  select s;

                //convert to DTOs
                tQQSQLView updatedObj = viewResults.FirstOrDefault();

                if (updatedObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                //insert boolean confirmation string
                var booleanViewModel = new BooleanViewModel(false);

                //search for existing status
                var existingStatus = ctx.tQQStatuses.FirstOrDefault(a => a.StatusId == updatedObj.StatusId);
                var newStatus = ctx.tQQStatuses.FirstOrDefault(a => a.StatusId == model.NewStatusId);
                // If either status id is unknown, the status is left as it is. ChangedBy and
                // DateLastChanged are still saved, and the result reflects only whether a row was
                // written.
                if (existingStatus != null && newStatus != null)
                {
                    string inProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                    string allSaved = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    string voidStatus = Utility.GetEnumDescription(Constants.Status.Void);
                    List<string> validStatusUpdates = new List<string>() { inProcess, allSaved, voidStatus };
                    // Contains is a substring test on the current status description. Views whose
                    // status contains InProcess, AllSaved or Void cannot change status through
                    // this method and get IsSuccess false without saving anything.
                    if (validStatusUpdates.Any(existingStatus.StatusDescription.Contains) == false)
                    {
                        // The license limit is checked only when the target status is Active.
                        // Other transitions skip it.
                        if (newStatus.StatusDescription.Equals(Utility.GetEnumDescription(Constants.Status.Active)))
                        {
                            if (_licenseHelperWrapper.IsExceedActiveView(tdb.Database) == true)
                            {
                                throw new Exception("Number of active views is exceeded license limitation.");
                            }
                        }

                        updatedObj.StatusId = newStatus.StatusId;
                    }
                    else
                    {
                        //will display the edit limitation message
                        booleanViewModel.IsSuccess = false;
                        return booleanViewModel;
                    }
                }

                //troubleshooting
                updatedObj.ChangedBy = user.UserName;
                updatedObj.DateLastChanged = DateTime.Now;
                ctx.tQQSQLViews.Attach(updatedObj);
                ctx.Entry(updatedObj).State = EntityState.Modified;

                //raise error if there is no records affected
                booleanViewModel.IsSuccess = ctx.SaveChanges() > 0;

                return booleanViewModel;
            }
        }
    }
}
