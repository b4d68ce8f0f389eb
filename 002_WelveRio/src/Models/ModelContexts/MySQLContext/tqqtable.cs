/*
 * Entity Framework mapping for tqqtable rows: a named table inside a required tqqdatabase, with
 * collections of its columns and of the view tables that use it.
 */
using System.Collections.Generic;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqtable")]
    public class tqqtable
    {
        /// <summary>
        /// Empty sets on construction keep both collections non-null for new entities.
        /// </summary>
        public tqqtable()
        {
            this.tqqsqlviewtables = new HashSet<tqqsqlviewtable>();
            this.tqqtablecolumns = new HashSet<tqqtablecolumn>();
        }

        [Key]
        public int TableId { get; set; }
        public string TableName { get; set; }
        public int DatabaseId { get; set; }
        [ForeignKey("DatabaseId")]
        public virtual tqqdatabase tqqdatabase { get; set; }
        public virtual ICollection<tqqsqlviewtable> tqqsqlviewtables { get; set; }
        public virtual ICollection<tqqtablecolumn> tqqtablecolumns { get; set; }
    }
}
