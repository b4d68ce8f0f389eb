/*
 * Declares the audit calls used across the app: LogAsync with an AuditAction, an entity and
 * optional details, plus shortcuts for view and query access, query runs, login, logout and admin
 * actions. Every method returns a Task and takes an optional ipAddress.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Audit trail writer used by controllers, filters and handlers.
    /// </summary>
    public interface IAuditLoggerService
    {
        /// <summary>
        /// Has the same signature as IAuditLoggerStrategy.LogAsync; details is typed object, so any
        /// value can be passed.
        /// </summary>
        Task LogAsync(string userId, Constants.AuditAction action, string entityType, string entityId = null, object details = null, string ipAddress = null);
        Task LogViewAccessAsync(string userId, int? viewId, string viewName, string ipAddress = null);
        Task LogQueryAccessAsync(string userId, int? queryId, string queryName, string ipAddress = null);
        Task LogQueryExecutionAsync(string userId, int? queryId, string queryName, int recordCount, string ipAddress = null, List<PELRIMEXParameter> parameters = null);
        Task LogLoginAsync(string userId, bool success, string ipAddress = null, string userAgent = null);
        Task LogOutAsync(string userId, bool success, string ipAddress = null, string userAgent = null);
        Task LogAdminActionAsync(string userId, string action, string details, string ipAddress = null);
    }
}
