using System;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using WelveRio.Models.ModelContexts.Identity;

namespace WelveRio
{
    /// <summary>
    /// The user manager of the sign-in code (token endpoint, Login, the account actions), one per
    /// request on the OWIN context, over the EF user store of the request's ApplicationDbContext.
    /// </summary>
    public class ApplicationUserManager : UserManager<AspNetUser>
    {
        public ApplicationUserManager(IUserStore<AspNetUser, string> store)
            : base(store)
        {
        }

        /// <summary>
        /// Password rules default to the ones the account actions fall back to when a user has no
        /// security option row (6 characters, digit, lower and upper case, special character);
        /// reset and confirmation tokens are protected with the app's data protection.
        /// </summary>
        public static ApplicationUserManager Create(IdentityFactoryOptions<ApplicationUserManager> options, IOwinContext context)
        {
            var manager = new ApplicationUserManager(
                new UserStore<AspNetUser, AspNetRole, string, AspNetUserLogin, AspNetUserRole, AspNetUserClaim>(
                    context.Get<ApplicationDbContext>()));

            manager.PasswordValidator = new PasswordValidator
            {
                RequiredLength = 6,
                RequireNonLetterOrDigit = true,
                RequireDigit = true,
                RequireLowercase = true,
                RequireUppercase = true
            };

            if (options.DataProtectionProvider != null)
            {
                manager.UserTokenProvider =
                    new DataProtectorTokenProvider<AspNetUser>(options.DataProtectionProvider.Create("ASP.NET Identity"));
            }
            return manager;
        }
    }

    /// <summary>
    /// The user the SQL Server user-creation action builds (Identity columns plus profile and
    /// sign-in details).
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime PasswordChangedDate { get; set; }
        public string IdentityProvider { get; set; }
        public string UserDomain { get; set; }
        public bool IsLDAPUser { get; set; }
        public bool SendTowFactorMessage { get; set; }
    }
}
