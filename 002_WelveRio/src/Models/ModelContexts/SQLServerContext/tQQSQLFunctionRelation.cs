/*
 * Entity Framework entity for dbo.tQQSQLFunctionRelation, where each row ties one custom SQL
 * function to the place it is used, with audit fields for who created it and when. FunctionId is
 * the only required target id. The other target ids are nullable, and only SQLViewId and SQLExecId
 * have navigation properties, so the condition and column ids stay plain values.
 */
using WelveRio.Controllers;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// 自定义SQL函数关联关系表
    /// </summary>
    [Table("tQQSQLFunctionRelation", Schema = "dbo")]
    public class tQQSQLFunctionRelation
    {
        [Key]
        public int RelationId { get; set; }
        public int FunctionId { get; set; }
        /// <summary>
        /// When a target id is null, its navigation property below is null as well.
        /// </summary>
        public int? SQLViewId { get; set; }
        public int? SQLExecId { get; set; }
        public int? SQLViewConditionId { get; set; }
        public int? SQLQueryConditionId { get; set; }
        public int? SQLViewColumnId { get; set; }
        public int? QueryColumnId { get; set; }
        public string RelationType { get; set; }
        /// <summary>
        /// Held as raw text; nothing here parses or checks it.
        /// </summary>
        public string ArgsJson { get; set; }
        public int OrderIndex { get; set; }
        public string Notes { get; set; }
        public string ApplyFunctionTo { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
        [ForeignKey("SQLViewId")]
        public virtual tQQSQLView tQQSQLView { get; set; }
        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }
    }
}
