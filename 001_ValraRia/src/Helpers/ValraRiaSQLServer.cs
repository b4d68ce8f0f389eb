/*
 * Installs, restores, upgrades and uninstalls databases on SQL Server by running folders of .sql
 * scripts through a SQLServerDataAccess, and manages the certificate used to sign procedures
 * across databases. A new certificate gets a random password and its .cer and .pvk files go to the
 * control folder. The password is saved as the "Cert:SigningPassword" app setting, and later steps
 * read it back. Script text carries the DefaultCertPassword marker, which SubstituteCertPassword
 * swaps for the real password. The order is: prepare the folder, delete old files, export, prompt
 * for a copy when the server is separate, then create users on the client databases. The
 * script-running methods catch exceptions, show and log them, and return false.
 */
using ValraRia.DataAccess;
using ValraRia.Model;
using ValraRia.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using System.Windows.Forms;

namespace ValraRia.Helpers
{
    /// <summary>
    /// Holds no state of its own beyond the two injected collaborators, so the same instance can be
    /// reused across install steps; every database call goes through the SQLServerDataAccess passed
    /// into each method.
    /// </summary>
    public class ValraRiaSQLServer
    {
        /// <summary>
        /// This literal is both the marker text that SQL scripts contain in place of a password and
        /// the fallback returned by GetAppSetting when no signing password has been saved yet.
        /// </summary>
        private const string DefaultCertPassword = "<CERT_DEFAULT_PASSWORD>";

        /// <summary>
        /// Supplies the script folder paths, the version comparison for upgrade folders and the
        /// sub-folder listing used by the create and upgrade loops.
        /// </summary>
        private readonly Common _common;
        /// <summary>
        /// Every user-visible message and log line from this class goes through this notifier.
        /// </summary>
        private readonly IUserNotifier _notifier;

        public ValraRiaSQLServer(Common common, IUserNotifier notifier)
        {
            _common = common;
            _notifier = notifier;
        }

        /// <summary>
        /// Builds the list for a database picker from da.GetDatabaseList; each row's first column
        /// becomes both the display name and the value.
        /// </summary>
        public List<Item> GetAllDatabaseName(SQLServerDataAccess da, ValraRiaSQLServerModel sQLServerModel)
        {
            Helper.GetConnectionString(sQLServerModel.txtSQLServer, "master", sQLServerModel.txtSQLServerAdmin, sQLServerModel.txtPasswordSQLServerAdmin, 60);
            System.Data.DataTable dt = da.GetDatabaseList();
            if (dt != null && dt.Rows.Count > 0)
            {
                // Sorting by Name gives an alphabetical picker, e.g. rows "Zeta", "Alpha" come
                // back as Alpha then Zeta.
                return dt.AsEnumerable().Select(r => { return new Item() { Name = r[0].ToString(), Value = r[0].ToString() }; })
                     .OrderBy(r => r.Name).ToList();
            }
            // A null table or one with no rows yields an empty list rather than null, so callers
            // can bind it directly.
            return new List<Item> { };
        }

        /// <summary>
        /// Upgrade path: refreshes the exported certificate under the stored password, runs only
        /// the script folders newer than the installed build, then rebuilds the client certificate
        /// user and the signatures. Returns false if any upgrade script failed or an exception
        /// occurred.
        /// </summary>
        public bool ExecuteScriptsToUpgrade(List<string> list, SQLServerDataAccess da, ValraRiaSQLServerModel sQLServerModel)
        {
            try
            {
                bool result = true;

                // The certificate always lives under the control folder; with a separate database
                // server, the SQL side reads it instead from the path typed for that server, so
                // the two paths differ only in that case.
                var installCertSharedFolder = Path.Combine(Helper.NormalizePelrimexRootFolder(sQLServerModel.txtPELRIMEXControlFolder), "PELRIMEX_Control", "Certificate");
                var installCertExportFolder = sQLServerModel.cbSeparateDbServerChecked
                    ? Path.Combine(sQLServerModel.txtSeparateDbLocation, "Databases", "Certificate")
                    : installCertSharedFolder;

                Directory.CreateDirectory(installCertSharedFolder);
                // IIS_IUSRS gets full control on the parent PELRIMEX_Control folder, not on the
                // Certificate folder itself.
                Helper.AddDirectorySecurity(
                    Path.GetDirectoryName(installCertSharedFolder), "IIS_IUSRS",
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow);
                // The folder must exist and carry permissions before SQL Server is asked to write
                // the certificate files into it.
                Helper.GrantCertFolderPermissions(installCertSharedFolder);

                // Upgrades keep the existing certificate, so its saved password is read back
                // rather than a new one generated.
                string installCertPassword = da.GetAppSetting("Cert:SigningPassword", DefaultCertPassword);
                // Old .cer and .pvk files are removed first so the export does not run into files
                // that already exist.
                DeleteExistingCertFiles(installCertSharedFolder);
                da.ExportExistingCertificate(installCertSharedFolder, installCertPassword);

                // With a separate server the export sits on this machine, so the user must copy it
                // across before any client database imports it.
                if (sQLServerModel.cbSeparateDbServerChecked)
                {
                    PromptUserCopyCertToSeparateServer(installCertSharedFolder, installCertExportFolder);
                }

                // A result of 0 means no build number could be read, and then the whole
                // upgrade-folder loop is skipped.
                int currentInstalledBuildNumber = GetInstalledVersionBuildNumber(da);

                if (currentInstalledBuildNumber > 0)
                {
                    // Builds 63 and below have this view dropped up front; any error from that
                    // drop is swallowed so the upgrade continues.
                    if (currentInstalledBuildNumber <= 63)
                    {
                        try
                        {
                            var query = @"USE EQQuery 
                                                                IF EXISTS(select * FROM sys.views where name = 'vQQ_StylesAndCustomerOrders')
                                                                BEGIN
	                                                                DROP VIEW vQQ_StylesAndCustomerOrders
                                                                END";
                            da.ExecuteScriptFile(query, true);
                        }
                        catch { }
                    }

                    // list holds upgrade folder names; each is run only when
                    // IsNewerThanCurrentVersion says it is newer than the installed build, e.g.
                    // with build 64 installed a folder for 63 is skipped.
                    foreach (var file in list)
                    {
                        if (_common.IsNewerThanCurrentVersion(file, currentInstalledBuildNumber))
                        {
                            // Convert Script Folders Path
                            var resultPath = _common.MakeValidUpgradeScriptFolderPath(Constants.DBSystemName.MSSQL);

                            // Within a chosen folder, every sub-folder's .sql files are run, with
                            // the marker replaced by the stored password.
                            if (_common.IsContainFolder(Path.Combine(resultPath, file)))
                            {
                                foreach (var subFolder in _common.GetAllSubFoldersInParentFolder(Path.Combine(resultPath, file)))
                                {
                                    // Get all SQL files
                                    string[] sqlFilePaths = Directory.GetFiles(Path.Combine(resultPath, file, subFolder), "*.sql");
                                    foreach (var sqlFilePath in sqlFilePaths)
                                    {
                                        string updatedContent = SubstituteCertPassword(File.ReadAllText(sqlFilePath), installCertPassword);
                                        // Any failed script makes result false, even if later
                                        // scripts succeed.
                                        result &= da.ExecuteScriptFile(updatedContent, showMessage: true);

                                        // A script that mentions this procedure name triggers the
                                        // environment setup against the certificate export folder
                                        // right after it runs.
                                        if (updatedContent.Contains("pQQEstablishPELRIMEXEnvironmentAfterDropCertificate"))
                                        {
                                            da.SetUpPelrimexEnvironmentAfterDropCertificate(installCertExportFolder);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Saved even when no upgrade folder ran, so the setting exists after every
                // upgrade.
                da.SaveAppSetting("Cert:SigningPassword", installCertPassword);

                // The 4040 script runs with the password substituted before
                // CreateUserAndCertOnClientDb is called, so the client-side certificate and user
                // procedures are in place.
                var strCreateCertAndUserOnClientDbSql = Path.Combine(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, false), @"1_EQQuery Environment Scripts\04StoreProcedures\4040 Create Certificate and User on Client.sql");
                da.ExecuteScriptFile(
                    SubstituteCertPassword(File.ReadAllText(strCreateCertAndUserOnClientDbSql), installCertPassword),
                    showMessage: true);
                // A demo-only install creates the cert user in PELRIMEXDemo only. Otherwise both the
                // chosen client database and PELRIMEXDemo get it.
                if (sQLServerModel.cbDemoChecked)
                {
                    da.CreateUserAndCertOnClientDb(installCertExportFolder, "PELRIMEXDemo", installCertPassword, installCertPassword);
                }
                else
                {
                    da.CreateUserAndCertOnClientDb(installCertExportFolder, sQLServerModel.cbDatabaseName, installCertPassword, installCertPassword);
                    da.CreateUserAndCertOnClientDb(installCertExportFolder, "PELRIMEXDemo", installCertPassword, installCertPassword);
                }
                // Re-sign stored procedures after certificate is established on all databases
                var strQryDropSignature = SubstituteCertPassword(File.ReadAllText(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, true) + "//2_EQQuery//3 Drop all signed signature and create again.sql"), installCertPassword);
                // The drop-and-recreate signatures script runs last, after the certificate user
                // exists in each client database.
                da.ExecuteScriptFile(strQryDropSignature, showMessage: true);

                // The chosen database is passed only when its picker is enabled; otherwise an
                // empty string goes to UpdateUser.
                da.UpdateUser(sQLServerModel.txtSQLServer, sQLServerModel.cbDatabaseNameEnabled ? sQLServerModel.cbDatabaseName : string.Empty);

                return result;
            }
            catch (Exception ex)
            {
                // Any exception ends the upgrade here: its message is shown, message and stack
                // trace are logged, and false is returned.
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Runs every .sql file directly inside path, in the order Directory.GetFiles returns them;
        /// sub-folders are not read.
        /// </summary>
        public bool ExecuteScriptsToUninstall(SQLServerDataAccess da, string path)
        {
            try
            {
                bool result = true;
                string[] scriptFilePaths = Directory.GetFiles(path, "*.sql");
                // Drop schema to delete all objects in schema (tables, sp, view, ...etc)
                foreach (var scriptFilePath in scriptFilePaths)
                {
                    var scriptContent = File.ReadAllText(scriptFilePath);
                    // result is overwritten on each pass, so the returned value reflects the last
                    // script run; with no .sql files it stays true.
                    result = da.ExecuteScriptFile(scriptContent, showMessage: true);
                }

                return result;
            }
            catch (Exception ex)
            {
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Creates one database from the script folders whose names contain dbName, then sets up
        /// the signing certificate and the client database users. Returns the outcome of the last
        /// script or setup call made in the loop, false when no folder matched, or false on an
        /// exception.
        /// </summary>
        public bool ExecuteScriptsToCreateDB(SQLServerDataAccess da, List<string> list, string dbName, ValraRiaSQLServerModel sQLServerModel)
        {
            try
            {
                // Starts false, so a dbName that matches no folder returns false.
                bool result = false;
                // Scripts run before the certificate step use the stored password, or leave the
                // marker as it is when none is saved.
                string currentCertPassword = da.GetAppSetting("Cert:SigningPassword", DefaultCertPassword);
                bool paramsSaved = false;
                foreach (var folder in list)
                {
                    // Substring match: dbName "EQQuery" selects both "1_EQQuery Environment
                    // Scripts" and "2_EQQuery".
                    if (folder.Contains(dbName))
                    {
                        // Convert Script Folders Path
                        var resultPath = _common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, false);
                        if (_common.IsContainFolder(Path.Combine(resultPath, folder)))
                        {
                            foreach (var subFolder in _common.GetAllSubFoldersInParentFolder(Path.Combine(resultPath, folder)))
                            {
                                string[] scriptFilePaths = Directory.GetFiles(Path.Combine(resultPath, folder, subFolder), "*.sql");
                                foreach (var scriptFilePath in scriptFilePaths)
                                {
                                    string updatedContent = SubstituteCertPassword(File.ReadAllText(scriptFilePath), currentCertPassword);
                                    // The environment parameters must be written before the first
                                    // script of this sub-folder, since those scripts depend on
                                    // them.
                                    if (folder.Equals("1_EQQuery Environment Scripts") && subFolder.Equals("05ElmahStoredProcedures"))
                                    {
                                        // paramsSaved makes the setup run once even though this
                                        // branch is entered for every file in the sub-folder.
                                        if (!paramsSaved)
                                        {
                                            // Set up for EQQuery environment
                                            result = da.SetUpPelrimexEnvironment(ParameterList(Path.Combine(resultPath, folder), sQLServerModel));
                                            paramsSaved = true;
                                        }
                                        result = da.ExecuteScriptFile(updatedContent, showMessage: true);
                                    }
                                    else
                                    {
                                        result = da.ExecuteScriptFile(updatedContent, showMessage: true);
                                    }
                                }
                            }
                        }

                    }
                }

                // Same folder pair and permission setup as in the upgrade path; it is repeated
                // here because create may be the first step that touches the folder.
                var certSharedFolderPath = Path.Combine(Helper.NormalizePelrimexRootFolder(sQLServerModel.txtPELRIMEXControlFolder), "PELRIMEX_Control", "Certificate");
                var certExportFolderPath = sQLServerModel.cbSeparateDbServerChecked
                    ? Path.Combine(sQLServerModel.txtSeparateDbLocation, "Databases", "Certificate")
                    : certSharedFolderPath;

                // Ensure cert folder exists with correct permissions before passing to SQL Server
                Directory.CreateDirectory(certSharedFolderPath);
                Helper.AddDirectorySecurity(
                    Path.GetDirectoryName(certSharedFolderPath), "IIS_IUSRS",
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow);
                Helper.GrantCertFolderPermissions(certSharedFolderPath);

                string certPassword;

                // Only EQQuery creation mints a new certificate; any other dbName reuses the
                // password already stored.
                if (dbName.Equals("EQQuery", StringComparison.OrdinalIgnoreCase))
                {
                    _notifier.UpdateLogs(new Log($"[Cert] Generating new signing certificate at '{certSharedFolderPath}'..."));
                    // A fresh 32-character password per EQQuery install, which then replaces the
                    // marker in the signing scripts.
                    certPassword = GenerateSecureCertPassword();
                    DeleteExistingCertFiles(certSharedFolderPath);
                    // A false result is only logged; the method goes on to save the password and
                    // sign.
                    bool certExported = da.GenerateCertificateAndExport(certSharedFolderPath, certPassword);
                    _notifier.UpdateLogs(new Log(
                        certExported
                            ? $"[Cert] Certificate generated and exported to '{certSharedFolderPath}'."
                            : $"[Cert] Certificate export may have failed — see SQL errors above.",
                        certExported ? LogType.Info : LogType.Error));
                    // The password is saved before the grants and signing scripts run, so later
                    // steps and later installs read the same value.
                    da.SaveAppSetting("Cert:SigningPassword", certPassword);
                    _notifier.UpdateLogs(new Log($"[Cert] Signing password saved to tQQAppSettings."));

                    // Grant the admin role access to the new certificate.
                    ApplyCertificateGrants(da);
                    _notifier.UpdateLogs(new Log($"[Cert] VIEW DEFINITION + CONTROL grants applied to PELRIMEXAdminRole."));

                    // Re-run the signing scripts so objects are signed with the new certificate.
                    _notifier.UpdateLogs(new Log($"[Cert] Re-running ADD SIGNATURE scripts..."));
                    ReRunEQQuerySigningScripts(da, certPassword);
                    _notifier.UpdateLogs(new Log($"[Cert] ADD SIGNATURE scripts completed."));
                }
                else
                {
                    // PELRIMEXDemo on same server: reuse the existing EQQuery cert password
                    // and re-export it (in case the folder/file was deleted).
                    certPassword = da.GetAppSetting("Cert:SigningPassword", DefaultCertPassword);
                    // Re-exporting puts the certificate files back even if the folder was emptied
                    // since EQQuery was created.
                    DeleteExistingCertFiles(certSharedFolderPath);
                    da.ExportExistingCertificate(certSharedFolderPath, certPassword);
                }

                // Comes after the export in both branches so the files exist when the user is
                // asked to copy them.
                if (sQLServerModel.cbSeparateDbServerChecked)
                {
                    PromptUserCopyCertToSeparateServer(certSharedFolderPath, certExportFolderPath);
                }

                // Create cert user on the client DB(s) now that the certificate is registered.
                if (da.IsExistEQQuery())
                {
                    // Saved again here, which also stores the reused password in the non-EQQuery
                    // branch.
                    da.SaveAppSetting("Cert:SigningPassword", certPassword);
                    if (sQLServerModel.cbDemoChecked)
                    {
                        da.CreateUserAndCertOnClientDb(certExportFolderPath, "PELRIMEXDemo", certPassword, certPassword);
                    }
                    else
                    {
                        da.CreateUserAndCertOnClientDb(certExportFolderPath, sQLServerModel.cbDatabaseName, certPassword, certPassword);
                        da.CreateUserAndCertOnClientDb(certExportFolderPath, "PELRIMEXDemo", certPassword, certPassword);
                    }
                    da.UpdateUser(sQLServerModel.txtSQLServer, sQLServerModel.cbDatabaseNameEnabled ? sQLServerModel.cbDatabaseName : string.Empty);
                }
                return result;
            }
            catch (Exception ex)
            {
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Restores a database: runs the numbered scripts of each matching folder, restores the
        /// backup for dbName when a script calls the restore procedure, and for EQQuery also sets
        /// the login password, builds the certificate and updates control data. Returns false on a
        /// failed restore or an exception.
        /// </summary>
        public bool ExecuteScriptToRestoreDb(SQLServerDataAccess da, List<string> list, string dbName, string sqlServerVersion, ValraRiaSQLServerModel sQLServerModel)
        {
            try
            {
                bool result = true;
                foreach (var folder in list)
                {
                    // Convert Script Folders Path
                    var resultPath = _common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, true);
                    // Only PELRIMEXDemo and EQQuery filter folders by name; any other dbName runs every
                    // folder.
                    if (dbName.Equals("PELRIMEXDemo") && !folder.Contains("PELRIMEXDemo"))
                        continue;
                    if (dbName.Equals("EQQuery") && !folder.Contains("EQQuery"))
                        continue;

                    // Files are ordered by the first run of digits in their name, numerically: "2
                    // Tables.sql" (2) runs before "10 Data.sql" (10). A file name with no digits
                    // makes int.Parse throw, which the outer catch turns into false.
                    var files = Directory.GetFiles(Path.Combine(resultPath, folder), "*.sql").OrderBy(s => int.Parse(Regex.Match(new FileInfo(s).Name, @"\d+").Value));
                    // Reset per folder, so scripts run before the certificate script keep the
                    // marker text, and scripts after it get the new password.
                    string currentCertPassword = string.Empty;
                    foreach (var scriptFilePath in files)
                    {
                        var scriptContent = SubstituteCertPassword(File.ReadAllText(scriptFilePath), currentCertPassword);
                        bool useTran = false;
                        // A script mentioning the restore procedure is run first so the procedure
                        // exists, then the .bak files are restored through it.
                        if (scriptContent.Contains("pQQRestoreBackUpFile"))
                        {
                            useTran = da.ExecuteScriptFile(scriptContent, true);

                            // Backups are provided per SQL Server major version family.
                            var backupPath = "v10";
                            // With no version string the v10 backups are used.
                            if (!string.IsNullOrEmpty(sqlServerVersion))
                            {
                                // The first two characters pick the family: "13.0.5026" gives 13
                                // and "15.0" gives 15, so v13; "11.0" gives 11 and "9.00" does not
                                // parse, so both give v10.
                                var prefix = sqlServerVersion.Substring(0, 2);
                                bool isParsed = int.TryParse(prefix, out int num);
                                int v13 = int.Parse("13");
                                if (prefix.Equals("13") || (isParsed && num >= v13))
                                {
                                    backupPath = "v13";
                                }
                            }

                            // Backups ship next to the executable under Databases\Backup\v10 or
                            // v13.
                            var backUpFilePaths = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Databases", "Backup", backupPath), "*.bak");
                            foreach (var backUpFilePath in backUpFilePaths)
                            {
                                // Only a backup whose file name contains the database name,
                                // compared case-insensitively, is restored, so "EQQuery.bak" is
                                // restored for EQQuery and skipped for PELRIMEXDemo.
                                if (backUpFilePath.ToLower().Contains("EQQuery".ToLower()) && dbName.Equals("EQQuery"))
                                {
                                    var file = da.RestoreBackupFile(backUpFilePath, dbName);
                                    // A failed restore stops the whole method at once with false;
                                    // remaining scripts and folders are not run.
                                    if (file == false)
                                        return false;
                                }

                                if (backUpFilePath.ToLower().Contains("PELRIMEXDemo".ToLower()) && dbName.Equals("PELRIMEXDemo"))
                                {
                                    var file = da.RestoreBackupFile(backUpFilePath, dbName);
                                    if (file == false)
                                        return false;
                                }
                            }
                        }
                        else if (dbName.Equals("EQQuery"))
                        {
                            useTran = da.ExecuteScriptFile(scriptContent, true);

                            // After the script defining this procedure runs, the PELRIMEXLogin
                            // password is set to the one the user entered.
                            if (scriptContent.Contains("pQQAlterPELRIMEXLoginPassword"))
                            {
                                da.AlterPELRIMEXLoginPass(sQLServerModel.txtPasswordPELRIMEXLogin);
                            }

                            // The script that defines the separate-database certificate procedure
                            // is the point where a new certificate is generated, exported, saved
                            // and pushed to the client databases.
                            if (scriptContent.Contains("pQQCreateCertificateAndUserOnClientDbSeparately"))
                            {
                                var strCertPath = Path.Combine(
                                    Helper.NormalizePelrimexRootFolder(sQLServerModel.txtPELRIMEXControlFolder),
                                    "PELRIMEX_Control", "Certificate");
                                var strCertExportPath = sQLServerModel.cbSeparateDbServerChecked
                                    ? Path.Combine(sQLServerModel.txtSeparateDbLocation, "Databases", "Certificate")
                                    : strCertPath;
                                Directory.CreateDirectory(strCertPath);
                                Helper.AddDirectorySecurity(
                                    Path.GetDirectoryName(strCertPath), "IIS_IUSRS",
                                    System.Security.AccessControl.FileSystemRights.FullControl,
                                    System.Security.AccessControl.AccessControlType.Allow);
                                Helper.GrantCertFolderPermissions(strCertPath);

                                _notifier.UpdateLogs(new Log($"[Cert] Generating new signing certificate at '{strCertPath}'..."));
                                // Stored in the per-folder variable, so every later script in this
                                // folder is substituted with it.
                                currentCertPassword = GenerateSecureCertPassword();
                                DeleteExistingCertFiles(strCertPath);
                                // As in the create path, a failed export is logged but does not
                                // stop the steps that follow.
                                bool certExported = da.GenerateCertificateAndExport(strCertPath, currentCertPassword);
                                _notifier.UpdateLogs(new Log(
                                    certExported
                                        ? $"[Cert] Certificate generated and exported to '{strCertPath}'."
                                        : $"[Cert] Certificate export may have failed — see SQL errors above.",
                                    certExported ? LogType.Info : LogType.Error));
                                da.SaveAppSetting("Cert:SigningPassword", currentCertPassword);
                                _notifier.UpdateLogs(new Log($"[Cert] Signing password saved to tQQAppSettings."));

                                if (sQLServerModel.cbSeparateDbServerChecked)
                                {
                                    PromptUserCopyCertToSeparateServer(strCertPath, strCertExportPath);
                                }

                                var strCreateCertSqlPath = Path.Combine(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, false),
                                    @"1_EQQuery Environment Scripts\04StoreProcedures\4040 Create Certificate and User on Client.sql");
                                // The 4040 script is optional here and runs only if the file
                                // exists; unlike the upgrade path it is run without password
                                // substitution.
                                if (File.Exists(strCreateCertSqlPath))
                                    da.ExecuteScriptFile(File.ReadAllText(strCreateCertSqlPath), true);

                                // Create cert user on the client DB(s) for cross-DB procedure signing
                                if (sQLServerModel.cbDemoChecked)
                                {
                                    _notifier.UpdateLogs(new Log($"[Cert] Creating cert user on client DB 'PELRIMEXDemo'..."));
                                    // This call's result becomes the method's return value; the
                                    // call for the chosen database in the other branch does not
                                    // affect it.
                                    result = da.CreateUserAndCertOnClientDb(strCertExportPath, "PELRIMEXDemo", currentCertPassword, currentCertPassword);
                                }
                                else
                                {
                                    _notifier.UpdateLogs(new Log($"[Cert] Creating cert user on client DB '{sQLServerModel.cbDatabaseName}'..."));
                                    da.CreateUserAndCertOnClientDb(strCertExportPath, sQLServerModel.cbDatabaseName, currentCertPassword, currentCertPassword);
                                    _notifier.UpdateLogs(new Log($"[Cert] Creating cert user on client DB 'PELRIMEXDemo'..."));
                                    result = da.CreateUserAndCertOnClientDb(strCertExportPath, "PELRIMEXDemo", currentCertPassword, currentCertPassword);
                                }

                                // Grant the admin role access to the new certificate.
                                ApplyCertificateGrants(da);
                                _notifier.UpdateLogs(new Log($"[Cert] VIEW DEFINITION + CONTROL grants applied to PELRIMEXAdminRole."));

                                // Re-run signing scripts now that the new cert exists.
                                _notifier.UpdateLogs(new Log($"[Cert] Re-running ADD SIGNATURE scripts..."));
                                ReRunEQQuerySigningScripts(da, currentCertPassword);
                                _notifier.UpdateLogs(new Log($"[Cert] ADD SIGNATURE scripts completed."));
                            }

                            // Once the control-table procedure exists, tQQControl is pointed at
                            // the SavedSQLObjects folder for the dbo schema.
                            if (scriptContent.Contains("pQQUpdatetQQControl"))
                            {
                                var folderPath = Path.Combine(
                                    Helper.NormalizePelrimexRootFolder(sQLServerModel.txtPELRIMEXControlFolder),
                                    "PELRIMEX_Control", "SavedSQLObjects");
                                da.UpdatetQQControl(sQLServerModel.txtSQLServer, folderPath, "dbo");
                            }
                        }

                        // useTran holds the result of the first run. When that run returned false,
                        // or the script matched neither branch (every PELRIMEXDemo script except the
                        // restore one), the script is executed here, so a failed script runs a
                        // second time.
                        if (!useTran)
                        {
                            try
                            {
                                // The rethrow sends the exception to the outer catch, which shows
                                // it and returns false.
                                da.ExecuteScriptFile(scriptContent, true);
                            }
                            catch (Exception) { throw; }
                        }
                    }
                }

                // Only an EQQuery restore updates the user afterwards, passing the chosen database
                // when its picker is enabled.
                if (dbName.Equals("EQQuery"))
                {
                    da.UpdateUser(sQLServerModel.txtSQLServer, sQLServerModel.cbDatabaseNameEnabled ? sQLServerModel.cbDatabaseName : string.Empty);
                }
                return result;
            }
            catch (Exception ex)
            {
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Points the web application's Web.config at EQQuery as PELRIMEXLogin, but only after da
        /// reports a working connection; if the check fails nothing is written.
        /// </summary>
        public void ChangeConnectionString(SQLServerDataAccess da, string webFolder, ValraRiaSQLServerModel sQLServerModel)
        {
            // The web.config in webFolder is opened as a mapped exe configuration (the web mapping
            // fails on Mono).
            Configuration webConfig = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(webFolder, "Web.config") }, ConfigurationUserLevel.None);
            var connStringsSection = (ConnectionStringsSection)webConfig.GetSection("connectionStrings");
            // Every connection string written here carries this provider name.
            string providerName = "System.Data.SqlClient";

            string server = sQLServerModel.txtSQLServer;
            string database = "EQQuery";
            string user = "PELRIMEXLogin";
            string pass = sQLServerModel.txtPasswordPELRIMEXLogin;
            // Built with a 60-second timeout from the server the user entered and the
            // PELRIMEXLogin password.
            var strConnect = Helper.GetConnectionString(server, database, user, pass, 60);

            // The check uses the connection already held by da, not strConnect.
            var isConnect = da.CheckConnection(showMessage: true);
            if (isConnect)
            {
                // A config that already has QQConnectionString gets only that entry replaced;
                // otherwise the DefaultConnection and SQLServerEQQueryEntities entries are written
                // instead.
                if (connStringsSection.ConnectionStrings["QQConnectionString"] != null)
                {
                    // Add the connection string
                    var connStr = new ConnectionStringSettings
                       ("QQConnectionString", strConnect, providerName);
                    // Remove drops any entry with the same name first, so Add does not fail on a
                    // duplicate name.
                    connStringsSection.ConnectionStrings.Remove(connStr);
                    connStringsSection.ConnectionStrings.Add(connStr);
                }
                else
                {
                    // Set for Elmah
                    var connDefaultStr = Helper.GetDefaultConnectionString(server, database, user, pass);
                    var connDefaultStrSetting = new ConnectionStringSettings
                       ("DefaultConnection", connDefaultStr, providerName);
                    // Same remove-then-add step so an existing DefaultConnection is replaced
                    // rather than duplicated.
                    connStringsSection.ConnectionStrings.Remove(connDefaultStrSetting);
                    connStringsSection.ConnectionStrings.Add(connDefaultStrSetting);

                    // Set for EQQueryEntities
                    var connEQQueryStr = Helper.GetEQQueryEntitiesConnectionString(server, database, user, pass);
                    var connEQQueryStrSetting = new ConnectionStringSettings
                      ("SQLServerEQQueryEntities", connEQQueryStr, providerName);
                    connStringsSection.ConnectionStrings.Remove(connEQQueryStrSetting);
                    connStringsSection.ConnectionStrings.Add(connEQQueryStrSetting);
                }

                // Modified mode writes only the changed sections back to Web.config.
                webConfig.Save(ConfigurationSaveMode.Modified);
                da.CloseConnection();
            }
        }

        /// <summary>
        /// Runs one script file. A path that does not exist is treated as success and returns true
        /// without touching the database.
        /// </summary>
        public bool ExecuteScript(string path, SQLServerDataAccess da)
        {
            try
            {
                bool result = true;
                // Only an existing file is read; otherwise result keeps its initial true.
                if (File.Exists(path))
                {
                    var scriptContent = File.ReadAllText(path);
                    result = da.ExecuteScriptFile(scriptContent, showMessage: true);
                }

                return result;
            }
            catch (Exception ex)
            {
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                return false;
            }
        }

        /// <summary>
        /// Checks the form fields in a fixed order and stops at the first failure, showing its
        /// message and returning false. The order is server, admin user, admin password, login
        /// password and its rule and retype, control folder, database choice, and separate server
        /// location.
        /// </summary>
        public bool ValidateDatabaseInformation(bool isDatabaseStep, ValraRiaSQLServerModel sQLServerModel)
        {
            // Trim makes an entry of only spaces count as empty.
            if (string.IsNullOrEmpty(sQLServerModel.txtSQLServer.Trim()))
            {
                _notifier.ShowMessage(Resources.E002_InvalidSQLServer, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                return false;
            }

            if (string.IsNullOrEmpty(sQLServerModel.txtSQLServerAdmin.Trim()))
            {
                _notifier.ShowMessage(Resources.E003_InvalidSQLServerAdminUser, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                return false;
            }

            if (string.IsNullOrEmpty(sQLServerModel.txtPasswordSQLServerAdmin.Trim()))
            {
                _notifier.ShowMessage(Resources.E004_InvalidSQLServerAdminPassword, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                return false;
            }

            if (string.IsNullOrEmpty(sQLServerModel.txtPasswordPELRIMEXLogin.Trim()))
            {
                _notifier.ShowMessage(Resources.E014_InvalidPELRIMEXLoginPassword, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                return false;
            }

            // Always true at this point because the empty case returned above, so the rule check
            // always runs.
            if (!string.IsNullOrEmpty(sQLServerModel.txtPasswordPELRIMEXLogin.Trim()))
            {
                if (ValidatePELRIMEXLoginPassword(sQLServerModel.txtPasswordPELRIMEXLogin))
                {
                    // The retyped password is compared exactly, without trimming, while the rule
                    // check trims the password first.
                    if (!sQLServerModel.txtRepasswordPELRIMEXLogin.Equals(sQLServerModel.txtPasswordPELRIMEXLogin))
                    {
                        _notifier.ShowMessage(Resources.E015_RePasswordNotMatched, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                        return false;
                    }
                }
                else
                {
                    _notifier.ShowMessage(Resources.E0016_RulePELRIMEXLoginPassword, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                    return false;
                }
            }

            if (string.IsNullOrEmpty(sQLServerModel.txtPELRIMEXControlFolder.Trim()))
            {
                _notifier.ShowMessage(Resources.E013_InvalidPELRIMEXControlFolder, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                return false;
            }

            DirectoryInfo dirInfo = new DirectoryInfo(sQLServerModel.txtPELRIMEXControlFolder.Trim());
            if (!(dirInfo.Exists))
            {
                _notifier.ShowMessage(Resources.E013_InvalidPELRIMEXControlFolder, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                return false;
            }

            // A database name is required only when the demo option is off.
            if (!sQLServerModel.cbDemoChecked && string.IsNullOrEmpty(sQLServerModel.cbDatabaseName))
            {
                _notifier.ShowMessage(Resources.E012_InvalidDatabaseName, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                return false;
            }

            // The separate server location is required only when that option is checked.
            if (sQLServerModel.cbSeparateDbServerChecked && string.IsNullOrEmpty(sQLServerModel.txtSeparateDbLocation))
            {
                _notifier.ShowMessage(Resources.E026_InvalidSeparateDbServerLocation, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Passes the version string straight to da.UpdateVersion.
        /// </summary>
        public void UpdateInstalledVersion(SQLServerDataAccess da, string latestInstalledVersion)
        {
            string strLatestInstalledVersion = latestInstalledVersion;
            da.UpdateVersion(strLatestInstalledVersion);
        }

        /// <summary>
        /// Records the SavedSQLObjects folder in two places: the tQQControl table and the
        /// "Control:SavedSQLObjectsFolderPath" app setting.
        /// </summary>
        public void UpdateControlFolderPath(SQLServerDataAccess da, ValraRiaSQLServerModel sQLServerModel)
        {
            // The root is normalized first, so the path always ends in
            // PELRIMEX_Control\SavedSQLObjects.
            var folderPath = Path.Combine(Helper.NormalizePelrimexRootFolder(sQLServerModel.txtPELRIMEXControlFolder), "PELRIMEX_Control", "SavedSQLObjects");
            da.UpdatetQQControl(sQLServerModel.txtSQLServer, folderPath, "dbo");
            da.SaveAppSetting("Control:SavedSQLObjectsFolderPath", folderPath);
        }

        /// <summary>
        /// Upgrade with a new certificate password: the signing certificate is made again under a
        /// new password and exported to the control folder, the password saved, the admin role's
        /// grants and the signatures applied again, and the certificate user made again on the
        /// client database(s), as a new EQQuery gets them.
        /// </summary>
        public bool RotateCertificatePassword(SQLServerDataAccess da, ValraRiaSQLServerModel sQLServerModel)
        {
            try
            {
                // Same shared and export folder choice as the install paths; only the shared
                // folder is created and given certificate permissions here.
                var certSharedFolderPath = Path.Combine(Helper.NormalizePelrimexRootFolder(sQLServerModel.txtPELRIMEXControlFolder), "PELRIMEX_Control", "Certificate");
                var certExportFolderPath = sQLServerModel.cbSeparateDbServerChecked
                    ? Path.Combine(sQLServerModel.txtSeparateDbLocation, "Databases", "Certificate")
                    : certSharedFolderPath;
                Directory.CreateDirectory(certSharedFolderPath);
                Helper.GrantCertFolderPermissions(certSharedFolderPath);

                _notifier.UpdateLogs(new Log($"[Cert] Generating the signing certificate with a new password at '{certSharedFolderPath}'..."));
                string certPassword = GenerateSecureCertPassword();
                DeleteExistingCertFiles(certSharedFolderPath);
                // On a failed export the method returns false before saving, so the stored
                // password and the signatures stay as they were.
                if (!da.GenerateCertificateAndExport(certSharedFolderPath, certPassword))
                    return false;
                da.SaveAppSetting("Cert:SigningPassword", certPassword);
                ApplyCertificateGrants(da);
                ReRunEQQuerySigningScripts(da, certPassword);

                if (sQLServerModel.cbSeparateDbServerChecked)
                {
                    PromptUserCopyCertToSeparateServer(certSharedFolderPath, certExportFolderPath);
                }
                // The chosen database gets the certificate user only when the demo option is off;
                // PELRIMEXDemo gets it in every case.
                if (!sQLServerModel.cbDemoChecked)
                {
                    da.CreateUserAndCertOnClientDb(certExportFolderPath, sQLServerModel.cbDatabaseName, certPassword, certPassword);
                }
                da.CreateUserAndCertOnClientDb(certExportFolderPath, "PELRIMEXDemo", certPassword, certPassword);
                return true;
            }
            catch (Exception ex)
            {
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, isMetroUI: true);
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Returns false for a blank password; otherwise the trimmed text must match the rule
        /// pattern.
        /// </summary>
        private bool ValidatePELRIMEXLoginPassword(string txtPasswordPELRIMEXLogin)
        {
            var strPassword = txtPasswordPELRIMEXLogin.Trim();
            bool isValid = false;
            if (!string.IsNullOrEmpty(strPassword))
            {
                // Needs an uppercase and a lowercase letter, a digit or symbol, and at least 8
                // characters: "Passw0rdX" passes, while "password1" (no uppercase) and "Pass1"
                // (too short) fail.
                Regex r = new Regex(@"(((?=.*\d)|(?=.*\W))(?=.*[a-z])(?=.*[A-Z])).{8,}");
                isValid = r.IsMatch(strPassword);
            }

            return isValid;
        }

        /// <summary>
        /// Replaces the default certificate password literal in a script with the given
        /// certificate password. Returns the content unchanged when no password is given
        /// or the password equals the default one.
        /// </summary>
        internal static string SubstituteCertPassword(string fileContent, string certPassword)
        {
            // Skipping the default value also means scripts keep the marker when a caller passes
            // an empty password.
            if (string.IsNullOrEmpty(certPassword) || certPassword == DefaultCertPassword)
            {
                return fileContent;
            }
            // Replaces every occurrence, so a script may contain the marker several times.
            return fileContent.Replace(DefaultCertPassword, certPassword);
        }

        /// <summary>
        /// Builds the parameter set handed to SetUpPelrimexEnvironment during database creation.
        /// </summary>
        private Dictionary<string, string> ParameterList(string folderPath, ValraRiaSQLServerModel sQLServerModel)
        {
            // With no database chosen, the parameters target PELRIMEXDemo.
            var dbName = string.IsNullOrEmpty(sQLServerModel.cbDatabaseName) ? "PELRIMEXDemo" : sQLServerModel.cbDatabaseName;
            // The database password parameter is the PELRIMEXLogin password the user entered.
            Dictionary<string, string> listParamsScript = new Dictionary<string, string> { { "@ServerName", sQLServerModel.txtSQLServer }, { "@SchemaName", "dbo" }, { "@DatabaseName", dbName }, { "@PasswordToAccessDatabase", sQLServerModel.txtPasswordPELRIMEXLogin } };
            var strCertificatePath = string.Empty;
            if (sQLServerModel.cbSeparateDbServerChecked)
                strCertificatePath = Path.Combine(sQLServerModel.txtSeparateDbLocation, "Databases", "Certificate");
            else
                strCertificatePath = Path.Combine(Helper.NormalizePelrimexRootFolder(sQLServerModel.txtPELRIMEXControlFolder), "PELRIMEX_Control", "Certificate");
            listParamsScript.Add("@CertificatePath", strCertificatePath);
            // This parameter is the control folder as typed, not normalized and without the
            // PELRIMEX_Control suffix.
            listParamsScript.Add("@SavedSQLObjectsPath", sQLServerModel.txtPELRIMEXControlFolder);
            return listParamsScript;
        }

        /// <summary>
        /// Reads the installed build from the first row's InstalledBuildLevel column; 0 means no
        /// usable number.
        /// </summary>
        private int GetInstalledVersionBuildNumber(SQLServerDataAccess da)
        {
            int installedBuildNumber = 0;
            System.Data.DataTable dtInstalled = null;

            dtInstalled = da.GetInstalledVersion();
            // If the column is missing, 0 is returned.
            if (dtInstalled.Columns["InstalledBuildLevel"] != null)
            {
                var installedVersions = new string[3];
                // "1-2-64" splits into three parts and gives 64; "64" gives 64; "1-64" has two
                // parts and gives 0, as does any text that fails to parse.
                installedVersions = dtInstalled.Rows[0]["InstalledBuildLevel"].ToString().Split('-');
                if (installedVersions != null)
                {
                    if (installedVersions.Length == 3)
                        int.TryParse(installedVersions[2], out installedBuildNumber);
                    else if (installedVersions.Length == 1)
                        int.TryParse(installedVersions[0], out installedBuildNumber);
                }
            }
            return installedBuildNumber;
        }

        /// <summary>
        /// Re-runs the ADD SIGNATURE scripts (18 and 6010) of the EQQuery script folders after
        /// a new certificate is written, substituting the given certificate password.
        /// </summary>
        private void ReRunEQQuerySigningScripts(SQLServerDataAccess da, string certPassword)
        {
            // Scans the non-restore script root; only top-level folders whose name contains
            // "EQQuery" (any case) and their direct sub-folders are searched.
            var infraPath = _common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, false);
            // \b needs a non-word character or the end after the digits: "18 Add signature.sql"
            // and "6010.sql" match, "180 x.sql" and "18_x.sql" do not.
            var signingFolderPattern = new Regex(@"^(18|6010)\b", RegexOptions.IgnoreCase);
            foreach (var folder in Directory.GetDirectories(infraPath))
            {
                // Folders whose names do not contain EQQuery are skipped.
                if (Path.GetFileName(folder).IndexOf("EQQuery", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                foreach (var subFolder in Directory.GetDirectories(folder))
                {
                    foreach (var file in Directory.GetFiles(subFolder, "*.sql"))
                    {
                        if (!signingFolderPattern.IsMatch(Path.GetFileName(file)))
                            continue;

                        _notifier.UpdateLogs(new Log($"[Cert] Running signing script: {Path.GetFileName(file)}"));
                        var scriptContent = SubstituteCertPassword(File.ReadAllText(file), certPassword);
                        // Signing scripts run without a transaction.
                        da.ExecuteScriptFile(scriptContent, showMessage: false);
                    }
                }
            }
        }

        /// <summary>
        /// Applies VIEW DEFINITION + CONTROL grants on the cross-database certificate to PELRIMEXAdminRole.
        /// </summary>
        private void ApplyCertificateGrants(SQLServerDataAccess da)
        {
            // The existence checks make this a no-op when either the role or the certificate is
            // missing, so it can be called before both exist.
            da.ExecuteScriptFile(
                "USE EQQuery; " +
                "IF EXISTS (SELECT 1 FROM sys.database_principals WHERE name = N'PELRIMEXAdminRole') " +
                "   AND EXISTS (SELECT 1 FROM sys.certificates WHERE name = N'QQCrossDbCertificate') " +
                "BEGIN " +
                "    GRANT VIEW DEFINITION ON CERTIFICATE::[QQCrossDbCertificate] TO PELRIMEXAdminRole; " +
                "    GRANT CONTROL        ON CERTIFICATE::[QQCrossDbCertificate] TO PELRIMEXAdminRole; " +
                "END",
                showMessage: false);
        }

        /// <summary>
        /// Deletes existing cert files (.cer and .pvk) from the given folder so that
        /// a newly exported certificate does not collide with an existing file.
        /// </summary>
        internal static void DeleteExistingCertFiles(string certFolderPath)
        {
            // A missing folder means there is nothing to delete.
            if (!Directory.Exists(certFolderPath)) return;
            foreach (var pattern in new[] { "*.cer", "*.pvk" })
            {
                foreach (var file in Directory.GetFiles(certFolderPath, pattern))
                {
                    // A file that cannot be deleted is left in place and the loop goes on.
                    try { File.Delete(file); }
                    catch { /* best-effort */ }
                }
            }
        }

        /// <summary>
        /// Returns true when the script file name starts with 18 or 6010 (the signing scripts).
        /// </summary>
        internal static bool IsSigningScript(string fileName)
        {
            // (?!\d) only rejects a digit after the prefix: "18 Sign.sql" and "6010_x.sql" match,
            // "180.sql" does not.
            return Regex.IsMatch(fileName, @"^(18|6010)(?!\d)", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Generates a 32-character cryptographically random certificate password containing
        /// uppercase, lowercase, digits, and safe SQL special characters.
        /// Each call produces a different password — new password per install as required.
        /// </summary>
        internal static string GenerateSecureCertPassword()
        {
            // 66 characters: 26 upper, 26 lower, 10 digits and 4 symbols.
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789@#$!";
            var buf = new char[32];
            var rnd = new byte[32];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(rnd);
            }
            for (int i = 0; i < buf.Length; i++)
            {
                // Each random byte (0–255) is mapped by modulo 66: byte 200 gives index 2, which
                // is 'C'; byte 70 gives index 4, which is 'E'.
                buf[i] = chars[rnd[i] % chars.Length];
            }
            return new string(buf);
        }

        /// <summary>
        /// Shows a modal dialog when DBs are on a separate server, instructing the user
        /// to manually copy QQCrossDbCertificate.cer and .pvk from the local cert folder
        /// to the equivalent folder on the SQL Server machine before proceeding.
        /// </summary>
        private void PromptUserCopyCertToSeparateServer(string localCertPath, string remoteCertPath)
        {
            // Both paths are logged before the message is shown, so the log keeps them even if the
            // dialog is dismissed.
            _notifier.UpdateLogs(new Log($"Separate DB server: certificate files exported to local folder '{localCertPath}'."));
            _notifier.UpdateLogs(new Log($"ACTION REQUIRED: copy the cert files to '{remoteCertPath}' on the SQL Server machine, then click OK."));
            _notifier.ShowMessage(
                $"Certificate files have been exported to:\r\n  {localCertPath}\r\n\r\n" +
                $"Please copy QQCrossDbCertificate.cer and QQCrossDbCertificate.pvk to:\r\n  {remoteCertPath}\r\n" +
                $"on the SQL Server machine.\r\n\r\n" +
                $"Click OK when the files are in place to continue the installation.",
                Resources.Title_Common,
                MessageBoxIcon.Information,
                isMetroUI: true
            );
            // Written once ShowMessage returns; the code does not look for the files on the other
            // machine, so closing the message counts as confirmation.
            _notifier.UpdateLogs(new Log($"User confirmed cert files copied to SQL Server machine. Continuing."));
        }
    }
}
