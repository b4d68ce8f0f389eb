/*
 * Handles the saved-query management operations backed by MySQL: listing, reading detail, editing
 * basic information, parameters, columns, conditions, sort order and epilogue, changing status or
 * type, cloning, generating, executing and exporting. Each public override asks the utility
 * wrapper whether the user holds the ManageQQ role at a given level. Listing, detail and view
 * columns need View level; every other override needs Use level. On failure it throws a formatted
 * Exception, and otherwise it hands the same arguments to a matching MySQL-suffixed method. Export
 * gets its role check by calling ExecuteQuery rather than checking itself. Two private helpers
 * validate parameter lists against a configured limit and build unique clone names from view names
 * stored in the database.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.MySQLContext;
using MySql.Data.MySqlClient;
using RestSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace WelveRio.Models.Repository
{
    public partial class ManageQueryRepositoryMySQL: ManageQueryRepositoryBase
    {
        /// <summary>
        /// Export service used by ExportQueryResult to turn an executed result into CSV, XLSX or
        /// JSON output; it is assigned in the constructor.
        /// </summary>
        private ExportQueryResultContext _exportQueryResult;
        /// <summary>
        /// Injected MySQL segment generator; readonly, so it cannot be replaced after construction.
        /// </summary>
        private readonly ISegmentGeneratorMySQL _segmentGeneratorMySQL;

        /// <summary>
        /// Receives every collaborator by injection and stores each one. The database context
        /// factory, utility wrapper, executor and license helper go into fields the MySQL-suffixed
        /// methods use. No argument is checked for null, so a null dependency only shows up when a
        /// method first uses it.
        /// </summary>
        public ManageQueryRepositoryMySQL(ExportQueryResultContext exportQueryResult, IMySQLEQQDbContext mySQLEQQDbContext, IUtilityWrapper utilityWrapper, IQueryExecutor executor, ILicenseHelperWrapper licenseHelperWrapper, ISegmentGeneratorMySQL segmentGeneratorMySQL)
        {
            _exportQueryResult = exportQueryResult;
            _mySQLEQQDbContext = mySQLEQQDbContext;
            _utilityWrapper = utilityWrapper;
            _executor = executor;
            _licenseHelperWrapper = licenseHelperWrapper;
            _segmentGeneratorMySQL = segmentGeneratorMySQL;
        }
        /// <summary>
        /// Lists queries for the user after a View-level ManageQQ check. A failed check throws a
        /// plain Exception whose message joins the role's enum description and the level's enum
        /// name, for example "Requires role level '&lt;description&gt; - View' for this action."
        /// The catch uses a bare throw, so the original exception and stack trace reach the caller
        /// unchanged. Every public override below follows this guard-then-delegate shape.
        /// </summary>
        public override GetQueriesManageViewModel GetManageQueries(QueryModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                // Get Manage Queries
                var returnValue = GetManageQueriesMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Returns one created query's detail by id. Reading only needs View level, so a user with
        /// View but not Use permission can still open it. The id and request model pass unchanged
        /// to GetDetailCreatedQueryMySQL.
        /// </summary>
        public override GetCreatedQueryDetailViewModel GetDetailCreatedQuery(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                var returnValue = GetDetailCreatedQueryMySQL(id, model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Changing a query's status needs Use level, one step above the View level that reads
        /// accept. The binding model is passed through untouched, so any check on the requested
        /// status happens in UpdateQueryStatusMySQL.
        /// </summary>
        public override BooleanViewModel UpdateQueryStatus(UpdateQueryStatusBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                var returnValue = UpdateQueryStatusMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Changes the query type under the same Use-level guard; the model goes unmodified to
        /// UpdateQueryTypeMySQL, whose result is returned as is.
        /// </summary>
        public override BooleanViewModel UpdateQueryType(UpdateQueryTypeBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                var returnValue = UpdateQueryTypeMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Creating a query's basic information is a change, so it needs Use level. A caller
        /// without it gets the role exception before anything reaches the MySQL layer.
        /// </summary>
        public override AddCreatedQueryViewModel CreateBasicInformation(AddCreatedQueryBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                var returnValue = CreateBasicInformationMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Updates basic information of an existing query. It takes the same
        /// UpdateCreatedQueryBindingModel as the parameter, column, condition and sort-order
        /// updates, each of which hands it to its own MySQL method.
        /// </summary>
        public override UpdateQueryBasicInformationViewModel UpdateBasicInformation(UpdateCreatedQueryBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                var returnValue = UpdateBasicInformationMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the parameter list under a Use-level check. No call to ValidateParameterList is
        /// made here, so any checking of the entries is left to UpdateParameterListMySQL.
        /// </summary>
        public override UpdateQueryParametersListViewModel UpdateParameterList(UpdateCreatedQueryBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                var returnValue = UpdateParameterListMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the column list; the role check is the only work done before the delegation to
        /// UpdateColumnListMySQL.
        /// </summary>
        public override UpdateQueryColumnsListViewModel UpdateColumnList(UpdateCreatedQueryBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                var returnValue = UpdateColumnListMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the condition list under a Use-level ManageQQ check and returns whatever
        /// UpdateConditionListMySQL produces.
        /// </summary>
        public override UpdateQueryConditionsListViewModel UpdateConditionList(UpdateCreatedQueryBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                
                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                var returnValue = UpdateConditionListMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the sort-by list; like the other list updates, it fails with the role exception
        /// before any database work when the user lacks Use level.
        /// </summary>
        public override UpdateQuerySortsByListViewModel UpdateSortByList(UpdateCreatedQueryBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                var returnValue = UpdateSortByListMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Applies two gates in order, role first and then license. A user lacking Use level
        /// therefore gets the role message even when the license also forbids epilogues, and only
        /// users who pass the role check see the license message. Both failures are plain
        /// Exceptions that the catch rethrows.
        /// </summary>
        public override UpdateQueryEpilogueViewModel UpdateEpilogue(UpdateCreatedQueryBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                var epilogueAllowed = _licenseHelperWrapper.IsAllowingEpilogue();
                if (!epilogueAllowed)
                {
                    throw new Exception("Epilogue feature is not allowed in current license.");
                }
                var returnValue = UpdateEpilogueMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the columns of a view for building a query. As a read it accepts View level,
        /// like the listing and detail calls.
        /// </summary>
        public override QueryViewToUseViewModel GetColumnsOfView(QueryViewToUseBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.View;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                var returnValue = GetColumnsOfViewMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the whole query using the same status binding model as the activate, inactivate
        /// and void calls, with Use level required.
        /// </summary>
        public override BooleanViewModel SaveAllQuery(UpdateQueryStatusBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                var returnValue = SaveAllQueryMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Activation needs Use level and hands the status model to ActivateQueryMySQL.
        /// </summary>
        public override BooleanViewModel ActivateQuery(UpdateQueryStatusBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                var returnValue = ActivateQueryMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Inactivation mirrors activation: same role, level and model, delegated to
        /// InactivateQueryMySQL.
        /// </summary>
        public override BooleanViewModel InactivateQuery(UpdateQueryStatusBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                var returnValue = InactivateQueryMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Voiding a query is guarded at Use level like the other status changes and delegated to
        /// VoidQueryMySQL.
        /// </summary>
        public override BooleanViewModel VoidQuery(UpdateQueryStatusBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                var returnValue = VoidQueryMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Cloning needs Use level; the clone binding model and user id go to CloneQueryMySQL, and
        /// the result is returned unchanged.
        /// </summary>
        public override CloneCreatedQueryViewModel CloneQuery(CloneCreatedQueryBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                var returnValue = CloneQueryMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Generates the query under a Use-level check and returns the view model built by
        /// GenerateQueryMySQL.
        /// </summary>
        public override GenerateCreatedQueryViewModel GenerateQuery(GenerateCreatedQueryBindingModel model, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }

                var returnValue = GenerateQueryMySQL(model, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Although it only reads, this call demands Use level, the same as ExecuteQuery, unlike
        /// the reads that accept View.
        /// </summary>
        public override GetUseQueryDetailViewModel GetQueryParameterDetail(int key, string userId)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                var returnValue = GetQueryParameterDetailMySQL(key, userId);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The role check runs synchronously before anything is awaited. The cancellation token is
        /// passed only to ExecuteQueryMySQL, so a cancelled token does not stop the check, and the
        /// check can still throw first.
        /// </summary>
        public override async Task<UseQueryResultViewModel> ExecuteQuery(ParameterModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                var targetRole = Constants.PELRIMEXRole.ManageQQ;
                var targetPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;

                var checkInRole = _utilityWrapper.VerifyUserRole(userId, targetRole, targetPermissionLevel);
                if (!checkInRole)
                {
                    var exceptionMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(targetRole),
                        targetPermissionLevel.ToString());
                    throw new Exception(exceptionMessage);
                }
                var returnValue = await ExecuteQueryMySQL(model, userId, cancellationToken);
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Has no role check of its own. It copies command name, database id, parameters and id
        /// into a ParameterModel and calls ExecuteQuery, whose Use-level ManageQQ check throws
        /// before any file is produced. The query is executed before the file type is inspected, so
        /// an unsupported type still runs the full query and then throws NotSupportedException.
        /// </summary>
        public override async Task<ExportQueryResultViewModel> ExportQueryResult(ExportQueryResultBindingModel model, string userId, CancellationToken cancellationToken)
        {
            try
            {
                // Get result
                var getQueryResultModel = new ParameterModel
                {
                    CommandName = model.CommandName,
                    DatabaseId = model.DatabaseId,
                    Parameters = model.PELRIMEXParameters,
                    Id = model.Id
                };
                // execute 
                var queryData = await ExecuteQuery(getQueryResultModel, userId, cancellationToken);

                // FileType is compared with case-sensitive string equality against the enum member
                // names. So "CSV" selects the CSV branch, while "csv" or any other spelling falls
                // through to NotSupportedException.
                if (model.FileType == Constants.ExportType.CSV.ToString())
                {
                    //CreateCSV
                    var returnModel = _exportQueryResult.ExportQueryResultCSV(model, queryData);
                    return returnModel;
                }
                else if (model.FileType == Constants.ExportType.XLSX.ToString())
                {
                    // Only the XLSX export is awaited and also receives the user id. CSV and JSON
                    // are built synchronously, and JSON is given the cancellation token without
                    // being awaited.
                    var returnModel = await _exportQueryResult.ExportQueryResultXLSX(model, queryData, userId, cancellationToken);
                    return returnModel;
                }
                else if (model.FileType == Constants.ExportType.JSON.ToString())
                {
                    var returnModel = _exportQueryResult.ExportQueryResultJSON(model, queryData, cancellationToken);
                    return returnModel;
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true or throws on the first offending entry; it never returns false, so a return
        /// means the whole list passed. An empty list passes, but it still opens a database context
        /// to load data types first.
        /// </summary>
        private bool ValidateParameterList(List<QueryParameterListBindingModel> model)
        {
            try
            {

                // The limit comes from the Control_ParameterListTypeLimit setting. The value 6 is
                // used both as the helper's default and, through the null-coalescing operator,
                // when the helper returns null.
                int maxDisplayListTypeLimit = 0;
                var allowedExcelExportDataTypes = new List<string>();

                // Get number setting of maxNumberOfListValues
                maxDisplayListTypeLimit = AppSettingsHelper.GetSettingAsInt((AppSettingKey.Control_ParameterListTypeLimit), 6) ?? 6;
                // Get the list of data types that cannot be exported to Excel
                using (var context = _mySQLEQQDbContext.Create())
                {
                    // The list holds data types flagged ExcelOK == false, that is, types that
                    // cannot go to Excel. A list-type parameter that matches any of them is
                    // rejected below. The context is disposed before the loop runs.
                    allowedExcelExportDataTypes = context.tqqsqldatatypes.Where(a => a.ExcelOK == false).Select(a => a.DataType).ToList();
                }
                
                foreach (var item in model)
                {
                    // Every entry must have a non-empty ParamType. Only ListInclude and
                    // ListExclude entries, matched by enum description with case-sensitive Equals,
                    // get the further entry-count and data-type checks.
                    var columnName = item.ColumnName;

                    // check if parameter is empty
                    if ((string.IsNullOrEmpty(item.ParamType)))
                    {
                        throw new Exception($"You must supply value for the selection {columnName}. Your work cannot be saved or processed without it.");
                    }
                    // Check ListInclude or ListExclude
                    if (item.ParamType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListInclude))
                        || item.ParamType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListExclude)))
                    {
                        // check max entries, min required 
                        if (!item.MaxEntries.HasValue)
                        {
                            throw new Exception($"Maximum entries of parameter {columnName} cannot be empty.");
                        }
                        if (!item.MinRequired.HasValue)
                        {
                            throw new Exception($"Minimum required of parameter {columnName} cannot be empty.");
                        }
                        // Worked example with a limit of 6: MaxEntries 3 and MinRequired 5 throws
                        // here. MaxEntries 8 and MinRequired 1 passes here but fails the limit
                        // check below. Equal values such as 4 and 4 pass both checks.
                        if (item.MaxEntries.Value < item.MinRequired.Value)
                        {
                            throw new Exception($"Maximum entries value of parameter {columnName} cannot less than Minimum required value.");
                        }
                        
                        // check Max entries <= specified limit
                        if (item.MaxEntries.Value > maxDisplayListTypeLimit)
                        {
                            throw new Exception($"You specified Max entries of {item.MaxEntries} for {columnName} list. The maximum you can specify is {maxDisplayListTypeLimit}.");
                        }
                        // check data type
                        if (allowedExcelExportDataTypes.Any(item.IsDataType.Contains))
                        {
                            // The item is rejected when IsDataType's Contains returns true for any
                            // type in the ExcelOK == false list; the message asks the user to
                            // remove the column from the parameter list.
                            throw new Exception($"{columnName} contain(s) a type of data that cannot be exported to Excel. Please remove this column from your parameter list.");
                        }
                    }

                }
                
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a view name for a clone from queryName followed by the output of
        /// Utility.CreateRandomString, which is called with length 5 and the "_Cloned_" text. The
        /// name is sized against MySQL's 64-character identifier limit.
        /// </summary>
        private string GetCloneQueryName(string queryName, string procName)
        {
            var queryNameMaxLength = 0;
            queryNameMaxLength = 64;
            // Max Length for MySQL will be 64 
            var maxAttempts = 100;
            var collectionName = "_Cloned_";
            var coletionLength = 5;
            // The budget is 64 minus procName's length, the 8 characters of "_Cloned_" and the 5
            // random characters. A 60-character procName gives 64 - (60 + 8 + 5) = -9, so
            // TruncateQueryName receives 9. A 40-character procName gives 11, and queryName is
            // left as is. A budget of exactly 0 also calls TruncateQueryName, with 0.
            var queryNameAvailableLength = queryNameMaxLength - (procName.Length + collectionName.Length + coletionLength);
            if (queryNameAvailableLength <= 0)
            {
                queryName = TruncateQueryName(queryName, -queryNameAvailableLength);
            }

            var existingQueriesByQueryName = new List<string>();

            using (var context = _mySQLEQQDbContext.Create())
            {
                // All existing view names are loaded into memory once, and the context is disposed
                // before the retry loop. Candidates are compared with List.Contains, which uses
                // case-sensitive ordinal string equality.
                existingQueriesByQueryName = context.tqqsqlviews.Select(a => a.ViewName).ToList();
            }
            var attempt = 0;
            // Up to 100 candidates are tried. Each collision increments attempt and draws a new
            // random suffix, and the first name not in the snapshot is returned at once. After 100
            // collisions the method throws.
            while (attempt < maxAttempts)
            {
                var newQueryName = queryName + Utility.CreateRandomString(coletionLength, collectionName);
                if (existingQueriesByQueryName.Contains(newQueryName))
                {
                    attempt++;
                    continue;
                }
                else
                {
                    return newQueryName;
                }
            }
            throw new Exception("Unable to clone the view.");
        }

        /// <summary>
        /// Private pass-through to CorrectParameterListMySQL with no role check of its own, so any
        /// permission check must come from whatever calls it.
        /// </summary>
        private bool CorrectParameterList(UpdateCreatedQueryBindingModel model, string userId)
        {
            var returnValue = CorrectParameterListMySQL(model, userId);
            return returnValue;
        }
    }
}
