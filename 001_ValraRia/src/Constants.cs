/*
 * Holds the shared constants: setting and folder keys, folder names, connection string templates,
 * SQL text for SQL Server, MySQL and PostgreSQL, and stored procedure and parameter names. It also
 * holds the database system enum, SSL flag names and default ports. The templates use numbered
 * placeholders for string.Format, and several number them out of order, so callers must match each
 * template's own numbering rather than the order the slots appear in. MySQLDataAccess builds its
 * MySQL statements inline instead of reading them from here, so editing a MySQL query here does
 * not change what that class runs.
 */
using System;
using System.ComponentModel;

namespace ValraRia
{
    public static partial class Constants
    {
        /// <summary>
        /// Most values from here to CertificateFolderName repeat the constant's own name, dropping
        /// a trailing Name where the constant has one.
        /// </summary>
        public const string SQLServerScriptFolder = "SQLServerScriptFolder";

        public const string MySQLScriptFolder = "MySQLScriptFolder";

        public const string PostgreSQLScriptFolder = "PostgreSQLScriptFolder";

        public const string WebsiteFolderName = "WebsiteFolder";

        public const string BackupFolderName = "BackupFolder";

        public const string SQLServerSourcePELRIMEXControlFolderName = "SQLServerSourcePELRIMEXControlFolder";

        public const string MySQLSourcePELRIMEXControlFolderName = "MySQLSourcePELRIMEXControlFolder";

        public const string PostgreSQLSourcePELRIMEXControlFolderName = "PostgreSQLSourcePELRIMEXControlFolder";

        public const string DestinationPELRIMEXControlFolderName = "DestinationPELRIMEXControlFolder";

        /// <summary>
        /// This value differs from PELRIMEXControlFolderNameNew only in letter case, so a
        /// case-sensitive lookup treats the two as separate keys while a case-insensitive one does
        /// not.
        /// </summary>
        public const string PELRIMEXControlFolderName = "PelrimexControlFolder";

        public const string PELRIMEXControlFolderNameNew = "PELRIMEXControlFolder";

        public const string CertificateFolderName = "CertificateFolder";

        public const string SystemDatabaseServerType = "SystemDatabaseServerType";

        /// <summary>
        /// Holds the same text as PELRIMEXAppSubFolder further down.
        /// </summary>
        public const string DestinationWebFolderName = "PELRIMEX_App";

        public const string LicenseFolderName = "License";

        public const string LicenseFile = "LicenseFile";

        /// <summary>
        /// Matches the [name] column returned by GetAllDatabase and the SQL Server existence checks
        /// below.
        /// </summary>
        public const string NameField = "name";

        public const string ApplicationPoolNone = "None";

        public const string DefaultApplicationPool = "DefaultAppPool";

        public const string KeyDisplayMember = "Name";

        public const string KeyValueMember = "Value";

        public const string ProxyHttp = "http";

        public const string ProxyHttps = "https";

        public const string IPAddressAllUnassigned = "All Unassigned";

        /// <summary>
        /// Stored value paired with the display label IPAddressAllUnassigned just above.
        /// </summary>
        public const string ValueAllUnassigned = "*";

        /// <summary>
        /// Three colon-separated slots. For example, string.Format(BindingInfo, "*", 8081, "")
        /// gives "*:8081:", with the last slot left empty.
        /// </summary>
        public const string BindingInfo = "{0}:{1}:{2}";

        /// <summary>
        /// A file search pattern that matches names ending in .sql, not an extension string to
        /// compare against.
        /// </summary>
        public const string SqlExtension = "*.sql";

        public const string BakExtension = "*.bak";

        /// <summary>
        /// The default SQL Server schema.
        /// </summary>
        public const string DboSchema = "dbo";

        /// <summary>
        /// This folder name contains spaces and starts with a digit, so it must be quoted wherever
        /// it reaches a command line.
        /// </summary>
        public const string PELRIMEXEnvironmentFolder = "1_EQQuery Environment Scripts";

        public const string ElmahFolder = "05ElmahStoredProcedures";

        public const string Certificate = "Certificate";

        public const string SQLServerBackupScriptFolder = "SQLServerBackupScriptFolder";

        public const string DatabasesFolder = "Databases";

        public const string PELRIMEXControlFolder = "PELRIMEXControl";

        /// <summary>
        /// Root folder name, with the App, Control and InstallerLog subfolder names following it.
        /// </summary>
        public const string PELRIMEXRootFolder = "PELRIMEX";

        public const string PELRIMEXAppSubFolder = "PELRIMEX_App";

        public const string PELRIMEXControlSubFolder = "PELRIMEX_Control";

        public const string PELRIMEXInstallerLogSubFolder = "PELRIMEX_InstallerLog";

        public const string BackupFolder = "Backup";

        /// <summary>
        /// Backup subfolder names whose digits match SQLServerShortVersion10 and
        /// SQLServerShortVersion13.
        /// </summary>
        public const string BackupFolderVersion10 = "v10";

        public const string BackupFolderVersion13 = "v13";

        public const string SavedSQLObjectsPath = "SavedSQLObjects";

        /// <summary>
        /// A colon-delimited key with a section name, then a setting name.
        /// </summary>
        public const string AppSettingKeyControlSavedSQLObjectsFolderPath = "Control:SavedSQLObjectsFolderPath";

        public const string InstallPackageFolder = "InstallPackage";

        public const string SQLServerUpgradeScriptFolder = "SQLServerUpgradeScriptFolder";

        public const string MySQLUpgradeScriptFolder = "MySQLUpgradeScriptFolder";

        public const string PostgreSQLUpgradeScriptFolder = "PostgreSQLUpgradeScriptFolder";

        public const string SQLServerUninstallScriptFolder = "SQLServerUninstallScriptFolder";

        public const string MySQLUninstallScriptFolder = "MySQLUninstallScriptFolder";

        public const string PostgreSQLUninstallScriptFolder = "PostgreSQLUninstallScriptFolder";

        public const string PELRIMEXVersion = "PELRIMEXVersion";

        public const string PELRIMEXVersionNew = "AppVersion";

        public const string InstalledBuildLevelField = "InstalledBuildLevel";

        /// <summary>
        /// Compared against the major part of the version returned by GetSQLServerVersion; for
        /// example, "13.0.5026.0" has major part "13".
        /// </summary>
        public const string SQLServerShortVersion10 = "10";

        public const string SQLServerShortVersion13 = "13";

        public const string EncryptionKeyStrong = "ENCRYPTION_KEY_PLACEHOLDER";

        public const string AppNameReg = "ValraRia";

        public const string AppVersionReg = "1.0";

        public const string GetAll = "*";

        public const string SplashKey = "/";

        /// <summary>
        /// A regex character class that matches a single forward slash.
        /// </summary>
        public const string RegexSplashKey = "[/]";

        /// <summary>
        /// Both of these values are a single backslash, because a verbatim string does not treat
        /// the backslash as an escape.
        /// </summary>
        public const string VituralSingleSplashKey = @"\";

        public const string VituralSplashKey = @"\";

        /// <summary>
        /// This pattern matches every file name in a .NET directory search, including names with no
        /// extension.
        /// </summary>
        public const string SelectAllFileWithExtension = "*.*";

        /// <summary>
        /// The text is a colon, which is character code 58.
        /// </summary>
        public const string KeyCode58 = ":";

        /// <summary>
        /// Matches the connectionStrings section name in .NET configuration files.
        /// </summary>
        public const string ConnectionStrings = "connectionStrings";

        /// <summary>
        /// {0} is the server, {1} the database, {2} the user, {3} the password and {4} the
        /// connection timeout in seconds.
        /// </summary>
        public const string ConnectionString = "Data Source={0}; Initial Catalog={1};User ID={2};Password={3};Connection Timeout={4}";
        
        /// <summary>
        /// Uses the same first four slots as ConnectionString, but fixes the timeout at 60 seconds
        /// and tags the connection with an App name.
        /// </summary>
        public const string DefaultConnectionString = "Data Source={0}; Initial Catalog={1};User ID={2};Password={3};App=EntityFramework;Connection Timeout=60";

        /// <summary>
        /// MultipleActiveResultSets lets one connection keep more than one open reader at a time.
        /// </summary>
        public const string MSSQLEQQueryEntitiesConnectionString = @"Data source={0};Initial catalog={1};persist security info=True;user id={2};password={3};Connection Timeout=60;MultipleActiveResultSets=True;";

        /// <summary>
        /// This is an Entity Framework string: metadata points at embedded model resources, and the
        /// inner provider connection string sits inside single quotes. The database is fixed to
        /// eqquery. {0} is the server, {1} the port, {2} the user and {3} the password.
        /// </summary>
        public const string MySQLEQQueryEntitiesConnectionString = @"metadata=res://*/Models.ModelContexts.MySQLContext.MySQLEQQModel.csdl|res://*/Models.ModelContexts.MySQLContext.MySQLEQQModel.ssdl|res://*/Models.ModelContexts.MySQLContext.MySQLEQQModel.msl;provider=MySql.Data.MySqlClient;provider connection string=';server={0};port={1};user id={2};password={3};persistsecurityinfo=True;database=eqquery;Convert Zero Datetime=True;ProcedureCacheSize=0;';";

        public const string QQConnectionString = "QQConnectionString";

        public const string DefaultConnection = "DefaultConnection";

        public const string SQLServerEQQueryEntitiesConnection = "SQLServerEQQueryEntities";

        public const string MySQLEQQueryEntitiesConnection = "MySQLEQQueryEntities";

        public const string PostgreSQLEQQueryEntitiesConnection = "PostgreSQLEQQueryEntities";

        public const string SQLServerProvider = "System.Data.SqlClient";

        public const string EntityProvider = "System.Data.EntityClient";

        public const string MySQLProvider = "MySql.Data.MySqlClient";

        public const string NpgsqlProvider = "Npgsql";

        /// <summary>
        /// The slots are out of textual order: {0} is the server, {1} the port, {2} the user, {3}
        /// the password and {4} the database. For example, arguments ("db1", 3306, "u", "p",
        /// "EQQuery") put 3306 into PORT.
        /// </summary>
        public const string MySQLConnectionString = "SERVER={0};USER ID={2};PORT={1};PASSWORD={3};DATABASE={4};persistsecurityinfo=True;Convert Zero Datetime=True;ProcedureCacheSize=0;";

        /// <summary>
        /// {0} is the host, {1} the port, {2} the database, {3} the username and {4} the password.
        /// </summary>
        public const string PostgreSQLConnectionString = "Host={0};Port={1};Database={2};Username={3};Password={4};";

        #region databases

        public const string PelrimexLogin = "PELRIMEXLogin";

        /// <summary>
        /// master and postgres are the default maintenance databases that a server-level connection
        /// can open before any application database exists.
        /// </summary>
        public const string MasterDatabase = "master";

        public const string SysDatabase = "sys";

        public const string Eqquery = "EQQuery";

        public const string PelrimexDemo = "PELRIMEXDemo";

        public const string PostgresDatabase = "postgres";

        #endregion databases

        #region Queries

        /// <summary>
        /// dbid above 4 skips SQL Server's four built-in system databases. ReportServer databases
        /// and EQQuery are also left out.
        /// </summary>
        public const string GetAllDatabase = "SELECT [name] FROM master.dbo.sysdatabases WHERE dbid > 4 and [name] not like 'ReportServer%' and [name]<>'EQQuery'";

        public const string CheckExistEQQuery = "SELECT name from sys.databases where name='EQQuery'";

        public const string CheckExistPELRIMEXDemo = "SELECT name from sys.databases where name='PELRIMEXDemo'";

        public const string UpdateVersion = "UPDATE EQQuery.dbo.tQQControl SET InstalledBuildLevel=@version";

        public const string GetSQLServerInstalledVersion = "SELECT TOP 1* FROM EQQuery.dbo.tQQControl";

        public const string GetMySQLInstalledVersion = "SELECT * FROM EQQuery.tQQControl LIMIT 1";

        /// <summary>
        /// The table name is double-quoted because PostgreSQL folds unquoted identifiers to lower
        /// case.
        /// </summary>
        public const string GetPostgreSQLInstalledVersion = "SELECT * FROM public.\"tQQControl\" LIMIT 1";

        public const string UpdatePelrimexLoginPassword = "IF EXISTS ( SELECT * FROM sys.server_principals WHERE NAME = 'PELRIMEXLogin' ) " +
                                                        "BEGIN " +
                                                        "Declare @sql nvarchar (500) " +
                                                        "SET @sql = 'USE master " +
                                                        " ALTER LOGIN PELRIMEXLogin WITH PASSWORD = ''' + REPLACE(@Password, '''', '''''') + ''';' " +
                                                        "EXEC (@sql) " +
                                                        "IF EXISTS (SELECT name FROM master.sys.databases WHERE name = N'EQQuery') " +
                                                        "BEGIN " +
                                                        "SET @sql = 'USE EQQuery " +
                                                        "ALTER USER PELRIMEXUser WITH LOGIN = PELRIMEXLogin' " +
                                                        "EXEC (@sql) " +
                                                        "END " +
                                                        "END " +
                                                        "ELSE " +
                                                        "BEGIN " +
                                                        "TRY " +
                                                        "EXEC [pQQAlterPELRIMEXLoginPassword]  @Password " +
                                                        "END TRY " +
                                                        "BEGIN CATCH " +
                                                        "END CATCH";

        /// <summary>
        /// SINGLE_USER WITH ROLLBACK IMMEDIATE ends other sessions and rolls back their open
        /// transactions, so the DROP is not blocked by open connections.
        /// </summary>
        public const string DropEQQueryDatabase = "IF EXISTS (\r\n" +
                                                       "\t\t\t                                        SELECT *\r\n" +
                                                       "\t\t\t                                        FROM sys.databases\r\n" +
                                                       "\t\t\t                                        WHERE NAME = 'EQQuery'\r\n" +
                                                       "\t\t\t                                        )\r\n" +
                                                       "\t                                                    BEGIN\r\n" +
                                                       "\t\t                                                    ALTER DATABASE EQQuery\r\n" +
                                                       "\r\n" +
                                                       "\t\t                                                    SET SINGLE_USER\r\n" +
                                                       "\t\t                                                    WITH ROLLBACK IMMEDIATE;\r\n" +
                                                       "\t\t                                                    DROP DATABASE EQQuery\r\n" +
                                                       "\t                                                    END";

        /// <summary>
        /// Returns a dotted version string such as "13.0.5026.0".
        /// </summary>
        public const string GetSQLServerVersion = "SELECT  SERVERPROPERTY('productversion')";

        /// <summary>
        /// Switches to EQQuery first so the sys.views lookup and the DROP VIEW both act in that
        /// database.
        /// </summary>
        public const string CheckAndRemoveIrrelevantViews = @"USE EQQuery 
                                                                IF EXISTS(select * FROM sys.views where name = 'vQQ_StylesAndCustomerOrders')
                                                                BEGIN
	                                                                DROP VIEW vQQ_StylesAndCustomerOrders
                                                                END";

        public const string GetMySQLVersion = "select @@version";

        /// <summary>
        /// Leaves out MySQL's own system schemas, so only user schemas are returned.
        /// </summary>
        public const string GetAllMySQLDatabases = "SELECT schema_name FROM information_schema.schemata  where schema_name not in ('mysql','information_schema','performance_schema','sys')";

        /// <summary>
        /// LIKE with no wildcard here works as a plain comparison against the name.
        /// </summary>
        public const string CheckExistMySQLEQQuery = "SELECT schema_name FROM information_schema.schemata  where schema_name like 'EQQuery'";

        public const string CheckExistMySQLEQQDemo = "SELECT schema_name FROM information_schema.schemata  where schema_name like 'PELRIMEXDemo'";

        /// <summary>
        /// {0} is the password and {1} the client schema. The statement drops the user first, so
        /// running it again recreates the login with the new password and a fresh set of grants.
        /// </summary>
        public const string CreateMySQLUser = "DROP USER IF EXISTS 'PELRIMEXLogin'@'%';" +
                                              "CREATE USER IF NOT EXISTS 'PELRIMEXLogin'@'%' IDENTIFIED BY '{0}';" +
                                              "GRANT ALL PRIVILEGES ON EQQuery.* TO 'PELRIMEXLogin'@'%';" +
                                              "GRANT select,insert,update,delete ON PELRIMEXDemo.* TO 'PELRIMEXLogin'@'%';" +
                                              "GRANT select,insert,update,delete ON {1}.* TO 'PELRIMEXLogin'@'%';" +
                                              "FLUSH PRIVILEGES;";

        /// <summary>
        /// {0} sits inside single quotes, so the caller must double any quotes in it. Only rows
        /// with IsDefault set are updated.
        /// </summary>
        public const string MySQLUpdateVersion = "UPDATE EQQuery.tqqcontrol SET InstalledBuildLevel='{0}' WHERE IsDefault=true";

        public const string GetPostgreSQLVersion = "SELECT version();";

        /// <summary>
        /// template0 and template1 are PostgreSQL's template databases, so they are excluded along
        /// with postgres.
        /// </summary>
        public const string GetAllPostgreSQLDatabases = "SELECT datname FROM pg_database WHERE datname NOT IN ('postgres', 'template0', 'template1');";

        public const string CheckExistPostgreSQLEQQuery = "SELECT datname FROM pg_database WHERE datname LIKE 'EQQuery';";

        public const string CheckExistPostgreSQLEQQDemo = "SELECT datname FROM pg_database WHERE datname LIKE 'PELRIMEXDemo'";

        /// <summary>
        /// {0} is the password and {1} the database. The role name is double-quoted so it keeps its
        /// mixed case.
        /// </summary>
        public const string CreatePostgreSQLUser = "DROP USER IF EXISTS \"PELRIMEXLogin\";" +

                                                    "CREATE ROLE \"PELRIMEXLogin\" WITH LOGIN PASSWORD '{0}';" +

                                                    "GRANT ALL PRIVILEGES ON DATABASE \"{1}\" TO \"PELRIMEXLogin\";";

        /// <summary>
        /// {0} is a schema name. This also hands ownership of the EQQuery database to PELRIMEXLogin and
        /// enables postgres_fdw for cross-database access.
        /// </summary>
        public const string GrantUserToEQQuery = "ALTER DATABASE \"EQQuery\" OWNER TO \"PELRIMEXLogin\";" +
                                                 "GRANT USAGE, CREATE ON SCHEMA \"{0}\" TO \"PELRIMEXLogin\";" +
                                                 "GRANT ALL ON ALL TABLES IN SCHEMA \"{0}\" TO \"PELRIMEXLogin\";" +
                                                 "CREATE EXTENSION IF NOT EXISTS postgres_fdw;" +
                                                 "GRANT ALL ON DATABASE \"EQQuery\" TO \"PELRIMEXLogin\";" +
                                                 "GRANT USAGE ON FOREIGN DATA WRAPPER postgres_fdw TO \"PELRIMEXLogin\";";

        /// <summary>
        /// {0} is a schema name. Unlike GrantUserToEQQuery, this grants read-only table access.
        /// </summary>
        public const string GrantUserToOtherDatabase = "GRANT SELECT ON ALL TABLES IN SCHEMA \"{0}\" TO \"PELRIMEXLogin\";" +
                                                       "GRANT SELECT ON ALL TABLES IN SCHEMA information_schema TO \"PELRIMEXLogin\";";

        public const string PostgreSQLUpdateVersion = "UPDATE public.\"tQQControl\" SET \"InstalledBuildLevel\"='{0}' WHERE \"IsDefault\"=true";

        /// <summary>
        /// Each of the six arguments is placed inside single quotes, so any quote in a value must
        /// be doubled by the caller.
        /// </summary>
        public const string SetupFDWConnection = "SELECT public.\"fQQ_SetupFDWConnection\"('{0}','{1}','{2}','{3}','{4}','{5}');";

        /// <summary>
        /// REASSIGN OWNED and DROP OWNED clear what the role owns and its privileges, so DROP USER
        /// can succeed. Because of EXCEPTION WHEN OTHERS THEN NULL, a failure at any step rolls
        /// back the whole block and reports no error.
        /// </summary>
        public const string RevokeQuery = "DO $$ BEGIN " +
                                          "IF EXISTS (SELECT 1 FROM pg_database WHERE datname = 'EQQuery') THEN REVOKE ALL PRIVILEGES ON DATABASE \"EQQuery\" FROM \"PELRIMEXLogin\"; " +
                                          "END IF; " +
                                          "IF EXISTS (SELECT 1 FROM pg_database WHERE datname = 'PELRIMEXDemo') THEN REVOKE ALL PRIVILEGES ON DATABASE \"PELRIMEXDemo\" FROM \"PELRIMEXLogin\"; " +
                                          "END IF; " +
                                          "REVOKE ALL PRIVILEGES ON ALL TABLES IN SCHEMA information_schema FROM \"PELRIMEXLogin\"; " +
                                          "REVOKE USAGE, CREATE ON SCHEMA public FROM \"PELRIMEXLogin\"; " +
                                          "REASSIGN OWNED BY \"PELRIMEXLogin\" TO postgres; " +
                                          "DROP OWNED BY \"PELRIMEXLogin\"; " +
                                          "DROP USER IF EXISTS \"PELRIMEXLogin\"; " +
                                          "EXCEPTION WHEN OTHERS THEN NULL; " +
                                          "END $$;";

        /// <summary>
        /// Ends every other session on PELRIMEXDemo and EQQuery, excluding the caller's own pid, so
        /// a following DROP DATABASE is not refused for active connections.
        /// </summary>
        public const string TerminateSectionQuery = "SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = 'PELRIMEXDemo' AND pid <> pg_backend_pid();" +
                                                    "SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = 'EQQuery' AND pid <> pg_backend_pid();";

        public const string DropPELRIMEXDemo = "DROP DATABASE IF EXISTS \"PELRIMEXDemo\";";

        public const string DropEQQuery = "DROP DATABASE IF EXISTS \"EQQuery\";";

        public const string DropUserPELRIMEXLogin = "DROP USER \"PELRIMEXLogin\";";

        #endregion Queries

        #region Procedure names

        /// <summary>
        /// The names with a database prefix can be called from any current database. The
        /// unqualified names resolve only in the database the connection is using.
        /// </summary>
        public const string SP_EstablishPelrimexEnvironment = "EQQuery.dbo.pQQEstablishPELRIMEXEnvironment";

        public const string SP_ExecuteRestoreBackupFile = "pQQRestoreBackUpFile";

        public const string SP_CreateCertUserOnClientDb = "pQQCreateCertificateAndUserOnClientDbSeparately";

        public const string SP_CreateCertUserOnClientDbWithDbName = "EQQuery.dbo.pQQCreateCertificateAndUserOnClientDbSeparately";

        public const string SP_AlterPELRIMEXLoginPass = "pQQAlterPELRIMEXLoginPassword";

        public const string SP_UpdatetQQControl = "pQQUpdatetQQControl";

        public const string SP_UpdatetQQControlWithDbName = "EQQuery.dbo.pQQUpdatetQQControl";

        public const string SP_UpdateUser = "pQQUpdateUser";

        public const string SP_UpdateUserWithDbName = "EQQuery.dbo.pQQUpdateUser";

        public const string SP_DropDatabaseAndUser = "pQQDropDatabaseAndPELRIMEXLogin";

        public const string SP_DropCertificate = "pQQDropCertificate";

        public const string SP_EstablishPELRIMEXEnvironmentAfterDropCertificate = "pQQEstablishPELRIMEXEnvironmentAfterDropCertificate";

        public const string SP_EstablishPELRIMEXEnvironmentAfterDropCertificateWithDbName = "EQQuery.dbo.pQQEstablishPELRIMEXEnvironmentAfterDropCertificate";

        /// <summary>
        /// The schema and routine names are backtick-quoted for MySQL. The PostgreSQL name below is
        /// double-quoted so its mixed case is kept.
        /// </summary>
        public const string SP_MySQLSetUpClientData = "`eqquery`.`pQQSetUpClientData`";

        public const string SP_PostgreSQLSetUpClientData = "public.\"pQQSetUpClientData\"";

        #endregion Procedure names

        #region Parameter names

        /// <summary>
        /// These names carry the @ prefix used for SQL Server parameters.
        /// MySQLDataAccess.SetUpClientData uses labels without it.
        /// </summary>
        public const string ServerNameParameter = "@ServerName";

        public const string SchemaNameParameter = "@SchemaName";

        public const string DatabaseNameParameter = "@DatabaseName";

        public const string PasswordToAccessDatabaseParameter = "@PasswordToAccessDatabase";

        public const string CertificatePathParameter = "@CertificatePath";

        public const string SavedSQLObjectsPathParameter = "@SavedSQLObjectsPath";

        #endregion Parameter names

        /// <summary>
        /// The explicit values 0 to 2 fix each member's number, so reordering the members does not
        /// change stored or compared integers.
        /// </summary>
        public enum DBSystemName
        {
            [Description("MSSQL")]
            MSSQL = 0,
            [Description("MySQL")]
            MySQL = 1,
            [Description("PostgreSQL")]
            PostgreSQL = 2
        }

        public const string LegacyCertPassword = "CERT_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// SSL flag names as plain strings.
        /// </summary>
        public const string SSLFlagNone = "None";

        public const string SSLFlagSsl = "Ssl";

        public const string SSLFlagSslNegotiateCert = "SslNegotiateCert";

        public const string SSLFlagSslRequireCert = "SslRequireCert";

        public const string SSLFlagSsl128 = "Ssl128";

        /// <summary>
        /// Default ports for the HTTP and HTTPS choices.
        /// </summary>
        public const int defaultHttpPort = 8081;

        public const int defaultHttpsPort = 443;
    }
}
