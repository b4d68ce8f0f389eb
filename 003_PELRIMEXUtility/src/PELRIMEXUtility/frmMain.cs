/*
 * A WinForms utility window for one installed copy of PELRIMEX. The constructor reads the newest
 * installed profile from the registry once and keeps it in installedProfile, which every handler
 * except the file check and the script runner reads. The license buttons install, remove or
 * inspect License.lic under the License folder of the IIS site's web root, and the check from file
 * validates any chosen .lic file. Both kinds of check go through GetLicenseStatus. After a
 * database restore, MSSQL installs run the bundled .sql scripts with profile values as parameters,
 * while MySQL installs reset procedure definers and repoint the control folder setting in
 * web.config.
 */
using ValraRia;
using static ValraRia.Constants;
using ValraRia.DataAccess;
using ValraRia.Model;
using PELRIMEXUtility.Helpers;
using PELRIMEXUtility.Properties;
using MetroFramework.Forms;
using Microsoft.Win32;
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Configuration;
using System.Windows.Forms;
using System.Xml;
using MetroFramework.Controls;
using MetroFramework.Components;
using System.Xml.Linq;

namespace PELRIMEXUtility
{
    /// <summary>
    /// Every outcome, success or error, is shown through ValraRia.Helper.ShowMessage with this form
    /// as the owner.
    /// </summary>
    public class frmMain : MetroForm
    {
        /// <summary>
        /// Loaded once in the constructor and never refreshed while the form is open. It is null
        /// when the ValraRia registry key is missing or no subkey could be read, which is why each
        /// handler that uses it checks for null first.
        /// </summary>
        internal ValraRia.Model.InstalledProfile installedProfile;
        private IContainer components = null;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panel1;
        private MetroButton btnCheckLicenseStatusMachine;
        private MetroButton btnRemoveLicense;
        private MetroButton btnInstallLicense;
        private MetroButton btnCheckStatusLicenseFromFile;
        private MetroButton btnRunScripts;
        private MetroButton btnAfterRestoreDatabase;
        /// <summary>
        /// Folder the license picker opens in. While it is empty the dialog starts at c:\.
        /// </summary>
        private string _lastPath = string.Empty;

        public frmMain()
        {
            InitializeComponent();
            // Runs after InitializeComponent. CheckInstalledProfile rethrows registry errors, so a
            // failure to open the key propagates out of the constructor.
            installedProfile = this.CheckInstalledProfile();
        }

        private void btnInstallLicense_Click(object sender, EventArgs e)
        {
            try
            {
                if (installedProfile == null)
                {
                    ValraRia.Helper.ShowMessage("Load installed profile failed. Make sure you installed PELRIMEX.", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
                    return;
                }
                // OpenFile returns null when the dialog is cancelled, and an empty file yields an
                // empty string, so either way the handler ends without a message.
                string licenseContext = OpenFile();
                if (!string.IsNullOrEmpty(licenseContext))
                {
                    Cursor.Current = Cursors.WaitCursor;
                    PortableLicense portableLicense = new PortableLicense(licenseContext);
                    // The license is validated before anything is written, so an invalid file
                    // never replaces an installed License.lic.
                    if (portableLicense.IsValidLicense(true))
                    {
                        using (var serverManager = new ServerManager())
                        {
                            // When no IIS site has the profile's SiteName, nothing is written and
                            // no message is shown.
                            var site = serverManager.Sites[installedProfile.SiteName];
                            if (site != null)
                            {
                                // The web root is the physical path of the "/" virtual directory
                                // of the site's first application. Install, remove and the machine
                                // check all build the License\License.lic path from it.
                                string webFolder = site.Applications[0].VirtualDirectories["/"].PhysicalPath;
                                if (!Directory.Exists($@"{webFolder}\License"))
                                {
                                    Directory.CreateDirectory($@"{webFolder}\License");
                                }
                                // WriteAllText replaces any existing License.lic, storing the
                                // license text exactly as it was read from the chosen file.
                                File.WriteAllText($@"{webFolder}\License\License.lic", licenseContext);
                                ValraRia.Helper.ShowMessage(Properties.Resources.I001InstallLicenseSuccess, Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Information, this, true);
                            }
                        }
                    }
                    else
                    {
                        ValraRia.Helper.ShowMessage($"License is not valid. Detail: {portableLicense.OutputError()}", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // A trailing period is added only when missing, e.g. "Access denied" becomes
                // "Access denied.". The other handlers format errors the same way.
                ValraRia.Helper.ShowMessage(ex.Message.EndsWith(".") ? ex.Message : ex.Message + ".", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
            }
            finally
            {
                // Restored in finally so the wait cursor does not stay on after an exception.
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Lets the user pick a .lic file and returns its whole text. It returns null when the
        /// dialog is not confirmed with OK or the chosen path no longer exists.
        /// </summary>
        private string OpenFile()
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();

            if (string.IsNullOrEmpty(_lastPath))
            {
                openFileDialog1.InitialDirectory = "c:\\";
            }
            else
            {
                openFileDialog1.InitialDirectory = _lastPath;
            }
            openFileDialog1.Filter = "PELRIMEX license files (*.lic)|*.lic";

            // Only an OK result reads the file. Any other dialog result falls through to the null
            // return.
            if (openFileDialog1.ShowDialog() == DialogResult.OK )
            {
                string filePath = openFileDialog1.FileName;
                string fileContent;
                if (File.Exists(filePath))
                {
                    using (StreamReader sr = new StreamReader(filePath))
                    {
                        fileContent = sr.ReadToEnd();
                    }
                    return fileContent;
                }
            }
            return null;
        }

        private void btnRemoveLicense_Click(object sender, EventArgs e)
        {
            try
            {
                if (installedProfile == null)
                {
                    ValraRia.Helper.ShowMessage("Load installed profile failed. Make sure you installed PELRIMEX.", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
                    return;
                }
                // Nothing is deleted unless the user answers Yes. A No answer returns without
                // setting the wait cursor.
                var dialogResult = ValraRia.Helper.ShowMessage(Properties.Resources.I003AskBeforeRemove, Properties.Resources.I002CommonTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, this, true);
                if (dialogResult == DialogResult.Yes)
                {
                    Cursor.Current = Cursors.WaitCursor;
                    using (var serverManager = new ServerManager())
                    {
                        var site = serverManager.Sites[installedProfile.SiteName];
                        if (site != null)
                        {
                            string webFolder = site.Applications[0].VirtualDirectories["/"].PhysicalPath;
                            // A missing license is reported as information rather than as an
                            // error, and only the file is deleted, never the License folder.
                            if (File.Exists($@"{webFolder}\License\License.lic"))
                            {
                                File.Delete($@"{webFolder}\License\License.lic");
                                ValraRia.Helper.ShowMessage(Properties.Resources.I004RemoveLicenseSuccess, Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Information, this, true);
                            }
                            else
                            {
                                ValraRia.Helper.ShowMessage(Properties.Resources.I005LCNotFoundOnMachine, Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Information, this, true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ValraRia.Helper.ShowMessage(ex.Message.EndsWith(".") ? ex.Message : ex.Message + ".", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Reads the installed License.lic and reports its remaining days, using separate messages
        /// for trial and full licenses.
        /// </summary>
        private void btnCheckLicenseStatusMachine_Click(object sender, EventArgs e)
        {
            try
            {
                string msg = string.Empty;
                if (installedProfile == null)
                {
                    msg = "Load installed profile failed. Make sure you installed PELRIMEX.";
                    ValraRia.Helper.ShowMessage(msg, Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
                    return;
                }
                Cursor.Current = Cursors.WaitCursor;
                using (var serverManager = new ServerManager())
                {
                    var site = serverManager.Sites[installedProfile.SiteName];
                    if (site != null)
                    {
                        string webFolder = site.Applications[0].VirtualDirectories["/"].PhysicalPath;
                        if (File.Exists($@"{webFolder}\License\License.lic"))
                        {
                            string content = "";
                            using (StreamReader sr = new StreamReader($@"{webFolder}\License\License.lic"))
                            {
                                content = sr.ReadToEnd();
                            }
                            // Validation is shared with the check from file, so both buttons judge
                            // a license the same way.
                            PortableLicenseStatus licenseStatus = GetLicenseStatus(content);
                            // GetLicenseStatus sets IsValid and IsExisted together, so this
                            // condition is true exactly when the license validated.
                            if (licenseStatus.IsValid && licenseStatus.IsExisted)
                            {
                                if (licenseStatus.IsTrial)
                                {
                                    // DaysBeforeExpired is the only format argument given to the
                                    // trial or full resource string.
                                    msg = string.Format(Properties.Resources.I014TrialLCRemainOnMachine, licenseStatus.DaysBeforeExpired);
                                }
                                else
                                {
                                    msg = string.Format(Properties.Resources.I008LCRemainOnMachine, licenseStatus.DaysBeforeExpired);
                                }
                                ValraRia.Helper.ShowMessage(msg, Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Information, this, true);
                            }
                            else
                            {
                                msg = $"License is not valid. Detail: {licenseStatus.ErrorMsg}";
                                ValraRia.Helper.ShowMessage(msg, Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
                            }
                        }
                        else
                        {
                            // An absent file gets a warning icon here, while the remove handler
                            // reports the same case as information.
                            msg = Properties.Resources.I005LCNotFoundOnMachine;
                            ValraRia.Helper.ShowMessage(msg, Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning, this, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ValraRia.Helper.ShowMessage(ex.Message.EndsWith(".") ? ex.Message : ex.Message + ".", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Validates a license file chosen by the user without touching the installation, so it
        /// works even when installedProfile is null.
        /// </summary>
        private void btnCheckStatusLicenseFromFile_Click(object sender, EventArgs e)
        {
            try
            {
                string publicLicence = OpenFile();
                if (!string.IsNullOrEmpty(publicLicence))
                {
                    Cursor.Current = Cursors.WaitCursor;
                    string msg;
                    PortableLicenseStatus licenseStatus = GetLicenseStatus(publicLicence);
                    if (licenseStatus.IsValid && licenseStatus.IsExisted)
                    {
                        if (licenseStatus.IsTrial)
                        {
                            msg = string.Format(Properties.Resources.I015TrialLCRemainFromFile, licenseStatus.DaysBeforeExpired);
                        }
                        else
                        {
                            msg = string.Format(Properties.Resources.I012LCRemainFromFile, licenseStatus.DaysBeforeExpired);
                        }
                        ValraRia.Helper.ShowMessage(msg, Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Information, this, true);
                    }
                    else
                    {
                        msg = $"License is not valid. Detail: {licenseStatus.ErrorMsg}";
                        ValraRia.Helper.ShowMessage(msg, Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
                    }
                }
            }
            catch (Exception ex)
            {
                ValraRia.Helper.ShowMessage(ex.Message.EndsWith(".") ? ex.Message : ex.Message + ".", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Disables this form before showing the script window. Looking the window up by the name
        /// "frmRunScripts" in OpenForms keeps a single instance: an existing one is shown again
        /// instead of creating a second.
        /// </summary>
        private void btnRunScripts_Click(object sender, EventArgs e)
        {
            this.Enabled = false;
            if (System.Windows.Forms.Application.OpenForms["frmRunScripts"] == null)
            {
                var frmRunScripts = new frmRunScripts();
                frmRunScripts.Owner = this;
                frmRunScripts.Show();
            }
            else
            {
                var frmHome = System.Windows.Forms.Application.OpenForms["frmRunScripts"] as frmRunScripts;
                frmHome.Show();
            }
        }

        /// <summary>
        /// Public so another form can return focus here. Controls.Find searches nested controls by
        /// Name, so buttons inside panel1 are found, and the first match gets the focus. When
        /// nothing matches, nothing happens.
        /// </summary>
        public void SetFocusBack(string buttonId)
        {
            Control[] matches = Controls.Find(buttonId, true);
            if (matches != null && matches.Length > 0)
            {
                var button = matches[0] as MetroButton;
                button.Focus();
            }
        }

        private void btnAfterRestoreDatabase_Click(object sender, EventArgs e)
        {
            if (installedProfile == null)
            {
                ValraRia.Helper.ShowMessage("Load installed profile failed. Make sure you installed PELRIMEX.", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
                return;
            }
            // Only MSSQL and MySQL have a routine. Any other type runs neither, and "Processing
            // finished." is still shown, as it also is after a failed connection, which returns
            // early from either routine.
            if (installedProfile.SystemDatabaseType == DBSystemName.MSSQL)
            {
                AfterRestoreMSSQL();
            }
            else if (installedProfile.SystemDatabaseType == DBSystemName.MySQL)
            {
                AfterRestoreMySQL();
            }
            ValraRia.Helper.ShowMessage("Processing finished.", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Information, this, true);
        }

        /// <summary>
        /// Connects with the profile's host, port, database and admin credentials, updates stored
        /// procedure definers, then rewrites the control folder setting in web.config.
        /// </summary>
        private void AfterRestoreMySQL()
        {
            string server = installedProfile.ServerHostName;
            int port = installedProfile.Port;
            var mySQLDataAccess = new MySQLDataAccess(ValraRia.Helper.GetMySQLConnectionString(server, port.ToString(), installedProfile.DatabaseName, installedProfile.ServerAdminUser, installedProfile.ServerAdminUserPwd), this, true);
            if (!mySQLDataAccess.CheckConnection(false))
            {
                ValraRia.Helper.ShowMessage("Connect to SQL Server failed.", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
                return;
            }
            // Runs only after a successful connection, so a failed connection leaves both the
            // database and web.config untouched.
            mySQLDataAccess.UpdateProcedureDefiner();

            string webFolder = string.Empty;
            using(ServerManager manager = new ServerManager())
            {
                Site site = manager.Sites[installedProfile.SiteName];
                if (site != null)
                {
                    // Takes the parent of the site's physical path rather than the web root
                    // itself. It stays an empty string when the site is not found.
                    webFolder = Directory.GetParent(site.Applications[0].VirtualDirectories["/"].PhysicalPath).FullName;
                }
            }
            webFolder = ValraRia.Helper.FormatPath(webFolder, "PELRIMEX_App", this, true);

            // The config file edited is Web.config inside the folder that FormatPath returned.
            this.ChangeControlFolderValueInAppConfigSection(webFolder);
        }

        /// <summary>
        /// Connects with the profile's admin credentials and runs every .sql file in
        /// Scripts\AfterRestoreDatabase under the application's base directory. Three scripts are
        /// recognised by name and get parameters taken from the profile.
        /// </summary>
        private void AfterRestoreMSSQL()
        {
            var sqlDataAccess = new SQLServerDataAccess(ValraRia.Helper.GetConnectionString(installedProfile.ServerHostName, installedProfile.DatabaseName, installedProfile.ServerAdminUser, installedProfile.ServerAdminUserPwd, 60), this, true);
            if (!sqlDataAccess.CheckConnection(false))
            {
                ValraRia.Helper.ShowMessage("Connect to SQL Server failed.", Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
                return;
            }

            string sqlServerVersion = sqlDataAccess.GetSQLServerVersion();

            string[] fileEntries = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Scripts\AfterRestoreDatabase"), "*.sql");
            foreach (string path in fileEntries)
            {
                string sqlScript = File.ReadAllText(path);
                string fileName = Path.GetFileName(path);
                try
                {
                    // Scripts are matched by their exact file name, so a renamed file falls to the
                    // default case and runs with no parameters.
                    switch (fileName)
                    {
                        // Binds the profile's PELRIMEXLoginPwd as @Password.
                        case "1 Alter PELRIMEXUser to PELRIMEXLogin - Update parameters.sql":
                            List<SqlParameter> parameters = new List<SqlParameter>()
                            {
                                new SqlParameter("@Password", SqlDbType.NVarChar) { Value = installedProfile.PELRIMEXLoginPwd }
                            };
                            sqlDataAccess.ExecuteNonQuery(sqlScript, parameters, true);
                            break;
                        case "2 Create Certificate and User on Client Database separately.sql":
                            // @CertificatePath keeps backslashes, e.g. a control folder of
                            // "D:\Data" gives "D:\Data\PELRIMEXControl\Certificate", unlike the
                            // forward slashes written to web.config.
                            List<SqlParameter> parameters2 = new List<SqlParameter>()
                            {
                                new SqlParameter("@TargetDatabaseName", SqlDbType.NVarChar) { Value = installedProfile.DatabaseName },
                                new SqlParameter("@CertificatePath", SqlDbType.NVarChar) { Value = $@"{Path.Combine(installedProfile.LocationPELRIMEXControlFolder, $@"PELRIMEXControl\Certificate")}" },
                            };
                            sqlDataAccess.ExecuteNonQuery(sqlScript, parameters2, true);
                            break;
                        case "4 Update some fields in tQQControl table - Update parameters.sql":
                            
                            // @ServerName is the profile's host name, and @SavedSQLObjectsPath is
                            // the PELRIMEXControl\SavedSQLObjects folder under the control folder
                            // location.
                            List<SqlParameter> parameters3 = new List<SqlParameter>()
                            {
                                new SqlParameter("@ServerName", SqlDbType.NVarChar) { Value = installedProfile.ServerHostName },
                                new SqlParameter("@SavedSQLObjectsPath", SqlDbType.NVarChar) { Value = $@"{Path.Combine(installedProfile.LocationPELRIMEXControlFolder, $@"PELRIMEXControl\SavedSQLObjects")}" }
                            };
                            sqlDataAccess.ExecuteNonQuery(sqlScript, parameters3, true);
                            break;
                        default:
                            // Every other script, including any unlisted number, runs with a null
                            // parameter list.
                            sqlDataAccess.ExecuteNonQuery(sqlScript, null, true);
                            break;
                    }
                } catch (Exception ex)
                {
                    // Errors are caught per file, so a failing script is reported with its file
                    // name in front, e.g. "x.sql: Timeout.", and the loop goes on with the next
                    // script.
                    ValraRia.Helper.ShowMessage($"{fileName}: " + (ex.Message.EndsWith(".") ? ex.Message : ex.Message + "."), Properties.Resources.I002CommonTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
                }
            };
        }

        /// <summary>
        /// Reads every profile under the ValraRia registry key and returns the one that
        /// sorts first by InstalledDate, or null when the key is missing.
        /// </summary>
        private ValraRia.Model.InstalledProfile CheckInstalledProfile()
        {
            try
            {
                RegistryKey rootKey = null;
                // The WOW6432Node key is tried first and the native key only when it is absent.
                // Both are opened with write access.
                rootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\ValraRia", true);
                if (rootKey == null)
                {
                    rootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValraRia", true);
                }

                if (rootKey != null)
                {
                    List<ValraRia.Model.InstalledProfile> installedProfiles2 = new List<ValraRia.Model.InstalledProfile>();

                    // Each subkey is one profile, and its name becomes UniqueProfileName.
                    string[] subKeyNames = rootKey.GetSubKeyNames();
                    foreach (string subKeyName2 in subKeyNames)
                    {
                        // Any exception while reading a subkey silently drops that profile and
                        // moves on to the next one.
                        try
                        {
                            Microsoft.Win32.RegistryKey subKey = rootKey.OpenSubKey(subKeyName2);
                            ValraRia.Model.InstalledProfile installedProfile = new ValraRia.Model.InstalledProfile();
                            installedProfile.UniqueProfileName = subKeyName2;
                            // The SQLServer-prefixed value names win over ServerHostName,
                            // ServerAdminUser and ServerAdminUserPwdEncrypted whenever both are
                            // present.
                            if (subKey.GetValue("SQLServer") != null)
                            {
                                installedProfile.ServerHostName = (string)subKey.GetValue("SQLServer");
                            }
                            else
                            {
                                installedProfile.ServerHostName = (string)subKey.GetValue("ServerHostName");
                            }

                            if (subKey.GetValue("SQLServerUser") != null)
                            {
                                installedProfile.ServerAdminUser = (string)subKey.GetValue("SQLServerUser");
                            }
                            else
                            {
                                installedProfile.ServerAdminUser = (string)subKey.GetValue("ServerAdminUser");
                            }

                            if (subKey.GetValue("SQLServerUserPwdEncrypted") != null)
                            {
                                installedProfile.ServerAdminUserPwdEncrypted = (string)subKey.GetValue("SQLServerUserPwdEncrypted");
                            }
                            else
                            {
                                installedProfile.ServerAdminUserPwdEncrypted = (string)subKey.GetValue("ServerAdminUserPwdEncrypted");
                            }
                            // Port keeps its default when the value is absent. A stored value that
                            // is not a DWORD makes the int cast throw, which drops the profile.
                            if (subKey.GetValue("Port") != null)
                            {
                                installedProfile.Port = (int)subKey.GetValue("Port");
                            }
                            installedProfile.DatabaseName = (string)subKey.GetValue("DatabaseName");
                            installedProfile.DemoOnly = ValraRia.Helper.ParseBoolFromString((string)subKey.GetValue("DemoOnly"));
                            installedProfile.LocationPELRIMEXControlFolder = (string)subKey.GetValue("LocationPELRIMEXControlFolder");
                            installedProfile.SiteName = (string)subKey.GetValue("SiteName");
                            installedProfile.InstalledDate = (string)subKey.GetValue("InstalledDate");
                            installedProfile.AppVersion = (string)subKey.GetValue("AppVersion");
                            // bool.Parse throws on a missing or non-boolean value, so such a
                            // profile is skipped, while DemoOnly goes through the helper instead.
                            installedProfile.IsSetupDBStandard = bool.Parse((string)subKey.GetValue("IsSetupDBStandard"));
                            installedProfile.PELRIMEXLoginPwdEncrypted = (string)subKey.GetValue("PELRIMEXLoginPwdEncrypted");
                            if (subKey.GetValue("SystemDatabaseType") != null)
                            {
                                // Enum.Parse is case-sensitive, so an unknown name drops the
                                // profile. A missing value defaults to MSSQL.
                                installedProfile.SystemDatabaseType = (ValraRia.Constants.DBSystemName)Enum.Parse(typeof(DBSystemName), (string)subKey.GetValue("SystemDatabaseType"));
                            }
                            else
                            {
                                installedProfile.SystemDatabaseType = DBSystemName.MSSQL;
                            }

                            installedProfiles2.Add(installedProfile);
                        }
                        catch
                        {
                        }
                    }
                    // InstalledDate is compared as a string, so the first profile is the greatest
                    // string, which is the newest only if the stored format sorts by date. An
                    // empty list gives null, and the BindingList wrapper does not change which
                    // profile is returned.
                    return new BindingList<ValraRia.Model.InstalledProfile>(installedProfiles2.OrderByDescending(s => s.InstalledDate).ToList()).FirstOrDefault();
                }
                return null;
            }
            catch (Exception)
            {
                // A bare throw rethrows the exception with its original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Turns license text into a status. IsValid and IsExisted are both true or both false.
        /// DaysBeforeExpired and ErrorMsg are filled only on the matching branch.
        /// </summary>
        public PortableLicenseStatus GetLicenseStatus(string licenseText)
        {
            PortableLicense portableLicense = new PortableLicense(licenseText);
            PortableLicenseStatus licenseStatus = new PortableLicenseStatus();
            if (portableLicense.IsValidLicense(true))
            {
                licenseStatus.IsValid = true;
                licenseStatus.DaysBeforeExpired = portableLicense.GetDaysBeforeExpired();
                licenseStatus.IsExisted = true;
            }
            else
            {
                licenseStatus.IsValid = false;
                // -1 marks an invalid license, and callers show ErrorMsg instead of the day count.
                licenseStatus.DaysBeforeExpired = -1;
                licenseStatus.IsExisted = false;
                licenseStatus.ErrorMsg = portableLicense.OutputError();
            }
            // Read after both branches, so IsTrial is set even for a license that failed
            // validation.
            licenseStatus.IsTrial = portableLicense.PELRIMEXLicense.Type == Portable.Licensing.LicenseType.Trial;
            return licenseStatus;
        }

        /// <summary>
        /// Points the control folder setting in the site's web.config at the PELRIMEXControl/Certificate
        /// folder under LocationPELRIMEXControlFolder. Forward slashes are used in the stored value.
        /// </summary>
        private void ChangeControlFolderValueInAppConfigSection(string webFolder)
        {
            // The folder's web.config is opened as a mapped configuration file, without going
            // through IIS (Mono's OpenMappedWebConfiguration ignores the mapping and opens machine.config).
            System.Configuration.Configuration webConfig = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(webFolder, "Web.config") }, ConfigurationUserLevel.None);

            string pelrimexControlFolder = installedProfile.LocationPELRIMEXControlFolder;
            // When LocationPELRIMEXControlFolder ends in a backslash, no extra slash is added. For
            // example, "D:\Data\" and "D:\Data" both become "D:/Data/PELRIMEXControl/Certificate". An
            // empty folder string gives -1 on both sides, so it takes the first branch and yields
            // "PELRIMEXControl/Certificate".
            int lastWackSlashIndex = pelrimexControlFolder.LastIndexOf('\\');

            // The appSettings key "PelrimexControlFolder" takes precedence. The applicationSettings
            // entry "PELRIMEXControlFolder" is only looked at when that key is absent, and the two
            // names differ in case.
            // Keys are matched without regard to case, as the .NET Framework's appSettings collection
            // does (Mono's matches case).
            string controlFolderKey = webConfig.AppSettings.Settings.AllKeys.FirstOrDefault(k => string.Equals(k, "PelrimexControlFolder", StringComparison.OrdinalIgnoreCase)) ?? "PelrimexControlFolder";
            // This branch runs when the appSettings key exists, in whatever case it was found.
            // Both branches build the same path string from lastWackSlashIndex.
            if (webConfig.AppSettings.Settings[controlFolderKey] != null)
            {
                if (lastWackSlashIndex == pelrimexControlFolder.Length - 1)
                {
                    webConfig.AppSettings.Settings[controlFolderKey].Value = $@"{pelrimexControlFolder.Replace(@"\", @"/")}PELRIMEXControl/Certificate";
                }
                else
                {
                    webConfig.AppSettings.Settings[controlFolderKey].Value = $@"{pelrimexControlFolder.Replace(@"\", @"/")}/PELRIMEXControl/Certificate";
                }
            }
            else
            {
                // When this section, or its PELRIMEXControlFolder entry, is missing, neither
                // setting changes and only the Save below runs.
                ClientSettingsSection clientSettingsSection = webConfig.GetSection("applicationSettings/WelveRio.Properties.Settings") as ClientSettingsSection;
                if (clientSettingsSection != null && clientSettingsSection.Settings.Get("PELRIMEXControlFolder") != null)
                {
                    string pelrimexControlPath = "";
                    if (lastWackSlashIndex == pelrimexControlFolder.Length - 1)
                    {
                        pelrimexControlPath = $@"{pelrimexControlFolder.Replace(@"\", @"/")}PELRIMEXControl/Certificate";
                    }
                    else
                    {
                        pelrimexControlPath = $@"{pelrimexControlFolder.Replace(@"\", @"/")}/PELRIMEXControl/Certificate";
                    }

                    SettingElement element = clientSettingsSection.Settings.Get("PELRIMEXControlFolder");
                    // SettingElement stores its value as an XmlNode, so an empty value element is
                    // read into an XmlDocument node, filled with the path and then assigned.
                    var xml = new XElement(XName.Get("value"));
                    XmlNode xmlNode = new XmlDocument().ReadNode(xml.CreateReader()) as XmlElement;
                    xmlNode.InnerText = pelrimexControlPath;

                    element.Value.ValueXml = xmlNode;
                }
            }
            // Modified mode writes back only changed settings, and it is reached even when neither
            // branch changed anything.
            webConfig.Save(ConfigurationSaveMode.Modified);
        }

        /// <summary>
        /// Disposes the designer container before the base form when disposing from code.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: six 250 by 50 MetroButtons stacked 56 pixels apart inside panel1, each
        /// with TabStop off and wired to its click handler. The disabled button1 serves only as the
        /// logo image.
        /// </summary>
        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnRunScripts = new MetroButton();
            this.btnCheckStatusLicenseFromFile = new MetroButton();
            this.btnCheckLicenseStatusMachine = new MetroButton();
            this.btnRemoveLicense = new MetroButton();
            this.btnInstallLicense = new MetroButton();
            this.btnAfterRestoreDatabase = new MetroButton();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.BackgroundImage = Properties.Resources.seldarenlogo2;
            this.button1.BackgroundImageLayout = ImageLayout.Stretch;
            this.button1.Enabled = false;
            this.button1.FlatAppearance.BorderSize = 0;
            this.button1.FlatStyle = FlatStyle.Flat;
            this.button1.Location = new Point(10, 26);
            this.button1.Name = "button1";
            this.button1.Size = new Size(210, 50);
            this.button1.TabIndex = 6;
            this.button1.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Segoe UI Light", 20F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new Point(226, 30);
            this.label1.Name = "label1";
            this.label1.Size = new Size(141, 37);
            this.label1.TabIndex = 5;
            this.label1.Text = "PELRIMEX Utility";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnAfterRestoreDatabase);
            this.panel1.Controls.Add(this.btnRunScripts);
            this.panel1.Controls.Add(this.btnCheckStatusLicenseFromFile);
            this.panel1.Controls.Add(this.btnCheckLicenseStatusMachine);
            this.panel1.Controls.Add(this.btnRemoveLicense);
            this.panel1.Controls.Add(this.btnInstallLicense);
            this.panel1.Location = new Point(10, 80);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(360, 432);
            this.panel1.TabIndex = 7;
            // 
            // btnRunScripts
            // 
            this.btnRunScripts.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnRunScripts.BackColor = Color.FromArgb(0, 198, 247);
            this.btnRunScripts.ForeColor = Color.White;
            this.btnRunScripts.Location = new Point(65, 273);
            this.btnRunScripts.Name = "btnRunScripts";
            this.btnRunScripts.Size = new Size(250, 50);
            this.btnRunScripts.TabIndex = 5;
            this.btnRunScripts.TabStop = false;
            this.btnRunScripts.Text = "Run Bundle Scripts";
            this.btnRunScripts.UseCustomBackColor = true;
            this.btnRunScripts.UseCustomForeColor = true;
            this.btnRunScripts.UseSelectable = true;
            this.btnRunScripts.Click += new EventHandler(this.btnRunScripts_Click);
            // 
            // btnCheckStatusLicenseFromFile
            // 
            this.btnCheckStatusLicenseFromFile.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnCheckStatusLicenseFromFile.BackColor = Color.FromArgb(0, 198, 247);
            this.btnCheckStatusLicenseFromFile.ForeColor = Color.White;
            this.btnCheckStatusLicenseFromFile.Location = new Point(65, 217);
            this.btnCheckStatusLicenseFromFile.Name = "btnCheckStatusLicenseFromFile";
            this.btnCheckStatusLicenseFromFile.Size = new Size(250, 50);
            this.btnCheckStatusLicenseFromFile.TabIndex = 4;
            this.btnCheckStatusLicenseFromFile.TabStop = false;
            this.btnCheckStatusLicenseFromFile.Text = "Check License Status From File";
            this.btnCheckStatusLicenseFromFile.UseCustomBackColor = true;
            this.btnCheckStatusLicenseFromFile.UseCustomForeColor = true;
            this.btnCheckStatusLicenseFromFile.UseSelectable = true;
            this.btnCheckStatusLicenseFromFile.Click += new EventHandler(this.btnCheckStatusLicenseFromFile_Click);
            // 
            // btnCheckLicenseStatusMachine
            // 
            this.btnCheckLicenseStatusMachine.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnCheckLicenseStatusMachine.BackColor = Color.FromArgb(0, 198, 247);
            this.btnCheckLicenseStatusMachine.ForeColor = Color.White;
            this.btnCheckLicenseStatusMachine.Location = new Point(65, 161);
            this.btnCheckLicenseStatusMachine.Name = "btnCheckLicenseStatusMachine";
            this.btnCheckLicenseStatusMachine.Size = new Size(250, 50);
            this.btnCheckLicenseStatusMachine.TabIndex = 2;
            this.btnCheckLicenseStatusMachine.TabStop = false;
            this.btnCheckLicenseStatusMachine.Text = "Check License Status On Machine";
            this.btnCheckLicenseStatusMachine.UseCustomBackColor = true;
            this.btnCheckLicenseStatusMachine.UseCustomForeColor = true;
            this.btnCheckLicenseStatusMachine.UseSelectable = true;
            this.btnCheckLicenseStatusMachine.Click += new EventHandler(this.btnCheckLicenseStatusMachine_Click);
            // 
            // btnRemoveLicense
            // 
            this.btnRemoveLicense.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnRemoveLicense.BackColor = Color.FromArgb(0, 198, 247);
            this.btnRemoveLicense.ForeColor = Color.White;
            this.btnRemoveLicense.Location = new Point(65, 105);
            this.btnRemoveLicense.Name = "btnRemoveLicense";
            this.btnRemoveLicense.Size = new Size(250, 50);
            this.btnRemoveLicense.TabIndex = 1;
            this.btnRemoveLicense.TabStop = false;
            this.btnRemoveLicense.Text = "Remove License";
            this.btnRemoveLicense.UseCustomBackColor = true;
            this.btnRemoveLicense.UseCustomForeColor = true;
            this.btnRemoveLicense.UseSelectable = true;
            this.btnRemoveLicense.Click += new EventHandler(this.btnRemoveLicense_Click);
            // 
            // btnInstallLicense
            // 
            this.btnInstallLicense.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnInstallLicense.BackColor = Color.FromArgb(0, 198, 247);
            this.btnInstallLicense.ForeColor = Color.White;
            this.btnInstallLicense.Highlight = true;
            this.btnInstallLicense.Location = new Point(65, 49);
            this.btnInstallLicense.Name = "btnInstallLicense";
            this.btnInstallLicense.Size = new Size(250, 50);
            this.btnInstallLicense.TabIndex = 3;
            this.btnInstallLicense.TabStop = false;
            this.btnInstallLicense.Text = "Install New License";
            this.btnInstallLicense.UseCustomBackColor = true;
            this.btnInstallLicense.UseCustomForeColor = true;
            this.btnInstallLicense.UseSelectable = true;
            this.btnInstallLicense.Click += new EventHandler(this.btnInstallLicense_Click);
            // 
            // btnAfterRestoreDatabase
            // 
            this.btnAfterRestoreDatabase.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnAfterRestoreDatabase.BackColor = Color.FromArgb(0, 198, 247);
            this.btnAfterRestoreDatabase.ForeColor = Color.White;
            this.btnAfterRestoreDatabase.Location = new Point(65, 329);
            this.btnAfterRestoreDatabase.Name = "btnAfterRestoreDatabase";
            this.btnAfterRestoreDatabase.Size = new Size(250, 50);
            this.btnAfterRestoreDatabase.TabIndex = 6;
            this.btnAfterRestoreDatabase.TabStop = false;
            this.btnAfterRestoreDatabase.Text = "After Restore Databases";
            this.btnAfterRestoreDatabase.UseCustomBackColor = true;
            this.btnAfterRestoreDatabase.UseCustomForeColor = true;
            this.btnAfterRestoreDatabase.UseSelectable = true;
            this.btnAfterRestoreDatabase.Click += new EventHandler(this.btnAfterRestoreDatabase_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.ClientSize = new Size(380, 560);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label1);
            this.DisplayHeader = false;
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.Padding = new Padding(20, 30, 20, 20);
            this.Resizable = false;
            this.Text = "PELRIMEX Utility";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
