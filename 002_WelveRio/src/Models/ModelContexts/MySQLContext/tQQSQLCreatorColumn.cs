using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// A saved output column is keyed by (SQLExecId, SeqNo), so SeqNo is unique only within one
    /// execution.
    /// </summary>
    [Table("tqqsqlcreatorcolumn")]
    public class tqqsqlcreatorcolumn
    {


        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int SeqNo { get; set; }
        public string ExcelColumn { get; set; }
        public string ColumnName { get; set; }
        public string NewColumnName { get; set; }
        public string GroupingOption { get; set; }
        public string ISDataType { get; set; }
        public int? ISMaxChar { get; set; }
        public bool? DisplayOnOutput { get; set; }


        public string CreatedBy { get; set; }
        public DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public DateTime DateLastChanged { get; set; }
        public string Expression { get; set; }
        public string NewColumnDataType { get; set; }
        public string CIROption { get; set; }
        /// <summary>
        /// FunctionId is nullable and HasFunction is stored separately, so the two can disagree.
        /// Callers should check both.
        /// </summary>
        public int? FunctionId { get; set; }
        public bool HasFunction { get; set; }

        [ForeignKey("SQLExecId")]
        public virtual tqqsqlexec tqqsqlexec { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tqqsqlfunction tqqsqlfunction { get; set; }

        /// <summary>
        /// Used by the copy code to match rows; the table has no such columns, so they are not
        /// mapped.
        /// </summary>
        [NotMapped]
        public string ConstName { get; set; }

        [NotMapped]
        public string QueryColumnName { get; set; }

        /// <summary>
        /// The column's number within its query, under the name the copy code uses; not a column.
        /// </summary>
        [NotMapped]
        public int SQLCreatorColumnId { get { return SeqNo; } set { SeqNo = value; } }
    }
}
