using System;

namespace ValraRia.Model
{
    /// <summary>
    /// One line of the installer's log: its text, severity, optional detail (a stack trace or
    /// serialized exception) and the time it was made.
    /// </summary>
    public class Log
    {
        public Log(string logText)
            : this(logText, LogType.Info, null)
        {
        }

        public Log(string logText, string logDetail)
            : this(logText, LogType.Info, logDetail)
        {
        }

        public Log(string logText, LogType logType, string logDetail = null)
        {
            LogText = logText;
            LogType = logType;
            LogDetail = logDetail;
            CreatedDate = DateTime.Now;
        }

        public string LogText { get; set; }

        public LogType LogType { get; set; }

        public string LogDetail { get; set; }

        public DateTime CreatedDate { get; set; }
    }
}
