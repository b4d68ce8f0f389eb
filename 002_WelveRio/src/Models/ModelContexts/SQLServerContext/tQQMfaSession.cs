using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// Temporary MFA session for login verification
    /// </summary>
    [Table("tQQMfaSessions", Schema = "dbo")]
    public class tQQMfaSession
    {
        /// <summary>
        /// The Guid key is made on the client at construction.
        /// </summary>
        [Key]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Required]
        public string UserId { get; set; }

        /// <summary>
        /// Session token (sent to client for tracking)
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string SessionToken { get; set; }

        /// <summary>
        /// Which MFA challenge type was sent: TOTP, Email
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string ChallengeType { get; set; }

        public bool IsCompleted { get; set; } = false;

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// ExpiresAt has no default, so it must be set; a DateTime left at its minimum would make
        /// the session expired at once.
        /// </summary>
        public DateTime ExpiresAt { get; set; }

        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// With the defaults 0 and 3, verification may be tried three times, at AttemptCount 0, 1
        /// and 2.
        /// </summary>
        public int AttemptCount { get; set; } = 0;

        public int MaxAttempts { get; set; } = 3;

        /// <summary>
        /// IP address from which session was initiated
        /// </summary>
        [MaxLength(50)]
        public string IpAddress { get; set; }

        /// <summary>
        /// User agent from which session was initiated
        /// </summary>
        [MaxLength(500)]
        public string UserAgent { get; set; }

        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        /// <summary>
        /// Check if session has expired
        /// </summary>
        [NotMapped]
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;

        /// <summary>
        /// Check if session can still be used
        /// </summary>
        [NotMapped]
        public bool CanAttempt => AttemptCount < MaxAttempts && !IsExpired && !IsCompleted;

        /// <summary>
        /// Increment attempt counter
        /// </summary>
        public void IncrementAttempt() => AttemptCount++;
    }

    /// <summary>
    /// MFA challenge type constants
    /// </summary>
    public static class MfaChallengeTypes
    {
        /// <summary>
        /// Same values as MfaDeviceTypes; keep the two in step.
        /// </summary>
        public const string TOTP = "TOTP";
        public const string EMAIL = "Email";

        public static readonly string[] All = { TOTP, EMAIL };
    }
}
