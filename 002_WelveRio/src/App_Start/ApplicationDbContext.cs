using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using WelveRio.Helpers;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Models.ModelContexts.MySQLContext;

namespace WelveRio
{
    /// <summary>
    /// The Identity context of the user store: AspNetUser, AspNetRole and AspNetUserRole over the
    /// system database's user, role and user-role tables (tQQAspNetUser... on PostgreSQL,
    /// tqqaspnetusers... on MySQL/MariaDB, tQQAspNetUsers... on SQL Server), through the connection
    /// string of the engine ConnectionSQLModel.DBSystem names. The schema comes from the install
    /// scripts: no initializer creates or migrates it.
    /// </summary>
    public class ApplicationDbContext : DbContext
    {
        static ApplicationDbContext()
        {
            Database.SetInitializer<ApplicationDbContext>(null);
        }

        public ApplicationDbContext()
            : base(Connection(), true)
        {
        }

        public static ApplicationDbContext Create()
        {
            return new ApplicationDbContext();
        }

        public virtual DbSet<AspNetUser> Users { get; set; }
        public virtual DbSet<AspNetRole> Roles { get; set; }
        public virtual DbSet<AspNetUserRole> UserRoles { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.PostgreSQL:
                    modelBuilder.Entity<AspNetUser>().ToTable("tQQAspNetUser", "public");
                    modelBuilder.Entity<AspNetRole>().ToTable("tQQAspNetRole", "public");
                    modelBuilder.Entity<AspNetUserRole>().ToTable("tQQAspNetUserRole", "public");
                    break;
                case Constants.DBSystemName.MySQL:
                    modelBuilder.Entity<AspNetUser>().ToTable("tqqaspnetusers");
                    modelBuilder.Entity<AspNetRole>().ToTable("tqqaspnetroles");
                    modelBuilder.Entity<AspNetUserRole>().ToTable("tqqaspnetuserroles");
                    break;
                default:
                    modelBuilder.Entity<AspNetUser>().ToTable("tQQAspNetUsers", "dbo");
                    modelBuilder.Entity<AspNetRole>().ToTable("tQQAspNetRoles", "dbo");
                    modelBuilder.Entity<AspNetUserRole>().ToTable("tQQAspNetUserRoles", "dbo");
                    break;
            }

            // The store reads users, their role names and writes users; the claim, login and
            // template rows and the navigations to them are not part of this context.
            modelBuilder.Entity<AspNetUser>().HasKey(u => u.Id)
                .Ignore(u => u.tqqaspnetuserclaims)
                .Ignore(u => u.tqqaspnetuserlogins)
                .Ignore(u => u.tqqaspnetuserroles);
            modelBuilder.Entity<AspNetRole>().HasKey(r => r.Id)
                .Ignore(r => r.tqqaspnetuserroles)
                .Ignore(r => r.tqqaspnetuserroletemplate);
            modelBuilder.Entity<AspNetUserRole>().HasKey(ur => new { ur.UserId, ur.RoleId })
                .Ignore(ur => ur.tQQAspNetRole)
                .Ignore(ur => ur.tQQAspNetUser);
        }

        /// <summary>The connection to the system database in use (ConnectionSQLModel.DBSystem).</summary>
        internal static DbConnection Connection()
        {
            // The MySQL connection string may come in the installer's Entity Framework form.
            if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
            {
                return MySQLEQQueryEntities.OpenConnection();
            }
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings[
                ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL ? "PostgreSQLEQQueryEntities" : "SQLServerEQQueryEntities"];
            DbConnection connection = DbProviderFactories.GetFactory(setting.ProviderName).CreateConnection();
            connection.ConnectionString = setting.ConnectionString;
            return connection;
        }
    }
}
