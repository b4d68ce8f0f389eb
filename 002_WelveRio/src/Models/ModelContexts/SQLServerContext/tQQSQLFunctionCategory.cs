/*
 * Entity for a function category in dbo.tQQSQLFunctionCategory, keyed by FunctionCategoryId with a
 * name and audit fields. Its functions are reached through tQQSQLFunctionCatTag rows, a collection
 * the constructor starts empty so new categories can take tags at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLFunctionCategory", Schema = "dbo")]
    public class tQQSQLFunctionCategory
    {
        public tQQSQLFunctionCategory()
        {
            tQQSQLFunctionCatTags = new HashSet<tQQSQLFunctionCatTag>();
        }

        [Key]
        public int FunctionCategoryId { get; set; }
        public string FunctionCategory { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public string ModifiedBy { get; set; }

        public virtual ICollection<tQQSQLFunctionCatTag> tQQSQLFunctionCatTags { get; set; }
    }
}
