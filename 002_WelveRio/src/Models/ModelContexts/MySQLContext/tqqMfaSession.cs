using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// MFA challenge session for tracking authentication attempts
    /// </summary>
    [Table("tQQMfaSessions")]
    public class tqqmfasession
    {
        /// <summary>
        /// The Id is generated on construction, like the device Id.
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
        /// Unique session token sent to client
        /// </summary>
        [Required]
        [Column("SessionToken")]
        [MaxLength(255)]
        public string SessionToken { get; set; }

        /// <summary>
        /// Type of MFA challenge (TOTP, Email)
        /// </summary>
        [Required]
        [Column("ChallengeType")]
        [MaxLength(50)]
        public string ChallengeType { get; set; }

        /// <summary>
        /// Session expiration time
        /// </summary>
        [Column("ExpiresAt")]
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// Whether session has been completed successfully
        /// </summary>
        [Column("IsCompleted")]
        public bool IsCompleted { get; set; } = false;

        /// <summary>
        /// When session was completed
        /// </summary>
        [Column("CompletedAt")]
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// Number of verification attempts made
        /// </summary>
        [Column("AttemptCount")]
        public int AttemptCount { get; set; } = 0;

        /// <summary>
        /// Maximum allowed attempts before session is invalidated
        /// </summary>
        [Column("MaxAttempts")]
        public int MaxAttempts { get; set; } = 3;

        /// <summary>
        /// IP address from which session was initiated
        /// </summary>
        [Column("IpAddress")]
        [MaxLength(50)]
        public string IpAddress { get; set; }

        /// <summary>
        /// User agent (browser info) from session
        /// </summary>
        [Column("UserAgent")]
        [MaxLength(500)]
        public string UserAgent { get; set; }

        /// <summary>
        /// Session creation timestamp
        /// </summary>
        [Column("CreatedAt")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // Navigation property
        [ForeignKey("UserId")]
        public virtual tqqaspnetuser tqqaspnetuser { get; set; }

        /// <summary>
        /// Check if session is expired
        /// </summary>
        [NotMapped]
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;

        /// <summary>
        /// Check if session can be attempted (not maxed out, not expired, not completed)
        /// </summary>
        [NotMapped]
        public bool CanAttempt => AttemptCount < MaxAttempts && !IsExpired && !IsCompleted;

        /// <summary>
        /// Increment attempt count
        /// </summary>
        public void IncrementAttempt() => AttemptCount++;
    }

    /// <summary>
    /// MFA challenge type constants
    /// </summary>
    public static class MfaChallengeTypes
    {
        /// <summary>
        /// These values mirror MfaDeviceTypes but are a separate list. Keep both in sync when a
        /// type is added.
        /// </summary>
        public const string TOTP = "TOTP";      // Authenticator app
        public const string EMAIL = "Email";     // Email code

        /// <summary>
        /// No IsValid helper exists here, so validating a ChallengeType means checking against this
        /// array directly.
        /// </summary>
        public static readonly string[] All = new[] { TOTP, EMAIL };
    }
}
