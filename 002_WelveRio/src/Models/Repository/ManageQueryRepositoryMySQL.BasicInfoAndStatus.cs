/*
 * Handles creating and editing saved query records in a MySQL store: basic-information updates,
 * creation, query-type changes and status changes. Each method opens its own context from the
 * factory and disposes it. Each one first checks that the user exists and is not locked out, that
 * the wrapper grants the user the database, and that the database row is active. It then maps or
 * loads the query record, applies the changes and saves. Basic-information updates also manage
 * Excel template files in a configured folder, and only touch the disk after SaveChanges reports
 * affected rows. Status changes to Active also check the view's status and the licensed count of
 * active queries.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using Newtonsoft.Json;
using System;
using System.Data.Entity;
using System.IO;
using System.Linq;

namespace WelveRio.Models.Repository
{
    public partial class ManageQueryRepositoryMySQL : ManageQueryRepositoryBase
    {
        /// <summary>
        /// Context factory; every method calls Create inside a using block, so no context or
        /// tracked entity is shared between calls.
        /// </summary>
        private readonly IMySQLEQQDbContext _mySQLEQQDbContext;
        /// <summary>
        /// Supplies VerifyUserDatabase, the per-user database access check run before each database
        /// row lookup.
        /// </summary>
        private readonly IUtilityWrapper _utilityWrapper;
        /// <summary>
        /// Used only when a status change targets Active, to enforce the licensed number of active
        /// queries per catalog.
        /// </summary>
        private readonly ILicenseHelperWrapper _licenseHelperWrapper;
        private readonly IRepositoryHelpers.IQueryExecutor _executor;

        /// <summary>
        /// Combines a folder and a file name, returning null when the result lies outside the folder
        /// </summary>
        private static string GetPathInFolder(string folder, string fileName)
        {
            // The folder is normalised and given a trailing separator so the prefix test cannot
            // match a sibling folder that shares the same leading characters.
            string baseFull = Path.GetFullPath(folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            // GetFullPath resolves ".." segments, and Combine returns fileName itself when it is
            // rooted. For example, folder "C:\data" with "..\x.xlsx" yields "C:\x.xlsx", which
            // fails the prefix test and returns null.
            string fullPath = Path.GetFullPath(Path.Combine(baseFull, fileName));
            // The comparison ignores case, so a path differing from the folder only in letter case
            // still counts as inside it.
            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        /// <summary>
        /// Update basic information
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns>Returns the status of updating basic information</returns>
        private UpdateQueryBasicInformationViewModel UpdateBasicInformationMySQL(UpdateCreatedQueryBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                // An empty setting, the default, disables both deleting the old template file and
                // writing the new one below.
                string path = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");

                // Rejects names longer than 64 characters before any database query runs.
                if (model.ProcName.Length > 64)
                {
                    throw new Exception($"Technical name of this query exceeds limit length {64}. Please shorten your query name.");
                }
                // LockoutEnabled users count as inactive and are rejected with the same message as
                // unknown ids.
                var user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                // Access is checked twice, once through the wrapper and once against an active
                // tqqdatabases row; either failure gives the same message.
                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var tqqdatabase = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (tqqdatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // A new detached entity built from the model; it is later attached as Modified, so
                // its mapped values overwrite the stored row.
                var updatedObj = Mapper.Map<tqqsqlexec>(model);
                // Loaded without tracking so attaching updatedObj with the same key later does not
                // clash with a tracked copy. The catalog filter requires the query to belong to
                // the chosen database, and the column include feeds the collection check.
                var currentObj = context.tqqsqlexecs.AsNoTracking().Include("tqqsqlcreatorcolumns").Where(s => s.SQLExecId == model.SQLExecId && s.SQLCatalog == tqqdatabase.Database).FirstOrDefault();
                if (currentObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }

                // Verify collection if checkbox is active
                if (updatedObj.TwoLevelExport != null && updatedObj.TwoLevelExport.Value)
                {
                    if (string.IsNullOrEmpty(updatedObj.CollectionId))
                    {
                        throw new Exception("Collection Id field can not be null!");
                    }
                    else if (currentObj.tqqsqlcreatorcolumns.Any())
                    {
                        var column = currentObj.tqqsqlcreatorcolumns.FirstOrDefault(s => s.ColumnName == updatedObj.CollectionId);
                        if (column == null)
                        {
                            throw new Exception($"Collection Id field name '{updatedObj.CollectionId}' does not exist in list of columns!");
                        }
                    }
                }
                else
                {
                    updatedObj.CollectionId = null;
                }
                // Without a formatted template, all three template fields are cleared. A
                // previously stored template name then differs from null, so the old file is
                // scheduled for deletion below.
                if (model.HasFormattedTemplate == null || model.HasFormattedTemplate == false)
                {
                    updatedObj.WorksheetToPopulate = null;
                    updatedObj.ExcelTemplateToUse = null;
                    updatedObj.FirstDataColumn = null;
                }

                // Check name
                var queryObj = context.tqqsqlexecs.Where(a => (a.ProcName == updatedObj.ProcName) && (a.SQLExecId != updatedObj.SQLExecId)).FirstOrDefault();
                if (queryObj != null)
                {
                    throw new Exception("Query name is in used.");
                }

                // Old excel template file: its path is resolved here, but the file is deleted
                // only after SaveChanges succeeds.
                string oldTemplateFilePath = null;
                // The old file is targeted only when its name changes. It stays null when the
                // folder setting is empty or the stored name resolves outside the folder, and then
                // nothing is deleted.
                if (!string.IsNullOrEmpty(currentObj.ExcelTemplateToUse) && currentObj.ExcelTemplateToUse != updatedObj.ExcelTemplateToUse)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        oldTemplateFilePath = GetPathInFolder(path, currentObj.ExcelTemplateToUse);
                    }
                }


                // get username
                var aspnetuser = context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                if (aspnetuser != null)
                {
                    updatedObj.ChangedBy = aspnetuser.UserName;
                }

                updatedObj.DateLastChanged = DateTime.Now;
                // A non-empty selected-column list marks the query AllSaved, otherwise InProcess.
                // If the matching status row is missing, StatusId keeps the mapped value.
                if (model.QuerySelectedColumnsList.Count > 0)
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var status = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var status = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }
                // Serialises to a JSON object with exactly the properties ResultOptionEnabled and
                // DefaultExportFormat, replacing any previous ExtraSettingsJson content.
                var resultOption = new { model.ResultOptionEnabled, model.DefaultExportFormat };
                updatedObj.ExtraSettingsJson = JsonConvert.SerializeObject(resultOption);
                // Attach plus Modified marks every property as changed, so the update writes all
                // columns from updatedObj rather than only the edited ones.
                context.tqqsqlexecs.Attach(updatedObj);
                context.Entry(updatedObj).State = EntityState.Modified;

                var returnValue = new UpdateQueryBasicInformationViewModel();

                // Success means at least one row was affected; the file steps below depend on it.
                returnValue.IsSuccess = context.SaveChanges() > 0;
                // The status description is read after the save so the caller gets the text for
                // the StatusId actually stored.
                returnValue.QueryStatus = context.tqqstatus.Where(a => a.StatusId == updatedObj.StatusId).Select(a => a.StatusDescription).FirstOrDefault();

                // Remove old excel template file
                if (returnValue.IsSuccess && oldTemplateFilePath != null && File.Exists(oldTemplateFilePath))
                {
                    try
                    {
                        File.Delete(oldTemplateFilePath);
                    }
                    catch { }
                }

                // Save excel file
                if (returnValue.IsSuccess)
                {
                    // The new template is written only when bytes were supplied and the folder is
                    // configured. File.Create overwrites an existing file of the same name, which
                    // covers re-uploading under an unchanged name.
                    if (model.ExcelTemplateToUseBase64 != null)
                    {
                        if (!string.IsNullOrEmpty(path))
                        {
                            if (!Directory.Exists(path))
                            {
                                Directory.CreateDirectory(path);
                            }
                            string fileName = GetPathInFolder(path, model.ExcelTemplateToUse);
                            if (fileName == null)
                            {
                                // Thrown after SaveChanges has already committed, so the record
                                // keeps the new template name even though no file is written.
                                throw new Exception("Excel template file name is not valid.");
                            }
                            using (FileStream fs = File.Create(fileName))
                            {
                                fs.Write(model.ExcelTemplateToUseBase64, 0, model.ExcelTemplateToUseBase64.Length);
                            }
                        }
                    }

                }
                return returnValue;
            }

        }

        /// <summary>
        /// Create basic information
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns>Returns the status of Create basic information</returns>
        private AddCreatedQueryViewModel CreateBasicInformationMySQL(AddCreatedQueryBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                // Runs the same name-length, user and database checks as the update, in the same
                // order.
                if (model.ProcName.Length > 64)
                {
                    throw new Exception($"Technical name of this query exceeds limit length {64}. Please shorten your query name.");
                }
                var user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var tqqdatabase = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (tqqdatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var newModel = Mapper.Map<tqqsqlexec>(model);

                // Check name
                var queryObj = context.tqqsqlexecs.Where(a => a.ProcName == model.ProcName).FirstOrDefault();
                if (queryObj != null)
                {
                    throw new Exception("Query name is in used.");
                }
                // New queries always start as InProcess when that status row exists; otherwise
                // StatusId keeps the mapped value.
                var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);

                var status = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                if (status != null)
                {
                    newModel.StatusId = status.StatusId;
                }

                // get username
                var aspnetuser = context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                if (aspnetuser != null)
                {
                    newModel.CreatedBy = aspnetuser.UserName;
                    newModel.ChangedBy = aspnetuser.UserName;
                }

                // Both timestamps come from separate DateTime.Now calls, so they can differ by a
                // few ticks.
                newModel.DateCreated = DateTime.Now;
                newModel.DateLastChanged = DateTime.Now;
                newModel.HasGrouping = false;
                newModel.Epilogue = string.Empty;

                // The SQL type is set to the Recordset entry by comparing against the enum
                // member's name, not its description.
                var recordsetType = context.tqqtypesqls.Where(a => a.SQLType.Equals(Constants.TypeSQL.Recordset.ToString())).FirstOrDefault();
                if (recordsetType != null)
                {
                    newModel.SQLTypeKey = recordsetType.SQLTypeKey;
                }
                // This second lookup has no IsActive filter. It copies the server, catalog and
                // schema; the update methods later match queries by this SQLCatalog.
                var database = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                if (database != null)
                {
                    newModel.SourceServerName = database.ServerInstance;
                    newModel.SQLCatalog = database.Database;
                    newModel.SQLSchema = database.Schema;
                }

                context.tqqsqlexecs.Add(newModel);
                // SQLExecId is read after SaveChanges, so a key generated by the store is included
                // in the result.
                context.SaveChanges();

                return new AddCreatedQueryViewModel
                {
                    SQLExecId = newModel.SQLExecId
                };
            }
        }

        /// <summary>
        /// Update query type
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns>Returns the status of update</returns>
        private BooleanViewModel UpdateQueryTypeMySQL(UpdateQueryTypeBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                var user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var tqqdatabase = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (tqqdatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // Restricts the lookup to queries whose catalog matches the selected database.
                var record = context.tqqsqlexecs.Where(s => s.SQLExecId == model.SQLExecId && s.SQLCatalog == tqqdatabase.Database);
                if (record == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }
                // The entity is tracked here, so Attach has no effect and setting Modified writes
                // every column.
                var entity = record.FirstOrDefault();
                if (entity == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }
                var returnValue = new BooleanViewModel(false);
                // The new type key is stored as given; together with ChangedBy and DateLastChanged
                // it makes up the whole change.
                entity.QuickQueryTypeKey = model.NewQueryTypeKey;
                entity.ChangedBy = user.UserName;
                entity.DateLastChanged = DateTime.Now;
                context.tqqsqlexecs.Attach(entity);
                context.Entry(entity).State = EntityState.Modified;
                // Success means at least one row was affected.
                returnValue.IsSuccess = context.SaveChanges() > 0;

                return returnValue;
            }
        }

        /// <summary>
        /// Update query status
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns>Returns the status of update</returns>
        private BooleanViewModel UpdateQueryStatusMySQL(UpdateQueryStatusBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                var user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var tqqdatabase = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (tqqdatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                // Unlike the type update, the query is matched by id only, not by the database's
                // catalog.
                var queryObj = context.tqqsqlexecs.Where(s => s.SQLExecId == model.SQLExecId);
                if (queryObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }
                var entity = queryObj.FirstOrDefault();
                if (entity == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }
                var returnValue = new BooleanViewModel(false);
                var currentStatus = context.tqqstatus.Where(a => a.StatusId == entity.StatusId).FirstOrDefault();
                var updatedStatus = context.tqqstatus.Where(a => a.StatusId == model.NewStatusId).FirstOrDefault();
                // If either the current or the requested status row is missing, StatusId is left
                // unchanged, but ChangedBy and DateLastChanged are still saved.
                if (currentStatus != null && updatedStatus != null)
                {
                    var inProcessStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var allSavedStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var voidStatus = Utility.GetEnumDescription(Constants.Status.Void);
                    var status = new System.Collections.Generic.List<string>() { inProcessStr, allSavedStr, voidStatus };
                    // The change is refused when the current description contains the text of
                    // InProcess, AllSaved or Void. For example, a query currently Void returns
                    // IsSuccess false without saving anything. Other current statuses may move to
                    // the requested one.
                    if (!status.Any(currentStatus.StatusDescription.Contains))
                    {
                        // Only a move to Active adds checks: the view named by FromObjectName must
                        // have Active status, if both the view and the Active row exist, and the
                        // license limit for the catalog must not be exceeded.
                        if (updatedStatus.StatusDescription.Equals(Utility.GetEnumDescription(Constants.Status.Active)))
                        {
                            // Verify view to use
                            var sqlViewObj = context.tqqsqlviews.Where(a => a.SQLName.Equals(entity.FromObjectName)).FirstOrDefault();
                            if (sqlViewObj != null)
                            {
                                var sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                                var sttActiveObj = context.tqqstatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                                if (sttActiveObj != null)
                                {
                                    if (sqlViewObj.StatusId != sttActiveObj.StatusId)
                                    {
                                        throw new Exception("View To Use is not active.");
                                    }
                                }
                            }

                            // The license check runs before the new status is assigned, so the
                            // query being activated is not yet counted as active.
                            var isExceedActiveQuery = _licenseHelperWrapper.IsExceedActiveQuery(tqqdatabase.Database);
                            if (isExceedActiveQuery)
                            {
                                throw new Exception("Number of active queries is exceeded license limitation.");
                            }

                        }
                        // Reached for any permitted transition, including ones whose target is not
                        // Active.
                        entity.StatusId = updatedStatus.StatusId;
                    }
                    else
                    {
                        returnValue.IsSuccess = false;
                        return returnValue;
                    }
                }
                // Audit fields are set on every path that reaches the save, including when the
                // status itself did not change.
                entity.ChangedBy = user.UserName;
                entity.DateLastChanged = DateTime.Now;
                context.tqqsqlexecs.Attach(entity);
                context.Entry(entity).State = EntityState.Modified;
                returnValue.IsSuccess = context.SaveChanges() > 0;

                return returnValue;
            }
        }
    }
}
