using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Reads the audit trail written by the audit logger strategies.
    /// </summary>
    public interface IAuditRepository
    {
        Task<GetAuditLogsViewModel> GetAuditLogs(DateTime? fromDate = null, DateTime? toDate = null, string userId = null, string action = null, int page = 1, int pageSize = 100);
        Task<List<GetUserActivityViewModel>> GetUserActivity(string userId, DateTime? fromDate = null, DateTime? toDate = null);
    }
}
