/*
 * Supplies the audit clean-up for the currently configured database system.
 */
namespace WelveRio.Services.IServices
{
    public interface IAuditCleanupStrategyFactory
    {
        IAuditCleanupStrategy GetCleanupOldAuditLogsStrategy();
    }
}
