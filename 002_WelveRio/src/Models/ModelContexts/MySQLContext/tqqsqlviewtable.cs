/*
 * Entity Framework mapping for one table used in a tqqsqlview, tying the view to a tqqtable with
 * an alias and an OrderIndex. It holds the reverse sides of the links from view columns,
 * conditions and both ends of joins.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlviewtable")]
    public class tqqsqlviewtable
    {
        /// <summary>
        /// The constructor makes all four collections empty, so none is null on a new entity.
        /// </summary>
        public tqqsqlviewtable()
        {
            this.tqqsqlviewcolumns = new HashSet<tqqsqlviewcolumn>();
            this.tqqsqlviewconditions = new HashSet<tqqsqlviewcondition>();
            this.tqqsqlviewjoincolumns = new HashSet<tqqsqlviewjoincolumn>();
            // Two join collections are needed because a join row points at a view table twice,
            // once for each side.
            this.tqqsqlviewjoincolumns1 = new HashSet<tqqsqlviewjoincolumn>();
        }

        [Key]
        public int SQLViewTableId { get; set; }
        public int SQLViewId { get; set; }
        public string TableAlias { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public int TableId { get; set; }
        /// <summary>
        /// Nullable, so besides true and false a table can leave the flag unset.
        /// </summary>
        public Nullable<bool> IsControllingTable { get; set; }
        /// <summary>
        /// Plain int with no uniqueness declared here, so two tables of one view can share an
        /// index.
        /// </summary>
        public int OrderIndex { get; set; }
        [ForeignKey("SQLViewId")]
        public virtual tqqsqlview tqqsqlview { get; set; }
        public virtual ICollection<tqqsqlviewcolumn> tqqsqlviewcolumns { get; set; }
        public virtual ICollection<tqqsqlviewcondition> tqqsqlviewconditions { get; set; }
        public virtual ICollection<tqqsqlviewjoincolumn> tqqsqlviewjoincolumns { get; set; }
        public virtual ICollection<tqqsqlviewjoincolumn> tqqsqlviewjoincolumns1 { get; set; }
        [ForeignKey("TableId")]
        public virtual tqqtable tqqtable { get; set; }
    }
}
