using System;
using log4net;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Writes errors to the log4net log.
    /// </summary>
    public static class LoggerHelper
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(LoggerHelper));

        public static void Error(string message, Exception exception)
        {
            _log.Error(message, exception);
        }
    }
}
