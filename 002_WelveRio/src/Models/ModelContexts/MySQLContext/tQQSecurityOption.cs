/*
 * Entity for the tqqsecurityoption table, holding per-user password settings. These are expiry
 * state and effective days, optional length and character rules, a change-password request and the
 * password creation date, all linked to the user through AspNetUserId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsecurityoption")]
    public class tqqsecurityoption
    {
        [Key]
        public int Id { get; set; }
        public string AspNetUserId { get; set; }
        public bool IsPasswordExpired { get; set; }
        public int? PasswordEffectiveDays { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime LastModifiedDate { get; set; }
        /// <summary>
        /// RequiredLength and the Require flags are nullable, so a row can leave any of them unset;
        /// on a new instance they are null.
        /// </summary>
        public int? RequiredLength { get; set; }
        public bool? RequireDigit { get; set; }
        public bool? RequireLowerCase { get; set; }
        public bool? RequireUpperCase { get; set; }
        public bool? RequireNonLetterOrDigit { get; set; }
        public bool? RequestChangePassword { get; set; }
        public DateTime? PasswordCreatedDate { get; set; }

        [ForeignKey("AspNetUserId")]
        public virtual tqqaspnetuser tqqaspnetuser { get; set; }

        // Read by Account/CreateSecurityUser's queries, so columns of the MySQL table.
        public bool? RequireActivation { get; set; }
        public bool? EnableLDAP { get; set; }
        // Used by the account code; the security option table has no such columns, so they are not mapped.
        [NotMapped]
        public string ActionType { get; set; }
        /// <summary>
        /// AspNetUsersId is a separate in-memory string beside the mapped AspNetUserId; only
        /// AspNetUserId is stored and drives the foreign key.
        /// </summary>
        [NotMapped]
        public string AspNetUsersId { get; set; }
        /// <summary>
        /// RemarkEn, RemarkSc and RemarkTc are held in memory only and are never written to the
        /// table.
        /// </summary>
        [NotMapped]
        public string RemarkEn { get; set; }
        [NotMapped]
        public string RemarkSc { get; set; }
        [NotMapped]
        public string RemarkTc { get; set; }
    }
}
