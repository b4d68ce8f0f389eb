/*
 * Checks the MySQL fields of the installer and drives MySQLDataAccess through the database work:
 * listing databases, recreating EQQuery and PELRIMEXDemo from script folders, running upgrade
 * scripts past the installed build, uninstalling, and writing version and client data. Script text
 * is read from disk, prefixed with a USE line naming the target database where one applies, and
 * handed to RunScriptFile as one batch. Progress and failures go to the IUserNotifier. The create,
 * upgrade, uninstall and single-script methods catch exceptions, log them with their stack trace,
 * show them and return false, so callers must check the bool; UpdateInstalledVersion and
 * SetUpClientData catch nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ValraRia.DataAccess;
using ValraRia.Model;
using ValraRia.Properties;

namespace ValraRia.Helpers
{
    /// <summary>
    /// The MySQL (MariaDB) steps of the installer, after ValraRiaPostgreSQL and ValraRiaSQLServer:
    /// check the fields, run the InstallPackage script folders to create, upgrade or uninstall
    /// the EQQuery and PELRIMEXDemo databases, and write the version and client data.
    /// </summary>
    public class ValraRiaMySQL
    {
        /// <summary>
        /// Supplies the script and upgrade folder paths and decides which upgrade folders are newer
        /// than the installed build.
        /// </summary>
        private readonly Common _common;
        /// <summary>
        /// Receives every log line and message box these steps produce.
        /// </summary>
        private readonly IUserNotifier _notifier;

        public ValraRiaMySQL(Common common, IUserNotifier notifier)
        {
            _common = common;
            _notifier = notifier;
        }

        /// <summary>The user databases of the server, sorted by name.</summary>
        public List<Item> GetAllMySQLDatabaseName(MySQLDataAccess da)
        {
            // Column 0 of each row is used for both Name and Value, so the combo box shows and
            // returns the same text; sorting uses the default string comparer.
            DataTable dt = da.GetDatabaseList();
            return dt.AsEnumerable().Select(r => new Item { Name = r[0].ToString(), Value = r[0].ToString() })
                .OrderBy(r => r.Name).ToList();
        }

        /// <summary>
        /// Checks the fields in a fixed order and stops at the first failure, showing only that one
        /// error, so several bad fields are reported one at a time. Text fields are trimmed without
        /// null checks, which relies on the model's empty-string defaults.
        /// </summary>
        public bool ValidateMySQLDatabaseInformation(bool isDatabaseStep, ValraRiaMySQLModel mySQLModel)
        {
            if (string.IsNullOrEmpty(mySQLModel.txtMySQLHostName.Trim()))
            {
                _notifier.ShowMessage(Resources.E022_InvalidMySQLHostName, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
            if (!Helper.IsPort(mySQLModel.txtMySQLPort.Trim()))
            {
                _notifier.ShowMessage(Resources.E023_InvalidMySQLPort, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
            if (string.IsNullOrEmpty(mySQLModel.txtMySQLUserName.Trim()))
            {
                _notifier.ShowMessage(Resources.E024_InvalidMySQLUsername, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
            if (string.IsNullOrEmpty(mySQLModel.txtMySQLPass.Trim()))
            {
                _notifier.ShowMessage(Resources.E025_InvalidMySQLPass, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
            if (string.IsNullOrEmpty(mySQLModel.txtMySQLEQQLoginPass.Trim()))
            {
                _notifier.ShowMessage(Resources.E014_InvalidPELRIMEXLoginPassword, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
            // The rule is tested on the trimmed text: at least eight characters, with a lower-case
            // letter, an upper-case letter, and a digit or non-word character. For example
            // "Passw0rd" passes and "password1" fails.
            if (!ValidatePELRIMEXLoginPassword(mySQLModel.txtMySQLEQQLoginPass))
            {
                _notifier.ShowMessage(Resources.E0016_RulePELRIMEXLoginPassword, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
            // The confirmation is compared untrimmed and case-sensitively, so a trailing space in
            // only one field fails here even though the rule check above trimmed it.
            if (!mySQLModel.txtMySQLEQQLoginConfirmPass.Equals(mySQLModel.txtMySQLEQQLoginPass))
            {
                _notifier.ShowMessage(Resources.E015_RePasswordNotMatched, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
            // The folder must already exist on this machine; the trimmed text is used for both the
            // empty test and the existence test.
            if (string.IsNullOrEmpty(mySQLModel.txtMySQLControlFolder.Trim()) || !Directory.Exists(mySQLModel.txtMySQLControlFolder.Trim()))
            {
                _notifier.ShowMessage(Resources.E013_InvalidPELRIMEXControlFolder, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
            // A database name is required only when demo-only is clear; in demo-only mode
            // SetUpClientData falls back to PELRIMEXDemo.
            if (!mySQLModel.cbMySQLDemoOnlyChecked && string.IsNullOrEmpty(mySQLModel.cbbMySQLDatabase))
            {
                _notifier.ShowMessage(Resources.E012_InvalidDatabaseName, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the new-installation script folders: each folder whose name holds EQQuery or
        /// PELRIMEXDemo recreates that database and runs its scripts in it (with dbName, only the
        /// folders of that database). False when no folder ran or a script failed.
        /// </summary>
        public bool ExecuteMySQLScriptsToCreateDB(MySQLDataAccess da, List<string> folders, ValraRiaMySQLModel mySQLModel, string dbName = null)
        {
            try
            {
                // Stays false when no folder matches, so an empty list, or one holding only
                // unrelated folder names, returns false rather than true.
                bool isSuccess = false;
                string path = _common.MakeValidScriptFolderPath(Constants.DBSystemName.MySQL);
                foreach (string folder in folders)
                {
                    // The folder name is searched case-sensitively with the Eqquery constant
                    // tested first, so a folder naming both databases is treated as EQQuery. With
                    // dbName set, folders of the other database are skipped.
                    string database = folder.Contains(Constants.Eqquery) ? Constants.Eqquery
                        : folder.Contains(Constants.PelrimexDemo) ? Constants.PelrimexDemo : null;
                    if (database == null || (!string.IsNullOrEmpty(dbName) && !database.Equals(dbName)))
                        continue;

                    _notifier.UpdateLogs(new Log("Creating database " + database + "..."));
                    // Each matching folder drops and recreates its database before its scripts
                    // run. Folders are taken in list order, so two folders naming the same
                    // database leave only the later folder's objects.
                    isSuccess = da.RunScriptFile($"DROP DATABASE IF EXISTS `{database}`; CREATE DATABASE `{database}`;");
                    if (!isSuccess)
                        return false;
                    // Scripts run in ScriptFiles order, and the first failure stops the whole run,
                    // leaving databases and scripts already done in place.
                    foreach (string file in ScriptFiles(Path.Combine(path, folder)))
                    {
                        _notifier.UpdateLogs(new Log("Running script: " + Path.GetFileName(file)));
                        // The USE line makes the script's unqualified names land in the database
                        // just created.
                        isSuccess = da.RunScriptFile($"USE `{database}`;\n" + File.ReadAllText(file));
                        if (!isSuccess)
                        {
                            _notifier.UpdateLogs(new Log("Script failed [" + Path.GetFileName(file) + "]", LogType.Error));
                            return false;
                        }
                    }
                }
                return isSuccess;
            }
            catch (Exception ex)
            {
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
        }

        /// <summary>
        /// Runs, in EQQuery, the scripts of the upgrade folders newer than the installed build;
        /// nothing runs when the installed build cannot be read. False when a script fails.
        /// </summary>
        public bool ExecuteMySqlScriptsToUpgrade(List<string> folders, MySQLDataAccess da)
        {
            try
            {
                // A missing, empty or unparsable version row gives 0, and the method then returns
                // true without running anything.
                int installedBuild = GetInstalledVersionBuildNumber(da);
                if (installedBuild <= 0)
                    return true;
                string path = _common.MakeValidUpgradeScriptFolderPath(Constants.DBSystemName.MySQL);
                foreach (string folder in folders)
                {
                    // Common decides from the folder name and the installed build whether a folder
                    // counts as newer.
                    if (!_common.IsNewerThanCurrentVersion(folder, installedBuild))
                        continue;
                    foreach (string file in ScriptFiles(Path.Combine(path, folder)))
                    {
                        _notifier.UpdateLogs(new Log("Running upgrade script: " + folder + "/" + Path.GetFileName(file)));
                        // Upgrade scripts always run in EQQuery; PELRIMEXDemo gets nothing here.
                        if (!da.RunScriptFile($"USE `{Constants.Eqquery}`;\n" + File.ReadAllText(file)))
                        {
                            _notifier.UpdateLogs(new Log("Script failed [" + Path.GetFileName(file) + "]", LogType.Error));
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
        }

        /// <summary>
        /// Runs the uninstall scripts, then drops EQQuery, PELRIMEXDemo and the PELRIMEXLogin user,
        /// as the SQL Server path does. False when a step fails.
        /// </summary>
        public bool ExecuteMySQLScriptsToUninstall(MySQLDataAccess da, string path, string host)
        {
            try
            {
                _notifier.UpdateLogs(new Log("Uninstalling from MySQL server " + host + "..."));
                // Uninstall scripts run as read, without a USE line. Any failure returns false
                // before the drops below, so both databases and the login remain.
                foreach (string file in ScriptFiles(path))
                {
                    if (!da.RunScriptFile(File.ReadAllText(file)))
                        return false;
                }
                // The drops go in one batch. IF EXISTS lets a server without one of the databases
                // or the user pass, and the user is dropped only for its any-host '%' entry.
                return da.RunScriptFile($"DROP DATABASE IF EXISTS `{Constants.Eqquery}`;" +
                                        $"DROP DATABASE IF EXISTS `{Constants.PelrimexDemo}`;" +
                                        $"DROP USER IF EXISTS '{Constants.PelrimexLogin}'@'%';" +
                                        "FLUSH PRIVILEGES;");
            }
            catch (Exception ex)
            {
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
        }

        /// <summary>
        /// Runs one script file (a path relative to the program folder, or absolute) in
        /// PELRIMEXDemo; a missing file is not an error.
        /// </summary>
        public bool ExecuteScript(string path, MySQLDataAccess da)
        {
            try
            {
                // Path.Combine returns the second path unchanged when it is absolute, so only
                // relative paths resolve against the program folder. Backslashes are turned into
                // the platform separator first.
                string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Replace('\\', Path.DirectorySeparatorChar));
                if (!File.Exists(fullPath))
                    return true;
                // The script runs in the existing PELRIMEXDemo database; nothing is dropped or
                // recreated here.
                return da.RunScriptFile($"USE `{Constants.PelrimexDemo}`;\n" + File.ReadAllText(fullPath));
            }
            catch (Exception ex)
            {
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
        }

        public void UpdateInstalledVersion(MySQLDataAccess da, string latestInstalledVersion)
        {
            da.UpdateVersion(latestInstalledVersion);
        }

        /// <summary>
        /// Registers the client database (PELRIMEXDemo in demo-only mode) on host:port and the
        /// saved-objects folder, and stores that folder as Control:SavedSQLObjectsFolderPath.
        /// </summary>
        public void SetUpClientData(MySQLDataAccess da, ValraRiaMySQLModel mySQLModel)
        {
            // For example host db01 and port 3306 give "db01:3306"; both fields are used
            // untrimmed, as typed.
            string serverName = mySQLModel.txtMySQLHostName + ":" + mySQLModel.txtMySQLPort;
            string databaseName = !mySQLModel.cbMySQLDemoOnlyChecked && !string.IsNullOrEmpty(mySQLModel.cbbMySQLDatabase) ? mySQLModel.cbbMySQLDatabase : Constants.PelrimexDemo;
            string savedObjectsPath = Path.Combine(Helper.NormalizePelrimexRootFolder(mySQLModel.txtMySQLControlFolder), Constants.PELRIMEXControlSubFolder, Constants.SavedSQLObjectsPath);
            // A failure here is only logged, not returned; the app setting below is still saved.
            if (!da.SetUpClientData(serverName, databaseName, savedObjectsPath))
                _notifier.UpdateLogs(new Log("Setting up client data failed.", LogType.Error));
            da.SaveAppSetting(Constants.AppSettingKeyControlSavedSQLObjectsFolderPath, savedObjectsPath);
        }

        /// <summary>The .sql files of the folder and then of its subfolders, each in name order.</summary>
        private static IEnumerable<string> ScriptFiles(string folder)
        {
            // A missing folder yields no scripts. On the create path its database has still been
            // recreated, just left empty.
            if (!Directory.Exists(folder))
                return Enumerable.Empty<string>();
            // Only the folder and its direct subfolders are read. Ordinal order puts 10_a.sql
            // before 2_a.sql and upper-case names before lower-case ones, so numbered script names
            // need fixed width to run in sequence.
            return Directory.GetFiles(folder, Constants.SqlExtension).OrderBy(f => f, StringComparer.Ordinal)
                .Concat(Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal)
                    .SelectMany(d => Directory.GetFiles(d, Constants.SqlExtension).OrderBy(f => f, StringComparer.Ordinal)));
        }

        /// <summary>
        /// Splits the stored build level on SystemKey.Minus. Three parts give the third (parts 1, 2
        /// and 345 give 345), a single part gives itself, and any other count or a non-number
        /// leaves 0.
        /// </summary>
        private int GetInstalledVersionBuildNumber(MySQLDataAccess da)
        {
            int build = 0;
            DataTable dt = da.GetInstalledVersion();
            if (dt != null && dt.Rows.Count > 0 && dt.Columns[Constants.InstalledBuildLevelField] != null)
            {
                string[] parts = dt.Rows[0][Constants.InstalledBuildLevelField].ToString().Split(Constants.SystemKey.Minus);
                if (parts.Length == 3)
                    int.TryParse(parts[2], out build);
                else if (parts.Length == 1)
                    int.TryParse(parts[0], out build);
            }
            return build;
        }

        private bool ValidatePELRIMEXLoginPassword(string password)
        {
            // A password that is empty after trimming fails before the pattern is tried.
            string trimmed = password.Trim();
            return !string.IsNullOrEmpty(trimmed) && new Regex("(((?=.*\\d)|(?=.*\\W))(?=.*[a-z])(?=.*[A-Z])).{8,}").IsMatch(trimmed);
        }
    }
}
