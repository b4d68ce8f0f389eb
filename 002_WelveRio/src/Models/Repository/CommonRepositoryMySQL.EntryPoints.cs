using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using System;
using System.Configuration;
using System.Linq;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// The services the MySQL common repository uses, and its entry points. Cloning views and
    /// queries between databases and exporting them are implemented for SQL Server and PostgreSQL;
    /// on MySQL they refuse with NotSupportedException.
    /// </summary>
    public partial class CommonRepositoryMySQL : CommonRepositoryBase
    {
        private IManageViewRepository _manageViewRepository;
        private IManageQueryRepository _manageQueryRepository;
        private IUtilityWrapper _utilityWrapper;
        private readonly IMySQLEQQDbContext _mySQLEQQDbContext;
        private readonly IQueryExecutor _executor;

        public CommonRepositoryMySQL(IRepositoryResolveFactory repository,
                                        IUtilityWrapper utilityWrapper,
                                        IMySQLEQQDbContext mySQLEQQDbContext,
                                        IQueryExecutor executor)
        {
            _manageViewRepository = repository.ResolveManageViewRepository();
            _manageQueryRepository = repository.ResolveManageQueryRepository();
            _utilityWrapper = utilityWrapper;
            _mySQLEQQDbContext = mySQLEQQDbContext;
            _executor = executor;
        }

        public override CloneDataFromRDBMSToRDBMSViewMode CloneDataFromDBToDB(CloneDataFromDBToDBBindingModel model, string userId)
        {
            throw new NotSupportedException("Cloning views and queries between databases is not available for MySQL.");
        }

        public override ExportViewsAndQueriesViewModel ExportViewsAndQueries(ExportViewsAndQueriesBindingModel model, string userId)
        {
            throw new NotSupportedException("Exporting views and queries is not available for MySQL.");
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when no user row has this id, and returns quietly
        /// otherwise.
        /// </summary>
        public override void ValidateUser(string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                if (!context.tqqaspnetusers.Any(s => s.Id == userId))
                    throw new UnauthorizedAccessException();
            }
        }

        /// <summary>
        /// The clone command timeout in seconds from appSettings Clone:CommandTimeoutSeconds; a
        /// missing, unparsable, zero or negative value gives 300.
        /// </summary>
        private static int GetCloneCommandTimeout()
        {
            int timeout;
            if (int.TryParse(ConfigurationManager.AppSettings["Clone:CommandTimeoutSeconds"], out timeout) && timeout > 0)
            {
                return timeout;
            }
            return 300;
        }
    }
}
