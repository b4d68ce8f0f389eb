/*
 * Holds the wizard's answers in one process-wide instance that every page reads and writes. The
 * constructor is private and Current is created once, so pages share it without passing it around.
 * Reset restores every field to its starting value, and the constructor runs it too, so the
 * defaults live in one place.
 */
using System.Collections.Generic;
using ValraRia.Model;

namespace ValraRia.Wizard
{
    /// <summary>
    /// Everything the wizard's pages collect, shared by the pages through one instance (Current);
    /// ucInstalling turns it into a HeadlessConfig.
    /// </summary>
    public class InstallerState
    {
        public enum InstallMode
        {
            New,
            Upgrade,
            Uninstall
        }

        /// <summary>
        /// Created once when the type is initialized; the private constructor leaves this the only
        /// instance.
        /// </summary>
        public static InstallerState Current { get; } = new InstallerState();

        private InstallerState()
        {
            Reset();
        }

        /// <summary>Back to a fresh install with nothing entered (licence not accepted, no profiles).</summary>
        public void Reset()
        {
            LicenseAccepted = false;
            Mode = InstallMode.New;
            // Lists are replaced with new instances rather than cleared, so a list a page still
            // holds from before the reset keeps its old entries.
            InstalledProfiles = new List<InstalledProfile>();
            // A fresh run starts with SQL Server selected, the demo database included and the
            // standard backup on.
            SelectedDbType = Constants.DBSystemName.MSSQL;
            DbServer = string.Empty;
            // Port fields start at 0 until a page sets them; McpGatewayPort is the only one with a
            // non-zero default, 5000.
            DbPort = 0;
            DbName = string.Empty;
            DbUser = string.Empty;
            DbPassword = string.Empty;
            PelrimexLoginPassword = string.Empty;
            PelrimexControlFolder = string.Empty;
            IncludeDemoDb = true;
            UseStandardBackup = true;
            SeparateDbServer = false;
            SiteName = string.Empty;
            AppPoolName = string.Empty;
            SitePath = string.Empty;
            SitePort = 0;
            SiteHostName = string.Empty;
            SiteBindings = new List<SiteBinding>();
            SSLRequire = false;
            PelrimexAdminEmail = string.Empty;
            PelrimexAdminPassword = string.Empty;
            InstallMcpGateway = false;
            McpGatewayPort = 5000;
            RotateMssqlCertPasswordOnUpgrade = false;
        }

        public bool LicenseAccepted { get; set; }
        public InstallMode Mode { get; set; }
        public List<InstalledProfile> InstalledProfiles { get; set; }

        public Constants.DBSystemName SelectedDbType { get; set; }
        public string DbServer { get; set; }
        public int DbPort { get; set; }
        public string DbName { get; set; }
        public string DbUser { get; set; }
        public string DbPassword { get; set; }
        public string PelrimexLoginPassword { get; set; }
        public string PelrimexControlFolder { get; set; }
        public bool IncludeDemoDb { get; set; }
        public bool UseStandardBackup { get; set; }
        public bool SeparateDbServer { get; set; }

        public string SiteName { get; set; }
        public string AppPoolName { get; set; }
        public string SitePath { get; set; }
        public int SitePort { get; set; }
        public string SiteHostName { get; set; }
        public IList<SiteBinding> SiteBindings { get; set; }
        public bool SSLRequire { get; set; }

        public string PelrimexAdminEmail { get; set; }
        public string PelrimexAdminPassword { get; set; }

        public bool InstallMcpGateway { get; set; }
        public int McpGatewayPort { get; set; }
        public bool RotateMssqlCertPasswordOnUpgrade { get; set; }
    }
}
