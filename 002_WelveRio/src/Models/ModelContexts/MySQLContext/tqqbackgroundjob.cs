/*
 * Maps a row of tQQBackgroundJob that tracks one job for a user against a database: its type,
 * target object, status, output file details, progress and dates. The database assigns the id on
 * insert. StartedDate, CompletedDate and TotalItems are nullable, but CreatedDate and ExpiresDate
 * are not, so those two always carry a value, which is DateTime.MinValue unless assigned.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    using System;
    
    [Table("tQQBackgroundJob")]
    public class tqqbackgroundjob
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long BackgroundJobId { get; set; }

        [Required]
        [MaxLength(128)]
        public string UserId { get; set; }

        public int DatabaseId { get; set; }

        [Required]
        [MaxLength(50)]
        public string JobType { get; set; }

        public int ObjectId { get; set; }

        [MaxLength(256)]
        public string ObjectName { get; set; }

        /// <summary>
        /// Status is required and capped at 20 characters, so any status text written here must fit
        /// within that length.
        /// </summary>
        [Required]
        [MaxLength(20)]
        public string Status { get; set; }

        [MaxLength(20)]
        public string FileType { get; set; }

        /// <summary>
        /// Unlike most string columns here, ParametersJson has no length limit, and this class
        /// stores the text without parsing it.
        /// </summary>
        public string ParametersJson { get; set; }

        [MaxLength(500)]
        public string FilePath { get; set; }

        [MaxLength(256)]
        public string FileName { get; set; }

        public string ErrorMessage { get; set; }

        public Nullable<int> TotalItems { get; set; }

        [MaxLength(500)]
        public string ProgressMessage { get; set; }

        public System.DateTime CreatedDate { get; set; }

        public Nullable<System.DateTime> StartedDate { get; set; }

        public Nullable<System.DateTime> CompletedDate { get; set; }

        public System.DateTime ExpiresDate { get; set; }

        public virtual tqqaspnetuser tqqaspnetuser { get; set; }
        public virtual tqqdatabase tqqdatabase { get; set; }
    }
}
