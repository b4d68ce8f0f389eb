/*
 * Maps a row of tqqsqlfunctionsyntax holding a syntax template and function content for one
 * tqqsqlfunction and one DatabaseType string; FunctionId binds the row to its parent function.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlfunctionsyntax")]
    public class tqqsqlfunctionsyntax
    {
        [Key]
        public int SyntaxId { get; set; }

        public int FunctionId { get; set; }

        public string DatabaseType { get; set; }

        public string SyntaxTemplate { get; set; }

        public string FunctionContent { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tqqsqlfunction tqqsqlfunction { get; set; }
    }
}
