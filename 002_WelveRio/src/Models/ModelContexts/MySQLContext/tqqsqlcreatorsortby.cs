/*
 * Entity Framework mapping for rows of tqqsqlcreatorsortby, each keyed by SQLExecId plus
 * CreatorSeq and linked back to its tqqsqlexec row.
 */
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlcreatorsortby")]
    public class tqqsqlcreatorsortby
    {
        /// <summary>
        /// Column Order sets the composite key order, SQLExecId first and then CreatorSeq, so one
        /// tqqsqlexec can own many rows told apart by sequence.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }
        [Key]
        [Column(Order = 1)]
        public int CreatorSeq { get; set; }
        public string ColumnName { get; set; }
        public string SortType { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        [ForeignKey("SQLExecId")]
        public virtual tqqsqlexec tqqsqlexec { get; set; }
    }
}
