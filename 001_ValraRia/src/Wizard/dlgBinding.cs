/*
 * Modal dialog that collects one IIS site binding (protocol, IP address, port, host name and, for
 * https, a certificate) and returns the accepted value through Result with DialogResult.OK. The
 * constructor builds the controls and fills the IP and protocol lists. It then either loads an
 * entry of InstallerState.Current.SiteBindings or selects http, whose change handler sets the
 * default port and hides the SSL panel. On OK the input is validated and compared against the
 * site's other bindings, and an https binding may be adjusted to match its certificate subject;
 * the dialog itself never writes to SiteBindings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

using ValraRia.Model;

namespace ValraRia.Wizard
{
  internal class dlgBinding : Form
  {
    /// <summary>
    /// Set only when OK succeeds; it is null after a cancel or when an adjusted binding is refused
    /// as a duplicate.
    /// </summary>
    public SiteBinding Result { get; private set; }
    /// <summary>
    /// Index of the edited entry in SiteBindings, or null when adding; the duplicate check skips
    /// this index so an edited binding does not conflict with its own stored copy.
    /// </summary>
    private readonly int? _editIndex;

    private System.ComponentModel.IContainer components;
    private ComboBox _cboType;
    private ComboBox _cboIp;
    private TextBox _txtPort;
    private TextBox _txtHostname;
    private Panel _pnlSsl;
    private ComboBox _cboCert;
    private CheckBox _chkShowAll;
    private Button _btnRefresh;
    private Button _btnOk;
    private Button _btnCancel;
    private ToolTip _tip;

    /// <summary>
    /// The order matters: controls exist only after InitializeComponent, and the type list and its
    /// handler must be in place before an existing binding or the default selection is applied.
    /// </summary>
    public dlgBinding(int? existingIndex = null)
    {
      _editIndex = existingIndex;
      InitializeComponent();
      PopulateIpAddresses();
      WireTypeChanged();

      if (existingIndex.HasValue)
      {
        Text = "Edit Binding";
        LoadExisting(InstallerState.Current.SiteBindings[existingIndex.Value]);
      }
      else
      {
        Text = "Add Binding";
        // Moving from no selection to index 0 raises SelectedIndexChanged, which fills the default
        // HTTP port and hides the SSL panel.
        _cboType.SelectedIndex = 0;
      }
    }

    private void PopulateIpAddresses()
    {
      // Index 0 is the display label for "*"; BtnOk_Click and LoadExisting map between the two.
      _cboIp.Items.Add("All Unassigned");
      foreach (var addr in Helper.GetLocalIPAddress())
        _cboIp.Items.Add(addr);
      _cboIp.SelectedIndex = 0;
    }

    /// <summary>
    /// Rebinding DataSource replaces the list and its selection, so callers pass the current
    /// certificate name to select it again.
    /// </summary>
    private void PopulateCertificates(string selectText = null)
    {
      var certs = Helper.GetCertsFromIIS(_chkShowAll.Checked);
      _cboCert.DataSource = certs;
      _cboCert.DisplayMember = "Name";
      _cboCert.ValueMember = "Value";
      if (!string.IsNullOrEmpty(selectText))
        _cboCert.Text = selectText;
    }

    private void LoadExisting(SiteBinding b)
    {
      // Setting the type fires CboType_SelectedIndexChanged, which overwrites the port with the
      // default and, for https, loads certificates, so the stored port and certificate must be
      // applied after this line.
      _cboType.SelectedItem = b.BindingType;
      // A stored "*" is looked up as "All Unassigned"; an address not in the list falls back to
      // index 0.
      int ipIndex = _cboIp.FindStringExact(b.BindingIPAddress == "*" ? "All Unassigned" : b.BindingIPAddress);
      _cboIp.SelectedIndex = ipIndex >= 0 ? ipIndex : 0;
      _txtPort.Text = b.BindingPort.ToString();
      _txtHostname.Text = b.BindingHostName;
      if (b.BindingSSLCertificate != null)
        _cboCert.Text = b.BindingSSLCertificate.Name;
    }

    private void WireTypeChanged()
    {
      _cboType.Items.Clear();
      _cboType.Items.Add("http");
      _cboType.Items.Add("https");
      _cboType.SelectedIndexChanged += CboType_SelectedIndexChanged;
    }

    private void CboType_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Every protocol change resets the port to that protocol's default, discarding a typed
      // value.
      var isHttps = _cboType.SelectedItem?.ToString() == "https";
      _txtPort.Text = (isHttps ? Constants.defaultHttpsPort : Constants.defaultHttpPort).ToString();
      _pnlSsl.Visible = isHttps;
      if (isHttps) PopulateCertificates();
    }

    private void ChkShowAll_CheckedChanged(object sender, EventArgs e)
    {
      PopulateCertificates(_cboCert.Text);
    }

    private void BtnOk_Click(object sender, EventArgs e)
    {
      var portText = _txtPort.Text.Trim();
      // The host name is lower-cased before validation and storage; an empty one skips the host
      // check.
      var hostname = _txtHostname.Text.Trim().ToLower();

      if (!string.IsNullOrEmpty(hostname) && Uri.CheckHostName(hostname) == UriHostNameType.Unknown)
      {
        MessageBox.Show("Invalid host name.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      if (!Helper.IsPort(portText))
      {
        MessageBox.Show("Port must be a number between 1 and 65535.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      var port = int.Parse(portText);
      // "All Unassigned" and a missing selection both become "*".
      var ip = _cboIp.SelectedItem?.ToString() == "All Unassigned" ? "*" : _cboIp.SelectedItem?.ToString() ?? "*";
      var bindingType = _cboType.SelectedItem?.ToString() ?? "http";
      var isHttps = bindingType == "https";
      // An http binding carries no certificate even if one was selected before switching protocol.
      var cert = isHttps ? _cboCert.SelectedItem as Certificate : null;

      var candidate = new SiteBinding
      {
        BindingType = bindingType,
        BindingIPAddress = ip,
        BindingPort = port,
        BindingHostName = hostname,
        BindingSSLCertificate = cert
      };

      if (RefusedAsDuplicate(candidate))
        return;

      Result = candidate;

      // The certificate checks may rewrite Result's host or IP after the duplicate check, so the
      // fixed binding is checked again.
      if (isHttps && cert?.Value != null)
      {
        ValidateCertBinding(cert.Value, Result);
        if (RefusedAsDuplicate(Result))
        {
          // Result is cleared and the dialog stays open, so nothing is returned until a
          // non-conflicting binding is accepted.
          Result = null;
          return;
        }
      }

      DialogResult = DialogResult.OK;
      Close();
    }

    /// <summary>
    /// True, after telling the user, when the binding duplicates another one of the site.
    /// </summary>
    private bool RefusedAsDuplicate(SiteBinding binding)
    {
      if (!HasBindingConflict(InstallerState.Current.SiteBindings, binding, _editIndex))
        return false;
      MessageBox.Show(
        "An IIS binding with the same protocol, IP address, port, and host name already exists.",
        "Validation",
        MessageBoxButtons.OK,
        MessageBoxIcon.Error);
      return true;
    }

    private void ValidateCertBinding(X509Certificate2 x509, SiteBinding binding)
    {
      // Only the text after the first '=' of the subject's distinguished name is compared, e.g.
      // "CN=web01" becomes "web01".
      var subject = x509.SubjectName.Name ?? string.Empty;
      int eq = subject.IndexOf('=');
      if (eq >= 0) subject = subject.Substring(eq + 1);

      var localIps = Helper.GetLocalIPAddress();

      // Only the first matching case below is checked, so at most one prompt appears, and
      // answering No leaves the binding unchanged. A subject equal to the machine name, ignoring
      // case, expects that host name and IP "*".
      if (subject.ToLower() == System.Environment.MachineName.ToLower())
      {
        if (binding.BindingHostName.ToLower() != subject.ToLower() || binding.BindingIPAddress != "*")
        {
          if (MessageBox.Show(
            "The binding IP address and host name are configured incorrectly with the selected certificate. The binding may not work.\n\nDo you want to fix them?",
            "Certificate Mismatch", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
          {
            binding.BindingHostName = subject.ToLower();
            binding.BindingIPAddress = "*";
          }
        }
      }
      else if (binding.BindingHostName.ToLower() != subject.ToLower() && Helper.IsValidDomainNameDNS(subject))
      {
        // A subject that passes IsValidDomainNameDNS and differs from the host name offers to take
        // it as the host name.
        if (MessageBox.Show(
          "The host name is configured incorrectly with the selected certificate. The binding may not work.\n\nDo you want to fix it?",
          "Certificate Mismatch", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
          binding.BindingHostName = subject.ToLower();
      }
      else if (localIps.Contains(subject) && binding.BindingIPAddress != subject)
      {
        // A subject that is one of the local IP addresses offers to bind to that address.
        if (MessageBox.Show(
          "The binding IP address is configured incorrectly with the selected certificate. The binding may not work.\n\nDo you want to fix it?",
          "Certificate Mismatch", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
          binding.BindingIPAddress = subject;
      }
      else if (subject.ToLower() == "localhost" && binding.BindingIPAddress != "*")
      {
        // A localhost subject offers to bind to all unassigned addresses.
        if (MessageBox.Show(
          "The binding IP address is configured incorrectly with the selected certificate. The binding may not work.\n\nDo you want to fix it?",
          "Certificate Mismatch", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
          binding.BindingIPAddress = "*";
      }
    }

    private void BtnCancel_Click(object sender, EventArgs e)
    {
      DialogResult = DialogResult.Cancel;
      Close();
    }

    /// <summary>
    /// Returns true on the first entry, other than editIndex, with the same identity; a null list
    /// or candidate gives false.
    /// </summary>
    internal static bool HasBindingConflict(IList<SiteBinding> bindings, SiteBinding candidate, int? editIndex = null)
    {
      if (bindings == null || candidate == null)
        return false;

      for (int i = 0; i < bindings.Count; i++)
      {
        if (editIndex.HasValue && i == editIndex.Value)
          continue;

        if (HasSameBindingIdentity(bindings[i], candidate))
          return true;
      }

      return false;
    }

    internal static bool HasSameBindingIdentity(SiteBinding left, SiteBinding right)
    {
      if (left == null || right == null)
        return false;

      // Identity is protocol, IP, port and host after normalization, compared ignoring case; the
      // certificate is not compared. For example "HTTP", null IP, port 80 and a blank host equal
      // "http", "*", port 80 and "".
      return string.Equals(NormalizeBindingType(left.BindingType), NormalizeBindingType(right.BindingType), StringComparison.OrdinalIgnoreCase)
        && string.Equals(NormalizeBindingIp(left.BindingIPAddress), NormalizeBindingIp(right.BindingIPAddress), StringComparison.OrdinalIgnoreCase)
        && left.BindingPort == right.BindingPort
        && string.Equals(NormalizeBindingHost(left.BindingHostName), NormalizeBindingHost(right.BindingHostName), StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeBindingType(string bindingType)
    {
      return string.IsNullOrWhiteSpace(bindingType) ? "http" : bindingType.Trim();
    }

    private static string NormalizeBindingIp(string bindingIp)
    {
      // Blank and "All Unassigned" both map to "*", the value BtnOk_Click stores.
      return string.IsNullOrWhiteSpace(bindingIp) || string.Equals(bindingIp, "All Unassigned", StringComparison.OrdinalIgnoreCase)
        ? "*"
        : bindingIp.Trim();
    }

    private static string NormalizeBindingHost(string bindingHost)
    {
      return string.IsNullOrWhiteSpace(bindingHost) ? string.Empty : bindingHost.Trim();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    // ── UI layout ──────────────────────────────────────────────────────────

    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      _tip = new ToolTip(components);
      var pelrimexNavy  = Color.FromArgb(30, 58, 95);
      var font9    = UIConstants.CreateFont(9f, FontStyle.Regular);
      var boldFont = UIConstants.CreateBoldFont(9f);

      // Header panel
      var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = pelrimexNavy };
      var lblTitle  = new Label
      {
        Text      = "IIS Binding",
        Font      = UIConstants.CreateBoldFont(11f),
        ForeColor = Color.White,
        AutoSize  = false,
        Bounds    = new Rectangle(16, 12, 300, 28)
      };
      pnlHeader.Controls.Add(lblTitle);

      // Body
      int lx = 20, cx = 150, w = 250, y = 64, step = 34;

      Controls.Add(MkLabel("Protocol:", lx, y, font9));
      _cboType = new ComboBox { Location = new Point(cx, y - 2), Size = new Size(w, 26), Font = font9, DropDownStyle = ComboBoxStyle.DropDownList };
      _tip.SetToolTip(_cboType, "http for plain HTTP, https for SSL/TLS.");
      Controls.Add(_cboType); y += step;

      Controls.Add(MkLabel("IP Address:", lx, y, font9));
      _cboIp = new ComboBox { Location = new Point(cx, y - 2), Size = new Size(w, 26), Font = font9, DropDownStyle = ComboBoxStyle.DropDownList };
      _tip.SetToolTip(_cboIp, "\"All Unassigned\" binds to every IP on this machine. Pick a specific IP to restrict.");
      Controls.Add(_cboIp); y += step;

      Controls.Add(MkLabel("Port:", lx, y, font9));
      _txtPort = new TextBox { Location = new Point(cx, y - 2), Size = new Size(100, 26), Font = font9 };
      _tip.SetToolTip(_txtPort, "TCP port number (1–65535). Default HTTP: 8081, HTTPS: 443.");
      Controls.Add(_txtPort); y += step;

      Controls.Add(MkLabel("Host Name:", lx, y, font9));
      _txtHostname = new TextBox { Location = new Point(cx, y - 2), Size = new Size(w, 26), Font = font9 };
      _tip.SetToolTip(_txtHostname, "Optional. Leave blank to match all host names. Use a domain name (e.g. app.example.com) for host-header routing.");
      Controls.Add(_txtHostname); y += step + 6;

      // SSL panel
      _pnlSsl = new Panel { Location = new Point(lx, y), Size = new Size(460, 70), Visible = false };
      _pnlSsl.Controls.Add(MkLabel("SSL Certificate:", 0, 6, font9));
      _cboCert = new ComboBox { Location = new Point(130, 4), Size = new Size(220, 26), Font = font9, DropDownStyle = ComboBoxStyle.DropDownList };
      _tip.SetToolTip(_cboCert, "Select the SSL certificate installed on this machine to use for HTTPS.");
      _pnlSsl.Controls.Add(_cboCert);

      _btnRefresh = new Button { Text = "↺", Location = new Point(356, 4), Size = new Size(30, 26), Font = font9, FlatStyle = FlatStyle.System };
      _tip.SetToolTip(_btnRefresh, "Refresh certificate list.");
      _btnRefresh.Click += (s, e) => PopulateCertificates(_cboCert.Text);
      _pnlSsl.Controls.Add(_btnRefresh);

      _chkShowAll = new CheckBox { Text = "Show all certificates", Location = new Point(130, 34), AutoSize = true, Font = font9 };
      _chkShowAll.CheckedChanged += ChkShowAll_CheckedChanged;
      _pnlSsl.Controls.Add(_chkShowAll);

      Controls.Add(_pnlSsl);
      y += 80;

      // Buttons
      _btnOk     = new Button { Text = "OK",     Location = new Point(cx,       y), Size = new Size(90, 30), Font = boldFont, FlatStyle = FlatStyle.System };
      _btnCancel = new Button { Text = "Cancel", Location = new Point(cx + 100, y), Size = new Size(90, 30), Font = font9,    FlatStyle = FlatStyle.System };
      _btnOk.Click     += BtnOk_Click;
      _btnCancel.Click += BtnCancel_Click;
      Controls.Add(_btnOk);
      Controls.Add(_btnCancel);

      Controls.Add(pnlHeader);
      AcceptButton  = _btnOk;
      CancelButton  = _btnCancel;
      ClientSize    = new Size(460, y + 60);
      Font          = font9;
      FormBorderStyle    = FormBorderStyle.FixedDialog;
      MaximizeBox        = false;
      MinimizeBox        = false;
      StartPosition      = FormStartPosition.CenterParent;
      BackColor          = Color.White;
    }

    /// <summary>
    /// The text sits 4 pixels below y while inputs sit 2 above it, lining the label up with its
    /// field.
    /// </summary>
    private static Label MkLabel(string text, int x, int y, Font f) => new Label
    {
      Text      = text,
      Location  = new Point(x, y + 4),
      AutoSize  = true,
      Font      = f,
      ForeColor = Color.FromArgb(51, 51, 51)
    };
  }
}
