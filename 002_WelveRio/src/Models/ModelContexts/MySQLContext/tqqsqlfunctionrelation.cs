/*
 * Maps a row of tqqsqlfunctionrelation that links one tqqsqlfunction to its targets through
 * optional ids. Each row carries a relation type, JSON arguments, an order index, notes and
 * creation fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    using System;
    
    [Table("tqqsqlfunctionrelation")]
    public class tqqsqlfunctionrelation
    {
        [Key]
        public int RelationId { get; set; }

        public int FunctionId { get; set; }

        /// <summary>
        /// Only SQLViewId and SQLExecId have ForeignKey navigations here; the other nullable ids
        /// are plain columns with no navigation in this class.
        /// </summary>
        public Nullable<int> SQLViewId { get; set; }

        public Nullable<int> SQLExecId { get; set; }

        public Nullable<int> SQLViewConditionId { get; set; }

        public Nullable<int> SQLQueryConditionId { get; set; }

        public Nullable<int> SQLViewColumnId { get; set; }

        public Nullable<int> QueryColumnId { get; set; }

        public string RelationType { get; set; }

        public string ArgsJson { get; set; }

        /// <summary>
        /// OrderIndex puts a function's relations in sequence, because the parent's HashSet keeps
        /// no order.
        /// </summary>
        public int OrderIndex { get; set; }

        public string Notes { get; set; }

        public string ApplyFunctionTo { get; set; }

        public System.DateTime CreatedDate { get; set; }

        public string CreatedBy { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tqqsqlfunction tqqsqlfunction { get; set; }
        [ForeignKey("SQLViewId")]
        public virtual tqqsqlview tqqsqlview { get; set; }
        [ForeignKey("SQLExecId")]
        public virtual tqqsqlexec tqqsqlexec { get; set; }
    }
}
