/*
 * Maps the dbo.tQQTypeSQL lookup table, whose rows pair a key with an SQL type name. Each row has
 * a collection of tQQSQLExec rows.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQTypeSQL", Schema = "dbo")]
    public class tQQTypeSQL
    {
        /// <summary>
        /// The empty set lets a new type row accept exec rows before it is saved.
        /// </summary>
        public tQQTypeSQL()
        {
            tQQSQLExecs = new HashSet<tQQSQLExec>();
        }

        [Key]
        public int SQLTypeKey { get; set; }

        public string SQLType { get; set; }

        public virtual ICollection<tQQSQLExec> tQQSQLExecs { get; set; }
    }
}
