using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ValraRia.Headless;
using ValraRia.Model;

namespace ValraRia.Wizard
{
    /// <summary>
    /// Install Mode step: New Installation, Upgrade or Uninstall. Upgrade and Uninstall need an
    /// installed profile in the registry; choosing one of them fills the state from that profile.
    /// </summary>
    public class ucInstallMode : UserControl
    {
        public event EventHandler ModeSelected;

        private RadioButton _rbNew;
        private RadioButton _rbUpgrade;
        private RadioButton _rbUninstall;
        private Label _lblProfile;

        public ucInstallMode()
        {
            BackColor = Color.White;
            Size = new Size(660, 540);
            Name = "ucInstallMode";
            BuildFields();
            LoadProfiles();
        }

        private void BuildFields()
        {
            Controls.Add(new Label { Text = "Installation Mode", AutoSize = true, Font = UIConstants.CreateBoldFont(14f), ForeColor = UIConstants.Primary, Location = new Point(20, 15) });
            Controls.Add(new Label { Text = "Choose what the setup should do on this computer.", AutoSize = true, Font = UIConstants.CreateFont(9f, FontStyle.Regular), ForeColor = Color.FromArgb(102, 102, 102), Location = new Point(20, 45) });

            _rbNew = MakeOption("New Installation", "Install PELRIMEX: create the databases, deploy the website and save the installation profile.", 90);
            _rbUpgrade = MakeOption("Upgrade", "Upgrade the installed PELRIMEX: run the newer database scripts and redeploy the website.", 160);
            _rbUninstall = MakeOption("Uninstall", "Remove the installed PELRIMEX: its databases, website, folders and profile.", 230);

            _lblProfile = new Label { AutoSize = false, Size = new Size(620, 60), Location = new Point(20, 310), Font = UIConstants.CreateFont(9.5f, FontStyle.Regular), ForeColor = Color.FromArgb(85, 85, 85) };
            Controls.Add(_lblProfile);
        }

        private RadioButton MakeOption(string text, string description, int y)
        {
            var option = new RadioButton { Text = text, AutoSize = true, Font = UIConstants.CreateBoldFont(11f), Location = new Point(20, y) };
            option.CheckedChanged += Option_CheckedChanged;
            Controls.Add(option);
            Controls.Add(new Label { Text = description, AutoSize = false, Size = new Size(600, 36), Location = new Point(40, y + 26), Font = UIConstants.CreateFont(9f, FontStyle.Regular), ForeColor = Color.FromArgb(102, 102, 102) });
            return option;
        }

        /// <summary>Reads the installed profiles; without one only New Installation can be chosen.</summary>
        private void LoadProfiles()
        {
            var state = InstallerState.Current;
            state.InstalledProfiles = HeadlessRunner.LoadProfilesFromRegistry();
            bool installed = state.InstalledProfiles.Count > 0;
            _rbUpgrade.Enabled = installed;
            _rbUninstall.Enabled = installed;
            if (installed)
            {
                InstalledProfile profile = state.InstalledProfiles[0];
                _lblProfile.Text = string.Format("Installed: site '{0}' on {1} server {2}, version {3}, installed {4}.",
                    profile.SiteName, profile.SystemDatabaseType, profile.ServerHostName, profile.AppVersion, profile.InstalledDate);
            }
            else
            {
                _lblProfile.Text = "No installed PELRIMEX was found on this computer.";
            }
            _rbNew.Checked = state.Mode == InstallerState.InstallMode.New || !installed;
            _rbUpgrade.Checked = installed && state.Mode == InstallerState.InstallMode.Upgrade;
            _rbUninstall.Checked = installed && state.Mode == InstallerState.InstallMode.Uninstall;
        }

        private void Option_CheckedChanged(object sender, EventArgs e)
        {
            var option = (RadioButton)sender;
            if (!option.Checked)
                return;
            var state = InstallerState.Current;
            state.Mode = option == _rbUpgrade ? InstallerState.InstallMode.Upgrade
                       : option == _rbUninstall ? InstallerState.InstallMode.Uninstall
                       : InstallerState.InstallMode.New;
            if (state.Mode != InstallerState.InstallMode.New && state.InstalledProfiles.Count > 0)
                PrefillStateFromProfile(state.InstalledProfiles[0]);
            ModeSelected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Fills the database and website values of the state from an installed profile.</summary>
        public static void PrefillStateFromProfile(InstalledProfile profile)
        {
            if (profile == null)
                return;
            var state = InstallerState.Current;
            state.SelectedDbType = profile.SystemDatabaseType;
            state.DbServer = profile.ServerHostName ?? string.Empty;
            state.DbPort = profile.Port;
            state.DbName = profile.DatabaseName ?? string.Empty;
            state.DbUser = profile.ServerAdminUser ?? string.Empty;
            state.DbPassword = profile.ServerAdminUserPwd ?? string.Empty;
            state.PelrimexLoginPassword = profile.PELRIMEXLoginPwd ?? string.Empty;
            state.PelrimexControlFolder = profile.LocationPELRIMEXControlFolder ?? string.Empty;
            state.IncludeDemoDb = profile.DemoOnly;
            state.UseStandardBackup = profile.IsSetupDBStandard;
            state.SeparateDbServer = profile.SeparateDbServer;
            state.SiteName = profile.SiteName ?? string.Empty;
        }
    }
}
