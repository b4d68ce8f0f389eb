/*
 * Declares the Entity Framework 6 entity classes that map the application's tables in the
 * PostgreSQL public schema, together with two small lists of MFA type names. Attributes give each
 * class its table, key, column lengths and required fields, and ForeignKey attributes tie child
 * rows to users, roles, databases and lookup types through virtual navigation properties.
 * Constructors pre-create the child collections, and several classes set defaults such as fresh
 * Guids and UTC timestamps when an instance is constructed. The MFA session and verification code
 * classes add unmapped helpers that decide from the clock and their counters whether a row can
 * still be used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace WelveRio.Models.ModelContexts.PostgreSQLContext
{
    /// <summary>
    /// One key/value setting row. Entity Framework checks the Required and MaxLength attributes
    /// when changes are saved, so a null SettingKey or one of 257 characters fails there, before
    /// any SQL is sent.
    /// </summary>
    [Table("tQQAppSettings", Schema = "public")]
    public class tQQAppSetting
    {
        /// <summary>
        /// An int key marked only with Key is a store-generated identity under Entity Framework 6
        /// conventions, so any value set on a new instance is ignored and the database's value is
        /// read back after the insert.
        /// </summary>
        [Column("Id"), System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }

        [Column("SettingKey"), System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DataAnnotations.MaxLength(256)]
        public string SettingKey { get; set; }

        /// <summary>
        /// SettingValue has neither Required nor MaxLength, so null and text of any length pass
        /// validation.
        /// </summary>
        [Column("SettingValue")]
        public string SettingValue { get; set; }

        [Column("Category"), System.ComponentModel.DataAnnotations.MaxLength(100)]
        public string Category { get; set; }

        [Column("Description"), System.ComponentModel.DataAnnotations.MaxLength(500)]
        public string Description { get; set; }

        [Column("DataType"), System.ComponentModel.DataAnnotations.MaxLength(50)]
        public string DataType { get; set; }

        [Column("IsEncrypted")]
        public bool IsEncrypted { get; set; } = false;

        [Column("IsActive")]
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Both timestamps take the UTC clock when an instance is constructed; when a row is
        /// loaded, Entity Framework overwrites them with the stored values. Nothing in this class
        /// refreshes LastModifiedDate on later edits, so it changes only when code assigns it.
        /// </summary>
        [Column("CreatedDate")]
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        [Column("LastModifiedDate")]
        public DateTime LastModifiedDate { get; set; } = DateTime.UtcNow;

        [Column("ModifiedBy"), System.ComponentModel.DataAnnotations.MaxLength(128)]
        public string ModifiedBy { get; set; }
    }

    /// <summary>
    /// Role row whose string Id is not generated by the database, so it has to be assigned before
    /// the row is added.
    /// </summary>
    [Table("tQQAspNetRole", Schema = "public")]
    public class tQQAspNetRole
    {
        public tQQAspNetRole()
        {
            // An empty set lets callers add user-role links to a new role without a null check;
            // being virtual, the collection can also be lazily loaded through an Entity Framework
            // proxy.
            this.tQQAspNetUserRoles = new HashSet<tQQAspNetUserRole>();
        }
    
        [System.ComponentModel.DataAnnotations.Key]
        public string Id { get; set; }
        public string Name { get; set; }
    
        public virtual ICollection<tQQAspNetUserRole> tQQAspNetUserRoles { get; set; }
        /// <summary>
        /// Reference to the template row whose key equals this role's Id, so a role has at most one
        /// template.
        /// </summary>
        public virtual tQQAspNetUserRoleTemplate tQQAspNetUserRoleTemplate { get; set; }
    }

    /// <summary>
    /// User account row; as with roles, the string Id key must be assigned by the caller before
    /// saving.
    /// </summary>
    [Table("tQQAspNetUser", Schema = "public")]
    public class tQQAspNetUser
    {
        public tQQAspNetUser()
        {
            // Every child collection starts empty, so a new user can gather claims, logins, roles,
            // history, options, database links and audit entries before the first save.
            this.tQQAspNetUserClaims = new HashSet<tQQAspNetUserClaim>();
            this.tQQAspNetUserLogins = new HashSet<tQQAspNetUserLogin>();
            this.tQQAspNetUserRoles = new HashSet<tQQAspNetUserRole>();
            this.tQQLoginHistories = new HashSet<tQQLoginHistory>();
            this.tQQSecurityOptions = new HashSet<tQQSecurityOption>();
            this.tQQUserDatabases = new HashSet<tQQUserDatabase>();
            this.tQQAuditLogs = new HashSet<tQQAuditLog>();
        }
    
        [System.ComponentModel.DataAnnotations.Key]
        public string Id { get; set; }
        public string OwnName { get; set; }
        public string Email { get; set; }
        public bool EmailConfirmed { get; set; }
        public string PasswordHash { get; set; }
        public string SecurityStamp { get; set; }
        public string PhoneNumber { get; set; }
        public bool PhoneNumberConfirmed { get; set; }
        public bool TwoFactorEnabled { get; set; }
        public Nullable<System.DateTime> LockoutEndDateUtc { get; set; }
        public bool LockoutEnabled { get; set; }
        public int AccessFailedCount { get; set; }
        public string UserName { get; set; }
        public string TokenEmailConfirmed { get; set; }
        /// <summary>
        /// DatabaseId is nullable, which makes the tQQDatabase link below optional: a user with
        /// DatabaseId null has no database.
        /// </summary>
        public Nullable<int> DatabaseId { get; set; }
        public Nullable<bool> DefaultPassword { get; set; }
        public string OTPCode { get; set; }
        public Nullable<System.DateTime> OTPCreatedDate { get; set; }
        public string OTPSecretKey { get; set; }
    
        public virtual ICollection<tQQAspNetUserClaim> tQQAspNetUserClaims { get; set; }
        public virtual ICollection<tQQAspNetUserLogin> tQQAspNetUserLogins { get; set; }
        public virtual ICollection<tQQAspNetUserRole> tQQAspNetUserRoles { get; set; }
        public virtual ICollection<tQQLoginHistory> tQQLoginHistories { get; set; }
        public virtual ICollection<tQQSecurityOption> tQQSecurityOptions { get; set; }
        public virtual ICollection<tQQUserDatabase> tQQUserDatabases { get; set; }
        public virtual ICollection<tQQAuditLog> tQQAuditLogs { get; set; }
        /// <summary>
        /// ForeignKey on the navigation names the DatabaseId property above as its key column, so
        /// Entity Framework uses it instead of adding a column of its own.
        /// </summary>
        [ForeignKey("DatabaseId")]
        public virtual tQQDatabase tQQDatabase { get; set; }
    }

    // ── tQQApiKey ─────────────────────────────────────────────────────────────────
    // Stores per-user API keys for external client authentication.
    [Table("tQQApiKey", Schema = "public")]
    public class tQQApiKey
    {
        /// <summary>
        /// Identity key assigned by the database on insert; it is separate from KeyId, the required
        /// string identifier of at most 64 characters.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ApiKeyId { get; set; }

        [Required, MaxLength(64)]
        public string KeyId { get; set; }

        [Required]
        public string SecretHash { get; set; }

        [MaxLength(8)]
        public string KeySuffix { get; set; }

        /// <summary>ASP.NET Identity UserId of the key owner.</summary>
        [Required, MaxLength(128)]
        public string UserId { get; set; }

        /// <summary>Optional human-readable label for the key.</summary>
        [MaxLength(256)]
        public string DisplayName { get; set; }

        /// <summary>
        /// IsActive has no initializer, so a new key starts as false until set; ExpiresAt may be
        /// null, meaning no expiry time is stored.
        /// </summary>
        public bool IsActive { get; set; }

        public DateTime? ExpiresAt { get; set; }

        /// <summary>
        /// CreatedAt and DateLastChanged are non-nullable and have no default, so if left unset
        /// they hold DateTime.MinValue.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime? LastUsedAt { get; set; }
        public DateTime DateLastChanged { get; set; }

        public virtual tQQAspNetUser tQQAspNetUser { get; set; }
    }

    // ── tQQBackgroundJob ──────────────────────────────────────────────────────────
    [Table("tQQBackgroundJob", Schema = "public")]
    public class tQQBackgroundJob
    {
        /// <summary>
        /// Long identity key, generated by the database on insert.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long BackgroundJobId { get; set; }

        [Required, MaxLength(128)]
        public string UserId { get; set; }

        /// <summary>
        /// DatabaseId is a non-nullable int and UserId is Required, so each job must point at both
        /// a database and a user; the ForeignKey attributes below tie these columns to the two
        /// navigations.
        /// </summary>
        public int DatabaseId { get; set; }

        [Required, MaxLength(50)]
        public string JobType { get; set; }

        public int ObjectId { get; set; }

        [MaxLength(256)]
        public string ObjectName { get; set; }

        /// <summary>
        /// JobType, Status and FileType are free strings limited to 50, 20 and 20 characters; this
        /// class enforces no list of allowed values.
        /// </summary>
        [Required, MaxLength(20)]
        public string Status { get; set; }

        [MaxLength(20)]
        public string FileType { get; set; }

        public string ParametersJson { get; set; }

        [MaxLength(500)]
        public string FilePath { get; set; }

        [MaxLength(256)]
        public string FileName { get; set; }

        public string ErrorMessage { get; set; }

        public int? TotalItems { get; set; }

        [MaxLength(500)]
        public string ProgressMessage { get; set; }

        /// <summary>
        /// CreatedDate and ExpiresDate have no defaults and must be set by the caller; StartedDate
        /// and CompletedDate stay null until assigned.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public DateTime? StartedDate { get; set; }
        public DateTime? CompletedDate { get; set; }
        public DateTime ExpiresDate { get; set; }

        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        [ForeignKey("DatabaseId")]
        public virtual tQQDatabase tQQDatabase { get; set; }
    }

    /// <summary>
    /// Int key generated by the database by convention; UserId links each claim to its user through
    /// the ForeignKey navigation.
    /// </summary>
    [Table("tQQAspNetUserClaim", Schema = "public")]
    public class tQQAspNetUserClaim
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }
        public string UserId { get; set; }
        public string ClaimType { get; set; }
        public string ClaimValue { get; set; }
    
        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }
    }

    [Table("tQQAspNetUserLogin", Schema = "public")]
    public class tQQAspNetUserLogin
    {
        /// <summary>
        /// The three Key attributes form one composite key. Column Order fixes it as LoginProvider,
        /// ProviderKey, UserId, an order Entity Framework 6 needs for composite keys and in which
        /// DbSet.Find expects its arguments.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key, System.ComponentModel.DataAnnotations.Schema.Column(Order = 0)]
        public string LoginProvider { get; set; }
        [System.ComponentModel.DataAnnotations.Key, System.ComponentModel.DataAnnotations.Schema.Column(Order = 1)]
        public string ProviderKey { get; set; }
        [System.ComponentModel.DataAnnotations.Key, System.ComponentModel.DataAnnotations.Schema.Column(Order = 2)]
        public string UserId { get; set; }
    
        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }
    }

    [Table("tQQAspNetUserRole", Schema = "public")]
    public class tQQAspNetUserRole
    {
        /// <summary>
        /// Composite key of UserId then RoleId, so a user holds each role at most once; each row
        /// also carries seven short fields of its own.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key, System.ComponentModel.DataAnnotations.Schema.Column(Order = 0)]
        public string UserId { get; set; }
        [System.ComponentModel.DataAnnotations.Key, System.ComponentModel.DataAnnotations.Schema.Column(Order = 1)]
        public string RoleId { get; set; }
        public short UseQQ { get; set; }
        public short ManageQQ { get; set; }
        public short ManageView { get; set; }
        public short SettingsAdmin { get; set; }
        public short SecurityAdmin { get; set; }
        public short UpdateAppData { get; set; }
        public short ManageFunction { get; set; }
    
        [ForeignKey("RoleId")]
        public virtual tQQAspNetRole tQQAspNetRole { get; set; }
        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }
    }

    /// <summary>
    /// The key RoleID is also the foreign key to tQQAspNetRole, so a template shares its role's key
    /// and each role has at most one, matching the single template navigation on the role. Its
    /// seven short fields carry the same names as those on tQQAspNetUserRole.
    /// </summary>
    [Table("tQQAspNetUserRoleTemplate", Schema = "public")]
    public class tQQAspNetUserRoleTemplate
    {
        [System.ComponentModel.DataAnnotations.Key]
        public string RoleID { get; set; }
        public short UseQQ { get; set; }
        public short ManageQQ { get; set; }
        public short ManageView { get; set; }
        public short SettingsAdmin { get; set; }
        public short SecurityAdmin { get; set; }
        public short UpdateAppData { get; set; }
        public short ManageFunction { get; set; }
    
        [ForeignKey("RoleID")]
        public virtual tQQAspNetRole tQQAspNetRole { get; set; }
    }

    [Table("tQQMfaDevices", Schema = "public")]
    public class tQQMfaDevice
    {
        /// <summary>
        /// A new Guid is generated when the object is constructed, so the key is known before
        /// saving; loading a row replaces it with the stored Id.
        /// </summary>
        [Key, Column("Id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Required, Column("UserId"), MaxLength(128)]
        public string UserId { get; set; }

        /// <summary>
        /// Only the values in MfaDeviceTypes pass MfaDeviceTypes.IsValid, but the attributes here
        /// require just a non-null value of at most 50 characters.
        /// </summary>
        [Required, Column("DeviceType"), MaxLength(50)]
        public string DeviceType { get; set; } // "TOTP" or "Email"

        [Required, Column("DeviceName"), MaxLength(100)]
        public string DeviceName { get; set; }

        [Column("SecretKey"), MaxLength(500)]
        public string SecretKey { get; set; }

        [Column("PhoneNumber"), MaxLength(20)]
        public string PhoneNumber { get; set; }

        [Column("Email"), MaxLength(255)]
        public string Email { get; set; }

        /// <summary>
        /// A new device starts active, unverified and not primary.
        /// </summary>
        [Column("IsActive")]
        public bool IsActive { get; set; } = true;

        [Column("IsVerified")]
        public bool IsVerified { get; set; } = false;

        [Column("IsPrimary")]
        public bool IsPrimary { get; set; } = false;

        [Column("CreatedAt")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        [Column("LastUsedAt")]
        public DateTime? LastUsedAt { get; set; }

        [Column("DeviceFingerprint"), MaxLength(50)]
        public string DeviceFingerprint { get; set; }

        // Navigation property
        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        /// <summary>
        /// The e-mailed one-time code awaiting verification, and when it was sent; both null when
        /// no code is pending. The device table has no such columns, so they are not mapped.
        /// </summary>
        [NotMapped]
        public string PendingOtpHash { get; set; }

        /// <summary>
        /// Being unmapped, LastOtpSentAt and PendingOtpHash live only on this object instance; the
        /// same device loaded again from the database has both null.
        /// </summary>
        [NotMapped]
        public DateTime? LastOtpSentAt { get; set; }
    }

    // MFA Device Types
    public static class MfaDeviceTypes
    {
        /// <summary>
        /// The stored strings are exactly "TOTP" and "Email", and comparisons against them are
        /// case-sensitive.
        /// </summary>
        public const string TOTP = "TOTP";
        public const string EMAIL = "Email";
        public static readonly string[] All = { TOTP, EMAIL };

        /// <summary>
        /// Array.IndexOf compares strings with ordinal equality, so "Email" returns true while
        /// "email" or "EMAIL" returns false; null returns false because neither entry is null.
        /// </summary>
        public static bool IsValid(string deviceType)
        {
            return Array.IndexOf(All, deviceType) >= 0;
        }
    }

    [Table("tQQMfaSessions", Schema = "public")]
    public class tQQMfaSession
    {
        [Key, Column("Id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Required, Column("UserId"), MaxLength(128)]
        public string UserId { get; set; }

        [Required, Column("SessionToken"), MaxLength(255)]
        public string SessionToken { get; set; }

        [Required, Column("ChallengeType"), MaxLength(50)]
        public string ChallengeType { get; set; } // "TOTP" or "Email"

        [Column("IsCompleted")]
        public bool IsCompleted { get; set; } = false;

        [Column("CreatedAt")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// ExpiresAt has no default, so a session created without setting it holds
        /// DateTime.MinValue and IsExpired is true from the start. It is compared with
        /// DateTime.UtcNow, so it must hold a UTC time for the check to be right.
        /// </summary>
        [Column("ExpiresAt")]
        public DateTime ExpiresAt { get; set; }

        [Column("CompletedAt")]
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// AttemptCount starts at 0 and MaxAttempts at 3, giving three tries by default.
        /// </summary>
        [Column("AttemptCount")]
        public int AttemptCount { get; set; } = 0;

        [Column("MaxAttempts")]
        public int MaxAttempts { get; set; } = 3;

        [Column("IpAddress"), MaxLength(50)]
        public string IpAddress { get; set; }

        [Column("UserAgent"), MaxLength(500)]
        public string UserAgent { get; set; }

        // Navigation property
        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        // Helper methods
        [NotMapped]
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;

        /// <summary>
        /// All three conditions must hold. With the defaults, attempts are allowed at counts 0, 1
        /// and 2; after the third IncrementAttempt the count is 3, 3 &lt; 3 is false, and the
        /// session refuses further attempts even before it expires. A completed session refuses as
        /// well.
        /// </summary>
        [NotMapped]
        public bool CanAttempt => AttemptCount < MaxAttempts && !IsExpired && !IsCompleted;

        /// <summary>
        /// Only the in-memory count changes; the new value reaches the table when the context
        /// tracking this session saves changes, so an increment that is never saved is lost.
        /// </summary>
        public void IncrementAttempt() => AttemptCount++;
    }

    // Challenge Types
    public static class MfaChallengeTypes
    {
        /// <summary>
        /// Same two strings as MfaDeviceTypes, so a device's DeviceType can be stored unchanged as
        /// a session's ChallengeType; this class offers no IsValid check.
        /// </summary>
        public const string TOTP = "TOTP";
        public const string EMAIL = "Email";
        public static readonly string[] All = { TOTP, EMAIL };
    }

    [Table("tQQMfaVerificationCodes", Schema = "public")]
    public class tQQMfaVerificationCode
    {
        [Key, Column("Id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Required, Column("UserId"), MaxLength(128)]
        public string UserId { get; set; }

        /// <summary>
        /// Code is required and limited to 10 characters.
        /// </summary>
        [Required, Column("Code"), MaxLength(10)]
        public string Code { get; set; }

        [Required, Column("CodeType"), MaxLength(50)]
        public string CodeType { get; set; }

        [Column("Target"), MaxLength(255)]
        public string Target { get; set; } // email or phone

        [Column("IsUsed")]
        public bool IsUsed { get; set; } = false;

        [Column("CreatedAt")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        [Column("UsedAt")]
        public DateTime? UsedAt { get; set; }

        [Column("ExpiresAt")]
        public DateTime ExpiresAt { get; set; }

        [Column("IpAddress"), MaxLength(50)]
        public string IpAddress { get; set; }

        // Navigation property
        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        // Helper methods
        [NotMapped]
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;

        /// <summary>
        /// True only while the code is unused and the clock has not passed ExpiresAt. The
        /// comparison is strict, so a code expiring at 10:05:00 UTC is still valid at exactly
        /// 10:05:00 and invalid a tick later; a code left with the default ExpiresAt is never
        /// valid.
        /// </summary>
        [NotMapped]
        public bool IsValid => !IsUsed && !IsExpired;
    }

    /// <summary>
    /// Join row linking a condition type to a SQL data type, keyed by its own ConditionDataTypeId
    /// rather than by the pair; the two ForeignKey navigations resolve DataTypeId and
    /// ConditionTypeId.
    /// </summary>
    [Table("tQQConditionDataType", Schema = "public")]
    public class tQQConditionDataType
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ConditionDataTypeId { get; set; }
        public int DataTypeId { get; set; }
        public int ConditionTypeId { get; set; }
    
        [ForeignKey("ConditionTypeId")]
        public virtual tQQConditionType tQQConditionType { get; set; }
        [ForeignKey("DataTypeId")]
        public virtual tQQSQLDataType tQQSQLDataType { get; set; }
    }

    [Table("tQQConditionType", Schema = "public")]
    public class tQQConditionType
    {
        public tQQConditionType()
        {
            this.tQQConditionDataTypes = new HashSet<tQQConditionDataType>();
            this.tQQSQLViewConditions = new HashSet<tQQSQLViewCondition>();
        }
    
        [System.ComponentModel.DataAnnotations.Key]
        public int ConditionTypeId { get; set; }
        public string ConditionTypeDesc { get; set; }
        public string Label { get; set; }

        public virtual ICollection<tQQConditionDataType> tQQConditionDataTypes { get; set; }
        public virtual ICollection<tQQSQLViewCondition> tQQSQLViewConditions { get; set; }
    }

    /// <summary>
    /// Its int key ControlId is store-generated by convention; DateCreated and DateLastChanged are
    /// non-nullable with no defaults, so unless set they are saved as DateTime.MinValue.
    /// </summary>
    [Table("tQQControl", Schema = "public")]
    public class tQQControl
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ControlId { get; set; }
        public bool IsDefault { get; set; }
        public string SourceServerName { get; set; }
        public string SourceSchema { get; set; }
        public string SourceDatabase { get; set; }
        public string SavedSQLObjectsFolderPath { get; set; }
        public int LargeQueryResultThreshhold { get; set; }
        public int ParameterListTypeLimit { get; set; }
        public System.DateTime DateCreated { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public Nullable<int> ExpireTime { get; set; }
        public string CreatedBy { get; set; }
        public string ChangedBy { get; set; }
        public string InstalledBuildLevel { get; set; }
        public Nullable<int> LimitRowExcelPerSheet { get; set; }
    }

    [Table("tQQDatabase", Schema = "public")]
    public class tQQDatabase
    {
        /// <summary>
        /// Seven inverse collections start empty; among the shown classes, tQQAspNetUser reaches
        /// this row through its nullable DatabaseId and tQQLoginHistory through a required one.
        /// </summary>
        public tQQDatabase()
        {
            this.tQQAspNetUsers = new HashSet<tQQAspNetUser>();
            this.tQQLoginHistories = new HashSet<tQQLoginHistory>();
            this.tQQTables = new HashSet<tQQTable>();
            this.tQQUserDatabases = new HashSet<tQQUserDatabase>();
            this.tQQTypeQueries = new HashSet<tQQTypeQuery>();
            this.tQQTypeQueryByDatabases = new HashSet<tQQTypeQueryByDatabase>();
            this.tQQAuditLogs = new HashSet<tQQAuditLog>();
        }
    
        [System.ComponentModel.DataAnnotations.Key]
        public int DatabaseId { get; set; }
        public string ServerInstance { get; set; }
        public string Database { get; set; }
        public string Schema { get; set; }
        public bool IsActive { get; set; }
    
        public virtual ICollection<tQQAspNetUser> tQQAspNetUsers { get; set; }
        public virtual ICollection<tQQLoginHistory> tQQLoginHistories { get; set; }
        public virtual ICollection<tQQTable> tQQTables { get; set; }
        public virtual ICollection<tQQUserDatabase> tQQUserDatabases { get; set; }
        public virtual ICollection<tQQTypeQuery> tQQTypeQueries { get; set; }
        public virtual ICollection<tQQTypeQueryByDatabase> tQQTypeQueryByDatabases { get; set; }
        public virtual ICollection<tQQAuditLog> tQQAuditLogs { get; set; }
    }

    [Table("tQQDefaultPasswordSetting", Schema = "public")]
    public class tQQDefaultPasswordSetting
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }
        public string PasswordDefault { get; set; }
        public int RequireLength { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireNonLetterOrDigit { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireUppercase { get; set; }
        public int PasswordEffectiveDays { get; set; }
        public bool ApplyPasswordExpiration { get; set; }
    }

    /// <summary>
    /// Lookup row whose collection gathers the view join columns that reference this join type.
    /// </summary>
    [Table("tQQJoinType", Schema = "public")]
    public class tQQJoinType
    {
        public tQQJoinType()
        {
            this.tQQSQLViewJoinColumns = new HashSet<tQQSQLViewJoinColumn>();
        }
    
        [System.ComponentModel.DataAnnotations.Key]
        public int JoinTypeId { get; set; }
        public string JoinTypeDescription { get; set; }
    
        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns { get; set; }
    }

    [Table("tQQLoginHistory", Schema = "public")]
    public class tQQLoginHistory
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }
        public string UserId { get; set; }
        /// <summary>
        /// DatabaseId here is a non-nullable int, so every login record must name a database,
        /// unlike the optional DatabaseId on tQQAspNetUser.
        /// </summary>
        public int DatabaseId { get; set; }
        public string IPAddress { get; set; }
        public System.DateTime LoginDate { get; set; }
    
        [ForeignKey("DatabaseId")]
        public virtual tQQDatabase tQQDatabase { get; set; }
        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }
    }

    [Table("tQQNonExcelDataType", Schema = "public")]
    public class tQQNonExcelDataType
    {
        /// <summary>
        /// The single string column is both the whole row and its key, so each data type name can
        /// be listed at most once, and listing a name means inserting a row holding it.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public string NonExportableDataType { get; set; }
    }

}
