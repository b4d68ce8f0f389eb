/*
 * Maps the EQQuery entity classes onto SQL Server with Entity Framework 6 code-first. EF builds
 * the model once per context type from the DbSet properties below plus the rules in
 * OnModelCreating. Those rules pair navigations EF cannot pair by itself and map the shared
 * error-log entity by hand. No default schema is set, so types without a schema of their own use
 * EF's default dbo, while the classes with a Table attribute name dbo themselves.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// Code-first context over the SQL Server EQQuery database (tables in schema dbo), opened through the connection string
    /// "SQLServerEQQueryEntities" of Web.config. The schema comes from the install scripts: no initializer
    /// creates or migrates the database.
    /// </summary>
    public partial class SQLServerEQQueryEntities : DbContext
    {
        static SQLServerEQQueryEntities()
        {
            // Null turns off EF's default initializer, which would otherwise check on first use
            // whether the database exists and try to create it. The static constructor runs once,
            // before any instance, so every context sees it.
            Database.SetInitializer<SQLServerEQQueryEntities>(null);
        }

        /// <summary>
        /// With the "name=" form, EF takes the string only from the config file and throws if that
        /// entry is absent, instead of reading the text as a database name.
        /// </summary>
        public SQLServerEQQueryEntities()
            : base("name=SQLServerEQQueryEntities")
        {
        }

        /// <summary>
        /// EF calls this once per context type and caches the model, so changes here reach only a
        /// freshly started application.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Navigations whose foreign key or inverse collection EF cannot find by its conventions.
            modelBuilder.Entity<tQQApiKey>().HasRequired(k => k.tQQAspNetUser).WithMany().HasForeignKey(k => k.UserId);
            // Optional, so an audit row may have a null UserId; rows with a UserId show up in that
            // user's tQQAuditLogs.
            modelBuilder.Entity<tQQAuditLog>().HasOptional(a => a.tQQAspNetUser).WithMany(u => u.tQQAuditLogs).HasForeignKey(a => a.UserId);
            // tQQSQLViewJoinColumn refers to tQQSQLViewTable twice, and EF cannot sort that out by
            // convention. Here the left key is tied to tQQSQLViewTable and tQQSQLViewJoinColumns,
            // and the right key in the next line to tQQSQLViewTable1 and tQQSQLViewJoinColumns1.
            // Swapping them would swap which joins each view table lists.
            modelBuilder.Entity<tQQSQLViewJoinColumn>().HasOptional(j => j.tQQSQLViewTable).WithMany(t => t.tQQSQLViewJoinColumns).HasForeignKey(j => j.LeftViewTableId);
            modelBuilder.Entity<tQQSQLViewJoinColumn>().HasOptional(j => j.tQQSQLViewTable1).WithMany(t => t.tQQSQLViewJoinColumns1).HasForeignKey(j => j.RightViewTableId);
            // The same pairing for column references: LeftTableColumnId fills tQQTableColumn and
            // the column's tQQSQLViewJoinColumns; RightTableColumnId fills tQQTableColumn1 and
            // tQQSQLViewJoinColumns1.
            modelBuilder.Entity<tQQSQLViewJoinColumn>().HasOptional(j => j.tQQTableColumn).WithMany(c => c.tQQSQLViewJoinColumns).HasForeignKey(j => j.LeftTableColumnId);
            modelBuilder.Entity<tQQSQLViewJoinColumn>().HasOptional(j => j.tQQTableColumn1).WithMany(c => c.tQQSQLViewJoinColumns1).HasForeignKey(j => j.RightTableColumnId);

            // A role has at most one template, whose key is the role's Id.
            modelBuilder.Entity<tQQAspNetUserRoleTemplate>().HasRequired(t => t.tQQAspNetRole).WithOptional(r => r.tQQAspNetUserRoleTemplate);
            // This class is also mapped by the PostgreSQL context, so edits to it affect both. The
            // key is named explicitly because ErrorId matches neither Id nor the type name plus
            // Id, the names EF's key convention looks for.
            modelBuilder.Entity<tQQErrorLog>().ToTable("tQQErrorLog", "dbo").HasKey(e => e.ErrorId);
            // EF sends ErrorId in the INSERT and reads no generated value back, so it must be
            // assigned before SaveChanges. No DbSet exists for this type, so callers reach it
            // through Set<tQQErrorLog>().
            modelBuilder.Entity<tQQErrorLog>().Property(e => e.ErrorId).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }

        /// <summary>
        /// DbContext fills every public DbSet property that has a setter when it is constructed.
        /// For types carrying a Table attribute, such as tAppUserOTP, that attribute fixes the
        /// table name and schema.
        /// </summary>
        public virtual DbSet<tAppUserOTP> tAppUserOTPs { get; set; }
        public virtual DbSet<tQQApiKey> tQQApiKeys { get; set; }
        public virtual DbSet<tQQAppSetting> tQQAppSettings { get; set; }
        public virtual DbSet<tQQAspNetRole> tQQAspNetRoles { get; set; }
        public virtual DbSet<tQQAspNetUser> tQQAspNetUsers { get; set; }
        public virtual DbSet<tQQAspNetUserClaim> tQQAspNetUserClaims { get; set; }
        public virtual DbSet<tQQAspNetUserLogin> tQQAspNetUserLogins { get; set; }
        public virtual DbSet<tQQAspNetUserRole> tQQAspNetUserRoles { get; set; }
        public virtual DbSet<tQQAspNetUserRoleTemplate> tQQAspNetUserRoleTemplates { get; set; }
        public virtual DbSet<tQQAspNetUsersAudit> tQQAspNetUsersAudits { get; set; }
        public virtual DbSet<tQQAuditLog> tQQAuditLogs { get; set; }
        public virtual DbSet<tQQBackgroundJob> tQQBackgroundJobs { get; set; }
        public virtual DbSet<tQQConditionDataType> tQQConditionDataTypes { get; set; }
        public virtual DbSet<tQQConditionType> tQQConditionTypes { get; set; }
        public virtual DbSet<tQQControl> tQQControls { get; set; }
        public virtual DbSet<tQQDatabase> tQQDatabases { get; set; }
        public virtual DbSet<tQQDefaultPasswordSetting> tQQDefaultPasswordSettings { get; set; }
        public virtual DbSet<tQQEmailTemplate> tQQEmailTemplates { get; set; }
        public virtual DbSet<tQQJoinType> tQQJoinTypes { get; set; }
        public virtual DbSet<tQQLoginHistory> tQQLoginHistories { get; set; }
        public virtual DbSet<tQQMfaDevice> tQQMfaDevices { get; set; }
        public virtual DbSet<tQQMfaSession> tQQMfaSessions { get; set; }
        public virtual DbSet<tQQMfaVerificationCode> tQQMfaVerificationCodes { get; set; }
        public virtual DbSet<tQQNonExcelDataType> tQQNonExcelDataTypes { get; set; }
        /// <summary>
        /// tQQNotificationLog.CreateNotificationLog adds through this property by name, so renaming
        /// it breaks that method.
        /// </summary>
        public virtual DbSet<tQQNotificationLog> tQQNotificationLogs { get; set; }
        public virtual DbSet<tQQPendingInvitation> tQQPendingInvitations { get; set; }
        public virtual DbSet<tQQPermission> tQQPermissions { get; set; }
        /// <summary>
        /// tQQRoleTemplate is a separate type from tQQAspNetUserRoleTemplate; the one-to-one rule
        /// above applies only to the latter, and this type's string RoleId key is just a plain
        /// column to EF.
        /// </summary>
        public virtual DbSet<tQQRoleTemplate> tQQRoleTemplates { get; set; }
        public virtual DbSet<tQQSecurityOption> tQQSecurityOptions { get; set; }
        public virtual DbSet<tQQSQLCreatorColumn> tQQSQLCreatorColumns { get; set; }
        public virtual DbSet<tQQSQLCreatorParam> tQQSQLCreatorParams { get; set; }
        public virtual DbSet<tQQSQLCreatorSortBy> tQQSQLCreatorSortBies { get; set; }
        public virtual DbSet<tQQSQLCreatorStaticWhere> tQQSQLCreatorStaticWheres { get; set; }
        public virtual DbSet<tQQSQLDataType> tQQSQLDataTypes { get; set; }
        public virtual DbSet<tQQSQLExec> tQQSQLExecs { get; set; }
        public virtual DbSet<tQQSQLExecParam> tQQSQLExecParams { get; set; }
        public virtual DbSet<tQQSQLFunction> tQQSQLFunctions { get; set; }
        public virtual DbSet<tQQSQLFunctionCategory> tQQSQLFunctionCategorys { get; set; }
        public virtual DbSet<tQQSQLFunctionCatTag> tQQSQLFunctionCatTags { get; set; }
        public virtual DbSet<tQQSQLFunctionParameter> tQQSQLFunctionParameters { get; set; }
        public virtual DbSet<tQQSQLFunctionRelation> tQQSQLFunctionRelations { get; set; }
        public virtual DbSet<tQQSQLFunctionSyntax> tQQSQLFunctionSyntaxs { get; set; }
        public virtual DbSet<tQQSQLView> tQQSQLViews { get; set; }
        public virtual DbSet<tQQSQLViewColumn> tQQSQLViewColumns { get; set; }
        public virtual DbSet<tQQSQLViewCondition> tQQSQLViewConditions { get; set; }
        public virtual DbSet<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns { get; set; }
        public virtual DbSet<tQQSQLViewTable> tQQSQLViewTables { get; set; }
        /// <summary>
        /// The entity type is tQQStatu while the property is tQQStatus. Code shared with the
        /// PostgreSQL context, which names its set tQQStatuses, cannot use one property name for
        /// both.
        /// </summary>
        public virtual DbSet<tQQStatu> tQQStatus { get; set; }
        public virtual DbSet<tQQTable> tQQTables { get; set; }
        public virtual DbSet<tQQTableColumn> tQQTableColumns { get; set; }
        public virtual DbSet<tQQTypeQuery> tQQTypeQueries { get; set; }
        public virtual DbSet<tQQTypeQueryByDatabase> tQQTypeQueryByDatabases { get; set; }
        public virtual DbSet<tQQTypeSQL> tQQTypeSQLs { get; set; }
        public virtual DbSet<tQQUserDatabase> tQQUserDatabases { get; set; }
        /// <summary>
        /// Keyed by the string UserId, which EF does not generate, so it must be set before Add.
        /// </summary>
        public virtual DbSet<tQQUserDetail> tQQUserDetails { get; set; }
        public virtual DbSet<tQQUserEmailPassword> tQQUserEmailPasswords { get; set; }
        public virtual DbSet<tQQUserNotificationSetting> tQQUserNotificationSettings { get; set; }
    }
}
