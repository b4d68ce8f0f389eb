/*
 * Maps one row of dbo.tQQSQLExec, the parent record that tQQSQLCreator* entries and
 * tQQSQLExecParam rows reference by SQLExecId. Besides server, catalog, schema and source object
 * names, it stores a series of text segments, pivot settings and export settings as plain columns.
 * It has required links to a query type and an SQL type and an optional link to a status. The
 * constructor starts every child collection empty, so children can be added to a new instance
 * before saving. The virtual navigation members let Entity Framework proxies load related rows
 * lazily.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLExec", Schema = "dbo")]
    public class tQQSQLExec
    {
        public tQQSQLExec()
        {
            tQQSQLCreatorColumns = new HashSet<tQQSQLCreatorColumn>();
            tQQSQLCreatorParams = new HashSet<tQQSQLCreatorParam>();
            tQQSQLCreatorSortBies = new HashSet<tQQSQLCreatorSortBy>();
            tQQSQLCreatorStaticWheres = new HashSet<tQQSQLCreatorStaticWhere>();
            tQQSQLExecParams = new HashSet<tQQSQLExecParam>();
            tQQSQLFunctionRelations = new HashSet<tQQSQLFunctionRelation>();
        }

        /// <summary>
        /// This is a single int key, which Entity Framework treats as database-generated identity
        /// by convention. Child rows use this value as the first part of their composite keys.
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
        /// QuickQueryTypeKey and SQLTypeKey are non-nullable, so the links to tQQTypeQuery and
        /// tQQTypeSQL below are required; an unset value is 0.
        /// </summary>
        public int QuickQueryTypeKey { get; set; }

        public int SQLTypeKey { get; set; }

        public int AppId { get; set; }

        /// <summary>
        /// FnId has no navigation or ForeignKey attribute, so Entity Framework stores it as a plain
        /// number with no relationship.
        /// </summary>
        public int? FnId { get; set; }

        /// <summary>
        /// StatusId is nullable, which makes the tQQStatu link optional.
        /// </summary>
        public int? StatusId { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        public bool HasGrouping { get; set; }

        /// <summary>
        /// The segments from DropStatement through Epilogue are separate text columns; nothing in
        /// this class combines or checks them.
        /// </summary>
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
        /// HasPivot is nullable, so an unset value is distinct from false.
        /// </summary>
        public bool? HasPivot { get; set; }

        public string PivotListAggregateOption { get; set; }

        public string PivotListAggregateField { get; set; }

        public string PivotListForField { get; set; }

        public string PivotResultDataOption { get; set; }

        public string PivotResultDataFields { get; set; }

        public string PivotExpressionBlock { get; set; }

        public bool? TwoLevelExport { get; set; }

        public string CollectionId { get; set; }

        public string ExcelTemplateToUse { get; set; }

        public string WorksheetToPopulate { get; set; }

        public int? FirstDataColumn { get; set; }

        public string ExtraSettingsJson { get; set; }

        public virtual ICollection<tQQSQLCreatorColumn> tQQSQLCreatorColumns { get; set; }

        public virtual ICollection<tQQSQLCreatorParam> tQQSQLCreatorParams { get; set; }

        public virtual ICollection<tQQSQLCreatorSortBy> tQQSQLCreatorSortBies { get; set; }

        public virtual ICollection<tQQSQLCreatorStaticWhere> tQQSQLCreatorStaticWheres { get; set; }

        public virtual ICollection<tQQSQLFunctionRelation> tQQSQLFunctionRelations { get; set; }

        [ForeignKey("StatusId")]
        public virtual tQQStatu tQQStatu { get; set; }

        [ForeignKey("QuickQueryTypeKey")]
        public virtual tQQTypeQuery tQQTypeQuery { get; set; }

        [ForeignKey("SQLTypeKey")]
        public virtual tQQTypeSQL tQQTypeSQL { get; set; }

        public virtual ICollection<tQQSQLExecParam> tQQSQLExecParams { get; set; }
    }
}
