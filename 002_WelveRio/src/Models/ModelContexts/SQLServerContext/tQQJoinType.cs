/*
 * Maps one join type with its description and the view join columns that use it.
 */
namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.Spatial;
    
    [Table("tQQJoinType", Schema = "dbo")]
    public class tQQJoinType
    {
        /// <summary>
        /// The set starts empty so join columns can be added to a new join type at once.
        /// </summary>
        public tQQJoinType()
        {
            this.tQQSQLViewJoinColumns = new HashSet<tQQSQLViewJoinColumn>();
        }
    
        [Key]
        public int JoinTypeId { get; set; }
        public string JoinTypeDescription { get; set; }
    
        /// <summary>
        /// Filled from tQQSQLViewJoinColumn rows that refer to this join type.
        /// </summary>
        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns { get; set; }
    }
}
