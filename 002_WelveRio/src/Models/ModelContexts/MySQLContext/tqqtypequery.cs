/*
 * Entity Framework mapping for tqqtypequery lookup rows, keyed by QuickQueryTypeKey, that
 * tqqsqlexec and tqqtypequerybydatabase rows refer to.
 */
using System.Collections.Generic;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqtypequery")]
    public class tqqtypequery
    {
        public tqqtypequery()
        {
            // Empty sets keep all three collections non-null on a new instance.
            this.tqqsqlexecs = new HashSet<tqqsqlexec>();
            this.tqqdatabases = new HashSet<tqqdatabase>();
            this.tqqtypequerybydatabases = new HashSet<tqqtypequerybydatabase>();
        }

        [Key]
        public int QuickQueryTypeKey { get; set; }
        public string QuickQueryType { get; set; }
        /// <summary>
        /// Only a flag; no query here filters on it, so inactive types still load with their
        /// related rows.
        /// </summary>
        public bool IsActive { get; set; }
        public virtual ICollection<tqqsqlexec> tqqsqlexecs { get; set; }
        public virtual ICollection<tqqdatabase> tqqdatabases { get; set; }
        public virtual ICollection<tqqtypequerybydatabase> tqqtypequerybydatabases { get; set; }
    }
}
