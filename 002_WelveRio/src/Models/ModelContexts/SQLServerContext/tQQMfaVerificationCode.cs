using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// MFA verification codes
    /// </summary>
    [Table("tQQMfaVerificationCodes", Schema = "dbo")]
    public class tQQMfaVerificationCode
    {
        /// <summary>
        /// The Guid key is made on the client at construction.
        /// </summary>
        [Key]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Required]
        public string UserId { get; set; }

        /// <summary>
        /// Code holds at most 10 characters.
        /// </summary>
        [Required]
        [MaxLength(10)]
        public string Code { get; set; }

        [Required]
        [MaxLength(50)]
        public string CodeType { get; set; }

        /// <summary>
        /// Target where code was sent
        /// </summary>
        [MaxLength(255)]
        public string Target { get; set; }

        public bool IsUsed { get; set; } = false;

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime? UsedAt { get; set; }

        /// <summary>
        /// ExpiresAt must be set in UTC; there is no default.
        /// </summary>
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// IP address from which code request was initiated
        /// </summary>
        [MaxLength(50)]
        public string IpAddress { get; set; }

        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        /// <summary>
        /// Check if code has expired
        /// </summary>
        [NotMapped]
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;

        /// <summary>
        /// Check if code is valid for use
        /// </summary>
        [NotMapped]
        public bool IsValid => !IsUsed && !IsExpired;
    }
}
