using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Dynamic;
using System.IO;
using System.Web;
using Newtonsoft.Json;
using log4net;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        /// <summary>
        /// Returns the views that match a QueryModel. The caller needs ManageView at the View
        /// level, and the query itself runs in the dialect method picked below, which receives the
        /// model and userId as they arrived.
        /// </summary>
        public GetViewsManageViewModel GetManageViews(QueryModel model, string userId)
        {
            try
            {
                // The role and level are fixed for each method. Changing them here changes who may
                // call the operation, and the same pair also builds the error text below, so the
                // message always names the level that was actually checked.
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.View;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    // Builds a message of the form "Requires role level '<role text> - View' for
                    // this action." The role part comes from Utility.GetEnumDescription and the
                    // level part is the enum member's name.
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    // This is a plain Exception, not a dedicated type, so a caller can tell a
                    // failed permission check from other errors only by its message text.
                    throw new Exception(exceptionMessage);
                }
                // DBSystem is static state read again on every call, so changing it affects the
                // next request at once. MSSQL is tested first, then MySQL.
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return GetManageViewsMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GetManageViewsMySQL(model, userId);
                }
                // Reached only when DBSystem is neither MSSQL nor MySQL. The caller then gets null
                // rather than an exception, so callers must handle a null result.
                return null;
            }
            catch (Exception ex)
            {
                // A bare throw rethrows the same exception object and keeps its original stack
                // trace, so wrapping the body in try/catch changes nothing the caller observes.
                throw;
            }
        }

        /// <summary>
        /// Fetches the detail of one created view by id. Like the other read methods it needs only
        /// the View level, and the id and request model pass to the chosen dialect method
        /// unchanged.
        /// </summary>
        public GetCreatedViewDetailViewModel GetDetailCreatedView(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.View;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return GetDetailCreatedViewMSSQL(id, model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GetDetailCreatedViewMySQL(id, model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Fetches the detail of one imported view by id. It uses the same View-level check and
        /// dispatch as the created-view detail method; only the dialect methods and the result type
        /// differ.
        /// </summary>
        public GetImportedViewDetailViewModel GetDetailImportedView(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.View;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return GetDetailImportedViewMSSQL(id, model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GetDetailImportedViewMySQL(id, model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the on-clause relationships for the table described by the binding model. Unlike
        /// the three read methods above, it needs the Use level.
        /// </summary>
        public GetOnClauseRelationshipsViewModel GetOnClausesForTable(GetOnClauseBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return GetOnClausesForTableMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GetOnClausesForTableMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the columns of a table for use while defining an on clause. It needs the Use
        /// level and passes the binding model straight to the dialect method.
        /// </summary>
        public GetColumnsForTableDefineOnClauseViewModel GetColumnsForTableDefineClause(GetColumnForTableDefineOnClauseBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return GetColumnsForTableDefineClauseMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GetColumnsForTableDefineClauseMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates a view from its basic information and returns whatever the dialect method
        /// builds. It needs the Use level, like every later editing step.
        /// </summary>
        public AddCreatedViewViewModel CreateBasicInformation(AddCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return CreateBasicInformationMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return CreateBasicInformationMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends an UpdateCreatedViewBindingModel to the dialect method that updates basic
        /// information. The table, column and condition updates below take the same binding model
        /// type and follow the same check-then-dispatch path.
        /// </summary>
        public UpdateBasicInformationViewModel UpdateBasicInformation(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return UpdateBasicInformationMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return UpdateBasicInformationMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Updates the table list of a created view through the dialect method, after a Use-level
        /// check.
        /// </summary>
        public UpdateViewTablesListViewModel UpdateTableList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return UpdateTableListMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return UpdateTableListMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Updates the column list of a created view through the dialect method, after a Use-level
        /// check.
        /// </summary>
        public UpdateViewColumnsListViewModel UpdateColumnList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return UpdateColumnListMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return UpdateColumnListMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Updates the condition list of a created view through the dialect method, after a
        /// Use-level check.
        /// </summary>
        public UpdateViewConditionsListViewModel UpdateConditionList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return UpdateConditionListMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return UpdateConditionListMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the whole view. This is the first of four status operations that share
        /// UpdateViewStatusBindingModel and return a BooleanViewModel, each guarded by the same
        /// Use-level check.
        /// </summary>
        public BooleanViewModel SaveAllView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return SaveAllViewMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return SaveAllViewMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Activates a view by passing the status model to the dialect method.
        /// </summary>
        public BooleanViewModel ActivateView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return ActivateViewMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return ActivateViewMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Inactivates a view by passing the status model to the dialect method.
        /// </summary>
        public BooleanViewModel InactivateView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return InactivateViewMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return InactivateViewMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Voids a view by passing the status model to the dialect method.
        /// </summary>
        public BooleanViewModel VoidView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return VoidViewMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return VoidViewMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Clones a created view through the dialect method and returns the clone's view model. It
        /// needs the Use level.
        /// </summary>
        public CloneCreatedViewViewModel CloneView(CloneCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return CloneViewMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return CloneViewMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Holds the single role check and dispatch for running a test query; both public test
        /// entry points go through it. formatDateTime defaults to null, so a caller that passes no
        /// format sends null down to the dialect method.
        /// </summary>
        private async Task<ViewResultViewModel> GetTestViewResult(TestViewBindingModel model, string userId, CancellationToken cancellationToken, string formatDateTime = null)
        {
            // Because the method is async, both the role-check exception and any failure from the
            // awaited query reach the caller when the returned task is awaited, not when the
            // method is first called.
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    // The cancellation token and the optional format go to the dialect method
                    // unchanged, so cancelling the request token reaches the query step.
                    return await GetTestViewResultMSSQL(model, userId, cancellationToken, formatDateTime);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return await GetTestViewResultMySQL(model, userId, cancellationToken, formatDateTime);
                }
                // When DBSystem matches neither system, the task completes with a null result
                // instead of faulting.
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs a test of a view for display by delegating to GetTestViewResult with a fixed date
        /// pattern. The role check therefore happens inside that helper, not here.
        /// </summary>
        public async Task<ViewResultViewModel> TestView(TestViewBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                // A .NET custom format in which MM is month, mm is minutes and HH is the 24-hour
                // clock. For example, a time of 14:07:09 on day 5 of month 3 renders as 03/05,
                // then the four-digit year, then 14:07:09.
                string dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                
                return await GetTestViewResult(model, userId, cancellationToken, dateTimeFormat);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs a test view and packages its rows as a downloadable file. The steps are: query once
        /// through GetTestViewResult, pick a converter by FileType, then return Base64 data with a
        /// MIME type and a file name built from the view's name.
        /// </summary>
        public async Task<ExportTestViewResultViewModel> ExportTestViewResult(ExportTestViewResultBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                // Only these four fields are copied into the test model. FileType stays on the
                // export model and decides the output branch below.
                TestViewBindingModel getTestViewResultModel = new TestViewBindingModel()
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    PELRIMEXParameters = model.PELRIMEXParameters,
                    Id = model.Id
                };
                // No format is passed, so formatDateTime is null in the query step; each branch
                // below supplies its own pattern to its converter instead. The permission check
                // happens inside this call.
                ViewResultViewModel testViewData = await GetTestViewResult(getTestViewResultModel, userId, cancellationToken);
                // The comparison uses the enum member's name, so it is exact and case-sensitive:
                // "CSV" matches, while "csv" falls through to the NotSupportedException at the
                // end.
                if (model.FileType == ExportType.CSV.ToString())
                {
                    string dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                    // The CSV converter receives the rows and the .NET date pattern but no
                    // cancellation token, unlike the XLSX and JSON converters.
                    string csvString = ReportHelper.ConvertListDataToCSV(testViewData.Data, dateTimeFormat);
                    // A null or empty CSV string counts as no result, and the export stops with an
                    // error rather than returning an empty file.
                    if (string.IsNullOrEmpty(csvString))
                    {
                        throw new Exception("View result is empty!");
                    }
                    ExportTestViewResultViewModel rs = new ExportTestViewResultViewModel();
                    // The text is encoded as UTF-8 and then Base64 so it can travel as a string.
                    // For example, the text a,b becomes the bytes 61 2C 62 and then YSxi.
                    rs.FileData = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(csvString));
                    rs.FileType = "text/csv";
                    // The file name is the view name plus the extension. A view named Sales gives
                    // Sales.csv; the XLSX and JSON branches follow the same rule.
                    rs.FileName = testViewData.ViewName + ".csv";
                    return rs;
                }
                else if (model.FileType == ExportType.XLSX.ToString())
                {
                    // Constants.MaxRowExcelPerSheet is the default row limit per worksheet. The
                    // database setting read below can replace it.
                    int limitRowExcelPerSheet = Constants.MaxRowExcelPerSheet;
                    // The worksheet to fill is named after the view, so the XLSX converter
                    // receives the view name through this object.
                    ExcelExportInfo excelExportInfo = new ExcelExportInfo();
                    excelExportInfo.WorksheetToPopulate = testViewData.ViewName;
                    // Reads the per-sheet limit from the first row of the control table in
                    // whichever database is active. If that row is missing or its
                    // LimitRowExcelPerSheet is null, the constant stays; if the row holds 50000,
                    // for example, 50000 replaces it.
                    if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                    {
                        // The context is opened only to read this one value and is disposed at the
                        // end of the using block, before the workbook is built.
                        using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                        {
                            tQQControl configuration = context.tQQControls.FirstOrDefault();
                            if (configuration != null && configuration.LimitRowExcelPerSheet.HasValue)
                                limitRowExcelPerSheet = configuration.LimitRowExcelPerSheet.Value;
                        }
                    }
                    else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                    {
                        // This is the MySQL counterpart of the lookup above. It applies the same
                        // null checks to the same column of the first control row.
                        using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                        {
                            tqqcontrol configuration = context.tqqcontrols.FirstOrDefault();
                            if (configuration != null && configuration.LimitRowExcelPerSheet.HasValue)
                                limitRowExcelPerSheet = configuration.LimitRowExcelPerSheet.Value;
                        }
                    }
                    // This pattern is lower-case, unlike the .NET patterns used for CSV and JSON,
                    // and is the format handed to the XLSX converter.
                    string dateTimeFormatExcel = "mm/dd/yyyy hh:mm:ss";
                    // Builds the workbook from the rows. It passes the view-named worksheet info,
                    // the resolved per-sheet row limit, the cancellation token and the Excel date
                    // pattern.
                    ExcelPackage pkg = ReportHelper.ConvertListDataToXLSXEPPlus(testViewData.Data, excelExportInfo, limitRowExcelPerSheet, cancellationToken, dateTimeFormatExcel);
                    ExportTestViewResultViewModel rs = new ExportTestViewResultViewModel();
                    // The bytes are read from the package before Dispose on the next line releases
                    // it, so these two steps must stay in this order.
                    rs.FileData = Convert.ToBase64String(pkg.GetAsByteArray());
                    pkg.Dispose();
                    // This is the standard MIME type for .xlsx workbooks, with a UTF-8 charset
                    // added.
                    rs.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;charset=utf-8";
                    rs.FileName = testViewData.ViewName + ".xlsx";
                    return rs;
                }
                else if (model.FileType == ExportType.JSON.ToString())
                {
                    string dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                    // The JSON converter also receives TotalItems and the cancellation token,
                    // along with the same .NET date pattern used for CSV.
                    string jsonString = ReportHelper.ConvertListDataToJSON(testViewData.Data, testViewData.TotalItems, cancellationToken, dateTimeFormat);
                    // As with CSV, a null or empty JSON string ends the export with an error
                    // rather than returning an empty file.
                    if (string.IsNullOrEmpty(jsonString))
                    {
                        throw new Exception("View result is empty!");
                    }
                    ExportTestViewResultViewModel rs = new ExportTestViewResultViewModel();
                    rs.FileData = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(jsonString));
                    rs.FileType = "application/json";
                    rs.FileName = testViewData.ViewName + ".json";
                    return rs;
                }
                // Any FileType other than the three exact enum names ends here. The exception is
                // thrown inside the try, and the catch below rethrows it like every other error.
                throw new NotSupportedException("File type is not supported.");
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Generates the view from its saved definition through the dialect method, after the same
        /// Use-level check that the editing methods use.
        /// </summary>
        public GenerateCreatedViewViewModel GenerateView(GenerateCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = Utility.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return GenerateViewMSSQL(model, userId);
                }
                if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GenerateViewMySQL(model, userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
