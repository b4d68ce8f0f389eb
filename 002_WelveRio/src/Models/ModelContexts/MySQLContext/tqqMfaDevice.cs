using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// Multi-Factor Authentication device for users
    /// Supports TOTP and Email authentication methods
    /// </summary>
    [Table("tQQMfaDevices")]
    public class tqqmfadevice
    {
        /// <summary>
        /// The Guid is generated on construction, so a new device has an Id before it is saved.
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
        /// Device type: TOTP, Email
        /// </summary>
        [Required]
        [Column("DeviceType")]
        [MaxLength(50)]
        public string DeviceType { get; set; } // TOTP, Email

        /// <summary>
        /// User-friendly device name (e.g., "My iPhone", "Work Laptop")
        /// </summary>
        [Required]
        [Column("DeviceName")]
        [MaxLength(100)]
        public string DeviceName { get; set; }

        /// <summary>
        /// Secret key for TOTP
        /// </summary>
        [Column("SecretKey")]
        [MaxLength(500)]
        public string SecretKey { get; set; }

        /// <summary>
        /// Phone number of the device owner
        /// </summary>
        [Column("PhoneNumber")]
        [MaxLength(20)]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Email for email MFA
        /// </summary>
        [Column("Email")]
        [MaxLength(255)]
        public string Email { get; set; } // For Email MFA

        /// <summary>
        /// Whether device is active/enabled
        /// </summary>
        [Column("IsActive")]
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Whether device has been verified
        /// </summary>
        [Column("IsVerified")]
        public bool IsVerified { get; set; } = false;

        /// <summary>
        /// Whether this is the primary MFA method
        /// </summary>
        [Column("IsPrimary")]
        public bool IsPrimary { get; set; } = false;

        /// <summary>
        /// Device creation timestamp
        /// </summary>
        [Column("CreatedAt")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Last time this device was used for authentication
        /// </summary>
        [Column("LastUsedAt")]
        public DateTime? LastUsedAt { get; set; }

        /// <summary>
        /// Browser/Device fingerprint
        /// </summary>
        [Column("DeviceFingerprint")]
        [MaxLength(50)]
        public string DeviceFingerprint { get; set; }

        // Navigation property
        [ForeignKey("UserId")]
        public virtual tqqaspnetuser tqqaspnetuser { get; set; }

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
        /// These strings are stored in DeviceType and compared by exact, case-sensitive match.
        /// </summary>
        public const string TOTP = "TOTP";           // Authenticator apps (Google, Microsoft, etc.)
        public const string EMAIL = "Email";          // Email verification codes

        /// <summary>
        /// Changing this array changes what IsValid accepts. It is a public static array, so
        /// callers could also alter its contents.
        /// </summary>
        public static readonly string[] All = new[] { TOTP, EMAIL };

        public static bool IsValid(string deviceType)
        {
            // Array.IndexOf uses ordinal equality. "email" or null returns false, and only "TOTP"
            // and "Email" pass.
            return Array.IndexOf(All, deviceType) >= 0;
        }
    }
}
