/*
 * Entity Framework mapping for rows linking a tqqaspnetuser (by UserId) to a tqqdatabase (by
 * DatabaseId), with its own UserDatabaseId key. Three unmapped aliases read and write those same
 * two properties.
 */
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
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

        /// <summary>
        /// Other names of DatabaseId and UserId used by the account code; not columns.
        /// </summary>
        [NotMapped]
        public int DBNumber { get { return DatabaseId; } set { DatabaseId = value; } }

        /// <summary>
        /// Setting databaseid or DBNumber changes DatabaseId itself, so setting DBNumber to 5 makes
        /// DatabaseId and databaseid both read 5.
        /// </summary>
        [NotMapped]
        public int databaseid { get { return DatabaseId; } set { DatabaseId = value; } }

        [NotMapped]
        public string userid { get { return UserId; } set { UserId = value; } }
    }
}
