/*
 * Plugs NpgsqlConnection and NpgsqlParameter into the shared executor, so its per-call connection,
 * binding and row mapping run against PostgreSQL.
 */
using Npgsql;
using System.Data.Common;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Runs SQL on the PostgreSQL EQQuery database (connection string PostgreSQLEQQueryEntities).
    /// </summary>
    public class QueryExecutorPostgreSQL : QueryExecutorBase
    {
        public QueryExecutorPostgreSQL() : base("PostgreSQLEQQueryEntities")
        {
        }

        protected override DbConnection CreateConnection(string connectionString)
        {
            return new NpgsqlConnection(connectionString);
        }

        protected override DbParameter CreateParameter(string name, object value)
        {
            return new NpgsqlParameter(name, value);
        }
    }
}
