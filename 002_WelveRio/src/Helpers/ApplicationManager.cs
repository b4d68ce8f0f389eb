using System.Data.Entity;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;

namespace WelveRio.Helpers
{
    /// <summary>
    /// A user manager for ApplicationUser (the user the create-user actions build), storing users in
    /// the same user table as the sign-in code.
    /// </summary>
    public static class ApplicationManager
    {
        /// <summary>
        /// A new manager over a new context on each read; the password rules are those of
        /// ApplicationUserManager.
        /// </summary>
        public static UserManager<ApplicationUser> UserManager
        {
            get
            {
                var store = new UserStore<ApplicationUser, IdentityRole, string, IdentityUserLogin, IdentityUserRole, IdentityUserClaim>(new ApplicationUserDbContext())
                {
                    DisposeContext = true
                };
                return new UserManager<ApplicationUser>(store)
                {
                    PasswordValidator = new PasswordValidator
                    {
                        RequiredLength = 6,
                        RequireNonLetterOrDigit = true,
                        RequireDigit = true,
                        RequireLowercase = true,
                        RequireUppercase = true
                    }
                };
            }
        }

        /// <summary>
        /// Maps ApplicationUser to the user table of the system database in use.
        /// </summary>
        private class ApplicationUserDbContext : DbContext
        {
            static ApplicationUserDbContext()
            {
                Database.SetInitializer<ApplicationUserDbContext>(null);
            }

            public ApplicationUserDbContext()
                : base(ApplicationDbContext.Connection(), true)
            {
            }

            public virtual DbSet<ApplicationUser> Users { get; set; }

            protected override void OnModelCreating(DbModelBuilder modelBuilder)
            {
                switch (ConnectionSQLModel.DBSystem)
                {
                    case Constants.DBSystemName.PostgreSQL:
                        modelBuilder.Entity<ApplicationUser>().ToTable("tQQAspNetUser", "public");
                        break;
                    case Constants.DBSystemName.MySQL:
                        modelBuilder.Entity<ApplicationUser>().ToTable("tqqaspnetusers");
                        break;
                    default:
                        modelBuilder.Entity<ApplicationUser>().ToTable("tQQAspNetUsers", "dbo");
                        break;
                }
                modelBuilder.Entity<ApplicationUser>().HasKey(u => u.Id);
                // The profile and sign-in members the creating actions set are not columns of the user table.
                modelBuilder.Entity<ApplicationUser>().Ignore(u => u.FirstName).Ignore(u => u.LastName).Ignore(u => u.DateCreated)
                    .Ignore(u => u.PasswordChangedDate).Ignore(u => u.IdentityProvider).Ignore(u => u.UserDomain)
                    .Ignore(u => u.IsLDAPUser).Ignore(u => u.SendTowFactorMessage);
                modelBuilder.Ignore<IdentityRole>();
                modelBuilder.Ignore<IdentityUserRole>();
            }
        }
    }
}
