/*
 * Maps one row of dbo.tQQSQLView, the parent that tQQSQLViewTable, tQQSQLViewColumn,
 * tQQSQLViewCondition and tQQSQLViewJoinColumn rows reference by SQLViewId, with an optional
 * tQQStatu link. Join columns link pairs of the view's tables, and columns and conditions may
 * point at one specific view table. Text such as ViewContent, DropStatement and CreateSegment is
 * stored as plain strings. The constructor starts all five collections empty for new instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLView", Schema = "dbo")]
    public class tQQSQLView
    {
        public tQQSQLView()
        {
            tQQSQLViewColumns = new HashSet<tQQSQLViewColumn>();
            tQQSQLViewConditions = new HashSet<tQQSQLViewCondition>();
            tQQSQLViewJoinColumns = new HashSet<tQQSQLViewJoinColumn>();
            tQQSQLViewTables = new HashSet<tQQSQLViewTable>();
            tQQSQLFunctionRelations = new HashSet<tQQSQLFunctionRelation>();
        }

        [Key]
        public int SQLViewId { get; set; }

        /// <summary>
        /// Because of NotMapped, this value is never read from or written to the database, so after
        /// a query it holds 0 until code sets it.
        /// </summary>
        [NotMapped]
        public int DatabaseId { get; set; }

        public string SQLName { get; set; }

        public string ViewName { get; set; }

        public string SourceServerName { get; set; }

        public string SQLCatalog { get; set; }

        public string SQLSchema { get; set; }

        public string SQLComment { get; set; }

        public string SQLTip { get; set; }

        public int AppId { get; set; }

        public int? FnId { get; set; }

        public int? StatusId { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        public string ViewContent { get; set; }

        /// <summary>
        /// SourceDatabaseIDs is stored as one string; nothing in this class splits or checks it.
        /// </summary>
        public string SourceDatabaseIDs { get; set; }

        public string DropStatement { get; set; }

        public string CreateSegment { get; set; }

        public bool? IsCreatedView { get; set; }

        public bool IncludeViews { get; set; }

        public bool IsUnionAll { get; set; }

        public virtual ICollection<tQQSQLViewColumn> tQQSQLViewColumns { get; set; }

        public virtual ICollection<tQQSQLViewCondition> tQQSQLViewConditions { get; set; }

        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns { get; set; }

        public virtual ICollection<tQQSQLViewTable> tQQSQLViewTables { get; set; }

        public virtual ICollection<tQQSQLFunctionRelation> tQQSQLFunctionRelations { get; set; }

        [ForeignKey("StatusId")]
        public virtual tQQStatu tQQStatu { get; set; }
    }
}
