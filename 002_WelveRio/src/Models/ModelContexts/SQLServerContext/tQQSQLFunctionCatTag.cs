/*
 * Join row linking one tQQSQLFunction to one tQQSQLFunctionCategory, with its own Id key. The
 * ForeignKey attributes tie each navigation to the matching int column, so both describe the same
 * link.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLFunctionCatTag", Schema = "dbo")]
    public class tQQSQLFunctionCatTag
    {
        [Key]
        public int Id { get; set; }
        public int FunctionId { get; set; }
        public int FunctionCategoryId { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
        [ForeignKey("FunctionCategoryId")]
        public virtual tQQSQLFunctionCategory tQQSQLFunctionCategory { get; set; }
    }
}
