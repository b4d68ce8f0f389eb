/*
 * Shows the license HTML in an embedded browser and copies the accept checkbox into the shared
 * installer state. It then raises an event so the hosting wizard can re-evaluate its Next button.
 * The file is looked up beside the executable. A missing file, or any exception while loading it,
 * shows a short not-found page instead.
 */
using System;
using System.Windows.Forms;

namespace ValraRia.Wizard
{
    public partial class ucLicense : UserControl
    {
        public event EventHandler LicenseAcceptedChanged;

        public ucLicense()
        {
            InitializeComponent();
            LoadLicenseFile();
        }

        private void LoadLicenseFile()
        {
            string licensePath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "SELDAREN INSTALLED SOFTWARE LICENSE TERMS.htm");

            try
            {
                if (System.IO.File.Exists(licensePath))
                {
                    webBrowserLicense.Navigate(licensePath);
                }
                else
                {
                    webBrowserLicense.DocumentText = "<html><body><p>License file not found.</p></body></html>";
                }
            }
            catch
            {
                webBrowserLicense.DocumentText = "<html><body><p>License file not found.</p></body></html>";
            }
        }

        private void chkAccept_CheckedChanged(object sender, EventArgs e)
        {
            // The state is written before the event fires, so handlers that read LicenseAccepted
            // see the new value.
            InstallerState.Current.LicenseAccepted = chkAccept.Checked;
            LicenseAcceptedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
