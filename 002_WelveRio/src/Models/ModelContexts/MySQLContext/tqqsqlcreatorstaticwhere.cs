/*
 * Entity Framework mapping for rows of tqqsqlcreatorstaticwhere, keyed by SQLExecId and
 * CreatorSeq. Each row belongs to one tqqsqlexec and may point to a tqqsqlfunction through the
 * nullable FunctionId. Two extra properties live only in memory.
 */
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlcreatorstaticwhere")]
    public class tqqsqlcreatorstaticwhere
    {
        /// <summary>
        /// Composite key: SQLExecId alone repeats across rows, and only the pair with CreatorSeq
        /// must be unique.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }
        [Key]
        [Column(Order = 1)]
        public int CreatorSeq { get; set; }
        public string ColumnName { get; set; }
        public string ConditionType { get; set; }
        public string FromValue { get; set; }
        public string ToValue { get; set; }
        public string ISDataType { get; set; }
        public Nullable<int> ISMaxChar { get; set; }
        public Nullable<int> ISPrecision { get; set; }
        public Nullable<int> ISScale { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        /// <summary>
        /// Nullable, so the tqqsqlfunction link is optional; HasFunction is a separate flag, and
        /// nothing here keeps the two in step.
        /// </summary>
        public Nullable<int> FunctionId { get; set; }
        public bool HasFunction { get; set; }
        [ForeignKey("SQLExecId")]
        public virtual tqqsqlexec tqqsqlexec { get; set; }
        [ForeignKey("FunctionId")]
        public virtual tqqsqlfunction tqqsqlfunction { get; set; }

        /// <summary>
        /// Used by the copy code to match rows; the table has no such columns, so they are not
        /// mapped.
        /// </summary>
        [NotMapped]
        public string ConstName { get; set; }

        /// <summary>
        /// Like ConstName, not mapped, so it is never read from or written to the table and is
        /// empty again whenever the entity is reloaded.
        /// </summary>
        [NotMapped]
        public string QueryColumnName { get; set; }
    }
}
