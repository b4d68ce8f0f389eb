/*
 * Maps a user's password security options: an expiry flag and effective days, per-user password
 * rules, a change-password request flag, the password's creation date, and the activation and LDAP
 * flags. The NotMapped members at the end carry values used by the account code and are never
 * saved.
 */
namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.Spatial;
    
    [Table("tQQSecurityOption", Schema = "dbo")]
    public class tQQSecurityOption
    {
        [Key]
        public int Id { get; set; }
        /// <summary>
        /// The foreign key for the navigation below, so it must name an existing user.
        /// </summary>
        public string AspNetUserId { get; set; }
        public bool IsPasswordExpired { get; set; }
        /// <summary>
        /// The rule values are nullable, so each one may have no value stored for a user.
        /// </summary>
        public Nullable<int> PasswordEffectiveDays { get; set; }
        /// <summary>
        /// CreatedDate and LastModifiedDate are not nullable and must be set before insert.
        /// </summary>
        public System.DateTime CreatedDate { get; set; }
        public System.DateTime LastModifiedDate { get; set; }
        public Nullable<int> RequiredLength { get; set; }
        public Nullable<bool> RequireDigit { get; set; }
        public Nullable<bool> RequireLowerCase { get; set; }
        public Nullable<bool> RequireUpperCase { get; set; }
        public Nullable<bool> RequireNonLetterOrDigit { get; set; }
        public Nullable<bool> RequestChangePassword { get; set; }
        public Nullable<System.DateTime> PasswordCreatedDate { get; set; }
    
        [ForeignKey("AspNetUserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        // Read by Account/CreateSecurityUser's queries, so columns of the table (as on the MySQL entity).
        public bool? RequireActivation { get; set; }
        public bool? EnableLDAP { get; set; }

        // Used by the account code (the change-password log row); the table has no such columns.
        [NotMapped]
        public string ActionType { get; set; }
        /// <summary>
        /// Unlike the mapped AspNetUserId above, which differs by one letter, this value is not
        /// mapped and is never saved.
        /// </summary>
        [NotMapped]
        public string AspNetUsersId { get; set; }
        /// <summary>
        /// The three Remark properties are NotMapped text values that the account code can set; EF
        /// ignores them.
        /// </summary>
        [NotMapped]
        public string RemarkEn { get; set; }
        [NotMapped]
        public string RemarkSc { get; set; }
        [NotMapped]
        public string RemarkTc { get; set; }
    }
}
