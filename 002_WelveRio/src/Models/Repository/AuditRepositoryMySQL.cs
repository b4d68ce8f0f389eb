/*
 * Builds an Entity Framework query over tqqauditlogs from optional filters and projects the
 * entries into view models inside the query. GetAuditLogs counts the filtered set and then reads
 * one page of it, newest first. GetUserActivity summarises a user's latest entries per action. An
 * error in either method is rethrown as a plain Exception carrying the collected messages.
 */
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Reads audit trails from MySQL; each call opens its own context from the factory and
    /// disposes it before returning.
    /// </summary>
    public class AuditRepositoryMySQL : AuditRepositoryBase
    {
        private readonly IMySQLEQQDbContext _context;

        public AuditRepositoryMySQL(IMySQLEQQDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Filters combine with AND. A null date, or a null or empty user or action, leaves that
        /// filter out. Both date bounds are inclusive, so an entry stamped exactly at fromDate or
        /// toDate is kept.
        /// </summary>
        public override async Task<GetAuditLogsViewModel> GetAuditLogs(
            DateTime? fromDate = null,
            DateTime? toDate = null,
            string userId = null,
            string action = null,
            int page = 1,
            int pageSize = 100)
        {
            try
            {
                using (MySQLEQQueryEntities context = _context.Create())
                {
                    var query = context.tqqauditlogs.AsQueryable();

                    if (fromDate.HasValue)
                        query = query.Where(a => a.Timestamp >= fromDate.Value);

                    if (toDate.HasValue)
                        query = query.Where(a => a.Timestamp <= toDate.Value);

                    if (!string.IsNullOrEmpty(userId))
                        query = query.Where(a => a.UserId == userId);

                    if (!string.IsNullOrEmpty(action))
                        query = query.Where(a => a.Action == action);

                    // Counted before ordering and paging, so TotalItems is the total number of
                    // matches across all pages.
                    var totalCount = await query.CountAsync();
                    // Pages start at 1: page 2 with pageSize 50 skips 50 entries and returns
                    // entries 51 to 100, newest first. Ordering precedes Skip because Entity
                    // Framework only skips rows of an ordered query.
                    var auditLogs = await query
                        .OrderByDescending(a => a.Timestamp)
                        .Skip((page - 1) * pageSize)
                        .Take(pageSize)
                        .Select(a => new GetAuditLogViewModel
                        {
                            AuditId = a.AuditId,
                            UserId = a.UserId,
                            Action = a.Action,
                            EntityType = a.EntityType,
                            EntityId = a.EntityId,
                            Details = a.Details,
                            IPAddress = a.IPAddress,
                            UserAgent = a.UserAgent,
                            DatabaseId = a.DatabaseId,
                            Timestamp = a.Timestamp,
                            SessionId = a.SessionId
                        })
                        .ToListAsync();

                    // CurrentPage and ItemPerPage repeat the request, so a page past the end
                    // returns them with an empty Data list.
                    return new GetAuditLogsViewModel
                    {
                        TotalItems = totalCount,
                        CurrentPage = page,
                        ItemPerPage = pageSize,
                        Data = auditLogs
                    };
                }
            }
            catch (Exception ex)
            {
                // The caller receives a plain Exception whose message is built by
                // Utility.GetAllMessages with this separator. Neither the original type nor its
                // stack travels with it.
                string messages = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new Exception(messages);
            }
        }

        public override async Task<List<GetUserActivityViewModel>> GetUserActivity(
            string userId,
            DateTime? fromDate = null,
            DateTime? toDate = null)
        {
            try
            {
                using (MySQLEQQueryEntities context = _context.Create())
                {
                    // The user filter always applies. The date bounds are optional and inclusive.
                    var query = context.tqqauditlogs
                        .Where(a => a.UserId == userId)
                        .AsQueryable();

                    if (fromDate.HasValue)
                        query = query.Where(a => a.Timestamp >= fromDate.Value);

                    if (toDate.HasValue)
                        query = query.Where(a => a.Timestamp <= toDate.Value);

                    // Only the 1000 newest matching entries are grouped, so Count and LastActivity
                    // reflect that window: with 1200 entries in range, the oldest 200 are not
                    // counted. Each action group lists at most its 10 newest entries, all built in
                    // one database query.
                    var activities = await query
                        .OrderByDescending(a => a.Timestamp)
                        .Take(1000)
                        .GroupBy(a => a.Action)
                        .Select(g => new GetUserActivityViewModel
                        {
                            Action = g.Key,
                            Count = g.Count(),
                            LastActivity = g.Max(a => a.Timestamp),
                            UserId = userId,
                            RecentActivities = g
                                .OrderByDescending(a => a.Timestamp)
                                .Take(10)
                                .Select(a => new GetRecentActivitiesViewModel
                                {
                                    EntityId = a.EntityId,
                                    EntityType = a.EntityType,
                                    Details = a.Details,
                                    Timestamp = a.Timestamp,
                                    IPAddress = a.IPAddress
                                })
                                .ToList()
                        })
                        .ToListAsync();

                    return activities;
                }
            }
            catch (Exception ex)
            {
                string messages = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new Exception(messages);
            }
        }
    }
}
