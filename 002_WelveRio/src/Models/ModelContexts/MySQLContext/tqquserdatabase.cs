using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// A surrogate UserDatabaseId is the key, so the model does not stop the same user–database
    /// pair from being stored twice.
    /// </summary>
    [Table("tqquserdatabase")]
    public class tqquserdatabase
    {
        [Key]
        public int UserDatabaseId { get; set; }
        public int DatabaseId { get; set; }
        public string UserId { get; set; }
        [ForeignKey("UserId")]
        public virtual tqqaspnetuser tqqaspnetuser { get; set; }
        [ForeignKey("DatabaseId")]
        public virtual tqqdatabase tqqdatabase { get; set; }
    }
}
