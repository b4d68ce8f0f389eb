using System.Collections.Generic;
using System.ComponentModel;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Shared names, enumerations and messages of the back end. Files either qualify the members
    /// (Constants.DBSystemName.MySQL) or import them with "using static WelveRio.Helpers.Constants".
    /// Where an enum carries a Description, that text is what Utility.GetEnumDescription returns
    /// and what the database rows (tQQStatus, tQQConditionType ...) hold.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The system database engine. Same names and numbers as the installer's
        /// Constants.DBSystemName, whose name is written to the appSetting SystemDatabaseServerType.
        /// </summary>
        public enum DBSystemName
        {
            [Description("MSSQL")]
            MSSQL = 0,
            [Description("MySQL")]
            MySQL = 1,
            [Description("PostgreSQL")]
            PostgreSQL = 2
        }

        /// <summary>
        /// Lifecycle of queries and views. The numbers are the StatusId of the tQQStatus rows
        /// (1, 2, 4, 128, 256, 512) and follow the lifecycle order, since callers compare ids with
        /// ">=" ("In Process or any later status"). NotSent is the state of a notification that was
        /// not mailed yet.
        /// </summary>
        public enum Status
        {
            [Description("Not Sent")]
            NotSent = 0,
            [Description("In Process")]
            InProcess = 1,
            [Description("All Saved")]
            AllSaved = 2,
            [Description("Generated")]
            Generated = 4,
            [Description("Active")]
            Active = 128,
            [Description("Inactive")]
            Inactive = 256,
            [Description("Void")]
            Void = 512
        }

        /// <summary>
        /// Role areas. Each name is a column of tQQAspNetUserRole, read by Utility.VerifyUserRole as
        /// "{role} >= {level}"; the number is the PermissionId of the area's tQQPermission row.
        /// </summary>
        public enum PELRIMEXRole
        {
            [Description("Use Query")]
            UseQQ = 1,
            [Description("Manage Query")]
            ManageQQ = 2,
            [Description("Manage View")]
            ManageView = 3,
            [Description("Settings Admin")]
            SettingsAdmin = 4,
            [Description("Security Admin")]
            SecurityAdmin = 5,
            [Description("Update App Data")]
            UpdateAppData = 6,
            [Description("Manage Function")]
            ManageFunction = 7,
            [Description("Query and Admin")]
            QUERYANDADMIN = 8
        }

        /// <summary>
        /// Permission levels stored in the role columns of tQQAspNetUserRole: View for reads, Use
        /// for anything that changes or runs an object (Use includes View). The upper-case levels
        /// name the role templates (viewer, contributor, administrator, super admin, custom).
        /// </summary>
        public enum PELRIMEXPermissionLevel
        {
            None = 0,
            View = 1,
            Use = 2,
            VIEWER = 3,
            CONTRIBUTOR = 4,
            ADMINISTRATOR = 5,
            SUPERADMIN = 6,
            CUSTOM = 7
        }

        /// <summary>
        /// Condition types of query parameters and view conditions; the Description is the
        /// ConditionTypeLabel / ParamTypeLabel stored with them.
        /// </summary>
        public enum ConditionType
        {
            [Description("Is Equal To")]
            IsEqualTo = 1,
            [Description("Is Not Equal To")]
            IsNotEqualTo = 2,
            [Description("Is Less Than")]
            IsLessThan = 3,
            [Description("Is Less Than Or Equal To")]
            IsLessThanOrEqualTo = 4,
            [Description("Contains")]
            Contains = 5,
            [Description("Does Not Contain")]
            DoesNotContain = 6,
            [Description("Begins With")]
            BeginsWith = 7,
            [Description("Does Not Begin With")]
            DoesNotBeginWith = 8,
            [Description("Ends With")]
            EndsWith = 9,
            [Description("Does Not End With")]
            DoesNotEndWith = 10,
            [Description("List Include")]
            ListInclude = 11,
            [Description("List Exclude")]
            ListExclude = 12,
            [Description("Is Null Or Not Null")]
            IsNullOrNotNull = 13,
            [Description("From To Range")]
            FromToRange = 14,
            [Description("Output")]
            Output = 15
        }

        /// <summary>
        /// Grouping options of selected columns; the Description is the stored GroupingOption text.
        /// </summary>
        public enum GroupingOption
        {
            [Description("None")]
            NONE = 0,
            [Description("Group By")]
            GROUPBY = 1,
            [Description("Sum")]
            SUM = 2,
            [Description("Avg")]
            AVG = 3,
            [Description("Where")]
            WHERE = 4
        }

        /// <summary>
        /// Export file types; callers compare the name (ToString) with the requested FileType.
        /// </summary>
        public enum ExportType
        {
            CSV,
            XLSX,
            JSON,
            TwoLevel,
            PRINT
        }

        /// <summary>
        /// Data types offered for new (computed) columns; callers compare the name.
        /// </summary>
        public enum NewColumnDataType
        {
            Nvarchar,
            Float,
            Datetime,
            Bit
        }

        /// <summary>
        /// SQL object types of tQQTypeSQL; callers compare the name with its SQLType column.
        /// </summary>
        public enum TypeSQL
        {
            Recordset
        }

        /// <summary>
        /// Actions written to the audit log (the Action column holds the name).
        /// </summary>
        public enum AuditAction
        {
            Login,
            FailedLogin,
            Logout,
            View,
            ViewCreated,
            QueryAccess,
            QueryExecution,
            QueryModified,
            AdminAction,
            Unauthorized,
            ForbiddenAccess
        }

        /// <summary>
        /// Channel a notification goes out on (tQQNotificationLog.CommChannel).
        /// </summary>
        public enum CommChannelType
        {
            EMAIL = 0
        }

        /// <summary>
        /// Kind of message a notification carries (tQQNotificationLog.MessageType).
        /// </summary>
        public enum MessageType
        {
            EMPTY = 0
        }

        /// <summary>
        /// Kinds of role templates kept per user.
        /// </summary>
        public static class UserRoleTemplateType
        {
            public const string APP_USER_ROLE_ENTRYMVC = "APP_USER_ROLE_ENTRYMVC";
            public const string APP_USER_ROLE_ACCESS_DATABASE = "APP_USER_ROLE_ACCESS_DATABASE";
        }

        /// <summary>
        /// Names of the tables shown in messages.
        /// </summary>
        public static class tableCaption
        {
            public const string USER = "User";
        }

        public static class Messages
        {
            public const string UserIDNotFound = "User Id is not found or inactive.";
            public const string DatabaseIDNotValid = "Database Id is not found or inactive.";
            /// <summary>
            /// {0} is the name of the object that was looked for.
            /// </summary>
            public const string NotFoundError = "{0} is not found.";
            public const string TableQuery = "Query";
            public const string SelectedFromNotActive = "View To Use is not active.";
            /// <summary>
            /// {0} is the collection id field name.
            /// </summary>
            public const string CollectionIdInvalid = "Collection Id field name '{0}' does not exist in list of columns!";
            public const string QueryLicenseExceeded = "Number of active queries is exceeded license limitation.";
            public const string QueryNameInUsed = "Query name is in used.";
        }

        public static class Error
        {
            public const string CannotFindUserEmail = "Cannot find a user with this e-mail address.";
            public const string RequestOTPTooFrequent = "An OTP was requested too recently. Please wait before requesting another one.";
        }

        /// <summary>
        /// The empty value written to the MySQL audit columns (created_by, modified_by, deleted_by).
        /// </summary>
        public const string Blank = "";

        /// <summary>
        /// Accounts created with the system; they are marked IsDefault and cannot be deleted.
        /// </summary>
        public static readonly List<string> DefaultUser = new List<string> { "admin" };

        /// <summary>
        /// Join types that come with the system; they are marked IsDefault.
        /// </summary>
        public static readonly List<string> DefaultJoinType = new List<string> { "INNER JOIN", "LEFT JOIN", "RIGHT JOIN", "FULL JOIN" };

        /// <summary>
        /// Rows per Excel sheet when the Control:LimitRowExcelPerSheet setting is absent
        /// (the .xlsx limit is 1,048,576 rows including the header).
        /// </summary>
        public const int MaxRowExcelPerSheet = 1000000;

        public const string User = "User";
        public const string Database = "Database";
        public const string Query = "Query";
        public const string View = "View";
        public const string Function = "Function";
    }
}
