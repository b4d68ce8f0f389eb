/*
 * Maps one row of the tQQApiKey table to an Entity Framework entity, with attributes setting the
 * key, the required columns and the string length limits. The database assigns ApiKeyId on insert,
 * SecretHash is required but has no length cap, and each key row refers to a tqqaspnetuser entity.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    using System;
    
    [Table("tQQApiKey")]
    public class tqqapikey
    {
        /// <summary>
        /// Identity means the database generates this value on insert, and the stored value
        /// replaces the entity's ApiKeyId after saving.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ApiKeyId { get; set; }

        [Required]
        [MaxLength(64)]
        public string KeyId { get; set; }

        [Required]
        public string SecretHash { get; set; }

        [MaxLength(8)]
        public string KeySuffix { get; set; }

        [Required]
        [MaxLength(128)]
        public string UserId { get; set; }

        [MaxLength(256)]
        public string DisplayName { get; set; }

        public bool IsActive { get; set; }

        public Nullable<System.DateTime> ExpiresAt { get; set; }

        public System.DateTime CreatedAt { get; set; }

        public Nullable<System.DateTime> LastUsedAt { get; set; }

        public System.DateTime DateLastChanged { get; set; }

        public virtual tqqaspnetuser tqqaspnetuser { get; set; }
    }
}
