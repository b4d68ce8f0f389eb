/*
 * Each view-management operation is put behind a role check and then handed to a matching method
 * with an MSSQL suffix, which returns the result. Most public methods build a PELRIMEXRole and
 * permission-level pair, ask the utility wrapper whether the user holds it, and throw a plain
 * Exception with a readable message when the check fails; otherwise they return the delegate's
 * result unchanged. Read-only lookups ask for the View level, while edits, status changes,
 * cloning, generation, import and test runs ask for Use. Test runs and exports share one private
 * path, GetTestViewResult, so its Use check covers both, and export then turns the returned rows
 * into CSV, XLSX or JSON file data encoded as Base64.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using OfficeOpenXml;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMSSQL : ManageViewRepositoryBase
    {
        private readonly ISQLServerPELRIMEXDbContext _sQLServerPELRIMEXDbContext;
        /// <summary>
        /// This is the only collaborator the shown methods call directly: every role check and the
        /// database-assignment check go through it. A null value here would not fail at
        /// construction but as a NullReferenceException on the first request.
        /// </summary>
        private readonly IUtilityWrapper _utilityWrapper;
        private readonly IRepositoryHelpers.IQueryExecutor _executor;
        private readonly ILicenseHelperWrapper _licenseHelperWrapper;

        #region Constructors
        /// <summary>
        /// Stores the injected collaborators as they are, with no null checks, so any validation of
        /// them happens only when they are first used.
        /// </summary>
        public ManageViewRepositoryMSSQL(
            ISQLServerPELRIMEXDbContext sQLServerPELRIMEXDbContext,
            IUtilityWrapper utilityWrapper,
            IRepositoryHelpers.IQueryExecutor executor,
            ILicenseHelperWrapper licenseHelperWrapper
            )
        {
            this._sQLServerPELRIMEXDbContext = sQLServerPELRIMEXDbContext;
            this._utilityWrapper = utilityWrapper;
            this._executor = executor;
            this._licenseHelperWrapper = licenseHelperWrapper;
        }
        #endregion

        #region Functions
        /// <summary>
        /// Throws when VerifyUserDatabase reports false. A caller that runs this first therefore
        /// stops before working on a database the user is not assigned to, or one that is inactive.
        /// Note that the arguments are passed on as database id first and user id second, the
        /// reverse of this method's own parameter order.
        /// </summary>
        private void EnsureDatabaseAssignment(string userId, int databaseId)
        {
            if (!_utilityWrapper.VerifyUserDatabase(databaseId, userId))
            {
                // The one message covers both an unknown id and an inactive database; it does not
                // say which condition failed.
                throw new Exception("Database Id is not found or inactive.");
            }
        }

        /// <summary>
        /// Lists views for the user and needs only the View level on ManageView, the lowest
        /// requirement in this file.
        /// </summary>
        public override GetViewsManageViewModel GetManageViews(QueryModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.View;
                // A false result stops the request before any database work; a true result lets it
                // fall through to the delegate call.
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    // For this role and level the message reads Requires role level '<text> -
                    // View' for this action., where the first part is whatever GetEnumDescription
                    // returns for ManageView and the second is the enum member name given by
                    // ToString.
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                // This line is reached only after the role check passes, so the MSSQL method runs
                // for authorized users only.
                return this.GetManageViewsMSSQL(model, userId);
            }
            catch (Exception)
            {
                // A bare throw rethrows the caught exception object with its original stack trace,
                // so this try/catch does not change what the caller sees; the same holds for every
                // catch in this file.
                throw;
            }


        }

        /// <summary>
        /// Returns one created view's detail. The id selects the view, and the request model is
        /// passed along without changes.
        /// </summary>
        public override GetCreatedViewDetailViewModel GetDetailCreatedView(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.View;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.GetDetailCreatedViewMSSQL(id, model, userId);
            }
            catch (Exception)
            {
                throw;
            }


        }

        /// <summary>
        /// Uses the same View-level gate as the created-view detail, but resolves through the
        /// imported-view variant and its own result type.
        /// </summary>
        public override GetImportedViewDetailViewModel GetDetailImportedView(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.View;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.GetDetailImportedViewMSSQL(id, model, userId);
            }
            catch (Exception)
            {
                throw;
            }


        }

        /// <summary>
        /// Asks for Use rather than View. A user whose check passes for View but fails for Use can
        /// list and open views, but is refused here.
        /// </summary>
        public override GetOnClauseRelationshipsViewModel GetOnClausesForTable(GetOnClauseBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.GetOnClausesForTableMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }


        }

        /// <summary>
        /// Returns the columns of a table for defining a clause, behind the same Use-level gate as
        /// the ON-clause lookup above.
        /// </summary>
        public override GetColumnsForTableDefineOnClauseViewModel GetColumnsForTableDefineClause(GetColumnForTableDefineOnClauseBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.GetColumnsForTableDefineClauseMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }


        }

        /// <summary>
        /// Creates the basic record of a new view; the returned model is whatever the MSSQL method
        /// produces, with nothing added at this layer.
        /// </summary>
        public override AddCreatedViewViewModel CreateBasicInformation(AddCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.CreateBasicInformationMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }


        }

        /// <summary>
        /// Updates basic information. It shares the UpdateCreatedViewBindingModel type with the
        /// table, column and condition list updates below.
        /// </summary>
        public override UpdateBasicInformationViewModel UpdateBasicInformation(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.UpdateBasicInformationMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }


        }

        /// <summary>
        /// Updates the table list of a created view, with the same Use gate and direct delegation
        /// as the basic-information update.
        /// </summary>
        public override UpdateViewTablesListViewModel UpdateTableList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.UpdateTableListMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }


        }

        public override UpdateViewColumnsListViewModel UpdateColumnList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                // Unlike the sibling methods, the work runs on a newly constructed
                // ManageViewRepository, built through its parameterless constructor, instead of on
                // this instance. None of the collaborators injected here are handed to it.
                return new ManageViewRepository().UpdateColumnListMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }


        }

        /// <summary>
        /// Updates the condition list of a created view. Like the other list updates, it sends the
        /// whole binding model to its MSSQL method.
        /// </summary>
        public override UpdateViewConditionsListViewModel UpdateConditionList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.UpdateConditionListMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Save, activate, inactivate, void and status update all take an
        /// UpdateViewStatusBindingModel and return a BooleanViewModel. Each sits behind the same
        /// ManageView Use check and calls its own MSSQL method.
        /// </summary>
        public override BooleanViewModel SaveAllView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.SaveAllViewMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }


        }

        public override BooleanViewModel ActivateView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.ActivateViewMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Differs from ActivateView only in the delegate it calls; the role requirement is
        /// identical.
        /// </summary>
        public override BooleanViewModel InactivateView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.InactivateViewMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }


        }

        /// <summary>
        /// Voiding is gated at the same Use level as every other status change, so no stricter
        /// permission is required for it here.
        /// </summary>
        public override BooleanViewModel VoidView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.VoidViewMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Clones a created view. The clone result type comes straight from CloneViewMSSQL.
        /// </summary>
        public override CloneCreatedViewViewModel CloneView(CloneCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.CloneViewMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This is the single place where a view is run for test output. The Use check lives here,
        /// so both TestView and ExportTestViewResult are gated by it. formatDateTime defaults to
        /// null and is passed straight through: TestView sets it, while export leaves it null.
        /// </summary>
        private async Task<ViewResultViewModel> GetTestViewResult(TestViewBindingModel model, string userId, CancellationToken cancellationToken, string formatDateTime = null)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                // The caller's cancellation token is handed on together with the format, so the
                // query step receives the same token the request came with.
                return await this.GetTestViewResultMSSQL(model, userId, cancellationToken, formatDateTime);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs the view with MM/dd/yyyy HH:mm:ss as the date-time format. HH is the 24-hour
        /// specifier in .NET format strings, so a time of 3:05:09 PM would appear as 15:05:09.
        /// </summary>
        public override async Task<ViewResultViewModel> TestView(TestViewBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                string dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                return await this.GetTestViewResult(model, userId, cancellationToken, dateTimeFormat);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Exports a test run of a view as a file. Only CommandName, DatabaseId, PELRIMEXParameters
        /// and Id are copied into the TestViewBindingModel, so other settings on the export model
        /// do not reach the query. The method then branches on FileType.
        /// </summary>
        public override async Task<ExportTestViewResultViewModel> ExportTestViewResult(ExportTestViewResultBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                var getTestViewResultModel = new TestViewBindingModel
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    PELRIMEXParameters = model.PELRIMEXParameters,
                    Id = model.Id
                };
                // No format is passed here, so the run uses the null default, and each branch
                // gives its own date format to its converter instead.
                var testViewData = await this.GetTestViewResult(getTestViewResultModel, userId, cancellationToken);
                // FileType must equal the enum member name exactly, for example CSV. String == is
                // ordinal and case-sensitive, so csv in lower case falls through to
                // NotSupportedException.
                if (model.FileType == ExportType.CSV.ToString())
                {
                    var dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                    string csvString = ReportHelper.ConvertListDataToCSV(testViewData.Data, dateTimeFormat);
                    // A null or empty CSV string is treated as an error rather than being exported
                    // as an empty file.
                    if (string.IsNullOrEmpty(csvString))
                    {
                        throw new Exception("View result is empty!");
                    }
                    var rs = new ExportTestViewResultViewModel();
                    // FileData carries the text as Base64 of its UTF-8 bytes. For example, the CSV
                    // text a,b is the bytes 61 2C 62, which encode to YSxi.
                    rs.FileData = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(csvString));
                    rs.FileType = "text/csv";
                    rs.FileName = testViewData.ViewName + ".csv";
                    return rs;
                }
                else if (model.FileType == ExportType.XLSX.ToString())
                {
                    // Starts with the built-in row limit. The configured value below replaces it,
                    // and the ?? operator falls back to the same constant when the setting lookup
                    // yields null.
                    int limitRowExcelPerSheet = Constants.MaxRowExcelPerSheet;
                    var excelExportInfo = new ExcelExportInfo();
                    excelExportInfo.WorksheetToPopulate = testViewData.ViewName;
                    limitRowExcelPerSheet = AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_LimitRowExcelPerSheet, Constants.MaxRowExcelPerSheet) ?? Constants.MaxRowExcelPerSheet;
                    // These are Excel number-format codes, not .NET ones: mm placed after hh is
                    // read by Excel as minutes, and with no AM/PM part hh shows a 24-hour hour.
                    var dateTimeFormatExcel = "mm/dd/yyyy hh:mm:ss";
                    // The cancellation token goes into the workbook build as well as into the
                    // query, and the per-sheet row limit and Excel date format are passed with it.
                    var pkg = ReportHelper.ConvertListDataToXLSXEPPlus(testViewData.Data, excelExportInfo, limitRowExcelPerSheet, cancellationToken, dateTimeFormatExcel);
                    var rs = new ExportTestViewResultViewModel();
                    // The package is serialized to bytes while it is still open. This must come
                    // before Dispose, since the bytes are read from the live package.
                    rs.FileData = Convert.ToBase64String(pkg.GetAsByteArray());
                    pkg.Dispose(); //Clean resources
                    // This branch has no empty-result check; whatever workbook the converter
                    // builds is encoded and returned.
                    rs.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;charset=utf-8";
                    rs.FileName = testViewData.ViewName + ".xlsx";
                    return rs;
                }
                else if (model.FileType == ExportType.JSON.ToString())
                {
                    var dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                    // The JSON converter also receives TotalItems from the test result, along with
                    // the token and the same .NET date format used for CSV.
                    string jsonString = ReportHelper.ConvertListDataToJSON(testViewData.Data, testViewData.TotalItems, cancellationToken, dateTimeFormat);
                    if (string.IsNullOrEmpty(jsonString))
                    {
                        // As in the CSV branch, a null or empty conversion result throws instead
                        // of producing a file.
                        throw new Exception("View result is empty!");
                    }
                    var rs = new ExportTestViewResultViewModel();
                    rs.FileData = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(jsonString));
                    rs.FileType = "application/json";
                    rs.FileName = testViewData.ViewName + ".json";
                    return rs;
                }
                else
                {
                    // Any FileType other than the three enum names ends here, including null,
                    // since comparing null to a non-null string with == gives false.
                    throw new NotSupportedException();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Generates the view behind the ManageView Use gate and returns GenerateViewMSSQL's result
        /// as it is.
        /// </summary>
        public override GenerateCreatedViewViewModel GenerateView(GenerateCreatedViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.GenerateViewMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Status updates in general go through the same Use check as the specific activate,
        /// inactivate and void calls above.
        /// </summary>
        public override BooleanViewModel UpdateViewStatus(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.UpdateViewStatusMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Checks column data types for a defined clause; the result is returned without any
        /// inspection at this layer.
        /// </summary>
        public override DefineClauseDataTypeColumnViewModel CheckDefineClauseDataType(DefineClauseDataTypeColumnsBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.CheckDefineClauseDataTypeMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// GetImportViewInfoFromUploadFile, CreateImportedView and UpdateImportedView all take an
        /// ImportViewBindingModel and share the same Use gate.
        /// </summary>
        public override CreateImportedViewViewModel CreateImportedView(ImportViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.CreateImportedViewMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Updates an imported view through its own MSSQL method, behind the same check as creating
        /// one.
        /// </summary>
        public override UpdateImportedViewViewModel UpdateImportedView(ImportViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.UpdateImportedViewMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Reads view information from an uploaded file through the MSSQL method; no file handling
        /// happens in this method itself.
        /// </summary>
        public override ImportedViewInfoViewModel GetImportViewInfoFromUploadFile(ImportViewBindingModel model, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.GetImportViewInfoFromUploadFileMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This is the only method here gated on ManageQQ instead of ManageView, at View level.
        /// sqlExecId is forwarded alongside the request model and the user id.
        /// </summary>
        public override GetViewsToUseViewModel GetViewsToUse(CommonPELRIMEXRequestModel model, int sqlExecId, string userId)
        {
            try
            {
                PELRIMEXRole targetRole = PELRIMEXRole.ManageQQ;
                PELRIMEXPermissionLevel targetPermissionLevel = PELRIMEXPermissionLevel.View;
                bool checkInRole = this._utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    // The message is built the same way as elsewhere, so it names the ManageQQ
                    // description and View.
                    string exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", WelveRio.Helpers.Utility.GetEnumDescription(targetRole), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                return this.GetViewsToUseMSSQL(model, sqlExecId, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion
    }
}
