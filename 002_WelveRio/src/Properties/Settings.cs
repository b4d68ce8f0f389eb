using System;
using System.Configuration;
using System.Globalization;

namespace WelveRio.Properties
{
    /// <summary>
    /// The application settings of the back end, read the way the designer-generated Settings class
    /// reads them: from the section applicationSettings/WelveRio.Properties.Settings of Web.config
    /// (a ClientSettingsSection), falling back to an appSettings key of the same name, then to the
    /// default value given here. Addresses default to 127.0.0.1.
    /// </summary>
    public sealed class Settings
    {
        public const string SectionName = "applicationSettings/WelveRio.Properties.Settings";

        private static readonly Settings defaultInstance = new Settings();

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>Base address of the licence service (ends with "/").</summary>
        public string PELRIMEXLicenseAPIUrl
        {
            get { return GetString("PELRIMEXLicenseAPIUrl", "http://127.0.0.1/"); }
        }

        /// <summary>Licence service user name.</summary>
        public string PELRIMEXLicenseCredUserName
        {
            get { return GetString("PELRIMEXLicenseCredUserName", ""); }
        }

        /// <summary>Licence service password, stored encrypted (EncryptionHelper).</summary>
        public string PELRIMEXLicenseCredPwd
        {
            get { return GetString("PELRIMEXLicenseCredPwd", ""); }
        }

        /// <summary>Where customers buy a licence.</summary>
        public string BuyLicenseURL
        {
            get { return GetString("BuyLicenseURL", "http://127.0.0.1/"); }
        }

        /// <summary>Days before expiry from which the licence warning is shown.</summary>
        public int DayBeforeExpireLicense
        {
            get { return GetInt("DayBeforeExpireLicense", 30); }
        }

        /// <summary>Token lifetime in minutes when Control:ExpireTime is not set.</summary>
        public int DefaultExpireTime
        {
            get { return GetInt("DefaultExpireTime", 60); }
        }

        /// <summary>The PELRIMEX control folder (certificates, saved objects).</summary>
        public string PELRIMEXControlFolder
        {
            get { return GetString("PELRIMEXControlFolder", ""); }
        }

        /// <summary>The blog feed shown on the start page.</summary>
        public string BlogFeedUrl
        {
            get { return GetString("BlogFeedUrl", "http://127.0.0.1/"); }
        }

        /// <summary>Version of the installed build, "major-minor-build".</summary>
        public string AppVersion
        {
            get { return GetString("AppVersion", "1-0-0"); }
        }

        /// <summary>Rows per batch when a query result is written as JSON.</summary>
        public int QueryJSONMaxBatchSize
        {
            get { return GetInt("QueryJSONMaxBatchSize", 1000); }
        }

        public bool AuditEnabled
        {
            get { return GetBool("AuditEnabled", true); }
        }

        public bool AuditLogViewAccess
        {
            get { return GetBool("AuditLogViewAccess", true); }
        }

        public bool AuditLogQueryAccess
        {
            get { return GetBool("AuditLogQueryAccess", true); }
        }

        public bool AuditLogQueryExecution
        {
            get { return GetBool("AuditLogQueryExecution", true); }
        }

        public bool AuditLogFailedAttempts
        {
            get { return GetBool("AuditLogFailedAttempts", true); }
        }

        public bool AuditLogAdminActions
        {
            get { return GetBool("AuditLogAdminActions", true); }
        }

        /// <summary>Days audit rows are kept before the clean-up removes them.</summary>
        public int AuditRetentionDays
        {
            get { return GetInt("AuditRetentionDays", 90); }
        }

        private static string GetString(string name, string defaultValue)
        {
            var section = ConfigurationManager.GetSection(SectionName) as ClientSettingsSection;
            var element = section?.Settings.Get(name);
            if (element?.Value?.ValueXml != null)
            {
                return element.Value.ValueXml.InnerText;
            }
            var appSetting = ConfigurationManager.AppSettings[name];
            return appSetting ?? defaultValue;
        }

        private static int GetInt(string name, int defaultValue)
        {
            int value;
            return Int32.TryParse(GetString(name, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        private static bool GetBool(string name, bool defaultValue)
        {
            bool value;
            return Boolean.TryParse(GetString(name, null), out value) ? value : defaultValue;
        }
    }
}
