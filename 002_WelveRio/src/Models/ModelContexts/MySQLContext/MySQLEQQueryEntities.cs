/*
 * Builds the Entity Framework 6 context for the MySQL/MariaDB EQQuery tables. Each instance gets
 * an unopened MySqlConnection from OpenConnection, which unwraps the Entity Framework form of the
 * connection string when present, and the base DbContext then owns that connection.
 * OnModelCreating wires foreign keys that the conventions miss, lowercases every table name taken
 * from a [Table] attribute or the class name, and maps the SQL Server tQQErrorLog class to
 * tqqerrorlog with a key the caller sets.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using tQQErrorLog = WelveRio.Models.ModelContexts.SQLServerContext.tQQErrorLog;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// Code-first context over the MySQL/MariaDB EQQuery database, opened through the connection string
    /// "MySQLEQQueryEntities" of Web.config. The schema comes from the install scripts: no initializer
    /// creates or migrates the database.
    /// </summary>
    public partial class MySQLEQQueryEntities : DbContext
    {
        /// <summary>
        /// Runs once, before the first instance is built; without the null initializer, EF6 would
        /// apply its default CreateDatabaseIfNotExists initializer on first use.
        /// </summary>
        static MySQLEQQueryEntities()
        {
            Database.SetInitializer<MySQLEQQueryEntities>(null);
        }

        /// <summary>
        /// Passing true hands the connection to the context, so disposing the context also disposes
        /// the MySqlConnection; EF opens and closes it around each operation.
        /// </summary>
        public MySQLEQQueryEntities()
            : base(OpenConnection(), true)
        {
        }

        /// <summary>
        /// The installer writes the connection string in the Entity Framework form (metadata=...;
        /// provider connection string='...'); this code-first context takes its store part.
        /// </summary>
        internal static System.Data.Common.DbConnection OpenConnection()
        {
            // The entry must exist: the indexer yields null for an unknown name, and reading
            // ConnectionString from that null then throws NullReferenceException.
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["MySQLEQQueryEntities"].ConnectionString;
            // The test ignores case and leading spaces, so " Metadata=..." takes the branch, while
            // a plain "server=h;database=d" is used unchanged.
            if (connectionString.TrimStart().StartsWith("metadata=", StringComparison.OrdinalIgnoreCase))
            {
                // For metadata=...;provider connection string='server=h;database=d' the builder
                // returns server=h;database=d without the quotes; the metadata and provider parts
                // are dropped.
                connectionString = new System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder(connectionString).ProviderConnectionString;
            }
            return new MySql.Data.MySqlClient.MySqlConnection(connectionString);
        }

        /// <summary>
        /// EF6 builds the model once per context type in an AppDomain and caches it, so changes
        /// here apply only after a restart.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Navigations whose foreign key or inverse collection EF cannot find by its conventions.
            modelBuilder.Entity<tqqapikey>().HasRequired(k => k.tqqaspnetuser).WithMany().HasForeignKey(k => k.UserId);
            // HasOptional lets UserId be null, so an audit row may have no user; unlike the api
            // key and background job mappings, the user keeps an inverse collection here.
            modelBuilder.Entity<tqqauditlog>().HasOptional(a => a.tqqaspnetuser).WithMany(u => u.tqqauditlogs).HasForeignKey(a => a.UserId);
            modelBuilder.Entity<tqqbackgroundjob>().HasRequired(b => b.tqqaspnetuser).WithMany().HasForeignKey(b => b.UserId);
            // A join column points at tqqsqlviewtable twice, once on the left and once on the
            // right; with two links between the same types, the conventions cannot tell which key
            // belongs to which navigation.
            modelBuilder.Entity<tqqsqlviewjoincolumn>().HasOptional(j => j.tqqsqlviewtable).WithMany(t => t.tqqsqlviewjoincolumns).HasForeignKey(j => j.LeftViewTableId);
            modelBuilder.Entity<tqqsqlviewjoincolumn>().HasOptional(j => j.tqqsqlviewtable1).WithMany(t => t.tqqsqlviewjoincolumns1).HasForeignKey(j => j.RightViewTableId);
            // The same holds for table columns: LeftTableColumnId pairs with tqqtablecolumn and
            // tqqsqlviewjoincolumns, and RightTableColumnId with the pair that ends in 1; swapping
            // them would list a join under the other side.
            modelBuilder.Entity<tqqsqlviewjoincolumn>().HasOptional(j => j.tqqtablecolumn).WithMany(c => c.tqqsqlviewjoincolumns).HasForeignKey(j => j.LeftTableColumnId);
            modelBuilder.Entity<tqqsqlviewjoincolumn>().HasOptional(j => j.tqqtablecolumn1).WithMany(c => c.tqqsqlviewjoincolumns1).HasForeignKey(j => j.RightTableColumnId);

            // A role has at most one template, whose key is the role's Id.
            modelBuilder.Entity<tqqaspnetuserroletemplate>().HasRequired(t => t.tqqaspnetrole).WithOptional(r => r.tqqaspnetuserroletemplate);
            // MariaDB runs with lower_case_table_names=1: every table is named in lower case.
            modelBuilder.Types().Configure(t => t.ToTable(GetTableName(t.ClrType).ToLowerInvariant()));

            // The alias at the top makes this the tQQErrorLog class of the SQL Server context.
            // ErrorId fits neither key convention, Id or tQQErrorLogId, so it is named as the key
            // here.
            modelBuilder.Entity<tQQErrorLog>().ToTable("tqqerrorlog").HasKey(e => e.ErrorId);
            // EF sends the ErrorId set on the entity in the INSERT and expects no generated value,
            // so each row needs its ErrorId before SaveChanges; a repeated ErrorId violates the
            // key.
            modelBuilder.Entity<tQQErrorLog>().Property(e => e.ErrorId).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }

        /// <summary>
        /// Gives the table name of a type before lowering: the [Table] Name when present, otherwise
        /// the class name. A class tqqstatu without the attribute gives tqqstatu, and one marked
        /// [Table("tQQStatus")] gives tQQStatus, which the caller lowers to tqqstatus.
        /// </summary>
        private static string GetTableName(Type type)
        {
            // Only Name is read; a Schema set on the attribute does not reach ToTable.
            var table = (TableAttribute)Attribute.GetCustomAttribute(type, typeof(TableAttribute));
            return table != null ? table.Name : type.Name;
        }

        /// <summary>
        /// Property names do not name tables: each table is named from its entity class by the
        /// Types() rule, so the set tqqstatus maps to whatever name class tqqstatu gives.
        /// </summary>
        public virtual DbSet<tqqapikey> tqqapikeys { get; set; }
        public virtual DbSet<tqqappsetting> tqqappsettings { get; set; }
        public virtual DbSet<tqqappuserotp> tqqappuserotps { get; set; }
        public virtual DbSet<tqqaspnetrole> tqqaspnetroles { get; set; }
        public virtual DbSet<tqqaspnetuser> tqqaspnetusers { get; set; }
        public virtual DbSet<tqqaspnetuserclaim> tqqaspnetuserclaims { get; set; }
        public virtual DbSet<tqqaspnetuserlogin> tqqaspnetuserlogins { get; set; }
        public virtual DbSet<tqqaspnetuserrole> tqqaspnetuserroles { get; set; }
        public virtual DbSet<tqqaspnetuserroleemailpassword> tqqaspnetuserroleemailpasswords { get; set; }
        public virtual DbSet<tqqaspnetuserroletemplate> tqqaspnetuserroletemplates { get; set; }
        public virtual DbSet<tqqaspnetusersaudit> tqqaspnetusersaudits { get; set; }
        public virtual DbSet<tqqauditlog> tqqauditlogs { get; set; }
        public virtual DbSet<tqqbackgroundjob> tqqbackgroundjobs { get; set; }
        public virtual DbSet<tqqconditiondatatype> tqqconditiondatatypes { get; set; }
        public virtual DbSet<tqqconditiontype> tqqconditiontypes { get; set; }
        public virtual DbSet<tqqcontrol> tqqcontrols { get; set; }
        public virtual DbSet<tqqdatabase> tqqdatabases { get; set; }
        public virtual DbSet<tqqdefaultpasswordsetting> tqqdefaultpasswordsettings { get; set; }
        public virtual DbSet<tqqemailtemplate> tqqemailtemplates { get; set; }
        public virtual DbSet<tqqjointype> tqqjointypes { get; set; }
        public virtual DbSet<tqqloginhistory> tqqloginhistories { get; set; }
        public virtual DbSet<tqqmfadevice> tqqmfadevices { get; set; }
        public virtual DbSet<tqqmfasession> tqqmfasessions { get; set; }
        public virtual DbSet<tqqmfaverificationcode> tqqmfaverificationcodes { get; set; }
        public virtual DbSet<tqqnonexceldatatype> tqqnonexceldatatypes { get; set; }
        public virtual DbSet<tqqnotificationlog> tqqnotificationlogs { get; set; }
        public virtual DbSet<tqqpendinginvitation> tqqpendinginvitations { get; set; }
        public virtual DbSet<tqqpermission> tqqpermissions { get; set; }
        public virtual DbSet<tqqroletemplate> tqqroletemplates { get; set; }
        public virtual DbSet<tqqsecurityoption> tqqsecurityoptions { get; set; }
        public virtual DbSet<tqqsqlcreatorcolumn> tqqsqlcreatorcolumns { get; set; }
        public virtual DbSet<tqqsqlcreatorparam> tqqsqlcreatorparams { get; set; }
        public virtual DbSet<tqqsqlcreatorsortby> tqqsqlcreatorsortbies { get; set; }
        public virtual DbSet<tqqsqlcreatorstaticwhere> tqqsqlcreatorstaticwheres { get; set; }
        public virtual DbSet<tqqsqldatatype> tqqsqldatatypes { get; set; }
        public virtual DbSet<tqqsqlexec> tqqsqlexecs { get; set; }
        public virtual DbSet<tqqsqlexecparam> tqqsqlexecparams { get; set; }
        public virtual DbSet<tqqsqlfunction> tqqsqlfunctions { get; set; }
        public virtual DbSet<tqqsqlfunctioncategory> tqqsqlfunctioncategorys { get; set; }
        public virtual DbSet<tqqsqlfunctioncattag> tqqsqlfunctioncattags { get; set; }
        public virtual DbSet<tqqsqlfunctionparameter> tqqsqlfunctionparameters { get; set; }
        public virtual DbSet<tqqsqlfunctionrelation> tqqsqlfunctionrelations { get; set; }
        public virtual DbSet<tqqsqlfunctionsyntax> tqqsqlfunctionsyntaxs { get; set; }
        public virtual DbSet<tqqsqlview> tqqsqlviews { get; set; }
        public virtual DbSet<tqqsqlviewcolumn> tqqsqlviewcolumns { get; set; }
        public virtual DbSet<tqqsqlviewcondition> tqqsqlviewconditions { get; set; }
        public virtual DbSet<tqqsqlviewjoincolumn> tqqsqlviewjoincolumns { get; set; }
        public virtual DbSet<tqqsqlviewtable> tqqsqlviewtables { get; set; }
        public virtual DbSet<tqqstatu> tqqstatus { get; set; }
        public virtual DbSet<tqqtable> tqqtables { get; set; }
        public virtual DbSet<tqqtablecolumn> tqqtablecolumns { get; set; }
        public virtual DbSet<tqqtypequery> tqqtypequeries { get; set; }
        public virtual DbSet<tqqtypequerybydatabase> tqqtypequerybydatabases { get; set; }
        public virtual DbSet<tqqtypesql> tqqtypesqls { get; set; }
        public virtual DbSet<tqquserdatabase> tqquserdatabases { get; set; }
        public virtual DbSet<tqquserdetail> tqquserdetails { get; set; }
        public virtual DbSet<tqqusernotificationsetting> tqqusernotificationsettings { get; set; }
    }
}
