/*
 * Audit clean-up by age; callers who omit retentionDays get 180.
 */
using System.Threading.Tasks;

namespace WelveRio.Services.IServices
{
    public interface IAuditCleanupService
    {
        Task CleanupOldAuditLogs(int retentionDays = 180);
    }
}
