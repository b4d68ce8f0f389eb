/*
 * Entity Framework mapping for tqqsqlexecparam rows, each a numbered parameter of one tqqsqlexec,
 * keyed by SQLExecId and then ParamSeq.
 */
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlexecparam")]
    public class tqqsqlexecparam
    {
        /// <summary>
        /// Composite key, so ParamSeq only needs to be unique within one SQLExecId.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }
        [Key]
        [Column(Order = 1)]
        public int ParamSeq { get; set; }
        public string ParamDataType { get; set; }
        public string ParamLabel { get; set; }
        public string ParamFieldName { get; set; }
        public string RealParamName { get; set; }
        public string ParamTip { get; set; }
        /// <summary>
        /// An ordinary int, not part of the key and not a declared foreign key, so this mapping
        /// enforces no relation to creator rows.
        /// </summary>
        public int CreatorSeq { get; set; }
        public string ColumnName { get; set; }
        public string ParamType { get; set; }
        /// <summary>
        /// The nullable flag and counts (IsRequired, MaxEntries, MinRequired) can be unset, so
        /// readers must pick a default for null.
        /// </summary>
        public Nullable<bool> IsRequired { get; set; }
        public Nullable<int> MaxEntries { get; set; }
        public Nullable<int> MinRequired { get; set; }
        public string IsDataType { get; set; }
        public Nullable<int> IsMaxChar { get; set; }
        public Nullable<int> IsPrecision { get; set; }
        public Nullable<int> ParamScale { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        [ForeignKey("SQLExecId")]
        public virtual tqqsqlexec tqqsqlexec { get; set; }
    }
}
