/*
 * Plain data shapes for audit-log results. A paged envelope wraps a list of single log entries. A
 * per-user activity summary carries the count and latest time of one action, plus a list of recent
 * entries. None of the types has behaviour; callers fill and read the properties.
 */
using System;
using System.Collections.Generic;

namespace WelveRio.Models.DataControllerModels
{
    public class AuditLogViewModels
    {
    }

    public class GetAuditLogsViewModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        /// <summary>
        /// Null until a caller assigns it, since no constructor creates the list.
        /// </summary>
        public List<GetAuditLogViewModel> Data { get; set; }
    }

    public class GetAuditLogViewModel
    {
        public long AuditId { get; set; }
        public string UserId { get; set; }
        public string Action { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string Details { get; set; }
        public string IPAddress { get; set; }
        public string UserAgent { get; set; }
        /// <summary>
        /// Nullable, so an entry can carry no database at all.
        /// </summary>
        public int? DatabaseId { get; set; }
        public DateTime Timestamp { get; set; }
        public string SessionId { get; set; }
    }

    public class GetUserActivityViewModel
    {
        public string Action { get; set; }
        public int Count { get; set; }
        public DateTime LastActivity { get; set; }
        public string UserId { get; set; }
        /// <summary>
        /// Like Data above, null until assigned, because nothing here creates the list.
        /// </summary>
        public List<GetRecentActivitiesViewModel> RecentActivities { get; set; }
    }

    public class GetRecentActivitiesViewModel
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; }
        public string Details { get; set; }
        public DateTime Timestamp { get; set; }
        public string IPAddress { get; set; }
    }
}
