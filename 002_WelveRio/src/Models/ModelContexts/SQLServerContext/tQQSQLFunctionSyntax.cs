/*
 * Entity Framework entity for dbo.tQQSQLFunctionSyntax, where each row holds database-specific
 * syntax text for one custom SQL function, linked by FunctionId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// 自定义SQL函数语法表
    /// </summary>
    [Table("tQQSQLFunctionSyntax", Schema = "dbo")]
    public class tQQSQLFunctionSyntax
    {
        [Key]
        public int SyntaxId { get; set; }
        public int FunctionId { get; set; }
        /// <summary>
        /// Plain string with no constraint here, so nothing shown limits its values or their
        /// repeats.
        /// </summary>
        public string DatabaseType { get; set; }
        public string SyntaxTemplate { get; set; }
        public string FunctionContent { get; set; }
        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
    }
}
