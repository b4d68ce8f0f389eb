/*
 * Hands out a new MySQLEQQueryEntities on every Create call, so each caller gets its own context
 * instance.
 */
using System.Web;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;

namespace WelveRio.Helpers
{
    /// <summary>
    /// MySQL implementation of IMySQLEQQDbContext
    /// </summary>
    public class MySQLEQQDbContext : IMySQLEQQDbContext
    {
        public MySQLEQQueryEntities Create()
        {
            return new MySQLEQQueryEntities();
        }
    }
}
