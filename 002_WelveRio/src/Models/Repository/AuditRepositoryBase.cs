/*
 * Declares the two audit reads that each database-specific subclass must supply: a filtered, paged
 * list of audit entries, and a per-action summary for one user. The class holds no state and no
 * shared logic.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Reader of tQQAuditLog; one subclass per database system.
    /// </summary>
    public abstract class AuditRepositoryBase : IAuditRepository
    {
        public abstract Task<GetAuditLogsViewModel> GetAuditLogs(
            DateTime? fromDate = null,
            DateTime? toDate = null,
            string userId = null,
            string action = null,
            int page = 1,
            int pageSize = 100);

        public abstract Task<List<GetUserActivityViewModel>> GetUserActivity(
            string userId,
            DateTime? fromDate = null,
            DateTime? toDate = null);
    }
}
