/*
 * Maps a row of the tqqauditlog table, which records an action on an entity type, with optional
 * user, IP address, user agent, session and database fields. Only Action and EntityType are
 * required, the StringLength attributes cap the text columns, and the database fills Timestamp.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    using System;
    
    [Table("tqqauditlog")]
    public class tqqauditlog
    {
        [Key]
        public long AuditId { get; set; }

        [StringLength(128)]
        public string UserId { get; set; }

        [Required]
        [StringLength(100)]
        public string Action { get; set; }

        [Required]
        [StringLength(50)]
        public string EntityType { get; set; }

        [StringLength(1000)]
        public string EntityId { get; set; }

        public string Details { get; set; }

        [StringLength(45)]
        public string IPAddress { get; set; }

        [StringLength(500)]
        public string UserAgent { get; set; }

        public Nullable<int> DatabaseId { get; set; }

        /// <summary>
        /// Computed means the database supplies Timestamp and Entity Framework reads it back
        /// instead of writing whatever value was set in code.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
        public System.DateTime Timestamp { get; set; }

        [StringLength(128)]
        public string SessionId { get; set; }

        public virtual tqqaspnetuser tqqaspnetuser { get; set; }
        public virtual tqqdatabase tqqdatabase { get; set; }
    }
}
