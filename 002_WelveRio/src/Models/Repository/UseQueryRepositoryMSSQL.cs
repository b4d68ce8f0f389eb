/*
 * Serves saved SQL Server stored-procedure queries to callers: it lists the active ones with
 * filtering, ordering and paging, returns one query's detail or parameter list, runs a query, and
 * turns its rows into export files. Each public override first checks the caller's role through
 * _utilityWrapper, at View level for reads and Use level for execution, and then hands off to a
 * private method. Each private method opens its own context from the injected factory and disposes
 * it before returning. Running a query loads its tQQSQLExecs row and checks its status and its
 * view's status. It can also check catalog access, then calls ProcName as a stored procedure and
 * reads a row set followed by a total count. The export paths all run the query through
 * ExecuteQuery, so its role check applies, and then pass the result to the export context chosen
 * by FileType.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Providers;
using log4net;
using Owin;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// SQL Server implementation of the query repository; every public method reaches a role check
    /// before any query is run, either directly or through ExecuteQuery.
    /// </summary>
    public class UseQueryRepositoryMSSQL : UseQueryRepositoryBase
    {
        /// <summary>
        /// Formats a query result as CSV, XLSX, two-level, JSON or print output; used by both
        /// export methods.
        /// </summary>
        private ExportQueryResultContext _exportQueryResult;
        /// <summary>
        /// Context factory; each private method calls Create() inside a using block, so a context
        /// lives only for one call.
        /// </summary>
        private readonly ISQLServerPELRIMEXDbContext _sQLServerPELRIMEXDbContext;
        private readonly IUtilityWrapper _utilityWrapper;

        public UseQueryRepositoryMSSQL(ExportQueryResultContext exportQueryResult, ISQLServerPELRIMEXDbContext sQLServerPELRIMEXDbContext, IUtilityWrapper utilityWrapper)
        {
            _exportQueryResult = exportQueryResult;
            _sQLServerPELRIMEXDbContext = sQLServerPELRIMEXDbContext;
            _utilityWrapper = utilityWrapper;
        }

        public override GetUseQueriesViewModel GetQueries(QueryModel model, string userId)
        {
            try
            {
                // Listing needs the UseQQ role at View level; without it a plain Exception is
                // thrown whose message names the role's description and the level.
                var targetRole = Constants.PELRIMEXRole.UseQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;

                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);

                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return GetQueriesMSSQL(model, userId);
            }
            catch (Exception)
            {
                // The catch only rethrows with throw;, which keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Same View-level check as GetQueries; the detail is built synchronously and returned
        /// directly, not as a Task.
        /// </summary>
        public override GetUseQueryDetailViewModel GetQueryDetailAsync(int key, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.UseQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;

                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);

                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return GetQueryDetailMSSQLAsync(key, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// queryName is matched against the stored ProcName column, so callers pass the procedure
        /// name here.
        /// </summary>
        public override List<GetQueryParameterViewModel> GetQueryParameters(string queryName, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.UseQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;

                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);

                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return GetQueryParametersMSSQLAsync(queryName, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override async Task<UseQueryResultViewModel> ExecuteQuery(ParameterModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.UseQQ;
                // Running a query needs the Use level rather than View, so a user who may browse
                // queries can still be refused here.
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);

                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return await ExecuteQueryMSSQL(model, userId, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override async Task<ExportQueryResultViewModel> ExportQueryResult(ExportQueryResultBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                // Copies the binding model into the shape ExecuteQuery expects; PELRIMEXParameters
                // become Parameters unchanged, so any paging parameters the caller sent still
                // apply.
                var getQueryResultModel = new ParameterModel()
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    Parameters = model.PELRIMEXParameters,
                    Id = model.Id
                };
                var queryData = await ExecuteQuery(getQueryResultModel, userId, cancellationToken);

                // FileType is compared by exact, case-sensitive string equality with the enum
                // names; any other value, including null, ends in NotImplementedException.
                if (model.FileType == Constants.ExportType.CSV.ToString())
                    return _exportQueryResult.ExportQueryResultCSV(model, queryData);
                else if (model.FileType == Constants.ExportType.XLSX.ToString())
                    return await _exportQueryResult.ExportQueryResultXLSX(model, queryData, userId, cancellationToken);
                else if (model.FileType == Constants.ExportType.TwoLevel.ToString())
                    return _exportQueryResult.ExportQueryResult2Level(model, queryData, userId, cancellationToken);
                else if (model.FileType == Constants.ExportType.JSON.ToString())
                    return _exportQueryResult.ExportQueryResultJSON(model, queryData, cancellationToken);
                else if (model.FileType == Constants.ExportType.PRINT.ToString())
                    return _exportQueryResult.ExportQueryResultPrint(model, queryData, cancellationToken);
                else
                    throw new NotImplementedException();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Has two modes. With no FileType it only runs the query and returns the rows and total.
        /// With a FileType it runs the query unpaged, builds the file from every row, and returns
        /// one page of rows alongside the file.
        /// </summary>
        public override async Task<ExecuteQueryAndExportViewModel> ExecuteQueryAndExport(ExportQueryResultBindingModel model, string userId, CancellationToken cancellation)
        {
            //If no export to file
            if (string.IsNullOrEmpty(model.FileType))
            {
                var modelExec = new ParameterModel()
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    Id = model.Id,
                    Parameters = model.PELRIMEXParameters
                };
                var execResult = await ExecuteQuery(modelExec, userId, cancellation);

                var returnResult = new ExecuteQueryAndExportViewModel()
                {
                    Data = execResult.Data,
                    TotalItems = execResult.TotalItems
                };
                return returnResult;
            }
            //Else: export to the requested file type
            else
            {
                // Forces @RowIndex to "-1" and @RowSize to null. The null value is skipped when
                // parameters are bound in ExecuteQueryMSSQL, so only @RowIndex = -1 reaches the
                // procedure.
                var modelExec = new ParameterModel()
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    Id = model.Id,
                    Parameters = new List<PELRIMEXParameter>
                    {
                        new PELRIMEXParameter(){ParameterName = "@RowIndex", Value = "-1"},
                        new PELRIMEXParameter(){ParameterName = "@RowSize", Value = null}
                    }
                };

                // The caller's own @RowIndex and @RowSize are removed so they don't appear twice
                // next to the forced values; all other parameters follow in their original order.
                var otherParams = model.PELRIMEXParameters.Where(s => s.ParameterName != "@RowIndex" && s.ParameterName != "@RowSize").ToList();
                modelExec.Parameters.AddRange(otherParams);

                var queryData = await ExecuteQuery(modelExec, userId, cancellation);

                if (model.FileType == Constants.ExportType.CSV.ToString())
                {
                    var exportResult = _exportQueryResult.ExportQueryResultCSV(model, queryData);
                    var returnResult = new ExecuteQueryAndExportViewModel()
                    {
                        TotalItems = queryData.TotalItems,
                        FileData = exportResult.FileData,
                        FileName = exportResult.FileName,
                        FileType = exportResult.FileType
                    };

                    // The page is cut in memory from the full result using the caller's paging
                    // values, counted from 0. For example, rowIndex 2 and rowSize 50 give
                    // Skip(100).Take(50), which is rows 101 to 150. A missing or null value
                    // converts to 0, and rowSize 0 leaves Data empty; a non-numeric value makes
                    // Convert.ToInt32 throw a FormatException.
                    var rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    var rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }
                else if (model.FileType == Constants.ExportType.XLSX.ToString())
                {
                    // Only XLSX export is awaited and receives userId; the other formats return
                    // synchronously.
                    var exportResult = await _exportQueryResult.ExportQueryResultXLSX(model, queryData, userId, cancellation);
                    var returnResult = new ExecuteQueryAndExportViewModel()
                    {
                        TotalItems = queryData.TotalItems,
                        FileData = exportResult.FileData,
                        FileName = exportResult.FileName,
                        FileType = exportResult.FileType
                    };

                    var rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    var rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }
                else if (model.FileType == Constants.ExportType.TwoLevel.ToString())
                {
                    var exportResult = _exportQueryResult.ExportQueryResult2Level(model, queryData, userId, cancellation);
                    var returnResult = new ExecuteQueryAndExportViewModel()
                    {
                        TotalItems = queryData.TotalItems,
                        FileData = exportResult.FileData,
                        FileName = exportResult.FileName,
                        FileType = exportResult.FileType
                    };

                    var rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    var rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }
                else if (model.FileType == Constants.ExportType.JSON.ToString())
                {
                    var exportResult = _exportQueryResult.ExportQueryResultJSON(model, queryData, cancellation);
                    var returnResult = new ExecuteQueryAndExportViewModel()
                    {
                        TotalItems = queryData.TotalItems,
                        FileData = exportResult.FileData,
                        FileName = exportResult.FileName,
                        FileType = exportResult.FileType
                    };

                    var rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    var rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }
                else if (model.FileType == Constants.ExportType.PRINT.ToString())
                {
                    var exportResult = _exportQueryResult.ExportQueryResultPrint(model, queryData, cancellation);
                    var returnResult = new ExecuteQueryAndExportViewModel()
                    {
                        TotalItems = queryData.TotalItems,
                        FileData = exportResult.FileData,
                        FileName = exportResult.FileName,
                        FileType = exportResult.FileType
                    };

                    var rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    var rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    // Print output returns every row when TotalItems is under 100. For example,
                    // with 80 rows all 80 come back whatever rowSize says; from 100 rows up, the
                    // same Skip/Take page as the other formats is used.
                    returnResult.Data = queryData.TotalItems < 100 ? queryData.Data : queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }
                else
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Runs the stored procedure behind a saved query and returns the first result set as rows
        /// and the second as TotalItems.
        /// </summary>
        private async Task<UseQueryResultViewModel> ExecuteQueryMSSQL(ParameterModel model, string userId, CancellationToken cancellationToken)
        {
            using (var ctx = _sQLServerPELRIMEXDbContext.Create())
            {
                // The query is looked up by model.Id; an unknown id throws before any connection
                // is opened.
                var dto = ctx.tQQSQLExecs.FirstOrDefault(s => s.SQLExecId == model.Id);
                if (dto == null) throw new Exception(string.Format("{0} is not found.", CommonConstants.Query));

                // The view check applies only when FromObjectName matches a saved view and a
                // status row whose description equals the Active description exists. If either is
                // missing, the view's state is not checked.
                var view = ctx.tQQSQLViews.FirstOrDefault(a => a.SQLName.Equals(dto.FromObjectName));

                if (view != null)
                {
                    var sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                    var sttActive = ctx.tQQStatus.FirstOrDefault(a => a.StatusDescription.Equals(sttActiveStr));

                    if (sttActive != null)
                    {
                        if (view.StatusId != sttActive.StatusId)
                            throw new Exception("View To Use is not active.");
                    }
                }

                // The query's own status is compared with the enum value directly. StatusId is
                // nullable, so a null status throws InvalidOperationException from .Value before
                // this message.
                if (dto.StatusId.Value != (int)Constants.Status.Active)
                    throw new Exception("Query is inactive.");

                // 1. Define the roles needed for the "IsEpilogue" logic
                var targetRole = Constants.PELRIMEXRole.UpdateAppData;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                // 2. Initialize the flag
                bool isDatabaseUpdater = false;

                // 3. Only perform the check if we have a valid userId
                if (!string.IsNullOrEmpty(userId) && userId != "anonymous")
                {
                    bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                    // The flag is true only when the user holds UpdateAppData at Use level and the
                    // query has a non-empty Epilogue; anonymous or empty users always get false.
                    isDatabaseUpdater = checkInRole && !string.IsNullOrEmpty(dto.Epilogue);
                }

                using (var cmd = ctx.Database.Connection.CreateCommand())
                {
                    // Opened once here; the catalog check, the parameter probe and the main
                    // command all run on this same open connection.
                    ctx.Database.Connection.Open();

                    if (!string.IsNullOrEmpty(dto.SQLCatalog))
                    {
                        using (var checkCmd = ctx.Database.Connection.CreateCommand())
                        {
                            // HAS_PERMS_BY_NAME returns 1 or 0 for the named database, or NULL
                            // when it cannot be evaluated; this probe is limited to 5 seconds.
                            checkCmd.CommandText = $"SELECT HAS_PERMS_BY_NAME(@DbName, 'DATABASE', 'CONNECT')";
                            checkCmd.CommandTimeout = 5;

                            // Pass the database name as a parameter
                            var dbParam = new SqlParameter("@DbName", dto.SQLCatalog);
                            checkCmd.Parameters.Add(dbParam);

                            var hasAccess = checkCmd.ExecuteScalar();

                            // Treat NULL, DBNull and 0 as no access (1 = TRUE)
                            if (hasAccess == null || hasAccess == DBNull.Value || (int)hasAccess == 0)
                            {
                                // The principal name in this message is a fixed literal, not read
                                // from the connection.
                                throw new Exception($"The server principal \"{"PELRIMEXLogin"}\" is not able to access the database \"{dto.SQLCatalog}\" under the current security context.");
                            }
                        }
                    }

                    cmd.CommandText = dto.ProcName;
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A timeout of 0 means no time limit in ADO.NET, so a long procedure runs
                    // until it finishes or cancellationToken stops the reader call.
                    cmd.CommandTimeout = 0;

                    // DYNAMIC CHECK: Does the procedure actually accept @IsEpilogue?
                    string checkParamQuery = @"SELECT COUNT(*) FROM sys.parameters p
                                          INNER JOIN sys.objects o ON p.object_id = o.object_id
                                          WHERE o.name = @ProcName AND p.name = '@IsEpilogue'";

                    using (var checkCmd = ctx.Database.Connection.CreateCommand())
                    {
                        checkCmd.CommandText = checkParamQuery;
                        var procNameParam = checkCmd.CreateParameter();
                        procNameParam.ParameterName = "@ProcName";
                        procNameParam.Value = dto.ProcName;
                        checkCmd.Parameters.Add(procNameParam);

                        // COUNT(*) comes back as an int, so the cast holds. The match uses the
                        // object name only, without a schema.
                        bool hasIsEpilogueParam = (int)checkCmd.ExecuteScalar() > 0;

                        // Only add the parameter if the SP explicitly defines it.
                        if (hasIsEpilogueParam)
                        {
                            var epilogueParam = new SqlParameter
                            {
                                ParameterName = "@IsEpilogue",
                                Value = isDatabaseUpdater,
                                SqlDbType = SqlDbType.Bit
                            };
                            cmd.Parameters.Add(epilogueParam);
                        }
                    }

                    // Only parameters with a non-empty value are bound, as strings. Null or empty
                    // ones are left off, so the procedure falls back to whatever default it
                    // declares for them.
                    foreach (PELRIMEXParameter param in model.Parameters)
                    {
                        if (!string.IsNullOrEmpty(param.Value))
                        {
                            DbParameter p = cmd.CreateParameter();
                            p.ParameterName = param.ParameterName;
                            p.Value = param.Value;
                            cmd.Parameters.Add(p);
                        }
                    }

                    // The procedure must return the data rows first, with dates formatted as
                    // MM/dd/yyyy, and then a second result set that ReadTotalItems reads the count
                    // from.
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        var rs = new UseQueryResultViewModel
                        {
                            Data = ResultHelper.Read(reader, cancellationToken, "MM/dd/yyyy").ToList()
                        };
                        reader.NextResult();
                        rs.TotalItems = ResultHelper.ReadTotalItems(reader);

                        return rs;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the query by procedure name, reloads it by id with its parameter rows included,
        /// and returns the parameters in ParamSeq order with their condition labels added.
        /// </summary>
        private List<GetQueryParameterViewModel> GetQueryParametersMSSQLAsync(string queryName, string userId)
        {
            using (var ctx = _sQLServerPELRIMEXDbContext.Create())
            {
                // If several saved queries share a ProcName, the first row returned is used.
                var item = ctx.tQQSQLExecs.FirstOrDefault(s => s.ProcName == queryName);
                if (item == null) throw new Exception(string.Format("{0} is not found.", CommonConstants.Query));

                var dto = ctx.tQQSQLExecs.Include("tQQSQLExecParams").FirstOrDefault(s => s.SQLExecId == item.SQLExecId);
                if (dto == null) throw new Exception(string.Format("{0} is not found.", CommonConstants.Query));

                // Inactive queries are refused here too, so parameters of a disabled query can't
                // be fetched.
                if (dto.StatusId.Value != (int)Constants.Status.Active)
                    throw new Exception("Query is inactive.");

                // Uses AutoMapper's static mapper; Params must be non-null after mapping or the
                // OrderBy below throws.
                var rs = Mapper.Map<GetUseQueryDetailViewModel>(dto);
                rs.Params = rs.Params.OrderBy(a => a.ParamSeq).ToList();

                foreach (var param in rs.Params)
                {
                    // One lookup per parameter. A ParamType with no matching condition type keeps
                    // whatever label the mapping gave it.
                    var condition = ctx.tQQConditionTypes.FirstOrDefault(a => a.ConditionTypeDesc.Equals(param.ParamType));
                    if (condition != null) param.ParamTypeLabel = condition.Label;
                }

                return rs.Params;
            }
        }

        /// <summary>
        /// Builds the full detail of one active query: sorted parameters with labels, database id,
        /// extra settings, view status, epilogue parts, and whether its Excel template is present.
        /// </summary>
        private GetUseQueryDetailViewModel GetQueryDetailMSSQLAsync(int key, string userId)
        {
            using (var ctx = _sQLServerPELRIMEXDbContext.Create())
            {
                var dto = ctx.tQQSQLExecs.Include("tQQSQLExecParams").FirstOrDefault(s => s.SQLExecId == key);
                if (dto == null)
                {
                    throw new Exception(string.Format("{0} is not found.", CommonConstants.Query));
                }
                if (dto.StatusId.Value != (int)Constants.Status.Active)
                {
                    throw new Exception("Query is inactive.");
                }

                var rs = Mapper.Map<GetUseQueryDetailViewModel>(dto);
                rs.Params = rs.Params.OrderBy(a => a.ParamSeq).ToList();

                foreach (var param in rs.Params)
                {
                    var condition = ctx.tQQConditionTypes.FirstOrDefault(a => a.ConditionTypeDesc.Equals(param.ParamType));
                    if (condition != null)
                    {
                        param.ParamTypeLabel = condition.Label;
                    }
                }

                if (!string.IsNullOrEmpty(dto.SQLCatalog))
                {
                    // DatabaseId is set only when an active database row matches both catalog and
                    // schema; otherwise the mapped value stays.
                    var db = ctx.tQQDatabases.FirstOrDefault(d => d.Database == dto.SQLCatalog && d.Schema == dto.SQLSchema && d.IsActive == true);
                    if (db != null)
                        rs.DatabaseId = db.DatabaseId;
                }

                if (!string.IsNullOrEmpty(dto.ExtraSettingsJson))
                {
                    // Malformed JSON makes the deserializer throw; the literal null gives a null
                    // object and leaves both settings as mapped.
                    var extraSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<QueryExtraSettings>(dto.ExtraSettingsJson);
                    if (extraSettings != null)
                    {
                        rs.ResultOptionEnabled = extraSettings.ResultOptionEnabled;
                        rs.DefaultExportFormat = extraSettings.DefaultExportFormat;
                    }
                }

                var view = ctx.tQQSQLViews.FirstOrDefault(a => a.SQLName.Equals(dto.FromObjectName));
                if (view != null)
                {
                    // ViewStatus is left as mapped when the query has no saved view or the view's
                    // status id has no status row.
                    var status = ctx.tQQStatus.FirstOrDefault(a => a.StatusId == view.StatusId);
                    if (status != null)
                    {
                        rs.ViewStatus = status.StatusDescription;
                    }
                }

                // Epilogue 
                rs.EpilogueBreakDown = GenerateHelper.BreakDownEpilogue(dto.Epilogue);
                // The URL flags are computed on the parts that BreakDownEpilogue returns, so its
                // result must be non-null even when Epilogue is empty.
                rs.EpilogueBreakDown.IsValidApplicationURL = Utility.IsValidURL(rs.EpilogueBreakDown.ApplicationURL);
                rs.EpilogueBreakDown.IsValidApplicationURLFallback = Utility.IsValidURL(rs.EpilogueBreakDown.ApplicationURLFallback);

                // Excel Template
                rs.ExcelTemplateToUseExist = false;
                // HasUploadedTemplate only means a file name is stored. ExcelTemplateToUseExist is
                // true only when the folder setting is also configured and the file exists there.
                rs.HasUploadedTemplate = !string.IsNullOrEmpty(dto.ExcelTemplateToUse);
                if (!string.IsNullOrEmpty(dto.ExcelTemplateToUse))
                {
                    var dir = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                    if (!string.IsNullOrEmpty(dir))
                    {
                        var fpath = System.IO.Path.Combine(dir, dto.ExcelTemplateToUse);
                        rs.ExcelTemplateToUseExist = System.IO.File.Exists(fpath);
                    }
                }

                return rs;
            }
        }

        /// <summary>
        /// Lists the active queries whose type is active, applies ordering and filters, counts the
        /// matches, and returns one page, or all rows when GetAll is set.
        /// </summary>
        private GetUseQueriesViewModel GetQueriesMSSQL(QueryModel model, string userId)
        {
            using (var ctx = _sQLServerPELRIMEXDbContext.Create())
            {
                // The active type keys are loaded into memory first; Contains on that list then
                // becomes an IN condition in the SQL.
                var activeTypeKeys = ctx.tQQTypeQueries
                                   .Where(q => q.IsActive == true)
                                   .Select(q => q.QuickQueryTypeKey)
                                   .ToList();

                var rawQuery = ctx.tQQSQLExecs.Where(e => activeTypeKeys.Contains(e.QuickQueryTypeKey) && e.StatusId == (int)Constants.Status.Active).AsQueryable();

                // The order is a System.Linq.Dynamic.Core string such as "SQLName desc", built
                // from FieldName and Type; without an Order, rows are sorted by SQLName ascending.
                if (model.Order != null)
                    rawQuery = rawQuery.OrderBy($"{model.Order.FieldName} {model.Order.Type}");
                else
                    rawQuery = rawQuery.OrderBy(s => s.SQLName);

                var filterConditions = new List<string>();
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    foreach (var filter in model.Filters)
                    {
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            // A DatabaseId filter becomes equality on both catalog and schema. A
                            // non-numeric value parses to 0, and when no database row matches, the
                            // filter adds no condition at all.
                            if (filter.FieldName == "DatabaseId")
                            {
                                int.TryParse(filter.FilterValue, out var dbId);
                                var database = ctx.tQQDatabases.FirstOrDefault(s => s.DatabaseId == dbId);
                                if (database != null)
                                {
                                    // Double quotes mark a string literal in the dynamic LINQ
                                    // syntax.
                                    var whereClause = $"SQLCatalog = \"{database.Database}\"";
                                    filterConditions.Add(whereClause);

                                    whereClause = $"SQLSchema = \"{database.Schema}\"";
                                    filterConditions.Add(whereClause);
                                }
                            }
                            else
                            {
                                // All other filters are turned into a dynamic where expression on
                                // tQQSQLExec by the shared utility.
                                var whereClause = Utility.GetWhereConditionString(typeof(tQQSQLExec), filter.FieldName, filter.FilterValue, null);
                                filterConditions.Add(whereClause);
                            }
                        }
                    }

                    // Conditions are joined with AND; a single condition is applied as it stands,
                    // which gives the same result.
                    if (filterConditions.Count > 0)
                    {
                        if (filterConditions.Count > 1)
                        {
                            var joinedWhereClause = string.Join(" AND ", filterConditions);
                            rawQuery = rawQuery.Where(joinedWhereClause);
                        }
                        else
                        {
                            rawQuery = rawQuery.Where(filterConditions[0]);
                        }
                    }
                }

                // The total is counted after filtering but before paging, so it reflects every
                // matching query.
                var totalItems = rawQuery.Count();

                if (model.GetAll)
                {
                    model.Page = 1;
                }
                else
                {
                    // Page counts from 1. For example, Page 3 with Count 20 gives
                    // Skip(40).Take(20). With GetAll the page is reported as 1 and ItemPerPage
                    // still echoes model.Count.
                    rawQuery = rawQuery.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                var rawData = rawQuery.AsEnumerable().ToList();

                var data = rawData.Select(f => Mapper.Map<GetUseQueryViewModel>(f)).ToList();

                // All database rows are loaded once and matched in memory by catalog only, so the
                // first row with that catalog wins even when schemas differ.
                var allDatabases = ctx.tQQDatabases.ToList();

                for (int i = 0; i < rawData.Count; i++)
                {
                    var typeKey = data[i].QuickQueryTypeKey;
                    // One type lookup per row; a key with no type row leaves QueryType empty.
                    var type = ctx.tQQTypeQueries.FirstOrDefault(a => a.QuickQueryTypeKey == typeKey);
                    data[i].QueryType = type != null ? type.QuickQueryType : string.Empty;

                    var database = allDatabases.FirstOrDefault(d => d.Database == rawData[i].SQLCatalog);
                    data[i].DatabaseId = database?.DatabaseId;
                    data[i].DatabaseName = database?.Database;
                }

                return new GetUseQueriesViewModel
                {
                    Data = data,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };
            }
        }
    }
}
