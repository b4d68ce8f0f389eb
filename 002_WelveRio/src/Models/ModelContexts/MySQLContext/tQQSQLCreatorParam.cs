/*
 * Entity for the tqqsqlcreatorparam table, one parameter of a tqqsqlexec row: its column, type,
 * required setting, tip, entry limits, data type sizes and the usual created and changed stamps.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlcreatorparam")]
    public class tqqsqlcreatorparam
    {

        /// <summary>
        /// The key is the pair SQLExecId then CreatorSeq, ordered by Column(Order); SQLExecId also
        /// links to tqqsqlexec, so parameters are numbered within each parent row.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int CreatorSeq { get; set; }
        public string ColumnName { get; set; }
        public string ParamType { get; set; }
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
        public virtual tqqsqlexec tqqsqlexec { get; set; }
    }
}
