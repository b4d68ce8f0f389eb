/*
 * Maps one row of dbo.tQQSQLCreatorColumn through Entity Framework data annotations. Each row is a
 * column entry owned by a tQQSQLExec, keyed by that exec's id plus a sequence number, with an
 * optional link to a tQQSQLFunction. The class holds no logic; Entity Framework fills and tracks
 * it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLCreatorColumn", Schema = "dbo")]
    public class tQQSQLCreatorColumn
    {
        /// <summary>
        /// This is a composite key, and Column Order fixes the order of its parts, so Find takes
        /// (SQLExecId, SeqNo); for example, Find(5, 2) fetches entry 2 of exec 5. SQLExecId also
        /// serves as the required foreign key to tQQSQLExec below.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int SeqNo { get; set; }

        public string ExcelColumn { get; set; }

        public string ColumnName { get; set; }

        public string NewColumnName { get; set; }

        public string GroupingOption { get; set; }

        public string ISDataType { get; set; }

        public int? ISMaxChar { get; set; }

        public bool? DisplayOnOutput { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        public string Expression { get; set; }

        public string NewColumnDataType { get; set; }

        public string CIROption { get; set; }

        /// <summary>
        /// FunctionId is nullable, so the function link is optional. Nothing in this class keeps
        /// HasFunction in step with FunctionId; each is stored on its own.
        /// </summary>
        public int? FunctionId { get; set; }

        public bool HasFunction { get; set; }

        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }

    }
}
