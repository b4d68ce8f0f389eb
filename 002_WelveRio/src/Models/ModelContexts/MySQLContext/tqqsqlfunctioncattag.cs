/*
 * Maps a join row of tqqsqlfunctioncattag that ties one tqqsqlfunction to one
 * tqqsqlfunctioncategory. The ForeignKey attributes bind each navigation to its non-nullable int
 * id column, so every tag row carries both ids.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlfunctioncattag")]
    public class tqqsqlfunctioncattag
    {
        [Key]
        public int Id { get; set; }

        public int FunctionId { get; set; }

        public int FunctionCategoryId { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tqqsqlfunction tqqsqlfunction { get; set; }
        [ForeignKey("FunctionCategoryId")]
        public virtual tqqsqlfunctioncategory tqqsqlfunctioncategory { get; set; }
    }
}
