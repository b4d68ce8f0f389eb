/*
 * Identity role with a string key and AspNetUserRole links. The constructor starts the links as an
 * empty set, so a new role can take links at once; the role also navigates to a role template.
 */
using Microsoft.AspNet.Identity.EntityFramework;
using System.Collections.Generic;

namespace WelveRio.Models.ModelContexts.Identity
{
    public class AspNetRole : IdentityRole<string, AspNetUserRole>
    {
        public AspNetRole()
        {
            this.tqqaspnetuserroles = new HashSet<AspNetUserRole>();
        }

        public virtual ICollection<AspNetUserRole> tqqaspnetuserroles { get; set; }
        public virtual AspNetUserRoleTemplate tqqaspnetuserroletemplate { get; set; }

    }
}
