using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ValraRia.DataAccess;
using ValraRia.Helpers;
using ValraRia.Model;

namespace ValraRia.Wizard
{
    /// <summary>
    /// Database step: the database system, server, port, administrator, the client database (or
    /// the demo database only), the PELRIMEXLogin password, the control folder, the SQL Server
    /// options and the first PELRIMEX administrator. Values go to InstallerState as they are typed.
    /// </summary>
    public class ucDatabase : UserControl
    {
        private const int LabelX = 20;
        private const int InputX = 200;

        public event EventHandler DatabaseConfigured;

        private bool _loading;
        private ComboBox _cboDbType;
        private TextBox _txtServer;
        private TextBox _txtPort;
        private TextBox _txtUser;
        private TextBox _txtPassword;
        private ComboBox _cboDatabase;
        private Button _btnLoadDatabases;
        private CheckBox _chkDemo;
        private TextBox _txtLoginPassword;
        private TextBox _txtLoginConfirm;
        private TextBox _txtControlFolder;
        private RadioButton _rbStandardBackup;
        private RadioButton _rbScripts;
        private CheckBox _chkSeparateServer;
        private TextBox _txtAdminEmail;
        private TextBox _txtAdminPassword;

        public ucDatabase()
        {
            BackColor = Color.White;
            Size = new Size(660, 540);
            Name = "ucDatabase";
            AutoScroll = true;
            BuildFields();
        }

        /// <summary>Every required field is filled (the full checks run in ValidateAndShowErrors).</summary>
        public bool IsValid
        {
            get
            {
                var s = InstallerState.Current;
                return !string.IsNullOrWhiteSpace(s.DbServer)
                    && !string.IsNullOrWhiteSpace(s.DbUser)
                    && !string.IsNullOrWhiteSpace(s.DbPassword)
                    && !string.IsNullOrWhiteSpace(s.PelrimexLoginPassword)
                    && !string.IsNullOrWhiteSpace(s.PelrimexControlFolder)
                    && (s.IncludeDemoDb || !string.IsNullOrWhiteSpace(s.DbName))
                    && (s.SelectedDbType == Constants.DBSystemName.MSSQL || s.DbPort > 0);
            }
        }

        private void BuildFields()
        {
            Controls.Add(new Label { Text = "Database Configuration", AutoSize = true, Font = UIConstants.CreateBoldFont(14f), ForeColor = UIConstants.Primary, Location = new Point(LabelX, 15) });
            Controls.Add(new Label { Text = "Enter the database server that will hold the PELRIMEX databases.", AutoSize = true, Font = UIConstants.CreateFont(9f, FontStyle.Regular), ForeColor = Color.FromArgb(102, 102, 102), Location = new Point(LabelX, 45) });

            int y = 72;
            _cboDbType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(InputX, y), Size = new Size(200, 24), Font = UIConstants.CreateFont(9.5f, FontStyle.Regular) };
            _cboDbType.DataSource = new Common(WinFormsNotifier.Instance).GetDbTypeItems();
            _cboDbType.DisplayMember = "DisplayName";
            _cboDbType.ValueMember = "Value";
            _cboDbType.SelectedIndexChanged += DbType_Changed;
            AddRow("Database type:", _cboDbType, ref y);

            _txtServer = AddTextRow("Server:", ref y, 300);
            _txtPort = AddTextRow("Port:", ref y, 80);
            _txtUser = AddTextRow("Admin user:", ref y, 200);
            _txtPassword = AddTextRow("Admin password:", ref y, 200, true);

            _cboDatabase = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Location = new Point(InputX, y), Size = new Size(250, 24), Font = UIConstants.CreateFont(9.5f, FontStyle.Regular) };
            _cboDatabase.TextChanged += Field_Changed;
            _btnLoadDatabases = new Button { Text = "Load", Location = new Point(InputX + 256, y - 1), Size = new Size(60, 26), FlatStyle = FlatStyle.System };
            _btnLoadDatabases.Click += LoadDatabases_Click;
            Controls.Add(_btnLoadDatabases);
            AddRow("Client database:", _cboDatabase, ref y);

            _chkDemo = new CheckBox { Text = "Demo database only (install PELRIMEXDemo)", AutoSize = true, Location = new Point(InputX, y), Font = UIConstants.CreateFont(9.5f, FontStyle.Regular) };
            _chkDemo.CheckedChanged += Field_Changed;
            Controls.Add(_chkDemo);
            y += 30;

            _txtLoginPassword = AddTextRow("PELRIMEXLogin password:", ref y, 200, true);
            _txtLoginConfirm = AddTextRow("Confirm password:", ref y, 200, true);
            _txtControlFolder = AddTextRow("Control folder:", ref y, 330);
            var browse = new Button { Text = "...", Location = new Point(InputX + 336, y - 31), Size = new Size(30, 26), FlatStyle = FlatStyle.System };
            browse.Click += Browse_Click;
            Controls.Add(browse);

            _rbStandardBackup = new RadioButton { Text = "Restore standard backups", AutoSize = true, Location = new Point(InputX, y), Font = UIConstants.CreateFont(9.5f, FontStyle.Regular) };
            _rbScripts = new RadioButton { Text = "Run scripts", AutoSize = true, Location = new Point(InputX + 200, y), Font = UIConstants.CreateFont(9.5f, FontStyle.Regular) };
            _rbStandardBackup.CheckedChanged += Field_Changed;
            Controls.Add(_rbStandardBackup);
            Controls.Add(_rbScripts);
            y += 28;
            _chkSeparateServer = new CheckBox { Text = "Databases on a separate server", AutoSize = true, Location = new Point(InputX, y), Font = UIConstants.CreateFont(9.5f, FontStyle.Regular) };
            _chkSeparateServer.CheckedChanged += Field_Changed;
            Controls.Add(_chkSeparateServer);
            y += 30;

            _txtAdminEmail = AddTextRow("PELRIMEX admin e-mail:", ref y, 250);
            _txtAdminPassword = AddTextRow("PELRIMEX admin password:", ref y, 200, true);
        }

        private void AddRow(string label, Control input, ref int y)
        {
            Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(LabelX, y + 3), Font = UIConstants.CreateFont(9.5f, FontStyle.Regular), ForeColor = Color.FromArgb(51, 51, 51) });
            Controls.Add(input);
            y += 31;
        }

        private TextBox AddTextRow(string label, ref int y, int width, bool password = false)
        {
            var box = new TextBox { Location = new Point(InputX, y), Size = new Size(width, 24), Font = UIConstants.CreateFont(9.5f, FontStyle.Regular), UseSystemPasswordChar = password };
            box.TextChanged += Field_Changed;
            AddRow(label, box, ref y);
            return box;
        }

        /// <summary>Shows the state's values; a port left at 0 gets the system's default port.</summary>
        public void OnActivated()
        {
            _loading = true;
            try
            {
                var s = InstallerState.Current;
                _cboDbType.SelectedValue = s.SelectedDbType;
                _txtServer.Text = s.DbServer;
                _txtPort.Text = s.DbPort > 0 ? s.DbPort.ToString() : DefaultPort(s.SelectedDbType);
                _txtUser.Text = s.DbUser;
                _txtPassword.Text = s.DbPassword;
                _cboDatabase.Text = s.DbName;
                _chkDemo.Checked = s.IncludeDemoDb;
                _txtLoginPassword.Text = s.PelrimexLoginPassword;
                _txtLoginConfirm.Text = s.PelrimexLoginPassword;
                _txtControlFolder.Text = string.IsNullOrEmpty(s.PelrimexControlFolder) ? @"C:\PELRIMEX" : s.PelrimexControlFolder;
                _rbStandardBackup.Checked = s.UseStandardBackup;
                _rbScripts.Checked = !s.UseStandardBackup;
                _chkSeparateServer.Checked = s.SeparateDbServer;
                _txtAdminEmail.Text = s.PelrimexAdminEmail;
                _txtAdminPassword.Text = s.PelrimexAdminPassword;
                ApplyDbType();
            }
            finally
            {
                _loading = false;
            }
            SaveToState();
            DatabaseConfigured?.Invoke(this, EventArgs.Empty);
        }

        private static string DefaultPort(Constants.DBSystemName dbType)
        {
            return dbType == Constants.DBSystemName.MySQL ? "3306" : dbType == Constants.DBSystemName.PostgreSQL ? "5432" : string.Empty;
        }

        private void DbType_Changed(object sender, EventArgs e)
        {
            if (_loading || !(_cboDbType.SelectedValue is Constants.DBSystemName dbType))
                return;
            _txtPort.Text = DefaultPort(dbType);
            ApplyDbType();
            Field_Changed(sender, e);
        }

        /// <summary>The port is for MySQL and PostgreSQL; backups and a separate server for SQL Server.</summary>
        private void ApplyDbType()
        {
            bool isMssql = (_cboDbType.SelectedValue as Constants.DBSystemName?) == Constants.DBSystemName.MSSQL;
            _txtPort.Enabled = !isMssql;
            _rbStandardBackup.Enabled = isMssql;
            _rbScripts.Enabled = isMssql;
            _chkSeparateServer.Enabled = isMssql;
            _cboDatabase.Enabled = !_chkDemo.Checked;
        }

        private void Field_Changed(object sender, EventArgs e)
        {
            if (_loading)
                return;
            _cboDatabase.Enabled = !_chkDemo.Checked;
            SaveToState();
            DatabaseConfigured?.Invoke(this, EventArgs.Empty);
        }

        private void SaveToState()
        {
            var s = InstallerState.Current;
            if (_cboDbType.SelectedValue is Constants.DBSystemName dbType)
                s.SelectedDbType = dbType;
            s.DbServer = _txtServer.Text.Trim();
            s.DbPort = int.TryParse(_txtPort.Text.Trim(), out int port) ? port : 0;
            s.DbUser = _txtUser.Text.Trim();
            s.DbPassword = _txtPassword.Text;
            s.DbName = _cboDatabase.Text.Trim();
            s.IncludeDemoDb = _chkDemo.Checked;
            s.PelrimexLoginPassword = _txtLoginPassword.Text;
            s.PelrimexControlFolder = _txtControlFolder.Text.Trim();
            s.UseStandardBackup = _rbStandardBackup.Checked;
            s.SeparateDbServer = _chkSeparateServer.Checked;
            s.PelrimexAdminEmail = _txtAdminEmail.Text.Trim();
            s.PelrimexAdminPassword = _txtAdminPassword.Text;
        }

        private void Browse_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    _txtControlFolder.Text = dialog.SelectedPath;
            }
        }

        private void LoadDatabases_Click(object sender, EventArgs e)
        {
            var s = InstallerState.Current;
            var common = new Common(WinFormsNotifier.Instance);
            List<Item> items;
            switch (s.SelectedDbType)
            {
                case Constants.DBSystemName.PostgreSQL:
                    var postgreModel = BuildModels(s).postgreModel;
                    items = new ValraRiaPostgreSQL(common, WinFormsNotifier.Instance).GetAllPostgreSQLDatabaseName(
                        new PostgreSQLDataAccess(Helper.GetPostgreSQLConnectionString(s.DbServer, s.DbPort.ToString(), Constants.PostgresDatabase, s.DbUser, s.DbPassword)), postgreModel);
                    break;
                case Constants.DBSystemName.MySQL:
                    items = new ValraRiaMySQL(common, WinFormsNotifier.Instance).GetAllMySQLDatabaseName(
                        new MySQLDataAccess(Helper.GetMySQLConnectionString(s.DbServer, s.DbPort.ToString(), Constants.SysDatabase, s.DbUser, s.DbPassword), this, false));
                    break;
                default:
                    var sqlModel = BuildModels(s).sQLServerModel;
                    items = new ValraRiaSQLServer(common, WinFormsNotifier.Instance).GetAllDatabaseName(
                        new SQLServerDataAccess(Helper.GetConnectionString(s.DbServer, Constants.MasterDatabase, s.DbUser, s.DbPassword), this, false), sqlModel);
                    break;
            }
            string typed = _cboDatabase.Text;
            _cboDatabase.Items.Clear();
            _cboDatabase.Items.AddRange(items.Select(i => (object)i.Value).ToArray());
            _cboDatabase.Text = typed;
            if (items.Count == 0)
                WinFormsNotifier.Instance.ShowMessage(Properties.Resources.I009_NoDatabaseFound, Properties.Resources.Title_Common, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Runs the database system's own field checks (the messages go through the notifier),
        /// then checks that the server answers with the administrator's credentials.
        /// </summary>
        public bool ValidateAndShowErrors(IUserNotifier notifier)
        {
            SaveToState();
            var s = InstallerState.Current;
            var common = new Common(notifier);
            ValraRiaModels models = BuildModels(s, _txtLoginConfirm.Text);
            bool valid;
            bool connected;
            switch (s.SelectedDbType)
            {
                case Constants.DBSystemName.PostgreSQL:
                    valid = new ValraRiaPostgreSQL(common, notifier).ValidatePostgreSQLDatabaseInformation(true, models.postgreModel);
                    connected = valid && new PostgreSQLDataAccess(Helper.GetPostgreSQLConnectionString(s.DbServer, s.DbPort.ToString(), Constants.PostgresDatabase, s.DbUser, s.DbPassword)).CheckConnection(false);
                    break;
                case Constants.DBSystemName.MySQL:
                    valid = new ValraRiaMySQL(common, notifier).ValidateMySQLDatabaseInformation(true, models.mySQLModel);
                    connected = valid && new MySQLDataAccess(Helper.GetMySQLConnectionString(s.DbServer, s.DbPort.ToString(), Constants.SysDatabase, s.DbUser, s.DbPassword)).CheckConnection(false);
                    break;
                default:
                    valid = new ValraRiaSQLServer(common, notifier).ValidateDatabaseInformation(true, models.sQLServerModel);
                    connected = valid && new SQLServerDataAccess(Helper.GetConnectionString(s.DbServer, Constants.MasterDatabase, s.DbUser, s.DbPassword)).CheckConnection(false);
                    break;
            }
            if (valid && !connected)
                notifier.ShowMessage(string.Format(Properties.Resources.E001_TestConnectionFail, s.SelectedDbType), Properties.Resources.Title_Common, MessageBoxIcon.Error);
            return valid && connected;
        }

        /// <summary>The state's database values as the per-system field models.</summary>
        internal static ValraRiaModels BuildModels(InstallerState s, string loginConfirm = null)
        {
            string confirm = loginConfirm ?? s.PelrimexLoginPassword;
            string port = s.DbPort.ToString();
            return new ValraRiaModels
            {
                sQLServerModel = new ValraRiaSQLServerModel
                {
                    txtSQLServer = s.DbServer, txtSQLServerAdmin = s.DbUser, txtPasswordSQLServerAdmin = s.DbPassword,
                    txtPasswordPELRIMEXLogin = s.PelrimexLoginPassword, txtRepasswordPELRIMEXLogin = confirm,
                    txtPELRIMEXControlFolder = s.PelrimexControlFolder, cbDatabaseName = s.IncludeDemoDb ? string.Empty : s.DbName,
                    cbDatabaseNameEnabled = !s.IncludeDemoDb, cbDemoChecked = s.IncludeDemoDb, cbSeparateDbServerChecked = s.SeparateDbServer
                },
                mySQLModel = new ValraRiaMySQLModel
                {
                    txtMySQLHostName = s.DbServer, txtMySQLPort = port, txtMySQLUserName = s.DbUser, txtMySQLPass = s.DbPassword,
                    txtMySQLControlFolder = s.PelrimexControlFolder, txtMySQLEQQLoginPass = s.PelrimexLoginPassword,
                    txtMySQLEQQLoginConfirmPass = confirm, cbbMySQLDatabase = s.DbName, cbMySQLDemoOnlyChecked = s.IncludeDemoDb
                },
                postgreModel = new ValraRiaPostgreModel
                {
                    txtPostgreServer = s.DbServer, txtPostgrePort = port, txtPostgreUser = s.DbUser, txtPostgrePassword = s.DbPassword,
                    txtPostgrePELRIMEXLoginPass = s.PelrimexLoginPassword, txtPostgrePELRIMEXLoginConfirmPass = confirm,
                    txtPostgreControlFolder = s.PelrimexControlFolder, cbbPostgreSQLDatabase = s.DbName,
                    cbDemoChecked = s.IncludeDemoDb, cbPostgreSQLDemoOnlyChecked = s.IncludeDemoDb
                }
            };
        }
    }
}
