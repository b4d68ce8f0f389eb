/*
 * Maps dbo.tQQUserDatabase, a join table with one row per user and database pair. It adds an
 * unmapped alias property over DatabaseId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQUserDatabase", Schema = "dbo")]
    public class tQQUserDatabase
    {
        /// <summary>
        /// Surrogate key, so the user and database pair is not the key.
        /// </summary>
        [Key]
        public int UserDatabaseId { get; set; }
        /// <summary>
        /// Non-nullable, so each row must reference a database.
        /// </summary>
        public int DatabaseId { get; set; }
        public string UserId { get; set; }

        /// <summary>
        /// UserId is a string foreign key, matching a string key on tQQAspNetUser.
        /// </summary>
        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        [ForeignKey("DatabaseId")]
        public virtual tQQDatabase tQQDatabase { get; set; }

        /// <summary>
        /// Other names of DatabaseId and UserId used by the account code; not columns.
        /// </summary>
        [NotMapped]
        public int DBNumber { get { return DatabaseId; } set { DatabaseId = value; } }
    }
}
