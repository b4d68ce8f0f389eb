using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValraRia.Wizard
{
    /// <summary>
    /// Optional Features step: install the MCP Gateway on a port, and (SQL Server upgrades) give
    /// the cross-database signing certificate a new password.
    /// </summary>
    public class ucOptionalComponents : UserControl
    {
        private bool _loading;
        private CheckBox _chkMcp;
        private NumericUpDown _numMcpPort;
        private CheckBox _chkRotate;

        public ucOptionalComponents()
        {
            BackColor = Color.White;
            Size = new Size(660, 540);
            Name = "ucOptionalComponents";

            Controls.Add(new Label { Text = "Optional Features", AutoSize = true, Font = UIConstants.CreateBoldFont(14f), ForeColor = UIConstants.Primary, Location = new Point(20, 15) });
            Controls.Add(new Label { Text = "Choose the extra components to set up.", AutoSize = true, Font = UIConstants.CreateFont(9f, FontStyle.Regular), ForeColor = Color.FromArgb(102, 102, 102), Location = new Point(20, 45) });

            _chkMcp = new CheckBox { Text = "Install the MCP Gateway", AutoSize = true, Font = UIConstants.CreateBoldFont(10.5f), Location = new Point(20, 90) };
            _chkMcp.CheckedChanged += Field_Changed;
            Controls.Add(_chkMcp);
            Controls.Add(new Label { Text = "Gateway port:", AutoSize = true, Font = UIConstants.CreateFont(9.5f, FontStyle.Regular), Location = new Point(40, 124) });
            _numMcpPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 5000, Location = new Point(150, 120), Size = new Size(90, 24) };
            _numMcpPort.ValueChanged += Field_Changed;
            Controls.Add(_numMcpPort);

            _chkRotate = new CheckBox { Text = "Give the SQL Server signing certificate a new password on upgrade", AutoSize = true, Font = UIConstants.CreateBoldFont(10.5f), Location = new Point(20, 180) };
            _chkRotate.CheckedChanged += Field_Changed;
            Controls.Add(_chkRotate);
        }

        public void OnActivated()
        {
            _loading = true;
            var s = InstallerState.Current;
            _chkMcp.Checked = s.InstallMcpGateway;
            _numMcpPort.Value = Math.Min(65535, Math.Max(1, s.McpGatewayPort));
            _numMcpPort.Enabled = s.InstallMcpGateway;
            _chkRotate.Checked = s.RotateMssqlCertPasswordOnUpgrade;
            _chkRotate.Enabled = s.SelectedDbType == Constants.DBSystemName.MSSQL && s.Mode == InstallerState.InstallMode.Upgrade;
            _loading = false;
        }

        private void Field_Changed(object sender, EventArgs e)
        {
            if (_loading)
                return;
            var s = InstallerState.Current;
            s.InstallMcpGateway = _chkMcp.Checked;
            s.McpGatewayPort = (int)_numMcpPort.Value;
            s.RotateMssqlCertPasswordOnUpgrade = _chkRotate.Checked && _chkRotate.Enabled;
            _numMcpPort.Enabled = _chkMcp.Checked;
        }
    }
}
