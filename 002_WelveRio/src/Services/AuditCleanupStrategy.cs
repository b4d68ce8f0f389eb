/*
 * Deletes audit-log rows older than a retention period on whichever database system is configured.
 * The factory reads ConnectionSQLModel.DBSystem and pairs that system's query executor with a
 * DELETE written in its own identifier quoting. The strategy then binds a UTC cut-off as @p0, runs
 * the statement once and logs how many rows it removed.
 */
using WelveRio.Helpers;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.Repository;
using WelveRio.Services.IServices;
using log4net;
using System;
using System.Threading.Tasks;

namespace WelveRio.Services
{
    /// <summary>
    /// Picks the audit clean-up of the configured database system, the same way
    /// AuditLoggerStrategyFactory picks the audit writer.
    /// </summary>
    public class AuditCleanupStrategyFactory : IAuditCleanupStrategyFactory
    {
        private readonly QueryExecutorMSSQL _mSSQLExecutor;
        private readonly QueryExecutorMySQL _mySQLExecutor;
        private readonly QueryExecutorPostgreSQL _postgreSQLExecutor;

        public AuditCleanupStrategyFactory(QueryExecutorMSSQL mSSQLExecutor, QueryExecutorMySQL mySQLExecutor, QueryExecutorPostgreSQL postgreSQLExecutor)
        {
            _mSSQLExecutor = mSSQLExecutor;
            _mySQLExecutor = mySQLExecutor;
            _postgreSQLExecutor = postgreSQLExecutor;
        }

        /// <summary>
        /// DBSystem is read on every call, so a change to it applies to the next strategy created.
        /// An unrecognised value throws rather than returning null.
        /// </summary>
        public IAuditCleanupStrategy GetCleanupOldAuditLogsStrategy()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return new AuditCleanupStrategy(_mSSQLExecutor, "DELETE FROM dbo.tQQAuditLog WHERE [Timestamp] < @p0");
                case Constants.DBSystemName.MySQL:
                    return new AuditCleanupStrategy(_mySQLExecutor, "DELETE FROM tqqauditlog WHERE `Timestamp` < @p0");
                case Constants.DBSystemName.PostgreSQL:
                    return new AuditCleanupStrategy(_postgreSQLExecutor, "DELETE FROM public.\"tQQAuditLog\" WHERE \"Timestamp\" < @p0");
                default:
                    throw new InvalidOperationException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }
    }

    /// <summary>
    /// Deletes the tQQAuditLog rows older than the retention period; the statement is the
    /// database system's own, the cut-off time its only parameter.
    /// </summary>
    public class AuditCleanupStrategy : IAuditCleanupStrategy
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(AuditCleanupStrategy));
        private readonly IQueryExecutor _executor;
        private readonly string _deleteStatement;

        public AuditCleanupStrategy(IQueryExecutor executor, string deleteStatement)
        {
            _executor = executor;
            _deleteStatement = deleteStatement;
        }

        public Task CleanupOldAuditLogs(int retentionDays)
        {
            // Zero or less is refused, since a cut-off of now or later would remove every row.
            if (retentionDays <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(retentionDays), "Retention must be at least one day.");
            }
            // Timestamps are written in UTC by the audit writers.
            DateTime cutOff = DateTime.UtcNow.AddDays(-retentionDays);
            // With 90 days, rows whose Timestamp is earlier than now minus 90 days are deleted. A
            // row exactly at the cut-off stays, because the comparison is strict.
            int deleted = _executor.ExecuteNonQuery(_deleteStatement, cutOff);
            _log.Info($"Audit clean-up removed {deleted} row(s) older than {cutOff:u}.");
            // The work runs synchronously, so the returned task is already finished. Executor
            // exceptions are thrown from the call itself rather than through the task.
            return Task.CompletedTask;
        }
    }
}
