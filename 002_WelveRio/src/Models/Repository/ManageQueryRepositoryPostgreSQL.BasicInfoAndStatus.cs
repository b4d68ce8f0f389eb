/*
 * Validates and saves changes to saved query records (tQQSQLExec rows) in the PostgreSQL-backed
 * store: creating a query's basic information, updating it, switching its query type and changing
 * its status. Each of the four record methods opens its own context from _postgreSQLEQQDbContext.
 * After any name-length check, each one checks in the same order that the user exists with
 * LockoutEnabled false, that _utilityWrapper.VerifyUserDatabase accepts the database for that
 * user, and that the database row is active, throwing a plain Exception at the first failure.
 * Updates find the record by SQLExecId together with the database's Database value as SQLCatalog,
 * which creation copies onto the new row. The basic-information update also keeps an Excel
 * template file in a configured folder in step with the record, deleting a replaced file and
 * writing an uploaded one only after the save succeeds.
 */
using AutoMapper;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Helpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using System.Data.Entity;
using System.Data;
using System.Data.Common;
using System.IO;
using Newtonsoft.Json;

namespace WelveRio.Models.Repository
{
    public partial class ManageQueryRepositoryPostgreSQL : ManageQueryRepositoryBase
    {
        /// <summary>
        /// Resolves both paths to full form and requires the file path to start with the folder
        /// path plus a trailing separator, compared case-insensitively, and to be strictly longer.
        /// For folder "C:\t", "C:\t\a.xlsx" passes, "C:\t\..\x.xlsx" resolves to "C:\x.xlsx" and
        /// fails, and "C:\t" itself fails the length test.
        /// </summary>
        private static bool IsPathInsideFolder(string folderPath, string filePath)
        {
            var folderFullPath = Path.GetFullPath(folderPath);
            // Without the trailing separator, a sibling such as "C:\templates2\a.xlsx" would match
            // the prefix "C:\templates".
            if (!folderFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                folderFullPath += Path.DirectorySeparatorChar;
            }
            var fileFullPath = Path.GetFullPath(filePath);
            return fileFullPath.StartsWith(folderFullPath, StringComparison.OrdinalIgnoreCase)
                && fileFullPath.Length > folderFullPath.Length;
        }
        /// <summary>
        /// Replaces a query's basic information with a new entity mapped from the model, and
        /// returns whether the save changed rows plus the resulting status description. The stored
        /// row is read only to validate the collection id against its columns and to learn the
        /// previous template name. The mapped object is then attached as Modified, so every mapped
        /// property, including ones cleared below, is written over the stored values.
        /// </summary>
        private UpdateQueryBasicInformationViewModel UpdateBasicInformationPostgreSQL(UpdateCreatedQueryBindingModel model, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                // An empty setting skips all template file work below, while the database update
                // still happens.
                var excelTemplateFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");

                // A null ProcName throws NullReferenceException here, before any other check.
                if (model.ProcName.Length > 64)
                {
                    throw new Exception($"Technical name of this query exceeds limit length {64}. Please shorten your query name.");
                }

                var tQQAspNetUser = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);

                if (tQQAspNetUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var tQQDatabase = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);

                if (tQQDatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var updatedObj = Mapper.Map<tQQSQLExec>(model);

                // Read with AsNoTracking so the context is not already tracking an entity with
                // this key when updatedObj is attached later; the Include loads the columns used
                // for the collection id check.
                var updateQueryAlready = context.tQQSQLExecs.AsNoTracking().Include(e => e.tQQSQLCreatorColumns).FirstOrDefault(s => s.SQLExecId == model.SQLExecId
                    && s.SQLCatalog == tQQDatabase.Database);

                if (updateQueryAlready == null)
                {
                    throw new Exception($"{"Query"} is not found.");
                }

                // When two-level export is off or unset, the collection id is cleared. When it is
                // on, the id must be non-empty and, if the query already has creator columns, must
                // equal one of their ColumnName values. A query with no columns yet accepts any
                // non-empty id.
                if (!updatedObj.TwoLevelExport.HasValue || !updatedObj.TwoLevelExport.Value)
                {
                    updatedObj.CollectionId = null;
                }
                else
                {
                    if (string.IsNullOrEmpty(updatedObj.CollectionId))
                    {
                        throw new Exception($"Collection Id field can not be null!");
                    }

                    if (updateQueryAlready.tQQSQLCreatorColumns.Any())
                    {
                        var collectionIdColumn = updateQueryAlready.tQQSQLCreatorColumns.FirstOrDefault(s => s.ColumnName == updatedObj.CollectionId);
                        if (collectionIdColumn == null)
                        {
                            throw new Exception($"Collection Id field name '{updatedObj.CollectionId}' does not exist in list of columns!");
                        }
                    }
                }

                // Without a formatted template the three template fields are nulled, so the save
                // clears them on the stored row.
                if (!model.HasFormattedTemplate.HasValue || !model.HasFormattedTemplate.Value)
                {
                    updatedObj.WorksheetToPopulate = null;
                    updatedObj.ExcelTemplateToUse = null;
                    updatedObj.FirstDataColumn = null;
                }

                // ProcName uniqueness is checked across all queries regardless of catalog,
                // excluding this query's own id, so keeping the same name passes.
                var queryModelForCompareProcName = context.tQQSQLExecs.FirstOrDefault(a => a.ProcName == updatedObj.ProcName && a.SQLExecId != updatedObj.SQLExecId);
                if (queryModelForCompareProcName != null)
                {
                    throw new Exception("Query name is in used.");
                }

                var employee = context.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);

                if (employee != null)
                {
                    updatedObj.ChangedBy = employee.UserName;
                }

                updatedObj.DateLastChanged = DateTime.Now;

                // Query status
                if (model.QuerySelectedColumnsList.Count > 0)
                {
                    // At least one selected column marks the query AllSaved, otherwise it is
                    // InProcess. The status row is found by matching its description to the enum's
                    // description text, and if no row matches, StatusId stays as mapped from the
                    // model.
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var status = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var status = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId; //QueryStatus.inprocess
                    }
                }

                // Stored as a JSON object with the two properties ResultOptionEnabled and
                // DefaultExportFormat, replacing any earlier extra settings for this query.
                var extraSetting = new { model.ResultOptionEnabled, model.DefaultExportFormat };
                updatedObj.ExtraSettingsJson = JsonConvert.SerializeObject(extraSetting);

                context.tQQSQLExecs.Attach(updatedObj);
                context.Entry(updatedObj).State = EntityState.Modified;

                var result = new UpdateQueryBasicInformationViewModel();
                // SaveChanges returns the number of affected rows; a zero count leaves IsSuccess
                // false and skips all file handling below.
                result.IsSuccess = context.SaveChanges() > 0;

                // Reads the description from the database by the id just saved, so the caller gets
                // the status text rather than the id.
                result.QueryStatus = context.tQQStatuses.Where(a => a.StatusId == updatedObj.StatusId).Select(a => a.StatusDescription).FirstOrDefault();

                //If template had changed, then delete template old excel file.
                if (result.IsSuccess == true
                    && !string.IsNullOrEmpty(updateQueryAlready.ExcelTemplateToUse)
                    && updateQueryAlready.ExcelTemplateToUse != updatedObj.ExcelTemplateToUse)
                {
                    // Runs only when the save succeeded and the stored template name was non-empty
                    // and differs from the new one, including a new null when templates were
                    // switched off. The old path is joined from the stored name and deleted only
                    // if it stays inside the folder and exists. A failing delete is swallowed,
                    // leaving the file in place and the result unchanged.
                    if (!string.IsNullOrEmpty(excelTemplateFolderPath))
                    {
                        if (!Directory.Exists(excelTemplateFolderPath))
                        {
                            Directory.CreateDirectory(excelTemplateFolderPath);
                        }

                        var oldTemplatePath = Path.Combine(excelTemplateFolderPath, updateQueryAlready.ExcelTemplateToUse);

                        if (IsPathInsideFolder(excelTemplateFolderPath, oldTemplatePath) && File.Exists(oldTemplatePath))
                        {
                            try
                            {
                                File.Delete(oldTemplatePath);
                            }
                            catch 
                            { 
                            }
                        }
                    }
                }

                // The uploaded template bytes are written under the model's ExcelTemplateToUse
                // name, and File.Create truncates any existing file of that name. A name that
                // resolves outside the folder throws, but by then the record has already been
                // saved.
                if (result.IsSuccess == true && model.ExcelTemplateToUseBase64 != null)
                {
                    if (!string.IsNullOrEmpty(excelTemplateFolderPath))
                    {
                        if (!Directory.Exists(excelTemplateFolderPath))
                        {
                            Directory.CreateDirectory(excelTemplateFolderPath);
                        }

                        var pathOfUploadExcelTemplate = Path.Combine(excelTemplateFolderPath, model.ExcelTemplateToUse);
                        if (!IsPathInsideFolder(excelTemplateFolderPath, pathOfUploadExcelTemplate))
                        {
                            throw new Exception("Excel template file name is invalid.");
                        }
                        using (FileStream stream = File.Create(pathOfUploadExcelTemplate))
                        {
                            stream.Write(model.ExcelTemplateToUseBase64, 0, model.ExcelTemplateToUseBase64.Length);
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Inserts a new query record built from the model and returns its SQLExecId. The same user
        /// and database checks as the update run first, and the name uniqueness check runs before
        /// any status or metadata lookups.
        /// </summary>
        private AddCreatedQueryViewModel CreateBasicInformationPostgreSQL(AddCreatedQueryBindingModel model, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                // Same 64-character limit as the update path; a null ProcName throws
                // NullReferenceException here.
                if (model.ProcName.Length > 64)
                {
                    throw new Exception($"Technical name of this query exceeds limit length {64}. Please shorten your query name.");
                }

                var tQQAspNetUser = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);

                if (tQQAspNetUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var tQQDatabase = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);

                if (tQQDatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var saveObj = Mapper.Map<tQQSQLExec>(model);

                // Any existing query with the same ProcName blocks creation, whatever catalog it
                // belongs to.
                var existingSQLExec = context.tQQSQLExecs.
                    FirstOrDefault(a => a.ProcName == model.ProcName);
                if (existingSQLExec != null)
                {
                    throw new Exception("Query name is in used.");
                }

                // New queries start InProcess; if no status row has that description, StatusId
                // stays as mapped.
                var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);

                var status = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                if (status != null)
                {
                    saveObj.StatusId = status.StatusId;
                }
                

                var employee = context.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);

                if (employee != null)
                {
                    saveObj.CreatedBy = employee.UserName;
                    saveObj.ChangedBy = employee.UserName;
                }

                // These are two separate DateTime.Now reads, so the created and changed times can
                // differ by a few ticks.
                saveObj.DateCreated = DateTime.Now;
                saveObj.DateLastChanged = DateTime.Now;

                saveObj.HasGrouping = false;
                saveObj.Epilogue = string.Empty;

                // The SQL type row is found by comparing SQLType to the name of
                // Constants.TypeSQL.Recordset; if none matches, SQLTypeKey keeps its mapped value.
                var tQQSQLType = context.tQQTypeSQLs.
                    FirstOrDefault(a => a.SQLType.Equals(Constants.TypeSQL.Recordset.ToString()));

                if (tQQSQLType != null)
                {
                    saveObj.SQLTypeKey = tQQSQLType.SQLTypeKey;
                }

                // Copies server, catalog and schema from the database row. The catalog is what the
                // update methods match on, so they find a query created here only through a
                // database with the same Database value.
                var queryDatabase = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId);

                if (queryDatabase != null)
                {
                    saveObj.SourceServerName = queryDatabase.ServerInstance;
                    saveObj.SQLCatalog = queryDatabase.Database;
                    saveObj.SQLSchema = queryDatabase.Schema;
                }

                context.tQQSQLExecs.Add(saveObj);

                context.SaveChanges();

                // SQLExecId is read after SaveChanges, so any key value the database generates for
                // the insert is included.
                return new AddCreatedQueryViewModel()
                {
                    SQLExecId = saveObj.SQLExecId
                };
            }
        }

        /// <summary>
        /// Sets a query's QuickQueryTypeKey to the requested key after the shared user and database
        /// checks, stamps ChangedBy and DateLastChanged, and reports whether the save changed rows.
        /// </summary>
        private BooleanViewModel UpdateQueryTypePostgreSQL(UpdateQueryTypeBindingModel model, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                var tQQAspNetUser = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);

                if (tQQAspNetUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var tQQDatabase = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);

                if (tQQDatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The query must belong to the catalog of the user's verified database; a matching
                // id in another catalog is reported as not found.
                var queryData = context.tQQSQLExecs.Where(s => s.SQLExecId == model.SQLExecId
                    && s.SQLCatalog == tQQDatabase.Database);

                if (queryData == null)
                {
                    throw new Exception($"{"Query"} is not found.");
                }

                var updatedObj = queryData.FirstOrDefault();

                if (updatedObj == null)
                {
                    throw new Exception($"{"Query"} is not found.");
                }

                var result = new BooleanViewModel(false);

                updatedObj.QuickQueryTypeKey = model.NewQueryTypeKey;
                updatedObj.ChangedBy = tQQAspNetUser.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                context.tQQSQLExecs.Attach(updatedObj);
                // Setting the entry to Modified marks all of the entity's properties for the
                // update, not only the three changed above.
                context.Entry(updatedObj).State = EntityState.Modified;

                result.IsSuccess = context.SaveChanges() > 0;

                return result;
            }
        }

        /// <summary>
        /// Changes a query's status, with rules based on status description text. If either the
        /// current or the requested status id has no row, the status is left as it is and only
        /// ChangedBy and DateLastChanged are saved.
        /// </summary>
        private BooleanViewModel UpdateQueryStatusPostgreSQL(UpdateQueryStatusBindingModel model, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                var tQQAspNetUser = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);

                if (tQQAspNetUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var tQQDatabase = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);

                if (tQQDatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var queryData = context.tQQSQLExecs.Where(s => s.SQLExecId == model.SQLExecId && s.SQLCatalog == tQQDatabase.Database);

                if (queryData == null)
                {
                    throw new Exception($"{"Query"} is not found.");
                }

                var updatedObj = queryData.FirstOrDefault();

                if (updatedObj == null)
                {
                    throw new Exception($"{"Query"} is not found.");
                }

                var result = new BooleanViewModel(false);

                var queryStatus = context.tQQStatuses.FirstOrDefault(a => a.StatusId == updatedObj.StatusId);
                var queryNewStatus = context.tQQStatuses.FirstOrDefault(a => a.StatusId == model.NewStatusId);

                // check duplicate status
                if (queryStatus != null && queryNewStatus != null)
                {
                    string sttInActiveStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    string sttallSavedStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    string sttVoidStr = Utility.GetEnumDescription(Constants.Status.Void);
                    List<string> statusesList = new List<string>();
                    statusesList.Add(sttInActiveStr);
                    statusesList.Add(sttallSavedStr);
                    statusesList.Add(sttVoidStr);

                    // Asks whether the current description contains any of the InProcess, AllSaved
                    // or Void description strings as a substring. If it does, the method returns
                    // IsSuccess false without saving anything; otherwise the new status is
                    // applied.
                    if (statusesList.Any(queryStatus.StatusDescription.Contains) == false)
                    {
                        // Moving to Active adds two checks. First, a view whose SQLName equals the
                        // query's FromObjectName, if one is found, must itself carry the Active
                        // status id. Second, the license helper must not report the active query
                        // limit as exceeded for this catalog. A missing view or a missing Active
                        // status row skips the view check.
                        if (queryNewStatus.StatusDescription.Equals(Utility.GetEnumDescription(Constants.Status.Active)))
                        {
                            //When status change to active then need to do some checks
                            var queryForCheck = context.tQQSQLViews.FirstOrDefault(a => a.SQLName.Equals(updatedObj.FromObjectName));

                            if (queryForCheck != null)
                            {
                                var sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);

                                var activeStatus = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription.Equals(sttActiveStr));

                                if (activeStatus != null)
                                {
                                    if (queryForCheck.StatusId != activeStatus.StatusId)
                                    {
                                        throw new Exception("View To Use is not active.");
                                    }
                                }
                            }

                            var isExceedActiveQuery = _licenseHelperWrapper.IsExceedActiveQuery(tQQDatabase.Database);
                            if (isExceedActiveQuery)
                            {
                                throw new Exception("Number of active queries is exceeded license limitation.");
                            }
                        }
                        updatedObj.StatusId = queryNewStatus.StatusId;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }
                }

                // Reached both after a status change and when a status row was missing; in either
                // case the audit fields are updated and saved.
                updatedObj.ChangedBy = tQQAspNetUser.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                context.tQQSQLExecs.Attach(updatedObj);
                context.Entry(updatedObj).State = EntityState.Modified;

                result.IsSuccess = context.SaveChanges() > 0;

                return result;
            }
        }
    }
}
