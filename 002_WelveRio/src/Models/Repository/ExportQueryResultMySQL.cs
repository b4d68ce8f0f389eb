/*
 * Turns an already-run query result into a downloadable file (two-level Excel, Excel, CSV, JSON or
 * PDF) and returns it as Base64 text with a MIME type and a file name. The two Excel paths first
 * load the saved SQL execution record, its output columns and the user's name from a MySQL context
 * created for that call. They can also store an uploaded template in the configured folder and
 * record its name, then pass the rows and a column and template description to ReportHelper. The
 * CSV, JSON and PDF paths only convert the rows through ReportHelper. GetTemplatePathInFolder
 * checks that the path for an uploaded template resolves inside that folder.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OfficeOpenXml;
using System.IO;
using System.Text;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Export strategy whose only state is the context factory, so each call works only on its own
    /// arguments and a context it creates itself.
    /// </summary>
    public class ExportQueryResultMySQL : IExportQueryResultStrategy
    {
        /// <summary>
        /// Factory for a new MySQLEQQueryEntities in each Excel export; each one is disposed by its
        /// using block before the workbook is built.
        /// </summary>
        private readonly IMySQLEQQDbContext _mySQLEQQDbContext;

        public ExportQueryResultMySQL(IMySQLEQQDbContext mySQLEQQDbContext)
        {
            _mySQLEQQDbContext = mySQLEQQDbContext;
        }

        /// <summary>
        /// Builds a TwoLevelExportInfo, which also carries CollectionId, from the stored record and
        /// passes it to ConvertListDataToXLSX2Level. The cancellation token is used only by that
        /// helper and not by the database reads.
        /// </summary>
        public ExportQueryResultViewModel ExportQueryResult2Level(
            ExportQueryResultBindingModel model,
            UseQueryResultViewModel queryData,
            string userId,
            CancellationToken cancellationToken)
        {
            string excelTemplateToUse = model.ExcelTemplateToUse;
            // Starts as the id but is replaced by the user's name. If either lookup below finds no
            // row, the record or user is null and the first member access on it throws
            // NullReferenceException.
            string userAlias = userId;
            TwoLevelExportInfo export = new TwoLevelExportInfo();
            string sqlObjFolder = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");

            using (MySQLEQQueryEntities edc = _mySQLEQQDbContext.Create())
            {
                tqqsqlexec testResult = edc
                    .tqqsqlexecs
                    .Include("tQQSQLCreatorColumns")
                    .Where(s => s.SQLExecId == model.Id)
                    .FirstOrDefault();

                tqqaspnetuser usr = edc
                    .tqqaspnetusers
                    .Where(s => s.Id == userId)
                    .FirstOrDefault();

                userAlias = usr.UserName;

                // The uploaded template arrives as a byte array and is written unchanged. If the
                // folder setting is empty, nothing is written, but the record's template name is
                // still updated and saved.
                if (model.ExcelTemplateToUseBase64 != null)
                {
                    if (!string.IsNullOrEmpty(sqlObjFolder))
                    {
                        if (!Directory.Exists(sqlObjFolder))
                        {
                            Directory.CreateDirectory(sqlObjFolder);
                        }

                        // An ArgumentException is thrown here before any file is created when the
                        // name resolves outside the folder. File.Create overwrites an existing
                        // template with the same name.
                        string pathToSave = GetTemplatePathInFolder(sqlObjFolder, model.ExcelTemplateToUse);

                        using (FileStream fs = File.Create(pathToSave))
                        {
                            fs.Write(model.ExcelTemplateToUseBase64, 0, model.ExcelTemplateToUseBase64.Length);
                        }
                    }

                    testResult.ExcelTemplateToUse = model.ExcelTemplateToUse;

                    edc.SaveChanges();
                }

                // From here on the stored name takes precedence over model.ExcelTemplateToUse.
                // After the using block it is used only to pick the download's file extension.
                excelTemplateToUse = testResult.ExcelTemplateToUse;

                export.SQLExecId = testResult.SQLExecId;
                export.CollectionId = testResult.CollectionId;
                export.WorksheetToPopulate = testResult.WorksheetToPopulate ?? model.CommandName;

                // The template path is set only when both a worksheet and a template name are
                // stored; otherwise it stays unset and the existence check below yields false.
                if (testResult.WorksheetToPopulate != null && testResult.ExcelTemplateToUse != null)
                {
                    export.ExcelTemplateToUse = Path.Combine(sqlObjFolder, testResult.ExcelTemplateToUse);
                }

                if (!string.IsNullOrEmpty(export.ExcelTemplateToUse))
                {
                    export.ExcelTemplateToUseExist = File.Exists(export.ExcelTemplateToUse);
                }
                else
                {
                    export.ExcelTemplateToUseExist = false;
                }

                // Uses column 2 unless the template file really exists. Example: stored value 5
                // with the file present gives 5, and with the file missing gives 2. A null stored
                // value with the file present also gives 2.
                export.FirstDataColumn = !export.ExcelTemplateToUseExist ? 2 : testResult.FirstDataColumn ?? 2;

                // Sorting by length and then by ordinal value orders spreadsheet letters as B, Z,
                // AA, AB rather than AA, AB, B, Z. Only columns flagged for output are kept, and a
                // non-empty NewColumnName replaces the source column name.
                export.ColumnList = testResult
                    .tqqsqlcreatorcolumns
                    .Where(s => s.DisplayOnOutput != null && s.DisplayOnOutput.Value)
                    .OrderBy(p => p.ExcelColumn.Length)
                    .ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                    .Select(s => new TwoLevelExportColumnInfo()
                    {
                        CIROption = s.CIROption,
                        ExcelColumn = s.ExcelColumn,
                        OutputColumnName = string.IsNullOrEmpty(s.NewColumnName) ? s.ColumnName : s.NewColumnName,
                    })
                    .ToList();
            }

            // This pattern differs from the "MM/dd/yyyy HH:mm:ss" pattern used by the other
            // formats; how it is read is up to ReportHelper.
            string dataFormat = "mm/dd/yyyy hh:mm:ss";
            ExcelPackage pckg = ReportHelper.ConvertListDataToXLSX2Level(queryData.Data, export, cancellationToken, dataFormat);

            ExportQueryResultViewModel model2 = new ExportQueryResultViewModel();
            // The bytes are taken before the package is disposed.
            model2.FileData = Convert.ToBase64String(pckg.GetAsByteArray());
            pckg.Dispose();

            // With no stored template, this fallback makes the extension ".xlsx".
            if (string.IsNullOrEmpty(excelTemplateToUse))
            {
                excelTemplateToUse = model.CommandName + ".xlsx";
            }

            // The result has the form "{SQLName} {MM-dd-yy-HHmm}-{user name}{extension}" and uses
            // the server's local time. Example: a stored template "report.xlsm" gives a name
            // ending in "-{user name}.xlsm".
            model2.FileName = string.Format("{0} {1}-{2}{3}",
                                                model.SQLName,
                                                DateTime.Now.ToString("MM-dd-yy-HHmm"),
                                                userAlias,
                                                new FileInfo(excelTemplateToUse).Extension);
            // The MIME type follows the name's suffix, so the macro-enabled type appears only when
            // the stored template had the .xlsm extension.
            if (model2.FileName.EndsWith(".xlsm"))
            {
                model2.FileType = "application/vnd.ms-excel.sheet.macroEnabled.12";
            }
            else
            {
                model2.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;charset=utf-8";
            }

            return model2;
        }

        /// <summary>
        /// Takes no cancellation token. A null or empty conversion result becomes a plain Exception
        /// rather than an empty file. Encoding.UTF8.GetBytes adds no byte-order mark.
        /// </summary>
        public ExportQueryResultViewModel ExportQueryResultCSV(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData)
        {
            string dateFormat = "MM/dd/yyyy HH:mm:ss";
            string csvData = ReportHelper.ConvertListDataToCSV(queryData.Data, dateFormat);

            if (string.IsNullOrEmpty(csvData))
            {
                throw new Exception("Query result is empty!");
            }

            ExportQueryResultViewModel resultViewModel = new ExportQueryResultViewModel();
            resultViewModel.FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(csvData));
            resultViewModel.FileType = "text/csv";
            resultViewModel.FileName = model.CommandName + ".csv";

            return resultViewModel;
        }

        /// <summary>
        /// Also passes TotalItems and the cancellation token to the converter, and rejects a null
        /// or empty result in the same way as CSV.
        /// </summary>
        public ExportQueryResultViewModel ExportQueryResultJSON(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, CancellationToken cancellation)
        {
            string dateFormat = "MM/dd/yyyy HH:mm:ss";
            string jsonData = ReportHelper.ConvertListDataToJSON(queryData.Data, queryData.TotalItems, cancellation, dateFormat);

            if (string.IsNullOrEmpty(jsonData))
            {
                throw new Exception("Query result is empty!");
            }

            ExportQueryResultViewModel resultViewModel = new ExportQueryResultViewModel();
            resultViewModel.FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonData));
            resultViewModel.FileType = "application/json";
            resultViewModel.FileName = model.CommandName + ".json";

            return resultViewModel;
        }

        /// <summary>
        /// Uses SQLName when building the PDF. There is no empty-result check, so a null byte array
        /// makes Convert.ToBase64String throw ArgumentNullException.
        /// </summary>
        public ExportQueryResultViewModel ExportQueryResultPrint(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, CancellationToken cancellation)
        {
            string dateFormat = "MM/dd/yyyy HH:mm:ss";
            byte[] pdfData = ReportHelper.ConvertListDataToPdf(queryData.Data, model.SQLName, cancellation, dateFormat);

            ExportQueryResultViewModel resultViewModel = new ExportQueryResultViewModel();
            resultViewModel.FileData = Convert.ToBase64String(pdfData);
            resultViewModel.FileType = "application/pdf";
            resultViewModel.FileName = model.CommandName + ".pdf";

            return resultViewModel;
        }

        /// <summary>
        /// Follows the same steps as ExportQueryResult2Level, with two differences. It uses
        /// ExcelExportInfo without CollectionId, and it passes a row limit per sheet to
        /// ConvertListDataToXLSXEPPlus.
        /// </summary>
        public Task<ExportQueryResultViewModel> ExportQueryResultXLSX(
            ExportQueryResultBindingModel model,
            UseQueryResultViewModel queryData,
            string userId,
            CancellationToken cancellationToken)
        {
            // The constant here is replaced below by the setting. The constant is used both as the
            // setting's default and as the fallback when the setting returns null.
            int maxRow = Constants.MaxRowExcelPerSheet;
            string excelTemplateToUse = model.ExcelTemplateToUse;
            string userAlias = userId;
            ExcelExportInfo export = new ExcelExportInfo();
            string sqlObjFolder = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
            maxRow = AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_LimitRowExcelPerSheet, Constants.MaxRowExcelPerSheet) ?? Constants.MaxRowExcelPerSheet;

            using (MySQLEQQueryEntities edc = _mySQLEQQDbContext.Create())
            {
                tqqsqlexec testResult = edc
                    .tqqsqlexecs
                    .Include("tqqsqlcreatorcolumns")
                    .Where(s => s.SQLExecId == model.Id)
                    .FirstOrDefault();

                tqqaspnetuser usr = edc
                    .tqqaspnetusers
                    .Where(s => s.Id == userId)
                    .FirstOrDefault();

                userAlias = usr.UserName;

                if (model.ExcelTemplateToUseBase64 != null)
                {
                    if (!string.IsNullOrEmpty(sqlObjFolder))
                    {
                        if (!Directory.Exists(sqlObjFolder))
                        {
                            Directory.CreateDirectory(sqlObjFolder);
                        }

                        string pathToSave = GetTemplatePathInFolder(sqlObjFolder, model.ExcelTemplateToUse);

                        using (FileStream fs = File.Create(pathToSave))
                        {
                            fs.Write(model.ExcelTemplateToUseBase64, 0, model.ExcelTemplateToUseBase64.Length);
                        }
                    }

                    // The new template name is saved even when no folder is configured and the
                    // file was not written.
                    testResult.ExcelTemplateToUse = model.ExcelTemplateToUse;

                    edc.SaveChanges();
                }

                excelTemplateToUse = testResult.ExcelTemplateToUse;

                export.SQLExecId = testResult.SQLExecId;
                export.WorksheetToPopulate = testResult.WorksheetToPopulate ?? model.CommandName;

                if (testResult.WorksheetToPopulate != null && testResult.ExcelTemplateToUse != null)
                {
                    export.ExcelTemplateToUse = Path.Combine(sqlObjFolder, testResult.ExcelTemplateToUse);
                }

                if (!string.IsNullOrEmpty(export.ExcelTemplateToUse))
                {
                    export.ExcelTemplateToUseExist = File.Exists(export.ExcelTemplateToUse);
                }
                else
                {
                    export.ExcelTemplateToUseExist = false;
                }

                // Same rule as the two-level export: column 2 unless the template file exists.
                export.FirstDataColumn = !export.ExcelTemplateToUseExist ? 2 : testResult.FirstDataColumn ?? 2;

                // Same length-then-ordinal ordering and output-name choice as the two-level
                // export.
                export.ColumnList = testResult
                    .tqqsqlcreatorcolumns
                    .Where(s => s.DisplayOnOutput != null && s.DisplayOnOutput.Value)
                    .OrderBy(p => p.ExcelColumn.Length)
                    .ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                    .Select(s => new TwoLevelExportColumnInfo()
                    {
                        CIROption = s.CIROption,
                        ExcelColumn = s.ExcelColumn,
                        OutputColumnName = string.IsNullOrEmpty(s.NewColumnName) ? s.ColumnName : s.NewColumnName,
                    })
                    .ToList();
            }

            string dataFormat = "mm/dd/yyyy hh:mm:ss";
            ExcelPackage pckg = ReportHelper.ConvertListDataToXLSXEPPlus(queryData.Data, export, maxRow, cancellationToken, dataFormat);

            ExportQueryResultViewModel model2 = new ExportQueryResultViewModel();
            model2.FileData = Convert.ToBase64String(pckg.GetAsByteArray());
            pckg.Dispose();

            if (string.IsNullOrEmpty(excelTemplateToUse))
            {
                excelTemplateToUse = model.CommandName + ".xlsx";
            }

            model2.FileName = string.Format("{0} {1}-{2}{3}",
                                                model.SQLName,
                                                DateTime.Now.ToString("MM-dd-yy-HHmm"),
                                                userAlias,
                                                new FileInfo(excelTemplateToUse).Extension);
            if (model2.FileName.EndsWith(".xlsm"))
            {
                model2.FileType = "application/vnd.ms-excel.sheet.macroEnabled.12";
            }
            else
            {
                model2.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;charset=utf-8";
            }

            // All work has already run synchronously on the caller's thread; the returned task is
            // already complete.
            return Task.FromResult(model2);
        }

        /// <summary>
        /// Resolves fileName against baseFolder and throws ArgumentException when the result falls
        /// outside it. Example: base "/data/sql" and name "../x.xlsx" resolve to "/data/x.xlsx",
        /// which does not start with "/data/sql/", so the call throws.
        /// </summary>
        private static string GetTemplatePathInFolder(string baseFolder, string fileName)
        {
            string fullBase = Path.GetFullPath(baseFolder);
            // The trailing separator stops a sibling folder such as "/data/sql2" from passing the
            // prefix check for "/data/sql".
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }

            // A rooted fileName makes Path.Combine return fileName unchanged, so the prefix check
            // below also catches absolute paths.
            string fullPath = Path.GetFullPath(Path.Combine(fullBase, fileName));
            // The comparison ignores case, so a path that differs from the base only in letter
            // case is accepted.
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid template file name.");
            }

            return fullPath;
        }
    }
}
