/*
 * Per-role set of byte settings, linked to an AspNetRole by navigation and RoleID. It holds the
 * five settings of AspNetUserRole plus UpdateAppData.
 */
namespace WelveRio.Models.ModelContexts.Identity
{
    public class AspNetUserRoleTemplate
    {
        public virtual AspNetRole tQQAspNetRole { get; set; }

        public string RoleID { get; set; }

        public byte UseQQ { get; set; }
        public byte ManageQQ { get; set; }
        public byte ManageView { get; set; }
        public byte SettingsAdmin { get; set; }
        public byte SecurityAdmin { get; set; }
        public byte UpdateAppData { get; set; }
    }
}
