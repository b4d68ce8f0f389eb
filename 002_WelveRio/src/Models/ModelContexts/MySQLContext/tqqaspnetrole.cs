/*
 * Entity for the tqqaspnetroles table, a role with a string key and a name. It links to the
 * user-role rows that grant it and to one role template keyed by the same role id.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqaspnetroles")]
    public class tqqaspnetrole
    {
        public tqqaspnetrole()
        {
            tqqaspnetuserroles = new HashSet<tqqaspnetuserrole>();
        }

        [Key]
        public string Id { get; set; }
        public string Name { get; set; }

        public virtual ICollection<tqqaspnetuserrole> tqqaspnetuserroles { get; set; }
        public virtual tqqaspnetuserroletemplate tqqaspnetuserroletemplate { get; set; }
    }
}
