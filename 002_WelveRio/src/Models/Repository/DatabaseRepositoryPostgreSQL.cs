/*
 * Keeps the application's list of registered PostgreSQL databases: it lists, reads, creates,
 * activates or deactivates and deletes rows in tQQDatabases, and it finds the databases and
 * schemas on a server. Each public override first checks the caller's role through the utility
 * wrapper. It then passes control to a private ...PostgreSQL method, which opens its own context
 * from the injected factory and disposes it before returning. Creation runs the longest chain: a
 * duplicate check, a permission grant through the helper, inserting the database row and its link
 * rows, then a setup function and a table-information procedure run through the query executor.
 * Discovery and the connection checks skip the context and open Npgsql connections directly, using
 * a "host:port" string and the caller's credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using System.Linq.Dynamic.Core;
using System.Configuration;
using System.Reflection;
using Npgsql;

using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Helpers;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Each public member overrides DatabaseRepositoryBase. Role checks, license checks and input
    /// checks live in the public methods and the private methods do the data work, so new callers
    /// should go through the public ones to keep those checks.
    /// </summary>
    public class DatabaseRepositoryPostgreSQL : DatabaseRepositoryBase
    {
        /// <summary>
        /// Factory for the EF context. Every data method calls Create() inside a using block, so no
        /// context or tracked entity survives between calls.
        /// </summary>
        private readonly IRepository.IPostgreSQLEQQDbContext _postgreSQLEQQDbContext = null;
        /// <summary>
        /// Supplies role verification and foreign-key verification. In the public methods, role
        /// checks run before any data work.
        /// </summary>
        private readonly IRepository.IUtilityWrapper _utilityWrapper = null;
        /// <summary>
        /// Asked whether one more active database would exceed the license limit, both on create
        /// and on reactivation.
        /// </summary>
        private readonly WelveRio.Models.IRepository.ILicenseHelperWrapper _licenseHelperWrapper = null;
        /// <summary>
        /// Performs the permission grant during creation, before any row is written.
        /// </summary>
        private readonly IRepositoryHelpers.IDatabaseRepositoryPostgreSQLHelper _repositoryPostgreSQLHelper = null;
        /// <summary>
        /// Runs the raw SQL calls (procedures and functions) that go around the EF context.
        /// </summary>
        private readonly IRepositoryHelpers.IQueryExecutor _executor = null;

        /// <summary>
        /// The five dependencies are stored as given and not checked for null here, so a null one
        /// only shows up when a method that uses it runs.
        /// </summary>
        public DatabaseRepositoryPostgreSQL(
            IRepository.IPostgreSQLEQQDbContext postgreSQLEQQDbContext,
            IRepository.IUtilityWrapper utilityWrapper,
            IRepository.ILicenseHelperWrapper licenseHelperWrapper,
            IRepositoryHelpers.IDatabaseRepositoryPostgreSQLHelper repositoryPostgreSQLHelper,
            IRepositoryHelpers.IQueryExecutor executor
            )
        {
            _postgreSQLEQQDbContext = postgreSQLEQQDbContext;
            _utilityWrapper = utilityWrapper;
            _licenseHelperWrapper = licenseHelperWrapper;
            _repositoryPostgreSQLHelper = repositoryPostgreSQLHelper;
            _executor = executor;
        }

        #region ====== Main Functions ======

        /// <summary>
        /// Runs three checks in order before creating. The caller needs SettingsAdmin at Use level,
        /// activating a database other than PELRIMEXDemo must not exceed the license limit, and the
        /// target server must match the server the caller is working on. A new database that starts
        /// inactive skips the license check. The catch only rethrows, so exceptions reach the
        /// caller unchanged.
        /// </summary>
        public override CreateDatabaseViewModel CreateDatabase(CreateDatabaseBindingModel model, string userId)
        {
            try
            {
                //Check roles
                //----------------------------------------------
                Constants.PELRIMEXRole requiredRole = Constants.PELRIMEXRole.SettingsAdmin;
                Constants.PELRIMEXPermissionLevel requiredPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                // VerifyUserRole gives the verdict. On false, the message is built from the role's
                // enum description and the level name, so here it ends in "- Use".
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
                    // Only reached when the new row will be active and its name is not
                    // PELRIMEXDemo. Equals is an ordinal compare, so "pelrimexdemo" is still
                    // counted against the license.
                    bool result = _licenseHelperWrapper.IsExceedDatabase();
                    if (result)
                        throw new Exception("Number of active databases is exceeded license limitation.");
                }

                // Both names are trimmed and upper-cased before comparing, so " db1:5432" matches
                // "DB1:5432". "db1" does not match "db1:5432", because the port is part of the
                // text. A null on either side throws before the compare.
                if (!model.UsingServerInstance.Trim().ToUpper().Equals(model.ServerInstance.Trim().ToUpper()))
                {
                    throw new Exception($"You only can access to databases on {model.UsingServerInstance} server.");
                }

                // Reached only after all three checks pass.
                return CreateDatabasePostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Requires SettingsAdmin at Use level, then delegates. The catch below only rewrites one
        /// specific nested error.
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

                return DeleteDatabasePostgreSQL(model, userId);
            }
            catch (Exception ex)
            {
                // Looks two InnerException levels down. If that exception is a SqlException with
                // Number 547, it is replaced by a plain "in use" message. Every other exception,
                // including one with a shorter chain, is rethrown as is.
                if (ex.InnerException != null && ex.InnerException.InnerException != null
                    && ex.InnerException.InnerException is SqlException)
                {
                    if (((SqlException)ex.InnerException.InnerException).Number == 547)
                        throw new Exception("You cannot delete this record because it is used in other places.");
                    else
                        throw;
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// No role check here: any caller can read a single database by id. The returned model
        /// always carries "root" as the user name.
        /// </summary>
        public override GetDatabaseViewModel GetDatabaseForAnonymous(int Id)
        {
            try
            {
                return GetDatabaseForAnonymousPostgreSQL(Id);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The role check runs only when userId is non-empty, so a null or empty id reads the list
        /// without one. With an id, SettingsAdmin at View level is required. GetAll bypasses
        /// sorting, filtering and paging.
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

                // GetAll ignores Order, Filters, Page and Count.
                if (model.GetAll)
                {
                    return GetAllDatabasesPostgreSQL();
                }
                else
                {
                    return GetDatabasesPostgreSQL(model, userId);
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
                return GetServerInstancesPostgreSQL();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists every database and schema pair on a server with the caller's credentials rather
        /// than the application's context. It connects to the "postgres" database and reads the
        /// non-template database names. For each name it opens a second connection to read that
        /// database's schemas, so a server with N databases costs N+1 connections. A database whose
        /// schemas cannot be read, or that has none left after filtering, adds no pairs.
        /// </summary>
        public override List<AvailableDatabaseSchema> GetAvailableDatabases(GetAvailableDatabasesBindingModel model)
        {
            try
            {
                // Parse server:port
                var parts = model.ServerInstance.Split(':');
                // "db1:6543" gives host db1 and port 6543. "db1" and "db1:abc" both fall back to
                // 5432, PostgreSQL's default port. Any text after a second colon is ignored.
                var host = parts[0];
                var port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 5432;

                // The database is fixed to "postgres" because only pg_database is read on this
                // connection.
                var builder = new NpgsqlConnectionStringBuilder
                {
                    Host = host,
                    Port = port,
                    Username = model.SQLServerUser,
                    Password = model.SQLServerPassword,
                    Database = "postgres"
                };

                var result = new List<AvailableDatabaseSchema>();

                using (var conn = new NpgsqlConnection(builder.ConnectionString))
                {
                    conn.Open();

                    // Template databases and "postgres" itself are left out. Names come back
                    // sorted, so the pairs are grouped by database in name order.
                    string query = @"SELECT datname FROM pg_database 
                                    WHERE datistemplate = false 
                                    AND datname NOT IN ('postgres') 
                                    ORDER BY datname";

                    using (var cmd = new NpgsqlCommand(query, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string databaseName = reader["datname"].ToString();

                            // Get all schemas for this database
                            var schemas = GetPostgreSQLSchemas(model.ServerInstance, model.SQLServerUser, model.SQLServerPassword, databaseName);

                            foreach (var schemaName in schemas)
                            {
                                result.Add(new AvailableDatabaseSchema
                                {
                                    Database = databaseName,
                                    Schema = schemaName
                                });
                            }
                        }
                    }
                }

                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the user schemas of one database, or an empty list on any failure. A bad
        /// connection, missing rights or a failed query all land in the empty catch, so callers
        /// cannot tell "no schemas" from "no access".
        /// </summary>
        private List<string> GetPostgreSQLSchemas(string serverInstance, string username, string password, string databaseName)
        {
            var schemas = new List<string>();
            try
            {
                // Parse server:port
                var parts = serverInstance.Split(':');
                var host = parts[0];
                // Same parsing as in GetAvailableDatabases: no colon or a non-numeric port means
                // 5432.
                var port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 5432;

                var builder = new NpgsqlConnectionStringBuilder
                {
                    Host = host,
                    Port = port,
                    Username = username,
                    Password = password,
                    Database = databaseName
                };

                using (var conn = new NpgsqlConnection(builder.ConnectionString))
                {
                    conn.Open();

                    // Leaves out the system schemas and, through the LIKE pattern, the temporary
                    // schemas. Results are sorted by name.
                    string query = @"SELECT schema_name FROM information_schema.schemata
                                         WHERE schema_name NOT IN ('pg_catalog', 'information_schema', 'pg_toast', 'pg_temp_1')
                                         AND schema_name NOT LIKE 'pg_temp_%'
                                         ORDER BY schema_name";

                    using (var cmd = new NpgsqlCommand(query, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Names are added one by one, so a failure part-way through the read
                        // returns the names already added.
                        while (reader.Read())
                        {
                            schemas.Add(reader["schema_name"].ToString());
                        }
                    }
                }
            }
            catch
            {
                // Skip databases we can't access
            }
            return schemas;
        }

        /// <summary>
        /// Same lookup as the anonymous read, but the caller must hold SettingsAdmin at View level.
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

                return GetSettingDatabasePostgreSQL(Id, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Requires SettingsAdmin at Use level. The rules about the active state are checked in
        /// UpdateDatabasePostgreSQL against the stored row, not the model.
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

                return UpdateDatabasePostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region ======= Database-specific Functions =======

        /// <summary>
        /// Groups the active rows by ServerInstance, keeps one name per group and sorts the names.
        /// For example, active rows on "a:5432", "b:5432" and "a:5432" give ["a:5432", "b:5432"].
        /// Inactive rows never add a server.
        /// </summary>
        private GetServerInstancesViewModel GetServerInstancesPostgreSQL()
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                //Get distinct server instance
                var disDatabase = context.tQQDatabases.Where(s => s.IsActive)
                                    .GroupBy(s => s.ServerInstance)
                                    .Select(s => s.FirstOrDefault())
                                    .OrderBy(s => s.ServerInstance)
                                    .Select(f => f.ServerInstance).ToList<string>();

                List<GetServerInstanceViewModel> listServerInstance = new List<GetServerInstanceViewModel>();
                // Each distinct name becomes one view model, in the sorted order.
                foreach (var item in disDatabase)
                {
                    listServerInstance.Add(new GetServerInstanceViewModel { ServerInstance = item });
                }

                GetServerInstancesViewModel result = new GetServerInstancesViewModel { Data = listServerInstance };
                return result;
            }
        }

        /// <summary>
        /// Deletes in two stages. First the login history rows for the database are removed and
        /// saved through EF. Then the procedure pQQRemoveViewAndQuery is called with the id.
        /// Success is judged afterwards by querying the table again; nothing in this method removes
        /// the tQQDatabases row itself.
        /// </summary>
        private BooleanViewModel DeleteDatabasePostgreSQL(DeleteDatabaseBindingModel model, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                // An unknown id throws before any change is made.
                var MyDatabase = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault<tQQDatabase>();
                if (MyDatabase == null)
                {
                    string strErrMsg = string.Format("{0} is not found.", "tQQDatabase");
                    throw new Exception(strErrMsg);
                }

                //check current db is used by users?
                if (model.DatabaseId == model.UsingDatabaseId)
                {
                    throw new Exception("Cannot delete database that you are using.");
                }

                //Remove loginhistory by Database
                var loginHistories = context.tQQLoginHistories.Where(a => a.DatabaseId == MyDatabase.DatabaseId).ToList<tQQLoginHistory>();
                context.tQQLoginHistories.RemoveRange(loginHistories);
                // This save commits before the procedure is called, so if the procedure then
                // fails, the login history is already gone.
                context.SaveChanges();

                //Remove conllection tables
                string spQueryCredential = string.Format("call public.\"{0}\"(@MyDatabaseId)", "pQQRemoveViewAndQuery");

                // The procedure name is double-quoted in the call text because it is mixed-case;
                // PostgreSQL folds unquoted names to lower case.
                NpgsqlParameter[] p =
                {
                    new NpgsqlParameter { ParameterName = "@MyDatabaseId", Value = MyDatabase.DatabaseId }
                };
                List<object> result = _executor.ExecuteStoredProcedure<object>(spQueryCredential, p);

                //check this record is deleted
                bool success = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault<tQQDatabase>() == null;
                return new BooleanViewModel(success);
            }
        }

        /// <summary>
        /// Only IsActive changes. Turning an active database off is refused when it is the caller's
        /// current database. Turning an inactive one on runs the license check unless its stored
        /// name is PELRIMEXDemo. Sending the value that is already stored passes both checks.
        /// </summary>
        private BooleanViewModel UpdateDatabasePostgreSQL(UpdateDatabaseBindingModel model, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                tQQDatabase entity = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault<tQQDatabase>();
                if (entity == null)
                {
                    string strErrMsg = string.Format("{0} is not found.", "tQQDatabase");
                    throw new Exception(strErrMsg);
                }

                //Cannot deactivate this db as it is using for current session
                if (entity.IsActive && !model.IsActive)
                {
                    // Only applies when the change is from active to inactive. A database that is
                    // already inactive can be saved as inactive even while it is in use.
                    if (model.DatabaseId == model.UsingDatabaseId)
                        throw new Exception("Cannot deactivate database that you are using.");
                }

                //Exceed the database limitation
                if (!entity.IsActive && model.IsActive && !entity.Database.Equals("PELRIMEXDemo"))
                {
                    // The PELRIMEXDemo exemption above uses the stored entity.Database, not a name
                    // from the model.
                    var result = _licenseHelperWrapper.IsExceedDatabase();
                    if (result)
                        throw new Exception("Number of active databases is exceeded license limitation.");
                }

                entity.IsActive = model.IsActive;
                context.tQQDatabases.Attach(entity);
                // The entity is already tracked by this context, so Attach keeps it tracked.
                // Setting the state to Modified marks every property as changed, so an UPDATE is
                // issued even when IsActive did not change.
                context.Entry(entity).State = System.Data.Entity.EntityState.Modified;

                // True when SaveChanges reports at least one written row. Because of the Modified
                // state, a found row normally gives true even for an unchanged value.
                return new BooleanViewModel(context.SaveChanges() > 0);
            }
        }

        /// <summary>
        /// Creates the registry entry and its links, then sets the database up on the server side,
        /// and the order of steps matters. The grant runs before any insert. The database row is
        /// saved first so its generated DatabaseId exists for the link rows. The two executor calls
        /// run only after the second save, so a failure there leaves the saved rows in place.
        /// </summary>
        private CreateDatabaseViewModel CreateDatabasePostgreSQL(CreateDatabaseBindingModel model, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                // Refuses a second row with the same ServerInstance and Database pair. The same
                // database name on another server is allowed.
                if (context.tQQDatabases.Where(e => e.ServerInstance.Equals(model.ServerInstance) && e.Database.Equals(model.Database)).ToList().AsEnumerable().Count() > 0)
                {
                    throw new Exception("Database is already existing. Please choose another one.");
                }

                // Parse server:port
                string[] serverInstancePair = model.ServerInstance.Split(':');
                // server is the text before the first colon, and port is the text after it or
                // empty when there is no colon; "db1:5432" gives "db1" and "5432". Unlike
                // GetAvailableDatabases, no default port is filled in here.
                string server = serverInstancePair.Length > 0 ? serverInstancePair[0] : string.Empty;
                string port = serverInstancePair.Length > 1 ? serverInstancePair[1] : string.Empty;

                // Runs before anything is inserted, so a grant failure leaves no row behind.
                _repositoryPostgreSQLHelper.GrantPermissionToPostgreSQLDatabase(server, port, model.Database, model.SQLServerUser, model.SQLServerPassword);

                tQQDatabase newDatabase = new tQQDatabase();
                // Both query types must already exist; they are looked up by exact QuickQueryType
                // text.
                tQQTypeQuery whoWhatType = context.tQQTypeQueries.Where(e => e.QuickQueryType.Equals("Who or What")).FirstOrDefault();
                tQQTypeQuery dataAuditType = context.tQQTypeQueries.Where(e => e.QuickQueryType.Equals("Data Audit")).FirstOrDefault();

                // If either type is missing the method throws, but only after the grant has
                // already run.
                if (whoWhatType == null || dataAuditType == null)
                {
                    string strErrMsg = string.Format("{0} is not found.", "tQQTypeQueries");
                    throw new Exception(strErrMsg);
                }

                newDatabase.ServerInstance = model.ServerInstance;
                newDatabase.Database = model.Database;
                // The stored schema is always "public", whatever schemas the server holds.
                newDatabase.Schema = "public";
                newDatabase.IsActive = model.IsActive;

                context.tQQDatabases.Add(newDatabase);
                // First save: it assigns the new DatabaseId, which the link rows and the returned
                // model need.
                context.SaveChanges();

                // Reads the row back by name and server. Because of the duplicate check above, at
                // most one match is expected.
                tQQDatabase foundDatabase = context.tQQDatabases.FirstOrDefault(db => db.Database == model.Database && db.ServerInstance == model.ServerInstance);

                // Every new database is linked to exactly these two query types.
                context.tQQTypeQueryByDatabases.Add(new tQQTypeQueryByDatabase { DatabaseId = foundDatabase.DatabaseId, QuickQueryTypeKey = whoWhatType.QuickQueryTypeKey });
                context.tQQTypeQueryByDatabases.Add(new tQQTypeQueryByDatabase { DatabaseId = foundDatabase.DatabaseId, QuickQueryTypeKey = dataAuditType.QuickQueryTypeKey });

                //Verify foreign key
                List<KeyWithTwoValuesPair> listKeys = new List<KeyWithTwoValuesPair>();
                // Each entry names a quoted table, a quoted column and the value to look for. The
                // user id is text, so it is quote-wrapped; the numeric DatabaseId is not.
                // VerifyForeignKeys returns the entries it could not find.
                listKeys.Add(new KeyWithTwoValuesPair { Key = "\"tQQAspNetUser\"", Value1 = "\"Id\"", Value2 = userId, ValueQuoteWrap = true });
                listKeys.Add(new KeyWithTwoValuesPair { Key = "\"tQQDatabase\"", Value1 = "\"DatabaseId\"", Value2 = newDatabase.DatabaseId.ToString(), ValueQuoteWrap = false });

                List<string> foreignKeyList = _utilityWrapper.VerifyForeignKeys(listKeys);
                // Any missing key stops the method before the user link is saved. The database row
                // from the first save stays.
                if (foreignKeyList.Count > 0)
                {
                    string errMsg = string.Format("Foreign Key(s) does not exist: {0}", String.Join(", ", foreignKeyList));
                    throw new Exception(errMsg);
                }

                tQQUserDatabase dtb = new tQQUserDatabase();
                dtb.DatabaseId = newDatabase.DatabaseId;
                dtb.UserId = userId;
                context.tQQUserDatabases.Add(dtb);

                // Second save: commits the two query-type links and the user link together.
                context.SaveChanges();

                // The link is always set up as role "PELRIMEXLogin" on schema "public", but with the
                // password the caller supplied.
                string query = "SELECT public.\"fQQ_SetupFDWConnection\"(@p_username, @p_password, @p_target_db, @p_host, @p_port, @p_schema);";
                // All six values are bound parameters. The port is sent as text and is empty when
                // the instance had no colon.
                NpgsqlParameter[] p =
                {
                    new NpgsqlParameter { ParameterName = "@p_username", Value = "PELRIMEXLogin", Direction = System.Data.ParameterDirection.Input},
                    new NpgsqlParameter { ParameterName = "@p_password", Value = model.SQLServerPassword, Direction = System.Data.ParameterDirection.Input},
                    new NpgsqlParameter { ParameterName = "@p_target_db", Value = model.Database, Direction = System.Data.ParameterDirection.Input},
                    new NpgsqlParameter { ParameterName = "@p_host", Value = server, Direction = System.Data.ParameterDirection.Input},
                    new NpgsqlParameter { ParameterName = "@p_port", Value = port, Direction = System.Data.ParameterDirection.Input},
                    new NpgsqlParameter { ParameterName = "@p_schema", Value = "public", Direction = System.Data.ParameterDirection.Input}
                };

                _executor.ExecuteNonQuery(query, p);

                // The instance is rebuilt from the split parts, so "db1:5432" is passed on as
                // "db1:5432".
                var query2 = "call public.\"pQQFillOutTableInformation\"(@ServerInstance, @DatabaseName);";
                NpgsqlParameter[] p2 =
                {
                    new NpgsqlParameter { ParameterName = "@ServerInstance", Value = $"{server}:{port}", Direction = System.Data.ParameterDirection.Input},
                    new NpgsqlParameter { ParameterName = "@DatabaseName", Value = model.Database, Direction = System.Data.ParameterDirection.Input}
                };
                _executor.ExecuteNonQuery(query2, p2);

                // DatabaseId was filled in by the first save.
                return new CreateDatabaseViewModel { DatabaseId = newDatabase.DatabaseId };
            }
        }

        /// <summary>
        /// Loads every database row and maps each one to GetDatabaseViewModel. Sorting, filtering
        /// and paging then happen in memory on that list, so Dynamic LINQ works with view-model
        /// property names. The order is sort, filter, count, page; filtering with LINQ to Objects
        /// keeps the sorted order.
        /// </summary>
        private GetDatabasesViewModel GetDatabasesPostgreSQL(QueryModel model, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                IQueryable<tQQDatabase> query = context.tQQDatabases.AsQueryable<tQQDatabase>();

                // Convert to list to query again with Dynamic Query.
                List<GetDatabaseViewModel> result = query.AsEnumerable<tQQDatabase>()
                                    .Select(f => AutoMapper.Mapper.Map<GetDatabaseViewModel>(f)).ToList<GetDatabaseViewModel>();

                // When no Order is given, the list is sorted by DatabaseId in ascending order.
                if (model.Order != null)
                {
                    //Check whether requesting last login first
                    if (model.Order.FieldName == "UserName")
                    {
                        try
                        {
                            // For this field, Order.Type carries a user name rather than a
                            // direction, and the databases are ordered by how often that user
                            // logged into them.
                            string username = model.Order.Type;
                            // Get the userId
                            var user = context.tQQAspNetUsers.Where(s => s.UserName == username).FirstOrDefault();
                            // An unknown user leaves the list in its loaded order. So does any
                            // exception here, which the empty catch swallows.
                            if (user != null)
                            {
                                // Counts that user's login history rows per database.
                                var existingDatabases = context.tQQLoginHistories
                                                            .Where(s => s.UserId == user.Id)
                                                            .GroupBy(s => s.DatabaseId)
                                                            .Select(s => new { DatabaseId = s.Key, Frequence = s.Count() });

                                // Sorted by ascending count, so the most-used database gets the
                                // highest index.
                                List<int> listDBsHistory = existingDatabases.OrderBy(s => s.Frequence).Select(s => s.DatabaseId).ToList<int>();

                                // Sorting by index in descending order puts the most-used database
                                // first and databases with no history (IndexOf returns -1) last.
                                // For example, counts A=1 and B=5 give the list [A, B]; the
                                // indexes B=1, A=0 and C=-1 order the result B, A, C.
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


                if (model.Filters != null && model.Filters.Count > 0)
                {
                    //Combine filters into one.
                    List<string> filterFinalList = new List<string>();
                    foreach (FilterModel filter in model.Filters)
                    {
                        // Filters with an empty value are skipped. Each remaining filter becomes a
                        // Dynamic LINQ condition string against GetDatabaseViewModel.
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
                            // Several conditions are joined with AND, so a row must match every
                            // filter. A single condition is applied as is.
                            string totalFilter = String.Join(" AND ", filterFinalList);
                            result = result.AsQueryable().Where(totalFilter).ToList<GetDatabaseViewModel>();
                        }
                        else
                        {
                            result = result.AsQueryable().Where(filterFinalList[0]).ToList<GetDatabaseViewModel>();
                        }
                    }
                }

                // TotalItems counts the rows after filtering but before paging.
                int totalItemCount = result.Count<GetDatabaseViewModel>();

                //Paging
                result = result.Skip((model.Page - 1) * model.Count).Take(model.Count).ToList<GetDatabaseViewModel>();

                // The page taken above is 1-based: Page 3 with Count 10 skips 20 rows and takes
                // 10. Page 0 gives a negative skip, which Skip treats as 0, and Count 0 returns an
                // empty page. CurrentPage and ItemPerPage repeat the request.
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
        /// Used when GetAll is set. Returns every row sorted by DatabaseId as one page whose size
        /// equals the total, so an empty table gives ItemPerPage 0.
        /// </summary>
        private GetDatabasesViewModel GetAllDatabasesPostgreSQL()
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                List<GetDatabaseViewModel> result = context.tQQDatabases.AsEnumerable<tQQDatabase>()
                                    .Select(f => AutoMapper.Mapper.Map<GetDatabaseViewModel>(f)).ToList<GetDatabaseViewModel>();

                // Sorting by DatabaseId gives a stable order, since the load itself has none.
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
        /// Throws when the id is not found.
        /// </summary>
        private GetDatabaseViewModel GetDatabaseForAnonymousPostgreSQL(int Id)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                tQQDatabase entity = context.tQQDatabases.Where(s => s.DatabaseId == Id).FirstOrDefault<tQQDatabase>();
                if (entity == null)
                {
                    string strErrMsg = string.Format("{0} is not found.", "tQQDatabases");
                    throw new Exception(strErrMsg);
                }

                // SQLServerUser from the mapping is always overwritten with "root" on the next
                // line.
                GetDatabaseViewModel result = AutoMapper.Mapper.Map<GetDatabaseViewModel>(entity);
                result.SQLServerUser = "root"; //Always return root
                return result;
            }
        }

        /// <summary>
        /// The role check already happened in GetSettingDatabase. The lookup and the "root"
        /// overwrite are the same as in GetDatabaseForAnonymousPostgreSQL.
        /// </summary>
        private GetDatabaseViewModel GetSettingDatabasePostgreSQL(int Id, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                tQQDatabase entity = context.tQQDatabases.Where(s => s.DatabaseId == Id).FirstOrDefault<tQQDatabase>();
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
        /// Builds the Dynamic LINQ ordering text from client input. Only a real public property of
        /// GetDatabaseViewModel, matched without regard to case, and one of five direction words
        /// are allowed. The property's declared name is used in the result, so ("databaseid", "
        /// DESC ") gives "DatabaseId DESC" and ("Database", null) gives "Database".
        /// </summary>
        private static string GetOrderingExpression(string fieldName, string direction)
        {
            PropertyInfo property = string.IsNullOrWhiteSpace(fieldName) ? null
                : typeof(GetDatabaseViewModel).GetProperty(fieldName.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            // A blank or unknown field name throws here instead of reaching OrderBy.
            if (property == null)
                throw new Exception(string.Format("Cannot sort by '{0}'.", fieldName));

            string dir = (direction ?? string.Empty).Trim();
            // An empty direction is allowed and leaves Dynamic LINQ's default ascending order.
            string[] directions = { "", "asc", "ascending", "desc", "descending" };
            // The direction words are compared without regard to case, so "Desc" passes and is
            // kept as written.
            if (!directions.Contains(dir, StringComparer.OrdinalIgnoreCase))
                throw new Exception(string.Format("Invalid sort direction '{0}'.", direction));

            return (property.Name + " " + dir).Trim();
        }

        /// <summary>
        /// Checks in three steps that the server can be reached with the given credentials, that
        /// targetDatabase exists and that the schema exists. Each failure throws its own message;
        /// otherwise the method returns true. The connection always goes to the EQQuery database;
        /// the database argument only names the settings entry.
        /// </summary>
        private bool ExecuteCertificate(string server, string schema, string database, string userid, string password,
                                string spCertificate, string targetDatabase, string path)
        {
            try
            {
                string connectionString = string.Empty;
                string providerName = string.Empty;

                // Parse server:port for PostgreSQL
                string[] serverInstancePair = server.Split(':');
                string pgHost = serverInstancePair.Length > 0 ? serverInstancePair[0] : string.Empty;
                string pgPort = serverInstancePair.Length > 1 ? serverInstancePair[1] : string.Empty;

                // Values are placed into the string as given, and an instance without a colon
                // gives an empty Port.
                connectionString = $"Host={pgHost};Port={pgPort};Username={userid};Password={password};Database=EQQuery";
                providerName = "Npgsql";

                // The settings object carries the connection string and provider name to the check
                // helpers below.
                ConnectionStringSettings connectionStringSettings =
                                new ConnectionStringSettings(database, connectionString: connectionString, providerName: providerName);

                //Step 1: Check whether we can access server instance
                if (CheckConnectionStringSettings(connectionStringSettings))
                {
                    //Step 2: Check whether target database exist
                    bool databaseExist = CheckTargetDatabaseExist(connectionStringSettings, targetDatabase);
                    if (!databaseExist)
                    {
                        throw new Exception("Database does not exist. Please check it again.");
                    }

                    //Step 3: Check whether schema exist
                    bool schemaExist = CheckSchemaExist(connectionStringSettings, schema, targetDatabase);
                    if (!schemaExist)
                    {
                        throw new Exception("Schema does not exist. Please check it again.");
                    }
                }
                else
                {
                    // This message covers every connection failure, because the check returns
                    // false without the cause.
                    throw new Exception("Cannot connect to database. Please make sure username or password entered correctly or database exists.");
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Connects to the EQQuery database with the given credentials and refuses EQQuery itself
        /// as well as names that do not exist. Otherwise it grants the PELRIMEXLogin role rights in
        /// one batch of three GRANT statements.
        /// </summary>
        private bool GrantPermissionToPostgreSQLDatabase(string server, string port, string database, string userid, string password)
        {
            try
            {
                string connection = $"Host={server};Port={port};Username={userid};Password={password};Database=EQQuery";
                var providerName = "Npgsql";

                ConnectionStringSettings connectionStringSettings =
                                new ConnectionStringSettings(database, connectionString: connection, providerName: providerName);

                using (var pgConnection = new NpgsqlConnection(connectionStringSettings.ToString()))
                {
                    // The same connection and command serve both steps.
                    pgConnection.Open();
                    using (var pgCommand = pgConnection.CreateCommand())
                    {
                        //Step 1: Chekcs whether the database is core database in Svr\EQQuery
                        string exceptionMessage = database.Equals("EQQuery") ? "This database cannot being added because it is core database of the application."
                                                                                    : "Database does not exist. Please check it again.";
                        // The existence query returns the name or null, and the result is compared
                        // with mainDatabase. For "EQQuery", the row comes back as "EQQuery", which
                        // equals mainDatabase, so the core-database message is thrown. For any
                        // other name mainDatabase is null: a missing database returns null,
                        // matches, and throws "does not exist", while an existing one returns its
                        // name and passes.
                        string mainDatabase = database.Equals("EQQuery") ? "EQQuery" : null;
                        pgCommand.CommandText = "SELECT datname FROM pg_database WHERE datname = @datname";
                        pgCommand.CommandType = CommandType.Text;
                        pgCommand.Parameters.AddWithValue("@datname", database);

                        object result = pgCommand.ExecuteScalar();
                        if (string.Equals(result as string, mainDatabase))
                        {
                            throw new Exception(exceptionMessage);
                        }

                        //Step 2: Grant All Privileges to role PELRIMEXLogin
                        string quotedDatabase = database.Replace("\"", "\"\"");
                        // Parameters are cleared because the command is reused. A database name
                        // cannot be a parameter in GRANT, so it is embedded as a quoted identifier
                        // with each double quote doubled: a name my"db becomes "my""db".
                        pgCommand.Parameters.Clear();
                        pgCommand.CommandText = $@"GRANT ALL PRIVILEGES ON DATABASE ""{quotedDatabase}"" TO ""PELRIMEXLogin"";
                                                GRANT ALL PRIVILEGES ON SCHEMA ""public"" TO ""PELRIMEXLogin"";
                                                GRANT ALL ON ALL TABLES IN SCHEMA ""public"" TO ""PELRIMEXLogin"";";
                        pgCommand.CommandType = CommandType.Text;

                        // All three GRANT statements run in this single call.
                        pgCommand.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Opens and closes a connection as a reachability test. Any failure, whether bad host,
        /// credentials or database, returns false instead of throwing.
        /// </summary>
        private bool CheckConnectionStringSettings(System.Configuration.ConnectionStringSettings connectionStringSettings)
        {
            try
            {
                using (var pgConnection = new NpgsqlConnection(connectionStringSettings.ToString()))
                {
                    pgConnection.Open();
                    pgConnection.Close();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when pg_database has a row with exactly that name. Any exception becomes false.
        /// </summary>
        private bool CheckTargetDatabaseExist(System.Configuration.ConnectionStringSettings connectionStringSettings, string targetDatabase)
        {
            try
            {
                string query = "SELECT datname FROM pg_database WHERE datname = @targetDatabase";
                return ExecuteQuery(connectionStringSettings, query, new NpgsqlParameter("@targetDatabase", targetDatabase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks the schema up by name through INFORMATION_SCHEMA on the database the settings
        /// connect to. Any exception becomes false.
        /// </summary>
        private bool CheckSchemaExist(System.Configuration.ConnectionStringSettings connectionStringSettings, string schema, string targetDatabase)
        {
            try
            {
                string query = "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @schema";
                return ExecuteQuery(connectionStringSettings, query, new NpgsqlParameter("@schema", schema));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the query gives at least one row. The parameters are attached before
        /// the connection opens, and the connection is disposed on return.
        /// </summary>
        private bool ExecuteQuery(ConnectionStringSettings stringSettings, string query, params NpgsqlParameter[] parameters)
        {
            using (var pgConnection = new NpgsqlConnection(stringSettings.ToString()))
            {
                using (var pgCommand = new NpgsqlCommand(query, pgConnection))
                {
                    pgCommand.Parameters.AddRange(parameters);
                    pgConnection.Open();
                    return pgCommand.ExecuteReader().HasRows;
                }
            }
        }

        #endregion

        #region ======= Database Maintenance =======

        /// <summary>
        /// Returns the same fixed result on every call: AllPassed true, FixedCount 0 and one
        /// passing check noting that it does not apply to PostgreSQL.
        /// </summary>
        public override MaintainDbPermissionsViewModel MaintainDbPermissions(MaintainDbPermissionsBindingModel model, string userId)
        {
            // Stub for PostgreSQL - Maintain DB Permissions is SQL Server specific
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
                Note = "Not applicable for PostgreSQL installations."
            });

            return result;
        }

        #endregion

    }
}
