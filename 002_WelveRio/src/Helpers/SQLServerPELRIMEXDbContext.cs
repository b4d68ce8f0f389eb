/*
 * Each Create call returns a new SQL Server entity context; nothing here keeps or disposes it, so
 * the caller owns it.
 */
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.Helpers
{
    /// <summary>
    /// SQL Server implementation of ISQLServerPELRIMEXDbContext
    /// </summary>
    public class SQLServerPELRIMEXDbContext : ISQLServerPELRIMEXDbContext
    {
        public SQLServerEQQueryEntities Create()
        {
            return new SQLServerEQQueryEntities();
        }
    }
}
