/*
 * Serves the MySQL side of running saved queries: it lists registered queries, returns one query's
 * detail and its parameter definitions, runs a query's stored procedure, and turns the result into
 * a file. Public methods first check the caller's role through the utility wrapper, then hand off
 * to private methods. Each private method opens its own context from the injected factory and
 * disposes it before returning. ExecuteQuery is the only path to the stored procedure; both export
 * methods call it and pass its rows to the export context, which builds CSV, XLSX, two-level XLSX,
 * JSON or print output.
 */
using MySql.Data.MySqlClient;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Overrides the base repository members with MySQL-backed versions that read query, view,
    /// status, database and condition-type rows from the context's tables.
    /// </summary>
    public class UseQueryRepositoryMySQL : UseQueryRepositoryBase
    {
        /// <summary>
        /// Builds the file output for both export methods from an executed query result; it is
        /// assigned only in the constructor.
        /// </summary>
        private ExportQueryResultContext _exportQueryResult;
        /// <summary>
        /// Factory whose Create() gives a fresh context; every private method wraps it in a using
        /// block, so no connection outlives a single call.
        /// </summary>
        private readonly IMySQLEQQDbContext _mySQLEQQDbContext;
        /// <summary>
        /// Used for every role check and nothing else in this class.
        /// </summary>
        private readonly IUtilityWrapper _utilityWrapper;

        public UseQueryRepositoryMySQL(ExportQueryResultContext exportQueryResult, IMySQLEQQDbContext mySQLEQQDbContext, IUtilityWrapper utilityWrapper)
        {
            _exportQueryResult = exportQueryResult;
            _mySQLEQQDbContext = mySQLEQQDbContext;
            _utilityWrapper = utilityWrapper;
        }

        #region Get Queries

        /// <summary>
        /// Listing needs only the View level of the UseQQ role. The catch block rethrows with a
        /// bare throw, so callers get the original exception and stack trace unchanged.
        /// </summary>
        public override GetUseQueriesViewModel GetQueries(QueryModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.UseQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    // Produces a message such as "Requires role level '<description of UseQQ> -
                    // View' for this action.", using the enum's description attribute rather than
                    // its name.
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return GetQueriesMySQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same View check as GetQueries; the detail method it calls runs synchronously, so the
        /// result is returned directly despite the Async suffix.
        /// </summary>
        public override GetUseQueryDetailViewModel GetQueryDetailAsync(int key, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.UseQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return GetQueryDetailMySQLAsync(key, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same View check; parameters are looked up by procedure name, not by query id.
        /// </summary>
        public override System.Collections.Generic.List<GetQueryParameterViewModel> GetQueryParameters(string queryName, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.UseQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return GetQueryParametersMySQLAsync(queryName, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Execute Query
        /// <summary>
        /// Running a query needs the Use level rather than View, and every export path goes through
        /// here, so exports get the same check.
        /// </summary>
        public override async Task<UseQueryResultViewModel> ExecuteQuery(ParameterModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                // Check caller having enough privilege to use PELRIMEX as usual OR not
                var targetRole = Constants.PELRIMEXRole.UseQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                // The literal user id "anonymous" skips the role lookup completely;
                // ExecuteQueryMySQL also gives that id no epilogue rights.
                var isInRole = userId == "anonymous" || _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!isInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return await ExecuteQueryMySQL(model, userId, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Exports with the caller's parameters passed through unchanged, so the file holds
        /// whatever page those paging values ask for. ExecuteQueryAndExport, by contrast, replaces
        /// the paging values before running.
        /// </summary>
        public override async Task<ExportQueryResultViewModel> ExportQueryResult(ExportQueryResultBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                var getQueryResultModel = new ParameterModel()
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    Parameters = model.PELRIMEXParameters,
                    Id = model.Id
                };
                // The query runs before FileType is examined, so an unknown type still executes
                // the procedure and only then reaches NotSupportedException. FileType must equal
                // an enum name exactly, with the same case.
                var queryData = await ExecuteQuery(getQueryResultModel, userId, cancellationToken);

                // Export to CSV
                if (model.FileType == Constants.ExportType.CSV.ToString())
                {
                    return _exportQueryResult.ExportQueryResultCSV(model, queryData);
                }

                // Export to XLSX
                if (model.FileType == Constants.ExportType.XLSX.ToString())
                {
                    // XLSX is the only export here that is awaited; the two-level export also
                    // takes userId but returns synchronously.
                    return await _exportQueryResult.ExportQueryResultXLSX(model, queryData, userId, cancellationToken);
                }

                // Export to 2 Level XLSX
                if (model.FileType == Constants.ExportType.TwoLevel.ToString())
                {
                    return _exportQueryResult.ExportQueryResult2Level(model, queryData, userId, cancellationToken);
                }

                // Export to JSON
                if (model.FileType == Constants.ExportType.JSON.ToString())
                {
                    return _exportQueryResult.ExportQueryResultJSON(model, queryData, cancellationToken);
                }

                // Export for print
                if (model.FileType == Constants.ExportType.PRINT.ToString())
                {
                    return _exportQueryResult.ExportQueryResultPrint(model, queryData, cancellationToken);
                }
                // Reached for a null FileType or any string that is not one of the five enum
                // names.
                throw new NotSupportedException();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Execute query and export to file using the same result data
        /// </summary>
        /// <param name="model">export parameters</param>
        /// <param name="userId">user requiring export result data</param>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        public override async Task<ExecuteQueryAndExportViewModel> ExecuteQueryAndExport(ExportQueryResultBindingModel model, string userId, CancellationToken cancellation)
        {
            // A null or empty FileType means a plain run: the caller's parameters pass through
            // untouched, only Data and TotalItems are filled, and no file is produced.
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
                var returnResult = new ExecuteQueryAndExportViewModel();
                returnResult.Data = execResult.Data;
                returnResult.TotalItems = execResult.TotalItems;
                return returnResult;
            }
            else
            {
                // Modify return all result for export data
                var modelExec = new ParameterModel()
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    Id = model.Id
                };
                // The paging pair is put first as "-1" and null; a null value is sent as SQL NULL
                // by ExecuteQueryMySQL. The caller's own paging values stay in model and are used
                // after the run to cut out the on-screen page.
                modelExec.Parameters = new List<PELRIMEXParameter>()
                {
                    new PELRIMEXParameter()
                    {
                        ParameterName = "@RowIndex",
                        Value = "-1"
                    },
                    new PELRIMEXParameter()
                    {
                        ParameterName = "@RowSize",
                        Value = null
                    }
                };
                // The caller's @RowIndex and @RowSize entries are removed so the procedure does
                // not receive two values under the same name.
                var otherParams = model.PELRIMEXParameters.Where(s => s.ParameterName != "@RowIndex" && s.ParameterName != "@RowSize").ToList();
                modelExec.Parameters.AddRange(otherParams);
                // One execution feeds both the file and the page returned to the screen, so both
                // come from the same snapshot of data.
                var queryData = await ExecuteQuery(modelExec, userId, cancellation);

                // Export to CSV
                if (model.FileType == Constants.ExportType.CSV.ToString())
                {
                    var exportResult = _exportQueryResult.ExportQueryResultCSV(model, queryData);
                    // Return the original model
                    var returnResult = new ExecuteQueryAndExportViewModel();
                    returnResult.TotalItems = queryData.TotalItems;
                    returnResult.FileData = exportResult.FileData;
                    returnResult.FileName = exportResult.FileName;
                    returnResult.FileType = exportResult.FileType;
                    // A missing @RowIndex or @RowSize gives 0 through FirstOrDefault, and
                    // Convert.ToInt32 turns a null string into 0; a non-numeric value throws
                    // FormatException. Example: rowIndex 2 and rowSize 25 skip 50 rows and take
                    // rows 51–75, so rowIndex counts from zero. With rowSize 0, Data is empty
                    // while the file still has every row.
                    var rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    var rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }

                // Export to XLSX
                if (model.FileType == Constants.ExportType.XLSX.ToString())
                {
                    // Same slicing as the CSV branch; only the file is built differently, and this
                    // call is awaited.
                    var exportResult = await _exportQueryResult.ExportQueryResultXLSX(model, queryData, userId, cancellation);
                    // Return the modified model
                    var returnResult = new ExecuteQueryAndExportViewModel();
                    returnResult.TotalItems = queryData.TotalItems;
                    returnResult.FileData = exportResult.FileData;
                    returnResult.FileName = exportResult.FileName;
                    returnResult.FileType = exportResult.FileType;
                    var rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    var rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }

                // Export to 2 Level XLSX
                if (model.FileType == Constants.ExportType.TwoLevel.ToString())
                {
                    // The two-level export returns synchronously; TotalItems still reports the
                    // full count from the second result set.
                    var exportResult = _exportQueryResult.ExportQueryResult2Level(model, queryData, userId, cancellation);
                    // Return the modified model
                    var returnResult = new ExecuteQueryAndExportViewModel();
                    returnResult.TotalItems = queryData.TotalItems;
                    returnResult.FileData = exportResult.FileData;
                    returnResult.FileName = exportResult.FileName;
                    returnResult.FileType = exportResult.FileType;
                    var rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    var rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }

                // Export to JSON
                if (model.FileType == Constants.ExportType.JSON.ToString())
                {
                    // The JSON file covers every row, while Data holds only the requested page.
                    var exportResult = _exportQueryResult.ExportQueryResultJSON(model, queryData, cancellation);
                    // Return the original model
                    var returnResult = new ExecuteQueryAndExportViewModel();
                    returnResult.TotalItems = queryData.TotalItems;
                    returnResult.FileData = exportResult.FileData;
                    returnResult.FileName = exportResult.FileName;
                    returnResult.FileType = exportResult.FileType;

                    var rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    var rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }

                if (model.FileType == Constants.ExportType.PRINT.ToString())
                {
                    // Print output is built from the full result, like the other formats.
                    var exportResult = _exportQueryResult.ExportQueryResultPrint(model, queryData, cancellation);
                    // Return the original model
                    var returnResult = new ExecuteQueryAndExportViewModel();
                    returnResult.TotalItems = queryData.TotalItems;
                    returnResult.FileData = exportResult.FileData;
                    returnResult.FileName = exportResult.FileName;
                    returnResult.FileType = exportResult.FileType;

                    var rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    var rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    // Below 100 total items, every row is returned and paging is ignored. For
                    // example, TotalItems 80 with rowSize 25 returns all 80 rows; at 100 or more
                    // it slices the same way as the other branches.
                    returnResult.Data = queryData.TotalItems < 100 ? queryData.Data : queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }

                // As in ExportQueryResult, this is reached only after the query has already run.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Checks run in a fixed order before anything executes: the query row must exist, its
        /// registered view (if any) must be active, the query must be active, and the procedure
        /// name must match. The method then probes the procedure for an IsEpilogue parameter, binds
        /// the caller's values, and reads two result sets: the rows and then the total count.
        /// </summary>
        private async Task<UseQueryResultViewModel> ExecuteQueryMySQL(ParameterModel model, string userId, CancellationToken cancellationToken)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                // A missing id and a procedure-name mismatch produce the same "Query is not
                // found." message.
                var queryObj = context.tqqsqlexecs.Where(s => s.SQLExecId == model.Id).FirstOrDefault();
                if (queryObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }

                // check if underlying view is registered, check operation of view if yes
                var viewObj = context.tqqsqlviews.Where(a => a.SQLName.Equals(queryObj.FromObjectName)).FirstOrDefault();
                if (viewObj != null)
                {
                    var sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                    var sttActive = context.tqqstatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                    if (sttActive != null)
                    {
                        if (viewObj.StatusId != sttActive.StatusId)
                        {
                            throw new Exception("View To Use is not active.");
                        }
                    }
                }

                // Unlike the view check, the query status is compared to the enum's integer value
                // directly. Reading .Value on a null StatusId throws InvalidOperationException.
                if (queryObj.StatusId.Value != (int)Constants.Status.Active)
                {
                    throw new Exception("Query is inactive.");
                }

                // The command name from the caller must equal the stored ProcName, ignoring case.
                // This way the id and the name must both point at the same registered query before
                // anything runs.
                if (string.IsNullOrEmpty(model.CommandName) || string.IsNullOrEmpty(queryObj.ProcName)
                    || !string.Equals(model.CommandName, queryObj.ProcName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }

                // Check caller having enough privilege to run the query's epilogue OR not
                var targetRole = Constants.PELRIMEXRole.UpdateAppData;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                // The flag becomes true only when the user id is non-empty, is not "anonymous",
                // holds UpdateAppData at Use level, and the query has a non-empty Epilogue.
                var isDatabaseUpdater = false;
                if (!string.IsNullOrEmpty(userId) && userId != "anonymous")
                {
                    var isInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                    isDatabaseUpdater = isInRole && !string.IsNullOrEmpty(queryObj.Epilogue);
                }

                using (var cmd = context.Database.Connection.CreateCommand())
                {
                    // The connection is opened explicitly because both the probe command and the
                    // main command execute on it before the reader is read.
                    context.Database.Connection.Open();
                    cmd.CommandText = model.CommandName;
                    cmd.CommandType = CommandType.StoredProcedure;
                    // In ADO.NET a CommandTimeout of 0 means no time limit; cancellation relies on
                    // the token passed to ExecuteReaderAsync.
                    cmd.CommandTimeout = 0;

                    // Check if the isEpilogue parameter exists in the MySQL stored procedure
                    string checkParamQuery = @"SELECT COUNT(*) FROM information_schema.parameters 
                                               WHERE specific_schema = DATABASE() 
                                               AND UPPER(specific_name) = UPPER(@ProcName) 
                                               AND parameter_name = 'IsEpilogue'";
                    
                    // Counts parameters named IsEpilogue on a procedure of that name in the
                    // current database, comparing names in upper case. Procedures without that
                    // parameter are never sent the flag, so they are not given an argument they
                    // don't declare.
                    using (var checkCmd = context.Database.Connection.CreateCommand())
                    {
                        checkCmd.CommandText = checkParamQuery;
                        var procNameParam = checkCmd.CreateParameter();
                        procNameParam.ParameterName = "@ProcName";
                        procNameParam.Value = model.CommandName;
                        checkCmd.Parameters.Add(procNameParam);
                        
                        bool hasIsEpilogueParam = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                        
                        if (hasIsEpilogueParam)
                        {
                            // Parameter exists, pass it
                            var epilogueParam = new MySqlParameter
                            {
                                ParameterName = "IsEpilogue",
                                Value = isDatabaseUpdater,
                                MySqlDbType = MySqlDbType.Byte
                            };
                            // The flag is added before the caller's parameters and typed as Byte.
                            cmd.Parameters.Add(epilogueParam);
                        }
                    }

                    // Parameters must be non-null here, or the loop throws. Each entry except one
                    // named @TotalRows becomes a MySqlParameter with the caller's name.
                    foreach (var param in model.Parameters)
                    {
                        if (!param.ParameterName.Equals("@TotalRows"))
                        {
                            // Convert date parameters to yyyy-MM-dd format for MySQL compatibility
                            if (param.DataType != null && param.DataType.Contains("date") && !string.IsNullOrEmpty(param.Value))
                            {
                                DateTime dateValue;
                                // Applies to a non-empty value whose DataType contains "date",
                                // matched case-sensitively, so "datetime" also qualifies. The
                                // value is parsed with the current culture and rewritten in place
                                // on the caller's object as year-month-day, dropping any time
                                // part. If parsing fails, dateValue stays DateTime.MinValue and
                                // that formatted value is sent.
                                DateTime.TryParse(param.Value, out dateValue);
                                param.Value = dateValue.ToString("yyyy-MM-dd");
                            }
                            
                            var p = new MySqlParameter
                            {
                                ParameterName = param.ParameterName
                            };
                            // A non-empty value is sent as a string and left to the connector or
                            // server to convert; a null or empty value becomes SQL NULL typed as
                            // VarChar.
                            if (!string.IsNullOrEmpty(param.Value))
                            {
                                p.Value = param.Value;
                            }
                            else
                            {
                                p.Value = DBNull.Value;
                                p.MySqlDbType = MySqlDbType.VarChar;
                            }
                            cmd.Parameters.Add(p);
                        }
                    }

                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        var rs = new UseQueryResultViewModel();
                        // ToList reads the whole first result set before NextResult moves past it.
                        // "MM/dd/yyyy" is passed to ResultHelper.Read as its format argument.
                        rs.Data = ResultHelper.Read(reader, cancellationToken, "MM/dd/yyyy").ToList();

                        reader.NextResult();
                        // The procedure is expected to return a second result set carrying the
                        // total; the bool returned by NextResult is not checked.
                        rs.TotalItems = ResultHelper.ReadTotalItems(reader);

                        return rs;
                    }
                }
            }
        }

        /// <summary>
        /// Loads one query for display, with its parameters, type labels, database id, view status,
        /// epilogue parts, template state and extra settings. It rejects missing or inactive
        /// queries with the same messages as execution, but only reports the view status rather
        /// than refusing.
        /// </summary>
        private GetUseQueryDetailViewModel GetQueryDetailMySQLAsync(int key, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                // Include loads the related parameter rows with the query, so the mapper can fill
                // Params from them.
                var queryObj = context.tqqsqlexecs.Include("tQQSQLExecParams").Where(s => s.SQLExecId == key).FirstOrDefault();
                if (queryObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }

                if (queryObj.StatusId.Value != (int)Constants.Status.Active)
                {
                    throw new Exception("Query is inactive.");
                }

                // After mapping, Params is re-sorted by ParamSeq so the form follows the
                // configured sequence rather than database order.
                var result = AutoMapper.Mapper.Map<GetUseQueryDetailViewModel>(queryObj);

                // Sort params
                result.Params = result.Params.OrderBy(a => a.ParamSeq).ToList();

                // Get control type
                foreach (var item in result.Params)
                {
                    // One lookup per parameter, matching ConditionTypeDesc to ParamType; with no
                    // match, ParamTypeLabel keeps its mapped value.
                    var paramTypeObj = context.tqqconditiontypes.Where(a => a.ConditionTypeDesc.Equals(item.ParamType)).FirstOrDefault();
                    if (paramTypeObj != null)
                    {
                        item.ParamTypeLabel = paramTypeObj.Label;
                    }
                }

                // Match Database
                if (!string.IsNullOrEmpty(queryObj.SQLCatalog))
                {
                    // DatabaseId is set only from an active database whose name equals SQLCatalog;
                    // otherwise it keeps whatever the mapper gave it.
                    var dbObj = context.tqqdatabases.Where(d => d.Database == queryObj.SQLCatalog && d.IsActive).FirstOrDefault();
                    if (dbObj != null)
                    {
                        result.DatabaseId = dbObj.DatabaseId;
                    }
                }

                // Check view
                var viewObj = context.tqqsqlviews.Where(a => a.SQLName.Equals(queryObj.FromObjectName)).FirstOrDefault();
                if (viewObj != null)
                {
                    // The view's status is looked up by id and returned as text, so the caller
                    // sees the state without the query being rejected.
                    var viewStatus = context.tqqstatus.Where(a => a.StatusId == viewObj.StatusId).FirstOrDefault();
                    if (viewStatus != null)
                    {
                        result.ViewStatus = viewStatus.StatusDescription;
                    }
                }

                // Break down epilogue
                result.EpilogueBreakDown = GenerateHelper.BreakDownEpilogue(queryObj.Epilogue);
                // Validity is computed for both the primary and the fallback URL parsed from the
                // epilogue.
                result.EpilogueBreakDown.IsValidApplicationURL = Utility.IsValidURL(result.EpilogueBreakDown.ApplicationURL);
                result.EpilogueBreakDown.IsValidApplicationURLFallback = Utility.IsValidURL(result.EpilogueBreakDown.ApplicationURLFallback);

                result.ExcelTemplateToUseExist = false;
                // HasUploadedTemplate reflects only the stored file name. ExcelTemplateToUseExist
                // also needs a configured folder setting and the file present on disk; an empty
                // setting leaves it false.
                result.HasUploadedTemplate = !string.IsNullOrEmpty(queryObj.ExcelTemplateToUse);
                if (!string.IsNullOrEmpty(queryObj.ExcelTemplateToUse))
                {
                    var sqlObjListPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                    if (!string.IsNullOrEmpty(sqlObjListPath))
                    {
                        var templatePath = System.IO.Path.Combine(sqlObjListPath, queryObj.ExcelTemplateToUse);
                        result.ExcelTemplateToUseExist = System.IO.File.Exists(templatePath);
                    }
                }

                // Parse extra settings JSON
                if (!string.IsNullOrEmpty(queryObj.ExtraSettingsJson))
                {
                    // Malformed JSON throws out of this method. JSON text of "null" yields null,
                    // which the check below guards, and only two settings are copied.
                    var extraSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<QueryExtraSettings>(queryObj.ExtraSettingsJson);
                    if (extraSettings != null)
                    {
                        result.ResultOptionEnabled = extraSettings.ResultOptionEnabled;
                        result.DefaultExportFormat = extraSettings.DefaultExportFormat;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Returns one page of active queries whose query type is active, after optional ordering
        /// and filters, with the total counted before paging and each row enriched with its type
        /// name and database.
        /// </summary>
        private GetUseQueriesViewModel GetQueriesMySQL(QueryModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                // The active type keys are loaded into memory first, so the Contains below is sent
                // to the database as a list of constant keys.
                var activeTypeKeys = context.tqqtypequeries
                    .Where(q => q.IsActive == true)
                    .Select(q => q.QuickQueryTypeKey)
                    .ToList();
                var query = context.tqqsqlexecs.Where(e => activeTypeKeys.Contains(e.QuickQueryTypeKey) && e.StatusId == (int)Constants.Status.Active).AsQueryable();

                if (model.Order != null)
                {
                    // Dynamic LINQ ordering from text. For example, FieldName "SQLName" and Type
                    // "desc" give "SQLName desc". With no Order, rows sort by SQLName ascending.
                    query = query.OrderBy(model.Order.FieldName + " " + model.Order.Type);
                }
                else
                {
                    query = query.OrderBy(s => s.SQLName);
                }

                if (model.Filters != null && model.Filters.Count > 0)
                {
                    var wheres = new List<string>();

                    foreach (var filt in model.Filters)
                    {
                        // Filters with a blank value are skipped entirely.
                        if (!string.IsNullOrEmpty(filt.FilterValue))
                        {
                            if (filt.FieldName == "DatabaseId")
                            {
                                int dbId;
                                // A non-numeric id parses to 0. When no database row matches, no
                                // condition is added, so this filter does not narrow the list.
                                int.TryParse(filt.FilterValue, out dbId);

                                var db = context.tqqdatabases.Where(s => s.DatabaseId == dbId).FirstOrDefault();
                                if (db != null)
                                {
                                    // Builds a Dynamic LINQ expression that compares SQLCatalog to
                                    // the database name, quoted with double quotes.
                                    var catalogFilter = string.Format("SQLCatalog = \"{0}\"", db.Database);
                                    wheres.Add(catalogFilter);
                                }

                            }
                            else
                            {
                                // Every other field is turned into a condition string by Utility,
                                // checked against the tqqsqlexec type.
                                var whereString = Utility.GetWhereConditionString(typeof(tqqsqlexec), filt.FieldName, filt.FilterValue);
                                wheres.Add(whereString);
                            }
                        }
                    }

                    if (wheres.Count > 0)
                    {
                        if (wheres.Count > 1)
                        {
                            // All conditions are combined with AND; the single-condition branch
                            // gives the same result as the join.
                            var wherestr = string.Join(" AND ", wheres);
                            query = query.Where(wherestr);
                        }
                        else
                        {
                            query = query.Where(wheres[0]);
                        }
                    }
                }

                // The count is taken after filtering but before paging, so TotalItems is the full
                // number of matches.
                var total = query.Count();

                // Get all
                if (model.GetAll)
                {
                    // GetAll resets Page to 1 and skips paging; ItemPerPage still reports
                    // model.Count.
                    model.Page = 1;
                }
                else
                {
                    // Page is 1-based. For example, Page 3 with Count 20 skips 40 rows and takes
                    // rows 41–60.
                    query = query.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // The raw entities are kept beside the mapped list because SQLCatalog is read from
                // them. The indexes line up because data is built from rawData in the same order.
                var rawData = query.AsEnumerable().ToList();
                var data = rawData.Select(f => AutoMapper.Mapper.Map<GetUseQueryViewModel>(f)).ToList();
                var dbs = context.tqqdatabases.ToList();
                for (var i = 0; i < rawData.Count; i++)
                {
                    var typeKey = data[i].QuickQueryTypeKey;
                    // One type lookup per row; a missing type gives an empty QueryType.
                    var typeObj = context.tqqtypequeries.FirstOrDefault(a => a.QuickQueryTypeKey == typeKey);
                    data[i].QueryType = typeObj != null ? typeObj.QuickQueryType : string.Empty;
                    // Databases are loaded once and matched by name, whether active or not. No
                    // match leaves both DatabaseId and DatabaseName null.
                    var db = dbs.FirstOrDefault(d => d.Database == rawData[i].SQLCatalog);
                    data[i].DatabaseId = db?.DatabaseId;
                    data[i].DatabaseName = db?.Database;
                }

                var rs = new GetUseQueriesViewModel()
                {
                    Data = data,
                    ItemPerPage = model.Count,
                    TotalItems = total,
                    CurrentPage = model.Page
                };
                return rs;
            }
        }

        /// <summary>
        /// Finds the query by procedure name, then reloads it by id with its parameter rows. It
        /// applies the same inactive check and label lookup as the detail method, but returns only
        /// the sorted parameter list.
        /// </summary>
        private List<GetQueryParameterViewModel> GetQueryParametersMySQLAsync(string queryName, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                // If several rows share the ProcName, the first one returned is used.
                var queryObjTemp = context.tqqsqlexecs.Where(s => s.ProcName == queryName).FirstOrDefault();
                if (queryObjTemp == null) throw new Exception(string.Format("{0} is not found.", "Query"));

                // The second read is needed because the first lookup did not include the parameter
                // rows.
                var queryObj = context.tqqsqlexecs.Include("tQQSQLExecParams").Where(s => s.SQLExecId == queryObjTemp.SQLExecId).FirstOrDefault();
                if (queryObj == null) throw new Exception(string.Format("{0} is not found.", "Query"));
                if (queryObj.StatusId.Value != (int)Constants.Status.Active) throw new Exception("Query is inactive.");

                var result = AutoMapper.Mapper.Map<GetUseQueryDetailViewModel>(queryObj);
                result.Params = result.Params.OrderBy(a => a.ParamSeq).ToList();
                foreach (var item in result.Params)
                {
                    var paramTypeObj = context.tqqconditiontypes.Where(a => a.ConditionTypeDesc.Equals(item.ParamType)).FirstOrDefault();
                    if (paramTypeObj != null)
                    {
                        item.ParamTypeLabel = paramTypeObj.Label;
                    }
                }

                return result.Params;
            }
        }
    }
}
