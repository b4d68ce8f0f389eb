using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// Verification codes for MFA
    /// </summary>
    [Table("tQQMfaVerificationCodes")]
    public class tqqmfaverificationcode
    {
        /// <summary>
        /// The Id is generated on construction. Each request for a code gets its own row.
        /// </summary>
        [Key]
        [Column("Id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// User ID (FK to tqqaspnetusers)
        /// </summary>
        [Required]
        [Column("UserId")]
        [MaxLength(128)]
        public string UserId { get; set; }

        /// <summary>
        /// Verification code
        /// </summary>
        [Required]
        [Column("Code")]
        [MaxLength(10)]
        public string Code { get; set; }

        /// <summary>
        /// Code type
        /// </summary>
        [Required]
        [Column("CodeType")]
        [MaxLength(50)]
        public string CodeType { get; set; }

        /// <summary>
        /// Destination where code was sent
        /// </summary>
        [Column("Target")]
        [MaxLength(255)]
        public string Target { get; set; }

        /// <summary>
        /// Whether code has been used
        /// </summary>
        [Column("IsUsed")]
        public bool IsUsed { get; set; } = false;

        /// <summary>
        /// When code was used
        /// </summary>
        [Column("UsedAt")]
        public DateTime? UsedAt { get; set; }

        /// <summary>
        /// Code expiration time
        /// </summary>
        [Column("ExpiresAt")]
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// IP address from where code was requested
        /// </summary>
        [Column("IpAddress")]
        [MaxLength(50)]
        public string IpAddress { get; set; }

        /// <summary>
        /// Code creation timestamp
        /// </summary>
        [Column("CreatedAt")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // Navigation property
        [ForeignKey("UserId")]
        public virtual tqqaspnetuser tqqaspnetuser { get; set; }

        /// <summary>
        /// Check if code has expired
        /// </summary>
        [NotMapped]
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;

        /// <summary>
        /// Check if code is still valid (not used, not expired)
        /// </summary>
        [NotMapped]
        public bool IsValid => !IsUsed && !IsExpired;
    }
}
