/*
 * Maps one row of dbo.tQQSQLExecParam, a parameter definition owned by a tQQSQLExec and keyed by
 * exec id plus ParamSeq. It holds label, field and real names, type details and entry limits.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLExecParam", Schema = "dbo")]
    public class tQQSQLExecParam
    {
        /// <summary>
        /// Column Order fixes the order of the composite key, so Find takes (SQLExecId, ParamSeq);
        /// for example, Find(5, 1) fetches parameter 1 of exec 5.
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
        /// CreatorSeq is a plain non-nullable int with no relationship declared, so any link to a
        /// tQQSQLCreatorParam row is not enforced by this mapping.
        /// </summary>
        public int CreatorSeq { get; set; }

        public string ColumnName { get; set; }

        public string ParamType { get; set; }

        public bool? IsRequired { get; set; }

        public int? MaxEntries { get; set; }

        public int? MinRequired { get; set; }

        public string IsDataType { get; set; }

        public int? IsMaxChar { get; set; }

        public int? IsPrecision { get; set; }

        public int? ParamScale { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }
    }
}
