using WelveRio.Models.IRepository;
using System;
using System.Web;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Concrete implementation of ILicenseHelperWrapper that uses the static LicenseHelper
    /// This allows the repository to use instance methods that can be mocked for testing
    /// </summary>
    public class LicenseHelperWrapper : ILicenseHelperWrapper
    {
        /// <summary>
        /// Gets the client IP address from the current HTTP request
        /// </summary>
        public string GetClientIPAddress()
        {
            // This needs a live request. Outside one, HttpContext.Current is null and this line
            // throws NullReferenceException.
            var request = HttpContext.Current.Request;
            string ipAddress = request.UserHostAddress;

            // Check if request is behind a proxy
            string forwardedHeader = request.Headers["X-Forwarded-For"];
            // When the header is present, its first comma-separated entry is returned as sent,
            // even if UserHostAddress differs. For example, "a, b" yields "a".
            if (!string.IsNullOrEmpty(forwardedHeader))
            {
                // Get the first IP in the chain (the original client IP)
                return forwardedHeader.Split(',')[0].Trim();
            }

            return ipAddress;
        }

        /// <summary>
        /// Checks if Epilogue license feature is available
        /// </summary>
        public bool IsAllowingEpilogue()
        {
            // Each member only forwards to the static LicenseHelper. Results and exceptions are
            // LicenseHelper's unchanged.
            return LicenseHelper.IsAllowingEpilogue();
        }

        /// <summary>
        /// Checks if adding a new query would exceed the active query limit for the specified database
        /// </summary>
        public bool IsExceedActiveQuery(string database)
        {
            return LicenseHelper.IsExceedActiveQuery(database);
        }

        /// <summary>
        /// Checks if adding a new view would exceed the active view limit for the specified database
        /// </summary>
        public bool IsExceedActiveView(string database)
        {
            return LicenseHelper.IsExceedActiveView(database);
        }

        /// <summary>
        /// Checks if adding a new database would exceed the total database limit
        /// </summary>
        public bool IsExceedDatabase()
        {
            return LicenseHelper.IsExceedDatabase();
        }
    }
}
