/*
 * Guards the manage-view operations for PostgreSQL-backed databases with a role check, then hands
 * each request to its PostgreSQL-suffixed counterpart on the same class. Each public override asks
 * _utilityWrapper.VerifyUserRole whether the user holds the required role at the required
 * permission level, and throws a plain Exception naming both when it does not, so an unauthorised
 * request stops before any query work starts. Read-only lookups of views need View on ManageView,
 * the views-to-use lookup needs View on ManageQQ, and the remaining calls shown here need Use on
 * ManageView. Test runs and exports share the private GetTestViewResult, and the export path turns
 * the returned rows into CSV, XLSX or JSON and returns them Base64-encoded with a MIME type and
 * file name.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using OfficeOpenXml;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryPostgreSQL : ManageViewRepositoryBase
    {
        private readonly IPostgreSQLEQQDbContext _postgreSQLEQQDbContext;
        /// <summary>
        /// Source of the role check that guards every public entry point below and of the
        /// database-assignment check in EnsureDatabaseAssignment.
        /// </summary>
        private readonly IUtilityWrapper _utilityWrapper;
        private readonly IQueryExecutor _executor;
        private readonly ILicenseHelperWrapper _licenseHelperWrapper;
        /// <summary>
        /// The base constructor takes no arguments, so all collaborators arrive through this
        /// constructor and are kept in the readonly fields for the lifetime of the repository.
        /// </summary>
        public ManageViewRepositoryPostgreSQL(IPostgreSQLEQQDbContext postgreSQLEQQDbContext, IUtilityWrapper utilityWrapper, IQueryExecutor executor, ILicenseHelperWrapper licenseHelperWrapper) : base()
        {
            _postgreSQLEQQDbContext = postgreSQLEQQDbContext;
            _utilityWrapper = utilityWrapper;
            _executor = executor;
            _licenseHelperWrapper = licenseHelperWrapper;
        }

        #region Private Function
        /// <summary>
        /// Confirms through the utility wrapper that databaseId belongs to userId, and throws when
        /// the wrapper answers false. A missing or inactive database gets the same message, so a
        /// caller cannot tell the two cases apart from the exception text.
        /// </summary>
        private void EnsureDatabaseAssignment(string userId, int databaseId)
        {
            var isDatabaseTargetInUtilityMetaData = _utilityWrapper.VerifyUserDatabase(databaseId, userId);
            if (!isDatabaseTargetInUtilityMetaData)
            {
                throw new Exception("Database Id is not found or inactive.");
            }
        }
        #endregion

        /// <summary>
        /// Lists views for the caller. As a read-only lookup it needs only the View level of the
        /// ManageView role, not Use, so a user who may look at views but not change them passes
        /// this check.
        /// </summary>
        public override GetViewsManageViewModel GetManageViews(QueryModel model, string userId)
        {
            try
            {
                // The role and level are kept in locals because they are used twice: once for the
                // check and once to build the error text.
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.View;
                // A false result ends the call here, before the PostgreSQL query method is
                // reached.
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    // The message joins the role's description attribute and the enum name of the
                    // level, so for this method it ends in " - View'"; callers that show this text
                    // to users see the role description, not the raw enum member.
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return GetManageViewsPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                // A bare throw rethrows the same exception object with its original stack trace,
                // so failures from the role check and from the query layer surface unchanged to
                // the caller.
                throw;
            }
        }

        /// <summary>
        /// Returns the detail of one created view by id. It uses the same View-level ManageView
        /// check as the list call, so anyone allowed to list views can also open a created view's
        /// detail.
        /// </summary>
        public override GetCreatedViewDetailViewModel GetDetailCreatedView(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.View;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return GetDetailCreatedViewPostgreSQL(id, model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the detail of one imported view by id, guarded by the same View-level ManageView
        /// check as the created-view detail; only the delegated PostgreSQL method differs.
        /// </summary>
        public override GetImportedViewDetailViewModel GetDetailImportedView(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.View;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return GetDetailImportedViewPostgreSQL(id, model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Looks up the join ON-clause relationships for a table while a view is being defined.
        /// From here on the ManageView role must be held at Use level, because these calls serve
        /// view editing rather than browsing.
        /// </summary>
        public override GetOnClauseRelationshipsViewModel GetOnClausesForTable(GetOnClauseBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return GetOnClausesForTablePostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Supplies the columns of a table for building an ON clause. It needs Use on ManageView,
        /// so a View-only user can browse views but cannot open the join editor's column list.
        /// </summary>
        public override GetColumnsForTableDefineOnClauseViewModel GetColumnsForTableDefineClause(GetColumnForTableDefineOnClauseBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return GetColumnsForTableDefineClausePostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// First step of creating a view: stores its basic information and returns the new view's
        /// model. Use level on ManageView is required before the PostgreSQL insert runs.
        /// </summary>
        public override AddCreatedViewViewModel CreateBasicInformation(AddCreatedViewBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return CreateBasicInformationPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Updates the basic information of an existing created view; it takes the same
        /// UpdateCreatedViewBindingModel as the table, column and condition updates below, and each
        /// of those picks out its own part after the same Use-level check.
        /// </summary>
        public override UpdateBasicInformationViewModel UpdateBasicInformation(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return UpdateBasicInformationPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Replaces the table list of a created view. Guarded by Use on ManageView, like every
        /// editing step.
        /// </summary>
        public override UpdateViewTablesListViewModel UpdateTableList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return UpdateTableListPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Replaces the column list of a created view after the same Use-level ManageView check.
        /// </summary>
        public override UpdateViewColumnsListViewModel UpdateColumnList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return UpdateColumnListPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Replaces the condition list of a created view after the same Use-level ManageView check.
        /// </summary>
        public override UpdateViewConditionsListViewModel UpdateConditionList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return UpdateConditionListPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Saves a view as a whole, taking a status binding model rather than the update model, and
        /// returns a BooleanViewModel from the PostgreSQL method; it needs Use on ManageView.
        /// </summary>
        public override BooleanViewModel SaveAllView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return SaveAllViewPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Activates a view. The status change is only attempted once the Use-level ManageView
        /// check passes.
        /// </summary>
        public override BooleanViewModel ActivateView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return ActivateViewPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Inactivates a view; same guard and same status binding model as activation.
        /// </summary>
        public override BooleanViewModel InactivateView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return InactivateViewPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Voids a view; same guard and same status binding model as activation and inactivation.
        /// </summary>
        public override BooleanViewModel VoidView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return VoidViewPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Clones a created view into a new one and returns the clone's model, after the Use-level
        /// ManageView check.
        /// </summary>
        public override CloneCreatedViewViewModel CloneView(CloneCreatedViewBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return CloneViewPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Shared entry for running a view as a test: both TestView and ExportTestViewResult come
        /// through here, so the Use-level ManageView check is done once for both. formatDateTime is
        /// passed straight through, and it is null when the export path calls, because that path
        /// formats dates itself later.
        /// </summary>
        private async Task<ViewResultViewModel> GetTestViewResult(TestViewBindingModel model, string userId, CancellationToken cancellationToken, string formatDateTime = null)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                // The result is awaited rather than returned as a bare task, so a failure inside
                // the PostgreSQL call is raised inside this try block and rethrown with its stack
                // trace.
                return await GetTestViewResultPostgreSQL(model, userId, cancellationToken, formatDateTime);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs a view for on-screen testing. It adds no role check of its own; the check happens
        /// in GetTestViewResult.
        /// </summary>
        public override async Task<ViewResultViewModel> TestView(TestViewBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                // .NET custom date pattern: MM is month, HH the 24-hour clock and mm minutes. It
                // is given to the query layer here, whereas exports leave it out and format later.
                string dateTimeFormat = "MM/dd/yyyy HH:mm:ss";

                return await GetTestViewResult(model, userId, cancellationToken, dateTimeFormat);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs a view and returns its rows as a Base64 file in the format named by model.FileType.
        /// The format is picked by comparing FileType with the enum member name, which is an
        /// ordinal, case-sensitive string comparison: "CSV" takes the CSV branch, but "csv" matches
        /// none of them and ends in NotImplementedException.
        /// </summary>
        public override async Task<ExportTestViewResultViewModel> ExportTestViewResult(ExportTestViewResultBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                // Only the four fields the test run needs are copied from the export request into
                // a test model; FileType stays behind because it only steers the conversion below.
                var getTestViewResultModel = new TestViewBindingModel
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    PELRIMEXParameters = model.PELRIMEXParameters,
                    Id = model.Id,
                };

                // No date format is passed, so the rows come back unformatted and each converter
                // below applies its own format.
                var testViewData = await GetTestViewResult(getTestViewResultModel, userId, cancellationToken);

                // A run with no rows is rejected before any file is built, so an empty result
                // never produces an empty file.
                if (!testViewData.Data.Any())
                {
                    throw new Exception("View result is empty!");
                }

                if (model.FileType == Constants.ExportType.CSV.ToString())
                {
                    string dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                    // The CSV converter gets the same .NET pattern as TestView, so CSV and
                    // on-screen dates use the same layout.
                    var csvString = ReportHelper.ConvertListDataToCSV(testViewData.Data, dateTimeFormat);
                    // The converter can still return an empty string with rows present; that case
                    // is reported with the same message as the empty-result check.
                    if (string.IsNullOrEmpty(csvString))
                    {
                        throw new Exception("View result is empty!");
                    }

                    // The CSV text is encoded as UTF-8 and then Base64, and the view's name
                    // becomes the file name, so a view named Sales is returned as Sales.csv with
                    // type text/csv.
                    var result = new ExportTestViewResultViewModel
                    {
                        FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(csvString)),
                        FileType = "text/csv",
                        FileName = $"{testViewData.ViewName}.csv"
                    };

                    return result;
                }
                else if (model.FileType == Constants.ExportType.XLSX.ToString())
                {
                    // Starts at the constant limit; the line below replaces it with the configured
                    // value when there is one.
                    int limitRowExcelPerSheet = WelveRio.Helpers.Constants.MaxRowExcelPerSheet;
                    // The worksheet to fill is named after the view, so the workbook's sheet
                    // carries the same name as the downloaded file.
                    ExcelExportInfo excelExportInfo = new ExcelExportInfo
                    {
                        WorksheetToPopulate = testViewData.ViewName
                    };
                    
                    // GetSettingAsInt returns a nullable int; when it yields null the ?? falls
                    // back to Constants.MaxRowExcelPerSheet, so the row limit per sheet is always
                    // set. With the setting absent, the limit is the constant.
                    limitRowExcelPerSheet = AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_LimitRowExcelPerSheet, Constants.MaxRowExcelPerSheet) ?? Constants.MaxRowExcelPerSheet;
                    // Written in lowercase, unlike the .NET pattern used for CSV and JSON, and
                    // passed as-is to the XLSX converter, which uses its own date-format string.
                    string dateTimeFormatExcel = "mm/dd/yyyy hh:mm:ss";
                    
                    // The converter builds an EPPlus package in memory, splitting rows across
                    // sheets by the limit above, and checks the cancellation token while it works.
                    var pkg = ReportHelper.ConvertListDataToXLSXEPPlus(testViewData.Data, excelExportInfo, limitRowExcelPerSheet, cancellationToken, dateTimeFormatExcel);

                    // The package bytes have to be read with GetAsByteArray before Dispose below,
                    // because the package cannot be read once it is disposed.
                    var result = new ExportTestViewResultViewModel
                    {
                        FileData = Convert.ToBase64String(pkg.GetAsByteArray()),
                    };
                    pkg.Dispose();

                    // The spreadsheet MIME type is set after the package is released; the file
                    // name again comes from the view name, so Sales becomes Sales.xlsx.
                    result.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;charset=utf-8";
                    result.FileName = $"{testViewData.ViewName}.xlsx";
                    return result;
                }
                else if (model.FileType == Constants.ExportType.JSON.ToString())
                {
                    string dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                    // Unlike the CSV converter, the JSON converter also receives TotalItems from
                    // the test run, together with the cancellation token and the .NET date
                    // pattern.
                    var jsonString = ReportHelper.ConvertListDataToJSON(testViewData.Data, testViewData.TotalItems, cancellationToken, dateTimeFormat);
                    // An empty JSON string is treated the same way as an empty CSV and raises the
                    // empty-result message.
                    if (string.IsNullOrEmpty(jsonString))
                    {
                        throw new Exception("View result is empty!");
                    }

                    // The JSON text is encoded as UTF-8 and then Base64, with type
                    // application/json and the view name plus .json as the file name.
                    var result = new ExportTestViewResultViewModel
                    {
                        FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString)),
                        FileType = "application/json",
                        FileName = $"{testViewData.ViewName}.json"
                    };

                    return result;
                }

                // Reached only when FileType matches none of the three enum names, including any
                // change in letter case.
                throw new NotImplementedException();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Generates the view defined by the earlier steps. It requires Use on ManageView before
        /// the PostgreSQL generation runs.
        /// </summary>
        public override GenerateCreatedViewViewModel GenerateView(GenerateCreatedViewBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return GenerateViewPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Changes a view's status through the shared status model; it needs Use on ManageView and
        /// returns whatever BooleanViewModel the PostgreSQL method produces.
        /// </summary>
        public override BooleanViewModel UpdateViewStatus(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return UpdateViewStatusPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Checks the data types of the columns chosen for an ON clause and returns the result
        /// model, after the Use-level ManageView check.
        /// </summary>
        public override DefineClauseDataTypeColumnViewModel CheckDefineClauseDataType(DefineClauseDataTypeColumnsBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return CheckDefineClauseDataTypePostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates an imported view from an import binding model after the Use-level ManageView
        /// check; the update below takes the same model type.
        /// </summary>
        public override CreateImportedViewViewModel CreateImportedView(ImportViewBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return CreateImportedViewPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Updates an imported view from the same binding model type as creation, after the same
        /// Use-level check.
        /// </summary>
        public override UpdateImportedViewViewModel UpdateImportedView(ImportViewBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return UpdateImportedViewPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads view information out of an uploaded file so it can be looked at before a create or
        /// update. Even though it changes nothing, it needs Use, not View, on ManageView.
        /// </summary>
        public override ImportedViewInfoViewModel GetImportViewInfoFromUploadFile(ImportViewBindingModel model, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageView;
                var targetPermissionLevel = PELRIMEXPermissionLevel.Use;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return GetImportViewInfoFromUploadFilePostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists views that can be used by a SQL execution identified by sqlExecId. It is the only
        /// method here checked against the ManageQQ role instead of ManageView, at View level, so
        /// access follows that role and not the view-management role.
        /// </summary>
        public override GetViewsToUseViewModel GetViewsToUse(CommonPELRIMEXRequestModel model, int sqlExecId, string userId)
        {
            try
            {
                var targetRole = PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = PELRIMEXPermissionLevel.View;
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", targetRole.GetEnumDescription(), targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                return GetViewsToUsePostgreSQL(model, sqlExecId, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
