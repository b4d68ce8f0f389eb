/*
 * Entity Framework entity for dbo.tQQSQLFunctionParameter, where each row describes one parameter
 * of a custom SQL function and points to its owning tQQSQLFunction through the FunctionId foreign
 * key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// 自定义SQL函数参数表
    /// </summary>
    [Table("tQQSQLFunctionParameter", Schema = "dbo")]
    public class tQQSQLFunctionParameter
    {
        [Key]
        public int ParameterId { get; set; }
        public int FunctionId { get; set; }
        public string ParameterName { get; set; }
        public string ParameterType { get; set; }
        public string DataType { get; set; }
        public bool IsRequired { get; set; }
        public string DefaultValue { get; set; }
        public int ParameterOrder { get; set; }
        public string Description { get; set; }
        public string ValidationRule { get; set; }
        /// <summary>
        /// The attribute names the scalar FunctionId property, so this navigation and FunctionId
        /// share one column.
        /// </summary>
        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
    }
}
