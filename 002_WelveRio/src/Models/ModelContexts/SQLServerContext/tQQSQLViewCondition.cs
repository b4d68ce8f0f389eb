/*
 * Maps one row of dbo.tQQSQLViewCondition, a filter of a tQQSQLView with a required
 * tQQConditionType and from/to values as text. It can optionally be tied to a view table, a
 * catalogued column and a function, and it also holds CustomCondition text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLViewCondition", Schema = "dbo")]
    public class tQQSQLViewCondition
    {
        public int SQLViewId { get; set; }

        [Key]
        public int SQLViewConditionId { get; set; }

        /// <summary>
        /// SQLViewTableId is nullable, so a condition need not name a view table. SQLViewId and
        /// ConditionTypeId are non-nullable and therefore required.
        /// </summary>
        public int? SQLViewTableId { get; set; }

        /// <summary>
        /// FromValue and ToValue are strings whatever the column's type; NewColumnDataType is the
        /// only type text kept on this row.
        /// </summary>
        public string FromValue { get; set; }

        public string ToValue { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        public int? TableColumnId { get; set; }

        public int ConditionTypeId { get; set; }

        public string CustomCondition { get; set; }

        public string NewColumnDataType { get; set; }

        public int? FunctionId { get; set; }

        public bool HasFunction { get; set; }

        [ForeignKey("ConditionTypeId")]
        public virtual tQQConditionType tQQConditionType { get; set; }

        [ForeignKey("SQLViewId")]
        public virtual tQQSQLView tQQSQLView { get; set; }

        [ForeignKey("SQLViewTableId")]
        public virtual tQQSQLViewTable tQQSQLViewTable { get; set; }

        [ForeignKey("TableColumnId")]
        public virtual tQQTableColumn tQQTableColumn { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
    }
}
