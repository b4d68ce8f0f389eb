/*
 * Maps a row of public.tQQUserDatabase that links one tQQAspNetUser, by string UserId, to one
 * tQQDatabase, by int DatabaseId. The row has its own key, UserDatabaseId, instead of a composite
 * of the two ids.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Net.Http;

namespace WelveRio.Models.ModelContexts.PostgreSQLContext
{
    [Table("tQQUserDatabase", Schema = "public")]
    public class tQQUserDatabase
    {
        [Key]
        public int UserDatabaseId { get; set; }

        public int DatabaseId { get; set; }

        public string UserId { get; set; }

        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        [ForeignKey("DatabaseId")]
        public virtual tQQDatabase tQQDatabase { get; set; }
    }
}
