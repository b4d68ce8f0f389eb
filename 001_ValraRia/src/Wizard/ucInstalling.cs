/*
 * Runs the install step of a setup wizard. It turns the shared InstallerState.Current settings
 * into a HeadlessConfig and passes that to HeadlessRunner.Run on a thread-pool thread. Each log
 * line the runner reports is shown in a coloured, read-only text box. AppendLog and FinishInstall
 * are called from the worker and re-invoke themselves on the UI thread. Every shown entry is also
 * buffered, and FinishInstall writes the buffer to a timestamped file before raising
 * InstallCompleted; Reset clears everything so StartInstall can run again.
 */
using ValraRia.Engine;
using ValraRia.Headless;
using ValraRia.Model;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValraRia.Wizard
{
    /// <summary>
    /// Runs the headless install pipeline on a background thread and
    /// relays log lines to the UI.
    /// </summary>
    public class ucInstalling : UserControl
    {
        /// <summary>
        /// Raised on the UI thread after the log file save is attempted. The argument is true only
        /// when HeadlessRunner.Run returned 0 without throwing.
        /// </summary>
        public event EventHandler<bool> InstallCompleted;

        /// <summary>
        /// Makes repeat calls to StartInstall do nothing until Reset clears it.
        /// </summary>
        private bool _installStarted;
        /// <summary>
        /// Holds every Log shown during the run, in arrival order, for SaveLogsToFile. It is only
        /// touched on the UI thread because AppendLog marshals first.
        /// </summary>
        private readonly List<Log> _logBuffer = new List<Log>();

        public ucInstalling()
        {
            InitializeComponent();
        }

        /// <summary>Kicks off the install. Safe to call once.</summary>
        public void StartInstall()
        {
            if (_installStarted) return;
            _installStarted = true;

            _lblStatus.Text = "Installing, please wait…";
            _progressBar.Style = ProgressBarStyle.Marquee;
            _rtbLog.Clear();

            var cfg  = BuildHeadlessConfig();
            var self = this;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Stays false if Run throws, so a crash is reported as a failure.
                bool success = false;
                try
                {
                    // Any non-zero exit code counts as failure. The callback may fire on the
                    // worker thread, and AppendLog handles the switch to the UI thread.
                    int exit = HeadlessRunner.Run(cfg, msg => self.AppendLog(msg));
                    success  = exit == 0;
                }
                catch (Exception ex)
                {
                    self.AppendLog(new Log("Fatal error: " + ex.Message, LogType.Error, ex.StackTrace));
                }
                finally
                {
                    // In finally so the bar leaves marquee mode and InstallCompleted fires whether
                    // Run returned or threw.
                    self.FinishInstall(success);
                }
            });
        }

        // ── Config translation from InstallerState singleton ─────────────────

        internal static HeadlessConfig BuildHeadlessConfig()
        {
            var s = InstallerState.Current;

            // Any mode other than Upgrade or Uninstall maps to "install".
            string mode   = s.Mode == InstallerState.InstallMode.Upgrade   ? "upgrade"
                          : s.Mode == InstallerState.InstallMode.Uninstall ? "uninstall"
                          : "install";

            // Any database type other than MySQL or PostgreSQL maps to "mssql".
            string dbtype = s.SelectedDbType == Constants.DBSystemName.MySQL      ? "mysql"
                          : s.SelectedDbType == Constants.DBSystemName.PostgreSQL ? "postgresql"
                          : "mssql";

            // An empty or whitespace login password falls back to the database admin password, and
            // that value is sent to all three drivers.
            string adminPw = string.IsNullOrWhiteSpace(s.PelrimexLoginPassword)
                           ? s.DbPassword
                           : s.PelrimexLoginPassword;

            string root = string.IsNullOrWhiteSpace(s.PelrimexControlFolder)
                        ? "C:\\PELRIMEX"
                        : s.PelrimexControlFolder;

            // Negative ports also collapse to 0. For example, DbPort -1 gives MySqlPort 3306 and
            // PostgrePort 5432; the MS SQL section takes no port.
            int port = s.DbPort > 0 ? s.DbPort : 0; // 0 => driver defaults below

            var bindings = BuildBindings(s);

            // All three driver sections are filled from the same server, user and password
            // regardless of DbType. With the demo database chosen, SqlClientDatabase is emptied
            // for MS SQL, while MySQL and PostgreSQL keep DbName and get the demo flag separately.
            return new HeadlessConfig
            {
                Mode             = mode,
                DbType           = dbtype,
                PelrimexControlFolder = root,
                IncludeDemoDb    = s.IncludeDemoDb,
                UseStandardBackup= s.UseStandardBackup,
                SeparateDbServer = s.SeparateDbServer,
                SeparateDbLocation = string.Empty,
                SiteName         = s.SiteName,
                AppPoolName      = string.IsNullOrWhiteSpace(s.AppPoolName) ? "None" : s.AppPoolName,
                WebRootFolder    = s.SitePath,
                Bindings         = bindings,

                // PELRIMEX identity
                PelrimexAdminEmail    = s.PelrimexAdminEmail,
                PelrimexAdminPassword = s.PelrimexAdminPassword,

                // MS SQL
                SqlServer        = s.DbServer,
                SqlAdminUser     = s.DbUser,
                SqlAdminPassword = s.DbPassword,
                SqlClientDatabase= s.IncludeDemoDb ? string.Empty : (s.DbName ?? string.Empty),
                PelrimexLoginPassword = adminPw,

                // MySQL
                MySqlServer        = s.DbServer,
                MySqlPort          = port > 0 ? port : 3306,
                MySqlAdminUser     = s.DbUser,
                MySqlAdminPassword = s.DbPassword,
                MySqlPelrimexLoginPassword = adminPw,
                MySqlClientDatabase = s.DbName,
                MySqlDemoOnly      = s.IncludeDemoDb,

                // PostgreSQL
                PostgreServer      = s.DbServer,
                PostgrePort        = port > 0 ? port : 5432,
                PostgreAdminUser   = s.DbUser,
                PostgreAdminPassword = s.DbPassword,
                PostgrePelrimexLoginPassword = adminPw,
                PostgreClientDatabase   = s.DbName,
                PostgreDemoOnly    = s.IncludeDemoDb,

                InstallMcpGateway     = s.InstallMcpGateway,
                McpGatewayPort        = s.McpGatewayPort,
                RotateMssqlCertPasswordOnUpgrade = s.RotateMssqlCertPasswordOnUpgrade
            };
        }

        /// <summary>
        /// Builds the site bindings from the shared state. For example, with no bindings,
        /// SSLRequire true and SitePort 0, it yields one https binding on IP "*", port 80, with an
        /// empty host name.
        /// </summary>
        internal static List<HeadlessSiteBinding> BuildBindings(InstallerState s)
        {
            var list = new List<HeadlessSiteBinding>();
            // A null list and an empty list both take the single default binding below.
            if (s.SiteBindings != null && s.SiteBindings.Count > 0)
            {
                foreach (var b in s.SiteBindings)
                {
                    // Fills each gap in a configured binding separately: no type uses SSLRequire,
                    // no IP becomes "*", a port of 0 or less uses SitePort, and a missing host
                    // becomes empty. Unlike the default branch, SitePort is not defaulted to 80
                    // here.
                    list.Add(new HeadlessSiteBinding
                    {
                        BindingType = b.BindingType ?? (s.SSLRequire ? "https" : "http"),
                        IpAddress   = b.BindingIPAddress   ?? "*",
                        Port        = b.BindingPort > 0 ? b.BindingPort : s.SitePort,
                        HostName    = b.BindingHostName    ?? string.Empty
                    });
                }
            }
            else
            {
                list.Add(new HeadlessSiteBinding
                {
                    BindingType = s.SSLRequire ? "https" : "http",
                    IpAddress   = "*",
                    Port        = s.SitePort > 0 ? s.SitePort : 80,
                    HostName    = s.SiteHostName ?? string.Empty
                });
            }
            return list;
        }

        // ── Logging helpers ──────────────────────────────────────────────────

        private void AppendLog(Log log)
        {
            // Control.Invoke is synchronous, so the worker thread waits until the line has been
            // added and drawn.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<Log>(AppendLog), log);
                return;
            }

            _logBuffer.Add(log);

            // Errors and warnings get their own colours; every other type uses the near-black
            // default.
            Color c = log.LogType == LogType.Error   ? Color.Firebrick
                    : log.LogType == LogType.Warning ? Color.DarkOrange
                    :                                  Color.FromArgb(34, 34, 34);

            // An empty selection at the end of the text makes SelectionColor apply to the text
            // appended next, so each line keeps its own colour.
            _rtbLog.SelectionStart  = _rtbLog.TextLength;
            _rtbLog.SelectionLength = 0;
            _rtbLog.SelectionColor  = c;
            _rtbLog.AppendText(log.LogText + Environment.NewLine);
            // Restores the box's normal colour at the insertion point after the coloured line.
            _rtbLog.SelectionColor = _rtbLog.ForeColor;
            // Keeps the newest line in view.
            _rtbLog.ScrollToCaret();
        }

        private void FinishInstall(bool success)
        {
            // Reached from the worker's finally block, so it marshals to the UI thread like
            // AppendLog.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<bool>(FinishInstall), success);
                return;
            }

            // Continuous style is needed for Value to show: a full bar on success, an empty one on
            // failure.
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.Value = success ? 100 : 0;

            if (success)
            {
                _lblStatus.Text      = "Installation completed successfully.";
                _lblStatus.ForeColor = UIConstants.Success;
            }
            else
            {
                _lblStatus.Text      = "Installation failed. Please review the log above.";
                _lblStatus.ForeColor = UIConstants.Error;
            }

            // SaveLogsToFile swallows its own errors, so InstallCompleted is raised even if the
            // log cannot be written.
            SaveLogsToFile();
            InstallCompleted?.Invoke(this, success);
        }

        /// <summary>Resets the user control so the wizard can re-run the install if needed.</summary>
        public void Reset()
        {
            // Leaves the bar continuous and the status empty, unlike the designer's marquee and
            // "Waiting to start..." text. StartInstall switches back to marquee itself.
            _installStarted = false;
            _logBuffer.Clear();
            _rtbLog.Clear();
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.Value = 0;
            _lblStatus.Text    = string.Empty;
            _lblStatus.ForeColor = UIConstants.Primary;
        }

        /// <summary>Writes an installation log file under PelrimexControlFolder\PELRIMEX_InstallerLog.</summary>
        private void SaveLogsToFile()
        {
            try
            {
                // This falls back to C:\ when no folder is set, while BuildHeadlessConfig falls
                // back to C:\PELRIMEX, so the log may land outside the install root.
                string basePath = Helper.NormalizePelrimexRootFolder(
                    !string.IsNullOrWhiteSpace(InstallerState.Current.PelrimexControlFolder)
                    ? InstallerState.Current.PelrimexControlFolder
                    : "C:\\");

                // The log folder is created under the base path if it does not exist yet.
                string logDir = Path.Combine(basePath, "PELRIMEX_InstallerLog");

                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);

                // Local time to the second keeps separate runs in separate files. A second save in
                // the same second replaces the first, because the writer opens with append set to
                // false.
                string fileName = "ValraRiaLog_"
                                + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss")
                                + ".txt";

                string logPath = Path.Combine(logDir, fileName);

                using (var stream = new StreamWriter(logPath, false, Encoding.UTF8))
                {
                    stream.WriteLine("PELRIMEX Installation Log — " + DateTime.Now.ToString());
                    stream.WriteLine(new string('-', 60));

                    foreach (var log in _logBuffer)
                    {
                        // One line per entry with type, CreatedDate and text. A detail line, such
                        // as the stack trace of a fatal error, is indented beneath it only when
                        // one is present.
                        stream.WriteLine($"[{log.LogType}] {log.CreatedDate}: {log.LogText}");

                        if (!string.IsNullOrEmpty(log.LogDetail))
                            stream.WriteLine("  Detail: " + log.LogDetail);
                    }
                }
            }
            catch
            {
                // non-fatal — log-save failure must not mask install outcome
            }
        }

        /// <summary>Explicit dispose of the designer's components container.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        // ── Layout ──────────────────────────────────────────────────────────

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label       lblHeading;
        private System.Windows.Forms.Label       lblSub;
        private System.Windows.Forms.ProgressBar _progressBar;
        private System.Windows.Forms.Label       _lblStatus;
        private System.Windows.Forms.RichTextBox _rtbLog;

        /// <summary>
        /// Stacks heading, subtitle, progress bar, status label and log box from top to bottom. All
        /// are anchored to widen with the control, and the log box also grows in height to take the
        /// rest of the space.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblHeading   = new System.Windows.Forms.Label();
            this.lblSub       = new System.Windows.Forms.Label();
            this._progressBar = new System.Windows.Forms.ProgressBar();
            this._lblStatus   = new System.Windows.Forms.Label();
            this._rtbLog      = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode       = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor           = System.Drawing.Color.White;
            this.Size                = new System.Drawing.Size(660, 540);
            this.Name                = "ucInstalling";

            this.lblHeading.AutoSize = true;
            this.lblHeading.Font     = UIConstants.CreateBoldFont(14F);
            this.lblHeading.ForeColor = System.Drawing.Color.FromArgb(30, 58, 95);
            this.lblHeading.Location  = new System.Drawing.Point(20, 15);
            this.lblHeading.Text      = "Installing";
            this.lblHeading.Name      = "lblHeading";

            this.lblSub.AutoSize  = false;
            this.lblSub.Anchor    = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSub.Font      = UIConstants.CreateFont(9F, FontStyle.Regular);
            this.lblSub.ForeColor = System.Drawing.Color.FromArgb(102, 102, 102);
            this.lblSub.Location  = new System.Drawing.Point(20, 45);
            this.lblSub.Size      = new System.Drawing.Size(620, 18);
            this.lblSub.Text      = "Please wait while the setup installs PELRIMEX on this computer.";
            this.lblSub.Name      = "lblSub";

            this._progressBar.Anchor                = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this._progressBar.Location              = new System.Drawing.Point(20, 80);
            this._progressBar.Size                  = new System.Drawing.Size(620, 22);
            this._progressBar.Style                 = System.Windows.Forms.ProgressBarStyle.Marquee;
            this._progressBar.MarqueeAnimationSpeed = 30;
            this._progressBar.Name                  = "_progressBar";

            this._lblStatus.AutoSize  = false;
            this._lblStatus.Anchor    = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this._lblStatus.Font      = UIConstants.CreateFont(9.5F, FontStyle.Regular);
            this._lblStatus.ForeColor = System.Drawing.Color.FromArgb(85, 85, 85);
            this._lblStatus.Location  = new System.Drawing.Point(20, 109);
            this._lblStatus.Size      = new System.Drawing.Size(620, 20);
            this._lblStatus.Text      = "Waiting to start...";
            this._lblStatus.Name      = "_lblStatus";

            this._rtbLog.Anchor      = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                                     | System.Windows.Forms.AnchorStyles.Left)
                                     | System.Windows.Forms.AnchorStyles.Right)));
            this._rtbLog.BackColor   = System.Drawing.Color.FromArgb(248, 248, 248);
            this._rtbLog.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._rtbLog.Font        = new System.Drawing.Font("Consolas", 8.25F);
            this._rtbLog.Location    = new System.Drawing.Point(20, 136);
            this._rtbLog.Size        = new System.Drawing.Size(620, 384);
            this._rtbLog.ReadOnly    = true;
            this._rtbLog.ScrollBars  = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this._rtbLog.Name        = "_rtbLog";
            this._rtbLog.TabStop     = false;

            this.Controls.Add(this.lblHeading);
            this.Controls.Add(this.lblSub);
            this.Controls.Add(this._progressBar);
            this.Controls.Add(this._lblStatus);
            this.Controls.Add(this._rtbLog);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
