/*
 * Plugs MySqlConnection and MySqlParameter into the shared executor, so its per-call connection,
 * binding and row mapping run against MySQL.
 */
using MySql.Data.MySqlClient;
using System.Data.Common;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Runs SQL on the MySQL/MariaDB EQQuery database (connection string MySQLEQQueryEntities).
    /// </summary>
    public class QueryExecutorMySQL : QueryExecutorBase
    {
        public QueryExecutorMySQL() : base("MySQLEQQueryEntities")
        {
        }

        protected override DbConnection CreateConnection(string connectionString)
        {
            return new MySqlConnection(connectionString);
        }

        protected override DbParameter CreateParameter(string name, object value)
        {
            return new MySqlParameter(name, value);
        }
    }
}
