/*
 * Maps one row of dbo.tQQTypeQueryByDatabase, which pairs a tQQDatabase with a tQQTypeQuery. Both
 * key parts are also required foreign keys, so each pair can appear only once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQTypeQueryByDatabase", Schema = "dbo")]
    public class tQQTypeQueryByDatabase
    {
        /// <summary>
        /// Column Order makes Find take (DatabaseId, QuickQueryTypeKey).
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public int DatabaseId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int QuickQueryTypeKey { get; set; }

        [ForeignKey("DatabaseId")]
        public virtual tQQDatabase tQQDatabase { get; set; }

        [ForeignKey("QuickQueryTypeKey")]
        public virtual tQQTypeQuery tQQTypeQuery { get; set; }
    }
}
