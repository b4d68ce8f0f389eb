/*
 * Fills the welcome page's version label from a web config under the installer package folder, or
 * leaves "Version Unknown". That folder is resolved from the process's current directory, not the
 * executable's folder.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ValraRia.Wizard
{
    public partial class ucWelcome : UserControl
    {
        public ucWelcome()
        {
            InitializeComponent();
            LoadVersion();
        }

        private void LoadVersion()
        {
            try
            {
                string exeDir = System.Environment.CurrentDirectory;
                string webPath = Path.Combine(exeDir, "InstallPackage\\1_Package\\QuickQuery");
                // The PELRIMEXVersion key is read first. AppVersion from the newer config format is
                // used only when that key is empty or missing.
                string version = Helper.GetValueOfKeyInWebConfig(webPath, "PELRIMEXVersion");
                if (string.IsNullOrEmpty(version))
                {
                    version = Helper.GetValueOfKeyInNewWebConfig(webPath, "AppVersion");
                }
                lblVersion.Text = ParseVersion(version);
            }
            catch
            {
                // A failure reading either config key keeps the label at its default text.
                lblVersion.Text = "Version Unknown";
            }
        }

        /// <summary>
        /// Splits on hyphens and uses the first three parts, so "5-2-1234" becomes "Version 5.2
        /// Build 1234". Any parts after the third are ignored. A blank value or fewer than three
        /// parts gives "Version Unknown".
        /// </summary>
        private static string ParseVersion(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "Version Unknown";

            string[] parts = raw.Split('-');
            if (parts.Length >= 3)
                return string.Format("Version {0}.{1} Build {2}", parts[0], parts[1], parts[2]);

            return "Version Unknown";
        }
    }
}
