/*
 * Join row between an AspNetUser and an AspNetRole. It carries the base UserId and RoleId plus
 * five byte-valued settings, with navigations to both ends; AspNetRole and AspNetUser each hold
 * collections of these rows.
 */
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.AspNet.Identity.EntityFramework;

namespace WelveRio.Models.ModelContexts.Identity
{
    // Direkte Ableitung von IdentityUserRole, um bekannte Typen zu verwenden
    public class AspNetUserRole : IdentityUserRole
    {
        public byte UseQQ { get; set; }
        public byte ManageQQ { get; set; }
        public byte ManageView { get; set; }
        public byte SettingsAdmin { get; set; }
        public byte SecurityAdmin { get; set; }

        public virtual AspNetRole tQQAspNetRole { get; set; }
        public virtual AspNetUser tQQAspNetUser { get; set; }
    }
}
