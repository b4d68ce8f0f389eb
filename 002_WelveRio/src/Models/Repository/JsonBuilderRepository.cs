/*
 * Runs a named stored query one page at a time and shapes the rows into a JSON response with
 * paging hints. ExecuteQuery picks a path by the configured database system. The MSSQL path clamps
 * the row index and size, looks up the procedure record, sets @RowIndex and @RowSize, and passes
 * the request to the query repository. When a first page's total exceeds the rows returned, the
 * total is saved under App_Data/QueryLogs keyed by a random code. Later pages send that code back
 * so the stored total can drive the next row index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Dynamic;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Properties;
using Newtonsoft.Json;
using WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.Models.Repository
{
    public class JsonBuilderRepository : IJsonBuilderRepository
    {
        /// <summary>
        /// Injected through the constructor; it runs the query and supplies parameter lists.
        /// </summary>
        private IUseQueryRepository _useQueryRepository;

        public JsonBuilderRepository(IUseQueryRepository useQueryRepository)
        {
            _useQueryRepository = useQueryRepository;
        }

        public async Task<JSONReponseViewModel> ExecuteQuery(GraphBuilderRequestModel model, string userId, string rowSizeStr, string queryLogCode, string rowIndexStr, CancellationToken cancellation)
        {
            // Only MSSQL produces a result; MySQL throws and any other system yields null.
            if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
            {
                return await ExecuteQueryMSSQL(model, userId, rowSizeStr, queryLogCode, rowIndexStr, cancellation);
            }
            else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
            {
                throw new Exception("This function has not supported MySQL yet!");
            }
            else
            {
                return null;
            }
        }

        public async Task<JSONReponseViewModel> ExecuteQueryMSSQL(GraphBuilderRequestModel model, string userId, string rowSizeStr, string queryLogCode, string rowIndexStr, CancellationToken cancellation)
        {
            int maxBatchSize = Settings.Default.QueryJSONMaxBatchSize;
            // With no row size given, the page holds the configured maximum.
            int rowSize = maxBatchSize;
            int rowIndex = 0;
            if (!string.IsNullOrEmpty(rowIndexStr))
            {
                var parseRs = int.TryParse(rowIndexStr, out rowIndex);
                // An unparsable index, or one of 1 or less, becomes 0, which marks the first page.
                if (!parseRs || rowIndex <= 1)
                {
                    rowIndex = 0;
                }
            }
            if (!string.IsNullOrEmpty(rowSizeStr))
            {
                var parseRs = int.TryParse(rowSizeStr, out rowSize);
                // An unparsable size, or one above the configured maximum, falls back to that
                // maximum.
                if (!parseRs || rowSize > maxBatchSize)
                {
                    rowSize = maxBatchSize;
                }
            }

            ExportQueryResultBindingModel paramsModel = new ExportQueryResultBindingModel();
            // The context is used only to resolve the procedure and is disposed before the query
            // runs.
            using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
            {
                var queryObject = context.tQQSQLExecs.FirstOrDefault(s => s.ProcName == model.QueryName);
                if (queryObject == null)
                {
                    // A query name with no matching procedure record ends the call here.
                    throw new ArgumentNullException(model.QueryName);
                }
                paramsModel.CommandName = model.QueryName;
                // This reuses the request's own list, so the paging parameters added below also
                // appear in model.Parameters.
                paramsModel.PELRIMEXParameters = model.Parameters;
                if (!paramsModel.PELRIMEXParameters.Exists(s => s.ParameterName == "@RowIndex"))
                {
                    // The first page is sent to the procedure as "-1" rather than 0.
                    paramsModel.PELRIMEXParameters.Add(new PELRIMEXParameter() { ParameterName = "@RowIndex", Value = (rowIndex == 0) ? "-1" : rowIndex.ToString() });
                }
                else
                {
                    // If the caller already supplied @RowIndex, every entry with that name is
                    // overwritten rather than duplicated.
                    foreach (var rowParamEl in paramsModel.PELRIMEXParameters.Where(s => s.ParameterName == "@RowIndex"))
                    {
                        rowParamEl.Value = (rowIndex == 0) ? "-1" : rowIndex.ToString();
                    }
                }

                if (!paramsModel.PELRIMEXParameters.Exists(s => s.ParameterName == "@RowSize"))
                {
                    paramsModel.PELRIMEXParameters.Add(new PELRIMEXParameter() { ParameterName = "@RowSize", Value = rowSize.ToString() });
                }
                else
                {
                    foreach (var rowSizeEl in paramsModel.PELRIMEXParameters.Where(s => s.ParameterName == "@RowSize"))
                    {
                        rowSizeEl.Value = rowSize.ToString();
                    }
                }
                paramsModel.Id = queryObject.SQLExecId;
            }
            // rs.TotalItems is the full row count and rs.Data holds only this page.
            var rs = await _useQueryRepository.ExecuteQueryAndExport(paramsModel, userId, cancellation);
            JSONReponseViewModel data = new JSONReponseViewModel();
            // Only the first page knows the total, so it stores the total for later pages when
            // more rows remain.
            if (rowIndex == 0)
            {
                data.TotalItems = rs.TotalItems;
                if (rs.TotalItems > rs.Data.Count)
                {
                    string newQueryLogCode = Utility.RandomString(10);
                    StoreQueryResultTotalItems(paramsModel, (int)rs.TotalItems, newQueryLogCode);
                    data.QueryMoreCode = newQueryLogCode;
                }
            }
            else if (!string.IsNullOrEmpty(queryLogCode))
            {
                // A later page gets its total back from the log file; if the file is missing or
                // unreadable, no code is returned.
                data.TotalItems = GetLastQueryResultLog(paramsModel, queryLogCode);
                data.QueryMoreCode = (data.TotalItems.HasValue) ? queryLogCode : null;
            }
            // A zero total with exactly one row is treated as an empty result.
            data.Items = (rs.TotalItems == 0 && rs.Data.Count == 1) ? new List<Dictionary<string, object>>() : rs.Data;
            if (data.TotalItems.HasValue)
            {
                // With a total of 250 and 100 rows per page, the first page gives 250 > 100 + 0,
                // so the next index is 100. From index 200 with 50 rows, 250 > 250 fails, so the
                // next index is null.
                if (((int)data.TotalItems) > data.Items.Count + rowIndex)
                {
                    data.NextRowIndex = data.Items.Count + rowIndex;
                }
                else
                {
                    data.NextRowIndex = null;
                }
            }
            else
            {
                // With no known total, the next index always advances by the rows returned, even
                // when that is zero.
                data.NextRowIndex = data.Items.Count + rowIndex;
            }
            data.RowSize = rowSize;
            data.CurrentRowIndex = rowIndex;

            return data;
        }

        public List<GetQueryParameterViewModel> GetQueryParameters(string queryName, string userId)
        {
            return _useQueryRepository.GetQueryParameters(queryName, userId);
        }

        /// <summary>
        /// Writes the parameters and total to {CommandName}_{code}.json, then deletes that
        /// command's logs older than one day. Any failure is swallowed, but the caller still
        /// returns the new code.
        /// </summary>
        private void StoreQueryResultTotalItems(ExportQueryResultBindingModel paramModel, int totalItems, string newQueryLogCode)
        {
            try
            {
                string newFileName = String.Format("{0}_{1}.json", paramModel.CommandName, newQueryLogCode);
                dynamic exportData = new ExpandoObject();
                exportData.ParamModel = paramModel;
                exportData.TotalItems = totalItems;
                string result = JsonConvert.SerializeObject(exportData);
                string rootPath = AppDomain.CurrentDomain.BaseDirectory;
                string folderName = "QueryLogs";
                string folderPath = Path.Combine(rootPath, "App_Data", folderName);
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                //-- store total items to file: {queryName}_{queryLogCode}.json
                string filePath = Path.Combine(folderPath, newFileName);
                //-- write log
                File.WriteAllText(filePath, result);

                //-- remove older than 1 day files
                DirectoryInfo di = new DirectoryInfo(folderPath);
                // The pattern matches any log file whose name starts with this command name.
                var removableFiles = di.GetFiles(String.Format("{0}*.json", paramModel.CommandName))
                                .Where(s => s.LastWriteTime < DateTime.Now.AddDays(-1)).ToList();
                foreach (var file in removableFiles)
                {
                    file.Delete();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads back the total that StoreQueryResultTotalItems wrote for this command and code. It
        /// returns null when the file is absent or reading fails.
        /// </summary>
        private int? GetLastQueryResultLog(ExportQueryResultBindingModel paramModel, string queryLogCode)
        {
            int? result = null;
            try
            {
                string rootPath = AppDomain.CurrentDomain.BaseDirectory;
                string folderName = "QueryLogs";
                string folderPath = Path.Combine(rootPath, "App_Data", folderName);
                string fileName = String.Format("{0}_{1}.json", paramModel.CommandName, queryLogCode);
                string filePath = Path.Combine(folderPath, fileName);
                if (File.Exists(filePath))
                {
                    using (StreamReader reader = new StreamReader(filePath))
                    {
                        string jsonStr = reader.ReadToEnd();
                        dynamic jsonObj = JsonConvert.DeserializeObject(jsonStr);
                        // TotalItems is the field written alongside ParamModel in the stored JSON.
                        result = jsonObj.TotalItems;
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
    }
}
