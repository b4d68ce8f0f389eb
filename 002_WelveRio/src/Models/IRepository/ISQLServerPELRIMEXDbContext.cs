using WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Factory of SQL Server EQQuery contexts, the SQL Server counterpart of IMySQLEQQDbContext and
    /// IPostgreSQLEQQDbContext.
    /// </summary>
    public interface ISQLServerPELRIMEXDbContext
    {
        SQLServerEQQueryEntities Create();
    }
}
