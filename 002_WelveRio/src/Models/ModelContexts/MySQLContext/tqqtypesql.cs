/*
 * Entity Framework mapping for tqqtypesql lookup rows, keyed by SQLTypeKey, with the tqqsqlexec
 * rows that refer to it; the constructor makes that collection empty.
 */
using System.Collections.Generic;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqtypesql")]
    public class tqqtypesql
    {
        public tqqtypesql()
        {
            this.tqqsqlexecs = new HashSet<tqqsqlexec>();
        }

        [Key]
        public int SQLTypeKey { get; set; }
        public string SQLType { get; set; }
        public virtual ICollection<tqqsqlexec> tqqsqlexecs { get; set; }
    }
}
