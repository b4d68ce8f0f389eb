using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// Application settings stored in database
    /// </summary>
    [Table("tQQAppSettings")]
    public class tqqappsetting
    {
        /// <summary>
        /// Only the key is declared here, so nothing in this class makes SettingKey unique. Lookups
        /// by key should expect that two rows could share it. Defaults are evaluated per instance,
        /// in UTC.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Setting key (unique identifier)
        /// </summary>
        [Required]
        [MaxLength(256)]
        public string SettingKey { get; set; }

        /// <summary>
        /// Setting value (encrypted if IsEncrypted = true)
        /// </summary>
        public string SettingValue { get; set; }

        /// <summary>
        /// Setting category (JWT, Database, SMTP, etc.)
        /// </summary>
        [MaxLength(100)]
        public string Category { get; set; }

        /// <summary>
        /// Description of what this setting does
        /// </summary>
        [MaxLength(500)]
        public string Description { get; set; }

        /// <summary>
        /// Data type (String, Int, Bool, Decimal)
        /// </summary>
        [MaxLength(50)]
        public string DataType { get; set; }

        /// <summary>
        /// Whether this setting is encrypted in database
        /// </summary>
        public bool IsEncrypted { get; set; } = false;

        /// <summary>
        /// Whether this setting is currently active/used
        /// </summary>
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// When this setting was created
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// When this setting was last modified
        /// </summary>
        public DateTime LastModifiedDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Who modified this setting last
        /// </summary>
        [MaxLength(128)]
        public string ModifiedBy { get; set; }
    }
}
