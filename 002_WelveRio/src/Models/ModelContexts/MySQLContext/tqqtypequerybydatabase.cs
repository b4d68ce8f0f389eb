/*
 * Link table joining tqqdatabase and tqqtypequery: the composite key of DatabaseId then
 * QuickQueryTypeKey lets each pair appear at most once, and each part is also a foreign key.
 */
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqtypequerybydatabase")]
    public class tqqtypequerybydatabase
    {
        [Key]
        [Column(Order = 0)]
        public int DatabaseId { get; set; }
        [Key]
        [Column(Order = 1)]
        public int QuickQueryTypeKey { get; set; }
        [ForeignKey("DatabaseId")]
        public virtual tqqdatabase tqqdatabase { get; set; }
        [ForeignKey("QuickQueryTypeKey")]
        public virtual tqqtypequery tqqtypequery { get; set; }
    }
}
