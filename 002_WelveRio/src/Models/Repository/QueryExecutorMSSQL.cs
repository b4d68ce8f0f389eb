using System.Data.Common;
using System.Data.SqlClient;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Runs SQL on the SQL Server EQQuery database (connection string SQLServerEQQueryEntities).
    /// </summary>
    public class QueryExecutorMSSQL : QueryExecutorBase
    {
        public QueryExecutorMSSQL() : base("SQLServerEQQueryEntities")
        {
        }

        protected override DbConnection CreateConnection(string connectionString)
        {
            return new SqlConnection(connectionString);
        }

        protected override DbParameter CreateParameter(string name, object value)
        {
            return new SqlParameter(name, value);
        }
    }
}
