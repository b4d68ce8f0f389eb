/*
 * Copies view and query definitions from one registered SQL Server database to another, and
 * exports chosen views and queries as a base64-encoded JSON file. The public entry points check
 * the caller's role through the utility wrapper and then hand off to private MSSQL routines. A
 * clone runs two passes, views first and then queries, and both write to one shared StringBuilder
 * whose text is returned as the log. Each view or query is copied inside its own transaction on a
 * context that lasts for the whole pass. Source-to-target id maps for tables, columns and view
 * tables are used to re-point the copied child rows at target ids. Once an item is committed,
 * generation and activation are handed to the view and query repositories, and failures there are
 * only logged.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.SQLServerContext;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;


namespace WelveRio.Models.Repository
{
    /// <summary>
    /// SQL Server implementation of the repository base. It overrides cloning, export and user
    /// validation. Collaborators come in through the constructor, and each public call opens its
    /// own short-lived database context.
    /// </summary>
    public class CommonRepositoryMSSQL : CommonRepositoryBase
    {
        /// <summary>
        /// Static logger shared by every instance. Errors go here with the full exception, while
        /// the text log returned to the caller gets only the message.
        /// </summary>
        private static readonly ILog _log =
                    LogManager.GetLogger(typeof(CommonRepositoryMSSQL));
        /// <summary>
        /// View repository. Cloning uses it to generate and activate views, and export uses it to
        /// load view details.
        /// </summary>
        private IManageViewRepository _manageViewRepository;
        /// <summary>
        /// Query repository. Cloning uses it to generate and activate queries, and export uses it
        /// to load query details.
        /// </summary>
        private IManageQueryRepository _manageQueryRepository;
        /// <summary>
        /// Wrapper used only for the role checks made by the two public operations.
        /// </summary>
        private IUtilityWrapper _utilityWrapper;
        /// <summary>
        /// Context factory. Every method that reads or writes wraps Create() in a using block, so
        /// each context is disposed when that method finishes.
        /// </summary>
        private readonly ISQLServerPELRIMEXDbContext _sQLServerPELRIMEXDbContext;
        /// <summary>
        /// Runs raw SQL text, the view DDL batches and the table-information procedure, rather than
        /// going through Entity Framework entities. Each clone pass sets its command timeout before
        /// doing any work.
        /// </summary>
        private readonly IQueryExecutor _executor;
        /// <summary>
        /// Both repositories are resolved from the factory once, here, and kept for the life of the
        /// instance. They are not resolved again on each call.
        /// </summary>
        public CommonRepositoryMSSQL(IRepositoryResolveFactory repository, 
                                        IUtilityWrapper utilityWrapper,
                                        ISQLServerPELRIMEXDbContext sQLServerPELRIMEXDbContext
            , IQueryExecutor executor)
        {
            _manageViewRepository = repository.ResolveManageViewRepository();
            _manageQueryRepository = repository.ResolveManageQueryRepository();
            _utilityWrapper = utilityWrapper;
            _sQLServerPELRIMEXDbContext = sQLServerPELRIMEXDbContext;
            _executor = executor;
        }

        /// <summary>
        /// Entry point for cloning. It rejects a request whose source and target ids are the same
        /// before it checks the role or touches the database. For example, source 3 and target 3
        /// throws straight away, while source 3 and target 4 goes on to the role check.
        /// </summary>
        public override CloneDataFromRDBMSToRDBMSViewMode CloneDataFromDBToDB(CloneDataFromDBToDBBindingModel model, string userId)
        {
            if (model.SourceDatabaseId == model.TargetDatabaseId)
            {
                throw new Exception("Source database must be different from target!");
            }
            // The caller needs the SettingsAdmin role at Use level. The same role and level values
            // are used for the check and for the error text.
            Constants.PELRIMEXRole role = Constants.PELRIMEXRole.SettingsAdmin;
            Constants.PELRIMEXPermissionLevel permissionLevel = Constants.PELRIMEXPermissionLevel.Use;
            bool isValidRole = _utilityWrapper.VerifyUserRole(userId, role, permissionLevel);
            if (!isValidRole)
            {
                // The message is built from the role's enum description and the level's enum name,
                // so it names exactly the level that was required.
                string error = string.Format("Requires role level '{0} - {1}' for this action."
                    , Utility.GetEnumDescription(role), permissionLevel.ToString());
                throw new Exception(error);
            }
            // Only runs after both checks pass. Exceptions thrown by the clone passes themselves,
            // such as an unknown user or an unknown database id, reach the caller unchanged.
            return CloneDataFromDBToDBMSSQL(model, userId);
        }
        /// <summary>
        /// Export entry point with the same role and level rule as cloning. It has no source or
        /// target comparison because export reads from a single database.
        /// </summary>
        public override ExportViewsAndQueriesViewModel ExportViewsAndQueries(ExportViewsAndQueriesBindingModel model, string userId)
        {
            Constants.PELRIMEXRole role = Constants.PELRIMEXRole.SettingsAdmin;
            Constants.PELRIMEXPermissionLevel permissionLevel = Constants.PELRIMEXPermissionLevel.Use;
            bool isValidRole = _utilityWrapper.VerifyUserRole(userId, role, permissionLevel);
            if (!isValidRole)
            {
                string error = string.Format("Requires role level '{0} - {1}' for this action."
                    , Utility.GetEnumDescription(role), permissionLevel.ToString());
                throw new Exception(error);
            }

            // Calls the public MSSQL export routine directly. That routine does no role check of
            // its own.
            return ExportViewsAndQueriesMSSQL(model, userId);
        }
        /// <summary>
        /// Throws UnauthorizedAccessException when no user row has this id. It only checks that the
        /// row exists, whereas the clone passes also require LockoutEnabled to be false.
        /// </summary>
        public override void ValidateUser(string userId)
        {
            // A context is opened and disposed just for this one existence query.
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                if (!context.tQQAspNetUsers.Any(s => s.Id == userId))
                    throw new UnauthorizedAccessException();
            }
        }

        /// <summary>
        /// Deletes every child row of a target view so the cloned children can be inserted fresh
        /// under the reused view id. It works on the caller's context, so the deletes belong to
        /// whatever transaction the caller has open on that context. Join columns, conditions and
        /// columns all hold view table ids, and they are removed before the view tables themselves.
        /// Each set is saved on its own, and an empty set skips its SaveChanges call.
        /// </summary>
        private void ClearViewChildRecords(SQLServerEQQueryEntities context, int sqlViewId)
        {
            // Join columns are removed first. They point at left and right view tables.
            List<tQQSQLViewJoinColumn> qQSQLViewJoinColumns = context.tQQSQLViewJoinColumns.Where(s => s.SQLViewId == sqlViewId).ToList();
            if (qQSQLViewJoinColumns.Count > 0)
            {
                context.tQQSQLViewJoinColumns.RemoveRange(qQSQLViewJoinColumns);
                context.SaveChanges();
            }
            
            // Conditions can point at a view table, so they are removed before the tables.
            List<tQQSQLViewCondition> qQSQLViewConditions = context.tQQSQLViewConditions.Where(s => s.SQLViewId == sqlViewId).ToList();
            if (qQSQLViewConditions.Count > 0)
            {
                context.tQQSQLViewConditions.RemoveRange(qQSQLViewConditions);
                context.SaveChanges();
            }

            // Columns can point at a view table, so they are also removed before the tables.
            List<tQQSQLViewColumn> qQSQLViewColumns = context.tQQSQLViewColumns.Where(s => s.SQLViewId == sqlViewId).ToList();
            if (qQSQLViewColumns.Count > 0)
            {
                context.tQQSQLViewColumns.RemoveRange(qQSQLViewColumns);
                context.SaveChanges();
            }

            // The view tables go last of the rows that reference the view structure.
            List<tQQSQLViewTable> qQSQLViewTables = context.tQQSQLViewTables.Where(s => s.SQLViewId == sqlViewId).ToList();
            if (qQSQLViewTables.Count > 0)
            {
                context.tQQSQLViewTables.RemoveRange(qQSQLViewTables);
                context.SaveChanges();
            }

            // Function relations tied to this view id are cleared too, so the clone can write a
            // fresh set.
            List<tQQSQLFunctionRelation> qQSQLFunctionRelations = context.tQQSQLFunctionRelations.Where(s => s.SQLViewId == sqlViewId).ToList();
            if (qQSQLFunctionRelations.Count > 0)
            {
                context.tQQSQLFunctionRelations.RemoveRange(qQSQLFunctionRelations);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Same idea as the view cleanup, but for a query's child rows, keyed by SQLExecId. It runs
        /// on the caller's context and transaction, and each non-empty set is saved separately.
        /// </summary>
        private void ClearQueryChildRecords(SQLServerEQQueryEntities context, int sqlExecId)
        {
            // Exec parameters are cleared first.
            var sqlExecParams = context.tQQSQLExecParams.Where(s => s.SQLExecId == sqlExecId).ToList();
            if (sqlExecParams.Count > 0)
            {
                context.tQQSQLExecParams.RemoveRange(sqlExecParams);
                context.SaveChanges();
            }
            // Static where rows are cleared next.
            var sqlCreatorStaticWheres = context.tQQSQLCreatorStaticWheres.Where(s => s.SQLExecId == sqlExecId).ToList();
            if (sqlCreatorStaticWheres.Count > 0)
            {
                context.tQQSQLCreatorStaticWheres.RemoveRange(sqlCreatorStaticWheres);
                context.SaveChanges();
            }

            // Sort rows are cleared next.
            var sqlCreatorSortBies = context.tQQSQLCreatorSortBies.Where(s => s.SQLExecId == sqlExecId).ToList();
            if (sqlCreatorSortBies.Count > 0)
            {
                context.tQQSQLCreatorSortBies.RemoveRange(sqlCreatorSortBies);
                context.SaveChanges();
            }

            // Creator parameters are cleared next.
            var sqlCreatorParams = context.tQQSQLCreatorParams.Where(s => s.SQLExecId == sqlExecId).ToList();
            if (sqlCreatorParams.Count > 0)
            {
                context.tQQSQLCreatorParams.RemoveRange(sqlCreatorParams);
                context.SaveChanges();
            }

            // Creator columns are cleared next.
            var sqlCreatorColumns = context.tQQSQLCreatorColumns.Where(s => s.SQLExecId == sqlExecId).ToList();
            if (sqlCreatorColumns.Count > 0)
            {
                context.tQQSQLCreatorColumns.RemoveRange(sqlCreatorColumns);
                context.SaveChanges();
            }

            // Function relations that belong to the query are cleared last.
            List<tQQSQLFunctionRelation> qQSQLFunctionRelations = context.tQQSQLFunctionRelations.Where(s => s.SQLExecId == sqlExecId).ToList();
            if (qQSQLFunctionRelations.Count > 0)
            {
                context.tQQSQLFunctionRelations.RemoveRange(qQSQLFunctionRelations);
                context.SaveChanges();
            }
        }
        /// <summary>
        /// Rewrites every SQL text segment of a query so it names the target database. It uses
        /// plain substring replacement, so every occurrence of fromDb is changed, including
        /// occurrences inside longer identifiers. For example, with fromDb "Sales" and toDb
        /// "SalesTest", "Sales.dbo.T" becomes "SalesTest.dbo.T". A segment that is null stays null
        /// because of the ?. operator.
        /// </summary>
        private static void SubstituteDbName(tQQSQLExec exec, string fromDb, string toDb)
        {
            exec.DropStatement = exec.DropStatement?.Replace(fromDb, toDb);
            exec.CreateSegment = exec.CreateSegment?.Replace(fromDb, toDb);
            exec.ParameterSegment = exec.ParameterSegment?.Replace(fromDb, toDb);
            exec.AsBeginInitializeSegment = exec.AsBeginInitializeSegment?.Replace(fromDb, toDb);
            exec.ProcessParams = exec.ProcessParams?.Replace(fromDb, toDb);
            exec.SelectStatement = exec.SelectStatement?.Replace(fromDb, toDb);
            exec.StaticWhere = exec.StaticWhere?.Replace(fromDb, toDb);
            exec.DynamicWhere = exec.DynamicWhere?.Replace(fromDb, toDb);
            exec.SortBy = exec.SortBy?.Replace(fromDb, toDb);
            exec.ProcEnd = exec.ProcEnd?.Replace(fromDb, toDb);
        }

        /// <summary>
        /// Command timeout in seconds for the clone passes, read from app settings. A missing
        /// value, a value that is not a number, zero or a negative number all fall back to 300. For
        /// example, "600" gives 600, "0" gives 300 and "abc" gives 300.
        /// </summary>
        private static int GetCloneCommandTimeout()
        {
            const string cloneTimeoutSecondsAppSettingsKey = "Clone:CommandTimeoutSeconds";
            int timeout;
            string timeoutValue = ConfigurationManager.AppSettings[cloneTimeoutSecondsAppSettingsKey];
            if (int.TryParse(timeoutValue, out timeout) && timeout > 0)
            {
                return timeout;
            }

            // Default to 5 minutes (300 seconds) instead of ADO.NET's default 30 seconds.
            return 300;
        }


        /// <summary>
        /// Runs the view pass and then the query pass, sharing one log builder, and returns both
        /// result lists with the combined log. IsSucess is set to true up front and this method
        /// never changes it. The outcome of each item is in its Status: 0 means failed, 1 means
        /// inserted, and 2 means skipped or overwritten. Views go first, which lets the query pass
        /// find, by name, views that were just copied. An exception from either pass's user or
        /// database checks leaves this method without a result.
        /// </summary>
        private CloneDataFromRDBMSToRDBMSViewMode CloneDataFromDBToDBMSSQL(CloneDataFromDBToDBBindingModel model, string userId)
        {
            // The same builder is passed to both passes, so the log reads views first and then
            // queries.
            StringBuilder logBuilder = new StringBuilder();
            CloneDataFromRDBMSToRDBMSViewMode cloneViewModel = new CloneDataFromRDBMSToRDBMSViewMode();
            cloneViewModel.IsSucess = true;

            cloneViewModel.Views = CloneViewsFromDBToDBMSSQL(model, userId, logBuilder);
            cloneViewModel.Queries = CloneQueriesFromDBToDBMSSQL(model, userId, logBuilder);

            cloneViewModel.Log = logBuilder.ToString();
            return cloneViewModel;
        }


        /// <summary>
        /// Copies each view of the source catalog into the target catalog. The steps are: validate
        /// the user and both databases, refresh the target's table information, build table and
        /// column id maps by name, and then copy each view in its own transaction. Views are
        /// matched to a database through SQLCatalog, which is compared with the database name, not
        /// the database id. Returns one result item per source view.
        /// </summary>
        private List<CloneResultItem> CloneViewsFromDBToDBMSSQL(CloneDataFromDBToDBBindingModel model, string userId, StringBuilder log)
        {
            // Set before any executor call in this pass, including the table-information procedure
            // below.
            _executor.SetCommandTimeout(GetCloneCommandTimeout());
            List<CloneResultItem> listCloneResultItems = new List<CloneResultItem>();
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                // The user must exist and must have LockoutEnabled equal to false. The user name
                // is stamped as CreatedBy on every copied function relation.
                var QQAspNetUser = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (QQAspNetUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Both database rows are read without tracking. Their Database, ServerInstance and
                // Schema values drive the catalog filters, the name rewriting and the procedure
                // parameters.
                var checkSourceDBId = context.tQQDatabases.AsNoTracking().FirstOrDefault(s => s.DatabaseId == model.SourceDatabaseId);
                var checkTargetDBId = context.tQQDatabases.AsNoTracking().FirstOrDefault(s => s.DatabaseId == model.TargetDatabaseId);
                if (checkSourceDBId == null)
                {
                    throw new Exception("Invalid source database Id.");
                }
                if (checkTargetDBId == null)
                {
                    throw new Exception("Invalid target database Id.");
                }

                // Table rows registered under the source database id. Their TableIds are the keys
                // of tableMapping.
                var listTableSource = context.tQQTables.AsNoTracking().Where(s => s.DatabaseId == model.SourceDatabaseId).ToList();
                var listTableSourceNames = listTableSource.Select(s => s.TableName);

                var listTableTarget = context.tQQTables.AsNoTracking().Where(s => s.DatabaseId == model.TargetDatabaseId).ToList();
                var tQQTableNameTarget = listTableTarget.Select(s => s.TableName);

                var availableTableNames = listTableSourceNames.Where(s => !tQQTableNameTarget.Contains(s));

                var listTableToAdd = listTableSource.Where(s => availableTableNames.Contains(s.TableName)).ToList();
                var listTableToAdds = availableTableNames.Select(s => new tQQTable { TableName = s, DatabaseId = model.TargetDatabaseId }).ToList();

                Dictionary<int, int> tableMapping = new Dictionary<int, int>();
                Dictionary<int, int> columnMapping = new Dictionary<int, int>();

                // Stored procedure called with the target's server instance, database and schema.
                // It runs before the mapping so the target table list below reflects whatever it
                // changes.
                const string query = "pQQFillOutTableInformation @ServerInstance, @Database, @Schema";

                var parameters = new[] {
                        new System.Data.SqlClient.SqlParameter { ParameterName = "@ServerInstance", Value = checkTargetDBId.ServerInstance, Direction = System.Data.ParameterDirection.Input },
                        new System.Data.SqlClient.SqlParameter { ParameterName = "@Database", Value = checkTargetDBId.Database, Direction = System.Data.ParameterDirection.Input },
                        new System.Data.SqlClient.SqlParameter { ParameterName = "@Schema", Value = checkTargetDBId.Schema, Direction = System.Data.ParameterDirection.Input }
                    };
                // Runs through the executor with the clone timeout. An exception here leaves the
                // method before any view is copied.
                _executor.ExecuteNonQuery(query, parameters);

                // The target table list is read again after the procedure, and the mapping below
                // uses this new list.
                listTableTarget = context.tQQTables.AsNoTracking().Where(s => s.DatabaseId == model.TargetDatabaseId).ToList();

                // Step 1: Fillout missing TableIds and matching TableColumnIds to tableMapping & columnMapping
                foreach (var item in listTableSource)
                {
                    // For each source table, the target table with the same name is found. Its id
                    // and the ids of same-named columns are recorded. For example, if source table
                    // Orders has id 10 and target Orders has id 42, then tableMapping[10] = 42. A
                    // source column CustomerId 101 that matches target column 517 gives
                    // columnMapping[101] = 517. Tables or columns with no name match get no entry.
                    List<tQQTableColumn> sourceListColumns = context.tQQTableColumns.AsNoTracking().Where(s => s.TableId == item.TableId).ToList();
                    tQQTable destTable = listTableTarget.Where(s => s.TableName == item.TableName).FirstOrDefault();
                    if (destTable != null)
                    {
                        // add pair (in tableMapping) for existing Tables
                        tableMapping.Add(item.TableId, destTable.TableId);

                        List<tQQTableColumn> tableColumnsTarget = context.tQQTableColumns.AsNoTracking().Where(s => s.TableId == destTable.TableId).ToList();
                        for (int i = 0; i < sourceListColumns.Count(); i++)
                        {
                            var columnInTargt = tableColumnsTarget.Where(s => s.ColumnName == sourceListColumns[i].ColumnName).FirstOrDefault();
                            // add pair (in columnMapping) for existing Columns
                            if (columnInTargt != null)
                            {
                                // Only columns whose names match are mapped. A later lookup for a
                                // column that is not mapped throws, and that view is marked
                                // failed.
                                columnMapping.Add(sourceListColumns[i].TableColumnId, columnInTargt.TableColumnId);
                            }
                        }
                    }
                }

                // Step 2: Copy views
                log.AppendLine("Checking Views...");
                // Source and target views are selected by catalog name.
                var listViewSource = context.tQQSQLViews.AsNoTracking().Where(s => s.SQLCatalog == checkSourceDBId.Database).ToList();

                var listViewTarget = context.tQQSQLViews.AsNoTracking().Where(s => s.SQLCatalog == checkTargetDBId.Database).ToList();

                // Base names are made by stripping "_" plus the view's own catalog. For example,
                // "vOrders_Sales" in catalog "Sales" becomes "vOrders", and "vOrders_SalesTest" in
                // catalog "SalesTest" also becomes "vOrders", so the two match.
                var listViewName = listViewSource.Select(s => s.SQLName.Replace("_" + s.SQLCatalog, ""));
                var listViewNameTarget = listViewTarget.Select(s => s.SQLName.Replace("_" + s.SQLCatalog, ""));
                // Base names missing from the target get the source suffix back ("vOrders" becomes
                // "vOrders_Sales"). That lets them be compared with source SQLName values on the
                // next line.
                var listViewNameToAdd = listViewName.Where(s => !listViewNameTarget.Contains(s))
                                    .Select(s => s + "_" + checkSourceDBId.Database).ToList();

                // With Overwrite, every source view is selected. Without it, only source views
                // whose base name has no counterpart in the target are selected.
                var listViewToAdd = !model.Overwrite ? listViewSource.Where(s => listViewNameToAdd.Contains(s.SQLName)) :
                                                    listViewSource;


                log.AppendLine(string.Format("There are {0} views should be added.", listViewToAdd.Count()));

                // Progress counter shared by the skip, success and failure paths. Each view
                // increments it exactly once, so the log shows [n/total].
                int c = 0;
                // Loops over every source view, not just the selected ones, so views left out by
                // the Overwrite rule are still reported as skipped.
                foreach (var viewToAdd in listViewSource)
                {
                    // The original id, name and status are saved first, because viewToAdd itself
                    // is reused as the target entity and those fields are overwritten below.
                    int viewIdSource = viewToAdd.SQLViewId;
                    string viewSQLNameSource = viewToAdd.SQLName;
                    int? viewStatusIdSource = viewToAdd.StatusId;
                    // Target name made by substring replacement of the database name. For example,
                    // "vOrders_Sales" becomes "vOrders_SalesTest".
                    string viewSQLName = viewToAdd.SQLName.Replace(checkSourceDBId.Database, checkTargetDBId.Database);

                    // One transaction per view, so a failure rolls back only that view's writes,
                    // and views already committed stay in place.
                    using (var trans = context.Database.BeginTransaction())
                    {
                        try
                        {
                            // A view missing from the selected set was left out because its name
                            // already exists in the target and Overwrite is off. It is logged and
                            // returned with Status 2 without being written.
                            var targetView = listViewToAdd.Where(s => s.SQLName == viewToAdd.SQLName).FirstOrDefault();
                            if (targetView == null)
                            {
                                log.AppendLine(string.Format("Copying view {0} to {1} [{2}/{3}]: SKIPPED - ALREADY EXISTS"
                                                                            , viewSQLNameSource, viewSQLName, ++c, listViewSource.Count()));
                                listCloneResultItems.Add(new CloneResultItem
                                {
                                    Source = viewSQLNameSource,
                                    Target = viewSQLName,
                                    Status = 2
                                });
                                // The transaction is disposed before continue moves on. The using
                                // block also disposes it at the end.
                                trans.Dispose();
                                continue;
                            }
                            // Looks for a target view with the translated name in the target
                            // catalog. If one exists, it is overwritten in place rather than
                            // inserted again.
                            var viewTarget = context.tQQSQLViews.AsNoTracking().FirstOrDefault(s => s.SQLCatalog == checkTargetDBId.Database &&
                                                                                                    s.SQLName == viewSQLName);
                            // isNewView is true when that target view already exists. In that case
                            // its id is reused, its children are cleared, and the result later
                            // gets Status 2. An inserted view gets Status 1.
                            bool isNewView = viewTarget != null;

                            if (isNewView)
                            {
                                viewToAdd.SQLViewId = viewTarget.SQLViewId;
                                ClearViewChildRecords(context, viewTarget.SQLViewId);
                            }
                            else
                            {
                                // A zero id sends the entity down the insert path below.
                                viewToAdd.SQLViewId = 0;
                            }

                            viewToAdd.SQLCatalog = checkTargetDBId.Database;
                            viewToAdd.SQLName = viewSQLName;
                            // Records the target database id, as text, on the copied view.
                            viewToAdd.SourceDatabaseIDs = checkTargetDBId.DatabaseId.ToString();

                            // Any view whose IsCreatedView is not true, whether false or null, has
                            // its stored DDL rewritten and later executed against the server.
                            if (viewToAdd.IsCreatedView != true)
                            {
                                // Replace the imported database name.
                                if (!string.IsNullOrEmpty(viewToAdd.ViewContent))
                                {
                                    // First the database name is swapped. Then the parsed
                                    // technical view name, when the parser returns a non-empty
                                    // one, is replaced everywhere by the target view name so the
                                    // DDL creates the renamed view.
                                    string viewContent = viewToAdd.ViewContent
                                        .Replace(checkSourceDBId.Database, checkTargetDBId.Database);

                                    var mssqlParseHelper = new Helpers.MSSQLParserHelper();

                                    var commonTableExpressions = mssqlParseHelper.ParseImportView(viewContent);

                                    viewToAdd.ViewContent = !string.IsNullOrEmpty(commonTableExpressions.Visitor.TechnicalImportedViewName) ?
                                                            viewContent.Replace(commonTableExpressions.Visitor.TechnicalImportedViewName, viewSQLName) :
                                                            viewContent;
                                }

                            }

                            // viewToAdd was loaded without tracking. Add inserts it and gets a new
                            // id. Setting the state to Modified attaches it and updates the
                            // existing row under the reused id.
                            if (viewToAdd.SQLViewId == 0)
                            {
                                context.tQQSQLViews.Add(viewToAdd);
                                context.SaveChanges();
                            }
                            else
                            {
                                context.Entry(viewToAdd).State = EntityState.Modified;
                                context.SaveChanges();
                            }


                            // only Create DBO's by star (DDL) and don't Create DBO's by xml (only entry the catalog)
                            if (viewToAdd.IsCreatedView != true)
                            {

                                // Splits the DDL into batches on lines that start with optional
                                // whitespace followed by the word GO, ignoring case, and runs each
                                // batch separately. A batch that fails is logged, and the view's
                                // catalog copy continues.
                                Regex regexSplit = new Regex(@"^\s*\bGO\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                                string[] sqlCommandAlter = regexSplit.Split(viewToAdd.ViewContent);

                                foreach (string commandAlter in sqlCommandAlter)
                                {
                                    // Empty and whitespace-only pieces left by the split are
                                    // skipped.
                                    if (commandAlter.Length > 0 && !string.IsNullOrEmpty(commandAlter.Trim()))
                                    {
                                        try
                                        {
                                            _executor.ExecuteNonQuery(commandAlter);

                                        }
                                        catch (Exception ex)
                                        {
                                            _log.Error($"Error when trying to execute view DDL {viewSQLName}", ex);
                                            log.AppendLine($"Error when executing view DDL {viewSQLName}: {ex.Message}");
                                        }

                                    }
                                }
                            }


                            // View tables are copied with new ids and with their TableId mapped to
                            // the target. A TableId missing from tableMapping throws, and that
                            // view's transaction is rolled back.
                            Dictionary<int, int> viewTableMapping = new Dictionary<int, int>();
                            // Children are read by the saved source id, because
                            // viewToAdd.SQLViewId now holds the target id.
                            List<tQQSQLViewTable> tQQSQLViewTables = context.tQQSQLViewTables.AsNoTracking().Where(s => s.SQLViewId == viewIdSource).ToList();
                            List<int> viewTableIdsSources = tQQSQLViewTables.Select(s => s.SQLViewTableId).ToList();
                            for (var i = 0; i < tQQSQLViewTables.Count; i++)
                            {
                                tQQSQLViewTables[i].SQLViewId = viewToAdd.SQLViewId;
                                // A zero id makes Entity Framework insert each row and fill in its
                                // new key on SaveChanges.
                                tQQSQLViewTables[i].SQLViewTableId = 0;

                                // Re-Mapping Table Id for the target Db
                                if (!tableMapping.ContainsKey(tQQSQLViewTables[i].TableId))
                                {
                                    throw new Exception(String.Format("Table mapping error! Key Id {0} does not exist in Table Id Mapping."
                                                        , tQQSQLViewTables[i].TableId));
                                }
                                tQQSQLViewTables[i].TableId = tableMapping[tQQSQLViewTables[i].TableId];
                            }

                            context.tQQSQLViewTables.AddRange(tQQSQLViewTables);
                            context.SaveChanges();

                            // viewTableMapping is mapping View Table Id (Source -> Created one in target)
                            for (var i = 0; i < viewTableIdsSources.Count(); i++)
                            {
                                // Pairs old and new view table ids by position, which works
                                // because the list was captured before insert in the same order.
                                // For example, source [7, 8] inserted as [301, 302] gives 7 maps
                                // to 301 and 8 maps to 302.
                                viewTableMapping.Add(viewTableIdsSources[i], tQQSQLViewTables[i].SQLViewTableId);
                            }

                            // viewColumnMapping is mapping View Column Id (Source -> Created one in target)
                            Dictionary<int, int> viewColumnMapping = new Dictionary<int, int>();
                            // Columns are copied with the view table and table column ids
                            // remapped. A view table id with no mapping throws
                            // KeyNotFoundException from the indexer, and an unmapped table column
                            // hits the explicit check below. Either one fails this view.
                            List<tQQSQLViewColumn> tQQSQLViewColumns = context.tQQSQLViewColumns.AsNoTracking().Where(s => s.SQLViewId == viewIdSource).ToList();
                            List<int> viewColumnIdsSources = tQQSQLViewColumns.Select(s => s.SQLViewColumnId).ToList();
                            for (var i = 0; i < tQQSQLViewColumns.Count; i++)
                            {
                                tQQSQLViewColumns[i].SQLViewColumnId = 0;
                                tQQSQLViewColumns[i].SQLViewId = viewToAdd.SQLViewId;

                                if (tQQSQLViewColumns[i].SQLViewTableId != null)
                                {
                                    tQQSQLViewColumns[i].SQLViewTableId = viewTableMapping[tQQSQLViewColumns[i].SQLViewTableId.Value];
                                }

                                if (tQQSQLViewColumns[i].TableColumnId != null)
                                {
                                    if (!columnMapping.ContainsKey(tQQSQLViewColumns[i].TableColumnId.Value))
                                    {
                                        throw new Exception(String.Format("Column mapping error! Key Id {0} does not exist in Column Id Mapping."
                                                            , tQQSQLViewColumns[i].TableColumnId.Value));
                                    }
                                    tQQSQLViewColumns[i].TableColumnId = columnMapping[tQQSQLViewColumns[i].TableColumnId.Value];
                                }
                            }

                            context.tQQSQLViewColumns.AddRange(tQQSQLViewColumns);
                            context.SaveChanges();
                            for (var i = 0; i < tQQSQLViewColumns.Count; i++)
                            {
                                viewColumnMapping.Add(viewColumnIdsSources[i], tQQSQLViewColumns[i].SQLViewColumnId);
                            }

                            // Conditions are remapped through the same two dictionaries. A missing
                            // key throws from the indexer and fails the view.
                            List<tQQSQLViewCondition> tQQSQLViewConditions = context.tQQSQLViewConditions.AsNoTracking().Where(s => s.SQLViewId == viewIdSource).ToList();
                            for (var i = 0; i < tQQSQLViewConditions.Count; i++)
                            {
                                tQQSQLViewConditions[i].SQLViewId = viewToAdd.SQLViewId;
                                tQQSQLViewConditions[i].SQLViewConditionId = 0;
                                if (tQQSQLViewConditions[i].TableColumnId != null)
                                {
                                    tQQSQLViewConditions[i].TableColumnId = columnMapping[tQQSQLViewConditions[i].TableColumnId.Value];
                                }
                                if (tQQSQLViewConditions[i].SQLViewTableId != null)
                                {
                                    tQQSQLViewConditions[i].SQLViewTableId = viewTableMapping[tQQSQLViewConditions[i].SQLViewTableId.Value];
                                }
                            }
                            context.tQQSQLViewConditions.AddRange(tQQSQLViewConditions);
                            context.SaveChanges();

                            // Join columns have four optional references, left and right view
                            // table and left and right table column. Each one is remapped only
                            // when it is set.
                            List<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns = context.tQQSQLViewJoinColumns.AsNoTracking().Where(s => s.SQLViewId == viewIdSource).ToList();
                            for (var i = 0; i < tQQSQLViewJoinColumns.Count; i++)
                            {
                                tQQSQLViewJoinColumns[i].SQLViewId = viewToAdd.SQLViewId;
                                tQQSQLViewJoinColumns[i].SQLViewJoinColumnId = 0;
                                if (tQQSQLViewJoinColumns[i].LeftViewTableId != null)
                                {
                                    tQQSQLViewJoinColumns[i].LeftViewTableId = viewTableMapping[tQQSQLViewJoinColumns[i].LeftViewTableId.Value];
                                }
                                if (tQQSQLViewJoinColumns[i].RightViewTableId != null)
                                {
                                    tQQSQLViewJoinColumns[i].RightViewTableId = viewTableMapping[tQQSQLViewJoinColumns[i].RightViewTableId.Value];
                                }
                                if (tQQSQLViewJoinColumns[i].LeftTableColumnId != null)
                                {
                                    tQQSQLViewJoinColumns[i].LeftTableColumnId = columnMapping[tQQSQLViewJoinColumns[i].LeftTableColumnId.Value];
                                }
                                if (tQQSQLViewJoinColumns[i].RightTableColumnId != null)
                                {
                                    tQQSQLViewJoinColumns[i].RightTableColumnId = columnMapping[tQQSQLViewJoinColumns[i].RightTableColumnId.Value];
                                }
                            }
                            context.tQQSQLViewJoinColumns.AddRange(tQQSQLViewJoinColumns);
                            context.SaveChanges();

                            // Handle FunctionRelation records for the cloned view
                            var originalFunctionRelations = context.tQQSQLFunctionRelations.Where(fr => fr.SQLViewId == viewIdSource).ToList();
                            // Function relations are read by the source view id with a tracked
                            // query. Each one is rebuilt as a new row for the target view rather
                            // than edited in place.
                            if (originalFunctionRelations.Any())
                            {
                                int newViewId = viewToAdd.SQLViewId;

                                foreach (var originalFunctionRelation in originalFunctionRelations)
                                {
                                    var newFunctionRelation = new tQQSQLFunctionRelation();
                                    newFunctionRelation.FunctionId = originalFunctionRelation.FunctionId;
                                    newFunctionRelation.SQLViewId = newViewId;

                                    // Handle SQLViewConditionId mapping
                                    if (originalFunctionRelation.SQLViewConditionId.HasValue)
                                    {
                                        // The source condition is found by its id, and the new one
                                        // is then matched inside viewToAdd's condition collection
                                        // by function, new view id and the from and to values. If
                                        // there is no match, SQLViewConditionId is left null.
                                        var originalViewCondition = context.tQQSQLViewConditions.FirstOrDefault(v => v.FunctionId == originalFunctionRelation.FunctionId && v.SQLViewId == originalFunctionRelation.SQLViewId && v.SQLViewConditionId == originalFunctionRelation.SQLViewConditionId);
                                        var newViewCondition = viewToAdd.tQQSQLViewConditions.FirstOrDefault(nc =>
                                            nc.FunctionId == originalFunctionRelation.FunctionId &&
                                            nc.SQLViewId == newViewId &&
                                            nc.FromValue == originalViewCondition.FromValue &&
                                            nc.ToValue == originalViewCondition.ToValue);
                                        newFunctionRelation.SQLViewConditionId = newViewCondition?.SQLViewConditionId;
                                    }

                                    // Handle SQLViewColumnId mapping
                                    if (originalFunctionRelation.SQLViewColumnId.HasValue)
                                    {
                                        // The column link works the same way. The new column is
                                        // matched by function, new view id and ExcelColumn, and no
                                        // match leaves SQLViewColumnId null.
                                        var originalViewColumn = context.tQQSQLViewColumns.FirstOrDefault(v => v.FunctionId == originalFunctionRelation.FunctionId && v.SQLViewId == originalFunctionRelation.SQLViewId && v.SQLViewColumnId == originalFunctionRelation.SQLViewColumnId);
                                        var newViewColumn = viewToAdd.tQQSQLViewColumns.FirstOrDefault(nc =>
                                            nc.FunctionId == originalFunctionRelation.FunctionId &&
                                            nc.SQLViewId == newViewId &&
                                            nc.ExcelColumn == originalViewColumn.ExcelColumn);
                                        newFunctionRelation.SQLViewColumnId = newViewColumn?.SQLViewColumnId;
                                    }

                                    // Re-map ArgsJson column and view references for ColumnInfo/ViewInfo parameters
                                    var newArgsNode = new SQLViewFunctionArgNode();
                                    // Arguments that have both a view table id and a table column
                                    // id are column references. They are re-pointed to the new
                                    // view's table with the same alias and to the mapped column.
                                    // Other arguments keep only their parameter fields. A
                                    // reference whose source view table cannot be found is
                                    // dropped. An empty ArgsJson gives an empty node.
                                    if (!string.IsNullOrEmpty(originalFunctionRelation.ArgsJson))
                                    {
                                        var originalArgsNode = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(originalFunctionRelation.ArgsJson);
                                        if (originalArgsNode.Args != null)
                                        {
                                            newArgsNode.Name = originalArgsNode.Name;
                                            newArgsNode.SyntaxTemplate = originalArgsNode.SyntaxTemplate;
                                            foreach (var arg in originalArgsNode.Args)
                                            {
                                                if (arg.SQLViewTableId != 0 && arg.TableColumnID != 0)
                                                {
                                                    // Re-map view table and table column references
                                                    var originalViewTable = context.tQQSQLViewTables.FirstOrDefault(vt => vt.SQLViewId == viewIdSource && arg.SQLViewTableId == vt.SQLViewTableId);
                                                    if (originalViewTable != null)
                                                    {
                                                        var originalTableAlias = originalViewTable.TableAlias;
                                                        // Aliases stay the same across the copy while ids
                                                        // change, so the alias is the link. For example,
                                                        // alias "o" on source table 7 finds alias "o" on new
                                                        // table 301.
                                                        var newViewTable = context.tQQSQLViewTables.FirstOrDefault(vt => vt.SQLViewId == newViewId && originalTableAlias == vt.TableAlias);
                                                        newArgsNode.Args.Add(new ParameterViewInfoFunction
                                                        {
                                                            SQLViewTableId = newViewTable.SQLViewTableId,
                                                            TableColumnID = columnMapping[arg.TableColumnID],
                                                            ColumnName = arg.ColumnName,
                                                            TableAlias = arg.TableAlias,
                                                            DataType = arg.DataType,
                                                            ParameterName = arg.ParameterName,
                                                            ParameterType = arg.ParameterType,
                                                            ParameterOrder = arg.ParameterOrder,
                                                            ConstantValue = arg.ConstantValue,
                                                            IsRequired = arg.IsRequired
                                                        });
                                                    }
                                                }
                                                else
                                                {
                                                    newArgsNode.Args.Add(new ParameterViewInfoFunction
                                                    {
                                                        ParameterName = arg.ParameterName,
                                                        ParameterType = arg.ParameterType,
                                                        ParameterOrder = arg.ParameterOrder,
                                                        ConstantValue = arg.ConstantValue,
                                                        IsRequired = arg.IsRequired
                                                    });
                                                }
                                            }
                                        }
                                    }
                                    // Always serialized, even when the source had no ArgsJson, so
                                    // the copy stores the JSON of an empty node.
                                    newFunctionRelation.ArgsJson = JsonConvert.SerializeObject(newArgsNode);

                                    newFunctionRelation.RelationType = originalFunctionRelation.RelationType;
                                    // Every copied relation gets OrderIndex 1 rather than the
                                    // source's value.
                                    newFunctionRelation.OrderIndex = 1;
                                    newFunctionRelation.CreatedDate = DateTime.Now;
                                    newFunctionRelation.CreatedBy = QQAspNetUser.UserName;

                                    context.tQQSQLFunctionRelations.Add(newFunctionRelation);
                                }
                                // One save writes all the relations of this view.
                                context.SaveChanges();
                            }

                            // Committed before generation and activation, so a failure in those
                            // later steps does not undo the copied catalog rows.
                            trans.Commit();

                            listCloneResultItems.Add(new CloneResultItem
                            {
                                Source = viewSQLNameSource,
                                Target = viewSQLName,
                                Status = isNewView ? 2 : 1
                            });

                            // Post-processing: Generate view SQL and activate if needed

                            try
                            {

                                // Generate view if it's a created view

                                if (viewToAdd.IsCreatedView == true)

                                {
                                    // Only created views are generated here, against the target
                                    // database. Imported views already had their DDL run above.
                                    _manageViewRepository.GenerateView(new GenerateCreatedViewBindingModel

                                                {

                                                    DatabaseId = checkTargetDBId.DatabaseId,

                                                    SQLViewId = viewToAdd.SQLViewId

                                                }, userId);

                                }

                            }

                            catch (Exception ex)

                            {

                                // Generation errors are logged and do not change the Status
                                // already recorded.
                                _log.Error($"Error when trying to generate view {viewSQLName}", ex);

                                log.AppendLine($"Error when trying to generate view {viewSQLName}: {ex.Message}");

                            }



                            try

                            {

                                // Activate view if original status was "Active"

                                string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);

                                // The Active status row is found by its description. If there is
                                // no such row, activation is skipped.
                                var sttActive = context.tQQStatus.FirstOrDefault(a => a.StatusDescription.Equals(sttActiveStr));

                                // A view is reactivated only when its source status was Active.
                                if (sttActive != null && viewStatusIdSource == sttActive.StatusId)

                                {

                                    _manageViewRepository.ActivateView(new UpdateViewStatusBindingModel

                                                {

                                                    DatabaseId = checkTargetDBId.DatabaseId,

                                                    SQLViewId = viewToAdd.SQLViewId,

                                                    NewStatusId = sttActive.StatusId

                                                }, userId);

                                    log.AppendLine(string.Format("Reactivated view {0}", viewSQLName));

                                }

                            }

                            catch (Exception ex)

                            {

                                // Activation errors are logged only, and the view is still
                                // reported as copied.
                                _log.Error($"Error when trying to activate view {viewSQLName}", ex);

                                log.AppendLine($"Error when trying to activate view {viewSQLName}: {ex.Message}");

                            }



                            // Success line for the view, which increments the shared counter.
                            log.AppendLine(string.Format("Copying view {0} to {1} [{2}/{3}]: SUCCESS"

                                                                                            , viewSQLNameSource, viewSQLName, ++c, listViewSource.Count()));

                        }

                        catch (Exception ex)

                        {

                            // Disposing the uncommitted transaction rolls it back. Every tracked
                            // entry is then detached, so the failed view's added or modified
                            // entities are not saved by the next view's SaveChanges on this shared
                            // context.
                            trans.Dispose();
                            foreach (var entry in context.ChangeTracker.Entries().ToList())
                            {
                                entry.State = EntityState.Detached;
                            }

                            log.AppendLine(string.Format("Copying view {0} to {1} [{2}/{3}]: FAILED"

                                                                                            , viewSQLNameSource, viewSQLName, ++c, listViewSource.Count()));

                            log.AppendLine(string.Format("Error detail: {0}", ex.Message));

                            // Status 0 marks a failed copy. The target name is the translated one
                            // even though nothing was kept.
                            listCloneResultItems.Add(new CloneResultItem

                            {

                                Source = viewSQLNameSource,

                                Target = viewSQLName,

                                Status = 0

                            });

                            // Full exception to the file log. The text log above holds only the
                            // message.
                            _log.Error($"Error in copying view {viewSQLNameSource}", ex);

                        }

                    }

                }
            }

            // One item per source view, in source order.
            return listCloneResultItems;

        }
        /// <summary>
        /// Copies each query of the source catalog into the target catalog, one transaction per
        /// query. This follows the same pattern as the view pass but needs no table mapping. Each
        /// query's FromObjectName must name a view that already exists, so it runs after the view
        /// pass.
        /// </summary>
        private List<CloneResultItem> CloneQueriesFromDBToDBMSSQL(CloneDataFromDBToDBBindingModel model, string userId, StringBuilder log)

        {
            // Timeout is set again for this pass, with the same value as the view pass.
            _executor.SetCommandTimeout(GetCloneCommandTimeout());

            List<CloneResultItem> listCloneResultItems = new List<CloneResultItem>();

            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                // Same user rule as the view pass. The user name is stamped on the copied function
                // relations.
                var QQAspNetUser = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (QQAspNetUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // The database rows are looked up again because this pass uses its own context.
                var checkSourceDBId = context.tQQDatabases.AsNoTracking().FirstOrDefault(s => s.DatabaseId == model.SourceDatabaseId);
                var checkTargetDBId = context.tQQDatabases.AsNoTracking().FirstOrDefault(s => s.DatabaseId == model.TargetDatabaseId);
                if (checkSourceDBId == null)

                {

                    throw new Exception("Invalid source database Id.");

                }

                if (checkTargetDBId == null)

                {

                    throw new Exception("Invalid target database Id.");

                }



                // Step: Copy queries

                log.AppendLine("Checking Queries...");

                // Queries are selected by catalog name, as views are.
                var listQuerySource = context.tQQSQLExecs.AsNoTracking().Where(s => s.SQLCatalog == checkSourceDBId.Database).ToList();

                var listQueryTarget = context.tQQSQLExecs.AsNoTracking().Where(s => s.SQLCatalog == checkTargetDBId.Database).ToList();

                var procBaseNames = listQuerySource.Select(s => s.ProcName.Replace(checkSourceDBId.Database, ""));
                var procBaseNamesTarget = listQueryTarget.Select(s => s.ProcName.Replace(checkTargetDBId.Database, ""));

                // With Overwrite, every source query is selected. Without it, a query is left out
                // when the target already has its translated ProcName. For example,
                // "pGetOrders_Sales" becomes "pGetOrders_SalesTest".
                var listQueryToAdd = model.Overwrite ? listQuerySource
                                            : listQuerySource.Where(s =>
                                                    !listQueryTarget.Exists(t =>
                                                        t.ProcName == s.ProcName.Replace(checkSourceDBId.Database, checkTargetDBId.Database))).ToList();


                // Count of selected queries, written before the loop.
                log.AppendLine(string.Format("There are {0} queries should be added.", listQueryToAdd.Count()));



                int c = 0;

                // Loops over every source query so that unselected ones are reported as skipped.
                foreach (var queryToAdd in listQuerySource)

                {

                    // Substitute source database name with target

                    var sourceQueryId = queryToAdd.SQLExecId;
                    // Name, view reference and status are saved before queryToAdd is rewritten
                    // below.
                    var sourceProcName = queryToAdd.ProcName;
                    var procName = queryToAdd.ProcName.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                    // The view the query reads from, renamed to the target database. It must exist
                    // as a view row or the query fails.
                    var fromObjectName = queryToAdd.FromObjectName.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                    var statusId = queryToAdd.StatusId;

                    // Looked up by ProcName within the target catalog, never the source query
                    // itself. A matching query is overwritten and its SQLExecId reused.
                    var targetQuery = context.tQQSQLExecs.AsNoTracking().FirstOrDefault(s => s.ProcName == procName
                                                                                            && s.SQLCatalog == checkTargetDBId.Database
                                                                                            && s.SQLExecId != sourceQueryId);

                    // One transaction per query, so a failure rolls back only that query.
                    using (var trans = context.Database.BeginTransaction())

                    {

                        try
                        {
                            // Matched on the source ProcName, because the selected list holds
                            // untouched source rows.
                            var queryInList = listQueryToAdd.Where(s => s.ProcName == queryToAdd.ProcName).FirstOrDefault();
                            if (queryInList == null)
                            {
                                log.AppendLine(string.Format("Copying query {0} to {1} [{2}/{3}]: SKIPPED - ALREADY EXISTS"
                                                                            , sourceProcName, procName, ++c, listQuerySource.Count()));
                                listCloneResultItems.Add(new CloneResultItem
                                {
                                    Source = sourceProcName,
                                    Target = procName,
                                    Status = 2
                                });
                                // Disposed before continue, and disposed again by the using block.
                                trans.Dispose();
                                continue;
                            }

                            // Looks up the view by name alone, across every catalog. Views copied
                            // in the earlier pass can be found here.
                            var originView = context.tQQSQLViews.FirstOrDefault(s => s.SQLName == fromObjectName);
                            if (originView == null)
                            {
                                throw new Exception(String.Format("View to use \"{0}\" does not exist.", fromObjectName));
                            }

                            // An existing target query keeps its id and has its child rows
                            // cleared. Otherwise a zero id sends it down the insert path.
                            if (targetQuery != null)
                            {
                                queryToAdd.SQLExecId = targetQuery.SQLExecId;
                                ClearQueryChildRecords(context, targetQuery.SQLExecId);
                            }
                            else
                            {
                                queryToAdd.SQLExecId = 0;
                            }

                            queryToAdd.SQLCatalog = checkTargetDBId.Database;
                            queryToAdd.FromObjectName = fromObjectName;
                            queryToAdd.ProcName = procName;
                            // Every SQL text segment has the source database name swapped for the
                            // target name.
                            SubstituteDbName(queryToAdd, checkSourceDBId.Database, checkTargetDBId.Database);


                            // Inserted when the id is zero. Otherwise it is attached as modified
                            // and updates the existing row.
                            if (queryToAdd.SQLExecId == 0)
                            {
                                context.tQQSQLExecs.Add(queryToAdd);
                                context.SaveChanges();
                            }
                            else
                            {

                                context.Entry(queryToAdd).State = EntityState.Modified;
                                context.SaveChanges();
                            }


                            // re-map for columns
                            Dictionary<int, int> columnMapping = new Dictionary<int, int>();
                            // Creator columns are re-pointed at the new SQLExecId with SeqNo reset
                            // to zero before insert, and each new SeqNo is read back after
                            // SaveChanges.
                            List<tQQSQLCreatorColumn> sQLCreatorColumns = context.tQQSQLCreatorColumns.AsNoTracking().Where(s => s.SQLExecId == sourceQueryId).ToList();
                            List<int> sQLCreatorColumnCreatorSeqs = sQLCreatorColumns.Select(s => s.SeqNo).ToList();
                            for (var i = 0; i < sQLCreatorColumns.Count; i++)
                            {
                                sQLCreatorColumns[i].SQLExecId = queryToAdd.SQLExecId;
                                sQLCreatorColumns[i].SeqNo = 0;
                            }
                            context.tQQSQLCreatorColumns.AddRange(sQLCreatorColumns);
                            context.SaveChanges();
                            for (var i = 0; i < sQLCreatorColumnCreatorSeqs.Count; i++)
                            {
                                // Pairs source and inserted SeqNo values by list position.
                                columnMapping.Add(sQLCreatorColumnCreatorSeqs[i], sQLCreatorColumns[i].SeqNo);
                            }





                            // Creator parameters keep all their fields except the SQLExecId.
                            List<tQQSQLCreatorParam> tQQSQLCreatorParams = context.tQQSQLCreatorParams.AsNoTracking().Where(s => s.SQLExecId == sourceQueryId).ToList();
                            for (var i = 0; i < tQQSQLCreatorParams.Count; i++)
                            {
                                tQQSQLCreatorParams[i].SQLExecId = queryToAdd.SQLExecId;
                            }
                            context.tQQSQLCreatorParams.AddRange(tQQSQLCreatorParams);
                            context.SaveChanges();
                            

                            // Sort rows keep all their fields except the SQLExecId.
                            List<tQQSQLCreatorSortBy> listInstCreatorSortBy = context.tQQSQLCreatorSortBies.AsNoTracking().Where(s => s.SQLExecId == sourceQueryId).ToList();
                            for (var i = 0; i < listInstCreatorSortBy.Count; i++)
                            {
                                listInstCreatorSortBy[i].SQLExecId = queryToAdd.SQLExecId;
                            }
                            context.tQQSQLCreatorSortBies.AddRange(listInstCreatorSortBy);
                            context.SaveChanges();
                            

                            // Static where rows get the new SQLExecId and have CreatorSeq reset to
                            // zero before insert.
                            List<tQQSQLCreatorStaticWhere> listInstCreatorWhere = context.tQQSQLCreatorStaticWheres.AsNoTracking().Where(s => s.SQLExecId == sourceQueryId).ToList();
                            for (var i = 0; i < listInstCreatorWhere.Count; i++)
                            {
                                listInstCreatorWhere[i].SQLExecId = queryToAdd.SQLExecId;
                                listInstCreatorWhere[i].CreatorSeq = 0;
                            }
                            context.tQQSQLCreatorStaticWheres.AddRange(listInstCreatorWhere);
                            context.SaveChanges();

                            // Exec parameters keep all their fields except the SQLExecId.
                            List<tQQSQLExecParam> listInstExecParam = context.tQQSQLExecParams.AsNoTracking().Where(s => s.SQLExecId == sourceQueryId).ToList();
                            for (var i = 0; i < listInstExecParam.Count; i++)
                            {
                                listInstExecParam[i].SQLExecId = queryToAdd.SQLExecId;
                            }
                            context.tQQSQLExecParams.AddRange(listInstExecParam);
                            context.SaveChanges();

                            // Handle FunctionRelation records for the cloned query
                            var originalFunctionRelations = context.tQQSQLFunctionRelations.Where(fr => fr.SQLExecId == sourceQueryId).ToList();
                            // Function relations of the source query are rebuilt for the new
                            // query, in the same way as in the view pass.
                            if (originalFunctionRelations.Any())
                            {
                                foreach (var originalFunctionRelation in originalFunctionRelations)
                                {
                                    var newFunctionRelation = new tQQSQLFunctionRelation();
                                    newFunctionRelation.FunctionId = originalFunctionRelation.FunctionId;
                                    newFunctionRelation.SQLExecId = queryToAdd.SQLExecId;

                                    // Handle SQLQueryConditionId mapping
                                    if (originalFunctionRelation.SQLQueryConditionId.HasValue)
                                    {
                                        // The source static where row is found by CreatorSeq. The
                                        // new one is matched in queryToAdd's collection by
                                        // function, new id, condition type and from and to values.
                                        // No match leaves the link null.
                                        var originalQueryCondition = context.tQQSQLCreatorStaticWheres.FirstOrDefault(v => v.FunctionId == originalFunctionRelation.FunctionId && v.SQLExecId == originalFunctionRelation.SQLExecId && v.CreatorSeq == originalFunctionRelation.SQLQueryConditionId);
                                        var newQueryCondition = queryToAdd.tQQSQLCreatorStaticWheres.FirstOrDefault(nc =>
                                            nc.FunctionId == originalFunctionRelation.FunctionId &&
                                            nc.SQLExecId == queryToAdd.SQLExecId &&
                                            nc.ConditionType == originalQueryCondition.ConditionType &&
                                            nc.FromValue == originalQueryCondition.FromValue &&
                                            nc.ToValue == originalQueryCondition.ToValue);
                                        newFunctionRelation.SQLQueryConditionId = newQueryCondition?.CreatorSeq;
                                    }

                                    // Handle QueryColumnId mapping
                                    if (originalFunctionRelation.QueryColumnId.HasValue)
                                    {
                                        // The source creator column is found by SeqNo, and the new
                                        // one is matched by function, new id and ExcelColumn.
                                        var originalQueryColumn = context.tQQSQLCreatorColumns.FirstOrDefault(v => v.FunctionId == originalFunctionRelation.FunctionId && v.SQLExecId == originalFunctionRelation.SQLExecId && v.SeqNo == originalFunctionRelation.QueryColumnId);
                                        var newQueryColumn = queryToAdd.tQQSQLCreatorColumns.FirstOrDefault(nc =>
                                            nc.FunctionId == originalFunctionRelation.FunctionId &&
                                            nc.SQLExecId == queryToAdd.SQLExecId &&
                                            nc.ExcelColumn == originalQueryColumn.ExcelColumn);
                                        newFunctionRelation.QueryColumnId = newQueryColumn?.SeqNo;
                                    }

                                    // Copy ArgsJson parameters
                                    var newArgsNode = new SQLQueryFunctionArgNode();
                                    // Arguments are read with the view node type and written as
                                    // query arguments. Only parameter fields plus ColumnName and
                                    // DataType are carried over, and no ids are remapped.
                                    if (!string.IsNullOrEmpty(originalFunctionRelation.ArgsJson))
                                    {
                                        var originalArgsNode = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(originalFunctionRelation.ArgsJson);
                                        if (originalArgsNode.Args != null)
                                        {
                                            newArgsNode.Name = originalArgsNode.Name;
                                            newArgsNode.SyntaxTemplate = originalArgsNode.SyntaxTemplate;
                                            foreach (var arg in originalArgsNode.Args)
                                            {
                                                newArgsNode.Args.Add(new ParameterQueryInfoFunction
                                                {
                                                    ColumnName = arg.ColumnName,
                                                    DataType = arg.DataType,
                                                    ParameterName = arg.ParameterName,
                                                    ParameterType = arg.ParameterType,
                                                    ParameterOrder = arg.ParameterOrder,
                                                    ConstantValue = arg.ConstantValue,
                                                    IsRequired = arg.IsRequired
                                                });
                                            }
                                        }
                                    }
                                    // Serialized even when the source had no arguments, giving an
                                    // empty node.
                                    newFunctionRelation.ArgsJson = JsonConvert.SerializeObject(newArgsNode);

                                    newFunctionRelation.RelationType = originalFunctionRelation.RelationType;
                                    newFunctionRelation.OrderIndex = 1;
                                    newFunctionRelation.CreatedDate = DateTime.Now;
                                    newFunctionRelation.CreatedBy = QQAspNetUser.UserName;

                                    context.tQQSQLFunctionRelations.Add(newFunctionRelation);
                                }
                                context.SaveChanges();
                            }

                            // Committed before generation and activation, as in the view pass.
                            trans.Commit();

                            // Status 2 when an existing target query was overwritten, 1 when a new
                            // one was inserted.
                            listCloneResultItems.Add(new CloneResultItem

                            {

                                Source = sourceProcName,

                                Target = procName,

                                Status = targetQuery != null ? 2 : 1

                            });



                            try

                            {

                                // Activate query if original status was "Active"

                                string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);

                                // Same Active lookup by description as the view pass. Nothing
                                // below runs without it.
                                var sttActive = context.tQQStatus.FirstOrDefault(a => a.StatusDescription.Equals(sttActiveStr));

                                // Generation and activation happen only when the source query was
                                // Active.
                                if (sttActive != null && statusId == sttActive.StatusId)

                                {

                                    // The referenced view is brought to Active first when it is
                                    // not active yet, and a created view is generated beforehand.
                                    // After that the query is generated and then activated.
                                    var viewRef = context.tQQSQLViews.FirstOrDefault(v => v.SQLName == fromObjectName);

                                    if (viewRef != null && viewRef.StatusId != sttActive.StatusId)

                                    {

                                        if (viewRef.IsCreatedView == true)

                                        {

                                            _manageViewRepository.GenerateView(new GenerateCreatedViewBindingModel

                                                        {

                                                            DatabaseId = checkTargetDBId.DatabaseId,

                                                            SQLViewId = viewRef.SQLViewId

                                                        }, userId);

                                        }

                                        _manageViewRepository.ActivateView(new UpdateViewStatusBindingModel

                                                    {

                                                        DatabaseId = checkTargetDBId.DatabaseId,

                                                        SQLViewId = viewRef.SQLViewId,

                                                        NewStatusId = sttActive.StatusId

                                                    }, userId);

                                        log.AppendLine(string.Format("Activated referenced view {0} for query {1}", fromObjectName, procName));

                                    }



                                    // Generated against the target database using the new or
                                    // reused SQLExecId.
                                    _manageQueryRepository.GenerateQuery(new GenerateCreatedQueryBindingModel

                                                {

                                                    DatabaseId = checkTargetDBId.DatabaseId,

                                                    SQLExecId = queryToAdd.SQLExecId

                                                }, userId);



                                    _manageQueryRepository.ActivateQuery(new UpdateQueryStatusBindingModel

                                                {

                                                    DatabaseId = checkTargetDBId.DatabaseId,

                                                    SQLExecId = queryToAdd.SQLExecId,

                                                    NewStatusId = sttActive.StatusId

                                                }, userId);

                                    log.AppendLine(string.Format("Activated query {0}", procName));

                                }

                            }

                            catch (Exception ex)

                            {

                                // A single catch covers the view and query steps, so an error in
                                // view activation also skips the query's generation and
                                // activation. The copy itself stays committed.
                                _log.Error($"Error when trying to generate/activate query {procName}", ex);

                                log.AppendLine($"Error when trying to generate/activate query {procName}: {ex.Message}");

                            }



                            // Success line, which increments the shared counter.
                            log.AppendLine(string.Format("Copying query {0} to {1} [{2}/{3}]: SUCCESS", sourceProcName, procName, ++c, listQuerySource.Count()));

                        }

                        catch (Exception ex)

                        {

                            // Rolls back and detaches all tracked entries so the failed query's
                            // pending changes are not saved with the next one.
                            trans.Dispose();
                            foreach (var entry in context.ChangeTracker.Entries().ToList())
                            {
                                entry.State = EntityState.Detached;
                            }

                            log.AppendLine(string.Format("Copying query {0} to {1} [{2}/{3}]: FAILED", sourceProcName, procName, ++c, listQuerySource.Count()));

                            log.AppendLine(string.Format("Error detail: {0}", ex.Message));

                            // Status 0 marks a failed query copy.
                            listCloneResultItems.Add(new CloneResultItem

                            {

                                Source = sourceProcName,

                                Target = procName,

                                Status = 0

                            });

                            // Full exception to the file log.
                            _log.Error($"Error in copying query {sourceProcName}", ex);

                        }

                    }

                }

            }

            // One item per source query, in source order.
            return listCloneResultItems;

        }

        /// <summary>
        /// Builds the export file. Views are split into created and imported details through the
        /// view repository, and queries are loaded by id through the query repository. All details
        /// are requested with the model's DatabaseId. The three lists are serialized into one JSON
        /// object, encoded as UTF-8 and returned in base64.
        /// </summary>
        public ExportViewsAndQueriesViewModel ExportViewsAndQueriesMSSQL(ExportViewsAndQueriesBindingModel model, string userId)
        {
            try
            {
                List<GetCreatedViewDetailViewModel> listCreatedViews = new List<GetCreatedViewDetailViewModel>();
                List<GetImportedViewDetailViewModel> listImportedViews = new List<GetImportedViewDetailViewModel>();
                List<GetCreatedQueryDetailViewModel> listQueries = new List<GetCreatedQueryDetailViewModel>();
                ExportViewsAndQueriesViewModel vm = new ExportViewsAndQueriesViewModel();
                string userName = string.Empty;
                using (var context = _sQLServerPELRIMEXDbContext.Create())
                {
                    // The user's name is used in the file name.
                    var checkUser = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId);
                    userName = checkUser.UserName;
                    // View ids act as a filter, so unknown ids are skipped and repeated ids yield
                    // one view each. Query ids are looked up one by one, so repeated ids repeat.
                    // For example, ViewIds [5, 5, 9] gives two views and QueryIds [3, 3] gives two
                    // query entries.
                    List<tQQSQLView> listViews = context.tQQSQLViews
                        .Where(s => model.ViewIds.Contains(s.SQLViewId))
                        .ToList();
                    foreach (var view in listViews)
                    {
                        if (view.IsCreatedView == true)
                        {
                            // IsCreatedView equal to true selects the created-view detail. False
                            // or null selects the imported-view detail.
                            listCreatedViews.Add(_manageViewRepository.GetDetailCreatedView(view.SQLViewId, new CommonPELRIMEXRequestModel { DatabaseId = model.DatabaseId }, userId));
                        }
                        else
                        {
                            listImportedViews.Add(_manageViewRepository.GetDetailImportedView(view.SQLViewId, new CommonPELRIMEXRequestModel { DatabaseId = model.DatabaseId }, userId));
                        }
                    }



                    foreach (var queryId in model.QueryIds)
                    {
                        listQueries.Add(_manageQueryRepository.GetDetailCreatedQuery(queryId, new CommonPELRIMEXRequestModel { DatabaseId = model.DatabaseId }, userId));
                    }
                }

                // The expando gives the JSON three top-level keys named after these properties.
                dynamic obj = new ExpandoObject();
                obj.ListCreatedViews = listCreatedViews;
                obj.ListImportedViews = listImportedViews;
                obj.ListQueries = listQueries;
                var json = JsonConvert.SerializeObject(obj);
                vm.IsSucess = true;
                // JSON text encoded as UTF-8 bytes and then as base64, so it can be carried as a
                // string.
                vm.FileData = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                vm.FileType = "application/json";
                // The timestamp uses the "hh" format, a 12-hour clock with no AM/PM marker, so
                // morning and afternoon exports at the same clock time get the same digits.
                vm.FileName = string.Format("PELRIMEX_Export_{0}_by_{1}.json"
                                                , DateTime.Now.ToString("yyyy_MM_dd_hh_mm_ss"), userName);
                return vm;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
