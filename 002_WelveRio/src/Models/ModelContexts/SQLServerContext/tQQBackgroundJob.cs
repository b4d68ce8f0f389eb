/*
 * Maps one background job row: who queued it and for which database, the job and object it works
 * on, its status and output file, progress and error text, and creation, start, completion and
 * expiry dates. UserId and DatabaseId are the foreign keys for the two navigations at the end.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQBackgroundJob", Schema = "dbo")]
    public class tQQBackgroundJob
    {
        /// <summary>
        /// The database identity assigns the id on insert; it stays 0 in memory until SaveChanges.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long BackgroundJobId { get; set; }

        [Required]
        [MaxLength(128)]
        public string UserId { get; set; }

        /// <summary>
        /// A non-nullable int used as a foreign key, so every job must point at an existing
        /// tQQDatabase row.
        /// </summary>
        public int DatabaseId { get; set; }

        [Required]
        [MaxLength(50)]
        public string JobType { get; set; }

        public int ObjectId { get; set; }

        [MaxLength(256)]
        public string ObjectName { get; set; }

        /// <summary>
        /// Required and limited to 20 characters; longer status text fails validation on save.
        /// </summary>
        [Required]
        [MaxLength(20)]
        public string Status { get; set; }

        [MaxLength(20)]
        public string FileType { get; set; }

        /// <summary>Serialized parameters (JSON)</summary>
        public string ParametersJson { get; set; }

        [MaxLength(500)]
        public string FilePath { get; set; }

        [MaxLength(256)]
        public string FileName { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Null when no item count is known.
        /// </summary>
        public int? TotalItems { get; set; }

        [MaxLength(500)]
        public string ProgressMessage { get; set; }

        /// <summary>
        /// CreatedDate and ExpiresDate are not nullable and must be set before insert; StartedDate
        /// and CompletedDate stay null until they are filled.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public DateTime? StartedDate { get; set; }
        public DateTime? CompletedDate { get; set; }
        public DateTime ExpiresDate { get; set; }

        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        [ForeignKey("DatabaseId")]
        public virtual tQQDatabase tQQDatabase { get; set; }
    }
}
