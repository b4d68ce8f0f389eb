/*
 * Plain entity for one logged error: a Guid id, application, host, type, source, message, user,
 * status code, UTC time, sequence number, full XML record and correlation id.
 */
using System;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    public class tQQErrorLog
    {
        public Guid ErrorId { get; set; }
        public string Application { get; set; }
        public string Host { get; set; }
        public string Type { get; set; }
        public string Source { get; set; }
        public string Message { get; set; }
        public string User { get; set; }
        public int StatusCode { get; set; }
        public DateTime TimeUtc { get; set; }
        public int Sequence { get; set; }
        public string AllXml { get; set; }
        public string CorrelationId { get; set; }
    }
}
