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

        /// <summary>
        /// RoleId is another name of the key RoleID. The other members are used by the account
        /// code; the template table has no such columns, so they are not mapped.
        /// </summary>
        [NotMapped]
        public string RoleId { get { return RoleID; } set { RoleID = value; } }

        [NotMapped]
        public string RoleName { get; set; }

        [NotMapped]
        public string UserId { get; set; }

        [NotMapped]
        public string Templates { get; set; }
    }
}
