using System.Collections.Generic;
using System.Web;
using WelveRio.Models.IRepository;
using WelveRio.Models.Repository;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Models.DataControllerModels;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Static helper class for easy access to system settings
    /// Usage examples:
    /// string backupPath = AppSettingsHelper.GetSetting("Control:BackupMigrationFolderPath");
    /// bool haveFunc = AppSettingsHelper.GetSettingAsBool("LicenseFunction:haveCheckDefinitionQueryFunction");
    /// </summary>
    public static class AppSettingsHelper
    {
        /// <summary>
        /// Optional override for testing purposes
        /// Set this property before calling static methods to inject a specific repository implementation
        /// </summary>
        public static IAppSettingsRepository RepositoryOverride { get; set; }

        /// <summary>
        /// Gets an app setting value by key
        /// </summary>
        public static string GetSetting(string key, string defaultValue = null)
        {
            // Each call builds a new repository and a new context, and nothing is cached in this
            // class, so the next read goes to the store again.
            return CreateRepository().GetSetting(key, defaultValue);
        }

        /// <summary>
        /// Gets an app setting value by strongly-typed key
        /// </summary>
        public static string GetSetting(AppSettingKey key, string defaultValue = null)
        {
            // The enum overloads only translate the key with ToKey. Defaults and parsing are left
            // to the repository.
            return GetSetting(key.ToKey(), defaultValue);
        }

        /// <summary>
        /// Saves an app setting value
        /// </summary>
        public static bool SaveSetting(string key, string value, string category = null,
            string description = null, string dataType = "string", string modifiedBy = null)
        {
            return CreateRepository().SaveSetting(key, value, category, description, dataType, modifiedBy);
        }

        /// <summary>
        /// Saves an app setting value by strongly-typed key
        /// </summary>
        public static bool SaveSetting(AppSettingKey key, string value, string category = null,
            string description = null, string dataType = "string", string modifiedBy = null)
        {
            return SaveSetting(key.ToKey(), value, category, description, dataType, modifiedBy);
        }

        /// <summary>
        /// Gets an app setting as integer
        /// </summary>
        public static int? GetSettingAsInt(string key, int? defaultValue = null)
        {
            return CreateRepository().GetSettingAsInt(key, defaultValue);
        }

        /// <summary>
        /// Gets an app setting as integer by strongly-typed key
        /// </summary>
        public static int? GetSettingAsInt(AppSettingKey key, int? defaultValue = null)
        {
            return GetSettingAsInt(key.ToKey(), defaultValue);
        }

        /// <summary>
        /// Gets an app setting as boolean
        /// </summary>
        public static bool GetSettingAsBool(string key, bool defaultValue = false)
        {
            return CreateRepository().GetSettingAsBool(key, defaultValue);
        }

        /// <summary>
        /// Gets an app setting as boolean by strongly-typed key
        /// </summary>
        public static bool GetSettingAsBool(AppSettingKey key, bool defaultValue = false)
        {
            return GetSettingAsBool(key.ToKey(), defaultValue);
        }

        /// <summary>
        /// Gets all app settings
        /// </summary>
        public static List<AppSettingItem> GetAllSettings()
        {
            return CreateRepository().GetAllSettings();
        }

        /// <summary>
        /// Creates the appropriate repository instance based on database type
        /// </summary>
        private static IAppSettingsRepository CreateRepository()
        {
            // Use override if set (for testing)
            if (RepositoryOverride != null)
            {
                // The override wins over DBSystem for every call, saves included, until it is set
                // back to null. Being static, it is shared by the whole process.
                return RepositoryOverride;
            }

            // DBSystem is read on every call, so changing it switches the store for later calls.
            switch (ConnectionSQLModel.DBSystem)
            {
                case DBSystemName.MSSQL:
                    return new AppSettingsRepositoryMSSQL(new SQLServerPELRIMEXDbContext());
                case DBSystemName.MySQL:
                    return new AppSettingsRepositoryMySQL(new MySQLEQQDbContext());
                case DBSystemName.PostgreSQL:
                // Any DBSystem value not listed falls through to PostgreSQL.
                default:
                    return new AppSettingsRepositoryPostgreSQL(new PostgreSQLEQQDbContext());
            }
        }
    }
}
