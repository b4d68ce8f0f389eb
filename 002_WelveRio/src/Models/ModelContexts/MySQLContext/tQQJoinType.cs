/*
 * Entity for the tqqjointype table: a join type id and its description, with the set of view join
 * columns that use it, which the constructor starts empty.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqjointype")]
    public class tqqjointype
    {
        public tqqjointype()
        {
            tqqsqlviewjoincolumns = new HashSet<tqqsqlviewjoincolumn>();
        }

        [Key]
        public int JoinTypeId { get; set; }
        public string JoinTypeDescription { get; set; }

        public virtual ICollection<tqqsqlviewjoincolumn> tqqsqlviewjoincolumns { get; set; }
    }
}
