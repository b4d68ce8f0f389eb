/*
 * Manages the target databases registered in tqqdatabases of the MySQL application store. The
 * role-guarded public methods check the caller's SettingsAdmin level through the utility wrapper,
 * then call a private MySQL routine; each routine creates and disposes its own context from the
 * factory. Creating a database runs license and server checks, grants access through the helper,
 * saves the row, links it to two query types and to the creating user, and then calls
 * pQQFillOutTableInformation. Deleting one clears its login history and calls
 * pQQRemoveViewAndQuery. Listing maps every row in memory before sorting, Dynamic LINQ filtering
 * and paging. GetAvailableDatabases reads schema names straight from a server using the
 * credentials supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Linq.Dynamic.Core;
using System.Configuration;
using System.Reflection;
using MySql.Data.MySqlClient;

using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Helpers;

namespace WelveRio.Models.Repository
{
    public class DatabaseRepositoryMySQL : DatabaseRepositoryBase
    {
        /// <summary>
        /// Creates the application's MySQL context. Each private routine below makes a fresh one in
        /// a using block, so no context outlives a call.
        /// </summary>
        private readonly IRepository.IMySQLEQQDbContext _mySQLEQQDbContext = null;
        /// <summary>
        /// Provides VerifyUserRole for the role gates and VerifyForeignKeys for the create path.
        /// </summary>
        private readonly IRepository.IUtilityWrapper _utilityWrapper = null;
        /// <summary>
        /// Asked only when a database would become active. A true answer stops the create or the
        /// update.
        /// </summary>
        private readonly WelveRio.Models.IRepository.ILicenseHelperWrapper _licenseHelperWrapper = null;
        /// <summary>
        /// Grants the supplied MySQL login access to a database before CreateDatabaseMySQL
        /// registers it.
        /// </summary>
        private readonly IRepositoryHelpers.IDatabaseRepositoryMySQLHelper _repositoryMySQLHelper = null;
        /// <summary>
        /// Runs the pQQ stored procedures that clear per-database data on delete and fill it on
        /// create.
        /// </summary>
        private readonly IRepositoryHelpers.IQueryExecutor _executor = null;

        public DatabaseRepositoryMySQL(
            IRepository.IMySQLEQQDbContext mySQLEQQDbContext,
            IRepository.IUtilityWrapper utilityWrapper,
            IRepository.ILicenseHelperWrapper licenseHelperWrapper,
            IRepositoryHelpers.IDatabaseRepositoryMySQLHelper repositoryMySQLHelper,
            IRepositoryHelpers.IQueryExecutor executor
            )
        {
            _mySQLEQQDbContext = mySQLEQQDbContext;
            _utilityWrapper = utilityWrapper;
            _licenseHelperWrapper = licenseHelperWrapper;
            _repositoryMySQLHelper = repositoryMySQLHelper;
            _executor = executor;
        }

        #region ====== Main Functions ======

        /// <summary>
        /// The checks run in a fixed order: SettingsAdmin at Use level, then the license limit,
        /// then the server instance. The first failure throws, so nothing is granted or saved
        /// unless all three pass.
        /// </summary>
        public override CreateDatabaseViewModel CreateDatabase(CreateDatabaseBindingModel model, string userId)
        {
            try
            {
                //Check roles
                //----------------------------------------------
                Constants.PELRIMEXRole requiredRole = Constants.PELRIMEXRole.SettingsAdmin;
                Constants.PELRIMEXPermissionLevel requiredPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                // A false answer becomes a message built from the role's enum description and the
                // level name, in the form "Requires role level '<description> - Use' for this
                // action."
                bool validRole = _utilityWrapper.VerifyUserRole(userId, requiredRole, requiredPermissionLevel);
                if (validRole == false)
                {
                    string desRole = Utility.GetEnumDescription(requiredRole);
                    string strErrMsg = string.Format("Requires role level '{0} - {1}' for this action.", desRole, requiredPermissionLevel.ToString());
                    throw new Exception(strErrMsg);
                }

                //Exceed the database limitation
                if (model.IsActive == true && !model.Database.Equals("PELRIMEXDemo"))
                {
                    // Only an active new row that is not the PELRIMEXDemo database counts against
                    // the license. An inactive row, or the demo database, never triggers this
                    // query.
                    bool result = _licenseHelperWrapper.IsExceedDatabase();
                    if (result)
                        throw new Exception("Number of active databases is exceeded license limitation.");
                }

                // Comparison ignores surrounding spaces and case, so " Srv:3306 " matches
                // "srv:3306".
                if (!model.UsingServerInstance.Trim().ToUpper().Equals(model.ServerInstance.Trim().ToUpper()))
                {
                    // Reached when the requested instance differs from the one the caller is
                    // using, so databases can only be added on that server.
                    throw new Exception($"You only can access to databases on {model.UsingServerInstance} server.");
                }

                // Everything after the checks, including the permission grant and the inserts,
                // happens in CreateDatabaseMySQL.
                return CreateDatabaseMySQL(model, userId);
            }
            catch (Exception)
            {
                // A bare throw rethrows the same exception with its original stack; this try adds
                // no handling of its own.
                throw;
            }
        }

        /// <summary>
        /// Requires SettingsAdmin at Use level. The catch below turns a MySQL foreign key error
        /// raised during deletion into a readable message.
        /// </summary>
        public override BooleanViewModel DeleteDatabase(DeleteDatabaseBindingModel model, string userId)
        {
            try
            {
                //Check roles
                //----------------------------------------------
                Constants.PELRIMEXRole requiredRole = Constants.PELRIMEXRole.SettingsAdmin;
                Constants.PELRIMEXPermissionLevel requiredPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool validRole = _utilityWrapper.VerifyUserRole(userId, requiredRole, requiredPermissionLevel);
                if (validRole == false)
                {
                    string desRole = Utility.GetEnumDescription(requiredRole);
                    string strErrMsg = string.Format("Requires role level '{0} - {1}' for this action.", desRole, requiredPermissionLevel.ToString());
                    throw new Exception(strErrMsg);
                }

                // Errors from the login history removal or from the stored procedure reach the
                // catch below.
                return DeleteDatabaseMySQL(model, userId);
            }
            catch (Exception ex)
            {
                // EF wraps provider errors two levels deep, so only the innermost exception
                // carries the server error number; 1451 is the MySQL foreign key violation
                // number (a parent row still referenced).
                if (ex.InnerException != null && ex.InnerException.InnerException != null
                    && ex.InnerException.InnerException is MySqlException)
                {
                    // Any other MySqlException, and any non-MySqlException, is rethrown unchanged with
                    // its original stack.
                    if (((MySqlException)ex.InnerException.InnerException).Number == 1451)
                        throw new Exception("You cannot delete this record because it is used in other places.");
                    else
                        throw;
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// Has no role check and takes no user, so any caller holding an id can read the mapped
        /// row.
        /// </summary>
        public override GetDatabaseViewModel GetDatabaseForAnonymous(int Id)
        {
            try
            {
                return GetDatabaseForAnonymousMySQL(Id);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A null or empty userId skips the role check; otherwise View level is enough. GetAll
        /// returns every row as a single page, and any other request goes through sorting,
        /// filtering and paging.
        /// </summary>
        public override GetDatabasesViewModel GetDatabases(QueryModel model, string userId)
        {
            try
            {
                //Check role
                if (!string.IsNullOrEmpty(userId))
                {
                    //Requires role
                    Constants.PELRIMEXRole requiredRole = Constants.PELRIMEXRole.SettingsAdmin;
                    Constants.PELRIMEXPermissionLevel requiredPermissionLevel = Constants.PELRIMEXPermissionLevel.View;
                    bool validRole = _utilityWrapper.VerifyUserRole(userId, requiredRole, requiredPermissionLevel);
                    if (validRole == false)
                    {
                        string desRole = Utility.GetEnumDescription(requiredRole);
                        string strErrMsg = string.Format("Requires role level '{0} - {1}' for this action.", desRole, requiredPermissionLevel.ToString());
                        throw new Exception(strErrMsg);
                    }
                }

                if (model.GetAll)
                {
                    return GetAllDatabasesMySQL();
                }
                else
                {
                    return GetDatabasesMySQL(model, userId);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// No role check. Returns the distinct server instances of active databases.
        /// </summary>
        public override GetServerInstancesViewModel GetServerInstances()
        {
            try
            {
                return GetServerInstancesMySQL();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Connects straight to the server named in the model, using the user and password the
        /// model carries. It bypasses both the application store and any role check.
        /// </summary>
        public override List<AvailableDatabaseSchema> GetAvailableDatabases(GetAvailableDatabasesBindingModel model)
        {
            try
            {
                // Parse server:port; a missing or non-numeric port falls back to 3306, the MySQL
                // default.
                var parts = model.ServerInstance.Split(':');
                var host = parts[0];
                // "db1:3307" gives host db1 and port 3307. "db1" or "db1:abc" gives port 3306.
                // Only the first two parts are read, so "db1:3307:x" still gives port 3307.
                var port = parts.Length > 1 && uint.TryParse(parts[1], out var p) ? p : 3306u;

                // No database is named in the connection string, so the connection is to the
                // server itself, which is enough to read INFORMATION_SCHEMA.
                var builder = new MySqlConnectionStringBuilder
                {
                    Server = host,
                    Port = port,
                    UserID = model.SQLServerUser,
                    Password = model.SQLServerPassword
                };

                var result = new List<AvailableDatabaseSchema>();

                using (var conn = new MySqlConnection(builder.ConnectionString))
                {
                    // A failed open, such as a wrong password or an unreachable host, throws and
                    // is rethrown unchanged by the catch.
                    conn.Open();

                    // In MySQL a database is a schema, so each one is listed with itself as its
                    // schema. The server's own schemas and the application's EQQuery are left out.
                    string query = @"SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA
                                    WHERE SCHEMA_NAME NOT IN ('information_schema', 'mysql', 'performance_schema', 'sys', 'eqquery')
                                    ORDER BY SCHEMA_NAME";

                    using (var cmd = new MySqlCommand(query, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The schema name fills both Database and Schema of the result.
                            string databaseName = reader["SCHEMA_NAME"].ToString();
                            result.Add(new AvailableDatabaseSchema
                            {
                                Database = databaseName,
                                Schema = databaseName
                            });
                        }
                    }
                }

                // An empty list means the server holds no schemas other than the excluded ones.
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Requires SettingsAdmin at View level, which is lower than the Use level needed to
        /// create, update or delete.
        /// </summary>
        public override GetDatabaseViewModel GetSettingDatabase(int Id, string userId)
        {
            try
            {
                //Check role
                //Requires role
                Constants.PELRIMEXRole requiredRole = Constants.PELRIMEXRole.SettingsAdmin;
                Constants.PELRIMEXPermissionLevel requiredPermissionLevel = Constants.PELRIMEXPermissionLevel.View;
                bool validRole = _utilityWrapper.VerifyUserRole(userId, requiredRole, requiredPermissionLevel);
                if (validRole == false)
                {
                    string desRole = Utility.GetEnumDescription(requiredRole);
                    string strErrMsg = string.Format("Requires role level '{0} - {1}' for this action.", desRole, requiredPermissionLevel.ToString());
                    throw new Exception(strErrMsg);
                }

                return GetSettingDatabaseMySQL(Id, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Requires SettingsAdmin at Use level. UpdateDatabaseMySQL changes only the row's active
        /// flag.
        /// </summary>
        public override BooleanViewModel UpdateDatabase(UpdateDatabaseBindingModel model, string userId)
        {
            try
            {
                //Check roles
                //----------------------------------------------
                Constants.PELRIMEXRole requiredRole = Constants.PELRIMEXRole.SettingsAdmin;
                Constants.PELRIMEXPermissionLevel requiredPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                bool validRole = _utilityWrapper.VerifyUserRole(userId, requiredRole, requiredPermissionLevel);
                if (validRole == false)
                {
                    string desRole = Utility.GetEnumDescription(requiredRole);
                    string strErrMsg = string.Format("Requires role level '{0} - {1}' for this action.", desRole, requiredPermissionLevel.ToString());
                    throw new Exception(strErrMsg);
                }

                return UpdateDatabaseMySQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region ======= Database-specific Functions =======

        /// <summary>
        /// Groups active rows by ServerInstance, keeps one row per group and returns the instance
        /// names sorted: active rows on A, B and A give ["A", "B"]. An instance whose databases are
        /// all inactive is not listed.
        /// </summary>
        private GetServerInstancesViewModel GetServerInstancesMySQL()
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                //Get distinct server instance
                var disDatabase = context.tqqdatabases.Where(s => s.IsActive)
                                    .GroupBy(s => s.ServerInstance)
                                    .Select(s => s.FirstOrDefault())
                                    .OrderBy(s => s.ServerInstance)
                                    .Select(f => f.ServerInstance).ToList<string>();

                List<GetServerInstanceViewModel> listServerInstance = new List<GetServerInstanceViewModel>();
                foreach (var item in disDatabase)
                {
                    listServerInstance.Add(new GetServerInstanceViewModel { ServerInstance = item });
                }

                GetServerInstancesViewModel result = new GetServerInstancesViewModel { Data = listServerInstance };
                return result;
            }
        }

        /// <summary>
        /// Steps run in order: find the row, refuse if it is the caller's current database, remove
        /// its login history, run pQQRemoveViewAndQuery, then look the row up again. Success is
        /// true only when the row is no longer found.
        /// </summary>
        private BooleanViewModel DeleteDatabaseMySQL(DeleteDatabaseBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                var MyDatabase = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault<tqqdatabase>();
                if (MyDatabase == null)
                {
                    string strErrMsg = string.Format("{0} is not found.", "tQQDatabase");
                    throw new Exception(strErrMsg);
                }

                //check current db is used by users?
                if (model.DatabaseId == model.UsingDatabaseId)
                {
                    // UsingDatabaseId comes from the request model, so this check covers only the
                    // database the caller reports as in use.
                    throw new Exception("Cannot delete database that you are using.");
                }

                //Remove loginhistory by Database
                var loginHistories = context.tqqloginhistories.Where(a => a.DatabaseId == MyDatabase.DatabaseId).ToList<tqqloginhistory>();
                context.tqqloginhistories.RemoveRange(loginHistories);
                // The login history removal is saved on its own before the procedure runs, so a
                // later failure of the procedure does not bring those rows back.
                context.SaveChanges();

                //Remove conllection tables
                string spQueryCredential = string.Format("call {0}(@MyDatabaseId)", "pQQRemoveViewAndQuery");

                MySqlParameter[] p =
                {
                    new MySqlParameter { ParameterName = "@MyDatabaseId", Value = MyDatabase.DatabaseId }
                };
                // The database id is the procedure's only argument, passed as a MySqlParameter
                // rather than placed in the SQL text.
                List<object> result = _executor.ExecuteStoredProcedure<object>(spQueryCredential, p);

                //check this record is deleted
                bool success = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault<tqqdatabase>() == null;
                // The re-query goes to the database, so it sees a removal made by the procedure
                // even though this context loaded the row earlier.
                return new BooleanViewModel(success);
            }
        }

        /// <summary>
        /// Only IsActive is copied from the model. Deactivating the caller's current database is
        /// refused, and activating an inactive non-demo database is checked against the license.
        /// </summary>
        private BooleanViewModel UpdateDatabaseMySQL(UpdateDatabaseBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                tqqdatabase entity = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault<tqqdatabase>();
                if (entity == null)
                {
                    string strErrMsg = string.Format("{0} is not found.", "tQQDatabase");
                    throw new Exception(strErrMsg);
                }

                //Cannot deactivate this db as it is using for current session
                if (entity.IsActive && !model.IsActive)
                {
                    // Applies only to an active-to-inactive change; deactivating any other
                    // database passes.
                    if (model.DatabaseId == model.UsingDatabaseId)
                        throw new Exception("Cannot deactivate database that you are using.");
                }

                //Exceed the database limitation
                if (!entity.IsActive && model.IsActive && !entity.Database.Equals("PELRIMEXDemo"))
                {
                    // Asked only on an inactive-to-active change, so saving a row that is already
                    // active never checks the license.
                    var result = _licenseHelperWrapper.IsExceedDatabase();
                    if (result)
                        throw new Exception("Number of active databases is exceeded license limitation.");
                }

                entity.IsActive = model.IsActive;
                context.tqqdatabases.Attach(entity);
                // The entity was loaded by this context and is already tracked. Setting the state
                // to Modified marks every property as modified, so the UPDATE writes all columns,
                // not only IsActive.
                context.Entry(entity).State = System.Data.Entity.EntityState.Modified;

                // True when SaveChanges reports at least one affected entry.
                return new BooleanViewModel(context.SaveChanges() > 0);
            }
        }

        /// <summary>
        /// Order matters. The duplicate check, permission grant and query type lookup come first.
        /// The row is then saved so it gets its DatabaseId, the type links and the user link are
        /// saved second, and pQQFillOutTableInformation runs last.
        /// </summary>
        private CreateDatabaseViewModel CreateDatabaseMySQL(CreateDatabaseBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                // Duplicate check is on the exact server instance and database strings, so
                // "srv:3306" and "srv" count as different.
                if (context.tqqdatabases.Where(e => e.ServerInstance.Equals(model.ServerInstance) && e.Database.Equals(model.Database)).ToList().AsEnumerable().Count() > 0)
                {
                    // Thrown before the grant, so a duplicate request changes nothing.
                    throw new Exception("Database is already existing. Please choose another one.");
                }

                // Parse server:port
                string[] serverInstancePair = model.ServerInstance.Split(':');
                // Split always returns at least one element, so server is the text before the
                // first colon: "srv:3306" gives server "srv" and port "3306". The port stays a
                // string and is not checked as a number here.
                string server = serverInstancePair.Length > 0 ? serverInstancePair[0] : string.Empty;
                // Without a port the MySQL default 3306 is used.
                string port = serverInstancePair.Length > 1 ? serverInstancePair[1] : "3306";

                // The grant comes before anything is saved and is not undone if a later step
                // throws.
                _repositoryMySQLHelper.GrantPermissionToMySQLDatabase(server, port, model.Database, model.SQLServerUser, model.SQLServerPassword);

                tqqdatabase newDatabase = new tqqdatabase();
                // Both query type rows, "Who or What" and "Data Audit", must exist, because the
                // new database is linked to each of them below.
                tqqtypequery whoWhatType = context.tqqtypequeries.Where(e => e.QuickQueryType.Equals("Who or What")).FirstOrDefault();
                tqqtypequery dataAuditType = context.tqqtypequeries.Where(e => e.QuickQueryType.Equals("Data Audit")).FirstOrDefault();

                if (whoWhatType == null || dataAuditType == null)
                {
                    string strErrMsg = string.Format("{0} is not found.", "tQQTypeQueries");
                    throw new Exception(strErrMsg);
                }

                newDatabase.ServerInstance = model.ServerInstance;
                newDatabase.Database = model.Database;
                // A MySQL database is its own schema.
                newDatabase.Schema = model.Database;
                newDatabase.IsActive = model.IsActive;

                context.tqqdatabases.Add(newDatabase);
                // This first save inserts the row so the store assigns the DatabaseId that the
                // links below need.
                context.SaveChanges();

                // Reads the saved row back by its database and instance strings; its DatabaseId
                // keys both query type links.
                tqqdatabase foundDatabase = context.tqqdatabases.FirstOrDefault(db => db.Database == model.Database && db.ServerInstance == model.ServerInstance);

                context.tqqtypequerybydatabases.Add(new tqqtypequerybydatabase { DatabaseId = foundDatabase.DatabaseId, QuickQueryTypeKey = whoWhatType.QuickQueryTypeKey });
                context.tqqtypequerybydatabases.Add(new tqqtypequerybydatabase { DatabaseId = foundDatabase.DatabaseId, QuickQueryTypeKey = dataAuditType.QuickQueryTypeKey });

                //Verify foreign key
                List<KeyWithTwoValuesPair> listKeys = new List<KeyWithTwoValuesPair>();
                // The user id is checked against tqqaspnetusers.Id and the new id against
                // tqqdatabase.DatabaseId. The text id is marked for quote wrapping and the numeric
                // id is not.
                listKeys.Add(new KeyWithTwoValuesPair { Key = "tqqaspnetusers", Value1 = "Id", Value2 = userId, ValueQuoteWrap = true });
                listKeys.Add(new KeyWithTwoValuesPair { Key = "tqqdatabase", Value1 = "DatabaseId", Value2 = newDatabase.DatabaseId.ToString(), ValueQuoteWrap = false });

                List<string> foreignKeyList = _utilityWrapper.VerifyForeignKeys(listKeys);
                if (foreignKeyList.Count > 0)
                {
                    // When this throws, the database row has already been saved by the first
                    // SaveChanges, while the pending type links and user link are never saved.
                    string errMsg = string.Format("Foreign Key(s) does not exist: {0}", String.Join(", ", foreignKeyList));
                    throw new Exception(errMsg);
                }

                // Links the creating user to the new database in tqquserdatabase.
                tqquserdatabase dtb = new tqquserdatabase();
                dtb.DatabaseId = newDatabase.DatabaseId;
                dtb.UserId = userId;
                context.tqquserdatabases.Add(dtb);

                // Saves the two type links and the user link together.
                context.SaveChanges();

                // Records the tables and columns of the new database (tqqtable, tqqtablecolumn).
                MySqlParameter[] p =
                {
                    new MySqlParameter { ParameterName = "@ServerInstance", Value = model.ServerInstance },
                    new MySqlParameter { ParameterName = "@DatabaseName", Value = model.Database }
                };
                // Runs after both saves so the procedure finds the new row. It receives the
                // instance and database names rather than the id.
                _executor.ExecuteNonQuery("call pQQFillOutTableInformation(@ServerInstance, @DatabaseName);", p);

                // newDatabase.DatabaseId was filled in by the first SaveChanges.
                return new CreateDatabaseViewModel { DatabaseId = newDatabase.DatabaseId };
            }
        }

        /// <summary>
        /// Loads every tqqdatabases row and maps it with AutoMapper, then sorts, filters and pages
        /// the list in memory.
        /// </summary>
        private GetDatabasesViewModel GetDatabasesMySQL(QueryModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                IQueryable<tqqdatabase> query = context.tqqdatabases.AsQueryable<tqqdatabase>();

                // Convert to list to query again with Dynamic Query.
                List<GetDatabaseViewModel> result = query.AsEnumerable<tqqdatabase>()
                                    .Select(f => AutoMapper.Mapper.Map<GetDatabaseViewModel>(f)).ToList<GetDatabaseViewModel>();

                // With no Order, the list is sorted by DatabaseId. The field name "UserName"
                // selects ordering by the user's login history; any other field goes through
                // GetOrderingExpression into a Dynamic LINQ OrderBy.
                if (model.Order != null)
                {
                    //Check whether requesting last login first
                    if (model.Order.FieldName == "UserName")
                    {
                        // Any exception in this lookup is swallowed and the list keeps the order
                        // in which it was loaded. An unknown user name also leaves it unsorted.
                        try
                        {
                            // For this field, Order.Type holds a user name rather than a sort
                            // direction.
                            string username = model.Order.Type;
                            // Get the userId
                            var user = context.tqqaspnetusers.Where(s => s.UserName == username).FirstOrDefault();
                            if (user != null)
                            {
                                var existingDatabases = context.tqqloginhistories
                                                            .Where(s => s.UserId == user.Id)
                                                            .GroupBy(s => s.DatabaseId)
                                                            .Select(s => new { DatabaseId = s.Key, Frequence = s.Count() });

                                // The database ids from the user's login history, least used
                                // first. With logins to database 5 three times and database 2
                                // once, the list is [2, 5].
                                List<int> listDBsHistory = existingDatabases.OrderBy(s => s.Frequence).Select(s => s.DatabaseId).ToList<int>();

                                // Sorting by descending index puts the most used first: 5 has
                                // index 1 and 2 has index 0. Every database never logged into has
                                // index -1 and comes last.
                                result = result.OrderByDescending(s => listDBsHistory.IndexOf(s.DatabaseId)).ToList<GetDatabaseViewModel>();
                            }
                        }
                        catch
                        {

                        }
                    }
                    else
                        result = result.AsQueryable().OrderBy(GetOrderingExpression(model.Order.FieldName, model.Order.Type)).ToList<GetDatabaseViewModel>();
                }
                else
                    result = result.OrderBy(s => s.DatabaseId).ToList<GetDatabaseViewModel>();


                // Filters with an empty FilterValue are skipped. The rest become Dynamic LINQ
                // conditions through Utility.GetWhereConditionString and are joined with AND, so
                // two filters give "<first> AND <second>".
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    //Combine filters into one.
                    List<string> filterFinalList = new List<string>();
                    foreach (FilterModel filter in model.Filters)
                    {
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            string filterString = Utility.GetWhereConditionString(typeof(GetDatabaseViewModel), filter.FieldName, filter.FilterValue, filter.Comparision);
                            filterFinalList.Add(filterString);
                        }
                    }

                    if (filterFinalList.Count > 0)
                    {
                        if (filterFinalList.Count > 1)
                        {
                            string totalFilter = String.Join(" AND ", filterFinalList);
                            result = result.AsQueryable().Where(totalFilter).ToList<GetDatabaseViewModel>();
                        }
                        else
                        {
                            result = result.AsQueryable().Where(filterFinalList[0]).ToList<GetDatabaseViewModel>();
                        }
                    }
                }

                // Counted after filtering and before paging. With Page 3 and Count 20, the next
                // step skips 40 rows and keeps up to 20.
                int totalItemCount = result.Count<GetDatabaseViewModel>();

                //Paging
                result = result.Skip((model.Page - 1) * model.Count).Take(model.Count).ToList<GetDatabaseViewModel>();

                GetDatabasesViewModel resultMain = new GetDatabasesViewModel
                {
                    Data = result,
                    ItemPerPage = model.Count,
                    TotalItems = totalItemCount,
                    CurrentPage = model.Page,
                };
                return resultMain;
            }
        }

        /// <summary>
        /// Returns every row sorted by DatabaseId as one page, with ItemPerPage and TotalItems both
        /// equal to the row count. An empty table gives zero for both.
        /// </summary>
        private GetDatabasesViewModel GetAllDatabasesMySQL()
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                List<GetDatabaseViewModel> result = context.tqqdatabases.AsEnumerable<tqqdatabase>()
                                    .Select(f => AutoMapper.Mapper.Map<GetDatabaseViewModel>(f)).ToList<GetDatabaseViewModel>();

                result = result.OrderBy(s => s.DatabaseId).ToList<GetDatabaseViewModel>();

                GetDatabasesViewModel resultMain = new GetDatabasesViewModel
                {
                    Data = result,
                    ItemPerPage = result.Count,
                    TotalItems = result.Count,
                    CurrentPage = 1,
                };
                return resultMain;
            }
        }

        /// <summary>
        /// There is no role check here or in its caller. A missing id throws a not-found error.
        /// </summary>
        private GetDatabaseViewModel GetDatabaseForAnonymousMySQL(int Id)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                tqqdatabase entity = context.tqqdatabases.Where(s => s.DatabaseId == Id).FirstOrDefault<tqqdatabase>();
                if (entity == null)
                {
                    string strErrMsg = string.Format("{0} is not found.", "tQQDatabases");
                    throw new Exception(strErrMsg);
                }

                GetDatabaseViewModel result = AutoMapper.Mapper.Map<GetDatabaseViewModel>(entity);
                result.SQLServerUser = "root"; //Always return root
                return result;
            }
        }

        /// <summary>
        /// Same lookup and result as GetDatabaseForAnonymousMySQL; GetSettingDatabase has already
        /// done the View role check.
        /// </summary>
        private GetDatabaseViewModel GetSettingDatabaseMySQL(int Id, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                tqqdatabase entity = context.tqqdatabases.Where(s => s.DatabaseId == Id).FirstOrDefault<tqqdatabase>();
                if (entity == null)
                {
                    string strErrMsg = string.Format("{0} is not found.", "tQQDatabases");
                    throw new Exception(strErrMsg);
                }

                GetDatabaseViewModel result = AutoMapper.Mapper.Map<GetDatabaseViewModel>(entity);
                result.SQLServerUser = "root"; //Always return root
                return result;
            }
        }

        #endregion

        #region ======= Shared functions ========

        /// <summary>
        /// Accepts only a public instance property of GetDatabaseViewModel, matched ignoring case,
        /// and a direction from the list. That way only a real property name and a known keyword
        /// reach the Dynamic LINQ string. ("serverinstance", " DESC ") gives "ServerInstance DESC";
        /// an unknown field, or a direction such as "up", throws.
        /// </summary>
        private static string GetOrderingExpression(string fieldName, string direction)
        {
            PropertyInfo property = string.IsNullOrWhiteSpace(fieldName) ? null
                : typeof(GetDatabaseViewModel).GetProperty(fieldName.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
                throw new Exception(string.Format("Cannot sort by '{0}'.", fieldName));

            string dir = (direction ?? string.Empty).Trim();
            string[] directions = { "", "asc", "ascending", "desc", "descending" };
            if (!directions.Contains(dir, StringComparer.OrdinalIgnoreCase))
                throw new Exception(string.Format("Invalid sort direction '{0}'.", direction));

            // Trim drops the trailing space when the direction is empty, so ("Database", null)
            // gives "Database", which Dynamic LINQ sorts ascending.
            return (property.Name + " " + dir).Trim();
        }

        #endregion

        #region ======= Database Maintenance =======

        /// <summary>
        /// Uses neither the model nor the user and reads no database. It always returns one check
        /// marked passed, not fixed and not applicable, with AllPassed true and FixedCount 0.
        /// </summary>
        public override MaintainDbPermissionsViewModel MaintainDbPermissions(MaintainDbPermissionsBindingModel model, string userId)
        {
            // Maintain DB Permissions is SQL Server specific
            var result = new MaintainDbPermissionsViewModel
            {
                Checks = new List<DbPermissionCheckResult>(),
                AllPassed = true,
                FixedCount = 0
            };

            result.Checks.Add(new DbPermissionCheckResult
            {
                Check = "PELRIMEXLogin permissions check",
                Passed = true,
                Fixed = false,
                Note = "Not applicable for MySQL installations."
            });

            return result;
        }

        #endregion

    }
}
