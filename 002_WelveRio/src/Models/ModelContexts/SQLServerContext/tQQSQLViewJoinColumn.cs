/*
 * Maps one row of dbo.tQQSQLViewJoinColumn, one join condition of a tQQSQLView between a left and
 * a right view table, with a required tQQJoinType. Each side has its own view-table id,
 * table-column id and clause text, and each id has its own navigation. The navigation names
 * without a suffix are the left side; those ending in 1 are the right side.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLViewJoinColumn", Schema = "dbo")]
    public class tQQSQLViewJoinColumn
    {
        [Key]
        public int SQLViewJoinColumnId { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        /// <summary>
        /// Both side ids are nullable, so either side may be left empty, and nothing here requires
        /// the left and right tables to differ.
        /// </summary>
        public int? LeftViewTableId { get; set; }

        public int? RightViewTableId { get; set; }

        public int SQLViewId { get; set; }

        public int JoinTypeId { get; set; }

        public int? LeftTableColumnId { get; set; }

        public int? RightTableColumnId { get; set; }

        public string LeftJoinClause { get; set; }

        public string RightJoinClause { get; set; }

        [ForeignKey("JoinTypeId")]
        public virtual tQQJoinType tQQJoinType { get; set; }

        [ForeignKey("SQLViewId")]
        public virtual tQQSQLView tQQSQLView { get; set; }

        [ForeignKey("LeftViewTableId")]
        public virtual tQQSQLViewTable tQQSQLViewTable { get; set; }

        [ForeignKey("RightViewTableId")]
        public virtual tQQSQLViewTable tQQSQLViewTable1 { get; set; }

        [ForeignKey("LeftTableColumnId")]
        public virtual tQQTableColumn tQQTableColumn { get; set; }

        [ForeignKey("RightTableColumnId")]
        public virtual tQQTableColumn tQQTableColumn1 { get; set; }
    }
}
