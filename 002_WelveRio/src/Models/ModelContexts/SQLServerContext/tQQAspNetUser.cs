/*
 * Maps one user row in dbo.tQQAspNetUsers: sign-in data (password hash, security stamp, lockout,
 * two-factor and one-time code fields), an optional default database, and collections of the rows
 * that point to the user. The constructor fills every collection with an empty set so new users
 * can take child rows at once. The unmapped members at the end carry extra values between the
 * account code and this entity; EF never reads or writes them.
 */
namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.Spatial;
    
    [Table("tQQAspNetUsers", Schema = "dbo")]
    public class tQQAspNetUser
    {
        public tQQAspNetUser()
        {
            this.tQQAspNetUserClaims = new HashSet<tQQAspNetUserClaim>();
            this.tQQAspNetUserLogins = new HashSet<tQQAspNetUserLogin>();
            this.tQQAspNetUserRoles = new HashSet<tQQAspNetUserRole>();
            this.tQQLoginHistories = new HashSet<tQQLoginHistory>();
            this.tQQSecurityOptions = new HashSet<tQQSecurityOption>();
            this.tQQUserDatabases = new HashSet<tQQUserDatabase>();
            this.tQQAuditLogs = new HashSet<tQQAuditLog>();
        }
    
        /// <summary>
        /// A string key with no identity, so the caller must supply Id before insert.
        /// </summary>
        [Key]
        public string Id { get; set; }
        public string OwnName { get; set; }
        public string Email { get; set; }
        public bool EmailConfirmed { get; set; }
        public string PasswordHash { get; set; }
        public string SecurityStamp { get; set; }
        public string PhoneNumber { get; set; }
        public bool PhoneNumberConfirmed { get; set; }
        public bool TwoFactorEnabled { get; set; }
        /// <summary>
        /// Null when no lockout end is stored.
        /// </summary>
        public Nullable<System.DateTime> LockoutEndDateUtc { get; set; }
        public bool LockoutEnabled { get; set; }
        /// <summary>
        /// A non-nullable int, so a new user starts at 0.
        /// </summary>
        public int AccessFailedCount { get; set; }
        public string UserName { get; set; }
        public string TokenEmailConfirmed { get; set; }
        /// <summary>
        /// Nullable foreign key for the navigation below; null leaves the user with no linked
        /// tQQDatabase row.
        /// </summary>
        public Nullable<int> DatabaseId { get; set; }
        public string OTPCode { get; set; }
        public Nullable<System.DateTime> OTPCreatedDate { get; set; }
        public string OTPSecretKey { get; set; }
        /// <summary>
        /// Nullable, so there are three states: true, false and no value stored.
        /// </summary>
        public Nullable<bool> DefaultPassword { get; set; }
    
        public virtual ICollection<tQQAspNetUserClaim> tQQAspNetUserClaims { get; set; }
        public virtual ICollection<tQQAspNetUserLogin> tQQAspNetUserLogins { get; set; }
        public virtual ICollection<tQQAspNetUserRole> tQQAspNetUserRoles { get; set; }
        /// <summary>
        /// Filled from tQQLoginHistory rows through their UserId foreign key.
        /// </summary>
        public virtual ICollection<tQQLoginHistory> tQQLoginHistories { get; set; }
        public virtual ICollection<tQQSecurityOption> tQQSecurityOptions { get; set; }
        /// <summary>
        /// Binds this navigation to DatabaseId; because that key is nullable, EF treats the
        /// relationship as optional.
        /// </summary>
        [ForeignKey("DatabaseId")]
        public virtual tQQDatabase tQQDatabase { get; set; }
        /// <summary>
        /// A separate relationship from tQQDatabase above, which is driven only by DatabaseId.
        /// </summary>
        public virtual ICollection<tQQUserDatabase> tQQUserDatabases { get; set; }
        public virtual ICollection<tQQAuditLog> tQQAuditLogs { get; set; }

        // Set by the user-maintenance code; the user table has no such columns, so they are not mapped.
        [NotMapped]
        public string FirstName { get; set; }
        [NotMapped]
        public string LastName { get; set; }
        [NotMapped]
        public string RoleId { get; set; }
        [NotMapped]
        public int MaxFailedLoginCount { get; set; }
        [NotMapped]
        public int LockOutType { get; set; }
        [NotMapped]
        public bool PasswordNeverExpires { get; set; }
        /// <summary>
        /// Because it is NotMapped, assigning an audit object here does not make EF save it with
        /// the user.
        /// </summary>
        [NotMapped]
        public tQQAspNetUsersAudit AspNetUsersAudit { get; set; }
    }
}
