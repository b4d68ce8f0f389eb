/*
 * Maps a row of tqqsqlfunctioncategory, a named function category with audit fields. A category
 * reaches its functions through tqqsqlfunctioncattag rows, not through a direct collection of
 * functions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    using System;
    using System.Collections.Generic;
    
    [Table("tqqsqlfunctioncategory")]
    public class tqqsqlfunctioncategory
    {
        /// <summary>
        /// Starts the tag collection empty, so a new category can take tag rows before it is saved
        /// or loaded.
        /// </summary>
        public tqqsqlfunctioncategory()
        {
            this.tqqsqlfunctioncattags = new HashSet<tqqsqlfunctioncattag>();
        }
    
        [Key]
        public int FunctionCategoryId { get; set; }

        public string FunctionCategory { get; set; }

        public System.DateTime CreatedDate { get; set; }

        public string CreatedBy { get; set; }

        public Nullable<System.DateTime> ModifiedDate { get; set; }

        public string ModifiedBy { get; set; }
    
        public virtual ICollection<tqqsqlfunctioncattag> tqqsqlfunctioncattags { get; set; }
    }
}
