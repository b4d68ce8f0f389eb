/*
 * Maps one row of dbo.tQQApiKey: a user's API key, held as a key identifier, the SecretHash text
 * and a short suffix, with an active flag, optional expiry and timestamps for creation, last use
 * and last change.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQApiKey", Schema = "dbo")]
    public class tQQApiKey
    {
        /// <summary>
        /// The database identity assigns ApiKeyId on insert, so a new instance holds 0 until
        /// SaveChanges reads the generated value back.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ApiKeyId { get; set; }

        [Required]
        [MaxLength(64)]
        public string KeyId { get; set; }

        /// <summary>
        /// Required with no MaxLength, so EF maps it to an unbounded string column.
        /// </summary>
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

        /// <summary>
        /// Nullable, so a key can be stored with no expiry date.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? LastUsedAt { get; set; }


        public DateTime DateLastChanged { get; set; }

        // Navigation property
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }
    }
}
