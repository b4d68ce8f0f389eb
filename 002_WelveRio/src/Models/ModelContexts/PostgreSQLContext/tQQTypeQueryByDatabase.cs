/*
 * Maps a row of public.tQQTypeQueryByDatabase, which joins one tQQDatabase to one tQQTypeQuery.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Net.Http;

namespace WelveRio.Models.ModelContexts.PostgreSQLContext
{
    [Table("tQQTypeQueryByDatabase", Schema = "public")]
    public class tQQTypeQueryByDatabase
    {
        /// <summary>
        /// The two Key attributes form a composite key, and Column(Order) puts DatabaseId first and
        /// QuickQueryTypeKey second, so each database and type pair can appear only once.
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
