/*
 * Entity Framework mapping for tqqsqlexec, the parent row that sort-by, static-where and
 * exec-param rows point to through SQLExecId. It stores text segments (drop, create, parameter,
 * select, where, sort, end, epilogue), pivot and export settings, and foreign keys to
 * tqqtypequery, tqqtypesql and an optional tqqstatu. Entity Framework fills the child collections
 * from other tables. The constructor only makes them empty, so a new instance can take children
 * before it is saved.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlexec")]
    public class tqqsqlexec
    {
        public tqqsqlexec()
        {
            this.tqqsqlcreatorcolumns = new HashSet<tqqsqlcreatorcolumn>();
            this.tqqsqlcreatorparams = new HashSet<tqqsqlcreatorparam>();
            this.tqqsqlcreatorsortbies = new HashSet<tqqsqlcreatorsortby>();
            this.tqqsqlcreatorstaticwheres = new HashSet<tqqsqlcreatorstaticwhere>();
            this.tqqsqlexecparams = new HashSet<tqqsqlexecparam>();
            this.tqqsqlfunctionrelations = new HashSet<tqqsqlfunctionrelation>();
        }

        /// <summary>
        /// Single-column key; child tables such as tqqsqlexecparam combine it with their own
        /// sequence number to form composite keys.
        /// </summary>
        [Key]
        public int SQLExecId { get; set; }
        public string SQLName { get; set; }
        public string ProcName { get; set; }
        public string SourceServerName { get; set; }
        public string SQLCatalog { get; set; }
        public string SQLSchema { get; set; }
        public string FromObjectName { get; set; }
        public string SQLComment { get; set; }
        public string SQLTip { get; set; }
        /// <summary>
        /// Non-nullable, so each row must reference an existing tqqtypequery through
        /// QuickQueryTypeKey; the same holds for SQLTypeKey and tqqtypesql.
        /// </summary>
        public int QuickQueryTypeKey { get; set; }
        public int SQLTypeKey { get; set; }
        /// <summary>
        /// AppId and FnId are plain values with no navigation, so no relation is mapped for them.
        /// </summary>
        public int AppId { get; set; }
        public Nullable<int> FnId { get; set; }
        /// <summary>
        /// Nullable: a row may have no tqqstatu, and the navigation below is then null.
        /// </summary>
        public Nullable<int> StatusId { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public bool HasGrouping { get; set; }
        public string DropStatement { get; set; }
        public string CreateSegment { get; set; }
        public string ParameterSegment { get; set; }
        public string AsBeginInitializeSegment { get; set; }
        public string ProcessParams { get; set; }
        public string SelectStatement { get; set; }
        public string StaticWhere { get; set; }
        public string DynamicWhere { get; set; }
        public string SortBy { get; set; }
        public string ProcEnd { get; set; }
        public string Epilogue { get; set; }
        /// <summary>
        /// Nullable bool, so it has three states: true, false or unset; code reading it must treat
        /// null apart from false, as with TwoLevelExport.
        /// </summary>
        public Nullable<bool> HasPivot { get; set; }
        public string PivotListAggregateOption { get; set; }
        public string PivotListAggregateField { get; set; }
        public string PivotListForField { get; set; }
        public string PivotResultDataOption { get; set; }
        public string PivotResultDataFields { get; set; }
        public string PivotExpressionBlock { get; set; }
        public Nullable<bool> TwoLevelExport { get; set; }
        public string CollectionId { get; set; }
        public string ExcelTemplateToUse { get; set; }
        public string WorksheetToPopulate { get; set; }
        public Nullable<int> FirstDataColumn { get; set; }
        /// <summary>
        /// To Entity Framework this is a plain string; any structure inside it is not checked by
        /// this mapping.
        /// </summary>
        public string ExtraSettingsJson { get; set; }
        /// <summary>
        /// Virtual, so Entity Framework can load these through proxies when lazy loading is on,
        /// rather than only when they are included in a query.
        /// </summary>
        public virtual ICollection<tqqsqlcreatorcolumn> tqqsqlcreatorcolumns { get; set; }
        public virtual ICollection<tqqsqlcreatorparam> tqqsqlcreatorparams { get; set; }
        public virtual ICollection<tqqsqlcreatorsortby> tqqsqlcreatorsortbies { get; set; }
        public virtual ICollection<tqqsqlcreatorstaticwhere> tqqsqlcreatorstaticwheres { get; set; }
        public virtual ICollection<tqqsqlfunctionrelation> tqqsqlfunctionrelations { get; set; }
        [ForeignKey("StatusId")]
        public virtual tqqstatu tqqstatu { get; set; }
        [ForeignKey("QuickQueryTypeKey")]
        public virtual tqqtypequery tqqtypequery { get; set; }
        [ForeignKey("SQLTypeKey")]
        public virtual tqqtypesql tqqtypesql { get; set; }
        public virtual ICollection<tqqsqlexecparam> tqqsqlexecparams { get; set; }
    }
}
