/*
 * Creates and edits saved query records (tQQSQLExec) in the SQL Server store, and changes their
 * type and status. Each method opens its own context and checks the same things in the same order
 * before touching a query: the user exists and is not locked out,
 * _utilityWrapper.VerifyUserDatabase accepts the database, and the database row is active. Queries
 * are matched by SQLExecId and also by SQLCatalog equal to that database's name.
 * UpdateBasicInformationMSSQL also keeps an Excel template file on disk, using GetPathInFolder to
 * resolve file names only inside the configured folder and touching files only after SaveChanges
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Newtonsoft.Json;

namespace WelveRio.Models.Repository
{
    public partial class ManageQueryRepositoryMSSQL : ManageQueryRepositoryBase
    {
        #region Manage Query

        /// <summary>
        /// Replaces a query's basic information with values mapped from the model. The whole entity
        /// is attached as Modified, so every scalar property of updatedObj is stored as it stands
        /// after the adjustments below. Status is derived from the selected columns, and the
        /// template file on disk follows the stored template name.
        /// </summary>
        private UpdateQueryBasicInformationViewModel UpdateBasicInformationMSSQL(UpdateCreatedQueryBindingModel model, string userId)
        {
            var iResult = new UpdateQueryBasicInformationViewModel();

            using (var db = _sQLServerPELRIMEXDbContext.Create())
            {
                // An empty setting disables all file handling below, both deleting the old
                // template and writing the new one, while the record is still saved.
                string excelTemplateFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                // ProcName must not be null; a null name throws NullReferenceException here rather
                // than the length message.
                if (model.ProcName.Length > 128)
                {
                    throw new Exception(String.Format("Technical name of this query exceeds limit length {0}. Please shorten your query name.", 128));
                }

                var userProfile = db.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userProfile == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var databaseInfo = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (databaseInfo == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // This detached object becomes the saved row, so any property the mapping leaves
                // unset is written with that unset value.
                var updatedObj = AutoMapper.Mapper.Map<tQQSQLExec>(model);
                // AsNoTracking keeps this copy out of the context, so attaching updatedObj with
                // the same key later does not clash with a tracked instance. The columns are
                // included only for the CollectionId check.
                var existingObj = db.tQQSQLExecs.Include("tQQSQLCreatorColumns").Where(s => s.SQLExecId == model.SQLExecId && s.SQLCatalog == databaseInfo.Database).AsNoTracking().FirstOrDefault();
                if (existingObj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "Query"));
                }

                // CollectionId is kept only when TwoLevelExport is true. It must then be
                // non-empty, and if the query already has creator columns it must match one by
                // name. With no columns yet, any non-empty value passes.
                if (updatedObj.TwoLevelExport == null || !updatedObj.TwoLevelExport.Value)
                {
                    updatedObj.CollectionId = null;
                }
                else
                {
                    if (String.IsNullOrEmpty(updatedObj.CollectionId))
                    {
                        throw new Exception("Collection Id field can not be null!");
                    }
                    else if (existingObj.tQQSQLCreatorColumns.Count > 0)
                    {
                        var col = existingObj.tQQSQLCreatorColumns.Where(s => s.ColumnName == updatedObj.CollectionId).FirstOrDefault();
                        if (col == null)
                        {
                            throw new Exception(String.Format("Collection Id field name '{0}' does not exist in list of columns!", updatedObj.CollectionId));
                        }
                    }
                }

                if (model.HasFormattedTemplate == null || !model.HasFormattedTemplate.Value)
                {
                    //Clear these properties when having no formatted excel
                    updatedObj.WorksheetToPopulate = null;
                    updatedObj.ExcelTemplateToUse = null;
                    updatedObj.FirstDataColumn = null;
                }

                // The old template file is removed whenever the stored name changes, including
                // when it is cleared because HasFormattedTemplate is off. Its path is resolved
                // here, but the file is deleted only after SaveChanges succeeds.
                string oldTemplateFilePath = null;
                if (!String.IsNullOrEmpty(existingObj.ExcelTemplateToUse) && existingObj.ExcelTemplateToUse != updatedObj.ExcelTemplateToUse)
                {
                    //Clean up old physical excel template
                    if (!String.IsNullOrEmpty(excelTemplateFolderPath))
                    {
                        if (!System.IO.Directory.Exists(excelTemplateFolderPath))
                        {
                            //Create folder if not exist
                            System.IO.Directory.CreateDirectory(excelTemplateFolderPath);
                        }

                        // GetPathInFolder returns null for a name that resolves outside the
                        // folder, and then oldTemplateFilePath stays null and no file is deleted.
                        var filePath = GetPathInFolder(excelTemplateFolderPath, existingObj.ExcelTemplateToUse);
                        oldTemplateFilePath = filePath;
                    }
                }

                // Query names are unique across all stored queries of every catalog, not only this
                // database; the query's own row is excluded so keeping the same name passes.
                var existingObjByProcName = db.tQQSQLExecs.Where(a => a.ProcName == updatedObj.ProcName && a.SQLExecId != updatedObj.SQLExecId).FirstOrDefault();
                if (existingObjByProcName != null)
                {
                    throw new Exception(String.Format("Query name is in used."));
                }

                // ChangedBy is set only when the user row is found; otherwise it keeps the mapped
                // value.
                var userObj = db.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                if (userObj != null)
                {
                    updatedObj.ChangedBy = userObj.UserName;
                }

                updatedObj.DateLastChanged = DateTime.Now;

                // The list must not be null. Any selected column marks the query AllSaved; an
                // empty list sets InProcess. If no status row has the matching description,
                // StatusId keeps the mapped value.
                if (model.QuerySelectedColumnsList.Count > 0)
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var statusObj = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (statusObj != null)
                    {
                        updatedObj.StatusId = statusObj.StatusId;
                    }
                }
                else
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var statusObj = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (statusObj != null)
                    {
                        updatedObj.StatusId = statusObj.StatusId;
                    }
                }

                // The default is written back into the model so the stored settings never carry a
                // null format.
                model.DefaultExportFormat = model.DefaultExportFormat ?? "XLSX";

                var extraSetting = new SettingPair<bool, string>(model.ResultOptionEnabled, model.DefaultExportFormat);
                // Stores the result option flag and the export format together as one JSON value
                // in ExtraSettingsJson.
                updatedObj.ExtraSettingsJson = JsonConvert.SerializeObject(extraSetting);

                db.tQQSQLExecs.Attach(updatedObj);
                db.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;
                // IsSuccess is true only when at least one row was written; the file steps below
                // depend on it.
                iResult.IsSuccess = db.SaveChanges() > 0;

                // Delete errors are swallowed so a locked or vanished file cannot turn an already
                // saved update into a failure.
                if (iResult.IsSuccess && oldTemplateFilePath != null && System.IO.File.Exists(oldTemplateFilePath))
                {
                    try
                    {
                        //Remove old file
                        System.IO.File.Delete(oldTemplateFilePath);
                    }
                    catch
                    {
                        //do nothing
                    }
                }

                // Reads the description for whichever StatusId was saved; it is null when no
                // status row has that id.
                var finalStatus = db.tQQStatus.Where(a => a.StatusId == updatedObj.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                iResult.QueryStatus = finalStatus;

                // ExcelTemplateToUseBase64 holds bytes and is written as it stands; no decoding
                // happens here. The file is written only after a successful save.
                if (iResult.IsSuccess && model.ExcelTemplateToUseBase64 != null)
                {
                    if (!String.IsNullOrEmpty(excelTemplateFolderPath))
                    {
                        //Save file to configured folder
                        if (!System.IO.Directory.Exists(excelTemplateFolderPath))
                        {
                            //Create folder if not exist
                            System.IO.Directory.CreateDirectory(excelTemplateFolderPath);
                        }

                        // The invalid-name exception is thrown after SaveChanges, so the record
                        // already carries the new template name.
                        var filePath = GetPathInFolder(excelTemplateFolderPath, model.ExcelTemplateToUse);
                        if (filePath == null)
                        {
                            throw new Exception("Excel template file name is not valid.");
                        }
                        // File.Create overwrites an existing file of the same name.
                        using (System.IO.FileStream fs = System.IO.File.Create(filePath))
                        {
                            fs.Write(model.ExcelTemplateToUseBase64, 0, model.ExcelTemplateToUseBase64.Length);
                        }
                    }
                }

                return iResult;
            }
        }
        
        /// <summary>
        /// Inserts a new query with defaults for status, audit fields, SQL type and source
        /// location, and returns the id of the new row.
        /// </summary>
        private AddCreatedQueryViewModel CreateBasicInformationMSSQL(AddCreatedQueryBindingModel model, string userId)
        {
            using (var db = _sQLServerPELRIMEXDbContext.Create())
            {
                // Same 128-character limit on ProcName as in UpdateBasicInformationMSSQL.
                if (model.ProcName.Length > 128)
                {
                    throw new Exception(String.Format("Technical name of this query exceeds limit length {0}. Please shorten your query name.", 128));
                }

                var userProfile = db.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userProfile == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var databaseInfo = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (databaseInfo == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var newObj = AutoMapper.Mapper.Map<tQQSQLExec>(model);

                // Any existing query with this name, in any catalog, blocks creation.
                var existingObjByProcName = db.tQQSQLExecs.Where(a => a.ProcName == model.ProcName).FirstOrDefault();
                if (existingObjByProcName != null)
                {
                    throw new Exception(String.Format("Query name is in used."));
                }

                // New queries always start InProcess; if that status row is missing, StatusId
                // keeps the mapped value.
                string sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                var statusObj = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                if (statusObj != null)
                {
                    newObj.StatusId = statusObj.StatusId;
                }

                var userObj = db.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                if (userObj != null)
                {
                    newObj.CreatedBy = userObj.UserName;
                    newObj.ChangedBy = userObj.UserName;
                }

                // DateTime.Now is read twice, so the two stamps can differ by a few ticks.
                newObj.DateCreated = DateTime.Now;
                newObj.DateLastChanged = DateTime.Now;

                newObj.HasGrouping = false;
                newObj.Epilogue = String.Empty;

                //Default SQL Type
                var sqlTypeObj = db.tQQTypeSQLs.Where(a => a.SQLType.Equals(Constants.TypeSQL.Recordset.ToString())).FirstOrDefault();
                // If no Recordset type row exists, SQLTypeKey keeps whatever the mapping gave it.
                if (sqlTypeObj != null)
                {
                    newObj.SQLTypeKey = sqlTypeObj.SQLTypeKey;
                }

                //Default Source Information                
                var sourceDatabaseInfo = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                // SQLCatalog is copied from the database row; the update methods find a query only
                // when SQLCatalog equals that database's name.
                if (sourceDatabaseInfo != null)
                {
                    newObj.SourceServerName = sourceDatabaseInfo.ServerInstance;
                    newObj.SQLCatalog = sourceDatabaseInfo.Database;
                    newObj.SQLSchema = sourceDatabaseInfo.Schema;
                }

                db.tQQSQLExecs.Add(newObj);
                db.SaveChanges();

                // SQLExecId is read after SaveChanges, so a key generated by the store is
                // included.
                return new AddCreatedQueryViewModel { SQLExecId = newObj.SQLExecId };
            }
        }

        /// <summary>
        /// Resolves fileName inside folderPath and returns the full path, or null for an empty name
        /// or any path that leaves the folder. Example: folder C:\T with "a.xlsx" gives
        /// C:\T\a.xlsx; "..\a.xlsx" resolves to C:\a.xlsx, which does not start with C:\T\, so null
        /// is returned.
        /// </summary>
        private static string GetPathInFolder(string folderPath, string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                return null;
            }

            var baseFullPath = System.IO.Path.GetFullPath(folderPath);
            // The trailing separator makes the prefix check exact, so a sibling such as
            // C:\T2\a.xlsx does not pass as being under C:\T.
            if (!baseFullPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                baseFullPath += System.IO.Path.DirectorySeparatorChar;
            }

            var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFullPath, fileName));
            // Comparison ignores case, matching case-insensitive Windows paths.
            return fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        #endregion //Manage Query

        #region Update Query Type, Status  
        /// <summary>
        /// Sets a query's QuickQueryTypeKey after the common user and database checks and records
        /// who changed it and when.
        /// </summary>
        private BooleanViewModel UpdateQueryTypeMSSQL(UpdateQueryTypeBindingModel model, string userId)
        {
            using (var db = _sQLServerPELRIMEXDbContext.Create())
            {
                var userProfile = db.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userProfile == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var targetDatabaseInfo = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (targetDatabaseInfo == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // Filtering by SQLCatalog rejects a query id that belongs to another database,
                // even one the user may access.
                var queryToUpdate = db.tQQSQLExecs.Where(s => s.SQLExecId == model.SQLExecId && s.SQLCatalog == targetDatabaseInfo.Database);
                if (queryToUpdate == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "Query"));
                }

                var updatedObj = queryToUpdate.FirstOrDefault();
                if (updatedObj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "Query"));
                }

                var response = new BooleanViewModel(false);

                updatedObj.QuickQueryTypeKey = model.NewQueryTypeKey;
                updatedObj.ChangedBy = userProfile.UserName;
                updatedObj.DateLastChanged = DateTime.Now;
                // updatedObj is already tracked from the query above; setting its state to
                // Modified marks every property for writing, not only the changed ones.
                db.tQQSQLExecs.Attach(updatedObj);

                db.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;
                response.IsSuccess = db.SaveChanges() > 0;

                return response;
            }
        }
        /// <summary>
        /// Moves a query to a new status unless its current status is one of the system statuses. A
        /// move to Active first checks that the query's view is active and that the active-query
        /// limit for the catalog is not exceeded.
        /// </summary>
        private BooleanViewModel UpdateQueryStatusMSSQL(UpdateQueryStatusBindingModel model, string userId)
        {
            using (var db = _sQLServerPELRIMEXDbContext.Create())
            {
                var userProfile = db.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userProfile == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var targetDatabaseInfo = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (targetDatabaseInfo == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var queryToUpdate = db.tQQSQLExecs.Where(s => s.SQLExecId == model.SQLExecId && s.SQLCatalog == targetDatabaseInfo.Database);
                if (queryToUpdate == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "Query"));
                }

                var updatedObj = queryToUpdate.FirstOrDefault();
                if (updatedObj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "Query"));
                }
                var response = new BooleanViewModel(false);

                // Both lookups can miss; the status change below happens only when both rows
                // exist.
                var oldStatus = db.tQQStatus.Where(a => a.StatusId == updatedObj.StatusId).FirstOrDefault();
                var newStatus = db.tQQStatus.Where(a => a.StatusId == model.NewStatusId).FirstOrDefault();
                if (oldStatus != null && newStatus != null)
                {
                    var inProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var allSaved = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var voidStatus = Utility.GetEnumDescription(Constants.Status.Void);

                    List<string> lstStatusName = new List<string>() { inProcess, allSaved, voidStatus };
                    //In conditions of System Status, we do not allow to update status of query
                    if (!lstStatusName.Any(oldStatus.StatusDescription.Contains))
                    {
                        //We want to validate case when we turn query to Active from other status
                        if (newStatus.StatusDescription.Equals(Utility.GetEnumDescription(Constants.Status.Active)))
                        {
                            // The view is matched by name against FromObjectName; when no view
                            // matches, the view check is skipped and only the limit check runs.
                            var sqlView = db.tQQSQLViews.Where(a => a.SQLName.Equals(updatedObj.FromObjectName)).FirstOrDefault();
                            //If SQLName is matched, in other word the SQLView exists
                            if (sqlView != null)
                            {
                                //We should double check status of this view
                                string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                                var sqlViewStatusObj = db.tQQStatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                                // If no Active status row exists, the view's status cannot be
                                // compared and the check is skipped.
                                if (sqlViewStatusObj != null)
                                {
                                    if (sqlView.StatusId != sqlViewStatusObj.StatusId)
                                    {
                                        throw new Exception("View To Use is not active.");
                                    }
                                }
                            }
                            //Validate the exceed number of active queries
                            var isExceed = _licenseHelperWrapper.IsExceedActiveQuery(targetDatabaseInfo.Database);
                            if (isExceed)
                            {
                                throw new Exception("Number of active queries is exceeded license limitation.");
                            }
                        }
                        updatedObj.StatusId = newStatus.StatusId;
                    }
                    else
                    {
                        // A system status returns false without saving, so ChangedBy and
                        // DateLastChanged are not updated either.
                        response.IsSuccess = false;
                        return response;
                    }
                }

                // Also reached when either status row was missing; then only ChangedBy and
                // DateLastChanged change and StatusId stays as it was.
                updatedObj.ChangedBy = userProfile.UserName;
                updatedObj.DateLastChanged = DateTime.Now;
                db.tQQSQLExecs.Attach(updatedObj);

                db.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;
                response.IsSuccess = db.SaveChanges() > 0;

                return response;
            }
        }        
        #endregion //Update Query Type, Status        
    }
}
