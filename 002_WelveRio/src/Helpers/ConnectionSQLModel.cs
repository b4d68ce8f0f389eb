using System;
using System.Configuration;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Which database engine holds the system database (EQQuery), read once at start from the
    /// appSetting SystemDatabaseServerType (the installer's name for it: MSSQL, MySQL or
    /// PostgreSQL). Without that setting the engine is the one whose connection string is present.
    /// Every repository and factory switches on DBSystem.
    /// </summary>
    public static class ConnectionSQLModel
    {
        public const string SystemDatabaseServerTypeKey = "SystemDatabaseServerType";

        static ConnectionSQLModel()
        {
            DBSystem = ReadDBSystem();
            bool verification;
            UserEmailVirification = Boolean.TryParse(ConfigurationManager.AppSettings["UserEmailVirification"], out verification) && verification;
        }

        public static Constants.DBSystemName DBSystem { get; set; }

        /// <summary>
        /// Whether a new user must confirm the e-mail address (appSetting UserEmailVirification).
        /// </summary>
        public static bool UserEmailVirification { get; set; }

        /// <summary>
        /// The connection string of the PostgreSQL system database.
        /// </summary>
        public static string PostgreSQLSystem
        {
            get
            {
                return ConfigurationManager.ConnectionStrings["PostgreSQLEQQueryEntities"]?.ConnectionString;
            }
        }

        /// <summary>
        /// Action types of tQQSecurityOption rows.
        /// </summary>
        public static class DBSecurityOptionActionType
        {
            public const string ChangePasswordByEmail = "ChangePasswordByEmail";
        }

        private static Constants.DBSystemName ReadDBSystem()
        {
            Constants.DBSystemName dbSystem;
            var setting = ConfigurationManager.AppSettings[SystemDatabaseServerTypeKey];
            if (!String.IsNullOrWhiteSpace(setting) && Enum.TryParse(setting.Trim(), true, out dbSystem) && Enum.IsDefined(typeof(Constants.DBSystemName), dbSystem))
            {
                return dbSystem;
            }

            if (ConfigurationManager.ConnectionStrings["PostgreSQLEQQueryEntities"] != null)
            {
                return Constants.DBSystemName.PostgreSQL;
            }
            if (ConfigurationManager.ConnectionStrings["MySQLEQQueryEntities"] != null)
            {
                return Constants.DBSystemName.MySQL;
            }
            return Constants.DBSystemName.MSSQL;
        }
    }
}
