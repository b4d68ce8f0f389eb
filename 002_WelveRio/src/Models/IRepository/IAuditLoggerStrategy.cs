using WelveRio.Helpers;
using System.Threading.Tasks;

namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Writes one audit row to tQQAuditLog on one database system.
    /// </summary>
    public interface IAuditLoggerStrategy
    {
        Task LogAsync(string userId, Constants.AuditAction action, string entityType, string entityId = null, object details = null, string ipAddress = null);
    }
}
