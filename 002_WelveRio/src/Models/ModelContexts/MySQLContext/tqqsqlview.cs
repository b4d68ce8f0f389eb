/*
 * Entity Framework mapping for tqqsqlview, the parent row for view tables, columns, conditions and
 * join columns, each of which points back through SQLViewId. It keeps the view's text
 * (ViewContent, DropStatement, CreateSegment) and flags such as IsUnionAll and IncludeViews. The
 * constructor starts every child collection empty, so a new view can take children before it is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlview")]
    public class tqqsqlview
    {
        public tqqsqlview()
        {
            this.tqqsqlviewcolumns = new HashSet<tqqsqlviewcolumn>();
            this.tqqsqlviewconditions = new HashSet<tqqsqlviewcondition>();
            this.tqqsqlviewjoincolumns = new HashSet<tqqsqlviewjoincolumn>();
            this.tqqsqlviewtables = new HashSet<tqqsqlviewtable>();
            this.tqqsqlfunctionrelations = new HashSet<tqqsqlfunctionrelation>();
        }

        /// <summary>
        /// Single-column key that every child row repeats in its own SQLViewId.
        /// </summary>
        [Key]
        public int SQLViewId { get; set; }
        public string SQLName { get; set; }
        public string ViewName { get; set; }
        public string SourceServerName { get; set; }
        public string SQLCatalog { get; set; }
        public string SQLSchema { get; set; }
        public string SQLComment { get; set; }
        public string SQLTip { get; set; }
        /// <summary>
        /// AppId and FnId are plain ints here with no navigation, so no relation is mapped for
        /// them.
        /// </summary>
        public int AppId { get; set; }
        public Nullable<int> FnId { get; set; }
        public Nullable<int> StatusId { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public string ViewContent { get; set; }
        /// <summary>
        /// A plain string, not a foreign key, so Entity Framework checks no relation for its
        /// contents.
        /// </summary>
        public string SourceDatabaseIDs { get; set; }
        public string DropStatement { get; set; }
        public string CreateSegment { get; set; }
        /// <summary>
        /// Nullable, unlike IncludeViews and IsUnionAll, so it can be unset as well as true or
        /// false.
        /// </summary>
        public Nullable<bool> IsCreatedView { get; set; }
        public bool IncludeViews { get; set; }
        public bool IsUnionAll { get; set; }
        [ForeignKey("StatusId")]
        public virtual tqqstatu tqqstatu { get; set; }
        public virtual ICollection<tqqsqlviewcolumn> tqqsqlviewcolumns { get; set; }
        public virtual ICollection<tqqsqlviewcondition> tqqsqlviewconditions { get; set; }
        public virtual ICollection<tqqsqlviewjoincolumn> tqqsqlviewjoincolumns { get; set; }
        public virtual ICollection<tqqsqlviewtable> tqqsqlviewtables { get; set; }
        public virtual ICollection<tqqsqlfunctionrelation> tqqsqlfunctionrelations { get; set; }
    }
}
