/*
 * Installs or upgrades the application's databases and website from the installer form, with one
 * entry point for MySQL and one for PostgreSQL that follow the same sequence. Each entry point
 * first adds Everyone read access to the Databases and InstallPackage folders. It then validates
 * the database and website input and makes sure a data-access object exists with a working
 * connection. The new/upgrade radio button picks the branch: new mode runs the creation scripts,
 * or only the first script folder when the user keeps an existing EQQuery, and then copies and
 * deploys the website; upgrade mode creates any missing database, runs the upgrade scripts,
 * replaces the web folder and redeploys. After either branch, both record the installed version,
 * set up client data, copy the PELRIMEXControl folder and close the form, while DoDeployment is
 * shared by both to deploy the site and save the installer profile.
 */
using ValraRia.DataAccess;
using ValraRia.Helpers;
using ValraRia.Model;
using ValraRia.Properties;
using Microsoft.Web.Administration;
using MetroFramework.Forms;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using System.Management;
using MySql.Data.MySqlClient;

namespace ValraRia
{
    public partial class frmValraRia : MetroForm, IUserNotifier, IDataAccess
    {
        /// <summary>
        /// Runs the whole MySQL install or upgrade. A validation or connection failure before the
        /// try switches the tab control to index 0 and returns, except for website validation,
        /// which returns without changing tab. A failing step inside the try logs "Done
        /// installing." and returns with the form still open. Only a run that reaches the end
        /// closes the form.
        /// </summary>
        public void InstallMySQLSelection()
        {
            // The wait cursor covers the long script and copy steps; it is set back to default
            // after the try/catch block.
            Cursor.Current = Cursors.WaitCursor;
            string databasesPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Databases");
            // Read access for the Everyone group is added to the bundled Databases and
            // InstallPackage folders before any script is read from them.
            Helper.AddDirectorySecurity(databasesPath, "Everyone", FileSystemRights.Read, AccessControlType.Allow);
            string installPackagePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallPackage");
            Helper.AddDirectorySecurity(installPackagePath, "Everyone", FileSystemRights.Read, AccessControlType.Allow);
            // The model is mapped from the form once and reused by validation, script execution
            // and client data setup, so later edits to the form during the run do not reach those
            // calls.
            ValraRiaModels entries = MappingValraRiaModels();

            if (!_installationMySQL.ValidateMySQLDatabaseInformation(false, entries.mySQLModel))
            {
                tabPELRIMEX.SelectedIndex = 0;
                return;
            }

            // This second check tests the connection itself, after the field validation above has
            // passed.
            if (!CheckMySQLConnection(false, null, null, null, null, null, true))
            {
                tabPELRIMEX.SelectedIndex = 0;
                return;
            }

            // A failed website check returns without moving the user to tab 0, unlike the two
            // database checks above.
            if (!_common.ValidateWebsiteInformation(txtSiteName.Text, txtPathWebSiteFolder.Text, gridBinding.Rows.Count, siteBindings))
            {
                return;
            }

            // Website values are read only after they pass validation and before any step below
            // uses them.
            GetWebsiteFormValues();

            //If _mysqlDa is null: the case CheckConnection/ValidateInformation are overrided (EQQuery/PELRIMEXDemo/PELRIMEXControl does not exist)
            if (_mysqlDa == null)
            {
                // The fallback connection targets the built-in sys database with the user's host,
                // port and credentials, so it does not depend on any application database already
                // existing.
                string connectionString = Helper.GetMySQLConnectionString(txtMySQLHostName.Text, txtMySQLPort.Text, "sys", txtMySQLUserName.Text, txtMySQLPass.Text);
                _mysqlDa = new MySQLDataAccess(connectionString, this, true);
            }

            // An existing _mysqlDa is checked again here as well; a failure returns to tab 0
            // before anything is written.
            if (!_mysqlDa.CheckConnection())
            {
                tabPELRIMEX.SelectedIndex = 0;
                return;
            }

            try
            {
                // From here on, any exception is caught below, shown as a message box and logged
                // with the full exception serialized to JSON.
                UpdateLogs(new Log("Installing...", null));
                if (rbMySQLNewMode.Checked)
                {
                    UpdateLogs(new Log("Installing mode: INSTALL.", null));
                    // Whether EQQuery exists decides if the overwrite prompt is shown at all.
                    bool isExistEQQueryDB = _mysqlDa.IsExistEQQuery();
                    bool isAllowCreateEQQuery = true;
                    bool isDeployDB = false;

                    //If PELRIMEX database is exist: must ask for user to overwrite or not
                    if (isExistEQQueryDB && Helper.ShowMessage(string.Format(Resources.I005_OverwriteEQQueryDB, _siteName), Resources.Title_Common, MessageBoxButtons.YesNo, MessageBoxIcon.Question, this) == DialogResult.No)
                    {
                        UpdateLogs(new Log(Resources.I005_OverwriteEQQueryDB + " Select NO.", null));
                        isAllowCreateEQQuery = false;
                    }

                    if (isAllowCreateEQQuery)
                    {
                        UpdateLogs(new Log("Executing scripts to create new database...", null));
                        // Every subfolder found under the MySQL script folder is passed in,
                        // together with the MySQL model from the form.
                        isDeployDB = _installationMySQL.ExecuteMySQLScriptsToCreateDB(_mysqlDa, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MySQL)), entries.mySQLModel);
                        UpdateLogs(new Log("Done executing scripts to create new database.", null));
                        if (!isDeployDB)
                        {
                            // The message is formatted with an empty name because this step covers
                            // all databases, not one.
                            Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, string.Empty), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                            UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, string.Empty), null));
                            UpdateLogs(new Log("Done installing.", null));
                            return;
                        }
                    }
                    else
                    {
                        // The user chose not to overwrite EQQuery, so the existing database is
                        // kept and counts as deployed. Only PELRIMEXDemo is recreated, and the website
                        // is still copied and deployed.
                        isDeployDB = true;
                        UpdateLogs(new Log("Creating PELRIMEXDemo database...", null));
                        List<string> subFolders = _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MySQL));
                        // Only the first script subfolder is run. This relies on
                        // GetAllSubFoldersInParentFolder returning the PELRIMEXDemo folder first. An
                        // empty list throws here, and the catch below reports it.
                        List<string> eqDemoSubFolders = new List<string>() { subFolders[0] };

                        // Only the single PELRIMEXDemo subfolder is run here, so the kept EQQuery
                        // is not touched.
                        if (!_installationMySQL.ExecuteMySQLScriptsToCreateDB(_mysqlDa, eqDemoSubFolders, entries.mySQLModel))
                        {
                            Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                            UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), null));
                            UpdateLogs(new Log("Done installing.", null));
                            return;
                        }
                        UpdateLogs(new Log("Done restoring PELRIMEXDemo database.", null));
                    }

                    if (isDeployDB)
                    {
                        UpdateLogs(new Log("Copying web and change connection string...", null));
                        // A failed copy logs a line and returns with no message box; the
                        // deployment below runs only after a successful copy.
                        bool isCopyWebOk = CopyWebAndChangeConnectionString();
                        UpdateLogs(new Log("Done copying web and change connection string.", null));
                        if (isCopyWebOk)
                        {
                            //Deploy website
                            if (!DoDeployment())
                            {
                                UpdateLogs(new Log("Deploying website: FAILED", null));
                                return;
                            }
                        }
                        else
                        {
                            UpdateLogs(new Log("Copying web and change connection string: FAILED", null));
                            return;
                        }
                    }
                }
                else
                {
                    // Upgrade mode keeps the existing data and runs upgrade scripts on top of it,
                    // creating a database only when it is missing.
                    UpdateLogs(new Log("Installing mode: UPGRADE.", null));
                    // In upgrade mode, a missing PELRIMEXDemo is created only if the user agrees.
                    // Declining continues the upgrade without it.
                    if (!_mysqlDa.IsExistPELRIMEXDemo())
                    {
                        if (Helper.ShowMessage(string.Format(Resources.I007_PELRIMEXDemoNotYetInstalled, _siteName), Resources.Title_Common, MessageBoxButtons.YesNo, MessageBoxIcon.Question, this) == DialogResult.Yes)
                        {
                            // Uses the same script folders as new mode, with "PELRIMEXDemo" passed
                            // as an extra argument.
                            if (!_installationMySQL.ExecuteMySQLScriptsToCreateDB(_mysqlDa, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MySQL)), entries.mySQLModel, "PELRIMEXDemo"))
                            {
                                Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                                UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), null));

                                UpdateLogs(new Log("Done installing.", null));
                                return;
                            }
                            // The flag is set only in this branch; declining the prompt, or having
                            // PELRIMEXDemo already, leaves it as it was.
                            _isPELRIMEXDemoInstalledOK = true;
                        }
                    }
                    else
                    {
                        // Upgrade with an existing PELRIMEXDemo: only the procedures script is re-run
                        // against it, while the tables are kept as they are.
                        string demoUpgradeScriptRelativePath = "InstallPackage\\3_MySQL\\2_NewInstallation\\1_PELRIMEXDemo\\2_PELRIMEXDemo_Procedures.sql";

                        // The upgrade goes on to the EQQuery check whatever this call reports;
                        // only an exception thrown from it stops the run.
                        _installationMySQL.ExecuteScript(demoUpgradeScriptRelativePath, _mysqlDa);
                    }

                    // A missing EQQuery is created in upgrade mode without asking the user, and a
                    // failure stops the run before the upgrade scripts.
                    if (!_mysqlDa.IsExistEQQuery())
                    {
                        if (!_installationMySQL.ExecuteMySQLScriptsToCreateDB(_mysqlDa, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MySQL)), entries.mySQLModel, "EQQuery"))
                        {
                            Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "EQQuery"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                            UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "EQQuery"), null));

                            UpdateLogs(new Log("Done installing.", null));
                            return;
                        }
                    }
                    UpdateLogs(new Log("Executing scripts to upgrade to the latest version...", null));
                    // Upgrade scripts come from a separate upgrade script folder, and its
                    // subfolders are all passed to ExecuteMySqlScriptsToUpgrade.
                    bool isUpgradeDBOk = _installationMySQL.ExecuteMySqlScriptsToUpgrade(_common.GetAllSubFoldersInParentFolder(_common.MakeValidUpgradeScriptFolderPath(Constants.DBSystemName.MySQL)), _mysqlDa);
                    UpdateLogs(new Log("Done executing scripts to upgrade to the latest version.", null));
                    if (isUpgradeDBOk)
                    {
                        UpdateLogs(new Log("Copying web and change connection string...", null));
                        // The web path is the site folder text combined with "PELRIMEX_App"
                        // through Helper.FormatPath.
                        string webPath = Helper.FormatPath(txtPathWebSiteFolder.Text, "PELRIMEX_App", this);
                        // The old PELRIMEX_App folder is removed before copying, so files dropped from
                        // the new build do not stay in the web folder.
                        _common.DeleteFolderBeforeUpgrade(webPath);
                        bool isCopyWebOk = CopyWebAndChangeConnectionString();

                        UpdateLogs(new Log("Done copying web and change connection string.", null));
                        if (isCopyWebOk)
                        {
                            // Copy license
                            CopyLicenseFolderOnPathChange(Helper.FormatPath(txtPathWebSiteFolder.Text, txtSiteName.Text.Trim(), this));

                            //Deploy website
                            if (!DoDeployment(isUpgradeMode: true))
                            {
                                return;
                            }
                        }
                        else
                        {
                            UpdateLogs(new Log("Copying web and change connection string: FAILED", null));
                            return;
                        }
                    }
                    else
                    {
                        // An upgrade script failure is logged and the run stops, so the user,
                        // installed version and client data are not written.
                        UpdateLogs(new Log("Executing scripts to upgrade to the latest version: FAILED", null));
                        return;
                    }
                }

                // Reached only when the chosen mode finished without returning early.
                UpdateLogs(new Log("Creating PELRIMEXUser...", null));
                // Runs in both install and upgrade modes. An empty database selection falls back
                // to PELRIMEXDemo.
                _mysqlDa.CreateUser(txtMySQLEQQLoginPass.Text, !string.IsNullOrEmpty(cbbMySQLDatabase.Text) ? cbbMySQLDatabase.Text : "PELRIMEXDemo");
                UpdateLogs(new Log("Done creating PELRIMEXUser.", null));

                UpdateLogs(new Log("Updating installed version...", null));
                //Update new install version
                _installationMySQL.UpdateInstalledVersion(_mysqlDa, _latestInstalledVersion);
                UpdateLogs(new Log("Done updating installed version.", null));

                UpdateLogs(new Log("Setting up client data...", null));
                //Set up client data
                _installationMySQL.SetUpClientData(_mysqlDa, entries.mySQLModel);

                UpdateLogs(new Log("Done Setting up client data.", null));

                UpdateLogs(new Log("Copying PELRIMEXControl folder...", null));
                //Create PELRIMEXControl path on demand (where connect PELRIMEXControlService)
                string sourcePELRIMEXControlFolderPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallPackage", Helper.GetSetting("MySQLSourcePELRIMEXControlFolder"));
                string destinationPELRIMEXControlFolderPath = System.IO.Path.Combine(Helper.NormalizePelrimexRootFolder(txtMySQLControlFolder.Text), Helper.GetSetting("DestinationPELRIMEXControlFolder"));
                // The root folder must exist before CopyPELRIMEXControlFolderOnPathChange and
                // CopyFolder write into it. CreateDirectory does nothing when the folder already
                // exists.
                System.IO.Directory.CreateDirectory(Helper.NormalizePelrimexRootFolder(txtMySQLControlFolder.Text));
                // Receives the raw text box value, not the normalized root; it runs before the
                // package copy below, so the package contents are copied last.
                CopyPELRIMEXControlFolderOnPathChange(txtMySQLControlFolder.Text);
                _common.CopyFolder(sourcePELRIMEXControlFolderPath, destinationPELRIMEXControlFolderPath);
                UpdateLogs(new Log("Done copying PELRIMEXControl folder.", null));

                // CanOpenURL is set only on this success path, before the completion message and
                // Close.
                CanOpenURL = true;
                Helper.ShowMessage(Resources.I011_InstallingDone, Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Information, this);

                UpdateLogs(new Log("Done installing.", null));

                // Closing happens only after every step has succeeded; errors in the catch leave
                // the form open for another attempt.
                this.Close();
            }
            catch (Exception ex)
            {
                // The user sees only ex.Message, while the log keeps the whole exception as JSON.
                Helper.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                UpdateLogs(new Log("Install() Error", LogType.Error, JsonConvert.SerializeObject(ex)));
                UpdateLogs(new Log("Done installing.", null));
            }
            // Reached after a completed run or after the catch block has reported an exception.
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Runs the PostgreSQL install or upgrade in the same order as the MySQL method.
        /// Differences: each database is reached through its own connection string built from the
        /// form, and the login user is created and granted only in new mode when EQQuery is
        /// created. The MySQL method creates the user after either mode.
        /// </summary>
        public void InstallPostgreSQLSelection()
        {
            // As in the MySQL method, the wait cursor is set back to default only after the
            // try/catch block.
            Cursor.Current = Cursors.WaitCursor;
            string databasesPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Databases");
            Helper.AddDirectorySecurity(databasesPath, "Everyone", FileSystemRights.Read, AccessControlType.Allow);
            string installPackagePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallPackage");
            Helper.AddDirectorySecurity(installPackagePath, "Everyone", FileSystemRights.Read, AccessControlType.Allow);

            ValraRiaModels entries = MappingValraRiaModels();
            if (!_installationPostgreSQL.ValidatePostgreSQLDatabaseInformation(false, entries.postgreModel))
            {
                tabPELRIMEX.SelectedIndex = 0;
                return;
            }
            if (!CheckPostgreSQLConnection(false, null, null, null, null, null, true))
            {
                tabPELRIMEX.SelectedIndex = 0;
                return;
            }

            if (!_common.ValidateWebsiteInformation(txtSiteName.Text, txtPathWebSiteFolder.Text, gridBinding.Rows.Count, siteBindings))
            {
                return;
            }
            GetWebsiteFormValues();

            //If _postgreSQLDa is null: the case CheckConnection/ValidateInformation are overrided (EQQuery/PELRIMEXDemo/PELRIMEXControl does not exist)
            if (_postgreSQLDa == null)
            {
                // The fallback connection uses the built-in postgres database, which exists on any
                // PostgreSQL server before the application databases are made.
                string connectionString = Helper.GetPostgreSQLConnectionString(txtPostgreServer.Text, txtPostgrePort.Text, "postgres", txtPostgreUser.Text, txtPostgrePassword.Text);
                _postgreSQLDa = new PostgreSQLDataAccess(connectionString, this, true);
            }

            // An existing _postgreSQLDa is checked again as well; a failure returns to tab 0
            // before anything is written.
            if (!_postgreSQLDa.CheckConnection())
            {
                tabPELRIMEX.SelectedIndex = 0;
                return;
            }

            try
            {
                UpdateLogs(new Log("Installing...", null));
                // The database combo text is taken as "schema.database". Index 1 is the database
                // and index 0 is the schema. For example, "public . Sales" gives database "Sales"
                // and schema "public". Text with no '.' throws IndexOutOfRangeException here,
                // which the catch below reports. Demo-only mode, or an empty selection, falls back
                // to PELRIMEXDemo in schema public.
                string pelrimexDatabase =
                    !string.IsNullOrEmpty(cbbPostgreSQLDatabase.Text) && !cbPostgreSQLDemoOnly.Checked
                    ? cbbPostgreSQLDatabase.Text.Split('.')[1].Trim()
                    : "PELRIMEXDemo";

                // Uses the same condition as pelrimexDatabase, so the database and schema either
                // both come from the one selection or both fall back together.
                string pelrimexDataFolder =
                    !string.IsNullOrEmpty(cbbPostgreSQLDatabase.Text) && !cbPostgreSQLDemoOnly.Checked
                    ? cbbPostgreSQLDatabase.Text.Split('.')[0].Trim()
                    : "public";

                // The three connection strings differ only in Database: EQQuery, PELRIMEXDemo and
                // postgres. Each ends with ';', so appending "CommandTimeout=30;" later gives, for
                // example,
                // "Host=h;Port=5432;Database=EQQuery;Username=u;Password=p;CommandTimeout=30;".
                string defaultEQQueryConnectionString = "Host=" + txtPostgreServer.Text + ";Port=" + txtPostgrePort.Text +
                    ";Database=" + "EQQuery" +
                    ";Username=" + txtPostgreUser.Text +
                    ";Password=" + txtPostgrePassword.Text + ";";

                string defaultPELRIMEXDemoConnectionString = "Host=" + txtPostgreServer.Text + ";Port=" + txtPostgrePort.Text +
                  ";Database=" + "PELRIMEXDemo" +
                  ";Username=" + txtPostgreUser.Text +
                  ";Password=" + txtPostgrePassword.Text + ";";

                string defaultPostgresConnectionString = "Host=" + txtPostgreServer.Text + ";Port=" + txtPostgrePort.Text +
                  ";Database=" + "postgres" +
                  ";Username=" + txtPostgreUser.Text +
                  ";Password=" + txtPostgrePassword.Text + ";";


                if (rbPostgreNew.Checked)
                {
                    UpdateLogs(new Log("Installing mode: INSTALL.", null));
                    // Existence is checked over the postgres connection, since EQQuery itself may
                    // not exist yet.
                    bool isExistEQQueryDB = _postgreSQLDa.IsExistEQQuery(defaultPostgresConnectionString);
                    bool isAllowCreateEQQuery = true;
                    bool isDeployDB = false;

                    if (isExistEQQueryDB && Helper.ShowMessage(string.Format(Resources.I005_OverwriteEQQueryDB, _siteName), Resources.Title_Common, MessageBoxButtons.YesNo, MessageBoxIcon.Question, this) == DialogResult.No)
                    {
                        UpdateLogs(new Log(Resources.I005_OverwriteEQQueryDB + " Select NO.", null));
                        isAllowCreateEQQuery = false;
                    }

                    if (isAllowCreateEQQuery)
                    {
                        UpdateLogs(new Log("Executing scripts to create new database...", null));

                        //Create eqquery and eqqdemo database
                        _installationPostgreSQL.CreateNewDatabase(txtPostgreServer.Text, txtPostgrePort.Text, txtPostgreUser.Text, txtPostgrePassword.Text);

                        UpdateLogs(new Log("Creating PELRIMEXUser...", null));

                        // The user is created before the creation scripts run. On failure, the
                        // data access's LastError is logged and the run returns without a message
                        // box.
                        if (!_postgreSQLDa.CreateUser(txtPostgrePELRIMEXLoginPass.Text, pelrimexDatabase, defaultPostgresConnectionString))
                        {
                            UpdateLogs(new Log($"CreateUser failed: {_postgreSQLDa.LastError}", LogType.Error));
                            UpdateLogs(new Log("Done installing.", null));
                            return;
                        }
                        // The grant on the data database always uses the PELRIMEXDemo connection
                        // string, even when pelrimexDatabase names another database.
                        _postgreSQLDa.GrantUserToDatabase(pelrimexDatabase, pelrimexDataFolder, defaultPELRIMEXDemoConnectionString + "CommandTimeout=30;");
                        // The EQQuery grant always uses schema public over the EQQuery connection.
                        _postgreSQLDa.GrantUserToDatabase("EQQuery", "public", defaultEQQueryConnectionString + "CommandTimeout=30;");
                        UpdateLogs(new Log("Done creating PELRIMEXUser.", null));

                        //Deploy and proc the execute
                        isDeployDB = _installationPostgreSQL.ExecutePostgreSQLScriptsToCreateDB(_common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.PostgreSQL)), entries.postgreModel, this);

                        UpdateLogs(new Log("Done executing scripts to create new database.", null));

                        if (!isDeployDB)
                        {
                            Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, string.Empty), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                            UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, string.Empty), null));
                            UpdateLogs(new Log("Done installing.", null));
                            return;
                        }
                    }
                    else
                    {
                        // No user creation or grant runs in this branch, so keeping EQQuery also
                        // keeps whatever user setup it already has.
                        isDeployDB = true;
                        UpdateLogs(new Log("Creating PELRIMEXDemo database...", null));
                        // The same CreateNewDatabase call as the overwrite branch is made here,
                        // before only the first script subfolder is run.
                        _installationPostgreSQL.CreateNewDatabase(txtPostgreServer.Text, txtPostgrePort.Text, txtPostgreUser.Text, txtPostgrePassword.Text);

                        List<string> subFolders = _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.PostgreSQL));
                        // As in the MySQL path, subFolders[0] is assumed to be the PELRIMEXDemo script
                        // folder, and an empty folder list throws.
                        List<string> eqDemoSubFolders = new List<string>() { subFolders[0] };

                        //Deploy and proc the execute
                        if (!_installationPostgreSQL.ExecutePostgreSQLScriptsToCreateDB(eqDemoSubFolders, entries.postgreModel, this))
                        {
                            Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                            UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), null));

                            UpdateLogs(new Log("Done installing.", null));
                            return;
                        }
                        UpdateLogs(new Log("Done restoring PELRIMEXDemo database.", null));
                    }

                    if (isDeployDB)
                    {
                        UpdateLogs(new Log("Copying web and change connection string...", null));
                        //Copy web config
                        bool isCopyWebOk = CopyWebAndChangeConnectionString();
                        UpdateLogs(new Log("Done copying web and change connection string.", null));
                        if (isCopyWebOk)
                        {
                            //Deploy website
                            if (!DoDeployment())
                            {
                                UpdateLogs(new Log("Deploying website: FAILED", null));
                                return;
                            }
                        }
                        else
                        {
                            UpdateLogs(new Log("Copying web and change connection string: FAILED", null));
                            return;
                        }
                    }
                }
                else
                {
                    UpdateLogs(new Log("Installing mode: UPGRADE.", null));
                    // Existence is checked through the postgres connection, as in new mode.
                    if (!_postgreSQLDa.IsExistPELRIMEXDemo(defaultPostgresConnectionString))
                    {
                        if (Helper.ShowMessage(string.Format(Resources.I007_PELRIMEXDemoNotYetInstalled, _siteName), Resources.Title_Common, MessageBoxButtons.YesNo, MessageBoxIcon.Question, this) == DialogResult.Yes)
                        {
                            // Same script folders as new mode, with "PELRIMEXDemo" passed as an
                            // extra argument.
                            if (!_installationPostgreSQL.ExecutePostgreSQLScriptsToCreateDB(_common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.PostgreSQL)), entries.postgreModel, this, "PELRIMEXDemo"))
                            {
                                Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                                UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), null));

                                UpdateLogs(new Log("Done installing.", null));
                                return;
                            }

                            // Set only when the demo database was created in this branch.
                            _isPELRIMEXDemoInstalledOK = true;
                        }
                    }
                    else
                    {
                        string demoUpgradeScriptRelativePath = "InstallPackage\\4_PostgreSQL\\2_NewInstallation\\1_PELRIMEXDemo\\2_PELRIMEXDemo_Procedures.sql";
                        // File.Exists and ReadAllText resolve this relative path against the
                        // process's current directory. When the file is not found there, the
                        // procedures step is skipped without any log line.
                        if (File.Exists(demoUpgradeScriptRelativePath))
                        {
                            string procScripts = File.ReadAllText(demoUpgradeScriptRelativePath);
                            // The file content, not its path, is passed to RunScriptFile, and it
                            // runs over the PELRIMEXDemo connection.
                            _postgreSQLDa.RunScriptFile(procScripts, defaultPELRIMEXDemoConnectionString);
                        }
                    }

                    // A missing EQQuery is created without a prompt; a failure stops the run
                    // before the upgrade scripts.
                    if (!_postgreSQLDa.IsExistEQQuery(defaultPostgresConnectionString))
                    {
                        if (!_installationPostgreSQL.ExecutePostgreSQLScriptsToCreateDB(_common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.PostgreSQL)), entries.postgreModel, this, "EQQuery"))
                        {
                            Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "EQQuery"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                            UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "EQQuery"), null));

                            UpdateLogs(new Log("Done installing.", null));
                            return;
                        }
                    }
                    UpdateLogs(new Log("Executing scripts to upgrade to the latest version...", null));
                    // The upgrade scripts get the data access, the PostgreSQL model and the
                    // EQQuery connection string without a command timeout appended.
                    bool isUpgradeDBOk = _installationPostgreSQL.ExecutePostgreSQLScriptsToUpgrade(_common.GetAllSubFoldersInParentFolder(_common.MakeValidUpgradeScriptFolderPath(Constants.DBSystemName.PostgreSQL)), _postgreSQLDa, entries.postgreModel, defaultEQQueryConnectionString);

                    UpdateLogs(new Log("Done executing scripts to upgrade to the latest version.", null));
                    if (isUpgradeDBOk)
                    {
                        UpdateLogs(new Log("Copying web and change connection string...", null));
                        string webPath = Helper.FormatPath(txtPathWebSiteFolder.Text, "PELRIMEX_App", this);
                        // As in the MySQL upgrade, the old PELRIMEX_App folder is removed before
                        // the new copy is made.
                        _common.DeleteFolderBeforeUpgrade(webPath);
                        bool isCopyWebOk = CopyWebAndChangeConnectionString();

                        UpdateLogs(new Log("Done copying web and change connection string.", null));

                        if (isCopyWebOk)
                        {
                            // Copy license
                            CopyLicenseFolderOnPathChange(Helper.FormatPath(txtPathWebSiteFolder.Text, txtSiteName.Text.Trim(), this));

                            //Deploy website
                            if (!DoDeployment(isUpgradeMode: true))
                            {
                                return;
                            }
                        }
                        else
                        {
                            UpdateLogs(new Log("Copying web and change connection string: FAILED", null));
                            return;
                        }
                    }
                    else
                    {
                        // As in the MySQL path, a failed upgrade is logged and the run stops.
                        UpdateLogs(new Log("Executing scripts to upgrade to the latest version: FAILED", null));
                        return;
                    }
                }

                UpdateLogs(new Log("Updating installed version...", null));
                //Update new install version 
                string latestInstalledVersion = _latestInstalledVersion;
                // The version is written into EQQuery with a 30-second command timeout appended to
                // the connection string.
                _postgreSQLDa.UpdateVersion(latestInstalledVersion, defaultEQQueryConnectionString + "CommandTimeout=30;");
                UpdateLogs(new Log("Done updating installed version.", null));

                UpdateLogs(new Log("Setting up client data...", null));
                //Set up client data
                string serviceUrl = txtPostgreServer.Text + ":" + txtPostgrePort.Text;
                // The default database and schema come from the selection parsed before the mode
                // branch, or fall back to PELRIMEXDemo and public.
                string defaultDataBaseName = pelrimexDatabase;
                // For example, a root that normalizes to D:\Apps gives
                // D:\Apps\PELRIMEX_Control\SavedSQLObjects.
                string pelrimexControlFolder = Path.Combine(Helper.NormalizePelrimexRootFolder(txtPostgreControlFolder.Text), "PELRIMEX_Control", "SavedSQLObjects");
                string defaultDataBaseSchema = pelrimexDataFolder;
                _postgreSQLDa.SetUpClientData(serviceUrl, defaultDataBaseName, pelrimexControlFolder, defaultDataBaseSchema, defaultEQQueryConnectionString + "CommandTimeout=30;");
                // The same saved-objects path is also stored as an app setting under the key
                // "Control:SavedSQLObjectsFolderPath" in EQQuery.
                _postgreSQLDa.SaveAppSetting("Control:SavedSQLObjectsFolderPath", pelrimexControlFolder, defaultEQQueryConnectionString + "CommandTimeout=30;");
                UpdateLogs(new Log("Done Setting up client data.", null));

                UpdateLogs(new Log("Copying PELRIMEXControl folder...", null));
                //Create PELRIMEXControl path on demand (where connect PELRIMEXControlService)
                string sourcePELRIMEXControlFolderPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallPackage", Helper.GetSetting("PostgreSQLSourcePELRIMEXControlFolder"));
                string destinationPELRIMEXControlFolderPath = System.IO.Path.Combine(Helper.NormalizePelrimexRootFolder(txtPostgreControlFolder.Text), Helper.GetSetting("DestinationPELRIMEXControlFolder"));
                // The normalized root must exist before the two copy calls below write into it;
                // CreateDirectory leaves an existing folder as it is.
                System.IO.Directory.CreateDirectory(Helper.NormalizePelrimexRootFolder(txtPostgreControlFolder.Text));
                // Receives the raw text box value; it runs before the package copy, so the package
                // contents are copied last.
                CopyPELRIMEXControlFolderOnPathChange(txtPostgreControlFolder.Text);
                _common.CopyFolder(sourcePELRIMEXControlFolderPath, destinationPELRIMEXControlFolderPath);
                UpdateLogs(new Log("Done copying PELRIMEXControl folder.", null));

                // Set only on the success path, before the completion message and Close.
                CanOpenURL = true;

                Helper.ShowMessage(Resources.I011_InstallingDone, Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Information, this);

                UpdateLogs(new Log("Done installing.", null));

                // The form closes only after every step has succeeded; a caught exception leaves
                // it open.
                this.Close();
            }
            catch (Exception ex)
            {
                // The message box shows only ex.Message, while the log keeps the whole exception
                // as JSON.
                Helper.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                UpdateLogs(new Log("Install() Error", LogType.Error, JsonConvert.SerializeObject(ex)));
                UpdateLogs(new Log("Done installing.", null));
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Shared by both database flows. The installer profile is saved even when the website
        /// deployment fails, and the return value is only the deployment result, which callers use
        /// to stop the run.
        /// </summary>
        private bool DoDeployment(bool isUpgradeMode = false)
        {
            UpdateLogs(new Log("Deploying website...", null));
            // isUpgradeMode is passed through unchanged; new-mode callers rely on the default of
            // false.
            bool isDeployWebOk = DeployWebsite(isUpgradeMode);
            UpdateLogs(new Log("Done deploying website.", null));

            UpdateLogs(new Log("Saving installer profile...", null));
            SaveToProfile();
            UpdateLogs(new Log("Done saving installer profile.", null));
            return isDeployWebOk;
        }

    }
}
