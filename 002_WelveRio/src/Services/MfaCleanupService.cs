/*
 * Removes expired MFA sessions and verification codes through the Entity Framework context that
 * matches ConnectionSQLModel.DBSystem, then returns how many were counted for deletion. The SQL
 * Server, MySQL and PostgreSQL branches repeat the same steps against their own context, which
 * differ only in entity set names. Any other DBSystem value deletes nothing and returns 0.
 * Failures are logged and rethrown, so callers still see the exception.
 */
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Services.IServices;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace WelveRio.Services
{
    /// <summary>
    /// Service for cleaning up expired MFA sessions and verification codes.
    /// </summary>
    public class MfaCleanupService : IMfaCleanupService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MfaCleanupService));

        /// <summary>
        /// Cleans up expired MFA sessions and verification codes from the database.
        /// Should be called periodically to prevent table bloat.
        /// </summary>
        /// <returns>The number of records deleted.</returns>
        public async Task<int> CleanupExpiredMfaRecords()
        {
            // Set only inside a branch, after SaveChangesAsync has succeeded.
            int totalDeleted = 0;

            try
            {
                // The database kind is read on every call, so the branch follows the current
                // setting.
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    // The context lives only for this cleanup and is disposed when the branch
                    // ends.
                    using (var context = new SQLServerEQQueryEntities())
                    {
                        // Delete expired MFA sessions
                        var expiredSessions = context.tQQMfaSessions.Where(s => s.ExpiresAt < DateTime.UtcNow);
                        // Count runs its own query; a row counts as expired only when ExpiresAt is
                        // strictly before the current UTC time, so one expiring exactly now is
                        // kept.
                        int deletedSessions = expiredSessions.Count();
                        // RemoveRange enumerates the query again, loading the matching rows and
                        // marking them deleted; nothing leaves the database until
                        // SaveChangesAsync.
                        context.tQQMfaSessions.RemoveRange(expiredSessions);

                        // Delete expired verification codes
                        var expiredCodes = context.tQQMfaVerificationCodes.Where(c => c.ExpiresAt < DateTime.UtcNow);
                        int deletedCodes = expiredCodes.Count();
                        context.tQQMfaVerificationCodes.RemoveRange(expiredCodes);

                        // Save changes
                        await context.SaveChangesAsync();
                        // The total is the sum of the two earlier counts, not a figure reported by
                        // SaveChangesAsync.
                        totalDeleted = deletedSessions + deletedCodes;

                        Log.Info($"MFA Cleanup: Deleted {deletedSessions} sessions and {deletedCodes} verification codes (Total: {totalDeleted})");
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    // The MySQL entity sets use lowercase names; the steps match the SQL Server
                    // branch.
                    using (var context = new MySQLEQQueryEntities())
                    {
                        // Delete expired MFA sessions
                        var expiredSessions = context.tqqmfasessions.Where(s => s.ExpiresAt < DateTime.UtcNow);
                        int deletedSessions = expiredSessions.Count();
                        context.tqqmfasessions.RemoveRange(expiredSessions);

                        // Delete expired verification codes
                        var expiredCodes = context.tqqmfaverificationcodes.Where(c => c.ExpiresAt < DateTime.UtcNow);
                        int deletedCodes = expiredCodes.Count();
                        context.tqqmfaverificationcodes.RemoveRange(expiredCodes);

                        // Save changes
                        await context.SaveChangesAsync();
                        totalDeleted = deletedSessions + deletedCodes;

                        Log.Info($"MFA Cleanup: Deleted {deletedSessions} sessions and {deletedCodes} verification codes (Total: {totalDeleted})");
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    // Same steps for PostgreSQL, whose context uses the same set names as SQL
                    // Server.
                    using (var context = new PostgreSQLEQQueryEntities())
                    {
                        // Delete expired MFA sessions
                        var expiredSessions = context.tQQMfaSessions.Where(s => s.ExpiresAt < DateTime.UtcNow);
                        int deletedSessions = expiredSessions.Count();
                        context.tQQMfaSessions.RemoveRange(expiredSessions);

                        // Delete expired verification codes
                        var expiredCodes = context.tQQMfaVerificationCodes.Where(c => c.ExpiresAt < DateTime.UtcNow);
                        int deletedCodes = expiredCodes.Count();
                        context.tQQMfaVerificationCodes.RemoveRange(expiredCodes);

                        // Save changes
                        await context.SaveChangesAsync();
                        totalDeleted = deletedSessions + deletedCodes;

                        Log.Info($"MFA Cleanup: Deleted {deletedSessions} sessions and {deletedCodes} verification codes (Total: {totalDeleted})");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged here and then rethrown unchanged, so no total is
                // returned on failure.
                Log.Error("Error during MFA cleanup", ex);
                throw;
            }

            // 0 when DBSystem matches none of the three branches or nothing had expired.
            return totalDeleted;
        }
    }
}
