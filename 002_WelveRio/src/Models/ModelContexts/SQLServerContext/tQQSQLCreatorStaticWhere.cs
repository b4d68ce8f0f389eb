/*
 * Maps one row of dbo.tQQSQLCreatorStaticWhere, a fixed filter entry of a tQQSQLExec keyed by exec
 * id plus CreatorSeq. It gives a column, a condition type and a from/to value pair as text, with
 * the column's IS* type details and an optional tQQSQLFunction link.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLCreatorStaticWhere", Schema = "dbo")]
    public class tQQSQLCreatorStaticWhere
    {
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int CreatorSeq { get; set; }

        public string ColumnName { get; set; }

        public string ConditionType { get; set; }

        /// <summary>
        /// FromValue and ToValue are strings whatever the column type; ISDataType, ISMaxChar,
        /// ISPrecision and ISScale are the only type data stored beside them.
        /// </summary>
        public string FromValue { get; set; }

        public string ToValue { get; set; }

        public string ISDataType { get; set; }

        public int? ISMaxChar { get; set; }

        public int? ISPrecision { get; set; }

        public int? ISScale { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        public int? FunctionId { get; set; }

        public bool HasFunction { get; set; }

        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
    }
}
