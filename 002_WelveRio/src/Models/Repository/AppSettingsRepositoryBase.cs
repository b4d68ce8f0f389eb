using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System.Collections.Generic;
using System.Globalization;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Shared part of the tQQAppSettings repositories: each database system reads and writes the
    /// rows, and the typed readers here convert the stored text.
    /// </summary>
    public abstract class AppSettingsRepositoryBase : IAppSettingsRepository
    {
        public abstract string GetSetting(string key, string defaultValue = null);

        public abstract bool SaveSetting(string key, string value, string category = null,
            string description = null, string dataType = "string", string modifiedBy = null);

        public abstract List<AppSettingItem> GetAllSettings();

        /// <summary>
        /// The active settings as the settings screen shows them: a setting stored encrypted is
        /// listed without its value, so no secret leaves the server.
        /// </summary>
        public virtual List<AppSettingItem> GetAllSettingsForUI()
        {
            List<AppSettingItem> settings = GetAllSettings();
            foreach (AppSettingItem setting in settings)
            {
                if (setting.IsEncrypted)
                {
                    setting.SettingValue = null;
                }
            }
            return settings;
        }

        /// <summary>
        /// A missing key or a value that is not a whole number yields defaultValue.
        /// </summary>
        public virtual int? GetSettingAsInt(string key, int? defaultValue = null)
        {
            string value = GetSetting(key);
            int result;
            if (!string.IsNullOrWhiteSpace(value) && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// "true"/"false" in any case, and "1"/"0", are read; anything else yields defaultValue.
        /// </summary>
        public virtual bool GetSettingAsBool(string key, bool defaultValue = false)
        {
            string value = GetSetting(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }
            value = value.Trim();
            bool result;
            if (bool.TryParse(value, out result))
            {
                return result;
            }
            if (value == "1")
            {
                return true;
            }
            if (value == "0")
            {
                return false;
            }
            return defaultValue;
        }
    }
}
