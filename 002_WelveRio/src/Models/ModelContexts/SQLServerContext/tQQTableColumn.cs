/*
 * Maps one row of dbo.tQQTableColumn, a column of a tQQTable with its IS* type name, length,
 * precision and scale. View columns, view conditions and join columns can reference it. Join
 * columns do so once for each side, so there are two join-column collections. The constructor
 * starts all four collections empty.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQTableColumn", Schema = "dbo")]
    public class tQQTableColumn
    {
        public tQQTableColumn()
        {
            tQQSQLViewColumns = new HashSet<tQQSQLViewColumn>();
            tQQSQLViewConditions = new HashSet<tQQSQLViewCondition>();
            tQQSQLViewJoinColumns = new HashSet<tQQSQLViewJoinColumn>();
            tQQSQLViewJoinColumns1 = new HashSet<tQQSQLViewJoinColumn>();
        }

        [Key]
        public int TableColumnId { get; set; }

        public int TableId { get; set; }

        public string ColumnName { get; set; }

        public string ISDataType { get; set; }

        public int? ISMaxChar { get; set; }

        /// <summary>
        /// Precision and scale are nullable, so types that lack them can leave both null.
        /// </summary>
        public int? ISPrecision { get; set; }

        public int? ISScale { get; set; }

        public virtual ICollection<tQQSQLViewColumn> tQQSQLViewColumns { get; set; }

        public virtual ICollection<tQQSQLViewCondition> tQQSQLViewConditions { get; set; }

        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns { get; set; }

        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns1 { get; set; }

        [ForeignKey("TableId")]
        public virtual tQQTable tQQTable { get; set; }
    }
}
