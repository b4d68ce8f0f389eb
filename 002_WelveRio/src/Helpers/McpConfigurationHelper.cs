using System.Configuration;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Central switch for the PELRIMEX MCP (Model Context Protocol) endpoint.
    /// Reads <c>Mcp:Enabled</c> from Web.config/appSettings each time it is queried.
    /// Default: false (safe-by-default — must explicitly opt-in).
    /// </summary>
    public static class McpConfigurationHelper
    {
        /// <summary>
        /// True when MCP traffic should be served.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                var value = ConfigurationManager.AppSettings["Mcp:Enabled"];
                // Missing, empty or unparsable values all read as false. Only text that parses as
                // true, in any letter case, turns it on.
                return bool.TryParse(value, out bool result) && result;
            }
        }
    }
}
