using System.Threading.Tasks;

namespace WelveRio.Services.IServices
{
    /// <summary>
    /// Deletes audit rows older than the retention period on one database system.
    /// </summary>
    public interface IAuditCleanupStrategy
    {
        Task CleanupOldAuditLogs(int retentionDays);
    }
}
