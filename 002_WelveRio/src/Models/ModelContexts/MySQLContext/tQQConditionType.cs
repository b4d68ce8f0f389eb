/*
 * Entity for the tqqconditiontype table, a kind of condition with a description and a label. It
 * owns two collections: its data-type pairings and the view conditions that use it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqconditiontype")]
    public class tqqconditiontype
    {
        /// <summary>
        /// Both collections start as empty sets, so code can add to them on a new instance without
        /// first creating them.
        /// </summary>
        public tqqconditiontype()
        {
            tqqconditiondatatypes = new HashSet<tqqconditiondatatype>();
            tqqsqlviewconditions = new HashSet<tqqsqlviewcondition>();
        }

        [Key]
        public int ConditionTypeId { get; set; }
        public string ConditionTypeDesc { get; set; }
        public string Label { get; set; }

        public virtual ICollection<tqqconditiondatatype> tqqconditiondatatypes { get; set; }
        public virtual ICollection<tqqsqlviewcondition> tqqsqlviewconditions { get; set; }
    }
}
