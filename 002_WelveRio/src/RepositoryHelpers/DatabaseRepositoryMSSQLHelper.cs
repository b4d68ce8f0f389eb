/*
 * Checks that a SQL Server login can connect and that a target database and a schema in it exist.
 * It then runs a certificate stored procedure against that database and grants the schema to
 * QQCertUser. ExecuteCertificate drives the steps in order, and each step opens its own connection
 * from the same ConnectionStringSettings, so nothing is held between calls. If the procedure
 * rejects the certificate password or cannot find the certificate files, ExecuteCertificateSP
 * re-exports QQCrossDbCertificate with BACKUP CERTIFICATE and retries, then falls back to a fixed
 * legacy password that is saved to app settings on success. CreatePELRIMEXUserMapping separately
 * maps a database user to a login.
 */
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Helpers;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web;

namespace WelveRio.RepositoryHelpers
{
    public class DatabaseRepositoryMSSQLHelper : IDatabaseRepositoryMSSQLHelper
    {
        /// <summary>
        /// Execute query certificate
        /// </summary>
        /// <param name="server">Server Name</param>
        /// <param name="schema">Schema Name</param>
        /// <param name="database">Database Name</param>
        /// <param name="userid">Login userid</param>
        /// <param name="password">Login password</param>
        /// <param name="spCertificate">Stored Procedure Certificate Name</param>
        /// <param name="targetDatabase">Target Database Name</param>
        /// <param name="path">Certificate file folder path</param>
        /// <param name="certPassword">Certificate private key password</param>
        /// <returns>boolean</returns>
        public bool ExecuteCertificate(string server, string schema, string database, string userid, string password, string spCertificate,string targetDatabase, string path, string certPassword)
        {
            try
            {
                var connectionStr = string.Empty;
                var providerName = string.Empty;
                
                // Null inputs are replaced with empty strings before they reach the builder.
                // Encrypt with TrustServerCertificate encrypts the channel without validating the
                // server certificate chain, and opening a connection waits up to 60 seconds.
                connectionStr = new SqlConnectionStringBuilder
                {
                    DataSource = server ?? string.Empty,
                    InitialCatalog = database ?? string.Empty,
                    UserID = userid ?? string.Empty,
                    Password = password ?? string.Empty,
                    PersistSecurityInfo = true,
                    ConnectTimeout = 60,
                    TrustServerCertificate = true,
                    Encrypt = true
                }.ConnectionString;
                providerName = "System.Data.SqlClient";
                
                // The settings object is named after the database argument. The helpers below use
                // only its connection string, which they read through ToString.
                var connectionStringSettings = new ConnectionStringSettings(database, connectionStr, providerName);

                // Any failed open, whether from bad credentials or an unreachable server, is
                // reported as the single connection message in the else branch, and the original
                // error is not kept.
                if (CheckConnectionStringSettings(connectionStringSettings))
                {
                    //Check database is exist
                    var existDatabase = CheckTargetDatabaseExist(connectionStringSettings, targetDatabase);
                    // The order matters: the schema query uses a three-part name inside the target
                    // database, so it only makes sense once that database is known to exist.
                    if (!existDatabase)
                    {
                        throw new Exception("Database does not exist. Please check it again.");
                    }

                    //Check schema is exist
                    var existSchema = CheckSchemaExist(connectionStringSettings, schema, targetDatabase);
                    if (!existSchema)
                    {
                        throw new Exception("Schema does not exist. Please check it again.");
                    }

                    // Execute Certificate
                    ExecuteCertificateSP(connectionStringSettings, spCertificate, targetDatabase, path, certPassword);

                    // Grant Schema
                    this.GrantSchemaSelectPermissionToQQCertUser(connectionStringSettings, schema, targetDatabase);
                }
                else
                {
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
        /// Check Server Name
        /// </summary>
        /// <param name="connectionStringSettings">connectionStringSettings</param>
        /// <returns>boolean</returns>
        public bool CheckConnectionStringSettings(ConnectionStringSettings connectionStringSettings)
        {
            // Opens and closes a throwaway connection as a probe. Any exception, including one
            // from a null argument, yields false instead of propagating.
            try
            {
                var connection = new SqlConnection(connectionStringSettings.ToString());
                connection.Open();
                connection.Close();

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Check target database is exist
        /// </summary>
        /// <param name="connectionStringSettings">Connection String Settings</param>
        /// <param name="targetDatabase">Target Database</param>
        /// <returns>boolean</returns>
        private bool CheckTargetDatabaseExist(ConnectionStringSettings connectionStringSettings, string targetDatabase)
        {
            // master.sys.databases lists every database on the instance, whatever the connection's
            // initial catalog. Query errors become false, so a permission problem reads as a
            // missing database.
            try
            {
                var query = "SELECT name FROM master.sys.databases WHERE name = @name";
                return ExecuteQuery(connectionStringSettings, query, targetDatabase);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Execute query to database
        /// </summary>
        /// <param name="stringSettings">connection string setting</param>
        /// <param name="query">Query</param>
        /// <param name="name">Value of the @name parameter</param>
        /// <returns>boolean</returns>
        private bool ExecuteQuery(ConnectionStringSettings stringSettings, string query, string name)
        {
            // Returns true when the query yields at least one row. A null name is sent as DBNull,
            // and name = NULL matches no row, so the result is false. Both callers catch its
            // exceptions.
            using (var con = new SqlConnection(stringSettings.ToString()))
            {
                using (var cmd = new SqlCommand(query, con))
                {
                    cmd.Parameters.Add("@name", SqlDbType.NVarChar).Value = (object)name ?? DBNull.Value;
                    con.Open();
                    return cmd.ExecuteReader().HasRows;
                }
            }
        }
        /// <summary>
        /// Check schema is exist
        /// </summary>
        /// <param name="connectionStringSettings">connection string settings</param>
        /// <param name="schema">schema</param>
        /// <param name="targetDatabase">targetDatabase</param>
        /// <returns>boolean</returns>
        private bool CheckSchemaExist(ConnectionStringSettings connectionStringSettings, string schema, string targetDatabase)
        {
            try
            {
                // Database names cannot be parameters, so the name is bracket-quoted with each ]
                // doubled: a]b gives [a]]b].sys.schemas. A null targetDatabase throws here, and
                // the catch turns that into false.
                var query = string.Format("SELECT name FROM [{0}].sys.schemas WHERE name = @name", targetDatabase.Replace("]", "]]"));
                return ExecuteQuery(connectionStringSettings, query, schema);
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Runs the certificate procedure and chooses a recovery path from the error message text.
        /// A SqlException saying the private key password is invalid leads to a re-export and one
        /// retry with the same password, then to the legacy-password migration. A message about
        /// missing or invalid files or the folder path format leads to a re-export and one retry.
        /// Any other exception propagates unchanged.
        /// </summary>
        private void ExecuteCertificateSP(ConnectionStringSettings connectionStringSettings, string spCertificate, string targetDatabase, string path, string certPassword)
        {
            // Set only when the invalid-password branch could not recover, and it is the only
            // route into the migration code after the try.
            bool tryMigrationPassword = false;

            try
            {
                RunCertificateSP(connectionStringSettings, spCertificate, targetDatabase, path, certPassword);
            }
            catch (SqlException sqlEx) when (sqlEx.Message.IndexOf("private key password is invalid", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // If the re-export fails, or the retried procedure still throws a SqlException,
                // control falls through to setting the migration flag.
                bool reExported = TryReExportCertificate(connectionStringSettings, path, certPassword);
                if (reExported)
                {
                    try
                    {
                        RunCertificateSP(connectionStringSettings, spCertificate, targetDatabase, path, certPassword);
                        return;
                    }
                    catch (SqlException) { }
                }
                tryMigrationPassword = true;
            }
            catch (Exception ex) when (ex.Message.IndexOf("file is not valid or does not exist", StringComparison.OrdinalIgnoreCase) >= 0
                                    || ex.Message.IndexOf("Certificate files don't exist", StringComparison.OrdinalIgnoreCase) >= 0
                                    || ex.Message.IndexOf("format of folder path", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // This clause also receives SqlExceptions that failed the password filter above,
                // as long as their message names missing files or a bad folder path. Errors from
                // the retry here are not caught.
                bool reExported = TryReExportCertificate(connectionStringSettings, path, certPassword);
                if (reExported)
                {
                    RunCertificateSP(connectionStringSettings, spCertificate, targetDatabase, path, certPassword);
                    return;
                }
                throw new Exception(
                    $"Certificate files are missing at '{path}' and could not be re-exported automatically. " +
                    "Ensure the SQL Server service account has write access to that folder, or re-run the PELRIMEX Installer to regenerate the certificate files. " +
                    $"Original error: {ex.Message}");
            }

            if (!tryMigrationPassword)
            {
                return;
            }

            // When the current password already is the legacy literal, a retry would repeat the
            // same failure, so the method stops with an upgrade message.
            if (certPassword == "<LEGACY_CERT_SIGNING_PASSWORD>") throw new Exception(
                "Certificate private key password does not match. Run the PELRIMEX Installer upgrade to re-sync the certificate files.");
            try
            {
                // Re-export cert with oldest password so that new password encryption succeeds
                TryReExportCertificate(connectionStringSettings, path, "<LEGACY_CERT_SIGNING_PASSWORD>");
                // The legacy literal is passed as both the decryption and the encryption password.
                // The re-export result above is ignored, so the procedure runs even if BACKUP
                // failed.
                RunCertificateSP(connectionStringSettings, spCertificate, targetDatabase, path, "<LEGACY_CERT_SIGNING_PASSWORD>");

                // Persist new password so future syncs don't need migration
                AppSettingsHelper.SaveSetting(AppSettingKey.Cert_SigningPassword, "<LEGACY_CERT_SIGNING_PASSWORD>", "Security", null, "string", "System");
            }
            catch (Exception)
            {
                // A failure in the re-export, the procedure or the settings save ends here, and
                // this fixed message replaces the underlying error.
                throw new Exception(
                    "Certificate private key password does not match any known value. " +
                    "Run the PELRIMEX Installer upgrade to re-export the certificate with the current password, " +
                    "or verify Cert:SigningPassword in App Settings matches the password used during installation.");
            }
        }

        // Attempts to re-export the certificate and its private key to the certificate folder.
        // Called when the SP fails because the .pvk private key password doesn't match what we pass.
        private bool TryReExportCertificate(ConnectionStringSettings pelrimexConnSettings, string certFolder, string pvkPassword)
        {
            // Any exception, including one from a null password or folder, makes the method return
            // false rather than throw.
            try
            {
                // Single quotes are doubled because the password and paths are embedded as N'…'
                // literals in the BACKUP text: ab'c becomes ab''c.
                var escaped    = pvkPassword.Replace("'", "''");
                // TrimEnd prevents a doubled separator: C:\Certs\ and C:\Certs both give
                // C:\Certs\QQCrossDbCertificate.cer.
                var cerPath    = certFolder.TrimEnd('\\') + "\\QQCrossDbCertificate.cer";
                var pvkPath    = certFolder.TrimEnd('\\') + "\\QQCrossDbCertificate.pvk";
                var escapedCer = cerPath.Replace("'", "''");
                var escapedPvk = pvkPath.Replace("'", "''");

                // Delete the stale files first so BACKUP CERTIFICATE can write fresh copies.
                // SQL Server refuses to overwrite an existing file during BACKUP.
                try
                {
                    // These deletes run in this process, while BACKUP writes from the SQL Server
                    // service, so the cleanup reaches the same files only when both resolve the
                    // same path. Delete errors are ignored.
                    if (System.IO.File.Exists(cerPath)) System.IO.File.Delete(cerPath);
                    if (System.IO.File.Exists(pvkPath)) System.IO.File.Delete(pvkPath);
                }
                catch { }

                // Export with an explicit decryption password first; fall back to the export without it.
                var exportEncrypted =
                    $"BACKUP CERTIFICATE QQCrossDbCertificate TO FILE = N'{escapedCer}' " +
                    $"WITH PRIVATE KEY (FILE = N'{escapedPvk}', DECRYPTION BY PASSWORD = N'{escaped}', ENCRYPTION BY PASSWORD = N'{escaped}');";
                // The fallback omits DECRYPTION BY PASSWORD, which fits a private key protected by
                // the database master key rather than by a password. Both forms encrypt the new
                // .pvk with the supplied password.
                var exportUnencrypted =
                    $"BACKUP CERTIFICATE QQCrossDbCertificate TO FILE = N'{escapedCer}' " +
                    $"WITH PRIVATE KEY (FILE = N'{escapedPvk}', ENCRYPTION BY PASSWORD = N'{escaped}');";

                using (var pelrimexConn = new SqlConnection(pelrimexConnSettings.ToString()))
                {
                    // Both exports share this connection, so BACKUP runs in the database named by
                    // the settings, and QQCrossDbCertificate must exist there.
                    pelrimexConn.Open();

                    try
                    {
                        using (var exportCmd = new SqlCommand(exportEncrypted, pelrimexConn))
                        {
                            exportCmd.ExecuteNonQuery();
                        }
                        // Success of the first form returns at once. Only a SqlException moves on
                        // to the second form, and an error from that form reaches the outer catch
                        // and becomes false.
                        return true;
                    }
                    catch (SqlException)
                    {
                        // first export failed; remove partial files before retrying
                        try { if (System.IO.File.Exists(cerPath)) System.IO.File.Delete(cerPath); if (System.IO.File.Exists(pvkPath)) System.IO.File.Delete(pvkPath); } catch { }
                    }

                    using (var exportCmd2 = new SqlCommand(exportUnencrypted, pelrimexConn))
                    {
                        exportCmd2.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch { return false; }
        }

        private void RunCertificateSP(ConnectionStringSettings connectionStringSettings, string spCertificate, string targetDatabase, string path, string certPassword)
        {
            using (var connection = new SqlConnection(connectionStringSettings.ToString()))
            using (var cmd = new SqlCommand(spCertificate, connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@TargetDatabaseName", SqlDbType.NVarChar).Value = targetDatabase;
                cmd.Parameters.Add("@CertificatePath", SqlDbType.NVarChar).Value = path;
                cmd.Parameters.Add("@DecryptionPassword", SqlDbType.NVarChar).Value = certPassword;
                cmd.Parameters.Add("@EncryptionPassword", SqlDbType.NVarChar).Value = certPassword;

                connection.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Grant select permission to schema
        /// </summary>
        /// <param name="connectionStringSettings">Connection String Settings</param>
        /// <param name="schema">Schema</param>
        /// <param name="targetDatabase">Target Database </param>
        private void GrantSchemaSelectPermissionToQQCertUser(ConnectionStringSettings connectionStringSettings, string schema, string targetDatabase)
        {
            // USE switches to the target database within the same batch, because the connection
            // opens on the settings' database. Both names are bracket-quoted with ] doubled, so
            // schema a]b becomes [a]]b].
            using (var connection = new SqlConnection(connectionStringSettings.ToString()))
            {
                using (var cmd = new SqlCommand(string.Format("USE [{1}] GRANT SELECT ON SCHEMA::[{0}] TO QQCertUser ;", schema.Replace("]", "]]"), targetDatabase.Replace("]", "]]")), connection))
                {
                    cmd.CommandType = CommandType.Text;
                    connection.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }
        
        //Create the database-level user so EF connections succeed ("Cannot open database").
        public void CreatePELRIMEXUserMapping(ConnectionStringSettings connectionStringSettings)
        {
            // Each step is guarded so the batch can be rerun. The user is created only if absent,
            // and it is remapped only when no user of that name is linked to PELRIMEXLogin's SID.
            // SELECT and EXECUTE on dbo are then granted in whichever database the connection
            // opens.
            string sql = @"
                IF database_principal_id('PELRIMEXUser') IS NULL
                    CREATE USER [PELRIMEXUser] FOR LOGIN [PELRIMEXLogin];

                IF NOT EXISTS (
                    SELECT 1 FROM sys.database_principals dp
                    JOIN master.sys.server_principals sp ON dp.sid = sp.sid
                    WHERE dp.name = 'PELRIMEXUser' AND sp.name = 'PELRIMEXLogin')
                    ALTER USER [PELRIMEXUser] WITH LOGIN = [PELRIMEXLogin];

                -- Grant minimal permissions; adjust schema if needed
                GRANT SELECT ON SCHEMA::dbo TO [PELRIMEXUser];
                GRANT EXECUTE ON SCHEMA::dbo TO [PELRIMEXUser];
                ";

            using (var connection = new SqlConnection(connectionStringSettings.ToString()))
            using (var cmd = new SqlCommand(sql, connection))
            {
                cmd.CommandType = CommandType.Text;
                connection.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
