/*
 * Entity Framework mapping for one join inside a tqqsqlview. It pairs a left and a right view
 * table, and a left and a right table column, under a required tqqjointype.
 */
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlviewjoincolumn")]
    public class tqqsqlviewjoincolumn
    {
        [Key]
        public int SQLViewJoinColumnId { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public Nullable<int> LeftViewTableId { get; set; }
        public Nullable<int> RightViewTableId { get; set; }
        public int SQLViewId { get; set; }
        /// <summary>
        /// Non-nullable, so every join row needs a tqqjointype, while both sides' ids may be null.
        /// </summary>
        public int JoinTypeId { get; set; }
        public Nullable<int> LeftTableColumnId { get; set; }
        public Nullable<int> RightTableColumnId { get; set; }
        /// <summary>
        /// Stored as plain strings next to the nullable column ids; this mapping does not require
        /// either one.
        /// </summary>
        public string LeftJoinClause { get; set; }
        public string RightJoinClause { get; set; }
        [ForeignKey("JoinTypeId")]
        public virtual tqqjointype tqqjointype { get; set; }
        [ForeignKey("SQLViewId")]
        public virtual tqqsqlview tqqsqlview { get; set; }
        /// <summary>
        /// Two navigations to the same type need distinct names: tqqsqlviewtable is the left side
        /// (LeftViewTableId) and tqqsqlviewtable1 the right, and tqqtablecolumn and tqqtablecolumn1
        /// follow the same pattern.
        /// </summary>
        [ForeignKey("LeftViewTableId")]
        public virtual tqqsqlviewtable tqqsqlviewtable { get; set; }
        [ForeignKey("RightViewTableId")]
        public virtual tqqsqlviewtable tqqsqlviewtable1 { get; set; }
        [ForeignKey("LeftTableColumnId")]
        public virtual tqqtablecolumn tqqtablecolumn { get; set; }
        [ForeignKey("RightTableColumnId")]
        public virtual tqqtablecolumn tqqtablecolumn1 { get; set; }
    }
}
