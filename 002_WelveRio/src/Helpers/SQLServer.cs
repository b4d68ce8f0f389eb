using System.Collections.Generic;
using System.Linq;
using WelveRio.Models.ModelContexts.MySQLContext;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Reads of the MySQL system database that the MySQL user creation works from: the e-mail
    /// addresses and phone numbers already taken, the security options kept by key, and database
    /// names.
    /// </summary>
    public static class SQLServer
    {
        /// <summary>
        /// Security options kept in the app settings (tQQAppSettings) under their own name, each a
        /// comma-separated list.
        /// </summary>
        public enum tQQSecurityOptionPropKeys
        {
            DefaultRolesOnCreation,
            DefaultUserDatabasesOnCreation
        }

        /// <summary>
        /// The e-mail addresses and phone numbers of the existing users.
        /// </summary>
        public static void MySQLToSQLServerRecords(out List<string> emails, out List<string> phoneNumbers)
        {
            using (var context = new MySQLEQQueryEntities())
            {
                var users = context.tqqaspnetusers.Select(u => new { u.Email, u.PhoneNumber }).ToList();
                emails = users.Where(u => !string.IsNullOrEmpty(u.Email)).Select(u => u.Email).ToList();
                phoneNumbers = users.Where(u => !string.IsNullOrEmpty(u.PhoneNumber)).Select(u => u.PhoneNumber).ToList();
            }
        }

        /// <summary>
        /// The value of each security option key, in the order of the keys ("" when not set).
        /// </summary>
        public static void GetTSecurityOptionsPropValue(out List<string> values, List<tQQSecurityOptionPropKeys> keys)
        {
            values = keys.Select(key => AppSettingsHelper.GetSetting(key.ToString(), string.Empty) ?? string.Empty).ToList();
        }

        /// <summary>
        /// The names of the databases with the given ids, in the order of the ids; unknown ids are
        /// left out.
        /// </summary>
        public static void GetDatabaseName(out List<string> databaseNames, List<int> databaseIds)
        {
            using (var context = new MySQLEQQueryEntities())
            {
                var names = context.tqqdatabases
                    .Where(d => databaseIds.Contains(d.DatabaseId))
                    .Select(d => new { d.DatabaseId, d.Database })
                    .ToList();
                databaseNames = databaseIds
                    .Select(id => names.FirstOrDefault(n => n.DatabaseId == id))
                    .Where(n => n != null)
                    .Select(n => n.Database)
                    .ToList();
            }
        }
    }
}
