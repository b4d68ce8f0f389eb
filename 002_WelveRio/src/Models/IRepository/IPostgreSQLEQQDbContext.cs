using WelveRio.Models.ModelContexts.PostgreSQLContext;

namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Factory of PostgreSQL EQQuery contexts; each call returns a new context the caller disposes.
    /// </summary>
    public interface IPostgreSQLEQQDbContext
    {
        PostgreSQLEQQueryEntities Create();
    }
}
