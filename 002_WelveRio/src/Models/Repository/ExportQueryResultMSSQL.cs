/*
 * Turns an already-run query result into a downloadable file for one stored SQL command, returning
 * base64 content with a file name and MIME type. The two Excel methods open a context from the
 * injected factory and load the command record with its creator columns and the requesting user.
 * They can write an uploaded template into the configured saved-objects folder and store its name
 * on the record. Then they build an export description (sheet name, template path, first data
 * column, ordered visible columns) for a ReportHelper converter to fill. CSV, JSON and PDF skip
 * the database and pass the rows straight to the matching converter.
 */
using WelveRio.Controllers;
using WelveRio.Helpers;
using WelveRio.Models.IRepository;
using MySql.Data.MySqlClient;
using MySql.Data.Types;
using Npgsql;

using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts;
using WelveRio.Models.ModelContexts.SQLServerContext;

using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Data.Entity;
using System.Runtime.Serialization.Json;
using System.Web.Http;
using OfficeOpenXml;
using OfficeOpenXml.DataValidation;


namespace WelveRio.Models.Repository
{
    public class ExportQueryResultMSSQL : IExportQueryResultStrategy
    {
        /// <summary>
        /// Context factory. Each Excel export creates its own context and disposes it before
        /// building the workbook.
        /// </summary>
        private readonly ISQLServerPELRIMEXDbContext _sQLServerPELRIMEXDbContext;

        public ExportQueryResultMSSQL(ISQLServerPELRIMEXDbContext sQLServerPELRIMEXDbContext)
        {
            _sQLServerPELRIMEXDbContext = sQLServerPELRIMEXDbContext;
        }

        /// <summary>
        /// Resolves fileName against folderPath and throws ArgumentException unless the result lies
        /// inside that folder. For example, folder C:\saved with name ..\x.xlsx resolves to
        /// C:\x.xlsx and is rejected.
        /// </summary>
        private static string GetTemplatePathInFolder(string folderPath, string fileName)
        {
            var basePath = Path.GetFullPath(folderPath);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // The trailing separator matters: without it, base C:\saved would also accept
            // C:\saved2\a.xlsx, because that path starts with the same characters.
            var prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            // Comparison ignores case, matching how Windows paths compare.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid Excel template file name.");
            }
            return fullPath;
        }

        /// <summary>
        /// Builds a two-level workbook. The database step resolves template and column settings,
        /// ReportHelper.ConvertListDataToXLSX2Level fills the workbook, and the bytes are returned
        /// base64-encoded. Unlike the plain XLSX export, the description also carries the command's
        /// CollectionId.
        /// </summary>
        public ExportQueryResultViewModel ExportQueryResult2Level(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, string userId, CancellationToken cancellationToken)
        {
            var excelTemplateToUse = model.ExcelTemplateToUse;
            var userName = userId;

            //Save excelTemplateToUse to tQQSQLExec
            TwoLevelExportInfo twoLevelExportInfo = new TwoLevelExportInfo();
            // Empty when the setting is absent. In that case no uploaded template is written to
            // disk, and the template path becomes just the stored file name.
            string savedSQLObjectsFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");

            using (var dbContext = _sQLServerPELRIMEXDbContext.Create())
            {
                // FirstOrDefault yields null when no record has this Id. The code below reads the
                // record without a check.
                var tSQLExecData = dbContext.tQQSQLExecs
                    .Include("tQQSQLCreatorColumns")
                    .Where(s => s.SQLExecId == model.Id)
                    .FirstOrDefault();

                var tQQAspNetUserEntity = dbContext.tQQAspNetUsers
                    .Where(s => s.Id == userId)
                    .FirstOrDefault();

                userName = tQQAspNetUserEntity.UserName;

                // An upload is present. When a folder is configured, the bytes are written there
                // under the given name, overwriting any existing file. The name is then saved on
                // the record whether or not a file was written.
                if (model.ExcelTemplateToUseBase64 != null)
                {
                    if (!string.IsNullOrEmpty(savedSQLObjectsFolderPath))
                    {
                        if (!Directory.Exists(savedSQLObjectsFolderPath))
                        {
                            Directory.CreateDirectory(savedSQLObjectsFolderPath);
                        }
                        // Validated path, so the uploaded name cannot place the file outside the
                        // saved-objects folder.
                        var savedFilePath = GetTemplatePathInFolder(savedSQLObjectsFolderPath, model.ExcelTemplateToUse);
                        using (FileStream SourceStream = File.Create(savedFilePath))
                        {
                            SourceStream.Write(model.ExcelTemplateToUseBase64, 0, model.ExcelTemplateToUseBase64.Length);
                        }
                    }
                    tSQLExecData.ExcelTemplateToUse = model.ExcelTemplateToUse;
                    dbContext.SaveChanges();
                }

                // Read back from the record, so a template saved by an earlier call still applies
                // when this call uploads none.
                excelTemplateToUse = tSQLExecData.ExcelTemplateToUse;
                twoLevelExportInfo.SQLExecId = tSQLExecData.SQLExecId;
                twoLevelExportInfo.CollectionId = tSQLExecData.CollectionId;
                // Without a stored sheet name, the command name is used as the sheet to fill.
                twoLevelExportInfo.WorksheetToPopulate = tSQLExecData.WorksheetToPopulate ?? model.CommandName;
                // A template path is set only when both a sheet name and a template name are
                // stored. Otherwise the converter gets no template.
                if (tSQLExecData.WorksheetToPopulate != null && tSQLExecData.ExcelTemplateToUse != null)
                {
                    twoLevelExportInfo.ExcelTemplateToUse = Path.Combine(savedSQLObjectsFolderPath, tSQLExecData.ExcelTemplateToUse);
                }
                if (!string.IsNullOrEmpty(twoLevelExportInfo.ExcelTemplateToUse))
                {
                    twoLevelExportInfo.ExcelTemplateToUseExist = File.Exists(twoLevelExportInfo.ExcelTemplateToUse);
                }
                else
                {
                    twoLevelExportInfo.ExcelTemplateToUseExist = false;
                }
                // The stored first data column is used only when the template file really exists
                // on disk. With no usable template, data always starts in column 2.
                twoLevelExportInfo.FirstDataColumn = (!twoLevelExportInfo.ExcelTemplateToUseExist) ? 2 : (int)(tSQLExecData.FirstDataColumn ?? 2);

                // Keeps only columns flagged for output and orders them the way spreadsheet
                // letters run: shorter first, then ordinal. So A, B, Z, AA, AB, rather than the
                // plain string order A, AA, AB, B, Z. A blank NewColumnName falls back to the
                // source column name.
                twoLevelExportInfo.ColumnList = tSQLExecData.tQQSQLCreatorColumns.Where(s => s.DisplayOnOutput != null && (bool)s.DisplayOnOutput)
                    .OrderBy(p => p.ExcelColumn.Length)
                    .ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                    .Select(s => new TwoLevelExportColumnInfo()
                    {
                        CIROption = s.CIROption,
                        ExcelColumn = s.ExcelColumn,
                        OutputColumnName = (string.IsNullOrEmpty(s.NewColumnName)) ? s.ColumnName : s.NewColumnName
                    }).ToList();
            }

            var jsonDatetimePattern = "mm/dd/yyyy hh:mm:ss";
            ExcelPackage excel = ReportHelper.ConvertListDataToXLSX2Level(queryData.Data, twoLevelExportInfo, cancellationToken, jsonDatetimePattern);

            ExportQueryResultViewModel queryResult = new ExportQueryResultViewModel();
            // The bytes are taken before the package is disposed. Disposing first would lose the
            // workbook.
            queryResult.FileData = Convert.ToBase64String(excel.GetAsByteArray());
            excel.Dispose();
            // Used only for its extension. With no stored template, the download gets .xlsx.
            if (string.IsNullOrEmpty(excelTemplateToUse))
            {
                excelTemplateToUse = model.CommandName + ".xlsx";
            }
            // The name joins the SQL name, a local timestamp, the user name (replacing the raw
            // userId looked up above) and the template's extension.
            queryResult.FileName = $"{model.SQLName} {DateTime.Now.ToString("MM-dd-yy-HHmm")}-{userName}{new FileInfo(excelTemplateToUse).Extension}";
            // Only an exact lower-case .xlsm suffix selects the macro-enabled MIME type. Any other
            // ending gets the standard xlsx type.
            if (queryResult.FileName.EndsWith(".xlsm"))
            {
                queryResult.FileType = "application/vnd.ms-excel.sheet.macroEnabled.12";
            }
            else
            {
                queryResult.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;charset=utf-8";
            }
            return queryResult;
        }

        /// <summary>
        /// Converts the rows to CSV text, encodes it as UTF-8, then base64. The file is named after
        /// the command.
        /// </summary>
        public ExportQueryResultViewModel ExportQueryResultCSV(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData)
        {
            var jsonDatetimePattern = "MM/dd/yyyy HH:mm:ss";
            string data = ReportHelper.ConvertListDataToCSV(queryData.Data, jsonDatetimePattern);
            // An empty conversion result is treated as an error, so no zero-length CSV file is
            // ever returned.
            if (string.IsNullOrEmpty(data))
            {
                throw new Exception("Query result is empty!");
            }

            ExportQueryResultViewModel queryResult = new ExportQueryResultViewModel();
            queryResult.FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
            queryResult.FileType = "text/csv";
            queryResult.FileName = model.CommandName + ".csv";

            return queryResult;
        }

        /// <summary>
        /// Same flow as CSV, but the converter also receives TotalItems alongside the rows and can
        /// be cancelled.
        /// </summary>
        public ExportQueryResultViewModel ExportQueryResultJSON(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, CancellationToken cancellation)
        {
            var jsonDatetimePattern = "MM/dd/yyyy HH:mm:ss";
            // A null or empty string from the converter raises the same empty-result exception as
            // CSV.
            string data = ReportHelper.ConvertListDataToJSON(queryData.Data, queryData.TotalItems, cancellation, jsonDatetimePattern);
            if (string.IsNullOrEmpty(data))
            {
                throw new Exception("Query result is empty!");
            }

            ExportQueryResultViewModel queryResult = new ExportQueryResultViewModel();
            queryResult.FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
            queryResult.FileType = "application/json";
            queryResult.FileName = model.CommandName + ".json";

            return queryResult;
        }

        /// <summary>
        /// Renders the rows to PDF bytes, using the SQL name as the title passed to the converter.
        /// There is no empty-result check here, so whatever bytes come back are returned.
        /// </summary>
        public ExportQueryResultViewModel ExportQueryResultPrint(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, CancellationToken cancellation)
        {
            var jsonDatetimePattern = "MM/dd/yyyy HH:mm:ss";
            var pdfData = ReportHelper.ConvertListDataToPdf(queryData.Data, model.SQLName, cancellation, jsonDatetimePattern);

            ExportQueryResultViewModel queryResult = new ExportQueryResultViewModel();
            queryResult.FileData = Convert.ToBase64String(pdfData);
            queryResult.FileType = "application/pdf";
            queryResult.FileName = model.CommandName + ".pdf";

            return queryResult;
        }

        /// <summary>
        /// Same database and template steps as the two-level export. It also applies a per-sheet
        /// row limit and uses ReportHelper.ConvertListDataToXLSXEPPlus to fill the workbook.
        /// </summary>
        public Task<ExportQueryResultViewModel> ExportQueryResultXLSX(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, string userId, CancellationToken cancellationToken)
        {
            int maxRowExcelPerSheet = Constants.MaxRowExcelPerSheet;

            var excelTemplateToUse = model.ExcelTemplateToUse;
            var userName = userId;

            //Save excelTemplateToUse to tQQSQLExec
            ExcelExportInfo excelExportInfo = new ExcelExportInfo();
            string savedSQLObjectsFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
            // The configured limit replaces the constant assigned above. The constant still
            // applies when the setting is missing or yields null.
            maxRowExcelPerSheet = AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_LimitRowExcelPerSheet, Constants.MaxRowExcelPerSheet) ?? Constants.MaxRowExcelPerSheet;
            using (var dbContext = _sQLServerPELRIMEXDbContext.Create())
            {
                var tSQLExecData = dbContext.tQQSQLExecs
                    .Include("tQQSQLCreatorColumns")
                    .Where(s => s.SQLExecId == model.Id)
                    .FirstOrDefault();

                var tQQAspNetUserEntity = dbContext.tQQAspNetUsers
                    .Where(s => s.Id == userId)
                    .FirstOrDefault();

                userName = tQQAspNetUserEntity.UserName;

                if (model.ExcelTemplateToUseBase64 != null)
                {
                    if (!string.IsNullOrEmpty(savedSQLObjectsFolderPath))
                    {
                        if (!Directory.Exists(savedSQLObjectsFolderPath))
                        {
                            Directory.CreateDirectory(savedSQLObjectsFolderPath);
                        }
                        var savedFilePath = GetTemplatePathInFolder(savedSQLObjectsFolderPath, model.ExcelTemplateToUse);
                        using (FileStream SourceStream = File.Create(savedFilePath))
                        {
                            SourceStream.Write(model.ExcelTemplateToUseBase64, 0, model.ExcelTemplateToUseBase64.Length);
                        }
                    }
                    tSQLExecData.ExcelTemplateToUse = model.ExcelTemplateToUse;
                    dbContext.SaveChanges();
                }
                excelTemplateToUse = tSQLExecData.ExcelTemplateToUse;
                excelExportInfo.SQLExecId = tSQLExecData.SQLExecId;
                excelExportInfo.WorksheetToPopulate = tSQLExecData.WorksheetToPopulate ?? model.CommandName;
                if (tSQLExecData.WorksheetToPopulate != null && tSQLExecData.ExcelTemplateToUse != null)
                {
                    excelExportInfo.ExcelTemplateToUse = Path.Combine(savedSQLObjectsFolderPath, tSQLExecData.ExcelTemplateToUse);
                }
                if (!string.IsNullOrEmpty(excelExportInfo.ExcelTemplateToUse))
                {
                    excelExportInfo.ExcelTemplateToUseExist = File.Exists(excelExportInfo.ExcelTemplateToUse);
                }
                else
                {
                    excelExportInfo.ExcelTemplateToUseExist = false;
                }
                // Same rule as the two-level export: the stored first data column counts only when
                // the template file exists, otherwise column 2.
                excelExportInfo.FirstDataColumn = (!excelExportInfo.ExcelTemplateToUseExist) ? 2 : (int)(tSQLExecData.FirstDataColumn ?? 2);

                excelExportInfo.ColumnList = tSQLExecData.tQQSQLCreatorColumns.Where(s => s.DisplayOnOutput != null && (bool)s.DisplayOnOutput)
                    .OrderBy(p => p.ExcelColumn.Length)
                    .ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                    .Select(s => new TwoLevelExportColumnInfo()
                    {
                        CIROption = s.CIROption,
                        ExcelColumn = s.ExcelColumn,
                        OutputColumnName = (string.IsNullOrEmpty(s.NewColumnName)) ? s.ColumnName : s.NewColumnName
                    }).ToList();
            }

            var jsonDatetimePattern = "mm/dd/yyyy hh:mm:ss";
            // The row limit goes to the converter together with the export description built
            // inside the database block.
            ExcelPackage excel = ReportHelper.ConvertListDataToXLSXEPPlus(queryData.Data, excelExportInfo, maxRowExcelPerSheet, cancellationToken, jsonDatetimePattern);

            ExportQueryResultViewModel queryResult = new ExportQueryResultViewModel();
            queryResult.FileData = Convert.ToBase64String(excel.GetAsByteArray());
            excel.Dispose();
            if (string.IsNullOrEmpty(excelTemplateToUse))
            {
                excelTemplateToUse = model.CommandName + ".xlsx";
            }
            queryResult.FileName = $"{model.SQLName} {DateTime.Now.ToString("MM-dd-yy-HHmm")}-{userName}{new FileInfo(excelTemplateToUse).Extension}";
            if (queryResult.FileName.EndsWith(".xlsm"))
            {
                queryResult.FileType = "application/vnd.ms-excel.sheet.macroEnabled.12";
            }
            else
            {
                queryResult.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;charset=utf-8";
            }                     
            // All work above runs synchronously. The result is wrapped in an already-completed
            // task to fit the strategy's asynchronous signature.
            return Task.FromResult(queryResult);
        }
    }
}
