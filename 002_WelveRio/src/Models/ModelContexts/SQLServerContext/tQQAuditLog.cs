/*
 * Maps one audit row: who did which action on which entity, with details, client IP and user
 * agent, optional database, session id and a database-set timestamp.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQAuditLog", Schema = "dbo")]
    public class tQQAuditLog
    {
        /// <summary>
        /// A single numeric key, so EF treats it as a database identity by convention.
        /// </summary>
        [Key]
        public Int64 AuditId { get; set; }

        [StringLength(128)]
        public string UserId { get; set; }

        [Required]
        [StringLength(100)]
        public string Action { get; set; }

        [Required]
        [StringLength(50)]
        public string EntityType { get; set; }

        /// <summary>
        /// Up to 1000 characters, so one row can name long or composite entity ids.
        /// </summary>
        [StringLength(1000)]
        public string EntityId { get; set; }

        public string Details { get; set; }

        /// <summary>
        /// 45 characters fits the longest text form of an IPv6 address.
        /// </summary>
        [StringLength(45)]
        public string IPAddress { get; set; }

        [StringLength(500)]
        public string UserAgent { get; set; }

        public int? DatabaseId { get; set; }

        /// <summary>
        /// Computed means EF never writes this column and reads the database's value back after
        /// insert or update, so a value set in code is discarded.
        /// </summary>
        [Column(TypeName = "datetime2")]
        [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
        public DateTime Timestamp { get; set; }

        [StringLength(128)]
        public string SessionId { get; set; }

        public virtual tQQAspNetUser tQQAspNetUser { get; set; }
        public virtual tQQDatabase tQQDatabase { get; set; }
    }
}
