/*
 * Identity claim row with a navigation back to the AspNetUser that owns it.
 */
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.AspNet.Identity.EntityFramework;

namespace WelveRio.Models.ModelContexts.Identity
{
    public class AspNetUserClaim : IdentityUserClaim
    {
        public virtual AspNetUser tqqaspnetuser { get; set; }
    }

}
