using ValraRia;
using ValraRia.DataAccess;
using ValraRia.Model;
using MetroFramework.Controls;
using MetroFramework.Forms;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using static ValraRia.Constants;

namespace PELRIMEXUtility
{
    /// <summary>
    /// Runs the bundled .sql scripts of a folder (the install package beside the program by default)
    /// against a database of the installed profile, in file name order, and logs each result.
    /// frmMain disables itself while this window is open; closing it enables frmMain again and puts
    /// the focus back on its Run Bundle Scripts button.
    /// </summary>
    public class frmRunScripts : MetroForm
    {
        private IContainer components = null;
        private Label lblFolder;
        private TextBox txtScriptFolder;
        private MetroButton btnBrowse;
        private Label lblDatabase;
        private ComboBox cbDatabase;
        private CheckedListBox clbScripts;
        private MetroButton btnRun;
        private MetroButton btnClose;
        private TextBox txtLogs;

        public frmRunScripts()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when the form has no frmMain owner or frmMain has no profile; all script running
        /// depends on it.
        /// </summary>
        private InstalledProfile InstalledProfile => (Owner as frmMain)?.installedProfile;

        private void frmRunScripts_Load(object sender, EventArgs e)
        {
            // Without a profile the database list stays empty and Run is disabled; the script list
            // still loads so the folder can be browsed.
            if (InstalledProfile == null)
            {
                btnRun.Enabled = false;
                Helper.ShowMessage("Load installed profile failed. Make sure you installed PELRIMEX.", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
            }
            else
            {
                cbDatabase.Items.Add(Eqquery);
                cbDatabase.Items.Add(PelrimexDemo);
                // The profile's own database is offered only when it has a name; the other two
                // entries are always listed.
                if (!string.IsNullOrEmpty(InstalledProfile.DatabaseName))
                {
                    cbDatabase.Items.Add(InstalledProfile.DatabaseName);
                }
                // The first entry is selected, so SelectedItem is set whenever Run can be clicked.
                cbDatabase.SelectedIndex = 0;
            }
            string packageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallPackage");
            // Falls back to the program folder when no InstallPackage folder sits beside it.
            LoadScripts(Directory.Exists(packageFolder) ? packageFolder : AppDomain.CurrentDomain.BaseDirectory);
        }

        private void LoadScripts(string folder)
        {
            txtScriptFolder.Text = folder;
            // A missing folder leaves the list empty instead of throwing.
            clbScripts.Items.Clear();
            if (Directory.Exists(folder))
            {
                // Ordinal, case-insensitive name order sets the run order: 001_a.sql runs before
                // 010_b.sql, but 10_a.sql before 9_b.sql. Every file starts checked.
                foreach (string path in Directory.GetFiles(folder, "*.sql").OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
                {
                    clbScripts.Items.Add(Path.GetFileName(path), true);
                }
            }
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.SelectedPath = txtScriptFolder.Text;
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    LoadScripts(folderBrowserDialog.SelectedPath);
                }
            }
        }

        private void btnRun_Click(object sender, EventArgs e)
        {
            if (clbScripts.CheckedItems.Count == 0)
            {
                Helper.ShowMessage("Select at least one script to run.", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning, this, true);
                return;
            }
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // Items hold only file names, so paths are rebuilt from the folder box;
                // CheckedItems keeps list order, which is the sorted order.
                RunScripts(cbDatabase.SelectedItem.ToString(), clbScripts.CheckedItems.Cast<string>().Select(name => Path.Combine(txtScriptFolder.Text, name)).ToArray());
            }
            catch (Exception ex)
            {
                // An exception stops the remaining scripts; those already run stay applied and
                // logged.
                AddLog(ex.Message);
                Helper.ShowMessage(ex.Message.EndsWith(".") ? ex.Message : ex.Message + ".", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Runs each script file on the database of the installed profile's server, with the
        /// profile's admin login, and logs whether it succeeded. Returns the number that failed.
        /// </summary>
        public int RunScripts(string databaseName, string[] scriptPaths)
        {
            // Server, port and admin login come from the profile; only the database name varies
            // per run.
            var profile = InstalledProfile;
            Func<string, bool> runScript;
            bool isConnected;
            // Any system other than MySQL or PostgreSQL is treated as SQL Server.
            if (profile.SystemDatabaseType == DBSystemName.MySQL)
            {
                var mySQLDataAccess = new MySQLDataAccess(Helper.GetMySQLConnectionString(profile.ServerHostName, profile.Port.ToString(), databaseName, profile.ServerAdminUser, profile.ServerAdminUserPwd), this, true);
                isConnected = mySQLDataAccess.CheckConnection(false);
                runScript = mySQLDataAccess.RunScriptFile;
            }
            else if (profile.SystemDatabaseType == DBSystemName.PostgreSQL)
            {
                string connectionString = Helper.GetPostgreSQLConnectionString(profile.ServerHostName, profile.Port.ToString(), databaseName, profile.ServerAdminUser, profile.ServerAdminUserPwd);
                var postgreSQLDataAccess = new PostgreSQLDataAccess(connectionString, this, true);
                isConnected = postgreSQLDataAccess.CheckConnection(false);
                runScript = script => postgreSQLDataAccess.RunScriptFile(script, connectionString);
            }
            else
            {
                var sqlDataAccess = new SQLServerDataAccess(Helper.GetConnectionString(profile.ServerHostName, databaseName, profile.ServerAdminUser, profile.ServerAdminUserPwd, 60), this, true);
                isConnected = sqlDataAccess.CheckConnection(false);
                runScript = script => sqlDataAccess.ExecuteScriptFile(script, false);
            }
            // On a failed connection nothing runs and every script counts as failed.
            if (!isConnected)
            {
                AddLog($"Connect to {databaseName} on {profile.ServerHostName} failed.");
                Helper.ShowMessage($"Connect to {databaseName} on {profile.ServerHostName} failed.", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
                return scriptPaths.Length;
            }
            int failed = 0;
            foreach (string path in scriptPaths)
            {
                // Each file is read whole and sent as one script; a read error throws to
                // btnRun_Click and ends the run.
                bool isDone = runScript(File.ReadAllText(path));
                if (!isDone)
                {
                    failed++;
                }
                // A failed script does not stop the next one; each gets its own line.
                AddLog($"{Path.GetFileName(path)}: {(isDone ? "done" : "failed")}");
            }
            AddLog($"Processing finished: {scriptPaths.Length - failed} done, {failed} failed.");
            return failed;
        }

        private void AddLog(string text)
        {
            // Local clock time, to the second.
            txtLogs.AppendText($"{DateTime.Now:HH:mm:ss} {text}{Environment.NewLine}");
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void frmRunScripts_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Done on close, not in btnClose_Click, so closing by the title bar also gives frmMain
            // back.
            var owner = Owner as frmMain;
            if (owner != null)
            {
                owner.Enabled = true;
                // The name must match the button's Name on frmMain.
                owner.SetFocusBack("btnRunScripts");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblFolder = new Label();
            this.txtScriptFolder = new TextBox();
            this.btnBrowse = new MetroButton();
            this.lblDatabase = new Label();
            this.cbDatabase = new ComboBox();
            this.clbScripts = new CheckedListBox();
            this.btnRun = new MetroButton();
            this.btnClose = new MetroButton();
            this.txtLogs = new TextBox();
            this.SuspendLayout();
            // 
            // lblFolder
            // 
            this.lblFolder.AutoSize = true;
            this.lblFolder.Location = new Point(20, 30);
            this.lblFolder.Name = "lblFolder";
            this.lblFolder.Text = "Script folder";
            // 
            // txtScriptFolder
            // 
            this.txtScriptFolder.Location = new Point(20, 50);
            this.txtScriptFolder.Name = "txtScriptFolder";
            this.txtScriptFolder.ReadOnly = true;
            this.txtScriptFolder.Size = new Size(450, 20);
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new Point(480, 48);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new Size(80, 24);
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseSelectable = true;
            this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
            // 
            // lblDatabase
            // 
            this.lblDatabase.AutoSize = true;
            this.lblDatabase.Location = new Point(20, 82);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Text = "Run on database";
            // 
            // cbDatabase
            // 
            this.cbDatabase.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbDatabase.Location = new Point(130, 79);
            this.cbDatabase.Name = "cbDatabase";
            this.cbDatabase.Size = new Size(200, 21);
            // 
            // clbScripts
            // 
            this.clbScripts.CheckOnClick = true;
            this.clbScripts.Location = new Point(20, 110);
            this.clbScripts.Name = "clbScripts";
            this.clbScripts.Size = new Size(540, 180);
            // 
            // btnRun
            // 
            this.btnRun.BackColor = Color.FromArgb(0, 198, 247);
            this.btnRun.ForeColor = Color.White;
            this.btnRun.Location = new Point(300, 300);
            this.btnRun.Name = "btnRun";
            this.btnRun.Size = new Size(160, 30);
            this.btnRun.Text = "Run Selected Scripts";
            this.btnRun.UseCustomBackColor = true;
            this.btnRun.UseCustomForeColor = true;
            this.btnRun.UseSelectable = true;
            this.btnRun.Click += new EventHandler(this.btnRun_Click);
            // 
            // btnClose
            // 
            this.btnClose.Location = new Point(470, 300);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(90, 30);
            this.btnClose.Text = "Close";
            this.btnClose.UseSelectable = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // txtLogs
            // 
            this.txtLogs.Location = new Point(20, 340);
            this.txtLogs.Multiline = true;
            this.txtLogs.Name = "txtLogs";
            this.txtLogs.ReadOnly = true;
            this.txtLogs.ScrollBars = ScrollBars.Vertical;
            this.txtLogs.Size = new Size(540, 140);
            // 
            // frmRunScripts
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(580, 500);
            this.Controls.Add(this.lblFolder);
            this.Controls.Add(this.txtScriptFolder);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.lblDatabase);
            this.Controls.Add(this.cbDatabase);
            this.Controls.Add(this.clbScripts);
            this.Controls.Add(this.btnRun);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.txtLogs);
            this.MaximizeBox = false;
            this.Name = "frmRunScripts";
            this.Resizable = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Run Bundle Scripts";
            this.Load += new EventHandler(this.frmRunScripts_Load);
            this.FormClosed += new FormClosedEventHandler(this.frmRunScripts_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
