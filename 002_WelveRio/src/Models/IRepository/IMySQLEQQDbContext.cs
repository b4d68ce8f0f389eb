using WelveRio.Models.ModelContexts.MySQLContext;

namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Factory of MySQL EQQuery contexts; each call returns a new context the caller disposes.
    /// </summary>
    public interface IMySQLEQQDbContext
    {
        MySQLEQQueryEntities Create();
    }
}
