using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using ValraRia.Model;
using ValraRia.Properties;



namespace ValraRia.DataAccess
{
    /// <summary>
    /// Installer operations on SQL Server. Most of them use stored procedures or objects in the
    /// "EQQuery" database.
    /// </summary>
    public class SQLServerDataAccess
    {
        SQLServerConnector connector = new SQLServerConnector();

        /// <summary>
        /// Initialize the SQL data access object with the connecting string
        /// </summary>
        /// <param name="connectionString">The connection string</param>
        public SQLServerDataAccess(string connectionString)
        {
            this.connector = new SQLServerConnector(connectionString);
        }

        /// <summary>
        /// Initialize the SQL data access object with the connection string and dependencies object to show message box
        /// </summary>
        /// <param name="connectionString">The connection string</param>
        /// <param name="window">The parent window to show message box</param>
        /// <param name="isMetroUI">Determne the Metro UI or default</param>
        public SQLServerDataAccess(string connectionString, IWin32Window window, bool isMetroUI)
        {
            this.connector = new SQLServerConnector(connectionString, window, isMetroUI);
        }

        /// <summary>
        /// Check if the connection string exist and open connection
        /// </summary>
        /// <param name="showMessage">show message to notify when performing connection string test</param>
        /// <returns></returns>
        public bool CheckConnection(bool showMessage = true)
        {
            return this.connector.CheckConnectionString(showMessage);
        }

        /// <summary>
        /// Close connection that is opened if it is
        /// </summary>
        public bool CloseConnection()
        {
            return this.connector.CloseConnectionString();
        }

        /// <summary>
        /// Get list of databases that exist in DB server
        /// </summary>
        /// <returns>DataTable object</returns>
        public DataTable GetDatabaseList()
        {
            DataTable result = new DataTable();
            SqlCommand sqlCommand = new SqlCommand();
            string sqlQuery = "SELECT [name] FROM master.dbo.sysdatabases " +
                "WHERE dbid > 4 and [name] not like 'ReportServer%' and [name]<>'EQQuery'";
            connector.ExecuteReader(ref result, sqlQuery, sqlCommand);
            return result;
        }

        /// <summary>
        /// Execute multiple sql queries in script file content(includes GO keyword)
        /// </summary>
        /// <param name="script">file content</param>
        /// <returns></returns>
        public bool ExecuteScriptFile(string script, bool showMessage = true)
        {
            return connector.ExecuteNonQueryWithGoCommand(script, showMessage);
        }

        /// <summary>
        /// Set up new PELRIMEX Environment
        /// </summary>
        /// <param name="parameters">parameters of Store procedure</param>
        /// <returns></returns>
        public bool SetUpPelrimexEnvironment(Dictionary<string, string> parameters)
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            // Each dictionary key is used as the parameter name as given, so keys must include the
            // "@" prefix the procedure expects.
            foreach (KeyValuePair<string, string> p in parameters)
            {
                sqlCommand.Parameters.Add(p.Key, SqlDbType.VarChar).Value = p.Value;
            }

            return connector.ExecuteNonQuery("EQQuery.dbo.pQQEstablishPELRIMEXEnvironment", sqlCommand, true);
        }

        /// <summary>
        /// Set up new PELRIMEX Environment
        /// </summary>
        /// <param name="certPath">the location of cer file</param>
        /// <returns></returns>
        public bool SetUpPelrimexEnvironmentAfterDropCertificate(string certPath)
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.Add("@certificatePath", SqlDbType.VarChar).Value = certPath;
            return connector.ExecuteNonQuery("EQQuery.dbo.pQQEstablishPELRIMEXEnvironmentAfterDropCertificate", sqlCommand, true);
        }
        /// <summary>
        /// Restore bakeup file
        /// </summary>
        /// <param name="path"></param>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public bool RestoreBackupFile(string path, string dbName)
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.Add("@path", SqlDbType.VarChar).Value = path;
            sqlCommand.Parameters.Add("@dbName", SqlDbType.NVarChar).Value = dbName;
            // Unlike the other procedures, this name has no database prefix, so it resolves in the
            // connection's current database.
            return connector.ExecuteNonQuery("pQQRestoreBackUpFile", sqlCommand, true);
        }

        /// <summary>
        /// Create user on client's database
        /// </summary>
        /// <param name="certPath">the location of cer file</param>
        /// <param name="clientDbName">client database name</param>
        /// <returns></returns>
        public bool CreateUserAndCertOnClientDb(string certPath, string clientDbName, string decryptionPassword, string encryptionPassword)
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.Add("@CertificatePath", SqlDbType.NVarChar).Value = certPath;
            sqlCommand.Parameters.Add("@TargetDatabaseName", SqlDbType.NVarChar).Value = clientDbName;
            sqlCommand.Parameters.Add("@DecryptionPassword", SqlDbType.NVarChar).Value = decryptionPassword;
            sqlCommand.Parameters.Add("@EncryptionPassword", SqlDbType.NVarChar).Value = encryptionPassword;
            return connector.ExecuteNonQuery("EQQuery.dbo.pQQCreateCertificateAndUserOnClientDbSeparately", sqlCommand, true);
        }

        /// <summary>
        /// Creates the cross-database certificate again and writes its .cer and .pvk files into
        /// certFolder. The same password protects the certificate and the exported private key.
        /// </summary>
        public bool GenerateCertificateAndExport(string certFolder, string pvkPassword)
        {
            // Escape single quotes in the password
            string safePass = pvkPassword.Replace("'", "''");

            // Build the target paths, escaping each
            string certPath = certFolder.TrimEnd('\\') + "\\QQCrossDbCertificate.cer";
            // Trailing backslashes are trimmed so the file name is joined with exactly one; for
            // example "C:\Certs\" gives "C:\Certs\QQCrossDbCertificate.cer".
            string pvkPath = certFolder.TrimEnd('\\') + "\\QQCrossDbCertificate.pvk";
            string safeCertPath = certPath.Replace("'", "''");
            string safePvkPath = pvkPath.Replace("'", "''");

            // Expiry date 30 years from today
            var expiryDate = DateTime.UtcNow.AddYears(30);
            string expiryStr = expiryDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

            // --- Step 1: Drop signature if exist ---
            var dropCodeSignature = @"
USE EQQuery;
DECLARE @drop NVARCHAR(MAX) = '';
SELECT
  @drop = @drop +
  'DROP SIGNATURE FROM ' +
  QUOTENAME(OBJECT_SCHEMA_NAME(cp.major_id)) + '.' + QUOTENAME(OBJECT_NAME(cp.major_id)) +
  ' BY CERTIFICATE QQCrossDbCertificate; '
FROM sys.crypt_properties cp
INNER JOIN sys.certificates c  ON cp.thumbprint = c.thumbprint
INNER JOIN sys.objects      o  ON o.object_id   = cp.major_id
WHERE c.name = N'QQCrossDbCertificate'
  AND cp.class = 1;
IF LEN(ISNULL(@drop,'')) > 0 EXEC(@drop);";

            // --- Step 2: Drop user and certificate if exist ---
            var dropCreateUserCert = @"
USE EQQuery;
IF EXISTS (SELECT * FROM sys.database_principals WHERE name = N'QQCertUser')
    DROP USER QQCertUser;
IF EXISTS (SELECT * FROM sys.certificates WHERE name = N'QQCrossDbCertificate')
    DROP CERTIFICATE QQCrossDbCertificate;";

            // --- Step 3: Create the certificate ---
            var createCertSql = $@"
USE EQQuery;
CREATE CERTIFICATE QQCrossDbCertificate
    ENCRYPTION BY PASSWORD = N'{safePass}'
    WITH SUBJECT = N'QQ Cross-Database Access Certificate',
         EXPIRY_DATE = '{expiryStr}';";

            // --- Step 4: Export to .cer and .pvk ---
            var exportCertSql = $@"
USE EQQuery;
BACKUP CERTIFICATE QQCrossDbCertificate
    TO FILE = N'{safeCertPath}'
    WITH PRIVATE KEY (
        FILE = N'{safePvkPath}',
        DECRYPTION BY PASSWORD = N'{safePass}',
        ENCRYPTION BY PASSWORD = N'{safePass}'
    );";


            // Run the script in sequence
            ExecuteScriptFile(dropCodeSignature, false);   // drop signature if exist
            // The && chain stops at the first failed step, so the certificate is never created or
            // exported after a failed drop.
            return ExecuteScriptFile(dropCreateUserCert, true) &&     // drop user and certificate if exist
                   ExecuteScriptFile(createCertSql, true) &&          // create certificate
                   ExecuteScriptFile(exportCertSql , true);           // export .cer/.pvk
        }

        /// <summary>
        /// Update PELRIMEXLogin password
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool AlterPELRIMEXLoginPass(string password)
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.Add("@password", SqlDbType.VarChar).Value = password;
            return connector.ExecuteNonQuery("pQQAlterPELRIMEXLoginPassword", sqlCommand, true);
        }

        /// <summary>
        /// Export existing certifcate
        /// </summary>
        /// <param name="certFolder"></param>
        /// <param name="pvkPassword"></param>
        /// <returns></returns>
        public bool ExportExistingCertificate(string certFolder, string pvkPassword)
        {
            // Escape single quotes in the password
            string safePass = pvkPassword.Replace("'", "''");

            // Build the target paths, escaping each
            string certPath = certFolder.TrimEnd('\\') + "\\QQCrossDbCertificate.cer";
            string pvkPath = certFolder.TrimEnd('\\') + "\\QQCrossDbCertificate.pvk";
            string safeCertPath = certPath.Replace("'", "''");
            string safePvkPath = pvkPath.Replace("'", "''");

            // The file paths are on the database server's file system, and BACKUP CERTIFICATE
            // fails if either file already exists.
            var exportCertSql = $@"
USE EQQuery;
BACKUP CERTIFICATE QQCrossDbCertificate
    TO FILE = N'{safeCertPath}'
    WITH PRIVATE KEY (
        FILE = N'{safePvkPath}',
        DECRYPTION BY PASSWORD = N'{safePass}',
        ENCRYPTION BY PASSWORD = N'{safePass}'
    );";

            return ExecuteScriptFile(exportCertSql, true);   // export .cer/.pvk
        }

        public string GetAppSetting(string key, string defaultValue = null)
        {
            var safeKey = key.Replace("'", "''");
            // The table check stops a missing table from raising an error, and then defaultValue
            // is returned. Only active settings are read.
            var sql = $"USE EQQuery; " +
                      $"IF OBJECT_ID(N'dbo.tQQAppSettings', N'U') IS NOT NULL " +
                      $"    SELECT TOP 1 [SettingValue] " +
                      $"FROM tQQAppSettings " +
                      $"WHERE [SettingKey] = N'{safeKey}' AND [IsActive] = 1;";
            var dt = new DataTable();
            var cmd = new SqlCommand();
            connector.ExecuteReader(ref dt, sql, cmd);
            // A NULL stored value also returns defaultValue.
            if (dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value)
                return dt.Rows[0][0].ToString();
            return defaultValue;
        }

        public bool SaveAppSetting(string key, string value)
        {
            var safeKey = key.Replace("'", "''");
            var safeValue = value.Replace("'", "''");

            // Make sure schema/table is there
            var ensure = @"USE EQQuery; IF OBJECT_ID(N'dbo.tQQAppSettings', N'U') IS NULL BEGIN
    CREATE TABLE dbo.tQQAppSettings (
        [Id]               INT IDENTITY(1,1) NOT NULL,
        [SettingKey]       NVARCHAR(256) NOT NULL UNIQUE,
        [SettingValue]     NVARCHAR(MAX),
        [Category]         NVARCHAR(100),
        [Description]      NVARCHAR(500),
        [DataType]         NVARCHAR(50),
        [IsEncrypted]      BIT NOT NULL DEFAULT 0,
        [IsActive]         BIT NOT NULL DEFAULT 1,
        [CreatedDate]      DATETIME NOT NULL DEFAULT GETUTCDATE(),
        [LastModifiedDate] DATETIME NOT NULL DEFAULT GETUTCDATE(),
        [ModifiedBy]       NVARCHAR(128),
        CONSTRAINT PK_tQQAppSettings PRIMARY KEY CLUSTERED ([Id] ASC)
    ); END";
            // The create-table result is ignored; with showMessage false, a SqlException is
            // rethrown to the caller.
            ExecuteScriptFile(ensure, false);

            // Upsert
            var upsert = $@"USE EQQuery; IF EXISTS (SELECT 1 FROM tQQAppSettings WHERE [SettingKey] = N'{safeKey}')
    UPDATE tQQAppSettings SET [SettingValue] = N'{safeValue}' WHERE [SettingKey] = N'{safeKey}';
ELSE
    INSERT INTO tQQAppSettings ([SettingKey], [SettingValue]) VALUES (N'{safeKey}', N'{safeValue}');";

            return ExecuteScriptFile(upsert, true);
        }

        /// <summary>
        /// Update tQQControl
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="savedObjectPath"></param>
        /// <returns></returns>
        public bool UpdatetQQControl(string serverName, string savedObjectPath, string schema = "dbo")
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.Add("@ServerName", SqlDbType.NVarChar).Value = serverName;
            sqlCommand.Parameters.Add("@SchemaName", SqlDbType.NVarChar).Value = schema;
            sqlCommand.Parameters.Add("@SavedSQLObjectsPath", SqlDbType.VarChar).Value = savedObjectPath;
            return connector.ExecuteNonQuery("EQQuery.dbo.pQQUpdatetQQControl", sqlCommand, true);
        }
        /// <summary>
        /// Update User
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="database"></param>
        /// <returns></returns>
        public bool UpdateUser(string serverName, string database)
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.Add("@ServerName", SqlDbType.NVarChar).Value = serverName;
            // An empty database name is sent as SQL NULL rather than as an empty string.
            if (string.IsNullOrEmpty(database))
            { sqlCommand.Parameters.Add("@DatabaseName", SqlDbType.NVarChar).Value = DBNull.Value; }
            else
            { sqlCommand.Parameters.Add("@DatabaseName", SqlDbType.NVarChar).Value = database; }
            return connector.ExecuteNonQuery("EQQuery.dbo.pQQUpdateUser", sqlCommand);
        }

        /// <summary>
        /// Check if EQQuery database is exist
        /// </summary>
        /// <returns></returns>
        public bool IsExistEQQuery()
        {
            DataTable resultData = new DataTable();
            SqlCommand sqlCommand = new SqlCommand();

            string query = "SELECT name from sys.databases where name='EQQuery'";
            connector.ExecuteReader(ref resultData, query, sqlCommand);
            return resultData.Rows.Count > 0;
        }

        /// <summary>
        /// Check if PELRIMEXDemo database is exist
        /// </summary>
        /// <returns></returns>
        public bool IsExistPELRIMEXDemo()
        {
            DataTable resultData = new DataTable();
            SqlCommand sqlCommand = new SqlCommand();

            string query = "SELECT name from sys.databases where name='PELRIMEXDemo'";
            connector.ExecuteReader(ref resultData, query, sqlCommand);
            return resultData.Rows.Count > 0;
        }

        /// <summary>
        /// Update version number in the application database
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public bool UpdateVersion(string version)
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.Text;
            sqlCommand.Parameters.Add("@version", SqlDbType.VarChar).Value = version;
            // No WHERE clause, so every row of tQQControl gets the new version.
            return connector.ExecuteNonQuery($"UPDATE EQQuery.dbo.tQQControl SET InstalledBuildLevel=@version", sqlCommand);
        }

        /// <summary>
        /// Get installed version
        /// </summary>
        /// <returns></returns>
        public DataTable GetInstalledVersion()
        {
            DataTable resultData = new DataTable();
            SqlCommand sqlCommand = new SqlCommand();
            string sqlQuery = $"SELECT TOP 1* FROM EQQuery.dbo.tQQControl";
            connector.ExecuteReader(ref resultData, sqlQuery, sqlCommand);
            return resultData;
        }

        /// <summary>
        /// Update password for PELRIMEXLogin
        /// </summary>
        public bool UpdatePelrimexLoginPassword(string password)
        {
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.CommandType = CommandType.Text;
                sqlCommand.Parameters.Add("@Password", SqlDbType.NVarChar).Value = password;

                // The new password is placed inside dynamic ALTER LOGIN text, which takes no
                // parameters, so REPLACE doubles its single quotes first. When EQQuery exists,
                // PELRIMEXUser is mapped to the login again. When the login does not exist, the
                // procedure is tried and any error inside it is swallowed.
                return connector.ExecuteNonQuery("IF EXISTS ( SELECT * FROM sys.server_principals WHERE NAME = 'PELRIMEXLogin' ) " +
                    "BEGIN Declare @sql nvarchar (500) SET @sql = 'USE master  ALTER LOGIN PELRIMEXLogin WITH PASSWORD = ''' + REPLACE(@Password, '''', '''''') + ''';' " +
                    "EXEC (@sql) IF EXISTS (SELECT name FROM master.sys.databases WHERE name = N'EQQuery') BEGIN " +
                    "SET @sql = 'USE EQQuery ALTER USER PELRIMEXUser WITH LOGIN = PELRIMEXLogin' EXEC (@sql) END END ELSE BEGIN TRY EXEC [pQQAlterPELRIMEXLoginPassword]  @Password " +
                    "END TRY BEGIN CATCH END CATCH", sqlCommand, true);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Drop the client database and certificate on client database
        /// </summary>
        /// <returns></returns>
        public bool DropUserAndCertOnClientDb()
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            return connector.ExecuteNonQuery("pQQDropCertificate", sqlCommand, true);
        }

        /// <summary>
        /// Drop database and EQQuery login
        /// </summary>
        /// <returns></returns>
        public bool DropDatabaseAndPELRIMEXLoginUser()
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            return connector.ExecuteNonQuery("pQQDropDatabaseAndPELRIMEXLogin", sqlCommand, true);
        }

        /// <summary>
        /// Drop EQQuery datsbase
        /// </summary>
        /// <returns></returns>
        public bool DropEQQueryDatabase()
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.Text;
            // SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions so the drop is not
            // blocked by open connections.
            return connector.ExecuteNonQuery(@"IF EXISTS (
			                                        SELECT *
			                                        FROM sys.databases
			                                        WHERE NAME = 'EQQuery'
			                                        )
	                                                    BEGIN
		                                                    ALTER DATABASE EQQuery

		                                                    SET SINGLE_USER
		                                                    WITH ROLLBACK IMMEDIATE;
		                                                    DROP DATABASE EQQuery
	                                                    END", sqlCommand, true);
        }

        /// <summary>
        /// Get the SQL version
        /// </summary>
        /// <returns></returns>
        public string GetSQLServerVersion()
        {
            DataTable resultData = new DataTable();
            SqlCommand sqlCommand = new SqlCommand();
            string sqlQuery = "SELECT  SERVERPROPERTY('productversion')";
            connector.ExecuteReader(ref resultData, sqlQuery, sqlCommand);
            if (resultData.Rows.Count > 0)
            {
                return resultData.Rows[0][0].ToString();
            }
            return null;
        }

        /// <summary>
        /// Text command with optional parameters. Unlike the methods above, it shows no message by
        /// default.
        /// </summary>
        public bool ExecuteNonQuery(string sql, List<SqlParameter> param = null, bool showMessage = false)
        {
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandType = CommandType.Text;
            if (param != null)
            {
                foreach (var p in param)
                {
                    // A SqlParameter can belong to only one command, so the same parameter objects
                    // cannot be passed in twice.
                    sqlCommand.Parameters.Add(p);
                }
            }
            return connector.ExecuteNonQuery(sql, sqlCommand,showMessage);
        }
    }
}
