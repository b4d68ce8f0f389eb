/*
 * Exports selected views and queries as a base64-encoded JSON file, and clones views and queries
 * from one database to another, on PostgreSQL. Both public entry points first require the
 * SettingsAdmin role at Use level and then hand off to their PostgreSQL-specific methods. The
 * clone path runs view cloning and then query cloning with one shared log builder. It then turns
 * their source-to-target id maps into name-based result rows. Each operation opens its own
 * short-lived context from the injected factory rather than holding one across calls.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using WelveRio.Models.IRepositoryHelpers;

namespace WelveRio.Models.Repository
{
    public partial class CommonRepositoryPostgreSQL : CommonRepositoryBase
    {
        #region for query operations
        /// <summary>
        /// Resolved once in the constructor; the export uses them to load full detail models for
        /// each selected view and query.
        /// </summary>
        private IManageViewRepository _manageViewRepository;
        private IManageQueryRepository _manageQueryRepository;
        #endregion for query operations

        private readonly IUtilityWrapper _utilityWrapper;
        private readonly IPostgreSQLEQQDbContext _postgreSQLEQQDbContext;
        private readonly IQueryExecutor _executor;

        /// <summary>
        /// All dependencies are captured here, and the two repositories are resolved from the
        /// factory immediately rather than on first use.
        /// </summary>
        public CommonRepositoryPostgreSQL(IRepositoryResolveFactory repository, IUtilityWrapper utilityWrapper, IPostgreSQLEQQDbContext postgreSQLEQQDbContext, IQueryExecutor executor)
        {
            _manageViewRepository = repository.ResolveManageViewRepository();
            _manageQueryRepository = repository.ResolveManageQueryRepository();
            _utilityWrapper = utilityWrapper;
            _postgreSQLEQQDbContext = postgreSQLEQQDbContext;
            _executor = executor;
        }

        #region Export

        public override CloneDataFromRDBMSToRDBMSViewMode CloneDataFromDBToDB(CloneDataFromDBToDBBindingModel model, string userId)
        {
            // Checked before the role check, so an identical source and target fails even for a
            // fully authorized user.
            if (model.SourceDatabaseId == model.TargetDatabaseId)
            {
                throw new Exception("Source database must be different from target!");
            }
            Helpers.Constants.PELRIMEXRole requireRole = Helpers.Constants.PELRIMEXRole.SettingsAdmin;
            Helpers.Constants.PELRIMEXPermissionLevel permissionLevel = Helpers.Constants.PELRIMEXPermissionLevel.Use;
            // A failed check throws a plain Exception whose message combines the role's enum
            // description with the permission level name.
            bool isVerify = _utilityWrapper.VerifyUserRole(userId, requireRole, permissionLevel);
            if (!isVerify)
            {
                var error = string.Format("Requires role level '{0} - {1}' for this action.",
                    Utility.GetEnumDescription(requireRole), permissionLevel.ToString());
                throw new Exception(error);
            }

            //only postgre
            return CloneDataFromDBToDBPostgreSQL(model, userId);

        }

        #endregion --> Export

        /// <summary>
        /// Uses the same SettingsAdmin / Use gate as cloning before building the export.
        /// </summary>
        public override ExportViewsAndQueriesViewModel ExportViewsAndQueries(ExportViewsAndQueriesBindingModel model, string userId)
        {
            Helpers.Constants.PELRIMEXRole requireRole = Helpers.Constants.PELRIMEXRole.SettingsAdmin;
            Helpers.Constants.PELRIMEXPermissionLevel permissionLevel = Helpers.Constants.PELRIMEXPermissionLevel.Use;
            bool isVerify = _utilityWrapper.VerifyUserRole(userId, requireRole, permissionLevel);
            if (!isVerify)
            {
                var error = string.Format("Requires role level '{0} - {1}' for this action.",
                    Utility.GetEnumDescription(requireRole), permissionLevel.ToString());
                throw new Exception(error);
            }
            return ExportViewsAndQueriesPostgreSQL(model, userId);
        }

        /// <summary>
        /// Succeeds silently when a user row with this id exists; otherwise it throws
        /// UnauthorizedAccessException.
        /// </summary>
        public override void ValidateUser(string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                if (!context.tQQAspNetUsers.Any(s => s.Id == userId)) throw new UnauthorizedAccessException();
            }
        }

        /// <summary>
        /// Returns a positive configured value or falls back to 300 seconds; for example "600"
        /// gives 600, while "0", "-5", "abc" or a missing key all give 300.
        /// </summary>
        private static int GetCloneCommandTimeout()
        {
            const int defaultTimeoutSeconds = 300; // 5 minutes
            var configuredValue = ConfigurationManager.AppSettings["Clone:CommandTimeoutSeconds"];
            if (int.TryParse(configuredValue, out var timeoutSeconds) && timeoutSeconds > 0)
            {
                return timeoutSeconds;
            }

            return defaultTimeoutSeconds;
        }

        #region postgre
        public ExportViewsAndQueriesViewModel ExportViewsAndQueriesPostgreSQL(ExportViewsAndQueriesBindingModel model, string userId)
        {
            var listCreatedViews = new List<GetCreatedViewDetailViewModel>();
            var listImportedViews = new List<GetImportedViewDetailViewModel>();
            var listQueries = new List<GetCreatedQueryDetailViewModel>();

            var result = new ExportViewsAndQueriesViewModel();
            string userName = string.Empty;

            try
            {
                using (var context = _postgreSQLEQQDbContext.Create())
                {
                    var user = context.tQQAspNetUsers.Where(s => s.Id == userId).FirstOrDefault();
                    userName = user.UserName;
                    // Only view ids that exist in the table are exported; unknown ids are skipped,
                    // and a repeated id still yields one row because the filter runs over the
                    // table.
                    var listSqlViews = context.tQQSQLViews.Where(s => model.ViewIds.Contains(s.SQLViewId)).ToList();
                    foreach (var item in listSqlViews)
                    {
                        // A null IsCreatedView counts as an imported view, so only an explicit
                        // true takes the created-view path.
                        if (item.IsCreatedView.HasValue && item.IsCreatedView.Value)
                        {
                            var detailView = _manageViewRepository.GetDetailCreatedView(item.SQLViewId, new CommonPELRIMEXRequestModel { DatabaseId = model.DatabaseId }, userId);
                            listCreatedViews.Add(detailView);
                        }
                        else
                        {
                            var detailView = _manageViewRepository.GetDetailImportedView(item.SQLViewId, new CommonPELRIMEXRequestModel { DatabaseId = model.DatabaseId }, userId);
                            listImportedViews.Add(detailView);
                        }
                    }

                    // Query ids are used as given, without checking them against the table, so a
                    // repeated id produces a repeated entry in the output.
                    foreach (var item in model.QueryIds)
                    {
                        var detailQuery = _manageQueryRepository.GetDetailCreatedQuery(item, new CommonPELRIMEXRequestModel { DatabaseId = model.DatabaseId }, userId);
                        listQueries.Add(detailQuery);
                    }
                }

                // Create JSON file from exported views and queries
                dynamic model2 = new System.Dynamic.ExpandoObject();
                // The three property names set here become the top-level keys of the exported
                // JSON.
                model2.ListCreatedViews = listCreatedViews;
                model2.ListImportedViews = listImportedViews;
                model2.ListQueries = listQueries;

                var jsonObj = JsonConvert.SerializeObject(model2);
                result.IsSucess = true;
                // The JSON is encoded to UTF-8 bytes and then to base64 so the file content
                // travels as a string.
                result.FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonObj));
                result.FileType = "application/json";
                // The name uses local time with "hh", a 12-hour clock, so 15:30:00 is written as
                // 03_30_00.
                result.FileName = $"PELRIMEX_Export_{DateTime.Now.ToString("yyyy_MM_dd_hh_mm_ss")}_by_{userName}.json";
            }
            catch (Exception)
            {
                // Rethrowing with a bare throw keeps the original stack trace; the catch does not
                // change any behavior.
                throw;
            }
            return result;
            
        }
        #endregion --> for postgre

        #region for postgre query
        /// <summary>
        /// Each clone step returns a map from source id to a nullable target id, where null means
        /// that item was not cloned.
        /// </summary>
        private CloneDataFromRDBMSToRDBMSViewMode CloneDataFromDBToDBPostgreSQL(CloneDataFromDBToDBBindingModel model, string userId)
        {
            var sb = new StringBuilder();
            // Views are cloned before queries, and both steps append to the same builder that
            // becomes the result log.
            var idsOfViews = CloneViewsFromDBToDBPostgreSQL(model, userId, ref sb);
            var idsOfQueries = CloneQueriesFromDBToDBPostgreSQL(model, userId, ref sb);
            var result = new CloneDataFromRDBMSToRDBMSViewMode();
            // Overall success is set once both clone steps return; the outcome of each item is
            // reported through its Status instead.
            result.IsSucess = true;
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                result.Views = new List<CloneResultItem>();
                result.Queries = new List<CloneResultItem>();

                foreach (var sourceId in idsOfViews.Keys)
                {
                    var item = new CloneResultItem();
                    // Names are read from the same tables by id, so a source id with no matching
                    // row leaves Source as null.
                    var sourceSqlName = context.tQQSQLViews.Where(s => s.SQLViewId == sourceId).Select(s => s.SQLName).FirstOrDefault();
                    item.Source = sourceSqlName;

                    // Status 1 marks a cloned item with a resolved target name; status 0 marks one
                    // with no target.
                    if (idsOfViews[sourceId].HasValue)
                    {
                        var targetId = idsOfViews[sourceId].Value;
                        var targetSqlName = context.tQQSQLViews.Where(s => s.SQLViewId == targetId).Select(s => s.SQLName).FirstOrDefault();
                        item.Target = targetSqlName;
                        item.Status = 1;
                    }
                    else
                    {
                        item.Target = null;
                        item.Status = 0;
                    }
                    result.Views.Add(item);
                }

                foreach (var sourceId in idsOfQueries.Keys)
                {
                    var item = new CloneResultItem();
                    // Queries are looked up in tQQSQLExecs and reported by ProcName, in the same
                    // way as views are reported by SQLName.
                    var sourceProcName = context.tQQSQLExecs.Where(s => s.SQLExecId == sourceId).Select(s => s.ProcName).FirstOrDefault();
                    item.Source = sourceProcName;

                    if (idsOfQueries[sourceId].HasValue)
                    {
                        var targetId = idsOfQueries[sourceId].Value;
                        var targetSqlName = context.tQQSQLExecs.Where(s => s.SQLExecId == targetId).Select(s => s.ProcName).FirstOrDefault();
                        item.Target = targetSqlName;
                        item.Status = 1;
                    }
                    else
                    {
                        item.Target = null;
                        item.Status = 0;
                    }

                    result.Queries.Add(item);

                }
            }
            // The log holds only what the two clone steps wrote into the shared builder.
            result.Log = sb.ToString();
            return result;
        }
        #endregion
    }
}
