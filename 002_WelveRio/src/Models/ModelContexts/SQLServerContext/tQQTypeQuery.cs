/*
 * Maps one row of dbo.tQQTypeQuery, a named query type with an IsActive flag. tQQSQLExec rows
 * point at it through QuickQueryTypeKey. It relates to databases through tQQTypeQueryByDatabase
 * rows as well as a direct tQQDatabases collection. The constructor starts all three collections
 * empty.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQTypeQuery", Schema = "dbo")]
    public class tQQTypeQuery
    {
        public tQQTypeQuery()
        {
            tQQSQLExecs = new HashSet<tQQSQLExec>();
            tQQDatabases = new HashSet<tQQDatabase>();
            tQQTypeQueryByDatabases = new HashSet<tQQTypeQueryByDatabase>();
        }

        [Key]
        public int QuickQueryTypeKey { get; set; }

        public string QuickQueryType { get; set; }

        public bool IsActive { get; set; }

        public virtual ICollection<tQQSQLExec> tQQSQLExecs { get; set; }

        public virtual ICollection<tQQDatabase> tQQDatabases { get; set; }

        public virtual ICollection<tQQTypeQueryByDatabase> tQQTypeQueryByDatabases { get; set; }
    }
}
