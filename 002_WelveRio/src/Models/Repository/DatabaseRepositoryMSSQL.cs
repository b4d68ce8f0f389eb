using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Text;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// SQL Server implementation of the database repository. Public overrides check SettingsAdmin
    /// role levels, then call private methods that work on the tQQDatabases registry and, through
    /// raw SqlConnections, on the client databases themselves.
    /// </summary>
    public class DatabaseRepositoryMSSQL : DatabaseRepositoryBase
    {
        private readonly ISQLServerPELRIMEXDbContext _sQLServerPELRIMEXDbContext;
        private readonly IUtilityWrapper _utilityWrapper;
        private readonly ILicenseHelperWrapper _licenseHelperWrapper;
        private readonly IDatabaseRepositoryMSSQLHelper _repositoryMSSQLHelper;
        private readonly IQueryExecutor _executor;

        public DatabaseRepositoryMSSQL(ISQLServerPELRIMEXDbContext sQLServerPELRIMEXDbContext
            , IUtilityWrapper utilityWrapper, ILicenseHelperWrapper licenseHelperWrapper
            , IDatabaseRepositoryMSSQLHelper repositoryMSSQLHelper
            , IQueryExecutor executor)
        {
            _sQLServerPELRIMEXDbContext = sQLServerPELRIMEXDbContext;
            _utilityWrapper = utilityWrapper;
            _licenseHelperWrapper = licenseHelperWrapper;
            _repositoryMSSQLHelper = repositoryMSSQLHelper;
            _executor = executor;
        }

        #region "Overrides"

        /// <summary>
        /// Gets the setting database.
        /// </summary>
        /// <param name="Id">The identifier.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Requires role level '{SettingsAdmin.GetEnumDescription()} - {View}' for this action.</exception>
        public override GetDatabaseViewModel GetSettingDatabase(int Id, string userId)
        {
            try
            {
                //Get necessary things to run the function
                var roleLevel = PELRIMEXRole.SettingsAdmin;
                var permissionLevel = PELRIMEXPermissionLevel.View;

                //Check validation for user, if this user does not have permission on SettingsAdmin  
                //=> he/she could not execute the method.
                var verifyUserRole = _utilityWrapper.VerifyUserRole(userId, roleLevel, permissionLevel);
                if (!verifyUserRole)
                {
                    var message = $"Requires role level '{roleLevel.GetEnumDescription()} - {permissionLevel.ToString()}' for this action.";
                    throw new Exception(message);
                }

                return GetSettingDatabaseMSSQL(Id, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the database for anonymous.
        /// </summary>
        /// <param name="Id">The identifier.</param>
        /// <returns></returns>
        public override GetDatabaseViewModel GetDatabaseForAnonymous(int Id)
        {
            try
            {
                return GetDatabaseForAnonymousMSSQL(Id);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gets all databases for Edit Query.
        /// </summary>
        /// <returns></returns>
        public GetDatabasesViewModel GetAllDatabases()
        {
            try
            {
                return GetAllDatabasesMSSQL();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the specified databases.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns></returns>
        public override GetDatabasesViewModel GetDatabases(QueryModel model, string userId)
        {
            try
            {
                // The role check runs only when a user id is given. Calls without one skip it.
                if (!string.IsNullOrEmpty(userId))
                {
                    //Get necessary things to run the function
                    var roleLevel = PELRIMEXRole.SettingsAdmin;
                    var permissionLevel = PELRIMEXPermissionLevel.View;

                    //Check validation for user, if this user does not have permission on SettingsAdmin  
                    //=> he/she could not execute the method.
                    var verifyUserRole = _utilityWrapper.VerifyUserRole(userId, roleLevel, permissionLevel);
                    if (!verifyUserRole)
                    {
                        var message = $"Requires role level '{roleLevel.GetEnumDescription()} - {permissionLevel.ToString()}' for this action.";
                        throw new Exception(message);
                    }
                }

                //Return all if use for Edit Query    
                if (model.GetAll)
                {
                    // GetAll returns every row in one page, bypassing ordering, filters and paging
                    // in the model.
                    return GetAllDatabases();
                }

                //Init repository and call the method function
                return GetDatabasesMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates the database.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Requires role level '{SettingsAdmin.GetEnumDescription()} - {Use}' for this action.</exception>
        public override CreateDatabaseViewModel CreateDatabase(CreateDatabaseBindingModel model, string userId)
        {
            try
            {
                //Get necessary things to run the function
                var roleLevel = PELRIMEXRole.SettingsAdmin;
                var permissionLevel = PELRIMEXPermissionLevel.Use;

                //Check validation for user, if this user does not have permission on SettingsAdmin  
                //=> he/she could not execute the method.
                var verifyUserRole = _utilityWrapper.VerifyUserRole(userId, roleLevel, permissionLevel);
                if (!verifyUserRole)
                {
                    var message = $"Requires role level '{roleLevel.GetEnumDescription()} - {permissionLevel.ToString()}' for this action.";
                    throw new Exception(message);
                }

                //Check State IsActive database is exceed license limitation 
                if (model.IsActive && !model.Database.Equals("PELRIMEXDemo"))
                {
                    var isExceedDatabase = _licenseHelperWrapper.IsExceedDatabase();
                    if (isExceedDatabase)
                    {
                        throw new Exception($"Number of active databases is exceeded license limitation.");
                    }
                }

                //Check UsingServerInstance is not the same with ServerInstance
                //Can not create database for other server instances
                if (!model.UsingServerInstance.Trim().ToUpper().Equals(model.ServerInstance.Trim().ToUpper()))
                {
                    throw new Exception($"You only can access to databases on {model.UsingServerInstance} server.");
                }

                //Init repository and call the method function
                return CreateDatabaseMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Updates the database.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Requires role level '{SettingsAdmin.GetEnumDescription()} - {Use}' for this action.</exception>
        public override BooleanViewModel UpdateDatabase(UpdateDatabaseBindingModel model, string userId)
        {
            try
            {
                //Get necessary things to run the function
                var roleLevel = PELRIMEXRole.SettingsAdmin;
                var permissionLevel = PELRIMEXPermissionLevel.Use;

                //Check validation for user, if this user does not have permission on SettingsAdmin  
                //=> he/she could not execute the method.
                var verifyUserRole = _utilityWrapper.VerifyUserRole(userId, roleLevel, permissionLevel);
                if (!verifyUserRole)
                {
                    var message = $"Requires role level '{roleLevel.GetEnumDescription()} - {permissionLevel.ToString()}' for this action.";
                    throw new Exception(message);
                }

                //Init repository and call the method function
                return UpdateDatabaseMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Deletes the database.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Requires role level '{SettingsAdmin.GetEnumDescription()} - {Use}' for this action.</exception>
        /// <exception cref="System.Exception">You cannot delete this record because it is used in other places.</exception>
        public override BooleanViewModel DeleteDatabase(DeleteDatabaseBindingModel model, string userId)
        {
            try
            {
                //Get necessary things to run the function
                var roleLevel = PELRIMEXRole.SettingsAdmin;
                var permissionLevel = PELRIMEXPermissionLevel.Use;

                //Check validation for user, if this user does not have permission on SettingsAdmin  
                //=> he/she could not execute the method.
                var verifyUserRole = _utilityWrapper.VerifyUserRole(userId, roleLevel, permissionLevel);
                if (!verifyUserRole)
                {
                    var message = $"Requires role level '{roleLevel.GetEnumDescription()} - {permissionLevel.ToString()}' for this action.";
                    throw new Exception(message);
                }

                //Init repository and call the method function
                return DeleteDatabaseMSSQL(model, userId);
            }
            catch (Exception ex)
            {
                // The SqlException is looked for exactly two levels down the InnerException chain.
                if (ex.InnerException != null 
                    && ex.InnerException.InnerException != null 
                    && ex.InnerException.InnerException is SqlException)
                {
                    // SQL Server error 547 is a constraint conflict, which here means other rows
                    // still reference this database. It is turned into a readable message. Any
                    // other error, or a SqlException at another nesting depth, is rethrown
                    // unchanged.
                    if (((SqlException)ex.InnerException.InnerException).Number == 547)
                    {
                        throw new Exception("You cannot delete this record because it is used in other places.");
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the server instances.
        /// </summary>
        /// <returns></returns>
        public override GetServerInstancesViewModel GetServerInstances()
        {
            try
            {
                //Init repository and call the method function
                return GetServerInstancesMSSQL();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns all user databases and their schemas from the target server,
        /// excluding system databases and system schemas (db_owner, db_datareader, etc.).
        /// The schemas of all databases are read in one UNION ALL query.
        /// </summary>
        public override List<AvailableDatabaseSchema> GetAvailableDatabases(GetAvailableDatabasesBindingModel model)
        {
            try
            {
                // No initial catalog is set, so the login's default database is used.
                // sys.databases is server-wide, so that database does not matter.
                var connectionString = new SqlConnectionStringBuilder
                {
                    DataSource = model.ServerInstance ?? string.Empty,
                    UserID = model.SQLServerUser ?? string.Empty,
                    Password = model.SQLServerPassword ?? string.Empty,
                    ConnectTimeout = 15
                }.ConnectionString;
                var result = new List<AvailableDatabaseSchema>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // Step 1: get user databases
                    var dbNames = new List<string>();
                    var getDbsSql = @"
                        SELECT name
                        FROM sys.databases
                        WHERE name NOT IN ('master','tempdb','model','msdb')
                          AND state_desc = 'ONLINE'
                        ORDER BY name";

                    using (var cmd = new SqlCommand(getDbsSql, conn))
                    {
                        cmd.CommandTimeout = 30;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                dbNames.Add(reader.GetString(0));
                        }
                    }

                    // With no user databases the StringBuilder would stay empty and the query
                    // below would be only the ORDER BY clause. Returning early avoids sending
                    // that.
                    if (dbNames.Count == 0) return result;

                    // Step 2: for each database, get user schemas via dynamic SQL
                    // Exclude system schemas and standard SQL Server role schemas
                    var sb = new StringBuilder();
                    foreach (var dbName in dbNames)
                    {
                        // UNION ALL goes only between branches, never before the first one.
                        if (sb.Length > 0) sb.AppendLine("UNION ALL");
                        // Each database contributes one SELECT. The name is written twice with
                        // different escaping: as an N'' literal with single quotes doubled, and as
                        // a bracketed identifier with ] doubled. For a database named a'b]c this
                        // gives N'a''b]c' and [a'b]]c]. COLLATE DATABASE_DEFAULT gives every
                        // branch the same collation, so the UNION ALL does not fail when databases
                        // use different collations.
                        sb.AppendFormat(@"SELECT {0} AS DBName, s.name COLLATE DATABASE_DEFAULT AS SchemaName
                              FROM {1}.sys.schemas s
                              WHERE s.name NOT IN (
                                  'sys','INFORMATION_SCHEMA',
                                  'db_owner','db_accessadmin','db_securityadmin','db_ddladmin',
                                  'db_backupoperator','db_datareader','db_datawriter',
                                  'db_denydatareader','db_denydatawriter'
                              )",
                            "N'" + dbName.Replace("'", "''") + "'",
                            "[" + dbName.Replace("]", "]]") + "]");
                        sb.AppendLine();
                    }

                    // This ORDER BY sorts the result of the whole union, not just the last branch.
                    var getAllSql = sb + " ORDER BY DBName, SchemaName";
                    using (var cmd = new SqlCommand(getAllSql, conn))
                    {
                        // The union reads sys.schemas in every online user database, so it gets a
                        // longer timeout than the single sys.databases query.
                        cmd.CommandTimeout = 120;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(new AvailableDatabaseSchema
                                {
                                    Database = reader["DBName"].ToString(),
                                    Schema = reader["SchemaName"].ToString()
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
        /// No PELRIMEX role is checked. The SQL Server credentials in the model decide what the
        /// probes and repairs can do.
        /// </summary>
        public override MaintainDbPermissionsViewModel MaintainDbPermissions(MaintainDbPermissionsBindingModel model, string userId)
        {
            try
            {
                // No PELRIMEX role needed.
                return MaintainDbPermissionsMSSQL(model);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion "Overrides"

        #region "MaintainDbPermissions"

        /// <summary>
        /// Core of the Maintain flow. Connects with the supplied SQL Server credentials
        /// (SQLServerUser / SQLServerPassword), runs the permission checks for the chosen database,
        /// repairs what it can (PELRIMEXUser mapping, certificate deployment, PELRIMEXUser in the client DB)
        /// and reports the result of every check.
        /// </summary>
        private MaintainDbPermissionsViewModel MaintainDbPermissionsMSSQL(MaintainDbPermissionsBindingModel model)
        {
            // Opens an EF context only to read the tQQDatabases row. All probing and repair goes
            // through raw SqlConnections built from the supplied credentials.
            using (var sQLServerEQQueryEntities = _sQLServerPELRIMEXDbContext.Create())
            {
                //1. Target database (from the chosen entry, NOT from PELRIMEX's connection string)
                var targetdatabase = sQLServerEQQueryEntities
                    .tQQDatabases.FirstOrDefault(d => d.DatabaseId == model.DatabaseId);
                // Server, database and schema are all taken from this stored row, so the request
                // supplies only the database id and the credentials.
                if (targetdatabase == null)
                    throw new Exception("Database is not found.");

                var server = targetdatabase.ServerInstance;
                var targetDatabaseName = targetdatabase.Database;
                var schema = targetdatabase.Schema;

                // The EQQuery catalog is used here, so the probe and the ALTER USER below run
                // against EQQuery. The client database is reached only through bracket-qualified
                // names.
                var eqqueryConnStr = BuildConnectionString(server, "EQQuery", model.SQLServerUser, model.SQLServerPassword);
                var checks = new List<DbPermissionCheckResult>();
                // Escapes the target name for use inside [ ] in the probe. A name x]y becomes
                // [x]]y].
                var targetEscaped = targetDatabaseName.Replace("]", "]]");

                // Single batch that reports the current state of all probes in one round trip.
                // The target name is inlined with the ] escaped.
                var probeSql = $@"
SELECT
  (CASE WHEN EXISTS (SELECT 1 FROM master.sys.server_principals WHERE name='PELRIMEXLogin' AND type='S') THEN 1 ELSE 0 END) AS PELRIMEXLoginExists,
  (CASE WHEN EXISTS (SELECT 1 FROM sys.database_principals dp JOIN master.sys.server_principals sp ON dp.sid=sp.sid WHERE dp.name='PELRIMEXUser' AND sp.name='PELRIMEXLogin') THEN 1 ELSE 0 END) AS PELRIMEXUserMapped,
  (CASE WHEN EXISTS (SELECT 1 FROM sys.certificates WHERE name='QQCrossDbCertificate') THEN 1 ELSE 0 END) AS EQQueryCertExists,
  (CASE WHEN EXISTS (SELECT 1 FROM [{targetEscaped}].sys.certificates WHERE name='QQCrossDbCertificate') THEN 1 ELSE 0 END) AS ClientCertExists,
  (CASE WHEN (SELECT CONVERT(VARCHAR(MAX),thumbprint,2) FROM sys.certificates WHERE name='QQCrossDbCertificate') = (SELECT CONVERT(VARCHAR(MAX),thumbprint,2) FROM [{targetEscaped}].sys.certificates WHERE name='QQCrossDbCertificate') THEN 1 ELSE 0 END) AS ThumbprintMatch,
  (CASE WHEN EXISTS (SELECT 1 FROM [{targetEscaped}].sys.database_principals WHERE name='QQCertUser') THEN 1 ELSE 0 END) AS QQCertUserExists,
  (CASE WHEN EXISTS (SELECT 1 FROM [{targetEscaped}].sys.database_permissions p JOIN [{targetEscaped}].sys.database_principals dp ON dp.principal_id=p.grantee_principal_id WHERE dp.name='QQCertUser' AND p.permission_name='AUTHENTICATE') THEN 1 ELSE 0 END) AS AuthenticateGranted,
  (CASE WHEN EXISTS (SELECT 1 FROM [{targetEscaped}].sys.database_principals WHERE name='PELRIMEXUser') THEN 1 ELSE 0 END) AS TargetPELRIMEXUserExists,
  (CASE WHEN EXISTS (SELECT 1 FROM [{targetEscaped}].sys.database_principals dp JOIN master.sys.server_principals sp ON dp.sid=sp.sid WHERE dp.name='PELRIMEXUser' AND sp.name='PELRIMEXLogin') THEN 1 ELSE 0 END) AS TargetPELRIMEXUserMapped";

                //2. Probe all checks in one pass: PELRIMEXLogin/PELRIMEXUser/certs+thumbprints/QQCertUser/AUTHENTICATE/PELRIMEXUser mapping.
                bool pelrimexLoginExists, pelrimexUserMapped, eqqueryCertExists, clientCertExists,
                     thumbprintsMatch, qqCertUserExists, authenticateGranted,
                     targetPELRIMEXUserExists, targetPELRIMEXUserMapped;

                using (var con = new SqlConnection(eqqueryConnStr))
                {
                    con.Open();
                    using (var cmd = new SqlCommand(probeSql, con))
                    using (var r = cmd.ExecuteReader())
                    {
                        // A SELECT with no FROM always returns exactly one row, so a single Read
                        // is enough.
                        r.Read();
                        pelrimexLoginExists      = r.GetInt32(r.GetOrdinal("PELRIMEXLoginExists")) == 1;
                        pelrimexUserMapped       = r.GetInt32(r.GetOrdinal("PELRIMEXUserMapped")) == 1;
                        eqqueryCertExists   = r.GetInt32(r.GetOrdinal("EQQueryCertExists")) == 1;
                        clientCertExists    = r.GetInt32(r.GetOrdinal("ClientCertExists")) == 1;
                        thumbprintsMatch    = r.GetInt32(r.GetOrdinal("ThumbprintMatch")) == 1;
                        qqCertUserExists    = r.GetInt32(r.GetOrdinal("QQCertUserExists")) == 1;
                        authenticateGranted = r.GetInt32(r.GetOrdinal("AuthenticateGranted")) == 1;
                        targetPELRIMEXUserExists = r.GetInt32(r.GetOrdinal("TargetPELRIMEXUserExists")) == 1;
                        targetPELRIMEXUserMapped = r.GetInt32(r.GetOrdinal("TargetPELRIMEXUserMapped")) == 1;
                    }

                    checks.Add(new DbPermissionCheckResult { Check = "PELRIMEXLogin server login exists", Passed = pelrimexLoginExists, Fixed = false,
                        Note = pelrimexLoginExists ? "OK" : "PELRIMEXLogin is missing from master.sys.server_principals. Re-run the installer to recreate it." });

                    bool pelrimexUserFixed = false;
                    // The remap is tried only when the server login exists, because ALTER USER
                    // WITH LOGIN needs it. A failure is swallowed; the check then stays failed and
                    // its note says it could not be fixed.
                    if (!pelrimexUserMapped && pelrimexLoginExists)
                    {
                        try
                        {
                            // This runs on the EQQuery connection, so it remaps PELRIMEXUser in
                            // EQQuery, not in the client database.
                            using (var cmd = new SqlCommand("ALTER USER [PELRIMEXUser] WITH LOGIN = [PELRIMEXLogin]", con))
                            {
                                cmd.ExecuteNonQuery();
                                pelrimexUserFixed = true;
                                pelrimexUserMapped = true;
                            }
                        }
                        catch { }
                    }
                    checks.Add(new DbPermissionCheckResult { Check = "PELRIMEXUser mapped to PELRIMEXLogin (not orphaned)", Passed = pelrimexUserMapped, Fixed = pelrimexUserFixed,
                        Note = pelrimexUserMapped ? (pelrimexUserFixed ? "Fixed: ALTER USER [PELRIMEXUser] WITH LOGIN = [PELRIMEXLogin]" : "OK")
                                             : "PELRIMEXUser SID does not match PELRIMEXLogin. Could not fix automatically." });

                    checks.Add(new DbPermissionCheckResult { Check = "QQCrossDbCertificate exists in EQQuery", Passed = eqqueryCertExists, Fixed = false,
                        Note = eqqueryCertExists ? "OK" : "Certificate missing from EQQuery. Re-run the installer." });

                    // Any one of the four client-side certificate checks failing triggers a full
                    // re-provisioning. It is attempted only when the EQQuery certificate exists.
                    bool certNeedsProvisioning = !clientCertExists || !thumbprintsMatch || !qqCertUserExists || !authenticateGranted;
                    bool certAlreadyFixed = false;
                    string certError = null;
                    if (certNeedsProvisioning && eqqueryCertExists)
                    {
                        try
                        {
                            //Password comes from the backend setting, so the deployed certificate
                            //and its password always match.
                            var certPassword = AppSettingsHelper.GetSetting(AppSettingKey.Cert_SigningPassword);
                            // Forward slashes become backslashes and a Certificate subfolder is
                            // appended. "C:/PELRIMEX/Control" becomes
                            // "C:\PELRIMEX\Control\Certificate".
                            var certPath = Settings.Default.PELRIMEXControlFolder.Replace("/", "\\") + "\\Certificate";
                            // Server and schema come from the stored tQQDatabases row. Only the
                            // credentials come from the request.
                            _repositoryMSSQLHelper.ExecuteCertificate(server, schema, "EQQuery", model.SQLServerUser, model.SQLServerPassword,
                                "pQQCreateCertificateAndUserOnClientDbSeparately", targetDatabaseName, certPath, certPassword);
                            // This is set before the re-probe. If the re-probe throws, certError
                            // is filled while this stays true. The Fixed flags below require both
                            // this and the re-probed value, so a provisioning run that leaves a
                            // check failing is not counted as a fix.
                            certAlreadyFixed = true;

                            //Re-probe to confirm
                            using (var cmd = new SqlCommand(probeSql, con))
                            using (var r = cmd.ExecuteReader())
                            {
                                r.Read();
                                clientCertExists    = r.GetInt32(r.GetOrdinal("ClientCertExists")) == 1;
                                thumbprintsMatch    = r.GetInt32(r.GetOrdinal("ThumbprintMatch")) == 1;
                                qqCertUserExists    = r.GetInt32(r.GetOrdinal("QQCertUserExists")) == 1;
                                authenticateGranted = r.GetInt32(r.GetOrdinal("AuthenticateGranted")) == 1;
                            }
                        }
                        catch (Exception certEx)
                        {
                            certError = Utility.GetAllMessages(certEx);
                        }
                    }

                    checks.Add(new DbPermissionCheckResult { Check = $"QQCrossDbCertificate exists in [{targetDatabaseName}]", Passed = clientCertExists, Fixed = certAlreadyFixed && clientCertExists,
                        Note = clientCertExists ? (certAlreadyFixed ? "Fixed: certificate re-deployed to client DB." : "OK")
                                                : (certError != null ? $"Auto-fix failed: {certError}" : "Certificate missing from client DB.") });
                    checks.Add(new DbPermissionCheckResult { Check = "Certificate thumbprints match between EQQuery and client DB", Passed = thumbprintsMatch, Fixed = certAlreadyFixed && thumbprintsMatch,
                        Note = thumbprintsMatch ? (certAlreadyFixed ? "Fixed: certificate thumbprint now matches." : "OK")
                                                : (certError != null ? "Auto-fix failed — see check above for details." : "Thumbprint mismatch — cert in client DB is from a different backup.") });
                    checks.Add(new DbPermissionCheckResult { Check = $"QQCertUser exists in [{targetDatabaseName}]", Passed = qqCertUserExists, Fixed = certAlreadyFixed && qqCertUserExists,
                        Note = qqCertUserExists ? (certAlreadyFixed ? "Fixed: QQCertUser re-created." : "OK")
                                                : (certError != null ? "Auto-fix failed — see check above for details." : "QQCertUser missing from client DB.") });
                    checks.Add(new DbPermissionCheckResult { Check = $"QQCertUser has AUTHENTICATE in [{targetDatabaseName}]", Passed = authenticateGranted, Fixed = certAlreadyFixed && authenticateGranted,
                        Note = authenticateGranted ? (certAlreadyFixed ? "Fixed: AUTHENTICATE permission granted." : "OK")
                                                   : (certError != null ? "Auto-fix failed — see check above for details." : "AUTHENTICATE not granted to QQCertUser.") });

                    bool pelrimexUserTargetFixed = false;
                    string pelrimexUserTargetError = null;
                    // The client-database user is repaired only when the server login exists,
                    // since every statement in the script maps to PELRIMEXLogin.
                    if (pelrimexLoginExists && (!targetPELRIMEXUserExists || !targetPELRIMEXUserMapped))
                    {
                        try
                        {
                            //Create PELRIMEXUser in the client DB, map it to PELRIMEXLogin and grant SELECT on the dbo schema.
                            var connectionString = BuildConnectionString(server, targetDatabaseName, model.SQLServerUser, model.SQLServerPassword);
                            // A separate connection with the client database as initial catalog
                            // makes the unqualified sys views, CREATE USER and GRANT in the script
                            // apply there.
                            using (var targetCon = new SqlConnection(connectionString))
                            {
                                targetCon.Open();
                                // Each statement is guarded by an existence check, so rerunning
                                // the script on a database that is already correct changes
                                // nothing. Permission class 3 is a schema-level permission, so the
                                // last guard looks for SELECT granted on the dbo schema itself.
                                var fixScript = $@"
IF database_principal_id('PELRIMEXUser') IS NULL
    CREATE USER [PELRIMEXUser] FOR LOGIN [PELRIMEXLogin];
IF NOT EXISTS (SELECT 1 FROM sys.database_principals dp
               JOIN master.sys.server_principals sp ON dp.sid = sp.sid
               WHERE dp.name = 'PELRIMEXUser' AND sp.name = 'PELRIMEXLogin')
    ALTER USER [PELRIMEXUser] WITH LOGIN = [PELRIMEXLogin];
IF NOT EXISTS (SELECT 1 FROM sys.database_permissions perm
               JOIN sys.database_principals dp ON perm.grantee_principal_id = dp.principal_id
               JOIN sys.schemas s ON perm.major_id = s.schema_id
               WHERE dp.name = 'PELRIMEXUser' AND perm.permission_name = 'SELECT' AND perm.class = 3 AND s.name = 'dbo')
    GRANT SELECT ON SCHEMA::dbo TO [PELRIMEXUser];";
                                using (var cmd = new SqlCommand(fixScript, targetCon))
                                    cmd.ExecuteNonQuery();
                            }
                            // Success is taken from the script finishing without error. The target
                            // flags are not re-probed.
                            pelrimexUserTargetFixed = true;
                            targetPELRIMEXUserExists = true;
                            targetPELRIMEXUserMapped = true;
                        }
                        catch (Exception fixEx)
                        {
                            pelrimexUserTargetError = Utility.GetAllMessages(fixEx);
                        }
                    }

                    checks.Add(new DbPermissionCheckResult { Check = $"PELRIMEXUser exists in [{targetDatabaseName}]", Passed = targetPELRIMEXUserExists, Fixed = pelrimexUserTargetFixed && targetPELRIMEXUserExists,
                        Note = targetPELRIMEXUserExists ? (pelrimexUserTargetFixed ? "Fixed: PELRIMEXUser created in client DB." : "OK")
                                                   : (pelrimexUserTargetError != null ? $"Auto-fix failed: {pelrimexUserTargetError}" : "PELRIMEXUser missing from client DB.") });
                    checks.Add(new DbPermissionCheckResult { Check = $"PELRIMEXUser mapped to PELRIMEXLogin in [{targetDatabaseName}]", Passed = targetPELRIMEXUserMapped, Fixed = pelrimexUserTargetFixed && targetPELRIMEXUserMapped,
                        Note = targetPELRIMEXUserMapped ? (pelrimexUserTargetFixed ? "Fixed: PELRIMEXUser re-mapped to PELRIMEXLogin in client DB." : "OK")
                                                   : (pelrimexUserTargetError != null ? "Auto-fix failed — see check above for details." : "PELRIMEXUser SID does not match PELRIMEXLogin in client DB. Could not fix automatically.") });
                }

                // AllPassed covers all nine checks, including the ones that are only reported.
                // FixedCount counts only checks that passed after a repair in this call.
                return new MaintainDbPermissionsViewModel
                {
                    AllPassed = checks.All(c => c.Passed),
                    FixedCount = checks.Count(c => c.Fixed),
                    Checks = checks
                };
            }
        }

        #endregion "MaintainDbPermissions"

        #region "Private Methods"

        /// <summary>
        /// Gets the server instances MSSQL.
        /// </summary>
        /// <returns></returns>
        private GetServerInstancesViewModel GetServerInstancesMSSQL()
        {
            //Init entities from ModelContext
            using (var sQLServerEQQueryEntities = _sQLServerPELRIMEXDbContext.Create())
            {
                //Get necessary data to init output
                var ServerInstances = sQLServerEQQueryEntities.tQQDatabases.Where(s => s.IsActive)
                                        .GroupBy(s => s.ServerInstance).Select(s => s.FirstOrDefault()).OrderBy(f => f.ServerInstance).Select(f => f.ServerInstance).ToList();
                
                var data = new List<GetServerInstanceViewModel>();

                foreach (var item in ServerInstances)
                {
                    data.Add(new GetServerInstanceViewModel { ServerInstance = item });
                }

                //Create necessary output
                var viewModel = new GetServerInstancesViewModel
                {
                    Data = data
                };

                return viewModel;
            }
        }

        /// <summary>
        /// Deletes the database MSSQL.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">{nameof(tQQDatabase)} is not found.</exception>
        /// <exception cref="System.Exception">Cannot delete database that you are using.</exception>
        private BooleanViewModel DeleteDatabaseMSSQL(DeleteDatabaseBindingModel model, string userId)
        {
            //Init entities from ModelContext
            using (var sQLServerEQQueryEntities = _sQLServerPELRIMEXDbContext.Create())
            {
                //Get necessary data and check null
                var database = sQLServerEQQueryEntities.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();

                if (database == null)
                {
                    throw new Exception($"{nameof(tQQDatabase)} is not found.");
                }

                //Check DatabaseId is the same with UsingDatabaseId
                //=> Cannot delete the Database that user is using
                if (model.DatabaseId == model.UsingDatabaseId)
                {
                    throw new Exception("Cannot delete database that you are using.");
                }

                //Remove necessary items by foreign key in the childs first
                //Remove items in QQLoginHistory
                var loginHistories = sQLServerEQQueryEntities.tQQLoginHistories.Where(a => a.DatabaseId == database.DatabaseId).ToList();
                // Login history and audit rows reference the database. They are removed and saved
                // before the stored procedure runs.
                sQLServerEQQueryEntities.tQQLoginHistories.RemoveRange(loginHistories);

                //Remove items in QQAuditLog
                var auditLogs = sQLServerEQQueryEntities.tQQAuditLogs.Where(a => a.DatabaseId == database.DatabaseId).ToList();
                sQLServerEQQueryEntities.tQQAuditLogs.RemoveRange(auditLogs);

                sQLServerEQQueryEntities.SaveChanges();

                //Remove items in tQQUserDatabase and tQQTypeQueryByDatabase by using Stored Procedure
                var query = $"{"pQQRemoveViewAndQuery"} @DatabaseId";

                //Init the parameter
                SqlParameter[] parms = new SqlParameter[]
                {
                    new SqlParameter() { ParameterName = "@DatabaseId", Value = database.DatabaseId},

                };

                //Init to return
                var rowAffected = _executor.ExecuteStoredProcedure<object>(query, parms);

                //Check deleted
                var isDeleted = sQLServerEQQueryEntities.tQQDatabases.Where(e => e.DatabaseId == model.DatabaseId).FirstOrDefault() == null;

                return new BooleanViewModel(isDeleted);
            }
        }

        /// <summary>
        /// Updates the database MSSQL.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">{nameof(tQQDatabase)} is not found.</exception>
        private BooleanViewModel UpdateDatabaseMSSQL(UpdateDatabaseBindingModel model, string userId)
        {
            using (var sQLServerEQQueryEntities = _sQLServerPELRIMEXDbContext.Create())
            {
                //1. Init necessary data
                var database = sQLServerEQQueryEntities.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                
                //Check null
                if (database == null)
                {
                    throw new Exception($"{nameof(tQQDatabase)} is not found.");
                }

                //Check Active to inactive DatabaseId = UsingDatabaseId user cannot update
                if (database.IsActive && !model.IsActive && model.DatabaseId == model.UsingDatabaseId)
                {
                    throw new Exception("Cannot deactivate database that you are using.");
                }

                //Check if inactive to active == > Check isExceedDatabase
                if (!database.IsActive && model.IsActive && !database.Database.Equals("PELRIMEXDemo"))
                {
                    var isExceedDatabase = _licenseHelperWrapper.IsExceedDatabase();
                    if (isExceedDatabase)
                    {
                        throw new Exception($"Number of active databases is exceeded license limitation.");
                    }
                }

                database.IsActive = model.IsActive;

                sQLServerEQQueryEntities.tQQDatabases.Attach(database);
                // Marking the entry Modified makes EF issue an UPDATE even when IsActive did not
                // change, so SaveChanges normally returns 1.
                sQLServerEQQueryEntities.Entry(database).State = EntityState.Modified;

                //4. Return
                return new BooleanViewModel(sQLServerEQQueryEntities.SaveChanges() > 0);
            }
        }

        /// <summary>
        /// Creates the database MSSQL.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Database is already existing. Please choose another one.</exception>
        /// <exception cref="System.Exception">tQQTypeQueries is not found.</exception>
        /// <exception cref="System.Exception">Foreign Key(s) does not exist: {fks}</exception>
        private CreateDatabaseViewModel CreateDatabaseMSSQL(CreateDatabaseBindingModel model, string userId)
        {
            using (var sQLServerEQQueryEntities = _sQLServerPELRIMEXDbContext.Create())
            {
                //Get necessary data to check before create
                var databases = sQLServerEQQueryEntities.tQQDatabases.Where(e => e.ServerInstance.Equals(model.ServerInstance) && e.Schema.Equals(model.Schema) && e.Database.Equals(model.Database)).AsEnumerable().ToList();

                //Check null
                if (databases.Count > 0)
                {
                    throw new Exception($"Database is already existing. Please choose another one.");
                }

                //Execute EQQuery SQL
                var spCertificate = "pQQCreateCertificateAndUserOnClientDbSeparately";
                //Get backend PELRIMEXControl folder
                var path = Settings.Default.PELRIMEXControlFolder.Replace("/", "\\");
                //Cert password - always from backend setting (the same one that generated the
                //private key being deployed here), so this new mapping is always a self-consistent
                //cert+password pair that matches the already-maintained databases.
                var certPassword = AppSettingsHelper.GetSetting(AppSettingKey.Cert_SigningPassword)
                    ?? throw new Exception($"{AppSettingKey.Cert_SigningPassword} is not configured in App Settings.");
                // The certificate procedure runs before any row is inserted, so if it throws, no
                // tQQDatabase row exists.
                var isSuccess = _repositoryMSSQLHelper.ExecuteCertificate(model.ServerInstance, model.Schema, "EQQuery", model.SQLServerUser, model.SQLServerPassword, spCertificate, model.Database, path, certPassword);

                //If success (no exception was thrown)
                var newDatabase = new tQQDatabase();
                // When isSuccess is false, nothing is saved and the returned DatabaseId is the
                // default of a new tQQDatabase.
                if (isSuccess)
                {
                    //Get necessary things
                    var typeQueryWho = sQLServerEQQueryEntities.tQQTypeQueries.Where(e => e.QuickQueryType.Equals("Who or What")).FirstOrDefault();
                    var typeQueryData = sQLServerEQQueryEntities.tQQTypeQueries.Where(e => e.QuickQueryType.Equals("Data Audit")).FirstOrDefault();

                    //Check necessary things is null
                    if (typeQueryWho == null || typeQueryData == null)
                    {
                        throw new Exception($"{nameof(sQLServerEQQueryEntities.tQQTypeQueries)} is not found.");
                    }

                    //If success, execute create data for tQQDatabase, tQQTypeQueryByDatabase and tQQUserDatabase

                    //1. Create new tQQDatabase
                    newDatabase.ServerInstance = model.ServerInstance;
                    newDatabase.Database = model.Database;
                    newDatabase.Schema = model.Schema;
                    newDatabase.IsActive = model.IsActive;

                    sQLServerEQQueryEntities.tQQDatabases.Add(newDatabase);
                    // Saved on its own first so the generated DatabaseId is filled in before the
                    // child rows below use it.
                    sQLServerEQQueryEntities.SaveChanges();

                    var targetDatabase = newDatabase;

                    //Add QQUser login and mapping so that we don't need Certificate.
                    try
                    {
                        var connectionString = BuildConnectionString(model.ServerInstance, model.Database, model.SQLServerUser, model.SQLServerPassword);

                        var connectionStringSettings = new ConnectionStringSettings(model.Database, connectionString, "System.Data.SqlClient");

                        // Failure to create the user mapping is swallowed, and registration of the
                        // database goes on.
                        _repositoryMSSQLHelper.CreatePELRIMEXUserMapping(connectionStringSettings);
                    }
                    catch { }

                    //2. Create new tQQTypeQueryByDatabase of Who or What and of Data Audit
                    sQLServerEQQueryEntities.tQQTypeQueryByDatabases.Add(new tQQTypeQueryByDatabase
                    {
                        DatabaseId = targetDatabase.DatabaseId,
                        QuickQueryTypeKey = typeQueryWho.QuickQueryTypeKey
                    });

                    sQLServerEQQueryEntities.tQQTypeQueryByDatabases.Add(new tQQTypeQueryByDatabase
                    {
                        DatabaseId = targetDatabase.DatabaseId,
                        QuickQueryTypeKey = typeQueryData.QuickQueryTypeKey
                    });

                    //3. Verify foreign key before create tQQUserDatabase
                    var data = new List<KeyWithTwoValuesPair>();
                    // ValueQuoteWrap is true for the string user id and false for the numeric
                    // DatabaseId.
                    data.Add(new KeyWithTwoValuesPair { Key = "tQQAspNetUsers", Value1 = "Id", Value2 = userId, ValueQuoteWrap = true });
                    data.Add(new KeyWithTwoValuesPair { Key = "tQQDatabase", Value1 = "DatabaseId", Value2 = newDatabase.DatabaseId.ToString(), ValueQuoteWrap = false });

                    // Any exception from here on happens after the tQQDatabase row was already
                    // saved. Only the still-pending type-query and user-database rows are
                    // discarded.
                    var fks = _utilityWrapper.VerifyForeignKeys(data);
                    if (fks.Count > 0)
                    {
                        var message = $"Foreign Key(s) does not exist: {string.Join(", ", fks)}";
                        throw new Exception(message);
                    }

                    //4. Create new tQQUserDatabase
                    var newUserDatabase = new tQQUserDatabase
                    {
                        DatabaseId = newDatabase.DatabaseId,
                        UserId = userId
                    };

                    sQLServerEQQueryEntities.tQQUserDatabases.Add(newUserDatabase);

                    //5. Save all changes
                    sQLServerEQQueryEntities.SaveChanges();
                }

                //6. Return result
                var viewModel = new CreateDatabaseViewModel
                {
                    DatabaseId = newDatabase.DatabaseId
                };

                return viewModel;
            }
        }

        /// <summary>
        /// Gets the databases MSSQL.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns></returns>
        private GetDatabasesViewModel GetDatabasesMSSQL(QueryModel model, string userId)
        {
            using (var sQLServerEQQueryEntities = _sQLServerPELRIMEXDbContext.Create())
            {
                //1. Init data output
                var databases = sQLServerEQQueryEntities.tQQDatabases.AsQueryable();
                // All rows are loaded and mapped into memory. Ordering, filtering and paging below
                // work on that list.
                var list = databases.AsEnumerable().Select(f => Mapper.Map<GetDatabaseViewModel>(f)).ToList();

                //check order
                if (model.Order != null)
                {
                    if (model.Order.FieldName == "UserName")
                    {
                        try
                        {
                            // For the UserName field, Order.Type carries a user name, not a sort
                            // direction.
                            var username = model.Order.Type;
                            var user = sQLServerEQQueryEntities.tQQAspNetUsers.Where(s => s.UserName == username).FirstOrDefault();
                            if (user != null)
                            {
                                // The database ids come out ordered by login count, lowest first.
                                var listDBsHistory = sQLServerEQQueryEntities.tQQLoginHistories.Where(s => s.UserId == user.Id)
                                                     .GroupBy(s => s.DatabaseId).Select(s => new { DatabaseId = s.Key, Frequence = s.Count() }).OrderBy(s => s.Frequence).Select(s => s.DatabaseId).ToList();

                                //sort summary
                                list = list.OrderByDescending(s => listDBsHistory.IndexOf(s.DatabaseId)).ToList();
                            }
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        // BuildOrdering checks the field and direction before the text reaches
                        // Dynamic LINQ.
                        list = list.AsQueryable().OrderBy(BuildOrdering(model.Order.FieldName, model.Order.Type)).ToList();
                    }
                }
                else
                {
                    list = list.OrderBy(s => s.DatabaseId).ToList();
                }

                //2. Check filter
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    var filters = new List<string>();
                    foreach (var item in model.Filters)
                    {
                        // Filters with an empty value are skipped. If all are empty, no filter is
                        // applied.
                        if (!string.IsNullOrEmpty(item.FilterValue))
                        {
                            var whereString = typeof(GetDatabaseViewModel).GetWhereConditionString(item.FieldName, item.FilterValue, item.Comparision);
                            filters.Add(whereString);
                        }
                    }
                    if (filters.Count > 0)
                    {
                        if (filters.Count > 1)
                        {
                            //merge all conditions into 1 string
                            string allFilters = string.Join(" AND ", filters);

                            //Execute where string
                            list = list.AsQueryable().Where(allFilters).ToList();
                        }
                        else
                        {
                            list = list.AsQueryable().Where(filters[0]).ToList();
                        }
                    }
                }

                //3. Paging
                var totalItems = list.Count();
                // Page is 1-based. Page 2 with Count 10 skips 10 rows and takes the next 10. A
                // Count of 0 returns an empty page.
                list = list.Skip((model.Page - 1) * model.Count).Take(model.Count).ToList();

                //Output
                var viewModel = new GetDatabasesViewModel
                {
                    Data = list,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };
                return viewModel;
            }
        }

        /// <summary>
        /// Gets all databases MSSQL.
        /// </summary>
        /// <returns></returns>
        private GetDatabasesViewModel GetAllDatabasesMSSQL()
        {
            using (var sQLServerEQQueryEntities = _sQLServerPELRIMEXDbContext.Create())
            {
                var databases = sQLServerEQQueryEntities.tQQDatabases.AsQueryable();
                var list = databases.AsEnumerable().Select(f => Mapper.Map<GetDatabaseViewModel>(f)).ToList();

                //2. Order by DatabaseId
                list = list.OrderBy(s => s.DatabaseId).ToList();
                // ItemPerPage equals the total, so the whole list is one page.
                var totalItems = list.Count();

                var viewModel = new GetDatabasesViewModel
                {
                    Data = list,
                    ItemPerPage = totalItems,
                    TotalItems = totalItems,
                    CurrentPage = 1
                };
                return viewModel;
            }
        }

        /// <summary>
        /// Gets the database for anonymous MSSQL.
        /// </summary>
        /// <param name="Id">The identifier.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">tQQDatabases is not found.</exception>
        private GetDatabaseViewModel GetDatabaseForAnonymousMSSQL(int Id)
        {
            //Init entities from ModelContext
            using (var sQLServerEQQueryEntities = _sQLServerPELRIMEXDbContext.Create())
            {
                //Get necessary data and check null
                var database = sQLServerEQQueryEntities.tQQDatabases.FirstOrDefault(s => s.DatabaseId == Id);

                if (database == null)
                {
                    throw new Exception($"{nameof(sQLServerEQQueryEntities.tQQDatabases)} is not found.");
                }

                //Map to viewModel
                var viewModel = Mapper.Map<GetDatabaseViewModel>(database);
                // The mapped value is always replaced with "sa" before returning.
                viewModel.SQLServerUser = "sa";

                return viewModel;
            }
        }

        /// <summary>
        /// Gets the setting database MSSQL.
        /// </summary>
        /// <param name="Id">The identifier.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">tQQDatabases is not found.</exception>
        private GetDatabaseViewModel GetSettingDatabaseMSSQL(int Id, string userId)
        {
            //Init entities from ModelContext
            using (var sQLServerEQQueryEntities = _sQLServerPELRIMEXDbContext.Create())
            {
                //Get necessary data and check null
                var database = sQLServerEQQueryEntities.tQQDatabases.FirstOrDefault(s => s.DatabaseId == Id);

                if (database == null)
                {
                    throw new Exception($"{nameof(sQLServerEQQueryEntities.tQQDatabases)} is not found.");
                }

                //Map to viewModel
                var viewModel = Mapper.Map<GetDatabaseViewModel>(database);
                // The mapped value is always replaced with "sa" before returning.
                viewModel.SQLServerUser = "sa";

                return viewModel;
            }
        }

        /// <summary>
        /// Executes the certificate.
        /// </summary>
        /// <exception cref="System.Exception">
        /// Cannot connect to database. Please make sure username or password entered correctly or database exists.
        /// or
        /// Database does not exist. Please check it again.
        /// or
        /// Schema does not exist. Please check it again.
        /// </exception>
        private bool ExecuteCertificate(string server, string schema, string database, string userid, string password, string spCertificate, string targetDatabase, string path, string certPassword)
        {
            // The steps run in a fixed order: connect, check that the target database exists,
            // check the schema, run the certificate procedure, then grant. Each check throws with
            // its own message, so the caller can tell which step failed.
            try
            {
                //1. Init connection string from
                string connectionString = string.Empty;
                string providerName = string.Empty;

                connectionString = BuildConnectionString(server, database, userid, password);
                providerName = "System.Data.SqlClient";

                //init ConnectionStringSettings
                var connectionStringSettings = new ConnectionStringSettings(database, connectionString, providerName);

                //Check if this is valid connection
                if (CheckConnectionStringSettings(connectionStringSettings))
                {
                    //2. Check targetDatabaseName exist and check Schema exist then execute certificate sp pQQCreateCertificateAndUserOnClientDb
                    var isTargetDatabaseExist = CheckTargetDatabaseExist(connectionStringSettings, targetDatabase);
                    if (!isTargetDatabaseExist)
                    {
                        throw new Exception($"Database does not exist. Please check it again.");
                    }

                    //Check if Schema exist
                    var isSchemaExist = CheckSchemaExist(connectionStringSettings, schema, targetDatabase);
                    if (!isSchemaExist)
                    {
                        throw new Exception($"Schema does not exist. Please check it again.");
                    }

                    //Execute sp pQQCreateCertificateAndUserOnClientDb
                    ExecuteCertificateSP(connectionStringSettings, spCertificate, targetDatabase, path, certPassword);

                    //Grant schema selection to QQCertUser
                    GrantSchemaSelectPermissionToQQCertUser(connectionStringSettings, schema, targetDatabase);
                }
                else
                {
                    throw new Exception($"Cannot connect to database. Please make sure username or password entered correctly or database exists.");
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Checks the connection string settings.
        /// </summary>
        /// <param name="connectionStringSettings">The connection string settings.</param>
        /// <returns></returns>
        private bool CheckConnectionStringSettings(ConnectionStringSettings connectionStringSettings)
        {
            try
            {
                // ConnectionStringSettings.ToString returns its connection string. Any failure to
                // open, including bad credentials, is reported as false.
                using (var con = new SqlConnection(connectionStringSettings.ToString()))
                {
                    con.Open();
                    con.Close();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the target database exist.
        /// </summary>
        /// <param name="connectionStringSettings">The connection string settings.</param>
        /// <param name="targetDatabase">The target database.</param>
        /// <returns></returns>
        private bool CheckTargetDatabaseExist(ConnectionStringSettings connectionStringSettings, string targetDatabase)
        {
            try
            {
                // Single quotes are doubled so the name stays inside the N'' literal. Any error is
                // treated as "does not exist".
                var query = $"SELECT name FROM master.sys.databases WHERE name = N'{targetDatabase?.Replace("'", "''")}'";
                return ExecuteQuery(connectionStringSettings, query);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the schema exist.
        /// </summary>
        /// <param name="connectionStringSettings">The connection string settings.</param>
        /// <param name="schema">The schema.</param>
        /// <param name="targetDatabase">The target database.</param>
        /// <returns></returns>
        private bool CheckSchemaExist(ConnectionStringSettings connectionStringSettings, string schema, string targetDatabase)
        {
            try
            {
                // The database name is bracket-escaped and the schema is quote-escaped. Database
                // x]y with schema o'k gives [x]]y].sys.schemas ... N'o''k'.
                var query = $"SELECT name FROM [{targetDatabase?.Replace("]", "]]")}].sys.schemas WHERE name = N'{schema?.Replace("'", "''")}'";
                return ExecuteQuery(connectionStringSettings, query);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="stringSettings">The string settings.</param>
        /// <param name="query">The query.</param>
        /// <returns></returns>
        private bool ExecuteQuery(ConnectionStringSettings stringSettings, string query)
        {
            using (SqlConnection con = new SqlConnection(stringSettings.ToString()))
            {
                using (SqlCommand cmd = new SqlCommand(query, con))
                {
                    con.Open();
                    // True when the query returns at least one row.
                    return cmd.ExecuteReader().HasRows;
                }
            }
        }

        /// <summary>
        /// Executes the certificate sp.
        /// </summary>
        /// <param name="connectionStringSettings">The connection string settings.</param>
        /// <param name="spCertificate">The sp certificate.</param>
        /// <param name="targetDatabase">The target database.</param>
        /// <param name="path">The path.</param>
        private void ExecuteCertificateSP(ConnectionStringSettings connectionStringSettings, string spCertificate, string targetDatabase, string path, string certPassword)
        {
            using (SqlConnection con = new SqlConnection(connectionStringSettings.ToString()))
            {
                using (SqlCommand cmd = new SqlCommand(spCertificate, con))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@TargetDatabaseName", SqlDbType.NVarChar).Value = targetDatabase;
                    cmd.Parameters.Add("@CertificatePath", SqlDbType.NVarChar).Value = path;
                    // The same password is passed for both decryption and encryption.
                    cmd.Parameters.Add("@DecryptionPassword", SqlDbType.NVarChar).Value = certPassword;
                    cmd.Parameters.Add("@EncryptionPassword", SqlDbType.NVarChar).Value = certPassword;

                    con.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Grants the schema select permission to qq cert user.
        /// </summary>
        /// <param name="connectionStringSettings">The connection string settings.</param>
        /// <param name="schema">The schema.</param>
        /// <param name="targetDatabase">The target database.</param>
        private void GrantSchemaSelectPermissionToQQCertUser(ConnectionStringSettings connectionStringSettings, string schema, string targetDatabase)
        {
            using (SqlConnection con = new SqlConnection(connectionStringSettings.ToString()))
            {
                // USE and GRANT are sent as one batch, so the grant applies in the target database
                // even though the connection's catalog is EQQuery. Both names are bracket-escaped.
                using (SqlCommand cmd = new SqlCommand($"USE [{targetDatabase?.Replace("]", "]]")}] GRANT SELECT ON SCHEMA::[{schema?.Replace("]", "]]")}] TO QQCertUser ;", con))
                {
                    cmd.CommandType = CommandType.Text;
                    con.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static string BuildConnectionString(string server, string database, string userId, string password)
        {
            // Null parts become empty strings. The connection is encrypted but accepts the server
            // certificate without validation.
            return new SqlConnectionStringBuilder
            {
                DataSource = server ?? string.Empty,
                InitialCatalog = database ?? string.Empty,
                UserID = userId ?? string.Empty,
                Password = password ?? string.Empty,
                PersistSecurityInfo = true,
                ConnectTimeout = 60,
                TrustServerCertificate = true,
                Encrypt = true
            }.ConnectionString;
        }

        private static string BuildOrdering(string fieldName, string type)
        {
            // The lookup ignores case, and the property's declared name is returned, so
            // "databaseid" becomes "DatabaseId". Unknown fields throw instead of reaching Dynamic
            // LINQ.
            var property = typeof(GetDatabaseViewModel).GetProperty(fieldName ?? string.Empty,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
            {
                throw new Exception($"Cannot order by '{fieldName}'.");
            }

            // Only asc, ascending, desc, descending or empty are accepted, in any case.
            // ("databaseid", " DESC ") gives "DatabaseId desc". An empty direction leaves only the
            // name, which Dynamic LINQ sorts ascending.
            var direction = (type ?? string.Empty).Trim().ToLowerInvariant();
            if (direction != string.Empty && direction != "asc" && direction != "ascending"
                && direction != "desc" && direction != "descending")
            {
                throw new Exception($"Invalid order type '{type}'.");
            }

            return property.Name + " " + direction;
        }

        #endregion "Private Methods"
    }
}
