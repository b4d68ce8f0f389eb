/*
 * Maps one row of dbo.tQQAppSettings: a named setting value with category, description, data type
 * label, encryption and active flags, and change tracking.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQAppSettings", Schema = "dbo")]
    public class tQQAppSetting
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// The unique index makes the database reject a second row with the same SettingKey.
        /// </summary>
        [Required, MaxLength(256)]
        [Index(IsUnique = true)]
        public string SettingKey { get; set; }

        public string SettingValue { get; set; }

        [MaxLength(100)]
        [Index]
        public string Category { get; set; }

        [MaxLength(500)]
        public string Description { get; set; }

        [MaxLength(50)]
        public string DataType { get; set; }

        public bool IsEncrypted { get; set; } = false;

        [Index]
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// These initializers run whenever an instance is constructed; when EF loads a row, the
        /// stored values then overwrite them.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime LastModifiedDate { get; set; } = DateTime.UtcNow;

        [MaxLength(128)]
        public string ModifiedBy { get; set; }
    }
}
