/*
 * Runs stored PostgreSQL query functions for users and shapes their results for display, export
 * and query browsing. The public overrides check a role through the utility wrapper and then hand
 * off to the private PostgreSQL methods in the region below. Listing, detail and parameters need
 * View level. Execution needs Use level, and the literal user id "anonymous" is exempt from that
 * check. Execution looks up the stored query record by Id and checks its status and function name.
 * It then builds a SELECT call to a function in the public schema with typed Npgsql parameters and
 * reads one JSON column carrying Result and Count. Both export paths run that same execution and
 * hand the result to the export context by file type.
 */
using AutoMapper;
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Each private PostgreSQL method opens its own entity context or connection inside a using
    /// block and disposes it before returning, so an instance keeps no connection state between
    /// calls.
    /// </summary>
    public class UseQueryRepositoryPostgreSQL : UseQueryRepositoryBase
    {
        /// <summary>
        /// Factory whose Create call yields a new entity context; each caller owns and disposes the
        /// context it gets.
        /// </summary>
        private readonly IPostgreSQLEQQDbContext _postgreSQLEQQDbContext;
        /// <summary>
        /// Performs the role checks made by the public entry points, directly or through
        /// ExecuteQuery, and the update-rights check during execution.
        /// </summary>
        private readonly IUtilityWrapper _utilityWrapper;
        /// <summary>
        /// Supplies the function argument names used to build the call text, and converts parameter
        /// strings into Npgsql values and types.
        /// </summary>
        private readonly IManageQueryRepositoryPostgreSQLHelper _postgreSQLHelper;
        /// <summary>
        /// Turns an executed query result into a file for one export format; both export entry
        /// points use it.
        /// </summary>
        private ExportQueryResultContext _exportQueryResult;

        /// <summary>
        /// Dependencies are only stored here; nothing is opened or validated at construction.
        /// </summary>
        public UseQueryRepositoryPostgreSQL(
            ExportQueryResultContext exportQueryResult,
            IPostgreSQLEQQDbContext postgreSQLEQQDbContext,
            IUtilityWrapper utilityWrapper,
            IManageQueryRepositoryPostgreSQLHelper postgreSQLHelper)
        {
            this._exportQueryResult = exportQueryResult;
            this._postgreSQLEQQDbContext = postgreSQLEQQDbContext;
            this._utilityWrapper = utilityWrapper;
            this._postgreSQLHelper = postgreSQLHelper;
        }

        /// <summary>
        /// Checks that the user may use queries, then runs the stored function. The "anonymous" id
        /// skips the role check here, and ExecuteQueryPostgreSQL also never grants it update
        /// rights, so the isepilogue flag it sends stays false.
        /// </summary>
        public override async Task<UseQueryResultViewModel> ExecuteQuery(ParameterModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.UseQQ;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = userId == "anonymous" || this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);

                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    // A failed check surfaces as a plain Exception naming the role description and
                    // level, for example "Requires role level '<description> - Use' for this
                    // action."
                    throw new Exception(exceptionMessage);
                }

                return await this.ExecuteQueryPostgreSQL(model, userId, cancellationToken);

            }
            catch (Exception)
            {
                // Rethrows with the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Runs a query and, when a file type is given, also builds an export file while still
        /// returning one page of rows for display. With no file type the caller's parameters pass
        /// through unchanged, and only Data and TotalItems are filled.
        /// </summary>
        public override async Task<ExecuteQueryAndExportViewModel> ExecuteQueryAndExport(ExportQueryResultBindingModel model, string userId, CancellationToken cancellation)
        {
            if (string.IsNullOrEmpty(model.FileType))
            {
                // The same parameter list instance from the export model is passed on, so the
                // in-place date normalization during execution changes the caller's parameter
                // objects.
                ParameterModel modelExec = new ParameterModel
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    Id = model.Id,
                    Parameters = model.PELRIMEXParameters
                };

                UseQueryResultViewModel execResult = await this.ExecuteQuery(modelExec, userId, cancellation);

                ExecuteQueryAndExportViewModel returnResult = new ExecuteQueryAndExportViewModel
                {
                    Data = execResult.Data,
                    TotalItems = execResult.TotalItems
                };

                return returnResult;
            }
            else
            {
                // For exports the caller's paging values are replaced: @RowIndex is sent as "-1"
                // and @RowSize as null. The page shown on screen is cut from the returned rows
                // afterwards, in memory.
                ParameterModel modelExec = new ParameterModel
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    Id = model.Id,
                    Parameters = new List<PELRIMEXParameter>{
                        new PELRIMEXParameter 
                        { 
                            ParameterName = "@RowIndex", 
                            Value = "-1"
                        },
                        new PELRIMEXParameter
                        { 
                            ParameterName = "@RowSize", 
                            Value = null
                        }
                    }
                };

                // Every other caller parameter is appended after the two paging entries. Names are
                // compared exactly and case-sensitively against "@RowIndex" and "@RowSize".
                List<PELRIMEXParameter> otherParams = model.PELRIMEXParameters.Where(s => s.ParameterName != "@RowIndex" && s.ParameterName != "@RowSize").ToList();
                modelExec.Parameters.AddRange(otherParams);

                // The query runs before the file type is matched, so an unknown type still
                // executes the query and then reaches the NotSupportedException at the end.
                UseQueryResultViewModel queryData = await this.ExecuteQuery(modelExec, userId, cancellation);

                if (model.FileType == ExportType.CSV.ToString())
                {
                    ExportQueryResultViewModel exportResult = _exportQueryResult.ExportQueryResultCSV(model, queryData);
                    ExecuteQueryAndExportViewModel returnResult = new ExecuteQueryAndExportViewModel()
                    {
                        TotalItems = queryData.TotalItems,
                        FileData = exportResult.FileData,
                        FileName = exportResult.FileName,
                        FileType = exportResult.FileType
                    };
                    // Paging values come from the caller's original parameters. A missing entry
                    // gives 0 through FirstOrDefault, and a null value gives 0 through
                    // Convert.ToInt32, so a missing or null @RowSize yields an empty Data list. A
                    // non-numeric value throws FormatException.
                    int rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    int rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    // rowIndex works as a zero-based page number: rowIndex 2 with rowSize 25 skips
                    // 50 rows and returns rows 51 to 75.
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }
                else if (model.FileType == ExportType.XLSX.ToString())
                {
                    // XLSX is the only exporter awaited here, and it also receives the user id and
                    // the token.
                    ExportQueryResultViewModel exportResult = await _exportQueryResult.ExportQueryResultXLSX(model, queryData, userId, cancellation);
                    ExecuteQueryAndExportViewModel returnResult = new ExecuteQueryAndExportViewModel()
                    {
                        TotalItems = queryData.TotalItems,
                        FileData = exportResult.FileData,
                        FileName = exportResult.FileName,
                        FileType = exportResult.FileType
                    };
                    int rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    int rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }
                else if (model.FileType == ExportType.TwoLevel.ToString())
                {
                    // The two-level exporter also takes the user id and token but is called
                    // synchronously.
                    ExportQueryResultViewModel exportResult = _exportQueryResult.ExportQueryResult2Level(model, queryData, userId, cancellation);
                    ExecuteQueryAndExportViewModel returnResult = new ExecuteQueryAndExportViewModel()
                    {
                        TotalItems = queryData.TotalItems,
                        FileData = exportResult.FileData,
                        FileName = exportResult.FileName,
                        FileType = exportResult.FileType
                    };
                    int rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    int rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }
                else if (model.FileType == ExportType.JSON.ToString())
                {
                    ExportQueryResultViewModel exportResult = _exportQueryResult.ExportQueryResultJSON(model, queryData, cancellation);
                    ExecuteQueryAndExportViewModel returnResult = new ExecuteQueryAndExportViewModel()
                    {
                        TotalItems = queryData.TotalItems,
                        FileData = exportResult.FileData,
                        FileName = exportResult.FileName,
                        FileType = exportResult.FileType
                    };
                    int rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    int rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    returnResult.Data = queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }
                else if (model.FileType == ExportType.PRINT.ToString())
                {
                    ExportQueryResultViewModel exportResult = _exportQueryResult.ExportQueryResultPrint(model, queryData, cancellation);
                    ExecuteQueryAndExportViewModel returnResult = new ExecuteQueryAndExportViewModel()
                    {
                        TotalItems = queryData.TotalItems,
                        FileData = exportResult.FileData,
                        FileName = exportResult.FileName,
                        FileType = exportResult.FileType
                    };
                    int rowIndex = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    // Print is the one format that can ignore paging: with 80 total items all 80
                    // rows are returned. With 150 items, rowIndex 1 and rowSize 50, rows 51 to 100
                    // are returned.
                    int rowSize = model.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize").Select(s => Convert.ToInt32(s.Value)).FirstOrDefault();
                    // By default print get all data (100)
                    returnResult.Data = queryData.TotalItems < 100 ? queryData.Data : queryData.Data.Skip(rowSize * rowIndex).Take(rowSize).ToList();
                    return returnResult;
                }
            }



            // Reached only when FileType is non-empty and matches none of the five ExportType
            // names; the comparison is exact, so case must match the enum names.
            throw new NotSupportedException(string.Format("File type '{0}' is not supported.", model.FileType));

        }
        public override async Task<ExportQueryResultViewModel> ExportQueryResult(ExportQueryResultBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                ParameterModel getQueryResultModel = new ParameterModel
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    Parameters = model.PELRIMEXParameters,
                    Id = model.Id
                };

                UseQueryResultViewModel queryData = await this.ExecuteQuery(getQueryResultModel, userId, cancellationToken);

                if (model.FileType == ExportType.CSV.ToString())
                {
                    return _exportQueryResult.ExportQueryResultCSV(model, queryData);
                }
                else if (model.FileType == ExportType.XLSX.ToString())
                {
                    return await _exportQueryResult.ExportQueryResultXLSX(model, queryData, userId, cancellationToken);
                }
                else if (model.FileType == ExportType.TwoLevel.ToString())
                {
                    return _exportQueryResult.ExportQueryResult2Level(model, queryData, userId, cancellationToken);
                }
                else if (model.FileType == ExportType.JSON.ToString())
                {
                    return _exportQueryResult.ExportQueryResultJSON(model, queryData, cancellationToken);
                }
                else if (model.FileType == ExportType.PRINT.ToString())
                {
                    return _exportQueryResult.ExportQueryResultPrint(model, queryData, cancellationToken);
                }

                // As in ExecuteQueryAndExport, an unmatched type is rejected only after the query
                // has already run.
                throw new NotSupportedException(string.Format("File type '{0}' is not supported.", model.FileType));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Listing requires View level on the same role and has no anonymous exemption, so
        /// "anonymous" is passed to VerifyUserRole like any other id.
        /// </summary>
        public override GetUseQueriesViewModel GetQueries(QueryModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.UseQQ;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.View;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);

                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.GetQueriesPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same View-level gate as GetQueries, then the detail of one stored query by its id.
        /// </summary>
        public override GetUseQueryDetailViewModel GetQueryDetailAsync(int key, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.UseQQ;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.View;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);

                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.GetQueryDetailPostgreSQLAsync(key, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same View-level gate, then the parameter list of a query found by its function name.
        /// </summary>
        public override List<GetQueryParameterViewModel> GetQueryParameters(string queryName, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.UseQQ;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.View;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);

                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.GetQueryParametersPostgreSQLAsync(queryName, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #region PostgreSQL

        /// <summary>
        /// Validates the stored query record, then calls its function. The checks run in order. A
        /// record must exist for model.Id, and its catalogued view, if there is one, must be
        /// active. The record itself must be active. Its stored ProcName must equal
        /// model.CommandName exactly, so an Id cannot be paired with another function name.
        /// </summary>
        private async Task<UseQueryResultViewModel> ExecuteQueryPostgreSQL(ParameterModel model, string userId, CancellationToken cancellationToken)
        {

            using (PostgreSQLEQQueryEntities context = _postgreSQLEQQDbContext.Create())
            {
                tQQSQLExec qqSQLExec = context.tQQSQLExecs.FirstOrDefault(s => s.SQLExecId == model.Id);
                if (qqSQLExec == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }

                // The view is matched by SQLName against the record's FromObjectName; when no view
                // matches, the view check is skipped.
                var view = context.tQQSQLViews.FirstOrDefault(a => a.SQLName.Equals(qqSQLExec.FromObjectName));

                if (view != null)
                {
                    // The active status row is found by its description text; if that row is
                    // missing, the view check passes whatever the view's status.
                    string sttActiveStr = Utility.GetEnumDescription(Status.Active);
                    var sttActive = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription.Equals(sttActiveStr));
                    if (sttActive != null && view.StatusId != sttActive.StatusId)
                    {
                        throw new Exception("View To Use is not active.");
                    }
                }

                // StatusId is nullable; a null value makes .Value throw InvalidOperationException
                // instead of the inactive message.
                if (qqSQLExec.StatusId.Value != (int)Constants.Status.Active)
                {
                    throw new Exception("Query is inactive.");
                }

                if (!string.Equals(qqSQLExec.ProcName, model.CommandName, StringComparison.Ordinal))
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }

                // The names returned by the helper become the call's placeholders, one @name each,
                // in the returned order.
                List<string> getParams = this._postgreSQLHelper.GetFunctionParameters(model.CommandName);
                //Check isEpilog parameter to use from web
                PELRIMEXRole targetRole = PELRIMEXRole.UpdateAppData;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                // isDatabaseUpdater is true only for a non-empty, non-anonymous user holding
                // UpdateAppData at Use level, and only when the query has a non-empty Epilogue. It
                // becomes the isepilogue argument below.
                bool isDatabaseUpdater = false;
                if (!string.IsNullOrEmpty(userId) && userId != "anonymous"){
                    bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                    isDatabaseUpdater = checkInRole && !string.IsNullOrEmpty(qqSQLExec.Epilogue);
                }

                //Lest call function
                using (DbCommand cmd = context.Database.Connection.CreateCommand())
                {
                    // The connection is opened once here; the isepilogue lookup and the function
                    // call both run on it.
                    context.Database.Connection.Open();

                    // Set the command text (function call)
                    string quotedCommandName = model.CommandName?.Replace("\"", "\"\"");
                    // Embedded double quotes are doubled so the name stays one quoted identifier.
                    // For example, CommandName my_q with argument names a and b gives SELECT *
                    // FROM public."my_q"(@a, @b). Quoting keeps the name's case exactly as given.
                    cmd.CommandText = $"SELECT * FROM public.\"{quotedCommandName}\"({string.Join(", ", getParams.Select(p => "@" + p))})";
                    cmd.CommandType = CommandType.Text;
                    // A value of 0 removes the client-side command timeout; the cancellation token
                    // passed to ExecuteReaderAsync remains the way to stop a long call.
                    cmd.CommandTimeout = 0;

                    // Add parameter for isepilogue if the function has it
                    var checkParamQuery = @"SELECT COUNT(*) FROM pg_proc p JOIN pg_namespace n ON p.pronamespace = n.oid WHERE n.nspname = 'public' AND LOWER(p.proname) = LOWER(@ProcName) AND EXISTS (SELECT 1 FROM unnest(p.proargnames) AS argname WHERE argname = 'isepilogue')";
                    // The lookup counts public-schema functions whose name matches
                    // case-insensitively and that declare an argument named isepilogue. A count
                    // above zero means at least one such function exists, and the flag is added.
                    using (var checkCmd = context.Database.Connection.CreateCommand())
                    {
                        checkCmd.CommandText = checkParamQuery;
                        var procNameParam = new NpgsqlParameter { ParameterName = "ProcName", Value = model.CommandName };
                        checkCmd.Parameters.Add(procNameParam);
                        bool hasIsEpilogueParam = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                        
                        if (hasIsEpilogueParam)
                        {
                            // The flag is typed Boolean explicitly and is added before any caller
                            // parameter.
                            var epilogueParam = new NpgsqlParameter { ParameterName = "isepilogue", Value = isDatabaseUpdater, NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Boolean };
                            cmd.Parameters.Add(epilogueParam);
                        }
                    }

                    // Each caller parameter becomes an Npgsql parameter, except one whose name
                    // reads totalrows after removing @ and lowercasing.
                    foreach (PELRIMEXParameter param in model.Parameters)
                    {
                        if(!param.ParameterName.Replace("@", "").ToLower().Equals("totalrows"))
                        {
                            // Date parameters are rewritten as yyyy-MM-dd, and the new text is
                            // stored back into the parameter object. If TryParse fails, value
                            // stays DateTime.MinValue, giving 0001-01-01.
                            if (param.DataType != null && param.DataType.Contains("date") && !string.IsNullOrEmpty(param.Value))
                            {
                                DateTime value;
                                DateTime.TryParse(param.Value, out value);
                                param.Value = value.ToString("yyyy-MM-dd");
                            }
                            var p = new NpgsqlParameter { ParameterName = param.ParameterName };
                            if (!string.IsNullOrEmpty(param.Value))
                            {
                                p.Value = param.Value;
                                // RowIndex and RowSize are sent as the raw string with no explicit
                                // type. Every other non-empty value is converted by the helper,
                                // which returns a dictionary with Value and NpgsqlDbType entries;
                                // it is called once per entry with the same inputs.
                                if (!param.ParameterName.Replace("@", "").ToLower().Equals("rowindex") && !param.ParameterName.Replace("@", "").ToLower().Equals("rowsize"))
                                {
                                    p.Value = this._postgreSQLHelper.GetNpgsqlDbTypeAndValue(param.DataType, param.Value)["Value"];
                                    p.NpgsqlDbType = (NpgsqlTypes.NpgsqlDbType)this._postgreSQLHelper.GetNpgsqlDbTypeAndValue(param.DataType, param.Value)["NpgsqlDbType"];
                                }
                            }
                            else
                            {
                                // Empty or null values become SQL NULL typed Varchar by default.
                                // For non-paging parameters the helper's type replaces Varchar, so
                                // the NULL carries the declared type.
                                p.Value = DBNull.Value;
                                p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Varchar;
                                if (!param.ParameterName.Replace("@", "").ToLower().Equals("rowindex") && !param.ParameterName.Replace("@", "").ToLower().Equals("rowsize"))
                                {
                                    p.NpgsqlDbType = (NpgsqlTypes.NpgsqlDbType)this._postgreSQLHelper.GetNpgsqlDbTypeAndValue(param.DataType, param.Value)["NpgsqlDbType"];
                                }
                            }
                            cmd.Parameters.Add(p);
                        }
                    }

                    // Execute the function
                    using (DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        // Each row read overwrites Data and TotalItems, so with several rows the
                        // last one wins. With no rows, the view model is returned as constructed.
                        UseQueryResultViewModel rs = new UseQueryResultViewModel();
                        while (reader.Read())
                        {
                            // Only the first column is read, as text. A NULL there throws from the
                            // reader, and text that is not a JSON object throws from
                            // JObject.Parse.
                            string jsonResult = reader.GetString(0);

                            // Parse the JSON result
                            var jsonObj = Newtonsoft.Json.Linq.JObject.Parse(jsonResult);
                            // A missing or JSON-null Result becomes an empty array, and a missing
                            // or null Count becomes 0; {"Result":null,"Count":null} yields zero
                            // rows and TotalItems 0.
                            var resultArray = jsonObj["Result"] != null && jsonObj["Result"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                                ? (Newtonsoft.Json.Linq.JArray)jsonObj["Result"]
                                : new Newtonsoft.Json.Linq.JArray();
                            int resultCount = jsonObj["Count"] != null && jsonObj["Count"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                                ? jsonObj["Count"].ToObject<int>()
                                : 0;

                            // Each array element becomes a dictionary of column name to value,
                            // keeping the function's own column names.
                            rs.Data = resultArray.ToObject<List<Dictionary<string, object>>>();
                            rs.TotalItems = resultCount;
                        }

                        return rs;
                    }
                }
            }

        }

        /// <summary>
        /// Builds the detail view of one stored query by id. It loads the record with its parameter
        /// rows, rejects missing or inactive records and maps it with AutoMapper. It then fills the
        /// fields that need lookups: parameter labels, database id, view status, epilogue parts,
        /// template presence and extra settings.
        /// </summary>
        private GetUseQueryDetailViewModel GetQueryDetailPostgreSQLAsync(int key, string userId)
        {
            using (PostgreSQLEQQueryEntities context = _postgreSQLEQQDbContext.Create())
            {
                // Include loads the parameter rows in the same query so the mapping can fill
                // Params.
                tQQSQLExec sqlExec = context.tQQSQLExecs.Include(e => e.tQQSQLExecParams).FirstOrDefault(s => s.SQLExecId == key);
                if (sqlExec == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }
                if (sqlExec.StatusId.Value != (int)Constants.Status.Active)
                {
                    throw new Exception("Query is inactive.");
                }
                var detail = Mapper.Map<GetUseQueryDetailViewModel>(sqlExec);


                // Params are ordered by ParamSeq so they appear in their defined sequence.
                detail.Params = detail.Params.OrderBy(a => a.ParamSeq).ToList();

                foreach (var item in detail.Params)
                {
                    // Each parameter type is matched by description against the condition types,
                    // one lookup per parameter. Without a match, ParamTypeLabel keeps its mapped
                    // value.
                    var cond = context.tQQConditionTypes.FirstOrDefault(a => a.ConditionTypeDesc.Equals(item.ParamType));
                    if (cond != null)
                    {
                        item.ParamTypeLabel = cond.Label;
                    }
                }

                if (!string.IsNullOrEmpty(sqlExec.SQLCatalog))
                {
                    // Only an active database whose name equals SQLCatalog supplies DatabaseId;
                    // otherwise DatabaseId keeps its mapped value.
                    var database = context.tQQDatabases.FirstOrDefault(d => d.Database == sqlExec.SQLCatalog && d.IsActive == true);
                    if (database != null)
                    {
                        detail.DatabaseId = database.DatabaseId;
                    }
                }

                var view = context.tQQSQLViews.FirstOrDefault(a => a.SQLName.Equals(sqlExec.FromObjectName));

                if (view != null)
                {
                    // Execution compares the view with the Active status, but here whatever status
                    // description the view has is reported.
                    var sttAct = context.tQQStatuses.FirstOrDefault(a => a.StatusId == view.StatusId);
                    if (sttAct != null)
                    {
                        detail.ViewStatus = sttAct.StatusDescription;
                    }
                }

                // The epilogue text is split into its parts, and both application URLs are checked
                // so the detail carries a validity flag for each.
                detail.EpilogueBreakDown = GenerateHelper.BreakDownEpilogue(sqlExec.Epilogue);
                detail.EpilogueBreakDown.IsValidApplicationURL = Utility.IsValidURL(detail.EpilogueBreakDown.ApplicationURL);
                detail.EpilogueBreakDown.IsValidApplicationURLFallback = Utility.IsValidURL(detail.EpilogueBreakDown.ApplicationURLFallback);

                //Excel Template to Use
                detail.ExcelTemplateToUseExist = false;
                // HasUploadedTemplate only records that a template name is stored.
                // ExcelTemplateToUseExist records that the file is present in the configured
                // folder, so a stored name with no folder setting leaves it false.
                detail.HasUploadedTemplate = !string.IsNullOrEmpty(sqlExec.ExcelTemplateToUse);
                if (!string.IsNullOrEmpty(sqlExec.ExcelTemplateToUse))
                {
                    string sqlObjectsDir = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                    if (!string.IsNullOrEmpty(sqlObjectsDir))
                    {
                        string excelTemplateFilePath = System.IO.Path.Combine(sqlObjectsDir, sqlExec.ExcelTemplateToUse);

                        //Check that the file exists on the server.
                        detail.ExcelTemplateToUseExist = System.IO.File.Exists(excelTemplateFilePath);
                    }
                }

                if (!string.IsNullOrEmpty(sqlExec.ExtraSettingsJson))
                {
                    // Only ResultOptionEnabled and DefaultExportFormat are taken from the stored
                    // JSON; malformed JSON throws from the deserializer.
                    var extra = Newtonsoft.Json.JsonConvert.DeserializeObject<QueryExtraSettings>(sqlExec.ExtraSettingsJson);
                    if (extra != null)
                    {
                        detail.ResultOptionEnabled = extra.ResultOptionEnabled;
                        detail.DefaultExportFormat = extra.DefaultExportFormat;
                    }
                }

                return detail;
            }
        }

        /// <summary>
        /// Returns one page of active stored queries whose query type is active. Sorting and
        /// filters are built as Dynamic LINQ strings, the total is counted before paging, and each
        /// row gains its type name and database.
        /// </summary>
        private GetUseQueriesViewModel GetQueriesPostgreSQL(QueryModel model, string userId)
        {
            using (PostgreSQLEQQueryEntities context = _postgreSQLEQQDbContext.Create())
            {
                // Get Type Keys from tQQTypeQuery where IsActive == true
                var activeTypeKeys = context.tQQTypeQueries
                    .Where(q => q.IsActive == true)
                    .Select(q => q.QuickQueryTypeKey)
                    .ToList();

                // activeTypeKeys is loaded into a list first so Contains can be translated to an
                // IN list in the SQL.
                var rawDataQueryable = context.tQQSQLExecs
                    .Where(e => activeTypeKeys.Contains(e.QuickQueryTypeKey) && e.StatusId == (int)Constants.Status.Active)
                    .AsQueryable();

                // sorting  
                if (model.Order != null)
                {
                    // FieldName and Type are joined into an ordering such as "SQLName desc"; the
                    // field must be a tQQSQLExec property or parsing fails. Both branches order
                    // the query, which Entity Framework needs before the Skip below.
                    rawDataQueryable = rawDataQueryable.OrderBy(model.Order.FieldName + " " + model.Order.Type);
                }
                else
                {
                    rawDataQueryable = rawDataQueryable.OrderBy(s => s.SQLName);
                }

                if (model.Filters != null)
                {
                    if (model.Filters.Count > 0)
                    {
                        // Filters with blank values are skipped; the remaining conditions are
                        // combined with AND.
                        List<string> conditions = new List<string>();
                        foreach (var tblFilter in model.Filters)
                        {
                            if (!string.IsNullOrEmpty(tblFilter.FilterValue))
                            {
                                //Parsing DatabaseId to SQLCatalog for Filtering
                                if (tblFilter.FieldName == "DatabaseId")
                                {
                                    // DatabaseId is not a column of the stored query, so it is
                                    // turned into a catalog name: value 3 for a database named
                                    // Sales becomes SQLCatalog = "Sales". A non-numeric value
                                    // gives id 0 and, with no matching row, adds no condition.
                                    int dbId;
                                    int.TryParse(tblFilter.FilterValue, out dbId);
                                    var dbName = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == dbId);
                                    if (dbName != null)
                                    {
                                        string whereClauseDbName = string.Format("SQLCatalog = \"{0}\"", dbName.Database);
                                        conditions.Add(whereClauseDbName);
                                    }
                                }
                                else
                                {
                                    // Any other filter becomes a condition string for the named
                                    // tQQSQLExec property.
                                    string whereClause = Utility.GetWhereConditionString(typeof(tQQSQLExec), tblFilter.FieldName, tblFilter.FilterValue);
                                    conditions.Add(whereClause);
                                }

                            }
                        }

                        if (conditions.Count > 0)
                        {
                            if (conditions.Count > 1)
                            {
                                string joinConditions = string.Join(" AND ", conditions);
                                rawDataQueryable = rawDataQueryable.Where(joinConditions);
                            }
                            else
                            {
                                rawDataQueryable = rawDataQueryable.Where(conditions[0]);
                            }
                        }
                    }
                }

                // total count  
                int totalCount = rawDataQueryable.Count();

                // GetAll returns every filtered row and reports page 1. Otherwise Page is
                // one-based: Page 3 with Count 10 skips 20 rows and takes 10. totalCount covers
                // all filtered rows either way.
                if (model.GetAll)
                {
                    model.Page = 1;
                }
                else
                {
                    // paging   
                    rawDataQueryable = rawDataQueryable.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // items  
                List<tQQSQLExec> rawData = rawDataQueryable.AsEnumerable().ToList();
                // formData is built from rawData in order, so index r refers to the same query in
                // both lists in the loop below.
                List<GetUseQueryViewModel> formData = rawData.Select(f => Mapper.Map<GetUseQueryViewModel>(f)).ToList();

                // All database rows are loaded once and matched in memory, while each row's query
                // type name is still fetched with its own query.
                List<tQQDatabase> dbVals = context.tQQDatabases.ToList();

                for (int r = 0; r < rawData.Count; r++)
                {
                    int typeKey = formData[r].QuickQueryTypeKey;
                    var val = context.tQQTypeQueries.FirstOrDefault(a => a.QuickQueryTypeKey == typeKey);
                    formData[r].QueryType = val != null ? val.QuickQueryType : string.Empty;

                    // A SQLCatalog with no matching database leaves DatabaseId and DatabaseName
                    // null.
                    var database = dbVals.FirstOrDefault(d => d.Database == rawData[r].SQLCatalog);

                    formData[r].DatabaseId = database?.DatabaseId;
                    formData[r].DatabaseName = database?.Database;
                }

                //return
                return new GetUseQueriesViewModel()
                {
                    Data = formData,
                    ItemPerPage = model.Count,
                    TotalItems = totalCount,
                    CurrentPage = model.Page
                };
            }
        }

        /// <summary>
        /// Returns the ordered, labelled parameter list for a query found by its function name. The
        /// first lookup finds the record by ProcName, and the second reloads it by id with its
        /// parameter rows included so the mapping can fill Params. Missing and inactive records
        /// throw as in the detail method.
        /// </summary>
        private List<GetQueryParameterViewModel> GetQueryParametersPostgreSQLAsync(string queryName, string userId)
        {
            using (PostgreSQLEQQueryEntities context = _postgreSQLEQQDbContext.Create())
            {
                tQQSQLExec qqSQLExec = context.tQQSQLExecs.FirstOrDefault(s => s.ProcName == queryName);
                if (qqSQLExec == null) throw new Exception(string.Format("{0} is not found.", "Query"));
                tQQSQLExec sqlExecWithParams = context.tQQSQLExecs.Include(e => e.tQQSQLExecParams).FirstOrDefault(s => s.SQLExecId == qqSQLExec.SQLExecId);
                if (sqlExecWithParams == null) throw new Exception(string.Format("{0} is not found.", "Query"));
                
                if (sqlExecWithParams.StatusId.Value != (int)Constants.Status.Active) throw new Exception("Query is inactive.");
                var detail = Mapper.Map<GetUseQueryDetailViewModel>(sqlExecWithParams);
                detail.Params = detail.Params.OrderBy(a => a.ParamSeq).ToList();
                foreach (var item in detail.Params)
                {
                    var cond = context.tQQConditionTypes.FirstOrDefault(a => a.ConditionTypeDesc.Equals(item.ParamType));
                    if (cond != null)
                    {
                        item.ParamTypeLabel = cond.Label;
                    }
                }
                return detail.Params;
            }
        }

        /// <summary>
        /// Reads argument names for a function straight from pg_catalog, on its own connection. The
        /// name match is exact and not limited to a schema, and names from every matching row are
        /// appended to one list. Functions whose proargnames is null are left out by the query.
        /// </summary>
        private List<string> GetFunctionParameters(string functionName)
        {
            List<string> parameters = new List<string>();
            var query = @"
            SELECT 
                proargnames
            FROM pg_catalog.pg_proc
            WHERE proname = @FunctionName
            AND proargnames IS NOT NULL;";

            // The connection string is looked up by the name PostgreSQLEQQueryEntities; a missing
            // entry makes the indexer return null and .ConnectionString throw.
            string conn = ConfigurationManager.ConnectionStrings["PostgreSQLEQQueryEntities"].ConnectionString;
            using (var connection = new Npgsql.NpgsqlConnection(conn))
            {
                connection.Open();
                using (var cmd = new Npgsql.NpgsqlCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@FunctionName", functionName);
                    
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Kita gunakan GetFieldValue dengan tipe string[] 
                            // karena di database kolom ini berbentuk text[]
                            string[] paramNamesArray = reader.GetFieldValue<string[]>(reader.GetOrdinal("proargnames"));
                            
                            if (paramNamesArray != null)
                            {
                                foreach (var name in paramNamesArray)
                                {
                                    parameters.Add(name);
                                }
                            }
                        }
                    }
                }
            }
            return parameters;
        }


        #endregion
    }
}
