using System;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Names of objects used in messages ("{0} is not found.").
    /// </summary>
    public static class CommonConstants
    {
        public const string Query = "Query";
    }

    /// <summary>
    /// Entity names used in messages.
    /// </summary>
    public enum EntityTypes
    {
        Query,
        View,
        Function
    }

    /// <summary>
    /// Controller (object) names used in messages.
    /// </summary>
    public static class ControllerName
    {
        public const string View = "View";
    }

    /// <summary>
    /// Actions written to tQQAspNetUsersAudit.Audit_Action by the forgot-password flow.
    /// </summary>
    public enum PELRIMEXActionAudit
    {
        EMAILSEND,
        NEWPASSWORD
    }

    /// <summary>
    /// Free-text actions passed to IAuditLoggerService.LogAdminActionAsync.
    /// </summary>
    public static class AuditLogConstants
    {
        public static class AdminAction
        {
            public const string UPDATE_SECURITY_USER = "UPDATE_SECURITY_USER";
        }
    }

    /// <summary>
    /// State of a licence reported by the licence service (GetLicenseStatus).
    /// </summary>
    public enum LicenseStatusEnum
    {
        NotUpdated = 0,
        Updated = 1
    }

    /// <summary>
    /// Conversions of request values.
    /// </summary>
    public static class ConvertType
    {
        /// <summary>
        /// The whole number a string holds, or 0 when it holds none.
        /// </summary>
        public static int ToNumber(string value)
        {
            int number;
            return Int32.TryParse(value, out number) ? number : 0;
        }
    }
}
