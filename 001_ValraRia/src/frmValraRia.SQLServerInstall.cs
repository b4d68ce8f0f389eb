/*
 * Runs the installer's SQL Server install or upgrade from the form's inputs. It first checks the
 * database fields, the server connection and the website fields, then opens a data access object
 * on master. INSTALL mode creates or restores the PELRIMEXDemo and EQQuery databases from backups
 * or scripts, runs post-install scripts, copies the web files and deploys. UPGRADE mode adds
 * whichever database is missing, then runs the upgrade and post-install scripts, refreshes the web
 * files and deploys. Both modes then write the installed version, copy the PELRIMEXControl folder
 * and re-export the certificate; any exception is shown and logged instead of closing the form.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using MetroFramework.Forms;
using MetroFramework.Components;
using MetroFramework;
using ValraRia.Helpers;
using ValraRia.Model;
using ValraRia.DataAccess;
using Newtonsoft.Json;
using ValraRia.Properties;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ValraRia
{
    public partial class frmValraRia : MetroForm, IUserNotifier, IDataAccess
    {
        /// <summary>
        /// Runs the whole installation in one call on the UI thread. Each step reports progress
        /// through UpdateLogs, and any failure shows a message and returns, so later steps such as
        /// the version write run only after every earlier step succeeded.
        /// </summary>
        public void InstallSQLServerSelection()
        {
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;

            // Both folders sit under the application base directory and are given read access for
            // "Everyone" before any validation, so this happens even when the run stops at the
            // first check.
            string databasesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Databases");
            
            Helper.AddDirectorySecurity(databasesPath, "Everyone", FileSystemRights.Read, AccessControlType.Allow);

            string installPackagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallPackage");

            Helper.AddDirectorySecurity(installPackagePath, "Everyone", FileSystemRights.Read, AccessControlType.Allow);

            // The mapped result's sQLServerModel is handed to the validation and to every restore,
            // create, upgrade and control-folder call below.
            var outer = MappingValraRiaModels();

            // Validate fields of Database Information 
            if (!_installationSQLServer.ValidateDatabaseInformation(false, outer.sQLServerModel))
            {
                // Switching to the first tab puts the failing database fields in front of the user
                // before returning.
                tabPELRIMEX.SelectedIndex = 0;
                return;
            }

            // Check SQL Server conection
            if (!CheckSQLServerConnection(false))
            {
                tabPELRIMEX.SelectedIndex = 0;
                return;
            }

            //Validate Web Site Information
            if (!_common.ValidateWebsiteInformation(txtSiteName.Text, txtPathWebSiteFolder.Text, gridBinding.Rows.Count, siteBindings))
            {
                // A website validation failure returns without changing the selected tab, unlike
                // the two database checks above.
                return;
            }

            GetWebsiteFormValues();

            string server = txtSQLServer.Text;
            // The connection targets master because PELRIMEXDemo and EQQuery may not exist yet
            // when the run starts.
            string database = "master";
            string username = txtSQLServerAdmin.Text;
            string password = txtPasswordSQLServerAdmin.Text;
            string passwordLogin = txtPasswordPELRIMEXLogin.Text;
            string connectionString = Helper.GetConnectionString(server, database, username, password, 60);

            // The field _da is replaced here, and every later database call in this method goes
            // through this new instance, including the restores and script runs.
            _da = new SQLServerDataAccess(connectionString, this, true);
            if (!_da.CheckConnection(true))
            {
                tabPELRIMEX.SelectedIndex = 0;
                return;
            }


            try
            {
                UpdateLogs(new Log("Installing...", null));

                // Update password for PELRIMEX Login
                _da.UpdatePelrimexLoginPassword(txtPasswordPELRIMEXLogin.Text);

                // The connection is closed before the mode branch, but the same _da object is
                // still passed to the restore, script and version calls that follow.
                _da.CloseConnection();

                // rbSQLServerNew selects INSTALL mode; otherwise the else branch runs UPGRADE.
                if (rbSQLServerNew.Checked)
                {
                    UpdateLogs(new Log("Installing mode: INSTALL.", null));

                    // rbUseStdBkp chooses how each database is produced: true passes
                    // MakeValidScriptFolderPath(..., true) to the backup restore, false passes the
                    // script folder to ExecuteScriptsToCreateDB. The same choice is applied to
                    // both databases in both modes.
                    if (rbUseStdBkp.Checked)
                    {
                        // Restore database PELRIMEXDemo
                        UpdateLogs(new Log("Restoring PELRIMEXDemo database...", null));
                        List<string> subfoldersPelrimexDemo = _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, true));
                        // Only the restore path receives _sqlServerVersion; the script-creation
                        // path does not take it.
                        if (!_installationSQLServer.ExecuteScriptToRestoreDb(_da, subfoldersPelrimexDemo, "PELRIMEXDemo", _sqlServerVersion, outer.sQLServerModel))
                        {
                            Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                            UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), null));
                            UpdateLogs(new Log("Done installing.", null));

                            return;
                        }
                        else
                        {
                            UpdateLogs(new Log("Done restoring PELRIMEXDemo database.", null));
                        }
                    }
                    else
                    {
                        UpdateLogs(new Log("Executing scripts to create new PELRIMEXDemo database...", null));
                        List<string> subfoldersPelrimexDemo = _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, false));
                        // The script-creation path reports failure with the same E011
                        // restore-failed message as the backup path.
                        bool isCreatedPelrimexDemo = _installationSQLServer.ExecuteScriptsToCreateDB(_da, subfoldersPelrimexDemo, "PELRIMEXDemo", outer.sQLServerModel);
                        UpdateLogs(new Log("Done executing scripts to create new database.", null));
                        if (!isCreatedPelrimexDemo)
                        {
                            Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                            UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), null));
                            UpdateLogs(new Log("Done installing.", null));

                            return;
                        }
                    }

                    // Restore database EQQquery with appropriate settings
                    bool isOverwriteEQQqueryDB = false;
                    bool hasDoneRestoreDatabaseWithOverwriteCurrentDB = false;

                    // The && short-circuits, so the overwrite prompt appears only when EQQuery
                    // already exists. For example, if EQQuery is absent, isOverwriteEQQqueryDB
                    // becomes true without asking. If it exists and the user picks No, the flag is
                    // false and no EQQuery restore or create runs.
                    if (_da.IsExistEQQuery() && Helper.ShowMessage(string.Format(Resources.I005_OverwriteEQQueryDB, _siteName), Resources.Title_Common, MessageBoxButtons.YesNo, MessageBoxIcon.Question, this) == DialogResult.No)
                    {
                        UpdateLogs(new Log(Resources.I005_OverwriteEQQueryDB + " Select NO.", null));
                        isOverwriteEQQqueryDB = false;
                    }
                    else
                    {
                        isOverwriteEQQqueryDB = true;
                    }

                    if (isOverwriteEQQqueryDB)
                    {
                        if (rbUseStdBkp.Checked)
                        {
                            UpdateLogs(new Log("Restoring database from backup file...", null));
                            // The restore and create calls here receive the same folder lists as
                            // the PELRIMEXDemo step above, with "EQQuery" as the target database
                            // name.
                            hasDoneRestoreDatabaseWithOverwriteCurrentDB = _installationSQLServer.ExecuteScriptToRestoreDb(_da, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, true)), "EQQuery", _sqlServerVersion, outer.sQLServerModel);
                            UpdateLogs(new Log("Done restoring database from backup file.", null));

                            if (!hasDoneRestoreDatabaseWithOverwriteCurrentDB)
                            {
                                Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "EQQuery"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                                UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "EQQuery"), null));
                                UpdateLogs(new Log("Done installing.", null));

                                return;
                            }
                        }
                        else
                        {
                            UpdateLogs(new Log("Executing scripts to create new database...", null));
                            hasDoneRestoreDatabaseWithOverwriteCurrentDB = _installationSQLServer.ExecuteScriptsToCreateDB(_da, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, false)), "EQQuery", outer.sQLServerModel);
                            UpdateLogs(new Log("Done executing scripts to create new database.", null));

                            if (!hasDoneRestoreDatabaseWithOverwriteCurrentDB)
                            {
                                Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "EQQuery"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                                UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "EQQuery"), null));
                                UpdateLogs(new Log("Done installing.", null));

                                return;
                            }
                        }
                    }
                    else
                    {
                        // Declining the overwrite still counts as success, so the post-install
                        // scripts, web copy and deployment run against the existing EQQuery.
                        hasDoneRestoreDatabaseWithOverwriteCurrentDB = true;
                    }

                    // Every path that reaches here has the flag set true, because each restore or
                    // create failure above returns first.
                    if (hasDoneRestoreDatabaseWithOverwriteCurrentDB)
                    {
                        // Execute the scripts after the database has been executed.
                        UpdateLogs(new Log("Executing scripts post installing..", null));

                        // Each .sql file in the 6_PostInstall folder under the base directory is
                        // read whole and sent as one script through ExecuteScriptFile.
                        foreach (string filePath in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "InstallPackage\\2_SQLServer\\6_PostInstall", "*.sql"))
                        {
                            string script = File.ReadAllText(filePath);
                            _da.ExecuteScriptFile(script, true);
                        }

                        UpdateLogs(new Log("Copying web and change connection string...", null));
                        bool isCopySuccess = CopyWebAndChangeConnectionString();
                        UpdateLogs(new Log("Done copying web and change connection string.", null));

                        if (isCopySuccess)
                        {
                            // INSTALL deploys with DoDeployment(false); UPGRADE below uses
                            // DoDeployment(true).
                            if (!DoDeployment(false))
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

                    // In UPGRADE mode, EQQuery is created or restored only when it is missing, and
                    // no prompt is shown, unlike the INSTALL overwrite question.
                    if (!_da.IsExistEQQuery())
                    {
                        bool hasDoneRestoreDatabaseWithOverwriteCurrentDB = false;
                        // Restore database EQQquery if not found
                        if (rbUseStdBkp.Checked)
                        {
                            hasDoneRestoreDatabaseWithOverwriteCurrentDB = _installationSQLServer.ExecuteScriptToRestoreDb(_da, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, true)), "EQQuery", _sqlServerVersion, outer.sQLServerModel);
                        }
                        else
                        {
                            // run script to create database EQQquery
                            hasDoneRestoreDatabaseWithOverwriteCurrentDB = _installationSQLServer.ExecuteScriptsToCreateDB(_da, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, false)), "EQQuery", outer.sQLServerModel);
                        }

                        if (!hasDoneRestoreDatabaseWithOverwriteCurrentDB)
                        {
                            Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "EQQuery"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                            UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "EQQuery"), null));
                            UpdateLogs(new Log("Done installing.", null));
                            return;
                        }
                    }

                    if (!_da.IsExistPELRIMEXDemo())
                    {
                        // A missing PELRIMEXDemo is installed only if the user answers Yes. Answering
                        // No continues the upgrade without it.
                        if (Helper.ShowMessage(string.Format(Resources.I007_PELRIMEXDemoNotYetInstalled, _siteName), Resources.Title_Common, MessageBoxButtons.YesNo, MessageBoxIcon.Question, this) == DialogResult.Yes)
                        {
                            bool hasDoneRestoreDatabaseWithOverwriteCurrentDB = false;
                            // Restore database PELRIMEXDemo if not found
                            if (rbUseStdBkp.Checked)
                            {
                                hasDoneRestoreDatabaseWithOverwriteCurrentDB = _installationSQLServer.ExecuteScriptToRestoreDb(_da, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, true)), "PELRIMEXDemo", _sqlServerVersion, outer.sQLServerModel);
                            }
                            else
                            {
                                // run script to create database PELRIMEXDemo
                                hasDoneRestoreDatabaseWithOverwriteCurrentDB = _installationSQLServer.ExecuteScriptsToCreateDB(_da, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, false)), "PELRIMEXDemo", outer.sQLServerModel);
                            }

                            if (!hasDoneRestoreDatabaseWithOverwriteCurrentDB)
                            {
                                Helper.ShowMessage(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                                UpdateLogs(new Log(string.Format(Resources.E011_RestoreDBFailed, "PELRIMEXDemo"), null));
                                UpdateLogs(new Log("Done installing.", null));
                                return;
                            }
                            // This flag is set only when PELRIMEXDemo was freshly installed during this
                            // upgrade.
                            _isPELRIMEXDemoInstalledOK = true;
                        }
                    }
                    else
                    {
                        // The datetime update script runs only when PELRIMEXDemo already existed before
                        // this run.
                        string scriptFilePath = @"InstallPackage\2_SQLServer\1_Scripts to run after restore database\1_PELRIMEXDemo\3 Update datetime fields.sql";
                        // The script path here is relative, not combined with the base directory
                        // like the PostInstall folder.
                        _installationSQLServer.ExecuteScript(scriptFilePath, _da);
                    }

                    UpdateLogs(new Log("Executing scripts to upgrade to the latest version...", null));
                    // The upgrade scripts come from a separate upgrade folder chosen by
                    // MakeValidUpgradeScriptFolderPath. Their result is held in a flag and checked
                    // only after the post-install scripts have run.
                    bool isUpdatedScriptSuccess = _installationSQLServer.ExecuteScriptsToUpgrade(_common.GetAllSubFoldersInParentFolder(_common.MakeValidUpgradeScriptFolderPath(Constants.DBSystemName.MSSQL)), _da, outer.sQLServerModel);

                    UpdateLogs(new Log("Executing scripts post installing..", null));
                    // The post-install scripts run whether or not the upgrade scripts succeeded,
                    // so they execute even on a run that then returns as FAILED.
                    foreach (string filePath in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "InstallPackage\\2_SQLServer\\6_PostInstall", "*.sql"))
                    {
                        string script = File.ReadAllText(filePath);
                        _da.ExecuteScriptFile(script, true);
                    }

                    UpdateLogs(new Log("Done executing scripts to upgrade to the latest version.", null));

                    if (isUpdatedScriptSuccess)
                    {
                        UpdateLogs(new Log("Copying web and change connection string...", null));

                        // Delete all old scripts on folder PELRIMEX_APP before upgrade.
                        string pelrimexAppPath = Helper.FormatPath(txtPathWebSiteFolder.Text, "PELRIMEX_App", this);
                        // The old PELRIMEX_App content is deleted before the copy, so files dropped
                        // from the new package do not remain in the site.
                        _common.DeleteFolderBeforeUpgrade(pelrimexAppPath);

                        bool isCopySuccess = CopyWebAndChangeConnectionString();
                        UpdateLogs(new Log("Done copying web and change connection string.", null));

                        if (isCopySuccess)
                        {
                            // The license folder step gets the site folder path, built from the
                            // web folder text and the trimmed site name. It runs after the web
                            // copy and before deployment.
                            CopyLicenseFolderOnPathChange(Helper.FormatPath(txtPathWebSiteFolder.Text, txtSiteName.Text.Trim(), this));

                            if (!DoDeployment(true))
                            { 
                                // An UPGRADE deployment failure returns without writing a log line
                                // here, whereas the INSTALL path logs "Deploying website: FAILED".
                                return;
                            }
                        }
                        else {
                            UpdateLogs(new Log("Copying web and change connection string: FAILED", null));
                            return;
                        }
                    }
                    else {
                        UpdateLogs(new Log("Executing scripts to upgrade to the latest version: FAILED", null));
                        return;
                    }
                }


                // Reached after a successful deployment in INSTALL or UPGRADE mode. A failed
                // upgrade script run returns early, so the installed version is not written then.
                UpdateLogs(new Log("Updating installed version...", null));
                // The installed version is written with _latestInstalledVersion, only after both
                // database work and deployment succeeded in either mode.
                _installationSQLServer.UpdateInstalledVersion(_da, _latestInstalledVersion);
                UpdateLogs(new Log("Done updating installed version.", null));

                UpdateLogs(new Log("Updating PELRIMEXControl folder in tQQControl...", null));
                // The control folder path written into tQQControl is derived inside
                // UpdateControlFolderPath from the shared SQL Server model.
                _installationSQLServer.UpdateControlFolderPath(_da, outer.sQLServerModel);
                UpdateLogs(new Log("Done updating PELRIMEXControl folder in tQQControl.", null));

                UpdateLogs(new Log("Copying PELRIMEXControl folder...", null));

                // Copy PELRIMEXControl folder as specified
                string sourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallPackage", Helper.GetSetting("SQLServerSourcePELRIMEXControlFolder"));
                string destPath = Path.Combine(Helper.NormalizePelrimexRootFolder(txtPELRIMEXControlFolder.Text), Helper.GetSetting("DestinationPELRIMEXControlFolder"));

                // The normalized root is created before the path-change copy and the package copy,
                // both of which write under it. Directory.CreateDirectory does nothing if the
                // folder already exists.
                Directory.CreateDirectory(Helper.NormalizePelrimexRootFolder(txtPELRIMEXControlFolder.Text));
                // This call gets the raw text box value, while the two lines above use the
                // normalized root.
                CopyPELRIMEXControlFolderOnPathChange(txtPELRIMEXControlFolder.Text);
                _common.CopyFolder(sourcePath, destPath);

                // Re-export certificate after PELRIMEXControl folder is copied to the new destination
                UpdateLogs(new Log("Re-exporting certificate after folder copy...", null));
                // The certificate folder lies inside the destination just copied, so exporting
                // here replaces whatever certificate files the copy brought in.
                var certPath = Path.Combine(destPath, "Certificate");
                var certPassword = _da.GetAppSetting("Cert:SigningPassword", "<cert-signing-password>");

                // Existing certificate files are removed first so the export below writes into a
                // folder without the old files.
                ValraRiaSQLServer.DeleteExistingCertFiles(certPath);
                _da.ExportExistingCertificate(certPath, certPassword);
                UpdateLogs(new Log("Done re-exporting certificate.", null));

                UpdateLogs(new Log("Done copying PELRIMEXControl folder.", null));
                // CanOpenURL is set only on this full-success path, just before the completion
                // message and the form closing.
                CanOpenURL = true;
                Helper.ShowMessage(Resources.I011_InstallingDone, Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Information, this);
                UpdateLogs(new Log("Done installing.", null));
                Close();
            }
            catch (Exception ex)
            {
                // Any exception from the try block lands here, including failures in file reads,
                // folder copies and certificate export. The message is shown, the serialized
                // exception is logged, and the form stays open with CanOpenURL unchanged.
                Helper.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                UpdateLogs(new Log("Install() Error", LogType.Error, JsonConvert.SerializeObject(ex)));
                UpdateLogs(new Log("Done installing.", null));
            }

            // Reached after the catch block, or after Close() on the success path. The early
            // returns above leave the method before this line.
            Cursor.Current = Cursors.Default;
        }
    }
}
