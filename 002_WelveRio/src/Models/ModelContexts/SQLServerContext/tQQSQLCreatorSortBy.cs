/*
 * Maps one row of dbo.tQQSQLCreatorSortBy, a sort entry of a tQQSQLExec that pairs a column name
 * with a sort type, both as strings, keyed by exec id plus CreatorSeq.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLCreatorSortBy", Schema = "dbo")]
    public class tQQSQLCreatorSortBy
    {
        /// <summary>
        /// This is a composite key, and Column Order makes Find take (SQLExecId, CreatorSeq).
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int CreatorSeq { get; set; }

        public string ColumnName { get; set; }

        public string SortType { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }
    }
}
