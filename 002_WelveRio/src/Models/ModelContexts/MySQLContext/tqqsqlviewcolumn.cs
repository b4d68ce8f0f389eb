/*
 * Entity Framework mapping for one output column of a tqqsqlview. It is keyed by its own
 * SQLViewColumnId and linked to its view, and optionally to a view table, a table column and a
 * tqqsqlfunction.
 */
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlviewcolumn")]
    public class tqqsqlviewcolumn
    {
        /// <summary>
        /// Required link to the owning view; unlike the other foreign keys it is not nullable.
        /// </summary>
        public int SQLViewId { get; set; }
        [Key]
        public int SQLViewColumnId { get; set; }
        public string ExcelColumn { get; set; }
        /// <summary>
        /// SQLViewTableId and TableColumnId are nullable, so this mapping allows a column with no
        /// source table column.
        /// </summary>
        public Nullable<int> SQLViewTableId { get; set; }
        public string NewColumnName { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        /// <summary>
        /// Nullable; readers must decide whether null means shown or hidden.
        /// </summary>
        public Nullable<bool> DisplayOnOutput { get; set; }
        public Nullable<int> TableColumnId { get; set; }
        public string CustomColumn { get; set; }
        public string Expression { get; set; }
        public Nullable<int> FunctionId { get; set; }
        /// <summary>
        /// Kept apart from FunctionId, and nothing here ties the two together.
        /// </summary>
        public bool HasFunction { get; set; }
        [ForeignKey("SQLViewId")]
        public virtual tqqsqlview tqqsqlview { get; set; }
        [ForeignKey("SQLViewTableId")]
        public virtual tqqsqlviewtable tqqsqlviewtable { get; set; }
        [ForeignKey("TableColumnId")]
        public virtual tqqtablecolumn tqqtablecolumn { get; set; }
        [ForeignKey("FunctionId")]
        public virtual tqqsqlfunction tqqsqlfunction { get; set; }
    }
}
