/*
 * Hands out the IAuditLoggerStrategy through which audit rows get written.
 */
namespace WelveRio.Models.IRepository
{
    public interface IAuditLoggerStrategyFactory
    {
        IAuditLoggerStrategy GetAuditLoggerStrategy();
    }
}
