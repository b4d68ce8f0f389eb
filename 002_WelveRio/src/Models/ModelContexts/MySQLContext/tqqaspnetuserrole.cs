/*
 * Entity for the tqqaspnetuserroles table. It grants one role to one user under the composite key
 * UserId then RoleId and carries a byte flag for each area of rights. The members at the end hold
 * audit values in memory only and are never saved.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqaspnetuserroles")]
    public class tqqaspnetuserrole
    {
        [Key]
        [Column(Order = 0)]
        public string UserId { get; set; }

        [Key]
        [Column(Order = 1)]
        public string RoleId { get; set; }


        /// <summary>
        /// These seven byte flags match those of tqqaspnetuserroletemplate one for one, so values
        /// can be moved between a template and a grant field by field.
        /// </summary>
        public byte UseQQ { get; set; }
        public byte ManageQQ { get; set; }
        public byte ManageView { get; set; }
        public byte SettingsAdmin { get; set; }
        public byte SecurityAdmin { get; set; }
        public byte UpdateAppData { get; set; }

        public byte ManageFunction { get; set; }

        [ForeignKey("RoleId")]
        public virtual tqqaspnetrole tqqaspnetrole { get; set; }

        [ForeignKey("UserId")]
        public virtual tqqaspnetuser tqqaspnetuser { get; set; }

        // Audit values set when a role is given; the role table has no such columns, so they are not mapped.
        [NotMapped]
        public string guid { get; set; }
        [NotMapped]
        public string created_by { get; set; }
        [NotMapped]
        public System.DateTime? created_date { get; set; }
        [NotMapped]
        public string modified_by { get; set; }
        [NotMapped]
        public System.DateTime? modified_date { get; set; }
        [NotMapped]
        public string deleted_by { get; set; }
        [NotMapped]
        public System.DateTime? deleted_date { get; set; }
        /// <summary>
        /// IsDeleted is an in-memory flag only; setting it neither removes the row nor changes
        /// anything stored.
        /// </summary>
        [NotMapped]
        public bool IsDeleted { get; set; }
    }
}
