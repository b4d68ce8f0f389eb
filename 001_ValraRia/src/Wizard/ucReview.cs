/*
 * Wizard step that shows a read-only summary of InstallerState.Current before installation starts.
 * The constructor runs InitializeComponent, which creates scrollPanel, then BuildSections, which
 * stacks section headers and key/value label rows inside it and keeps the value labels in fields.
 * RefreshSummary rewrites those labels from the shared state on Load, whenever the control becomes
 * visible and when the host calls OnActivated, so edits made in earlier steps appear. Each
 * section's Edit link raises EditRequested with a fixed step index for the host to navigate to.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValraRia.Wizard
{
  /// <summary>
  /// Review your Settings step.
  /// </summary>
  public class ucReview : UserControl
  {
    /// <summary>
    /// Fired when the user clicks the "Edit" link on a section header.
    /// The int value is the 0-based step index to navigate to.
    /// </summary>
    public event System.Action<int> EditRequested;
    /// <summary>
    /// BuildSections must follow InitializeComponent because it adds its controls to scrollPanel.
    /// </summary>
    public ucReview()
    {
      InitializeComponent();
      BuildSections();
      Load += delegate(object s, System.EventArgs e) { RefreshSummary(); };
    }

    /// <summary>
    /// Refreshing on every show means returning here after editing another step displays current
    /// values.
    /// </summary>
    protected override void OnVisibleChanged(System.EventArgs e)
    {
      base.OnVisibleChanged(e);
      if (Visible) RefreshSummary();
    }

    public void OnActivated()
    {
      RefreshSummary();
    }

    // ── Section labels for value display ────────────────────────────────────

    private Label _lblModeValue, _lblDbTypeValue, _lblDbServerValue, _lblDbNameValue;
    private Label _lblDbUserValue, _lblDbPasswordValue, _lblDbPortValue;
    private Label _lblControlFolderValue, _lblDemoDatabaseValue;
    private Label _lblSiteNameValue, _lblAppPoolValue, _lblPathValue;
    private Label _lblSitePortValue, _lblHostnameValue, _lblBindingsValue;
    private Label _lblMcpGatewayValue, _lblMcpPortValue;
    private Label _lblRotateCertPasswordValue;

    // ── Build dynamic sections ───────────────────────────────────────────────

    private void BuildSections()
    {
      // y is the next free vertical position inside scrollPanel; each row takes 24 pixels and
      // sections get a further 8. For example the first header at 5 returns 36, the Mode row sits
      // at 36 and the next header starts at 68.
      int y = 5;

      // Install Mode section
      y = AddSectionHeader("Install Mode", 2, y);
      _lblModeValue = AddRow("Mode:", y);
      y += 24;
      y += 8;

      // Database section
      y = AddSectionHeader("Database Configuration", 3, y);
      _lblDbTypeValue      = AddRow("Type:",           y);  y += 24;
      _lblDbServerValue    = AddRow("Server:",         y);  y += 24;
      _lblDbNameValue      = AddRow("Database:",       y);  y += 24;
      _lblDbUserValue      = AddRow("Username:",       y);  y += 24;
      _lblDbPasswordValue  = AddRow("Password:",       y);  y += 24;
      _lblDbPortValue      = AddRow("Port:",           y);  y += 24;
      _lblControlFolderValue = AddRow("Control Folder:", y); y += 24;
      _lblDemoDatabaseValue = AddRow("Demo Database:",  y);  y += 24;
      y += 8;

      // Website section
      y = AddSectionHeader("Website Configuration", 4, y);
      _lblSiteNameValue  = AddRow("Site Name:",  y);  y += 24;
      _lblAppPoolValue   = AddRow("App Pool:",   y);  y += 24;
      _lblPathValue      = AddRow("Path:",       y);  y += 24;
      _lblSitePortValue  = AddRow("Port:",       y);  y += 24;
      _lblHostnameValue  = AddRow("Hostname:",   y);  y += 24;
      _lblBindingsValue  = AddRow("Bindings:",   y);  y += 24;
      y += 8;

      // Optional Features section
      y = AddSectionHeader("Optional Features", 5, y);
      // The last section adds no trailing gap.
      _lblMcpGatewayValue = AddRow("MCP Gateway:", y); y += 24;
      _lblMcpPortValue    = AddRow("MCP Port:",    y); y += 24;
    }

    /// <summary>
    /// Adds a divider at y, the title and Edit link 5 pixels below it, and returns the position 26
    /// pixels under the title for the first row.
    /// </summary>
    private int AddSectionHeader(string title, int stepIndex, int y)
    {
      // Divider line above each section
      var divider = new Panel
      {
        Location  = new Point(20, y),
        Size      = new Size(600, 1),
        BackColor = Color.FromArgb(208, 208, 208)
      };
      scrollPanel.Controls.Add(divider);

      int actualY = y + 5;
      var lbl = new Label
      {
        Text = title,
        Location = new Point(20, actualY),
        AutoSize = true,
        Font = UIConstants.CreateBoldFont(11f),
        ForeColor = Color.FromArgb(30, 58, 95)
      };
      scrollPanel.Controls.Add(lbl);

      var link = new LinkLabel
      {
        Text      = "Edit",
        Location  = new Point(540, actualY),
        AutoSize  = true,
        Font      = UIConstants.CreateFont(9f, FontStyle.Regular),
        LinkBehavior = LinkBehavior.HoverUnderline
      };
      // The delegate passes this value to EditRequested, so each link reports its own section's
      // index (2 to 5 in BuildSections).
      int capturedStep = stepIndex;
      link.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e)
      {
        // The event is read once so the null check and the call use the same delegate.
        var handler = EditRequested;
        if (handler != null) handler(capturedStep);
      };
      scrollPanel.Controls.Add(link);

      return actualY + 26;
    }

    /// <summary>
    /// Places a grey key label and an empty value label on the same line and returns the value
    /// label for RefreshSummary to fill.
    /// </summary>
    private Label AddRow(string key, int y)
    {
      var keyLbl = new Label
      {
        Text = key,
        Location = new Point(40, y + 2),
        Size = new Size(130, 20),
        Font = UIConstants.CreateFont(10f, FontStyle.Regular),
        ForeColor = Color.FromArgb(119, 119, 119),
        TextAlign = ContentAlignment.MiddleLeft
      };
      scrollPanel.Controls.Add(keyLbl);

      var valLbl = new Label
      {
        Text = string.Empty,
        Location = new Point(175, y + 2),
        Size = new Size(420, 20),
        Font = UIConstants.CreateFont(10f, FontStyle.Regular),
        ForeColor = Color.FromArgb(34, 34, 34),
        TextAlign = ContentAlignment.MiddleLeft
      };
      scrollPanel.Controls.Add(valLbl);

      return valLbl;
    }

    // ── Refresh ─────────────────────────────────────────────────────────────

    private void RefreshSummary()
    {
      var s = ValraRia.Wizard.InstallerState.Current;
      _lblModeValue.Text = FormatMode(s.Mode);
      _lblDbTypeValue.Text = FormatDbType(s.SelectedDbType);
      _lblDbServerValue.Text      = OrNotSet(s.DbServer);
      _lblDbNameValue.Text        = OrNotSet(s.DbName);
      _lblDbUserValue.Text        = OrNotSet(s.DbUser);
      _lblDbPasswordValue.Text    = MaskPassword(s.DbPassword);
      // SQL Server or a zero port shows "(default)"; e.g. MySQL with 3306 shows "3306", while SQL
      // Server with 1433 still shows "(default)".
      _lblDbPortValue.Text = (s.SelectedDbType == Constants.DBSystemName.MSSQL || s.DbPort == 0) ? "(default)" : s.DbPort.ToString();
      // An empty control folder is shown as C:\PELRIMEX.
      _lblControlFolderValue.Text = !string.IsNullOrEmpty(s.PelrimexControlFolder) ? s.PelrimexControlFolder : "C:\\PELRIMEX";
      _lblDemoDatabaseValue.Text  = s.IncludeDemoDb ? "Yes — install PELRIMEXDemo" : "No — use existing database";
      _lblSiteNameValue.Text      = OrNotSet(s.SiteName);
      _lblAppPoolValue.Text       = OrNotSet(s.AppPoolName);
      _lblPathValue.Text          = OrNotSet(s.SitePath);
      // A zero or negative site port is displayed as "80".
      _lblSitePortValue.Text      = s.SitePort > 0 ? s.SitePort.ToString() : "80";
      _lblHostnameValue.Text      = string.IsNullOrEmpty(s.SiteHostName) ? "(none)" : s.SiteHostName;
      // Only the count is shown, e.g. two entries give "2 binding(s)".
      _lblBindingsValue.Text      = s.SiteBindings.Count == 0 ? "None configured" : s.SiteBindings.Count + " binding(s)";
      _lblMcpGatewayValue.Text    = s.InstallMcpGateway ? "Yes" : "No";
      // The MCP port is shown only when the gateway is to be installed.
      _lblMcpPortValue.Text       = s.InstallMcpGateway ? s.McpGatewayPort.ToString() : "(N/A)";
    }

    // ── Formatting helpers ──────────────────────────────────────────────────

    internal static string FormatMode(ValraRia.Wizard.InstallerState.InstallMode mode)
    {
      // Any mode other than Upgrade or Uninstall is shown as a new installation.
      switch (mode)
      {
        case ValraRia.Wizard.InstallerState.InstallMode.Upgrade:   return "Upgrade";
        case ValraRia.Wizard.InstallerState.InstallMode.Uninstall: return "Uninstall";
        default:                                       return "New Installation";
      }
    }

    internal static string FormatDbType(Constants.DBSystemName dbType)
    {
      // Every type other than MySQL and PostgreSQL, MSSQL included, is shown as SQL Server.
      switch (dbType)
      {
        case Constants.DBSystemName.MySQL:      return "MySQL";
        case Constants.DBSystemName.PostgreSQL: return "PostgreSQL";
        default:                                      return "SQL Server";
      }
    }

    /// <summary>
    /// Null or empty gives "(not set)"; whitespace-only text is shown as it is.
    /// </summary>
    internal static string OrNotSet(string value) =>
      !string.IsNullOrEmpty(value) ? value : "(not set)";

    /// <summary>
    /// One bullet per character, capped at 12, so a 5-character password shows 5 bullets and a
    /// 20-character one shows 12.
    /// </summary>
    internal static string MaskPassword(string password) =>
      !string.IsNullOrEmpty(password) ? new string('●', Math.Min(password.Length, 12)) : "(not set)";

    // ── Form Designer ───────────────────────────────────────────────────────

    private Label lblHeading;
    private Label lblSub;
    /// <summary>
    /// Holds every control created by BuildSections; AutoScroll lets rows below its visible height
    /// be scrolled to.
    /// </summary>
    private Panel scrollPanel;
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
        components.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// scrollPanel is anchored on all four sides, so it resizes with the control while the heading
    /// and subtitle stay fixed above it.
    /// </summary>
    private void InitializeComponent()
    {
      this.lblHeading   = new System.Windows.Forms.Label();
      this.lblSub       = new System.Windows.Forms.Label();
      this.scrollPanel  = new System.Windows.Forms.Panel();
      this.SuspendLayout();
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode       = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor           = System.Drawing.Color.White;
      this.Size                = new System.Drawing.Size(660, 540);
      this.Name                = "ucReview";

      this.lblHeading.AutoSize  = true;
      this.lblHeading.Font      = ValraRia.Wizard.UIConstants.CreateBoldFont(14f);
      this.lblHeading.ForeColor = System.Drawing.Color.FromArgb(30, 58, 95);
      this.lblHeading.Location  = new System.Drawing.Point(20, 15);
      this.lblHeading.Text      = "Review Your Settings";
      this.lblHeading.Name      = "lblHeading";

      this.lblSub.AutoSize  = true;
      this.lblSub.Font      = ValraRia.Wizard.UIConstants.CreateFont(9f, System.Drawing.FontStyle.Regular);
      this.lblSub.ForeColor = System.Drawing.Color.FromArgb(102, 102, 102);
      this.lblSub.Location  = new System.Drawing.Point(20, 45);
      this.lblSub.Text      = "Review your selections before starting the installation.";
      this.lblSub.Name      = "lblSub";

      this.scrollPanel.Location = new System.Drawing.Point(0, 75);
      this.scrollPanel.Size     = new System.Drawing.Size(660, 445);
      this.scrollPanel.Anchor   = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                                   | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
      this.scrollPanel.AutoScroll = true;
      this.scrollPanel.BackColor  = System.Drawing.Color.White;
      this.scrollPanel.Name       = "scrollPanel";

      this.Controls.Add(this.lblHeading);
      this.Controls.Add(this.lblSub);
      this.Controls.Add(this.scrollPanel);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
