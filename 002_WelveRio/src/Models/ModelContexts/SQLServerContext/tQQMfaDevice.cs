using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// User's registered MFA device
    /// </summary>
    [Table("tQQMfaDevices", Schema = "dbo")]
    public class tQQMfaDevice
    {
        /// <summary>
        /// The Guid key is made on the client at construction, so the Id is known before saving.
        /// </summary>
        [Key]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Required]
        public string UserId { get; set; }

        /// <summary>
        /// MFA type identifier
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string DeviceType { get; set; }

        /// <summary>
        /// User-friendly name (e.g., "My Authenticator App", "My Phone")
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string DeviceName { get; set; }

        /// <summary>
        /// Secret key for TOTP devices
        /// </summary>
        [MaxLength(500)]
        public string SecretKey { get; set; }

        /// <summary>
        /// PhoneNumber holds at most 20 characters.
        /// </summary>
        [MaxLength(20)]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Email address for Email MFA
        /// </summary>
        [MaxLength(255)]
        public string Email { get; set; }

        /// <summary>
        /// A new device starts active but unverified and not primary, so it must be verified before
        /// it is relied on.
        /// </summary>
        public bool IsActive { get; set; } = true;

        public bool IsVerified { get; set; } = false;

        public bool IsPrimary { get; set; } = false;

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime? LastUsedAt { get; set; }

        /// <summary>
        /// Device fingerprint for device tracking
        /// </summary>
        [MaxLength(50)]
        public string DeviceFingerprint { get; set; }

        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        /// <summary>
        /// The e-mailed one-time code awaiting verification, and when it was sent; both null when
        /// no code is pending. The device table has no such columns, so they are not mapped.
        /// </summary>
        [NotMapped]
        public string PendingOtpHash { get; set; }

        [NotMapped]
        public DateTime? LastOtpSentAt { get; set; }
    }

    /// <summary>
    /// MFA device type constants
    /// </summary>
    public static class MfaDeviceTypes
    {
        /// <summary>
        /// TOTP and EMAIL must match the values stored in DeviceType; the comparison is
        /// case-sensitive.
        /// </summary>
        public const string TOTP = "TOTP";
        public const string EMAIL = "Email";

        public static readonly string[] All = { TOTP, EMAIL };

        /// <summary>
        /// Exact, case-sensitive match; null or "email" returns false.
        /// </summary>
        public static bool IsValid(string deviceType) => Array.IndexOf(All, deviceType) >= 0;
    }
}
