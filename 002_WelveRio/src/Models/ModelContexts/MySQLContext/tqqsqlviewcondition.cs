/*
 * Entity Framework mapping for one condition of a tqqsqlview. It references a required
 * tqqconditiontype and, optionally, a view table, a table column and a tqqsqlfunction, with
 * FromValue and ToValue kept as strings.
 */
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlviewcondition")]
    public class tqqsqlviewcondition
    {
        public int SQLViewId { get; set; }
        [Key]
        public int SQLViewConditionId { get; set; }
        public Nullable<int> SQLViewTableId { get; set; }
        /// <summary>
        /// Values are kept as text whatever the column's type; NewColumnDataType is a separate
        /// string.
        /// </summary>
        public string FromValue { get; set; }
        public string ToValue { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public Nullable<int> TableColumnId { get; set; }
        /// <summary>
        /// Non-nullable, so each condition must reference a tqqconditiontype row, while the other
        /// links may be null.
        /// </summary>
        public int ConditionTypeId { get; set; }
        public string CustomCondition { get; set; }
        public string NewColumnDataType { get; set; }
        public Nullable<int> FunctionId { get; set; }
        /// <summary>
        /// Kept apart from FunctionId, so a row can have a FunctionId while HasFunction is false,
        /// or the reverse.
        /// </summary>
        public bool HasFunction { get; set; }
        [ForeignKey("ConditionTypeId")]
        public virtual tqqconditiontype tqqconditiontype { get; set; }
        [ForeignKey("SQLViewId")]
        public virtual tqqsqlview tqqsqlview { get; set; }
        [ForeignKey("SQLViewTableId")]
        public virtual tqqsqlviewtable tqqsqlviewtable { get; set; }
        [ForeignKey("TableColumnId")]
        public virtual tqqtablecolumn tqqtablecolumn { get; set; }
        [ForeignKey("FunctionId")]
        public virtual tqqsqlfunction tqqsqlfunction { get; set; }
    }
}
