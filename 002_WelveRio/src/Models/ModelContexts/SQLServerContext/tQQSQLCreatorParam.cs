/*
 * Maps one row of dbo.tQQSQLCreatorParam, a parameter entry owned by a tQQSQLExec and identified
 * by the exec id plus CreatorSeq. The IS* fields carry a data type name with optional length,
 * precision and scale. The class is plain storage for Entity Framework.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLCreatorParam", Schema = "dbo")]
    public class tQQSQLCreatorParam
    {
        /// <summary>
        /// Because of Column Order on the key parts, Find takes (SQLExecId, CreatorSeq).
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int CreatorSeq { get; set; }

        public string ColumnName { get; set; }

        public string ParamType { get; set; }

        /// <summary>
        /// ParamRequired is a string, unlike the bool? IsRequired on tQQSQLExecParam, so it has to
        /// be compared as text rather than tested as a flag.
        /// </summary>
        public string ParamRequired { get; set; }

        public string ParamTip { get; set; }

        public int? MaxEntries { get; set; }

        public int? MinRequired { get; set; }

        public string ISDataType { get; set; }

        public int? ISMaxChar { get; set; }

        public int? ISPrecision { get; set; }

        public int? ISScale { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }
    }
}
