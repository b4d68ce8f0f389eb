/*
 * Deletes old audit logs through a strategy taken from the factory once at construction, but only
 * when the AuditEnabled setting is true; a positive AuditRetentionDays setting overrides the
 * retentionDays argument.
 */
using WelveRio.Services.IServices;
using static WelveRio.Helpers.Constants;
using System;
using WelveRio.Properties;
using System.Net.Http;
using System.Threading.Tasks;
using log4net;

namespace WelveRio.Services
{
    public class AuditCleanupService : IAuditCleanupService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(AuditCleanupService));
        private readonly IAuditCleanupStrategy _strategy;

        public AuditCleanupService(IAuditCleanupStrategyFactory factory)
        {
            _strategy = factory.GetCleanupOldAuditLogsStrategy();
        }

        public async Task CleanupOldAuditLogs(int retentionDays = 180)
        {
            //Allow settings to override the default
            int getRetentionDays = (Settings.Default.AuditRetentionDays is int settingRetentionDays && settingRetentionDays > 0) ? settingRetentionDays : retentionDays;
            // A missing, non-bool or false setting skips cleanup; a retention setting of 0 falls
            // back to the argument, 180 by default.
            bool getAuditEnabled = (Settings.Default.AuditEnabled is bool settingAuditEnabled && settingAuditEnabled) ? settingAuditEnabled : false;

            if (!getAuditEnabled)
            {
                _log.Info("Audit logging is disabled.");
                return;
            }

            await _strategy.CleanupOldAuditLogs(getRetentionDays);
        }
    }
}
