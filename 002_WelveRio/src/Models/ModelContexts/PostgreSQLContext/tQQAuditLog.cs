/*
 * Maps one row of the public.tQQAuditLog table: who did what, to which entity, from which client
 * and session, and in which database. The mapping comes from data-annotation attributes, and the
 * row links to a user and a database.
 */
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.PostgreSQLContext
{
    [Table("tQQAuditLog", Schema = "public")]
    public class tQQAuditLog
    {
        /// <summary>
        /// Identity key: the database assigns AuditId on insert, so new entries leave it at zero.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long AuditId { get; set; }

        [StringLength(128)]
        public string UserId { get; set; }

        [Required]
        [StringLength(100)]
        public string Action { get; set; }

        [Required]
        [StringLength(50)]
        public string EntityType { get; set; }

        [StringLength(50)]
        public string EntityId { get; set; }

        public string Details { get; set; }

        [StringLength(45)]
        public string IPAddress { get; set; }

        [StringLength(500)]
        public string UserAgent { get; set; }

        /// <summary>
        /// Nullable, so an entry need not be tied to any database.
        /// </summary>
        public int? DatabaseId { get; set; }

        /// <summary>
        /// Computed: the database supplies Timestamp, and a value set in code is not written back.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
        public DateTime Timestamp { get; set; }

        [StringLength(128)]
        public string SessionId { get; set; }

        /// <summary>
        /// No [ForeignKey] attribute is given, so how UserId and DatabaseId join these navigations
        /// depends on model configuration or convention.
        /// </summary>
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }
        public virtual tQQDatabase tQQDatabase { get; set; }
    }
}
