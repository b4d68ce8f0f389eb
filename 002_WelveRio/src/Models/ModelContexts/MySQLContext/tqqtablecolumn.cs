/*
 * Entity Framework mapping for one column of a tqqtable. It holds the column name, type details
 * (ISDataType plus nullable length, precision and scale), and the reverse sides of links from view
 * columns, conditions and joins.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqtablecolumn")]
    public class tqqtablecolumn
    {
        /// <summary>
        /// The constructor makes all four collections empty, so none is null on a new entity.
        /// </summary>
        public tqqtablecolumn()
        {
            this.tqqsqlviewcolumns = new HashSet<tqqsqlviewcolumn>();
            this.tqqsqlviewconditions = new HashSet<tqqsqlviewcondition>();
            this.tqqsqlviewjoincolumns = new HashSet<tqqsqlviewjoincolumn>();
            this.tqqsqlviewjoincolumns1 = new HashSet<tqqsqlviewjoincolumn>();
        }

        [Key]
        public int TableColumnId { get; set; }
        /// <summary>
        /// Required link to the owning tqqtable; a column cannot exist without one.
        /// </summary>
        public int TableId { get; set; }
        public string ColumnName { get; set; }
        public string ISDataType { get; set; }
        public Nullable<int> ISMaxChar { get; set; }
        public Nullable<int> ISPrecision { get; set; }
        public Nullable<int> ISScale { get; set; }
        public virtual ICollection<tqqsqlviewcolumn> tqqsqlviewcolumns { get; set; }
        public virtual ICollection<tqqsqlviewcondition> tqqsqlviewconditions { get; set; }
        /// <summary>
        /// A second join collection, because a join row can point at a column from its left side
        /// and again from its right side.
        /// </summary>
        public virtual ICollection<tqqsqlviewjoincolumn> tqqsqlviewjoincolumns { get; set; }
        public virtual ICollection<tqqsqlviewjoincolumn> tqqsqlviewjoincolumns1 { get; set; }
        [ForeignKey("TableId")]
        public virtual tqqtable tqqtable { get; set; }
    }
}
