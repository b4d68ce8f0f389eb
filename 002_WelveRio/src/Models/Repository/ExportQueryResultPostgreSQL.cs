/*
 * Builds downloadable exports of a query result the caller already holds: two-level or row-limited
 * XLSX, CSV, JSON and PDF, each returned as base64 data with a MIME type and file name. The two
 * spreadsheet paths open a fresh PostgreSQL context and read the saved query record and its column
 * settings. They may first store an uploaded template file and record its name, then pass the
 * assembled export settings to ReportHelper. CSV, JSON and PDF touch no database and only convert
 * the in-memory rows. Every path rejects an empty result with an exception.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using OfficeOpenXml;
using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    public class ExportQueryResultPostgreSQL : IExportQueryResultStrategy
    {
        #region Context
        /// <summary>
        /// Context factory: each spreadsheet export calls Create inside a using block, so no
        /// context outlives a single call.
        /// </summary>
        private readonly IPostgreSQLEQQDbContext _postgreSQLEQQDbContext;

        public ExportQueryResultPostgreSQL(IPostgreSQLEQQDbContext postgreSQLEQQDbContext)
        {
            _postgreSQLEQQDbContext = postgreSQLEQQDbContext;
        }
        #endregion

        /// <summary>
        /// Produces the two-level workbook: it loads settings for the query identified by model.Id,
        /// optionally saves an uploaded template, builds a TwoLevelExportInfo, renders through
        /// ReportHelper and names the download after the SQL name, time and user.
        /// </summary>
        public ExportQueryResultViewModel ExportQueryResult2Level(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, string userId, CancellationToken cancellationToken)
        {
            // Checked before any database or disk work, so an empty result writes no template and
            // changes no record.
            if (!queryData.Data.Any())
            {
                throw new Exception("Query result is empty!");
            }

            string excelTemplateToUse = model.ExcelTemplateToUse;
            // Starts as the id and is replaced by the account's UserName once the user row is
            // loaded; the name ends up in the download file name.
            string userName = userId;

            TwoLevelExportInfo exportInfo = new TwoLevelExportInfo();
            string savedSQLObjectsFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
            using (var db = _postgreSQLEQQDbContext.Create())
            {
                var sqlExec = db.tQQSQLExecs.Include(e => e.tQQSQLCreatorColumns).FirstOrDefault(s => s.SQLExecId == model.Id);
                var user = db.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId);
                userName = user.UserName;

                // When a template is uploaded, the file is written only if the folder setting is
                // non-empty, but its name is saved on the query record either way. SaveChanges
                // runs before the name is read back below, so the new name is the one used.
                if (model.ExcelTemplateToUseBase64 != null)
                {
                    if (!string.IsNullOrEmpty(savedSQLObjectsFolderPath))
                    {
                        if (!Directory.Exists(savedSQLObjectsFolderPath))
                        {
                            Directory.CreateDirectory(savedSQLObjectsFolderPath);
                        }
                        // Throws rather than writing when the name resolves outside the folder,
                        // for example "..\\other.xlsx".
                        var filePath = GetPathInFolder(savedSQLObjectsFolderPath, model.ExcelTemplateToUse);
                        using (FileStream fs = File.Create(filePath))
                        {
                            fs.Write(model.ExcelTemplateToUseBase64, 0, model.ExcelTemplateToUseBase64.Length);
                        }
                    }

                    sqlExec.ExcelTemplateToUse = model.ExcelTemplateToUse;
                    db.SaveChanges();
                }
                excelTemplateToUse = sqlExec.ExcelTemplateToUse;
                exportInfo.SQLExecId = sqlExec.SQLExecId;
                exportInfo.CollectionId = sqlExec.CollectionId;
                // A query without its own worksheet name falls back to the command name.
                exportInfo.WorksheetToPopulate = sqlExec.WorksheetToPopulate ?? model.CommandName;
                // A template path is built only when both a worksheet name and a template name are
                // stored; a template name alone is treated as no template.
                if (sqlExec.WorksheetToPopulate != null && sqlExec.ExcelTemplateToUse != null)
                {
                    exportInfo.ExcelTemplateToUse = Path.Combine(savedSQLObjectsFolderPath, sqlExec.ExcelTemplateToUse);
                }
                if (!string.IsNullOrEmpty(exportInfo.ExcelTemplateToUse))
                {
                    exportInfo.ExcelTemplateToUseExist = File.Exists(exportInfo.ExcelTemplateToUse);
                }
                else
                {
                    exportInfo.ExcelTemplateToUseExist = false;
                }
                // The stored first data column applies only when the template file really exists.
                // For example, stored 4 with the file present gives 4; stored null gives 2; a
                // missing file gives 2 whatever is stored.
                exportInfo.FirstDataColumn = exportInfo.ExcelTemplateToUseExist ? sqlExec.FirstDataColumn ?? 2 : 2;
                // Only columns flagged for output are kept. Sorting by length and then ordinally
                // puts Excel letters in sheet order: "AA", "B", "Z" become "B", "Z", "AA".
                exportInfo.ColumnList = sqlExec.tQQSQLCreatorColumns.Where(s => s.DisplayOnOutput.HasValue && s.DisplayOnOutput.Value)
                    .OrderBy(p => p.ExcelColumn.Length).ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                    .Select(s =>
                    {
                        TwoLevelExportColumnInfo exportColumn = new TwoLevelExportColumnInfo();
                        exportColumn.CIROption = s.CIROption;
                        exportColumn.ExcelColumn = s.ExcelColumn;
                        // A non-empty rename wins over the source column name.
                        exportColumn.OutputColumnName = string.IsNullOrEmpty(s.NewColumnName) ? s.ColumnName : s.NewColumnName;
                        return exportColumn;
                    }).ToList();
            }

            string dateFormat = "mm/dd/yyyy hh:mm:ss";
            ExcelPackage excel = ReportHelper.ConvertListDataToXLSX2Level(queryData.Data, exportInfo, cancellationToken, dateFormat);
            ExportQueryResultViewModel exportResult = new ExportQueryResultViewModel();
            // The bytes are taken before Dispose, because the package cannot be read once
            // disposed.
            exportResult.FileData = Convert.ToBase64String(excel.GetAsByteArray());
            excel.Dispose();
            // This fallback name only supplies the extension for the file name below, so an export
            // without a template is named ".xlsx".
            if (string.IsNullOrEmpty(excelTemplateToUse))
            {
                excelTemplateToUse = model.CommandName + ".xlsx";
            }
            // For example, SQL name "Sales", user "user1" and template "Report.xlsm" give "Sales
            // 03-05-24-1412-user1.xlsm".
            exportResult.FileName = string.Format("{0} {1}-{2}{3}", model.SQLName, DateTime.Now.ToString("MM-dd-yy-HHmm"), userName, new FileInfo(excelTemplateToUse).Extension);
            // The extension taken from the template name picks the MIME type, so a macro-enabled
            // template keeps its macro type.
            if (exportResult.FileName.EndsWith(".xlsm"))
            {
                exportResult.FileType = "application/vnd.ms-excel.sheet.macroEnabled.12";
            }
            else
            {
                exportResult.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;charset=utf-8";
            }

            return exportResult;
        }

        /// <summary>
        /// Converts rows to CSV with a .NET-style date format and names the file after the command.
        /// </summary>
        public ExportQueryResultViewModel ExportQueryResultCSV(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData)
        {
            string dateFormat = "MM/dd/yyyy HH:mm:ss";
            string csvResult = ReportHelper.ConvertListDataToCSV(queryData.Data, dateFormat);
            // Conversion runs first, and the check then rejects both an empty output string and an
            // empty row set.
            if (string.IsNullOrEmpty(csvResult) || !queryData.Data.Any())
            {
                throw new Exception("Query result is empty!");
            }
            ExportQueryResultViewModel exportResult = new ExportQueryResultViewModel();

            exportResult.FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(csvResult));
            exportResult.FileType = "text/csv";
            exportResult.FileName = model.CommandName + ".csv";

            return exportResult;
        }

        public ExportQueryResultViewModel ExportQueryResultJSON(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, CancellationToken cancellation)
        {
            string dateFormat = "MM/dd/yyyy HH:mm:ss";
            // Unlike the CSV path, the total item count is passed to the converter along with the
            // rows.
            string jsonResult = ReportHelper.ConvertListDataToJSON(queryData.Data, queryData.TotalItems, cancellation, dateFormat);
            if (string.IsNullOrEmpty(jsonResult) || !queryData.Data.Any())
            {
                throw new Exception("Query result is empty!");
            }
            ExportQueryResultViewModel exportResult = new ExportQueryResultViewModel();

            exportResult.FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonResult));
            exportResult.FileType = "application/json";
            exportResult.FileName = model.CommandName + ".json";

            return exportResult;
        }

        public ExportQueryResultViewModel ExportQueryResultPrint(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, CancellationToken cancellation)
        {
            if (!queryData.Data.Any())
            {
                throw new Exception("Query result is empty!");
            }

            string dateFormat = "MM/dd/yyyy HH:mm:ss";
            // The SQL name is passed to the PDF converter together with the rows.
            byte[] pdfResult = ReportHelper.ConvertListDataToPdf(queryData.Data, model.SQLName, cancellation, dateFormat);
            ExportQueryResultViewModel exportResult = new ExportQueryResultViewModel();

            exportResult.FileData = Convert.ToBase64String(pdfResult);
            exportResult.FileType = "application/pdf";
            exportResult.FileName = model.CommandName + ".pdf";

            return exportResult;
        }
        /// <summary>
        /// Row-limited workbook export. The work runs synchronously and a completed task is
        /// returned. Because the method is not async, the empty-result exception reaches the caller
        /// directly rather than through the task.
        /// </summary>
        public Task<ExportQueryResultViewModel> ExportQueryResultXLSX(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, string userId, CancellationToken cancellationToken)
        {
            if (!queryData.Data.Any())
            {
                throw new Exception("Query result is empty!");
            }

            int maxRowInExcelPerSheet = Constants.MaxRowExcelPerSheet;
            string excelTemplateToUse = model.ExcelTemplateToUse;
            string userName = userId;

            ExcelExportInfo exportInfo = new ExcelExportInfo();
            string savedSQLObjectsFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
            // The per-sheet row limit comes from settings. A null setting falls back to the
            // constant and is passed to the converter.
            maxRowInExcelPerSheet = AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_LimitRowExcelPerSheet, Constants.MaxRowExcelPerSheet) ?? Constants.MaxRowExcelPerSheet;
            using (var db = _postgreSQLEQQDbContext.Create())
            {
                // This block repeats the two-level path: it saves any template, applies the same
                // fallbacks for worksheet name and first column, and uses the same column filter
                // and ordering, but fills an ExcelExportInfo.
                var sqlExec = db.tQQSQLExecs.Include(e => e.tQQSQLCreatorColumns).FirstOrDefault(s => s.SQLExecId == model.Id);
                var user = db.tQQAspNetUsers.Where(s => s.Id == userId).FirstOrDefault();
                userName = user.UserName;

                if (model.ExcelTemplateToUseBase64 != null)
                {
                    if (!string.IsNullOrEmpty(savedSQLObjectsFolderPath))
                    {
                        if (!Directory.Exists(savedSQLObjectsFolderPath))
                        {
                            Directory.CreateDirectory(savedSQLObjectsFolderPath);
                        }
                        var filePath = GetPathInFolder(savedSQLObjectsFolderPath, model.ExcelTemplateToUse);
                        using (FileStream fs = File.Create(filePath))
                        {
                            fs.Write(model.ExcelTemplateToUseBase64, 0, model.ExcelTemplateToUseBase64.Length);
                        }
                    }

                    sqlExec.ExcelTemplateToUse = model.ExcelTemplateToUse;
                    db.SaveChanges();
                }
                excelTemplateToUse = sqlExec.ExcelTemplateToUse;
                exportInfo.SQLExecId = sqlExec.SQLExecId;
                exportInfo.WorksheetToPopulate = sqlExec.WorksheetToPopulate ?? model.CommandName;
                if (sqlExec.WorksheetToPopulate != null && sqlExec.ExcelTemplateToUse != null)
                {
                    exportInfo.ExcelTemplateToUse = Path.Combine(savedSQLObjectsFolderPath, sqlExec.ExcelTemplateToUse);
                }
                if (!string.IsNullOrEmpty(exportInfo.ExcelTemplateToUse))
                {
                    exportInfo.ExcelTemplateToUseExist = File.Exists(exportInfo.ExcelTemplateToUse);
                }
                else
                {
                    exportInfo.ExcelTemplateToUseExist = false;
                }
                exportInfo.FirstDataColumn = exportInfo.ExcelTemplateToUseExist ? sqlExec.FirstDataColumn ?? 2 : 2;
                // The column order is "B" before "AA", as in the two-level path.
                exportInfo.ColumnList = sqlExec.tQQSQLCreatorColumns.Where(s => s.DisplayOnOutput.HasValue && s.DisplayOnOutput.Value)
                    .OrderBy(p => p.ExcelColumn.Length).ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                    .Select(s =>
                    {
                        TwoLevelExportColumnInfo exportColumn = new TwoLevelExportColumnInfo();
                        exportColumn.CIROption = s.CIROption;
                        exportColumn.ExcelColumn = s.ExcelColumn;
                        exportColumn.OutputColumnName = string.IsNullOrEmpty(s.NewColumnName) ? s.ColumnName : s.NewColumnName;
                        return exportColumn;
                    }).ToList();
            }

            string dateFormat = "mm/dd/yyyy hh:mm:ss";
            // Rendering uses the EPPlus converter with the row limit instead of the two-level
            // converter.
            ExcelPackage excel = ReportHelper.ConvertListDataToXLSXEPPlus(queryData.Data, exportInfo, maxRowInExcelPerSheet, cancellationToken, dateFormat);
            ExportQueryResultViewModel exportResult = new ExportQueryResultViewModel();
            exportResult.FileData = Convert.ToBase64String(excel.GetAsByteArray());
            excel.Dispose();
            if (string.IsNullOrEmpty(excelTemplateToUse))
            {
                excelTemplateToUse = model.CommandName + ".xlsx";
            }
            // File naming and the macro or plain MIME choice match the two-level export.
            exportResult.FileName = string.Format("{0} {1}-{2}{3}", model.SQLName, DateTime.Now.ToString("MM-dd-yy-HHmm"), userName, new FileInfo(excelTemplateToUse).Extension);
            if (exportResult.FileName.EndsWith(".xlsm"))
            {
                exportResult.FileType = "application/vnd.ms-excel.sheet.macroEnabled.12";
            }
            else
            {
                exportResult.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;charset=utf-8";
            }
            return Task.FromResult(exportResult);
        }

        /// <summary>
        /// Resolves fileName inside folderPath and returns the absolute path, or throws when the
        /// combined path escapes the folder. An absolute fileName or ".." segments can make
        /// Path.Combine and GetFullPath land elsewhere.
        /// </summary>
        private static string GetPathInFolder(string folderPath, string fileName)
        {
            string fullFolder = Path.GetFullPath(folderPath);
            // The prefix must end with a separator, so a folder "C:\\Tpl" does not accept
            // "C:\\Tpl2\\a.xlsx" just because the text starts the same way.
            string prefix = fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? fullFolder : fullFolder + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(fullFolder, fileName));
            // The comparison ignores case, so "c:\\tpl\\a.xlsx" still matches the prefix
            // "C:\\Tpl\\".
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid template file name!");
            }
            return fullPath;
        }
    }
}
