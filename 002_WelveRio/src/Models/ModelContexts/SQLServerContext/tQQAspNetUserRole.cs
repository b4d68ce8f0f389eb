using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// Composite key of user and role, so a user holds each role at most once.
    /// </summary>
    [Table("tQQAspNetUserRoles", Schema = "dbo")]
    public class tQQAspNetUserRole
    {
        [Key, Column(Order = 0)]
        public string UserId { get; set; }
        [Key, Column(Order = 1)]
        public string RoleId { get; set; }
        /// <summary>
        /// Each permission flag is a byte rather than a bool, copied per user-role pair so one
        /// user's rights can differ from the role template.
        /// </summary>
        public byte UseQQ { get; set; }
        public byte ManageQQ { get; set; }
        public byte ManageView { get; set; }
        public byte SettingsAdmin { get; set; }
        public byte SecurityAdmin { get; set; }
        public byte UpdateAppData { get; set; }
        public byte ManageFunction { get; set; }
    
        [ForeignKey("RoleId")]
        public virtual tQQAspNetRole tQQAspNetRole { get; set; }

        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        // Audit value set when a role is given; the role table has no such column, so it is not mapped.
        [NotMapped]
        public System.Guid GUID { get; set; }
    }
}
