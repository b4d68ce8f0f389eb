/*
 * Maps one row of dbo.tQQSQLViewColumn, an output column of a tQQSQLView. It can point at a view
 * table, a catalogued tQQTableColumn and a tQQSQLFunction, and it also carries CustomColumn and
 * Expression text fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLViewColumn", Schema = "dbo")]
    public class tQQSQLViewColumn
    {
        public int SQLViewId { get; set; }

        /// <summary>
        /// This column has its own single int key, identity by Entity Framework convention, unlike
        /// the composite keys of the tQQSQLCreator* rows.
        /// </summary>
        [Key]
        public int SQLViewColumnId { get; set; }

        public string ExcelColumn { get; set; }

        /// <summary>
        /// SQLViewTableId, TableColumnId and FunctionId are nullable, so those three links are
        /// optional. SQLViewId is not nullable, so every column belongs to a view.
        /// </summary>
        public int? SQLViewTableId { get; set; }

        public string NewColumnName { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        public bool? DisplayOnOutput { get; set; }

        public int? TableColumnId { get; set; }

        public string CustomColumn { get; set; }

        public string Expression { get; set; }

        public int? FunctionId { get; set; }

        public bool HasFunction { get; set; }

        [ForeignKey("SQLViewId")]
        public virtual tQQSQLView tQQSQLView { get; set; }

        [ForeignKey("SQLViewTableId")]
        public virtual tQQSQLViewTable tQQSQLViewTable { get; set; }

        [ForeignKey("TableColumnId")]
        public virtual tQQTableColumn tQQTableColumn { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
    }
}
