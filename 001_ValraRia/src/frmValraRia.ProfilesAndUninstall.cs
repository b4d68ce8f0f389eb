/*
 * Stores, reloads and removes installer profiles for the main form, and handles a few form events.
 * SaveToProfile reads the fields of whichever database type cboDbType selects and writes them as
 * the only profile subkey under HKLM\Software\ValraRia. UpdateProfile rewrites an existing profile
 * subkey, and LoadProfileToInstaller fills the controls back from a profile and reads the site
 * path, pool, bindings and SSL flags from IIS. UninstallAppOnProfile picks one of three database
 * routines, each ending with registry removal, and then removes the IIS site, its web folder and
 * the control folder. The form's data access fields, siteBindings, SSLRequire, ClientSSLFlag and
 * the _original* fields carry state between these methods, and failures are reported through
 * UpdateLogs.
 */
using ValraRia.DataAccess;
using ValraRia.Helpers;
using ValraRia.Model;
using ValraRia.Properties;
using MetroFramework.Forms;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using CheckBox = System.Windows.Forms.CheckBox;
using ListBox = System.Windows.Forms.ListBox;
using TabPage = System.Windows.Forms.TabPage;
using TextBox = System.Windows.Forms.TextBox;

namespace ValraRia
{
    public partial class frmValraRia : MetroForm, IUserNotifier, IDataAccess
    {
        /// <summary>
        /// _showLogs holds the state, and the button text names the action the next click will
        /// take, so "Hide Logs" shows while the pane is visible.
        /// </summary>
        private void btnShowHideLog_Click(object sender, EventArgs e)
        {
            if (!_showLogs)
            {
                _showLogs = true;
                btnShowHideLog.Text = "Hide Logs";
                txtLogs.Visible = true;
                txtLogs.Show();
            }
            else
            {
                _showLogs = false;
                btnShowHideLog.Text = "Show Logs";
                txtLogs.Visible = false;
                txtLogs.Hide();
            }
        }

        /// <summary>
        /// Builds an InstalledProfile from the selected database type's controls and writes it to
        /// the registry. Any exception, such as bad port text or a registry access error, is logged
        /// as serialized JSON and nothing more happens, so the caller gets no sign that the save
        /// failed.
        /// </summary>
        private void SaveToProfile()
        {
            try
            {
                InstalledProfile profile = new InstalledProfile();
                // The random five-character suffix gives names such as InstalledProfile_ab3xZ, and
                // the same name is stored as UniqueProfileName so UpdateProfile and profile
                // removal can find the subkey again.
                string profileName = string.Format("InstalledProfile_{0}", Helper.RandomString(5));
                profile.UniqueProfileName = profileName;
                // A value matching none of the three cases skips the switch, and the database
                // fields keep whatever the new InstalledProfile holds.
                Constants.DBSystemName dbType = ((Constants.DBSystemName)cboDbType.SelectedValue);

                switch (dbType)
                {
                    // The SQL Server tab has no port field, so Port is not assigned here and is
                    // saved with the new profile's value.
                    case Constants.DBSystemName.MSSQL:
                        profile.SystemDatabaseType = Constants.DBSystemName.MSSQL;
                        profile.ServerHostName = txtSQLServer.Text.Trim();
                        profile.ServerAdminUser = txtSQLServerAdmin.Text.Trim();
                        profile.ServerAdminUserPwd = txtPasswordSQLServerAdmin.Text.Trim();
                        // A demo-only install or an empty selection stores an empty database name,
                        // and the MySQL and PostgreSQL cases follow the same rule.
                        profile.DatabaseName = !cbDemo.Checked && cbDatabaseName.SelectedValue != null ? cbDatabaseName.SelectedValue.ToString() : string.Empty;
                        profile.DemoOnly = cbDemo.Checked;
                        profile.LocationPELRIMEXControlFolder = txtPELRIMEXControlFolder.Text.Trim();
                        profile.PELRIMEXLoginPwd = txtPasswordPELRIMEXLogin.Text.Trim();
                        // IsSetupDBStandard and SeparateDbServer are read only in this case, and
                        // the other two cases leave them as the new profile holds them.
                        profile.IsSetupDBStandard = rbUseStdBkp.Checked;
                        profile.SeparateDbServer = cbSeparateDbServer.Checked;
                        profile.SeparateDbServerLocation = txtSeparateDbLocation.Text;


                        break;
                    case Constants.DBSystemName.MySQL:
                        profile.SystemDatabaseType = Constants.DBSystemName.MySQL;
                        profile.ServerHostName = txtMySQLHostName.Text.Trim();
                        // int.Parse throws on empty or non-numeric port text. The outer catch then
                        // logs it, and no registry value is written because every write comes
                        // after the switch.
                        profile.Port = int.Parse(txtMySQLPort.Text);
                        profile.ServerAdminUser = txtMySQLUserName.Text.Trim();
                        profile.ServerAdminUserPwd = txtMySQLPass.Text.Trim();
                        profile.DatabaseName = !cbMySQLDemoOnly.Checked && cbbMySQLDatabase.SelectedValue != null ? cbbMySQLDatabase.SelectedValue.ToString() : string.Empty;
                        profile.DemoOnly = cbMySQLDemoOnly.Checked;
                        profile.LocationPELRIMEXControlFolder = txtMySQLControlFolder.Text.Trim();
                        profile.PELRIMEXLoginPwd = txtMySQLEQQLoginPass.Text.Trim();
                        profile.SeparateDbServerLocation = string.Empty;
                        break;
                    case Constants.DBSystemName.PostgreSQL:
                        profile.SystemDatabaseType = Constants.DBSystemName.PostgreSQL;
                        profile.ServerHostName = txtPostgreServer.Text;
                        profile.Port = int.Parse(txtPostgrePort.Text);
                        profile.ServerAdminUser = txtPostgreUser.Text;
                        profile.ServerAdminUserPwd = txtPostgrePassword.Text;
                        // Only the text between the first and second dot is kept, for example
                        // "abc.mydb " gives "mydb". A value with no dot makes the [1] index throw,
                        // and the save is abandoned through the outer catch.
                        profile.DatabaseName = !cbPostgreSQLDemoOnly.Checked && cbbPostgreSQLDatabase.SelectedValue != null ? cbbPostgreSQLDatabase.SelectedValue.ToString().Split('.')[1].Trim() : string.Empty;
                        profile.DemoOnly = cbPostgreSQLDemoOnly.Checked;
                        profile.LocationPELRIMEXControlFolder = txtPostgreControlFolder.Text.Trim();
                        profile.PELRIMEXLoginPwd = txtPostgrePELRIMEXLoginPass.Text.Trim();
                        profile.SeparateDbServerLocation = string.Empty;
                        break;
                }

                profile.SiteName = txtSiteName.Text.Trim();
                // The dash-separated parts become a display version, for example "3-2-105" gives
                // "3.2 Build 105". Empty parts are dropped, so "3--2-105" gives the same result,
                // and any count other than three parts falls back to "1.0".
                string[] versionSplit = _latestInstalledVersion.Split(new[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
                string appBuildVersion = "1.0";
                if (versionSplit.Length == 3)
                {
                    appBuildVersion = string.Format("{0}.{1} Build {2}", versionSplit[0], versionSplit[1], versionSplit[2]);
                }

                profile.AppVersion = appBuildVersion;
                // Stored as text in the current culture's date format.
                profile.InstalledDate = DateTime.Now.ToString();
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software", true);
                // Every existing subkey under ValraRia is deleted before the new profile is
                // written, so at most one profile remains after a save. A subkey that fails to
                // delete is logged and left in place.
                regKey.CreateSubKey("ValraRia", RegistryKeyPermissionCheck.Default);
                // The ValraRia key is reopened with write access, which the delete loop and the
                // CreateSubKey call below need.
                regKey = regKey.OpenSubKey("ValraRia", true);
                foreach (var name in regKey.GetSubKeyNames())
                {
                    try
                    {
                        // DeleteSubKey throws on a subkey that has child subkeys, and that case
                        // ends up in the catch below. With throwOnMissingSubKey false, a name that
                        // is already gone is ignored.
                        regKey.DeleteSubKey(name, false);
                    }
                    catch (Exception ex)
                    {
                        UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                    }
                }

                // regKey now points at the new profile subkey, so every SetValue below writes into
                // it.
                regKey = regKey.CreateSubKey(profileName);                

                // The enum is not an int, so SetValue stores it as its name in a string value such
                // as "MSSQL". Port, an int, becomes a DWORD, and the bool flags are stored as the
                // strings "True" or "False".
                regKey.SetValue("SystemDatabaseType", profile.SystemDatabaseType);
                regKey.SetValue("Port", profile.Port);
                regKey.SetValue("ServerHostName", profile.ServerHostName ?? string.Empty);
                regKey.SetValue("ServerAdminUser", profile.ServerAdminUser ?? string.Empty);
                // The ...Encrypted properties are written, not ServerAdminUserPwd and
                // PELRIMEXLoginPwd as assigned from the text boxes. Each string is coalesced to
                // empty because SetValue rejects null.
                regKey.SetValue("ServerAdminUserPwdEncrypted", profile.ServerAdminUserPwdEncrypted ?? string.Empty);
                regKey.SetValue("DatabaseName", profile.DatabaseName ?? string.Empty);
                regKey.SetValue("DemoOnly", profile.DemoOnly);
                regKey.SetValue("LocationPELRIMEXControlFolder", profile.LocationPELRIMEXControlFolder ?? string.Empty);
                regKey.SetValue("SiteName", profile.SiteName ?? string.Empty);
                regKey.SetValue("InstalledDate", profile.InstalledDate ?? string.Empty);
                regKey.SetValue("AppVersion", profile.AppVersion ?? string.Empty);
                regKey.SetValue("IsSetupDBStandard", profile.IsSetupDBStandard);
                regKey.SetValue("PELRIMEXLoginPwdEncrypted", profile.PELRIMEXLoginPwdEncrypted ?? string.Empty);
                regKey.SetValue("SeparateDbServer", profile.SeparateDbServer);
                regKey.SetValue("SeparateDbServerLocation", profile.SeparateDbServerLocation ?? string.Empty);
            }
            catch(Exception ex)
            {
                // Only the serialized exception is logged, and no dialog is shown.
                UpdateLogs(new Log("SaveToProfile() Error", LogType.Error, JsonConvert.SerializeObject(ex)));
            }

        }

        /// <summary>
        /// Save profile's values to profile in registry.
        /// </summary>
        /// <param name="profile"></param>
        public void UpdateProfile(InstalledProfile profile)
        {
            // Works only on an existing subkey named by profile.UniqueProfileName. OpenSubKey
            // returns null when that subkey is missing, so the first SetValue throws and the
            // failure is only logged.
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software", true);
                // Makes sure the ValraRia parent exists before it is opened, and the key this
                // returns is not used.
                regKey.CreateSubKey("ValraRia", RegistryKeyPermissionCheck.Default);
                regKey = regKey.OpenSubKey("ValraRia", true);
                regKey = regKey.OpenSubKey(profile.UniqueProfileName, true);
                // Unlike SaveToProfile, strings are not coalesced here, so a null property makes
                // SetValue throw and the values after it keep their old contents.
                // SystemDatabaseType, SeparateDbServer and SeparateDbServerLocation are not
                // rewritten by this method.
                regKey.SetValue("ServerHostName", profile.ServerHostName);
                regKey.SetValue("Port", profile.Port);
                regKey.SetValue("ServerAdminUser", profile.ServerAdminUser);
                regKey.SetValue("ServerAdminUserPwdEncrypted", profile.ServerAdminUserPwdEncrypted);
                regKey.SetValue("DatabaseName", profile.DatabaseName);
                regKey.SetValue("DemoOnly", profile.DemoOnly);
                regKey.SetValue("LocationPELRIMEXControlFolder", profile.LocationPELRIMEXControlFolder);
                regKey.SetValue("SiteName", profile.SiteName);
                regKey.SetValue("InstalledDate", profile.InstalledDate);
                regKey.SetValue("AppVersion", profile.AppVersion);
                regKey.SetValue("IsSetupDBStandard", profile.IsSetupDBStandard);
                regKey.SetValue("PELRIMEXLoginPwdEncrypted", profile.PELRIMEXLoginPwdEncrypted);
            }
            catch (Exception ex)
            {
                UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
            }
        }
       
        /// <summary>
        /// Used when upgrading to load exiting profile's values and set to controls.
        /// </summary>
        /// <param name="profile"></param>
        public void LoadProfileToInstaller(InstalledProfile profile)
        {
            // Fills the install controls from a saved profile in this order: database type, that
            // type's fields, site name, then the IIS path, pool, bindings and SSL flags, then the
            // first tab. An exception at any step skips the rest, logs the stack trace and shows
            // the message in a dialog.
            try
            {
                // Set first, so the combo shows the profile's database type before that type's
                // controls are filled.
                cboDbType.SelectedValue = profile.SystemDatabaseType;

                switch (profile.SystemDatabaseType)
                {
                    case Constants.DBSystemName.MSSQL:
                        txtSQLServer.Text = profile.ServerHostName;
                        txtSQLServerAdmin.Text = profile.ServerAdminUser;
                        txtPasswordSQLServerAdmin.Text = profile.ServerAdminUserPwd;
                        cbDemo.Checked = profile.DemoOnly;

                        // The database list is loaded before SelectedValue is assigned, so the
                        // saved name can match a loaded item. Demo-only profiles skip the list.
                        if (!profile.DemoOnly)
                        {
                            LoadAllDatabaseName();
                            cbDatabaseName.SelectedValue = profile.DatabaseName;
                        }

                        CheckSQLServerConnection(true);

                        // The password and its confirmation box get the same value, so the two
                        // fields agree.
                        txtPasswordPELRIMEXLogin.Text = profile.PELRIMEXLoginPwd;
                        txtRepasswordPELRIMEXLogin.Text = profile.PELRIMEXLoginPwd;
                        txtPELRIMEXControlFolder.Text = profile.LocationPELRIMEXControlFolder;
                        // The loaded control folder is kept apart from the text box, which the
                        // user can still edit.
                        _originalPELRIMEXControlFolderRoot = profile.LocationPELRIMEXControlFolder;
                        // Only rbUseScript is assigned, to the inverse of the saved flag, while
                        // SaveToProfile reads rbUseStdBkp.
                        rbUseScript.Checked = !profile.IsSetupDBStandard;
                        cbSeparateDbServer.Checked = profile.SeparateDbServer;
                        txtSeparateDbLocation.Text = profile.SeparateDbServerLocation;
                        break;
                    case Constants.DBSystemName.MySQL:
                        txtMySQLHostName.Text = profile.ServerHostName;
                        txtMySQLPort.Text = profile.Port.ToString();
                        txtMySQLUserName.Text = profile.ServerAdminUser;
                        txtMySQLPass.Text = profile.ServerAdminUserPwd;

                        if (!profile.DemoOnly)
                        {
                            LoadAllMySQLDatabaseName();
                            cbbMySQLDatabase.SelectedValue = profile.DatabaseName;
                        }

                        // Unlike the SQL Server case, the demo checkbox is set after the list load
                        // and the connection check.
                        CheckMySQLConnection(true);

                        cbMySQLDemoOnly.Checked = profile.DemoOnly;
                        txtMySQLControlFolder.Text = profile.LocationPELRIMEXControlFolder;
                        _originalPELRIMEXControlFolderRoot = profile.LocationPELRIMEXControlFolder;
                        txtMySQLEQQLoginPass.Text = profile.PELRIMEXLoginPwd;
                        txtMySQLEQQLoginConfirmPass.Text = profile.PELRIMEXLoginPwd;
                        break;
                    case Constants.DBSystemName.PostgreSQL:
                        txtPostgreServer.Text = profile.ServerHostName;
                        txtPostgrePort.Text = profile.Port.ToString();
                        txtPostgreUser.Text = profile.ServerAdminUser;
                        txtPostgrePassword.Text = profile.ServerAdminUserPwd;

                        if (!profile.DemoOnly)
                        {
                            LoadAllPostgreSQLDatabaseName();
                            cbbPostgreSQLDatabase.SelectedValue = profile.DatabaseName;
                        }

                        CheckPostgreSQLConnection(true);

                        cbPostgreSQLDemoOnly.Checked = profile.DemoOnly;
                        txtPostgreControlFolder.Text = profile.LocationPELRIMEXControlFolder;
                        _originalPELRIMEXControlFolderRoot = profile.LocationPELRIMEXControlFolder;
                        txtPostgrePELRIMEXLoginPass.Text = profile.PELRIMEXLoginPwd;
                        txtPostgrePELRIMEXLoginConfirmPass.Text = profile.PELRIMEXLoginPwd;
                        break;
                }

                txtSiteName.Text = profile.SiteName;
                using (var iisManager = new ServerManager())
                {
                    // The Sites indexer returns null for an unknown name. In that case the path,
                    // pool, bindings and SSL properties are left untouched.
                    Site site = iisManager.Sites[profile.SiteName];
                    if (site != null)
                    {
                        // The first application's root directory is used as the site path. Its
                        // parent folder is shown as the web site folder, for example
                        // C:\inetpub\PELRIMEXWeb gives C:\inetpub.
                        string sitePath = site.Applications[0].VirtualDirectories["/"].PhysicalPath;
                        // The full site path is kept in a field while the text box shows only its
                        // parent.
                        _originalWebSitePath = sitePath;
                        txtPathWebSiteFolder.Text = Directory.GetParent(sitePath).FullName;
                        // Only the first application's pool is selected.
                        string appPool = site.Applications[0].ApplicationPoolName;
                        cbApplicationPool.SelectedValue = appPool;
                        // A fresh list replaces any earlier one, so loading twice does not
                        // duplicate bindings.
                        siteBindings = new BindingList<SiteBinding>();
                        foreach (Microsoft.Web.Administration.Binding b in site.Bindings)
                        {
                            try
                            {
                                var binding = new SiteBinding()
                                {
                                    BindingIPAddress = b.EndPoint.Address.ToString() == "0.0.0.0" ? "*" : b.EndPoint.Address.ToString(),
                                    BindingPort = b.EndPoint.Port,
                                    BindingType = b.Protocol,
                                    BindingHostName = b.Host
                                };

                                // Load certificate to binding if any.
                                if (binding.BindingType == "https")
                                {
                                    if (!string.IsNullOrEmpty(b.CertificateStoreName))
                                    {
                                        // The store named on the binding is opened read-only in
                                        // the local machine location.
                                        X509Store store = new X509Store(b.CertificateStoreName, StoreLocation.LocalMachine);

                                        store.Open(OpenFlags.ReadOnly);
                                        StringBuilder sb = new StringBuilder();
                                        // Each hash byte becomes two uppercase hex digits, which
                                        // is the thumbprint string form that Find matches against.
                                        foreach (byte bc in b.CertificateHash)
                                        {
                                            sb.AppendFormat("{0:X2}", bc);
                                        }

                                        // With validOnly false, an expired certificate or one that
                                        // fails chain validation is still found.
                                        X509Certificate2Collection cert = store.Certificates.Find(X509FindType.FindByThumbprint,
                                            sb.ToString(), false);
                                        if (cert.Count > 0)
                                        {
                                            // The name is the friendly name if there is one.
                                            // Otherwise it is the issuer name with a leading "CN="
                                            // dropped, for example "CN=Test CA" gives "Test CA",
                                            // while "O=Org, CN=Test CA" is kept whole. Only the
                                            // first match is used.
                                            Model.Certificate selectedCertificate = new Model.Certificate()
                                            {
                                                Name = string.IsNullOrEmpty(cert[0].FriendlyName) ? (cert[0].IssuerName.Name.IndexOf("CN=") == 0 ? cert[0].IssuerName.Name.Substring(3) : cert[0].IssuerName.Name) : cert[0].FriendlyName,
                                                Value = cert[0]
                                            };
                                            binding.BindingSSLCertificate = selectedCertificate;
                                        }
                                    }
                                }

                                siteBindings.Add(binding);
                            }
                            catch (Exception ex)
                            {
                                UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                            }
                        }

                        // Called once, after every binding has been collected.
                        LoadBindingList();
                        // Reads sslFlags for the site's location in applicationHost.config. A
                        // missing attribute means no SSL requirement.
                        ConfigurationAttribute sslFlag = iisManager.GetApplicationHostConfiguration().GetSection("system.webServer/security/access", profile.SiteName).Attributes["sslFlags"];
                        if (sslFlag == null)
                        {
                            SSLRequire = false;
                            ClientSSLFlag = string.Empty;
                        }
                        else
                        {
                            int flagVal =0 ;
                            // A value that does not parse as an integer is treated like a missing
                            // attribute.
                            if (int.TryParse(sslFlag.Value.ToString(), out flagVal))
                            {
                                // In IIS, Ssl is 0x8, SslNegotiateCert is 0x20 and SslRequireCert
                                // is 0x40. Only three exact values count: 8 requires SSL with no
                                // client certificate, 40 negotiates one and 104 requires one. Any
                                // other value clears SSLRequire, such as 0, 32, or 264 with the
                                // Ssl128 bit.
                                switch (flagVal)
                                {
                                    case 0x00000008:
                                        SSLRequire = true;
                                        ClientSSLFlag = string.Empty;
                                        break;
                                    case 0x00000008 | 0x00000020:
                                        SSLRequire = true;
                                        ClientSSLFlag = "SslNegotiateCert";
                                        break;
                                    case 0x00000008 | 0x00000020 | 0x00000040:
                                        SSLRequire = true;
                                        ClientSSLFlag = "SslRequireCert";
                                        break;
                                    default:
                                        SSLRequire = false;
                                        ClientSSLFlag = string.Empty;
                                        break;
                                }
                            }
                            else
                            {
                                SSLRequire = false;
                                ClientSSLFlag = string.Empty;
                            }
                        }
                    }
                }

                // Reached only when no earlier step threw.
                tabPELRIMEX.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // The log keeps the stack trace and the dialog shows the message, so both are
                // needed to see the whole failure.
                UpdateLogs(new Log("Loading installed profile failed.", LogType.Error, ex.StackTrace));
                Helper.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
            }
        }

        /// <summary>
        /// Uninstalls one profile in this order: database cleanup with registry removal, the IIS
        /// site and its folder, the control folder, then a success message. Cancelling at the
        /// database step skips everything after it, and any other exception stops at the step that
        /// threw and shows an error. Either way "Done uninstalling." is logged, and with
        /// closeWhenDone true the form closes.
        /// </summary>
        public void UninstallAppOnProfile(InstalledProfile profile, bool closeWhenDone = true)
        {            
            UpdateLogs(new Log("Unistalling..."));
            try
            {
                // A type outside these three runs no database step, and the registry profile is
                // then left in place.
                if (profile.SystemDatabaseType == Constants.DBSystemName.MSSQL)
                {
                    UninstallEQQSQLServer(profile);
                }
                else if (profile.SystemDatabaseType == Constants.DBSystemName.MySQL)
                {
                    UninstallPELRIMEXMySQL(profile);
                }
                else if (profile.SystemDatabaseType == Constants.DBSystemName.PostgreSQL)
                {
                    UninstallPELRIMEXPostgreSQL(profile);
                }

                using (var iisManager = new ServerManager())
                {
                    Site site = iisManager.Sites[profile.SiteName];
                    if (site != null)
                    {
                        // Drop website ValraRia
                        UpdateLogs(new Log("Removing website from IIS..."));
                        // The physical path is read before RemoveWebsite, so the folder can still
                        // be found after the site is gone from IIS.
                        string sitePath1 = site.Applications[0].VirtualDirectories["/"].PhysicalPath;
                        // When RemoveWebsite reports that the application pool was removed along
                        // with the site, the form's pool selection is set to "None".
                        if (_common.RemoveWebsite(profile.SiteName, true) == WebsiteRemovalResult.AppPoolRemoved)
                            SetApplicationPool("None");
                        UpdateLogs(new Log("Done removing website from IIS."));

                        // Delete directory PELRIMEXWeb                
                        if (Directory.Exists(sitePath1))
                        {
                            UpdateLogs(new Log("Deleting web folder..."));
                            // A folder that cannot be deleted is logged and reported, and the
                            // uninstall goes on to the control folder.
                            try
                            {
                                Helper.CheckAndKill(Path.Combine(sitePath1, @"bin\rlmez1203.dll"));
                                Directory.Delete(sitePath1, true);
                            }
                            catch (Exception ex)
                            {
                                UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                                Helper.ShowMessage(string.Format(Resources.I029_PELRIMEXFormUninstallRemoveFilesFailed, sitePath1),
                                    Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Information, this, true);
                            }
                            UpdateLogs(new Log("Done deleting web folder."));
                        }
                    }
                }

                // Delete directory PELRIMEXControl                
                string pelrimexControlFolder = Path.Combine(profile.LocationPELRIMEXControlFolder, "PELRIMEXControl");
                // The folder is the profile location plus "PELRIMEXControl", for example D:\Data
                // gives D:\Data\PELRIMEXControl. A null location makes Path.Combine throw, which
                // ends the uninstall in the general catch after the site is already gone.
                if (Directory.Exists(pelrimexControlFolder))
                {
                    bool doDelete = false;
                    // With more than one entry in installedProfiles the user is asked first. With
                    // one entry or none, the folder is deleted without asking.
                    if (installedProfiles.Count > 1)
                    {
                        if (Helper.ShowMessage(string.Format(Resources.I030_PELRIMEXFormUninstallRemovePELRIMEXControlFolder, pelrimexControlFolder), "Uninstall PELRIMEX Application",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, this, true) == DialogResult.Yes)
                        {
                            doDelete = true;
                        }
                    }
                    else
                    {
                        doDelete = true;
                    }

                    // A "No" answer keeps the folder, and the uninstall still ends with the
                    // success message.
                    if (doDelete)
                    {
                        UpdateLogs(new Log("Deleting PELRIMEXControl folder..."));
                        try
                        {
                            Directory.Delete(pelrimexControlFolder, true);
                        }
                        catch (Exception ex)
                        {
                            UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                            Helper.ShowMessage(string.Format(Resources.I031_PELRIMEXFormUninstallRemovePELRIMEXControlFolderFailed,
                                pelrimexControlFolder),
                                Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Information, this, true);
                        }
                        UpdateLogs(new Log("Done deleting PELRIMEXControl folder."));
                    }
                }

                // Shown even when a folder delete failed, because those failures are caught
                // locally.
                Helper.ShowMessage(Resources.I008_UninstallSuccess, Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Information, this, true);
            }
            catch (OperationCanceledException)
            {
                // Raised when the user declines to continue after a failed database connection
                // check, and no error dialog follows.
                UpdateLogs(new Log("Uninstalling cancelled."));
            }
            catch (Exception ex)
            {
                UpdateLogs(new Log("Uninstalling failed.", LogType.Error, ex.StackTrace));
                Helper.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Hand, this, true);
            }
            // Logged after success, cancel and failure alike.
            UpdateLogs(new Log("Done uninstalling."));

            // The form closes after a cancel or a failure too, not only after success.
            if (closeWhenDone)
            {
                Close();
            }
        }

        /// <summary>
        /// Removes the SQL Server objects and then the registry profile. connectSuccess becomes
        /// true only when the connection check fails and the user chooses to continue, and the
        /// cleanup block runs only when it stays false, that is when the check succeeded. A server
        /// that cannot be reached therefore skips all database work, and only the registry entry is
        /// removed.
        /// </summary>
        private void UninstallEQQSQLServer(InstalledProfile profile)
        {
            // A demo-only profile is checked against the PELRIMEXDemo database, and any other
            // profile against its saved database name.
            var connectSuccess = false;
            // Check connect to SQL Server
            if (!CheckSQLServerConnection(false, profile.ServerHostName, profile.DemoOnly ? "PELRIMEXDemo" : profile.DatabaseName,
            profile.ServerAdminUser, profile.ServerAdminUserPwd))
            {
                if (Helper.ShowMessage(Resources.I028_PELRIMEXFormUninstallConnectDBFailed,
                        Resources.Title_Common, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, this, true) ==
                    DialogResult.No)
                {
                    // Throwing here also skips the registry removal, and the caller stops before
                    // removing the website and the folders.
                    throw new OperationCanceledException(); // Cancel uninstall
                }
                connectSuccess = true;
            }

            if (!connectSuccess)
            {
                var serverName = profile.ServerHostName;
                var sqlServerAdmin = profile.ServerAdminUser;
                var sqlServerAdminPassw = profile.ServerAdminUserPwd;

                // The admin connection targets master. _da is replaced, so any later use of _da on
                // the form goes through this connection.
                var adminConnString1 = Helper.GetConnectionString(serverName, "master", sqlServerAdmin, sqlServerAdminPassw, 60);
                var uninstallScriptFolder = _common.MakeValidUninstallScriptFolderPath(Constants.DBSystemName.MSSQL);

                this._da = new SQLServerDataAccess(adminConnString1, this, true);
                UpdateLogs(new Log("Executing SQL scripts to uninstall..."));
                // The steps run in order: the uninstall scripts, the EQQuery database,
                // PELRIMEXDemo with the PELRIMEXLogin user, then the user and certificate in the
                // client database. An exception in any step propagates, which skips the later
                // steps and the registry removal.
                this._installationSQLServer.ExecuteScriptsToUninstall(this._da, uninstallScriptFolder);
                UpdateLogs(new Log("Done executing SQL scripts to uninstall."));

                UpdateLogs(new Log("Dropping EQQuery database..."));
                this._da.DropEQQueryDatabase();
                UpdateLogs(new Log("Done dropping EQQuery database."));

                UpdateLogs(new Log("Dropping database PELRIMEXDemo and PELRIMEXLogin user..."));
                this._da.DropDatabaseAndPELRIMEXLoginUser();
                UpdateLogs(new Log("Done dropping database PELRIMEXDemo and PELRIMEXLogin user."));

                UpdateLogs(new Log("Dropping user and certificate on client database..."));
                this._da.DropUserAndCertOnClientDb();
                UpdateLogs(new Log("Done dropping user and certificate on client database."));
            }

            // Delete profile in Registry
            UpdateLogs(new Log("Removing installer profile in registry..."));
            // Reached both after the cleanup and when the user chose to continue without a
            // connection.
            _common.RemoveProfile(profile.UniqueProfileName);
            UpdateLogs(new Log("Done removing installer profile in registry."));
        }

        /// <summary>
        /// Follows the SQL Server routine's flow for MySQL: a connection check that includes the
        /// profile's port, the same connectSuccess logic, one script run through _mysqlDa, then
        /// registry removal.
        /// </summary>
        private void UninstallPELRIMEXMySQL(InstalledProfile profile)
        {
            // A demo-only profile is checked against PELRIMEXDemo, and any other profile against
            // its saved database name.
            bool connectSuccess = false;
            // Check connect to MySQL Server
            if (!CheckMySQLConnection(false, profile.ServerHostName, profile.Port.ToString(), profile.DemoOnly ? "PELRIMEXDemo" : profile.DatabaseName,
                               profile.ServerAdminUser, profile.ServerAdminUserPwd))
            {
                if (Helper.ShowMessage(Resources.I028_PELRIMEXFormUninstallConnectDBFailed,
                        Resources.Title_Common, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, this, true) ==
                    DialogResult.No)
                {
                    throw new OperationCanceledException(); // Cancel uninstall
                }
                connectSuccess = true;
            }

            if (!connectSuccess)
            {
                // Create the _mysqlDa if not existing
                if (_mysqlDa == null)
                {
                    // The host, port and credentials come from the profile. An existing _mysqlDa
                    // is reused as it is.
                    string connString =  Helper.GetMySQLConnectionString(profile.ServerHostName, profile.Port.ToString(), "sys", profile.ServerAdminUser, profile.ServerAdminUserPwd);
                    // The connection string targets the "sys" database.
                    _mysqlDa = new MySQLDataAccess(connString, this, true);
                }

                var uninstallScriptFolder = _common.MakeValidUninstallScriptFolderPath(Constants.DBSystemName.MySQL);
                UpdateLogs(new Log("Executing SQL scripts to uninstall..."));
                // The profile's host name is passed to the script runner along with the data
                // access object and the script folder.
                this._installationMySQL.ExecuteMySQLScriptsToUninstall(this._mysqlDa, uninstallScriptFolder, profile.ServerHostName);
                UpdateLogs(new Log("Done executing SQL scripts to uninstall."));
            }

            UpdateLogs(new Log("Removing installer profile in registry..."));
            _common.RemoveProfile(profile.UniqueProfileName);
            UpdateLogs(new Log("Done removing installer profile in registry."));
        }

        /// <summary>
        /// Follows the same flow for PostgreSQL. It differs in building the mapped models first and
        /// in passing the PostgreSQL model, the profile and the connection string to the script
        /// runner.
        /// </summary>
        private void UninstallPELRIMEXPostgreSQL(InstalledProfile profile)
        {
            bool connectSuccess = false;

            // Check connect to PostgreSQL Server
            var models = MappingValraRiaModels();
            // models is built before the check, so it is computed even when the user then cancels
            // or the cleanup block is skipped.
            if (!CheckPostgreSQLConnection(
                    false, 
                    profile.ServerHostName, 
                    profile.Port.ToString(), 
                    profile.DemoOnly? "PELRIMEXDemo":profile.DatabaseName, 
                    profile.ServerAdminUser, 
                    profile.ServerAdminUserPwd))
            {
                if (Helper.ShowMessage(Resources.I028_PELRIMEXFormUninstallConnectDBFailed,
                        Resources.Title_Common, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, this, true) ==
                    DialogResult.No)
                {
                    throw new OperationCanceledException(); // Cancel uninstall
                }
                connectSuccess = true;
            }

            if (!connectSuccess)
            {
                // The host, port, user and password come from the profile. An existing
                // _postgreSQLDa keeps its own connection, and only connectionString is passed on
                // to the scripts.
                string connectionString = Helper.GetPostgreSQLConnectionString(profile.ServerHostName, profile.Port.ToString(), "postgres", profile.ServerAdminUser, profile.ServerAdminUserPwd);
                // Create the _postgreSQLDa if not existing
                if (_postgreSQLDa == null)
                {
                    // The connection string built above targets the "postgres" database.
                    _postgreSQLDa = new PostgreSQLDataAccess(connectionString, this, true);
                }

                var uninstallScriptFolder = _common.MakeValidUninstallScriptFolderPath(Constants.DBSystemName.PostgreSQL);
                UpdateLogs(new Log("Executing SQL scripts to uninstall..."));
                this._installationPostgreSQL.ExecutePostgreSQLScriptsToUninstall(
                    this._postgreSQLDa, 
                    models.postgreModel, 
                    uninstallScriptFolder, 
                    profile, 
                    connectionString);
                UpdateLogs(new Log("Done executing SQL scripts to uninstall."));
            }

            UpdateLogs(new Log("Removing installer profile in registry..."));
            _common.RemoveProfile(profile.UniqueProfileName);
            UpdateLogs(new Log("Done removing installer profile in registry."));
        }

        #region Tab Binding
        /// <summary>
        /// Any cell click enables Edit and Remove. That includes header clicks, where e.RowIndex is
        /// -1, because the index is not checked.
        /// </summary>
        private void gridBinding_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            BindingActionButtonSwitcher(true);
        }

        /// <summary>
        /// true enables both buttons with the normal control color, and false disables them and
        /// greys them with the scroll bar color.
        /// </summary>
        private void BindingActionButtonSwitcher(bool status)
        {
            btnBindingEdit.Enabled = status;
            btnBindingRemove.Enabled = status;

            btnBindingEdit.BackColor = status ? SystemColors.Control : SystemColors.ScrollBar;
            btnBindingRemove.BackColor = status ? SystemColors.Control : SystemColors.ScrollBar;
        }

        /// <summary>
        /// The main form is disabled while the add-binding dialog is open, and this method does not
        /// enable it again. OpenForms is searched by form Name, so a dialog that is already open is
        /// shown again instead of a second one being created, and a new dialog gets this form as
        /// its Owner.
        /// </summary>
        private void btnBindingAdd_Click(object sender, EventArgs e)
        {
            this.Enabled = false;
            if (System.Windows.Forms.Application.OpenForms["frmAddBinding"] == null)
            {
                var frmBinding = new frmAddBinding { Owner = this };
                frmBinding.Show();
            }
            else
            {
                var frm = System.Windows.Forms.Application.OpenForms["frmAddBinding"] as frmAddBinding;
                frm.Show();
            }
        }
        #endregion
    }
}
