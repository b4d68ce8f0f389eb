/*
 * Maps a row of public.tQQTypeSQL, an SQL type with an int key and a name. Its tQQSQLExecs
 * collection starts as an empty HashSet, so a new instance can take related rows without a null
 * check.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Net.Http;

namespace WelveRio.Models.ModelContexts.PostgreSQLContext
{
    [Table("tQQTypeSQL", Schema = "public")]
    public class tQQTypeSQL
    {
        public tQQTypeSQL()
        {
            this.tQQSQLExecs = new HashSet<tQQSQLExec>();
        }

        [Key]
        public int SQLTypeKey { get; set; }
        public string SQLType { get; set; }

        public virtual ICollection<tQQSQLExec> tQQSQLExecs { get; set; }
    }
}
