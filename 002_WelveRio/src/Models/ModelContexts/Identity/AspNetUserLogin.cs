/*
 * External-login row from ASP.NET Identity, extended with a navigation to the AspNetUser the login
 * belongs to.
 */
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.AspNet.Identity.EntityFramework;
using System.Web;

namespace WelveRio.Models.ModelContexts.Identity
{
    public class AspNetUserLogin : IdentityUserLogin
    {
        public virtual AspNetUser tQQAspNetUser { get; set; }
    }
}
