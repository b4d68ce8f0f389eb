/*
 * Maps one row of dbo.tQQSQLViewTable, which places a catalogued tQQTable into a tQQSQLView under
 * an alias and a position. Columns, conditions and join columns of the view point back at it. Join
 * columns do so twice, once for each side, which is why there are two join-column collections. The
 * constructor starts all four collections empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLViewTable", Schema = "dbo")]
    public class tQQSQLViewTable
    {
        public tQQSQLViewTable()
        {
            tQQSQLViewColumns = new HashSet<tQQSQLViewColumn>();
            tQQSQLViewConditions = new HashSet<tQQSQLViewCondition>();
            tQQSQLViewJoinColumns = new HashSet<tQQSQLViewJoinColumn>();
            tQQSQLViewJoinColumns1 = new HashSet<tQQSQLViewJoinColumn>();
        }

        [Key]
        public int SQLViewTableId { get; set; }

        public int SQLViewId { get; set; }

        public string TableAlias { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        /// <summary>
        /// TableId is non-nullable, so each view table must refer to a tQQTable; an unset value is
        /// 0.
        /// </summary>
        public int TableId { get; set; }

        public bool? IsControllingTable { get; set; }

        /// <summary>
        /// OrderIndex is a plain int; nothing here keeps its values unique or gap-free within a
        /// view.
        /// </summary>
        public int OrderIndex { get; set; }

        [ForeignKey("SQLViewId")]
        public virtual tQQSQLView tQQSQLView { get; set; }

        public virtual ICollection<tQQSQLViewColumn> tQQSQLViewColumns { get; set; }

        public virtual ICollection<tQQSQLViewCondition> tQQSQLViewConditions { get; set; }

        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns { get; set; }

        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns1 { get; set; }

        [ForeignKey("TableId")]
        public virtual tQQTable tQQTable { get; set; }
    }
}
