/*
 * Gives the installer's engine and data-access classes a way to ask, tell and log through this
 * form, and fills the form's database pickers. The connection checks build a connection string
 * from their arguments or the form's fields, open a data access object with the form as its
 * notifier, and record the server version only when the check passes. With keepDataAccess, the
 * MySQL and PostgreSQL checks store that object in _mysqlDa or _postgreSQLDa, which the list
 * loaders then hand to the installation objects. MappingValraRiaModels takes a fresh snapshot of
 * the panel fields on each call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using MetroFramework.Forms;
using ValraRia.DataAccess;
using ValraRia.Engine;
using ValraRia.Helpers;
using ValraRia.Model;
using ValraRia.Properties;

namespace ValraRia
{
    /// <summary>
    /// The older main form's notifier and data-access members, its connection checks, database
    /// lists, binding grid, the copy of its fields into ValraRiaModels and the web package copy.
    /// </summary>
    public partial class frmValraRia : MetroForm, IUserNotifier, IDataAccess
    {
        #region IUserNotifier, IDataAccess

        /// <summary>
        /// All three message methods go through Helper.ShowMessage with the form as owner and
        /// differ only in the buttons; ShowMessage drops the result because OK is the only answer.
        /// </summary>
        public DialogResult AskYesNo(string message, string title, MessageBoxIcon icon, bool isMetroUI = false)
        {
            return Helper.ShowMessage(message, title, MessageBoxButtons.YesNo, icon, this, isMetroUI);
        }

        public DialogResult AskYesNoCancel(string message, string title, MessageBoxIcon icon, bool isMetroUI = false)
        {
            return Helper.ShowMessage(message, title, MessageBoxButtons.YesNoCancel, icon, this, isMetroUI);
        }

        public void ShowMessage(string message, string title, MessageBoxIcon icon, bool isMetroUI = false)
        {
            Helper.ShowMessage(message, title, MessageBoxButtons.OK, icon, this, isMetroUI);
        }

        /// <summary>Keeps the log for the log file and shows it in the log box (cleared first with doClean).</summary>
        public void UpdateLogs(Log log, bool doClean = false)
        {
            // Logs can arrive from another thread, and controls may only be touched on the thread
            // that made them, so the call is replayed there with Invoke, which blocks the caller
            // until it ends; the return keeps this thread from running the body as well.
            if (InvokeRequired)
            {
                Invoke(new Action<Log, bool>(UpdateLogs), log, doClean);
                return;
            }
            // Clearing comes before the null check, so UpdateLogs(null, true) only empties the
            // box; _logs keeps its earlier entries.
            if (doClean)
                txtLogs.Clear();
            if (log == null)
                return;
            // Each log is appended after a line break, so the first entry after a clear starts on
            // the second line; the status strip shows only the newest text.
            _logs.Add(log);
            txtLogs.AppendText("\r\n" + log.LogText);
            statusStrip.Items[0].Text = log.LogText;
        }

        public PostgreSQLDataAccess CreatePostgreSQLDataAccess(string connectionString, bool isMetroUI)
        {
            return new PostgreSQLDataAccess(connectionString, this, isMetroUI);
        }

        #endregion

        #region Connection checks

        /// <summary>
        /// Checks the SQL Server connection with the given values, or with the form's fields (on
        /// master) where they are null, and keeps the server's version.
        /// </summary>
        public bool CheckSQLServerConnection(bool showMessage = true, string server = null, string database = null, string user = null, string password = null)
        {
            // Each null argument falls back to its field: CheckSQLServerConnection(false,
            // database: "X") uses the server, admin and password boxes but database X. Server and
            // user are trimmed; the password is taken as typed.
            string connectionString = Helper.GetConnectionString(server ?? txtSQLServer.Text.Trim(), database ?? Constants.MasterDatabase,
                user ?? txtSQLServerAdmin.Text.Trim(), password ?? txtPasswordSQLServerAdmin.Text);
            var da = new SQLServerDataAccess(connectionString, this, true);
            // A failed check returns before the version query, so _sqlServerVersion keeps the
            // value an earlier successful check left.
            if (!da.CheckConnection(showMessage))
                return false;
            _sqlServerVersion = da.GetSQLServerVersion();
            return true;
        }

        /// <summary>
        /// Checks the MySQL connection with the given values or the form's fields; with
        /// keepDataAccess the checked connection becomes the form's MySQL data access.
        /// </summary>
        public bool CheckMySQLConnection(bool showMessage = true, string host = null, string port = null, string database = null, string user = null, string password = null, bool keepDataAccess = false)
        {
            string connectionString = Helper.GetMySQLConnectionString(host ?? txtMySQLHostName.Text.Trim(), port ?? txtMySQLPort.Text.Trim(),
                database ?? Constants.SysDatabase, user ?? txtMySQLUserName.Text.Trim(), password ?? txtMySQLPass.Text);
            var da = new MySQLDataAccess(connectionString, this, true);
            if (!da.CheckConnection(showMessage))
                return false;
            _mySqlVersion = da.GetMySQLVersion();
            // A failed check returns above, so _mysqlDa is only ever replaced by a connection that
            // has just passed; without keepDataAccess the old one stays.
            if (keepDataAccess)
                _mysqlDa = da;
            return true;
        }

        /// <summary>
        /// Checks the PostgreSQL connection with the given values or the form's fields (on the
        /// postgres database); with keepDataAccess the checked connection becomes the form's
        /// PostgreSQL data access.
        /// </summary>
        public bool CheckPostgreSQLConnection(bool showMessage = true, string host = null, string port = null, string database = null, string user = null, string password = null, bool keepDataAccess = false)
        {
            string connectionString = Helper.GetPostgreSQLConnectionString(host ?? txtPostgreServer.Text.Trim(), port ?? txtPostgrePort.Text.Trim(),
                database ?? Constants.PostgresDatabase, user ?? txtPostgreUser.Text.Trim(), password ?? txtPostgrePassword.Text);
            var da = new PostgreSQLDataAccess(connectionString, this, true);
            if (!da.CheckConnection(showMessage))
                return false;
            _postgreSQLVersion = da.GetPostgreSQLVersion(connectionString);
            if (keepDataAccess)
                _postgreSQLDa = da;
            return true;
        }

        #endregion

        #region Lists

        public void LoadAllMySQLDatabaseName()
        {
            // The check runs with showMessage false and keeps its data access; on failure the
            // combo keeps its previous items.
            if (!CheckMySQLConnection(false, keepDataAccess: true))
                return;
            List<Item> items = _installationMySQL.GetAllMySQLDatabaseName(_mysqlDa);
            cbbMySQLDatabase.DataSource = items;
            // MySQL items show Name and yield Value; the PostgreSQL list below shows and yields
            // Value.
            cbbMySQLDatabase.DisplayMember = "Name";
            cbbMySQLDatabase.ValueMember = "Value";
        }

        public void LoadAllPostgreSQLDatabaseName()
        {
            if (!CheckPostgreSQLConnection(false, keepDataAccess: true))
                return;
            // The installation object also gets the PostgreSQL panel values as they are now,
            // including the combo text that is about to be replaced.
            List<Item> items = _installationPostgreSQL.GetAllPostgreSQLDatabaseName(_postgreSQLDa, MappingValraRiaModels().postgreModel);
            cbbPostgreSQLDatabase.DataSource = items;
            cbbPostgreSQLDatabase.DisplayMember = "Value";
            cbbPostgreSQLDatabase.ValueMember = "Value";
        }

        /// <summary>Shows siteBindings in the binding grid; Edit and Remove wait for a row click.</summary>
        public void LoadBindingList()
        {
            if (siteBindings == null)
                siteBindings = new BindingList<SiteBinding>();
            gridBinding.DataSource = null;
            // The grid gets a projected copy with the columns Type, IPAddress, Port and HostName,
            // not siteBindings itself, so later edits to siteBindings show only after this method
            // runs again.
            gridBinding.DataSource = siteBindings.Select(b => new { Type = b.BindingType, IPAddress = b.BindingIPAddress, Port = b.BindingPort, HostName = b.BindingHostName }).ToList();
            BindingActionButtonSwitcher(false);
        }

        #endregion

        #region Models and web package

        /// <summary>The database fields of the three panels as ValraRiaModels.</summary>
        private ValraRiaModels MappingValraRiaModels()
        {
            // Texts are not trimmed, unlike in the connection checks. cbDatabaseName gives its
            // SelectedValue, or an empty string when nothing is selected, while the MySQL and
            // PostgreSQL combos give their Text. Both cbDemoChecked and
            // cbPostgreSQLDemoOnlyChecked of the PostgreSQL model read cbPostgreSQLDemoOnly.
            return new ValraRiaModels
            {
                sQLServerModel = new ValraRiaSQLServerModel
                {
                    txtSQLServer = txtSQLServer.Text,
                    txtSQLServerAdmin = txtSQLServerAdmin.Text,
                    txtPasswordSQLServerAdmin = txtPasswordSQLServerAdmin.Text,
                    txtPasswordPELRIMEXLogin = txtPasswordPELRIMEXLogin.Text,
                    txtRepasswordPELRIMEXLogin = txtRepasswordPELRIMEXLogin.Text,
                    txtPELRIMEXControlFolder = txtPELRIMEXControlFolder.Text,
                    txtSeparateDbLocation = txtSeparateDbLocation.Text,
                    cbDatabaseName = cbDatabaseName.SelectedValue?.ToString() ?? string.Empty,
                    cbDatabaseNameEnabled = cbDatabaseName.Enabled,
                    cbDemoChecked = cbDemo.Checked,
                    cbSeparateDbServerChecked = cbSeparateDbServer.Checked
                },
                mySQLModel = new ValraRiaMySQLModel
                {
                    txtMySQLHostName = txtMySQLHostName.Text,
                    txtMySQLPort = txtMySQLPort.Text,
                    txtMySQLUserName = txtMySQLUserName.Text,
                    txtMySQLPass = txtMySQLPass.Text,
                    txtMySQLControlFolder = txtMySQLControlFolder.Text,
                    txtMySQLEQQLoginPass = txtMySQLEQQLoginPass.Text,
                    txtMySQLEQQLoginConfirmPass = txtMySQLEQQLoginConfirmPass.Text,
                    cbbMySQLDatabase = cbbMySQLDatabase.Text,
                    cbMySQLDemoOnlyChecked = cbMySQLDemoOnly.Checked
                },
                postgreModel = new ValraRiaPostgreModel
                {
                    txtPostgreServer = txtPostgreServer.Text,
                    txtPostgrePort = txtPostgrePort.Text,
                    txtPostgreUser = txtPostgreUser.Text,
                    txtPostgrePassword = txtPostgrePassword.Text,
                    txtPostgrePELRIMEXLoginPass = txtPostgrePELRIMEXLoginPass.Text,
                    txtPostgrePELRIMEXLoginConfirmPass = txtPostgrePELRIMEXLoginConfirmPass.Text,
                    txtPostgreControlFolder = txtPostgreControlFolder.Text,
                    cbbPostgreSQLDatabase = cbbPostgreSQLDatabase.Text,
                    cbDemoChecked = cbPostgreSQLDemoOnly.Checked,
                    cbPostgreSQLDemoOnlyChecked = cbPostgreSQLDemoOnly.Checked
                }
            };
        }

        /// <summary>
        /// Copies the web package into the site folder and writes its Web.config for the chosen
        /// database system; the package's version becomes the version to install.
        /// </summary>
        private bool CopyWebAndChangeConnectionString()
        {
            // A null or empty folder from FormatPath ends the method with false before the package
            // is touched.
            string webFolder = Helper.FormatPath(txtPathWebSiteFolder.Text, txtSiteName.Text.Trim(), this, isWebsiteFolder: true);
            if (string.IsNullOrEmpty(webFolder))
                return false;
            string packageFolder = InstallEngine.WebPackageFolder();
            // The PELRIMEXVersionNew key is read only when PELRIMEXVersion gives null or empty;
            // the version is stored before the copy, so it stays set even if the copy fails.
            _latestInstalledVersion = Helper.GetValueOfKeyInWebConfig(packageFolder, Constants.PELRIMEXVersion);
            if (string.IsNullOrEmpty(_latestInstalledVersion))
                _latestInstalledVersion = Helper.GetValueOfKeyInNewWebConfig(packageFolder, Constants.PELRIMEXVersionNew);
            // cboDbType's selected value is unboxed to DBSystemName, so the combo must hold values
            // of that enum; the engine gets a fresh snapshot of the fields, and its result is
            // returned.
            return InstallEngine.CopyWebAndChangeConnectionString((Constants.DBSystemName)cboDbType.SelectedValue, MappingValraRiaModels(), webFolder, this);
        }

        #endregion
    }
}
