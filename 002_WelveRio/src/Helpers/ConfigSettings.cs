using System.Configuration;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Reads appSettings of Web.config.
    /// </summary>
    public static class ConfigSettings
    {
        /// <summary>
        /// The value of the appSetting, or an empty string when it is not set.
        /// </summary>
        public static string ReadSetting(string key)
        {
            return ConfigurationManager.AppSettings[key] ?? string.Empty;
        }
    }
}
