/*
 * Runs an installer form that deploys an IIS website and prepares a SQL Server, MySQL or
 * PostgreSQL database for it. Both constructors first create the shared Common helper and the
 * three per-database installers, each handed this form as its notifier and data access, then build
 * the controls, bind the database-type combo, check IIS and load the application pools. Install
 * mode 1 locks the form to the database type of the first installed profile and forces upgrade
 * mode, while mode 0 forces new-install mode. Static flags and bindings are read when the site is
 * bound and again when the form closes, which saves the logs and may open the site URL. The SQL
 * Server database list is reloaded from several control events through one cached data-access
 * object, and two helpers copy existing folders when the user picks a new location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Management;
using MetroFramework.Forms;
using Microsoft.Web.Administration;
using ValraRia.Model;
using System.IO;
using System.Net.Sockets;
using MetroFramework;
using System.Drawing;
using ValraRia.DataAccess;
using System.Data;
using static ValraRia.Constants;
using Npgsql;
using MetroFramework.Controls;
using System.ComponentModel;
using System.Net.NetworkInformation;
using ValraRia.Helpers;

namespace ValraRia
{
    public partial class frmValraRia : MetroForm, IUserNotifier, IDataAccess
    {
        /// <summary>
        /// Static, so shared by every instance of the form; DeployWebsite passes it to BindingSite
        /// and the closing handler passes it to OpenURLOnBrowser.
        /// </summary>
        public static BindingList<SiteBinding> siteBindings;
        /// <summary>
        /// Set only by the profile-taking constructor; in mode 1 only the entry at index 0 is read.
        /// </summary>
        public static BindingList<InstalledProfile> installedProfiles;
        /// <summary>
        /// SSLRequire and ClientSSLFlag are passed unchanged to BindingSite in DeployWebsite.
        /// </summary>
        public static bool SSLRequire = false;
        public static string ClientSSLFlag = "{A74A4F6F-DDAA-4F2F-89AA-797839829DC2}";
        /// <summary>
        /// Passed to SaveLogsToFile and replaced with its return value, so the outcome of one save
        /// carries into the next call.
        /// </summary>
        public static bool SavedLog = false;
        /// <summary>
        /// Both flags go to OpenURLOnBrowser on close and are overwritten from the result it
        /// returns.
        /// </summary>
        public static bool CanOpenURL = false;
        public static bool IsURLOpened = false;
        private string _pathPackage { get; set; }
        private string _siteName { get; set; }
        private string _applicationPool { get; set; }
        /// <summary>
        /// Handed to SaveLogsToFile when the form closes.
        /// </summary>
        private List<Log> _logs = new List<Log>();        
        private string _sqlServerVersion = string.Empty;
        private string _mySqlVersion = string.Empty;
        private string _postgreSQLVersion = string.Empty;

        private bool _showLogs = false;
       
        /// <summary>
        /// Replaced from GetItemsApplicationPool each time SetApplicationPool runs.
        /// </summary>
        ApplicationPool _defaultApplicationPool { get; set; }
        /// <summary>
        /// Reused across database-list loads; _daConString holds the connection string it was built
        /// with, so a change of host or credentials forces a new object.
        /// </summary>
        private SQLServerDataAccess _da;
        private MySQLDataAccess _mysqlDa;
        private PostgreSQLDataAccess _postgreSQLDa;
        private string _daConString;

        private bool _isPELRIMEXDemoInstalledOK = false;
        private string _latestInstalledVersion = string.Empty;
        /// <summary>
        /// 1 means upgrade of an installed profile, 0 means a new install; any other value leaves
        /// the mode radio buttons as the designer set them.
        /// </summary>
        private int _installMode;
        /// <summary>
        /// Copy sources for the two path-change helpers; while empty, those helpers do nothing.
        /// </summary>
        private string _originalWebSitePath { get; set; }
        private string _originalPELRIMEXControlFolderRoot { get; set; }

        private Common _common;
        private ValraRiaSQLServer _installationSQLServer;
        private ValraRiaMySQL _installationMySQL;
        private ValraRiaPostgreSQL _installationPostgreSQL;
        /// <summary>
        /// Common must exist before the installers, which receive it, and before LoadDbTypes, which
        /// asks it for the combo items; InitializeComponent must run before LoadDbTypes because
        /// that method binds controls.
        /// </summary>
        public frmValraRia(BindingList<InstalledProfile> installedProfilesList, int installMode = 0)
        {
            _common = new Common(this);

            _installationSQLServer = new ValraRiaSQLServer(_common, this);
            _installationMySQL = new ValraRiaMySQL(_common, this);
            _installationPostgreSQL = new ValraRiaPostgreSQL(_common, this);
            
            InitializeComponent();   
            LoadDbTypes();
            installedProfiles = installedProfilesList;
            _installMode = installMode;
            // Reads installedProfiles[0], so the list must hold at least one profile here. Setting
            // the combo value raises the handler that LoadDbTypes attached, which shows the panel
            // for that database type.
            if (_installMode == 1)
            {
                this.txtSiteName.Enabled = false;
                this.txtPathWebSiteFolder.Enabled = true;
                this.btnBrowseWebsiteFolder.Enabled = true;
                this.btnBrowseWebsiteFolder.BackColor = SystemColors.Control;
                cboDbType.SelectedValue = installedProfiles[0].SystemDatabaseType;
                cboDbType.Enabled = false;
                if (installedProfiles[0].SystemDatabaseType == DBSystemName.MSSQL)
                {
                    rbSQLServerUpgrade.Checked = true;
                    rbSQLServerNew.Checked = false;
                    rbSQLServerNew.Enabled = false;
                }
                else if (installedProfiles[0].SystemDatabaseType == DBSystemName.MySQL)
                {
                    rbMySQLUpgradeMode.Checked = true;
                    rbMySQLNewMode.Checked = false;
                    rbMySQLNewMode.Enabled = false;
                }
                else if (installedProfiles[0].SystemDatabaseType == DBSystemName.PostgreSQL)
                {
                    rbPostgreUpgrade.Checked = true;
                    rbPostgreNew.Checked = false;
                    rbPostgreNew.Enabled = false;
                }
            }
            else if (_installMode == 0)
            {
                // Reads the value LoadDbTypes just selected and enables only the new-install
                // option for that database type.
                var selectedDatabaseType = (DBSystemName)cboDbType.SelectedValue;
                if (selectedDatabaseType == DBSystemName.MSSQL)
                {
                    rbSQLServerUpgrade.Checked = false;
                    rbSQLServerUpgrade.Enabled = false;
                    rbSQLServerNew.Checked = true;
                    rbSQLServerNew.Enabled = true;
                }
                else if (selectedDatabaseType == DBSystemName.MySQL)
                {
                    rbMySQLUpgradeMode.Checked = false;
                    rbMySQLUpgradeMode.Enabled = false;
                    rbMySQLNewMode.Checked = true;
                    rbMySQLNewMode.Enabled = true;
                }
                else if (selectedDatabaseType == DBSystemName.PostgreSQL)
                {
                    rbPostgreUpgrade.Checked = false;
                    rbPostgreUpgrade.Enabled = false;
                    rbPostgreNew.Checked = true;
                    rbPostgreNew.Enabled = true;
                }
            }
                
            tabPELRIMEX.SelectedIndex = 0;
            txtLogs.AppendText("\r\n" + "Initializing...");
            this.statusStrip.Font = new MetroFramework.Fonts.FontResolver().ResolveFont("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel);
            // When IIS is not usable the user sees an error and Application.Exit is requested.
            if (!_common.CheckIIS())
            {
                Helper.ShowMessage("Something is wrong with IIS. Make sure IIS is installed on the machine.", Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                System.Windows.Forms.Application.Exit();
            }
            // Fills the application-pool combo and selects the "None" entry.
            LoadWebsiteForm();
            txtLogs.AppendText("\r\n" + "Done.");
        }

        private void btnPostgreControlFolder_Click(System.Object sender, System.EventArgs e)
		{
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    this.txtPostgreControlFolder.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// The change handler is detached while the combo is bound, so setting DataSource and
        /// SelectedValue does not switch panels halfway; the panels are then set by hand to match
        /// the MSSQL selection.
        /// </summary>
        private void LoadDbTypes()
        {
            this.cboDbType.SelectedIndexChanged -= new System.EventHandler(this.cboDbType_SelectedIndexChanged);
            var dbTypes = _common.GetDbTypeItems();

            this.cboDbType.DataSource = dbTypes;
            this.cboDbType.DisplayMember = "DisplayName";
            this.cboDbType.ValueMember = "Value";
            this.cboDbType.SelectedValue = DBSystemName.MSSQL;
            this.cboDbType.SelectedIndexChanged += new System.EventHandler(this.cboDbType_SelectedIndexChanged);

            this.pnlSQLServer.Visible = true;
            this.pnlMySQL.Visible = false;
            this.pnlPostgreSQL.Visible = false;
        }

        /// <summary>
        /// Hides all three panels and then shows the one for the chosen type; a value outside the
        /// three cases leaves every panel hidden.
        /// </summary>
        private void cboDbType_SelectedIndexChanged(System.Object sender, System.EventArgs e)
		{
            this.pnlSQLServer.Visible = false;
            this.pnlMySQL.Visible = false;
            this.pnlPostgreSQL.Visible = false;

            var dbType = (DBSystemName)this.cboDbType.SelectedValue;

            switch (dbType)
			{
                case DBSystemName.MSSQL:
                    this.pnlSQLServer.Visible = true;
                    break;

                case DBSystemName.MySQL:
                    this.pnlMySQL.Visible = true;
                    break;

                case DBSystemName.PostgreSQL:
                    this.pnlPostgreSQL.Visible = true;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Same start-up as the profile constructor but without mode handling: installedProfiles is
        /// left as it is and no mode radio button is changed.
        /// </summary>
        public frmValraRia()
        {            
            _common = new Common(this);
            _installationSQLServer = new ValraRiaSQLServer(_common, this);
            _installationMySQL = new ValraRiaMySQL(_common, this);
            _installationPostgreSQL = new ValraRiaPostgreSQL(_common, this);
            InitializeComponent();
            LoadDbTypes();
            tabPELRIMEX.SelectedIndex = 0;
            txtLogs.AppendText("\r\n" + "Initializing...");
            this.statusStrip.Font = new MetroFramework.Fonts.FontResolver().ResolveFont("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel);
            if (!_common.CheckIIS())
            {
                Helper.ShowMessage("Something is wrong with IIS. Make sure IIS is installed on the machine.", Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);
                System.Windows.Forms.Application.Exit();
            }
            LoadWebsiteForm();
            txtLogs.AppendText("\r\n" + "Done.");
        }

        private void frmValraRia_Load(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Closes the startup form, looked up by name among the open forms, if it is still open.
        /// </summary>
        private void Installation_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (System.Windows.Forms.Application.OpenForms["frmStartupForm"] != null)
            {
                ((System.Windows.Forms.Form)System.Windows.Forms.Application.OpenForms["frmStartupForm"]).Close();
            }
        }

        public void InitTabPage(int index)
        {
            this.tabPELRIMEX.SelectedIndex = index;
        }

        /// <summary>
        /// Logs are saved to a folder derived from the PELRIMEX control folder text before the URL
        /// step and the application exit.
        /// </summary>
        private void frmValraRia_FormClosed(object sender, FormClosedEventArgs e)
        {
            SavedLog = _common.SaveLogsToFile(SavedLog, _logs, Helper.NormalizePelrimexRootFolder(txtPELRIMEXControlFolder.Text));

            var result = _common.OpenURLOnBrowser(siteBindings, CanOpenURL, IsURLOpened);
            CanOpenURL = result.CanOpenURL;
            IsURLOpened = result.IsURLOpened;

            System.Windows.Forms.Application.Exit();
        }
        private void LoadWebsiteForm()
        {
            SetApplicationPool("None");
        }

        /// <summary>
        /// Rebinds the combo on every call so that pools created or removed in IIS show up;
        /// selectedValue picks the item whose Value matches, "None" by default.
        /// </summary>
        private void SetApplicationPool(string selectedValue = "None")
        {
            var result = _common.GetItemsApplicationPool();
            _defaultApplicationPool = result.defaultApplicationPool;
            this.cbApplicationPool.DataSource = result.applicationPools;
            this.cbApplicationPool.DisplayMember = "Name";
            this.cbApplicationPool.ValueMember = "Value";
            this.cbApplicationPool.SelectedValue = selectedValue;
        }

        /// <summary>
        /// Returns without copying when no original root is recorded, when both PELRIMEX_Control
        /// paths resolve to the same folder, or when the source folder does not exist. For example,
        /// an original root of C:\Old and a new root of D:\New copy the PELRIMEX_Control folder
        /// under the first root to the matching place under the second.
        /// </summary>
        private void CopyPELRIMEXControlFolderOnPathChange(string newRoot)
        {
            if (string.IsNullOrEmpty(_originalPELRIMEXControlFolderRoot)) return;
            var sourcePELRIMEXControl = Path.Combine(Helper.NormalizePelrimexRootFolder(_originalPELRIMEXControlFolderRoot), "PELRIMEX_Control");
            var destinationPELRIMEXControl = Path.Combine(Helper.NormalizePelrimexRootFolder(newRoot), "PELRIMEX_Control");
            // The trailing separator is trimmed so that "C:\PELRIMEX\" and "C:\PELRIMEX" compare as equal.
            // The comparison below ignores case, as Windows paths do.
            var sourceFull = Path.GetFullPath(sourcePELRIMEXControl).TrimEnd(Path.DirectorySeparatorChar);
            var destinationFull = Path.GetFullPath(destinationPELRIMEXControl).TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(sourceFull, destinationFull, StringComparison.OrdinalIgnoreCase)) return;
            if (!Directory.Exists(sourcePELRIMEXControl)) return;
            UpdateLogs(new Log("PELRIMEXControl path changed. Copying existing content from " + sourcePELRIMEXControl + " to " + destinationPELRIMEXControl + "...", null));
            _common.CopyFolder(sourcePELRIMEXControl, destinationPELRIMEXControl);
            UpdateLogs(new Log("Done copying existing PELRIMEXControl content to new path.", null));
        }

        /// <summary>
        /// Compares whole website folders; only when they differ and the old folder has a License
        /// subfolder is it copied, so C:\Site\License becomes D:\Web\License when the site moves
        /// from C:\Site to D:\Web.
        /// </summary>
        private void CopyLicenseFolderOnPathChange(string destinationFolder)
        {
            if (string.IsNullOrEmpty(_originalWebSitePath)) return;
            var sourceFull = Path.GetFullPath(_originalWebSitePath).TrimEnd(Path.DirectorySeparatorChar);
            var destinationFull = Path.GetFullPath(destinationFolder).TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(sourceFull, destinationFull, StringComparison.OrdinalIgnoreCase)) return;
            string sourceLicenseFolder = Path.Combine(_originalWebSitePath, "License");
            if (Directory.Exists(sourceLicenseFolder))
            {
                UpdateLogs(new Log("Copying License folder to new web path...", null));
                string destinationLicenseFolder = Path.Combine(destinationFolder, "License");
                _common.CopyFolder(sourceLicenseFolder, destinationLicenseFolder);
                UpdateLogs(new Log("Done copying License folder.", null));
            }
        }

        /// <summary>
        /// Must run before DeployWebsite, which reads these three fields. The folder path is
        /// formatted together with the site name.
        /// </summary>
        private void GetWebsiteFormValues()
        {
            _siteName = txtSiteName.Text.Trim();
            _pathPackage = Helper.FormatPath(txtPathWebSiteFolder.Text, _siteName, this, isWebsiteFolder: true);
            _applicationPool = cbApplicationPool.Text.Trim();
        }

        /// <summary>
        /// Returns false when the site name is empty, when the user declines to overwrite an
        /// existing site, or when removing that site fails. Upgrade mode skips the existence check,
        /// so an existing site is bound again in place.
        /// </summary>
        private bool DeployWebsite(bool isUpgradeMode)
        {
            if (string.IsNullOrEmpty(_siteName))
            {
                Helper.ShowMessage(Properties.Resources.E008_SiteNameRequired, Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this);

                return false;
            }

            if (!isUpgradeMode)
            {
                if (_common.IsWebsiteExists(_siteName))
                {
                    if (Helper.ShowMessage(string.Format(Properties.Resources.I010_OverwriteWebsite, _siteName), Properties.Resources.Title_Common, MessageBoxButtons.YesNo, MessageBoxIcon.Question, this) == DialogResult.Yes)
                    {
                        var siteRemoved = _common.RemoveWebsite(_siteName);
                        if (siteRemoved == WebsiteRemovalResult.Failed)
                        {
                            return false;
                        }
                        else if (siteRemoved == WebsiteRemovalResult.AppPoolRemoved)
                        {
                            // Removing the site also removed its pool, so the combo is reloaded to
                            // drop the deleted entry.
                            this.SetApplicationPool("None");
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // BindingSite returns the pool name in use; a result of "None" triggers a reload of
            // the pool list.
            _applicationPool = _common.BindingSite(_applicationPool, _siteName, siteBindings, _pathPackage, SSLRequire, ClientSSLFlag);
            if (_applicationPool == "None") this.SetApplicationPool("None");

            return true;
        }
        private void btnBrowseWebsiteFolder_Click(object sender, EventArgs e)
        {
            var dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                this.txtPathWebSiteFolder.Text = dialog.SelectedPath;
            }
        }

        private void btnReloadAppPool_Click(object sender, EventArgs e)
        {
            SetApplicationPool("None"); 
        }

        private void cbDatabaseName_Enter(object sender, EventArgs e)
        {
            LoadAllDatabaseName();
        }

        /// <summary>
        /// Remembers the current selection, connects to the master database with the admin
        /// credentials, asks the SQL Server installer for the database names and rebinds the combo,
        /// or clears it and warns when none come back.
        /// </summary>
        public void LoadAllDatabaseName()
        {
            Cursor.Current = Cursors.WaitCursor;
            UpdateLogs(new Log("Loading database...", null), false);
            string selectedDatabase = string.Empty;
            if (cbDatabaseName.SelectedIndex > -1)
            {
                selectedDatabase = cbDatabaseName.SelectedValue.ToString();
            }
            string hostName = txtSQLServer.Text; ;
            // master exists on every SQL Server instance, so the connection does not depend on the
            // target database existing yet.
            string databaseName = "master";
            string userName = txtSQLServerAdmin.Text; ;
            string password = txtPasswordSQLServerAdmin.Text;

            string conString = Helper.GetConnectionString(hostName, databaseName, userName, password);

            // The data access object is created on the first load and whenever the connection
            // string changes. Otherwise later calls reuse it.
            if (_da == null || _daConString != conString)
            {
                _da = new SQLServerDataAccess(conString, this, true);
                _daConString = conString;
            }

            // Only the SQL Server part of the mapped form values is passed on.
            var allControls = MappingValraRiaModels();

            List<Item> listDatabaseName = _installationSQLServer.GetAllDatabaseName(_da, allControls.sQLServerModel);
            if (listDatabaseName.Any())
            {
                cbDatabaseName.DataSource = listDatabaseName;
                cbDatabaseName.DisplayMember = "Name";
                cbDatabaseName.ValueMember = "Value";
                // Rebinding DataSource resets the selection, so the value remembered earlier is
                // put back.
                if (!string.IsNullOrEmpty(selectedDatabase))
                {
                    cbDatabaseName.SelectedValue = selectedDatabase;
                }
            }
            else
            {
                cbDatabaseName.DataSource = null;
                Helper.ShowMessage(Properties.Resources.I009_NoDatabaseFound, Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Warning, this);
            }
            UpdateLogs(new Log("Done loading database.", null), false);
            Cursor.Current = Cursors.Default;
        }
        private void btnBrowsePELRIMEXControl_Click(object sender, EventArgs e)
        {
            var dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                this.txtPELRIMEXControlFolder.Text = dialog.SelectedPath;
            }
        }
        private void btnMySQLControlFolder_Click(object sender, EventArgs e)
        {
            var dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                this.txtMySQLControlFolder.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Clicking and entering the combo each trigger a full reload from the server.
        /// </summary>
        private void cbDatabaseName_Click(object sender, EventArgs e)
        {
            LoadAllDatabaseName();
        }

        private void cbDemo_CheckedChanged(object sender, EventArgs e)
        {
            // Demo mode clears and locks the database choice.
            if (cbDemo.Checked)
            {
                cbDatabaseName.Enabled = false;
                cbDatabaseName.SelectedIndex = -1;
            }
            else
            {
                cbDatabaseName.Enabled = true;
            }
        }

        private void txtSQLServer_TextChanged(object sender, EventArgs e)
        {
            // Collapses any text selection and leaves the caret where it is.
            txtSQLServer.Select(txtSQLServer.SelectionStart, 0);
            if (!string.IsNullOrEmpty(txtSQLServer.Text.Trim()) && !string.IsNullOrEmpty(txtSQLServerAdmin.Text.Trim())
                && !string.IsNullOrEmpty(txtPasswordPELRIMEXLogin.Text.Trim())
                && CheckSQLServerConnection() && !cbDemo.Checked)
            {
                LoadAllDatabaseName();
            }
        }

        private void txtSQLServerAdmin_Leave(object sender, EventArgs e)
        {
            // Moves the caret to the start of the field. The reload conditions are the same as for
            // the server-name field.
            txtSQLServerAdmin.Select(0, 0);
            if (!string.IsNullOrEmpty(txtSQLServer.Text.Trim()) && !string.IsNullOrEmpty(txtSQLServerAdmin.Text.Trim())
                && !string.IsNullOrEmpty(txtPasswordPELRIMEXLogin.Text.Trim())
                && CheckSQLServerConnection() && !cbDemo.Checked)
            {
                LoadAllDatabaseName();
            }
        }

        private void txtPasswordSQLServerAdmin_Leave(object sender, EventArgs e)
        {
            // Unlike the two handlers above, this one does not require the PELRIMEX login password
            // field to be filled.
            if (!string.IsNullOrEmpty(txtSQLServer.Text.Trim()) && !string.IsNullOrEmpty(txtSQLServerAdmin.Text.Trim())
                && CheckSQLServerConnection() && !cbDemo.Checked)
            {
                LoadAllDatabaseName();
            }
        }
    }
}
