using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValraRia.Headless
{
    /// <summary>
    /// Configuration model for headless (silent) install/upgrade/uninstall.
    /// </summary>
    public class HeadlessConfig
    {
        // ── Core settings (both DB types) ──────────────────────
        /// <summary>Database type: "postgresql" or "mssql"</summary>
        public string DbType { get; set; } = "mssql";

        /// <summary>"install", "upgrade", or "uninstall"</summary>
        public string Mode { get; set; } = "install";

        // ── Common DB settings ─────────────────────────────────
        /// <summary>MSSQL: SQL Server instance name (e.g. ".\SQLEXPRESS")</summary>
        public string SqlServer { get; set; } = @".\SQLEXPRESS";

        /// <summary>MSSQL: SQL Server admin username</summary>
        public string SqlAdminUser { get; set; } = "sa";

        /// <summary>MSSQL: SQL Server admin password</summary>
        public string SqlAdminPassword { get; set; } = "<SQL_ADMIN_PASSWORD>";

        /// <summary>Application login password (at least 3 characters)</summary>
        public string PelrimexLoginPassword { get; set; } = "";

        /// <summary>Server control folder</summary>
        public string PelrimexControlFolder { get; set; } = @"C:\PELRIMEX";

        /// <summary>Install PELRIMEXDemo database</summary>
        public bool IncludeDemoDb { get; set; } = true;

        /// <summary>
        /// Turned on by default, so a settings file that leaves this key out still takes the
        /// standard backup path.
        /// </summary>
        public bool UseStandardBackup { get; set; } = true;

        /// <summary>Separate data/log storage location</summary>
        public string SeparateDbLocation { get; set; } = "";

        /// <summary>Application version</summary>
        public string Version { get; set; } = "";

        /// <summary>Whether the application DB is on a separate server from IIS</summary>
        public bool SeparateDbServer { get; set; }

        /// <summary>When true, skip IIS deployment</summary>
        public bool SkipIisDeployment { get; set; }

        // ── MySQL specific ────────────────────────────────────
        public string MySqlServer { get; set; } = "localhost";
        /// <summary>
        /// MySQL listens on 3306 unless configured otherwise; change this only if the target server
        /// uses a different port.
        /// </summary>
        public int MySqlPort { get; set; } = 3306;
        public string MySqlAdminUser { get; set; } = "root";
        /// <summary>
        /// Empty by default, so a MySQL install needs this value to come from the settings file.
        /// </summary>
        public string MySqlAdminPassword { get; set; } = "";
        public string MySqlPelrimexLoginPassword { get; set; } = "";
        public string MySqlClientDatabase { get; set; } = "";
        /// <summary>
        /// Defaults to true, so a settings file that does not mention it gets the demo-only MySQL
        /// setup.
        /// </summary>
        public bool MySqlDemoOnly { get; set; } = true;

        // ── PostgreSQL specific ───────────────────────────────
        public string PostgreServer { get; set; } = "localhost";
        /// <summary>
        /// PostgreSQL listens on 5432 unless configured otherwise.
        /// </summary>
        public int PostgrePort { get; set; } = 5432;
        public string PostgreAdminUser { get; set; } = "postgres";
        /// <summary>
        /// Empty by default, so a PostgreSQL install needs this value to come from the settings
        /// file.
        /// </summary>
        public string PostgreAdminPassword { get; set; } = "";
        public string PostgrePelrimexLoginPassword { get; set; } = "";
        public string PostgreClientDatabase { get; set; } = "";
        /// <summary>
        /// Defaults to true, the same as MySqlDemoOnly.
        /// </summary>
        public bool PostgreDemoOnly { get; set; } = true;

        /// <summary>MSSQL: client database (empty for the demo database only)</summary>
        public string SqlClientDatabase { get; set; } = "";

        // ── PELRIMEX identity ─────────────────────────────────
        /// <summary>E-mail of the first PELRIMEX administrator</summary>
        public string PelrimexAdminEmail { get; set; } = "";

        /// <summary>Password of the first PELRIMEX administrator</summary>
        public string PelrimexAdminPassword { get; set; } = "";

        // ── Optional components ───────────────────────────────
        /// <summary>Install the MCP Gateway</summary>
        public bool InstallMcpGateway { get; set; }

        /// <summary>Port of the MCP Gateway</summary>
        public int McpGatewayPort { get; set; } = 5000;

        /// <summary>MSSQL upgrade: give the signing certificate a new password</summary>
        public bool RotateMssqlCertPasswordOnUpgrade { get; set; }

        // ── Shared application settings ───────────────────────
        /// <summary>IIS Website Name (e.g. "PELRIMEX_App")</summary>
        public string SiteName { get; set; } = "PELRIMEX_App";

        /// <summary>IIS application pool ("None" creates one named like the site)</summary>
        public string AppPoolName { get; set; } = "None";

        /// <summary>Application files install path</summary>
        public string WebRootFolder { get; set; } = @"C:\PELRIMEX\PELRIMEX_App";

        /// <summary>IIS Site Bindings (http / https with port, IP, host)</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<HeadlessSiteBinding> Bindings { get; set; } = new List<HeadlessSiteBinding>
        {
            new HeadlessSiteBinding
            {
                // The default list holds one http binding on port 8081, while a binding object
                // built without values gets port 8080. A file that supplies its own Bindings array
                // replaces this list instead of adding to it, because the property uses
                // ObjectCreationHandling.Replace.
                BindingType = "http",
                IpAddress   = "*",
                Port        = Constants.defaultHttpPort,
                HostName    = ""
            }
        };
    }

    /// <summary>IIS site binding configuration.</summary>
    public class HeadlessSiteBinding
    {
        /// <summary>"http" or "https"</summary>
        public string BindingType { get; set; } = "http";

        /// <summary>IP address</summary>
        public string IpAddress { get; set; } = "*";

        /// <summary>Port number</summary>
        public int Port { get; set; } = 8080;

        /// <summary>Host name</summary>
        public string HostName { get; set; } = "";
    }
}
