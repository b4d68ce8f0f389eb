/*
 * Entity for the tqqaspnetusers table. It holds a user's identity fields (email, password hash,
 * security stamp, phone, lockout end and failure count), a one-time code with its creation date
 * and secret, and an optional default database. Collections link the user to claims, external
 * logins, roles, login history, security options, database grants and audit logs. The members at
 * the end are held in memory for user maintenance and are never saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqaspnetusers")]
    public class tqqaspnetuser
    {
        /// <summary>
        /// Each collection starts as an empty set, so code can add children to a new user before
        /// the user is saved.
        /// </summary>
        public tqqaspnetuser()
        {
            tqqaspnetuserclaims = new HashSet<tqqaspnetuserclaim>();
            tqqaspnetuserlogins = new HashSet<tqqaspnetuserlogin>();
            tqqaspnetuserroles = new HashSet<tqqaspnetuserrole>();
            tqqloginhistories = new HashSet<tqqloginhistory>();
            tqqsecurityoptions = new HashSet<tqqsecurityoption>();

            tqquserdatabases = new HashSet<tqquserdatabase>();

            tqqauditlogs = new HashSet<tqqauditlog>();
        }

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
        public DateTime? LockoutEndDateUtc { get; set; }
        public bool LockoutEnabled { get; set; }
        public int AccessFailedCount { get; set; }
        public string UserName { get; set; }
        public string TokenEmailConfirmed { get; set; }
        /// <summary>
        /// DatabaseId is nullable, so a user may have no default database, and the tqqdatabase
        /// navigation then has no row to load.
        /// </summary>
        public int? DatabaseId { get; set; }
        /// <summary>
        /// DefaultPassword is a nullable bool, so it has three states: true, false and not set.
        /// </summary>
        public bool? DefaultPassword { get; set; }
        public string OTPCode { get;set; }
        public DateTime? OTPCreatedDate { get; set; }
        /// <summary>
        /// OTPCode, OTPCreatedDate and OTPSecretKey are stored on the user row itself, separate
        /// from the tqqmfadevice and tqqmfaverificationcode tables.
        /// </summary>
        public string OTPSecretKey { get; set; }

        public virtual ICollection<tqqaspnetuserclaim> tqqaspnetuserclaims { get; set; }
        public virtual ICollection<tqqaspnetuserlogin> tqqaspnetuserlogins { get; set; }
        public virtual ICollection<tqqaspnetuserrole> tqqaspnetuserroles { get; set; }
        public virtual ICollection<tqqloginhistory> tqqloginhistories { get; set; }
        public virtual ICollection<tqqsecurityoption> tqqsecurityoptions { get; set; }



        [ForeignKey("DatabaseId")]
        public virtual tqqdatabase tqqdatabase { get; set; }

        public virtual ICollection<tqquserdatabase> tqquserdatabases { get; set; }

        public virtual ICollection<tqqauditlog> tqqauditlogs { get; set; }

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
        /// AspNetUsersAudit carries a tqqaspnetusersaudit object with the user in memory only;
        /// Entity Framework neither loads nor saves it.
        /// </summary>
        [NotMapped]
        public tqqaspnetusersaudit AspNetUsersAudit { get; set; }
    }
}
