/*
 * Puts a permission check in front of each view-management operation. Each public method asks
 * _utilityWrapper.VerifyUserRole whether the user holds a role at the needed level. If not, it
 * throws an Exception naming that role and level; if so, it passes its own arguments on to a
 * matching method ending in MySQL. Some of those calls run on this instance and others on a newly
 * built ManageViewRepository. GetManageViews, the two GetDetail methods and GetViewsToUse need
 * View level, and every other operation needs Use. TestView and ExportTestViewResult share the
 * private GetTestViewResult, and the export path turns the returned rows into a Base64 CSV, XLSX
 * or JSON payload.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Properties;
using Npgsql;
using OfficeOpenXml;
using System;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMySQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Collaborators are set once in the constructor and read only afterwards. _utilityWrapper
        /// provides the role checks that every public method runs, either directly or through
        /// GetTestViewResult, and the database-assignment check in EnsureDatabaseAssignment.
        /// </summary>
        private readonly IMySQLEQQDbContext _mySQLEQQDbContext;
        private readonly IUtilityWrapper _utilityWrapper;
        private readonly IQueryExecutor _executor;
        private readonly ILicenseHelperWrapper _licenseHelperWrapper;

        /// <summary>
        /// Stores the four collaborators exactly as given and calls none of them, so a problem with
        /// one only shows up when a method first uses it.
        /// </summary>
        public ManageViewRepositoryMySQL(
            IMySQLEQQDbContext mySQLEQQDbContext,
            IUtilityWrapper utilityWrapper,
            IQueryExecutor executor,
            ILicenseHelperWrapper licenseHelperWrapper
            )
        {
            // Assignments only: no validation or copying happens here, so the instance shares each
            // collaborator with whoever created it.
            _mySQLEQQDbContext = mySQLEQQDbContext;
            _utilityWrapper = utilityWrapper;
            _executor = executor;
            _licenseHelperWrapper = licenseHelperWrapper;
        }

        /// <summary>
        /// Guards a user and database pair. It returns normally only when VerifyUserDatabase
        /// answers true and throws otherwise. VerifyUserDatabase takes databaseId first and userId
        /// second, the reverse of this method's own parameters, so take care not to swap them when
        /// editing.
        /// </summary>
        private void EnsureDatabaseAssignment(string userId, int databaseId)
        {
            // Check for user has databaseId assignment.
            if (!_utilityWrapper.VerifyUserDatabase(databaseId, userId))
            {
                // A plain Exception with one fixed message is thrown both for an unknown id and
                // for an inactive one, so callers cannot tell the two cases apart from the type.
                throw new Exception("Database Id is not found or inactive.");
            }
        }

        /// <summary>
        /// Lists views for the user. It needs only View level on the ManageView role, so a user
        /// with View but not Use can call this yet is refused by the editing methods below.
        /// </summary>
        public override GetViewsManageViewModel GetManageViews(QueryModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                // View is the lower of the two levels used in this class; changing it here changes
                // who can read the list without affecting any other method.
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;
                // The role check comes before any data access, so a refused user causes no query
                // at all.
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    // Builds the refusal text from the role's enum description and the level's
                    // ToString. For ManageView at View it reads "Requires role level '<description
                    // of ManageView> - View' for this action."
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                // Reached only after the role check passes; the model and userId are forwarded
                // unchanged.
                return GetManageViewsMySQL(model, userId);
            }
            catch (Exception e)
            {
                // A bare throw keeps the original stack trace, so callers see the role-check
                // exception or any downstream exception exactly as it was raised; the local e is
                // never read.
                throw;
            }
        }

        /// <summary>
        /// Fetches one created view by id under the same View-level ManageView check as the list.
        /// id and the request model are forwarded unchanged.
        /// </summary>
        public override GetCreatedViewDetailViewModel GetDetailCreatedView(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return GetDetailCreatedViewMySQL(id, model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Same View-level gate as GetDetailCreatedView, but for imported views; the result type
        /// differs, so the two detail paths are not interchangeable.
        /// </summary>
        public override GetImportedViewDetailViewModel GetDetailImportedView(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return GetDetailImportedViewMySQL(id, model, userId);
            }
            catch (Exception)
            {
                // This catch declares no variable, unlike its neighbours; the behaviour is the
                // same bare rethrow.
                throw;
            }
        }

        /// <summary>
        /// Returns the ON-clause relationships for a table. From here down, operations require Use
        /// level, so View-only users are refused even though this call returns data rather than
        /// changing it.
        /// </summary>
        public override GetOnClauseRelationshipsViewModel GetOnClausesForTable(GetOnClauseBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                // Use is the higher level; every method below this point up to GetViewsToUse
                // repeats this same ManageView and Use pair.
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return GetOnClausesForTableMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns column information used when defining a clause, under the same Use-level check
        /// as GetOnClausesForTable.
        /// </summary>
        public override GetColumnsForTableDefineOnClauseViewModel GetColumnsForTableDefineClause(GetColumnForTableDefineOnClauseBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return GetColumnsForTableDefineClauseMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates the basic information record of a new view after a Use-level check; the returned
        /// AddCreatedViewViewModel comes straight from CreateBasicInformationMySQL.
        /// </summary>
        public override AddCreatedViewViewModel CreateBasicInformation(AddCreatedViewBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return CreateBasicInformationMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Updates basic information of an existing view; gated exactly like
        /// CreateBasicInformation.
        /// </summary>
        public override UpdateBasicInformationViewModel UpdateBasicInformation(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return UpdateBasicInformationMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Replaces the table list of a view being built; the check is identical to the other
        /// Use-level editors and the work runs on this instance.
        /// </summary>
        public override UpdateViewTablesListViewModel UpdateTableList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return UpdateTableListMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Updates the column list of a view after the Use-level check.
        /// </summary>
        public override UpdateViewColumnsListViewModel UpdateColumnList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                // Unlike the methods above, this call runs on a new ManageViewRepository made with
                // its parameterless constructor, so none of this instance's injected collaborators
                // are handed to it.
                return new ManageViewRepository().UpdateColumnListMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Updates the condition list of a view after the Use-level check.
        /// </summary>
        public override UpdateViewConditionsListViewModel UpdateConditionList(UpdateCreatedViewBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                // Also runs on a freshly built ManageViewRepository, as UpdateColumnList does,
                // rather than on this instance.
                return new ManageViewRepository().UpdateConditionListMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the whole view after the Use-level check; BooleanViewModel carries the outcome
        /// back from SaveAllViewMySQL.
        /// </summary>
        public override BooleanViewModel SaveAllView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                // Runs on a new ManageViewRepository; the role check above is the only check made
                // in this class before the save.
                return new ManageViewRepository().SaveAllViewMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Activates a view, taking the same UpdateViewStatusBindingModel as SaveAllView,
        /// InactivateView, VoidView and UpdateViewStatus.
        /// </summary>
        public override BooleanViewModel ActivateView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                // Delegated to a new ManageViewRepository instance, as with the other status
                // changes except VoidView and UpdateViewStatus.
                return new ManageViewRepository().ActivateViewMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Inactivates a view after the Use-level check; mirrors ActivateView.
        /// </summary>
        public override BooleanViewModel InactivateView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                // Runs on a new ManageViewRepository, like ActivateView.
                return new ManageViewRepository().InactivateViewMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Voids a view after the Use-level check, using the same binding model as the other status
        /// changes.
        /// </summary>
        public override BooleanViewModel VoidView(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                // Unlike ActivateView and InactivateView, this status change runs on this
                // instance.
                return VoidViewMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Clones a created view after the Use-level check, returning the CloneCreatedViewViewModel
        /// produced by CloneViewMySQL.
        /// </summary>
        public override CloneCreatedViewViewModel CloneView(CloneCreatedViewBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return CloneViewMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Shared by TestView and ExportTestViewResult, so both carry out the role check here.
        /// formatDateTime is optional: TestView passes a pattern, while the export path passes none
        /// and gets the default null.
        /// </summary>
        private async Task<ViewResultViewModel> GetTestViewResult(TestViewBindingModel model, string userId
           , CancellationToken cancellationToken, string formatDateTime = null)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                // Testing a view needs Use level, so View-only users cannot preview or export
                // results.
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                // The cancellation token and date format are passed through unchanged; cancelling
                // the token during the awaited query ends this call with whatever exception the
                // query raises, rethrown below.
                return await GetTestViewResultMySQL(model, userId, cancellationToken, formatDateTime);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs the view as a test and returns its rows; the only thing added here is the date
        /// pattern.
        /// </summary>
        public override async Task<ViewResultViewModel> TestView(TestViewBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                // .NET custom format with a 24-hour clock (HH), so 2:05:09 PM on 3 July 2024 comes
                // out as 07/03/2024 14:05:09.
                var dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                return await GetTestViewResult(model, userId, cancellationToken, dateTimeFormat);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs the test query and packages the rows as a downloadable file. FileType is compared
        /// with the enum names CSV, XLSX and JSON by exact, case-sensitive string equality, so
        /// "csv" in lower case matches no branch and ends in NotImplementedException.
        /// </summary>
        public override async Task<ExportTestViewResultViewModel> ExportTestViewResult(ExportTestViewResultBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                // Copies the four fields the test query needs into a TestViewBindingModel; any
                // other fields of the export model are not carried over.
                var getTestViewResultModel = new TestViewBindingModel()
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    PELRIMEXParameters = model.PELRIMEXParameters,
                    Id = model.Id
                };

                // No date format is passed, so the query runs with a null formatDateTime; the role
                // check inside GetTestViewResult still applies before any data is read.
                ViewResultViewModel testViewData = await GetTestViewResult(getTestViewResultModel, userId, cancellationToken);
                // Download as CSV file.
                if (model.FileType == Constants.ExportType.CSV.ToString())
                {
                    // Same .NET pattern as TestView; here it is given to the CSV writer.
                    var dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                    // testViewData.Data is turned into one CSV string; the empty check below
                    // relies on this string, not on the row count.
                    var csvString = ReportHelper.ConvertListDataToCSV(testViewData.Data, dateTimeFormat);
                    // A null or empty CSV string is treated as an empty result and raised as a
                    // plain Exception, so no empty file is returned.
                    if (String.IsNullOrEmpty(csvString))
                    {
                        throw new Exception("View result is empty!");
                    }
                    ExportTestViewResultViewModel rs = new ExportTestViewResultViewModel();
                    // The text becomes UTF-8 bytes and then Base64 text. For example "a,b" gives
                    // the bytes 61 2C 62, which encode to "YSxi".
                    rs.FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(csvString));
                    rs.FileType = "text/csv";
                    // The file name is the view name plus an extension, with no other changes; the
                    // XLSX and JSON branches follow the same rule.
                    rs.FileName = testViewData.ViewName + ".csv";
                    return rs;
                }
                // Download as XLSX file
                else if (model.FileType == Constants.ExportType.XLSX.ToString())
                {
                    // Starts with the constant so that the variable always has a value, even
                    // before the app setting is read on the next lines.
                    int limitRowExcelPerSheet = Constants.MaxRowExcelPerSheet;
                    var excelExportInfo = new ExcelExportInfo();
                    // The worksheet is named after the view, the same text used for the file name.
                    excelExportInfo.WorksheetToPopulate = testViewData.ViewName;
                    // The app setting overrides the constant. If the lookup yields null, the ??
                    // falls back to the same constant, so the limit passed to the writer is never
                    // null.
                    limitRowExcelPerSheet = AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_LimitRowExcelPerSheet, Constants.MaxRowExcelPerSheet) ?? Constants.MaxRowExcelPerSheet;
                    // This pattern is in spreadsheet number-format style rather than the .NET
                    // style of the other branches; there, mm before the slash means month and mm
                    // after hh means minutes.
                    var dateTimeFormat = "mm/dd/yyyy hh:mm:ss";
                    // The writer gets the row limit per sheet and the cancellation token, so large
                    // results may be split over several sheets and the build can be cancelled.
                    ExcelPackage pkg = ReportHelper.ConvertListDataToXLSXEPPlus(testViewData.Data, excelExportInfo, limitRowExcelPerSheet, cancellationToken, dateTimeFormat);
                    ExportTestViewResultViewModel rs = new ExportTestViewResultViewModel();
                    // The package is turned into bytes before it is disposed; reversing these two
                    // lines would read from a disposed package.
                    rs.FileData = Convert.ToBase64String(pkg.GetAsByteArray());
                    pkg.Dispose();
                    // The XLSX MIME type with a charset suffix, returned as FileType for the
                    // caller to use as is.
                    rs.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;charset=utf-8";
                    rs.FileName = testViewData.ViewName + ".xlsx";
                    return rs;
                }
                // Download as JSON file.
                else if (model.FileType == Constants.ExportType.JSON.ToString())
                {
                    var dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                    // Unlike CSV, the JSON writer also receives TotalItems and the cancellation
                    // token along with the date pattern.
                    var jsonString = ReportHelper.ConvertListDataToJSON(testViewData.Data
                        , testViewData.TotalItems
                        , cancellationToken
                        , dateTimeFormat);

                    // An empty or null JSON string is rejected with the same message as the CSV
                    // branch.
                    if (String.IsNullOrEmpty(jsonString))
                    {
                        throw new Exception("View result is empty!");
                    }
                    ExportTestViewResultViewModel rs = new ExportTestViewResultViewModel();
                    // Encoded the same way as the CSV output: UTF-8 bytes, then Base64.
                    rs.FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString));
                    rs.FileType = "application/json";
                    rs.FileName = testViewData.ViewName + ".json";
                    return rs;
                }

                // Reached for any FileType that matches none of the three names, including null.
                throw new NotImplementedException();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Generates the view after the Use-level check and returns the result of
        /// GenerateViewMySQL.
        /// </summary>
        public override GenerateCreatedViewViewModel GenerateView(GenerateCreatedViewBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return GenerateViewMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Changes a view's status after the Use-level check, running on this instance as VoidView
        /// does.
        /// </summary>
        public override BooleanViewModel UpdateViewStatus(UpdateViewStatusBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return UpdateViewStatusMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Checks the data types of columns chosen for a clause; gated at Use level, the same as
        /// the other clause helpers.
        /// </summary>
        public override DefineClauseDataTypeColumnViewModel CheckDefineClauseDataType(DefineClauseDataTypeColumnsBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return CheckDefineClauseDataTypeMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates an imported view after the Use-level check. It shares ImportViewBindingModel
        /// with UpdateImportedView and GetImportViewInfoFromUploadFile.
        /// </summary>
        public override CreateImportedViewViewModel CreateImportedView(ImportViewBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return CreateImportedViewMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Updates an imported view; the same binding model and gate as CreateImportedView.
        /// </summary>
        public override UpdateImportedViewViewModel UpdateImportedView(ImportViewBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return UpdateImportedViewMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads view information from an uploaded file after the Use-level check, so the upload is
        /// examined only for users allowed to import.
        /// </summary>
        public override ImportedViewInfoViewModel GetImportViewInfoFromUploadFile(ImportViewBindingModel model, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageView;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                return GetImportViewInfoFromUploadFileMySQL(model, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists views a user may pick for another feature. sqlExecId is forwarded alongside the
        /// request model.
        /// </summary>
        public override GetViewsToUseViewModel GetViewsToUse(CommonPELRIMEXRequestModel model, int sqlExecId, string userId)
        {
            try
            {
                // Check for user has permissin.
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                // This is the only method here that checks ManageQQ instead of ManageView, so a
                // user with ManageView alone is refused and one with ManageQQ at View level is
                // allowed.
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;
                bool checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(targetRole)} - {targetPermissionLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                // The sqlExecId argument is passed through in its original position between model
                // and userId.
                return GetViewsToUseMySQL(model, sqlExecId, userId);
            }
            catch (Exception e)
            {
                throw;
            }
        }
    }
}
