/*
 * Hands out a new PostgreSQLEQQueryEntities context on each Create call, through
 * IPostgreSQLEQQDbContext.
 */
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using System.Web;

namespace WelveRio.Helpers
{
    public class PostgreSQLEQQDbContext : IPostgreSQLEQQDbContext
    {
        public PostgreSQLEQQueryEntities Create()
        {
            // Nothing is cached, so the caller owns the context and must dispose it.
            return new PostgreSQLEQQueryEntities();
        }
    }
}
