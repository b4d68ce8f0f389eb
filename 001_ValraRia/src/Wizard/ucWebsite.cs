/*
 * A wizard page that edits the IIS website settings kept in InstallerState.Current: site name,
 * application pool, physical path, default port, hostname and the list of bindings. The
 * constructor builds the controls, fills blank settings with defaults and copies the state into
 * the controls. OnActivated reads the existing IIS site on the first visit when the install mode
 * is not New, then reloads the controls. User edits to the text fields are written straight back
 * to the shared state, and binding changes go through the Add, Edit and Remove buttons.
 * WebsiteConfigured tells the host page that the state has changed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ValraRia.Model;
using Microsoft.Web.Administration;

namespace ValraRia.Wizard
{
    public class ucWebsite : UserControl
    {
        /// <summary>
        /// The layout grid for each row: InputX plus InputW gives 670, and the 26-pixel icon
        /// buttons at x 644 end at that same right edge.
        /// </summary>
        private const int LabelX = 20;
        private const int InputX = 175;
        private const int InputW = 495;

        private ToolTip _tip;
        /// <summary>
        /// Set while the code fills the controls itself, so that OnFieldChanged does not write
        /// half-loaded control values back into the shared state.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Makes sure the IIS lookup and the default filling in OnActivated run only on the first
        /// activation.
        /// </summary>
        private bool _activatedOnce;

        private TextBox _txtSiteName;
        private ComboBox _cboAppPool;
        private Button _btnReloadPool;
        private TextBox _txtPath;
        private TextBox _txtPort;
        private TextBox _txtHostname;
        private DataGridView _dgvBindings;
        private Button _btnAdd;
        private Button _btnEdit;
        private Button _btnRemove;

        public event EventHandler WebsiteConfigured;

        /// <summary>
        /// Checks the shared state, not the controls, so a value typed but not yet saved does not
        /// count. The pool name "None" passes because it is not blank. At least one binding is
        /// required.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return !string.IsNullOrWhiteSpace(InstallerState.Current.SiteName)
                    && !string.IsNullOrWhiteSpace(InstallerState.Current.AppPoolName)
                    && !string.IsNullOrWhiteSpace(InstallerState.Current.SitePath)
                    && InstallerState.Current.SiteBindings.Count > 0;
            }
        }

        public ucWebsite()
        {
            // BuildFields must run before LoadFromState, which writes into the controls it
            // creates. EnsureDefaults runs first so that the fields open with values instead of
            // blanks.
            InitializeComponent();
            _tip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 400, ReshowDelay = 200 };
            BuildFields();
            EnsureDefaults();
            LoadFromState();
        }

        private void BuildFields()
        {
            // --- Site Name Row ---
            var lblSite = MakeLabel("Site Name:", LabelX, 80);
            Controls.Add(lblSite);
            _txtSiteName = MakeTextBox(InputX, 76, InputW);
            _txtSiteName.TextChanged += OnFieldChanged;
            // The label and the input get the same tooltip, so hovering over either one shows the
            // help.
            _tip.SetToolTip(lblSite, "The IIS website name. Must be unique on this machine (e.g. PELRIMEX).");
            _tip.SetToolTip(_txtSiteName, "The IIS website name. Must be unique on this machine (e.g. PELRIMEX).");
            Controls.Add(_txtSiteName);

            // --- App Pool Row ---
            var lblPool = MakeLabel("App Pool:", LabelX, 115);
            Controls.Add(lblPool);
            // DropDown style lets the user type a pool name that is not in the list. TextUpdate
            // catches that typing, and SelectedIndexChanged catches picks from the list.
            _cboAppPool = new ComboBox
            {
                Location = new Point(InputX, 111),
                Size = new Size(469, 26),
                Font = UIConstants.CreateFont(10.5f, FontStyle.Regular),
                DropDownStyle = ComboBoxStyle.DropDown
            };
            _cboAppPool.SelectedIndexChanged += OnFieldChanged;
            _cboAppPool.TextUpdate += OnFieldChanged;
            _tip.SetToolTip(lblPool, "IIS Application Pool to assign to this site.\nSelect an existing pool or leave as \"None\" to auto-create a new pool with the same name as the site.");
            _tip.SetToolTip(_cboAppPool, "IIS Application Pool to assign to this site.\nSelect an existing pool or leave as \"None\" to auto-create a new pool with the same name as the site.");
            Controls.Add(_cboAppPool);

            _btnReloadPool = new Button
            {
                Text = "\uE72C",  // Segoe MDL2 Assets — RefreshIcon
                Location = new Point(644, 111),
                Size = new Size(26, 26),
                FlatStyle = FlatStyle.System,
                Font = new Font("Segoe MDL2 Assets", 10f, FontStyle.Regular, GraphicsUnit.Point)
            };
            _btnReloadPool.Click += (s, e) => LoadAppPools();
            _tip.SetToolTip(_btnReloadPool, "Refresh the list of IIS Application Pools.");
            Controls.Add(_btnReloadPool);

            // --- Physical Path Row ---
            var lblPath = MakeLabel("Physical Path:", LabelX, 150);
            Controls.Add(lblPath);
            // The path box is 26 pixels narrower than the other inputs (469), so the browse button
            // fits at x 644. The 469-pixel combo box above has the same width to leave room for
            // the reload button.
            _txtPath = MakeTextBox(InputX, 146, InputW - 26);
            _txtPath.TextChanged += OnFieldChanged;
            _tip.SetToolTip(lblPath, "Folder where the PELRIMEX web application files will be deployed (e.g. C:\\PELRIMEX\\PELRIMEX_App).");
            _tip.SetToolTip(_txtPath, "Folder where the PELRIMEX web application files will be deployed (e.g. C:\\PELRIMEX\\PELRIMEX_App).");
            Controls.Add(_txtPath);

            var btnBrowse = new Button
            {
                Text = "\uE838",  // Segoe MDL2 Assets — FolderOpen / Browse
                Location = new Point(644, 146),
                Size = new Size(26, 26),
                FlatStyle = FlatStyle.System,
                Font = new Font("Segoe MDL2 Assets", 10f, FontStyle.Regular, GraphicsUnit.Point)
            };
            btnBrowse.Click += BtnBrowse_Click;
            _tip.SetToolTip(btnBrowse, "Browse for website physical path");
            Controls.Add(btnBrowse);

            // --- Port Row ---
            var lblPort = MakeLabel("Port:", LabelX, 185);
            Controls.Add(lblPort);
            _txtPort = MakeTextBox(InputX, 181, 90);
            _txtPort.TextChanged += OnFieldChanged;
            _tip.SetToolTip(lblPort, "Default HTTP port for the site (e.g. 8081). Must be free on this machine.");
            _tip.SetToolTip(_txtPort, "Default HTTP port for the site (e.g. 8081). Must be free on this machine.");
            Controls.Add(_txtPort);

            // --- Hostname Row ---
            var lblHostname = MakeLabel("Hostname (optional):", LabelX, 220);
            Controls.Add(lblHostname);
            _txtHostname = MakeTextBox(InputX, 216, InputW);
            _txtHostname.TextChanged += OnFieldChanged;
            _tip.SetToolTip(lblHostname, "Leave blank for local access by IP/port only. Enter a domain name (e.g. pelrimex.example.com) for host-header routing.");
            _tip.SetToolTip(_txtHostname, "Leave blank for local access by IP/port only. Enter a domain name (e.g. pelrimex.example.com) for host-header routing.");
            Controls.Add(_txtHostname);

            // --- IIS Bindings ---
            var lblBindings = new Label
            {
                Text = "IIS Bindings",
                Location = new Point(LabelX, 260),
                AutoSize = true,
                Font = UIConstants.CreateBoldFont(11f),
                ForeColor = Color.FromArgb(30, 58, 95)
            };
            Controls.Add(lblBindings);

            // The grid is read-only, allows one row at a time and has no add or delete rows.
            // Bindings change only through the buttons below it, and CurrentRow always points to a
            // single entry.
            _dgvBindings = new DataGridView
            {
                Location = new Point(LabelX, 280),
                Size = new Size(760, 150),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = UIConstants.CreateFont(9f, FontStyle.Regular),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            _dgvBindings.Columns.Add(new DataGridViewTextBoxColumn { Name = "colType", HeaderText = "Protocol", FillWeight = 15f });
            _dgvBindings.Columns.Add(new DataGridViewTextBoxColumn { Name = "colIP", HeaderText = "IP Address", FillWeight = 25f });
            _dgvBindings.Columns.Add(new DataGridViewTextBoxColumn { Name = "colPort", HeaderText = "Port", FillWeight = 12f });
            _dgvBindings.Columns.Add(new DataGridViewTextBoxColumn { Name = "colHostname", HeaderText = "Hostname", FillWeight = 48f });
            Controls.Add(_dgvBindings);

            _btnAdd = new Button
            {
                Text = "Add",
                Location = new Point(LabelX, 440),
                Size = new Size(80, 28),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                FlatStyle = FlatStyle.System,
                Font = UIConstants.CreateFont(10f, FontStyle.Regular)
            };
            _btnAdd.Click += BtnAdd_Click;
            Controls.Add(_btnAdd);

            _btnEdit = new Button
            {
                Text = "Edit",
                Location = new Point(110, 440),
                Size = new Size(80, 28),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                FlatStyle = FlatStyle.System,
                Font = UIConstants.CreateFont(10f, FontStyle.Regular)
            };
            _btnEdit.Click += BtnEdit_Click;
            Controls.Add(_btnEdit);

            _btnRemove = new Button
            {
                Text = "Remove",
                Location = new Point(200, 440),
                Size = new Size(80, 28),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                FlatStyle = FlatStyle.System,
                Font = UIConstants.CreateFont(10f, FontStyle.Regular)
            };
            _btnRemove.Click += BtnRemove_Click;
            Controls.Add(_btnRemove);
        }

        /// <summary>
        /// Fills only the settings that are blank, or zero for the port, so values loaded earlier
        /// or entered by the user are kept. A SitePort of 0 means unset.
        /// </summary>
        internal static void EnsureDefaults()
        {
            var s = InstallerState.Current;
            if (string.IsNullOrWhiteSpace(s.SiteName)) s.SiteName = "PELRIMEX_App";
            if (string.IsNullOrWhiteSpace(s.AppPoolName)) s.AppPoolName = "None";
            if (string.IsNullOrWhiteSpace(s.SitePath)) s.SitePath = System.IO.Path.Combine(@"C:\PELRIMEX", "PELRIMEX_App");
            if (s.SitePort == 0) s.SitePort = Constants.defaultHttpPort;
        }

        /// <summary>
        /// The _loading flag covers every assignment below. Without it, setting the site name would
        /// fire OnFieldChanged, and SaveToState would copy the still-empty path box and the other
        /// empty boxes over the state before they were loaded. The finally block clears the flag
        /// even if a step throws.
        /// </summary>
        private void LoadFromState()
        {
            _loading = true;
            try
            {
                _txtSiteName.Text = InstallerState.Current.SiteName;
                // The pool list is loaded before the pool text is set, so the saved name is not
                // replaced by LoadAppPools.
                LoadAppPools();
                _cboAppPool.Text = InstallerState.Current.AppPoolName;
                _txtPath.Text = InstallerState.Current.SitePath;
                // A stored port of 0 or less shows the default port instead.
                _txtPort.Text = InstallerState.Current.SitePort > 0 ? InstallerState.Current.SitePort.ToString() : Constants.defaultHttpPort.ToString();
                _txtHostname.Text = InstallerState.Current.SiteHostName;
                RefreshBindingGrid();
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// On the first call, an existing site's IIS settings overwrite the state, and
        /// EnsureDefaults then fills whatever IIS did not provide. Later calls only refresh the
        /// controls from the state, which other pages may have changed.
        /// </summary>
        public void OnActivated()
        {
            if (!_activatedOnce)
            {
                _activatedOnce = true;
                if (InstallerState.Current.Mode != InstallerState.InstallMode.New)
                    LoadFromIisSite(InstallerState.Current.SiteName);
                EnsureDefaults();
            }
            LoadFromState();
        }

        /// <summary>
        /// Matches the site name without regard to case. The root application "/" gives the pool
        /// name, and its root virtual directory gives the physical path. An empty physical path
        /// keeps the current SitePath. Any exception ends the load without a message, and whatever
        /// was already written to the state stays.
        /// </summary>
        private static void LoadFromIisSite(string siteName)
        {
            if (string.IsNullOrWhiteSpace(siteName)) return;
            try
            {
                using (var mgr = new ServerManager())
                {
                    var site = mgr.Sites.FirstOrDefault(x =>
                        string.Equals(x.Name, siteName, StringComparison.OrdinalIgnoreCase));
                    if (site == null) return;

                    var state = InstallerState.Current;
                    var app = site.Applications.FirstOrDefault(a => a.Path == "/");
                    if (app != null)
                    {
                        state.AppPoolName = app.ApplicationPoolName;
                        var vDir = app.VirtualDirectories.FirstOrDefault(v => v.Path == "/");
                        if (vDir != null && !string.IsNullOrWhiteSpace(vDir.PhysicalPath))
                            state.SitePath = vDir.PhysicalPath;
                    }

                    // When a site is found, its bindings replace the ones in the state instead of
                    // being appended.
                    state.SiteBindings.Clear();
                    foreach (var b in site.Bindings)
                    {
                        // BindingInformation has the form "ip:port:host". For example,
                        // "*:8081:site.local" gives ip "*", port 8081 and host "site.local". A
                        // null value splits to a single empty part, which gives ip "*", the
                        // fallback port 80 and an empty host.
                        var parts = (b.BindingInformation ?? string.Empty).Split(':');
                        var ip = parts.Length > 0 ? parts[0] : "*";
                        var port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 80;
                        var host = parts.Length > 2 ? parts[2] : string.Empty;
                        state.SiteBindings.Add(new SiteBinding
                        {
                            BindingType = b.Protocol ?? "http",
                            BindingIPAddress = string.IsNullOrEmpty(ip) ? "*" : ip,
                            BindingPort = port,
                            BindingHostName = host
                        });
                    }
                    // The first binding supplies the port and hostname shown in the single-value
                    // fields.
                    if (state.SiteBindings.Count > 0)
                    {
                        state.SitePort = state.SiteBindings[0].BindingPort;
                        state.SiteHostName = state.SiteBindings[0].BindingHostName;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Keeps the current text across the reload and puts it back afterwards; blank text becomes
        /// "None". "None" is always the first item. If the IIS query fails, the list holds only
        /// "None".
        /// </summary>
        private void LoadAppPools()
        {
            var selected = _cboAppPool.Text;
            _cboAppPool.Items.Clear();
            _cboAppPool.Items.Add("None");
            try
            {
                using (var mgr = new ServerManager())
                {
                    // The pool names are sorted so the list order is the same on each reload.
                    foreach (var pool in mgr.ApplicationPools.Select(p => p.Name).OrderBy(n => n))
                        _cboAppPool.Items.Add(pool);
                }
            }
            catch { }
            _cboAppPool.Text = string.IsNullOrWhiteSpace(selected) ? "None" : selected;
        }

        /// <summary>
        /// Runs on every keystroke or selection. Unlike the binding buttons, it raises
        /// WebsiteConfigured whether or not IsValid holds.
        /// </summary>
        private void OnFieldChanged(object sender, EventArgs e)
        {
            if (_loading) return;
            SaveToState();
            WebsiteConfigured?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// All text is trimmed before it is stored. The port is stored only when it parses as an
        /// integer, so an entry like "80a" leaves the last valid port in the state.
        /// </summary>
        private void SaveToState()
        {
            InstallerState.Current.SiteName = _txtSiteName.Text.Trim();
            InstallerState.Current.AppPoolName = _cboAppPool.Text.Trim();
            InstallerState.Current.SitePath = _txtPath.Text.Trim();
            InstallerState.Current.SiteHostName = _txtHostname.Text.Trim();
            if (int.TryParse(_txtPort.Text.Trim(), out var p))
                InstallerState.Current.SitePort = p;
        }

        /// <summary>
        /// Rows are rebuilt in the same order as SiteBindings, so a grid row index is also an index
        /// into that list. Edit and Remove depend on this.
        /// </summary>
        private void RefreshBindingGrid()
        {
            _dgvBindings.Rows.Clear();
            foreach (var b in InstallerState.Current.SiteBindings)
            {
                _dgvBindings.Rows.Add(b.BindingType, b.BindingIPAddress, b.BindingPort.ToString(), b.BindingHostName);
            }
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            // Passing null to the dialog starts a new binding. The result is appended only if the
            // user confirms with OK.
            using (var dlg = new dlgBinding(null))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    InstallerState.Current.SiteBindings.Add(dlg.Result);
                    RefreshBindingGrid();
                    // The event is raised only when the whole page is valid after the change.
                    if (IsValid) WebsiteConfigured?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            // The row index is passed to the dialog, and the confirmed result replaces the binding
            // at the same position in SiteBindings.
            if (_dgvBindings.CurrentRow == null) return;
            int idx = _dgvBindings.CurrentRow.Index;
            using (var dlg = new dlgBinding(idx))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    InstallerState.Current.SiteBindings[idx] = dlg.Result;
                    RefreshBindingGrid();
                    if (IsValid) WebsiteConfigured?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void BtnRemove_Click(object sender, EventArgs e)
        {
            if (_dgvBindings.CurrentRow == null) return;
            int idx = _dgvBindings.CurrentRow.Index;
            // Checks the index against the list before removing. Removing the last binding makes
            // IsValid false, so no event is raised in that case.
            if (idx >= 0 && idx < InstallerState.Current.SiteBindings.Count)
            {
                InstallerState.Current.SiteBindings.RemoveAt(idx);
                RefreshBindingGrid();
                if (IsValid) WebsiteConfigured?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Opens the folder dialog at the current path when one is entered. Setting _txtPath.Text
        /// afterwards fires TextChanged, which saves the new path through OnFieldChanged.
        /// </summary>
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Select the physical path for the PELRIMEX website.";
                if (!string.IsNullOrWhiteSpace(_txtPath.Text))
                    fbd.SelectedPath = _txtPath.Text;
                if (fbd.ShowDialog(this) == DialogResult.OK)
                    _txtPath.Text = fbd.SelectedPath;
            }
        }

        /// <summary>
        /// Moves the label 4 pixels down from the given y. For example, the site-name row passes 80
        /// for the label, which lands at 84, while its text box sits at 76.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, y + 4),
                AutoSize = true,
                Font = UIConstants.CreateFont(10f, FontStyle.Regular),
                ForeColor = Color.FromArgb(51, 51, 51)
            };
        }

        /// <summary>
        /// Every text box is 26 pixels tall and uses the same font, matching the combo box and the
        /// 26-pixel icon buttons.
        /// </summary>
        private static TextBox MakeTextBox(int x, int y, int width)
        {
            return new TextBox
            {
                Location = new Point(x, y),
                Size = new Size(width, 26),
                Font = UIConstants.CreateFont(10.5f, FontStyle.Regular)
            };
        }

        /// <summary>
        /// Disposes the component container when it exists, then lets the base class dispose the
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private IContainer components;
        private Label lblHeading;
        private Label lblSub;

        /// <summary>
        /// Creates the heading at y 15 and the subtitle at y 45, above the first field row at y 76.
        /// BuildFields adds the field controls afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblHeading = new System.Windows.Forms.Label();
            this.lblSub = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ucWebsite
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Size = new System.Drawing.Size(660, 540);
            this.Name = "ucWebsite";
            // lblHeading
            this.lblHeading.AutoSize = true;
            this.lblHeading.Font = UIConstants.CreateBoldFont(14F);
            this.lblHeading.ForeColor = System.Drawing.Color.FromArgb(30, 58, 95);
            this.lblHeading.Location = new System.Drawing.Point(LabelX, 15);
            this.lblHeading.Text = "Website Configuration";
            this.lblHeading.Name = "lblHeading";
            // lblSub
            this.lblSub.AutoSize = true;
            this.lblSub.Font = UIConstants.CreateFont(9F, System.Drawing.FontStyle.Regular);
            this.lblSub.ForeColor = System.Drawing.Color.FromArgb(102, 102, 102);
            this.lblSub.Location = new System.Drawing.Point(LabelX, 45);
            this.lblSub.Text = "Configure the IIS website and bindings for PELRIMEX.";
            this.lblSub.Name = "lblSub";
            // Add to controls
            this.Controls.Add(this.lblHeading);
            this.Controls.Add(this.lblSub);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
