using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// Default permission flags for a role, keyed by RoleID, so each role has at most one template.
    /// </summary>
    [Table("tQQAspNetUserRoleTemplates", Schema = "dbo")]
    public class tQQAspNetUserRoleTemplate
    {
        [Key]
        public string RoleID { get; set; }
        /// <summary>
        /// The same seven byte flags as tQQAspNetUserRole, and the two must stay in step when a
        /// flag is added.
        /// </summary>
        public byte UseQQ { get; set; }
        public byte ManageQQ { get; set; }
        public byte ManageView { get; set; }
        public byte SettingsAdmin { get; set; }
        public byte SecurityAdmin { get; set; }
        public byte UpdateAppData { get; set; }
        public byte ManageFunction { get; set; }

        [ForeignKey("RoleID")]
        public virtual tQQAspNetRole tQQAspNetRole { get; set; }
    }
}
