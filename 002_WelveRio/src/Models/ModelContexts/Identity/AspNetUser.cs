using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using System.Collections.Generic;
using System.Data.Entity;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;

namespace WelveRio.Models.ModelContexts.Identity
{
    // Es können zusätzliche Eigenschaften für den Benutzer hinzugefügt werden. Dazu muss nur weiterer Code hinzugefügt werden.
    // Weitere Informationen erhalten Sie unter https://go.microsoft.com/fwlink/?LinkID=317594.
    public class AspNetUser : IdentityUser<string, AspNetUserLogin, AspNetUserRole, AspNetUserClaim>
    {
        public AspNetUser()
        {

        }

        /// <summary>
        /// The authenticationType passed in must match the cookie authentication type, or the
        /// identity will not be accepted by that middleware.
        /// </summary>
        public async Task<ClaimsIdentity> GenerateUserIdentityAsync(UserManager<AspNetUser> manager, string authenticationType)
        {
            //https://docs.microsoft.com/de-de/aspnet/core/security/authentication/add-user-data-to-token?view=aspnetcore-3.1

            // Beachten Sie, dass "authenticationType" mit dem in "CookieAuthenticationOptions.AuthenticationType" definierten Typ übereinstimmen muss.
            var userIdentity = await manager.CreateIdentityAsync(this, authenticationType);

            // No extra claims are added, so OwnName, DatabaseId and the like do not reach the
            // token from here.
            return userIdentity;
        }

        // Zusätzliche Eigenschaften des Benutzerprofils
        public string OwnName { get; set; }
        
        /// <summary>
        /// Stored as a string, separate from the base EmailConfirmed flag.
        /// </summary>
        public string TokenEmailConfirmed { get; set; }

        public virtual ICollection<AspNetUserClaim> tqqaspnetuserclaims { get; set; }
        public virtual ICollection<AspNetUserLogin> tqqaspnetuserlogins { get; set; }
        public virtual ICollection<AspNetUserRole> tqqaspnetuserroles { get; set; }
        /// <summary>
        /// Null means no database is linked to the user.
        /// </summary>
        public int? DatabaseId { get; set; }
        public bool DefaultPassword { get; set; }

        // Set when a user is created through Account/CreateUser; the user table has no such
        // columns, so they are not mapped.
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string FirstName { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string LastName { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string JobTitle { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool IsGlobalAdmin { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool IsContractor { get; set; }
    }
}
