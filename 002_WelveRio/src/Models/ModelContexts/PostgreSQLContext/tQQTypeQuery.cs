/*
 * Maps a row of the public.tQQTypeQuery table, a query type with a key, a name and an active flag.
 * The constructor starts its three related collections empty, and tQQTypeQueryByDatabase rows link
 * a type to databases through a composite key.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Net.Http;

namespace WelveRio.Models.ModelContexts.PostgreSQLContext
{
    [Table("tQQTypeQuery", Schema = "public")]
    public class tQQTypeQuery
    {
        public tQQTypeQuery()
        {
            this.tQQSQLExecs = new HashSet<tQQSQLExec>();
            this.tQQDatabases = new HashSet<tQQDatabase>();
            this.tQQTypeQueryByDatabases = new HashSet<tQQTypeQueryByDatabase>();
        }

        /// <summary>
        /// This is a single int key, which Entity Framework treats as database-generated by
        /// convention.
        /// </summary>
        [Key]
        public int QuickQueryTypeKey { get; set; }
        public string QuickQueryType { get; set; }
        public bool IsActive { get; set; }

        public virtual ICollection<tQQSQLExec> tQQSQLExecs { get; set; }

        public virtual ICollection<tQQDatabase> tQQDatabases { get; set; }

        public virtual ICollection<tQQTypeQueryByDatabase> tQQTypeQueryByDatabases { get; set; }
    }
}
