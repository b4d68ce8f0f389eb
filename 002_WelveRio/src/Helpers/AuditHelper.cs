using System.Web;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Who and from where, for the rows of the user audit table.
    /// </summary>
    public static class AuditHelper
    {
        /// <summary>
        /// [0] where the request comes from ("address | user agent"), [1] the signed-in user name,
        /// or "Anonymous". The caller names its system database kind ("postgresql" or "other");
        /// both kinds read the request the same way.
        /// </summary>
        public static string[] GetUserAgentAndTOP(string systemKind)
        {
            var context = HttpContext.Current;
            string address = string.Empty;
            string userAgent = string.Empty;
            string userName = "Anonymous";
            if (context != null)
            {
                address = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                if (string.IsNullOrEmpty(address))
                {
                    address = context.Request.UserHostAddress;
                }
                userAgent = context.Request.UserAgent ?? string.Empty;
                if (context.User != null && context.User.Identity != null && context.User.Identity.IsAuthenticated)
                {
                    userName = context.User.Identity.Name;
                }
            }
            return new[] { string.Format("{0} | {1}", address, userAgent), userName };
        }
    }
}
