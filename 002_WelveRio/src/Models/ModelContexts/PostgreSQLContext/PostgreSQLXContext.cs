/*
 * Maps tables in the PostgreSQL "public" schema to entity classes through data annotations, so an
 * object-relational mapper can load and save them. tQQSQLExec is the parent of per-query child
 * rows for columns, parameters, sort order, static filters and exec parameters. Each of those
 * child rows is keyed by the parent's SQLExecId plus a sequence number. tQQSQLView is the parent
 * of view tables, columns, conditions and join columns, and these point at catalog rows in
 * tQQTable and tQQTableColumn. Each link pairs a scalar id with a navigation property named in
 * [ForeignKey], and parent constructors start their child collections empty. Apart from those
 * constructors and the QueryColumnId alias, the classes hold no logic.
 */
namespace WelveRio.Models.ModelContexts.PostgreSQLContext
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;


    /// <summary>
    /// A single int [Key] with no DatabaseGenerated attribute is generated by the database on
    /// insert, by the mapper's convention; tQQStatus turns that off. Column names come from
    /// property names, since no names are given in [Column], so renaming a property here changes
    /// the column it maps to.
    /// </summary>
    [Table("tQQPermission", Schema = "public")]
    public class tQQPermission
    {
        [Key]
        public int PermissionId { get; set; }
        public string Permission { get; set; }
    }

    /// <summary>
    /// Holds password rules and password state for one user row, linked through the string
    /// AspNetUserId.
    /// </summary>
    [Table("tQQSecurityOption", Schema = "public")]
    public class tQQSecurityOption
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// A string foreign key can hold null, so the relationship to tQQAspNetUser is optional and
        /// a row may exist with no user attached.
        /// </summary>
        public string AspNetUserId { get; set; }
        public bool IsPasswordExpired { get; set; }
        /// <summary>
        /// The nullable rule fields keep "not set" (null) apart from 0 or false, so code that reads
        /// them must handle null before using the value.
        /// </summary>
        public Nullable<int> PasswordEffectiveDays { get; set; }
        /// <summary>
        /// Non-nullable DateTime fields hold DateTime.MinValue unless the caller sets them; nothing
        /// in this class fills them in.
        /// </summary>
        public System.DateTime CreatedDate { get; set; }
        public System.DateTime LastModifiedDate { get; set; }
        public Nullable<int> RequiredLength { get; set; }
        public Nullable<bool> RequireDigit { get; set; }
        public Nullable<bool> RequireLowerCase { get; set; }
        public Nullable<bool> RequireUpperCase { get; set; }
        public Nullable<bool> RequireNonLetterOrDigit { get; set; }
        public Nullable<bool> RequestChangePassword { get; set; }
        public Nullable<System.DateTime> PasswordCreatedDate { get; set; }


        /// <summary>
        /// The attribute names the scalar property that carries the link, so setting either
        /// AspNetUserId or this navigation identifies the user.
        /// </summary>
        [ForeignKey("AspNetUserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }
    }

    /// <summary>
    /// One output column of a query definition, identified by the pair (SQLExecId, SeqNo).
    /// </summary>
    [Table("tQQSQLCreatorColumn", Schema = "public")]
    public class tQQSQLCreatorColumn
    {
        /// <summary>
        /// Column Order ranks the two [Key] parts, giving the composite key (SQLExecId, SeqNo).
        /// Because the key is composite, the caller supplies both values, and two rows with the
        /// same SeqNo under one SQLExecId clash on the key when saved.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int SeqNo { get; set; }

        public string ExcelColumn { get; set; }
        public string ColumnName { get; set; }
        public string NewColumnName { get; set; }
        public string GroupingOption { get; set; }
        public string ISDataType { get; set; }
        public Nullable<int> ISMaxChar { get; set; }
        public Nullable<bool> DisplayOnOutput { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public string Expression { get; set; }
        public string NewColumnDataType { get; set; }
        public string CIROption { get; set; }
        /// <summary>
        /// FunctionId is optional and HasFunction is stored on its own, so nothing in this class
        /// keeps the flag in step with whether a function id is present.
        /// </summary>
        public Nullable<int> FunctionId { get; set; }
        public bool HasFunction { get; set; }


        /// <summary>
        /// SQLExecId is a non-nullable int, so every column row must belong to an existing
        /// tQQSQLExec.
        /// </summary>
        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }

        /// <summary>
        /// The column's number within its query, under the name the copy code uses; not a column.
        /// </summary>
        [NotMapped]
        public int QueryColumnId { get { return SeqNo; } set { SeqNo = value; } }
    }

    /// <summary>
    /// A parameter definition for a query, keyed by (SQLExecId, CreatorSeq). Each child table
    /// numbers its own CreatorSeq, so the same number in the sort-by or static-where tables names a
    /// different row.
    /// </summary>
    [Table("tQQSQLCreatorParam", Schema = "public")]
    public class tQQSQLCreatorParam
    {
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int CreatorSeq { get; set; }

        public string ColumnName { get; set; }
        public string ParamType { get; set; }
        /// <summary>
        /// ParamRequired is kept as text here, while tQQSQLExecParam keeps IsRequired as a bool, so
        /// copying the value between the two needs a conversion.
        /// </summary>
        public string ParamRequired { get; set; }
        public string ParamTip { get; set; }
        /// <summary>
        /// MaxEntries and MinRequired are nullable, and null means no limit was stored, which is
        /// not the same as 0.
        /// </summary>
        public Nullable<int> MaxEntries { get; set; }
        public Nullable<int> MinRequired { get; set; }
        public string ISDataType { get; set; }
        public Nullable<int> ISMaxChar { get; set; }
        public Nullable<int> ISPrecision { get; set; }
        public Nullable<int> ISScale { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }


        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }
    }

    /// <summary>
    /// A sort entry for a query, keyed by (SQLExecId, CreatorSeq), where CreatorSeq is the ordering
    /// number the caller assigns.
    /// </summary>
    [Table("tQQSQLCreatorSortBy", Schema = "public")]
    public class tQQSQLCreatorSortBy
    {
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int CreatorSeq { get; set; }

        public string ColumnName { get; set; }
        /// <summary>
        /// SortType is free text; no attribute here restricts which values it may hold.
        /// </summary>
        public string SortType { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }


        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }
    }

    /// <summary>
    /// A fixed filter on a query, keyed by (SQLExecId, CreatorSeq), with an optional link to a
    /// tQQSQLFunction.
    /// </summary>
    [Table("tQQSQLCreatorStaticWhere", Schema = "public")]
    public class tQQSQLCreatorStaticWhere
    {
        [Key]
        [Column(Order = 0)]
        public int SQLExecId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int CreatorSeq { get; set; }

        public string ColumnName { get; set; }
        public string ConditionType { get; set; }
        /// <summary>
        /// FromValue and ToValue are stored as strings whatever ISDataType says, so code that uses
        /// them as numbers or dates must parse them first.
        /// </summary>
        public string FromValue { get; set; }
        public string ToValue { get; set; }
        public string ISDataType { get; set; }
        public Nullable<int> ISMaxChar { get; set; }
        public Nullable<int> ISPrecision { get; set; }
        public Nullable<int> ISScale { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public Nullable<int> FunctionId { get; set; }
        public bool HasFunction { get; set; }


        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
    }

    /// <summary>
    /// A data type entry with a category and an ExcelOK flag, and a collection of the
    /// tQQConditionDataType rows tied to it.
    /// </summary>
    [Table("tQQSQLDataType", Schema = "public")]
    public class tQQSQLDataType
    {
        /// <summary>
        /// Starting with an empty set means a new instance can take condition data types through
        /// Add without a null check.
        /// </summary>
        public tQQSQLDataType()
        {
            tQQConditionDataTypes = new HashSet<tQQConditionDataType>();
        }

        [Key]
        public int DataTypeId { get; set; }
        public string DataType { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// ExcelOK is a non-nullable bool, so a new instance holds false until it is set.
        /// </summary>
        public bool ExcelOK { get; set; }

        public virtual ICollection<tQQConditionDataType> tQQConditionDataTypes { get; set; }
    }

    /// <summary>
    /// The parent record of a query definition, which owns every row in the tQQSQLCreator* and
    /// tQQSQLExecParam tables through SQLExecId.
    /// </summary>
    [Table("tQQSQLExec", Schema = "public")]
    public class tQQSQLExec
    {
        /// <summary>
        /// All six child collections start empty, so new children can be added before the first
        /// save; a loaded entity may carry whatever collections the mapper puts in their place.
        /// </summary>
        public tQQSQLExec()
        {
            tQQSQLCreatorColumns = new HashSet<tQQSQLCreatorColumn>();
            tQQSQLCreatorParams = new HashSet<tQQSQLCreatorParam>();
            tQQSQLCreatorSortBies = new HashSet<tQQSQLCreatorSortBy>();
            tQQSQLCreatorStaticWheres = new HashSet<tQQSQLCreatorStaticWhere>();
            tQQSQLExecParams = new HashSet<tQQSQLExecParam>();
            tQQSQLFunctionRelations = new HashSet<tQQSQLFunctionRelation>();
        }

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
        /// QuickQueryTypeKey and SQLTypeKey are non-nullable ints named as foreign keys below, so
        /// both relationships are required and an unset key stays 0.
        /// </summary>
        public int QuickQueryTypeKey { get; set; }
        public int SQLTypeKey { get; set; }
        public int AppId { get; set; }
        public Nullable<int> FnId { get; set; }
        /// <summary>
        /// StatusId is nullable, so the link to tQQStatus is optional and a query can be saved with
        /// no status.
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
        /// HasPivot is nullable while HasGrouping is a plain bool, so HasPivot can be null and code
        /// that reads it has to handle that case.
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
        /// ExtraSettingsJson is stored as an opaque string; nothing in this class parses or
        /// validates it.
        /// </summary>
        public string ExtraSettingsJson { get; set; }

        /// <summary>
        /// Navigation properties are virtual, which lets the mapper build lazy-loading proxies
        /// where that is turned on.
        /// </summary>
        public virtual ICollection<tQQSQLCreatorColumn> tQQSQLCreatorColumns { get; set; }
        public virtual ICollection<tQQSQLCreatorParam> tQQSQLCreatorParams { get; set; }
        public virtual ICollection<tQQSQLCreatorSortBy> tQQSQLCreatorSortBies { get; set; }
        public virtual ICollection<tQQSQLCreatorStaticWhere> tQQSQLCreatorStaticWheres { get; set; }
        public virtual ICollection<tQQSQLExecParam> tQQSQLExecParams { get; set; }
        public virtual ICollection<tQQSQLFunctionRelation> tQQSQLFunctionRelations { get; set; }

        [ForeignKey("StatusId")]
        public virtual tQQStatus tQQStatus { get; set; }

        [ForeignKey("SQLTypeKey")]
        public virtual tQQTypeSQL tQQTypeSQL { get; set; }

        [ForeignKey("QuickQueryTypeKey")]
        public virtual tQQTypeQuery tQQTypeQuery { get; set; }
    }

    /// <summary>
    /// A parameter as saved for a query run, keyed by (SQLExecId, ParamSeq).
    /// </summary>
    [Table("tQQSQLExecParam", Schema = "public")]
    public class tQQSQLExecParam
    {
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
        /// CreatorSeq is a plain int with no [ForeignKey], so nothing here ties it to the key of a
        /// tQQSQLCreatorParam row, and keeping the two in step falls to the calling code.
        /// </summary>
        public int CreatorSeq { get; set; }
        public string ColumnName { get; set; }
        public string ParamType { get; set; }
        public bool IsRequired { get; set; }
        public Nullable<int> MaxEntries { get; set; }
        public Nullable<int> MinRequired { get; set; }
        /// <summary>
        /// These property names use Is... where the creator classes use IS..., and since column
        /// names follow property names, the two sets map to columns spelled differently.
        /// </summary>
        public string IsDataType { get; set; }
        public Nullable<int> IsMaxChar { get; set; }
        public Nullable<int> IsPrecision { get; set; }
        public Nullable<int> ParamScale { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }


        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }
    }

    /// <summary>
    /// The parent record of a view definition, which owns its tables, columns, conditions and join
    /// columns through SQLViewId.
    /// </summary>
    [Table("tQQSQLView", Schema = "public")]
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
        /// [NotMapped] keeps DatabaseId out of the table, so it lives only in memory, is never
        /// saved, and is 0 on any instance loaded from the database.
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
        public Nullable<int> FnId { get; set; }
        public Nullable<int> StatusId { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public string ViewContent { get; set; }
        public string SourceDatabaseIDs { get; set; }
        public string DropStatement { get; set; }
        public string CreateSegment { get; set; }
        public Nullable<bool> IsCreatedView { get; set; }
        /// <summary>
        /// IncludeViews and IsUnionAll are non-nullable bools that default to false, while
        /// IsCreatedView is nullable and can be null as well.
        /// </summary>
        public bool IncludeViews { get; set; }
        public bool IsUnionAll { get; set; }

        public virtual ICollection<tQQSQLViewColumn> tQQSQLViewColumns { get; set; }
        public virtual ICollection<tQQSQLViewCondition> tQQSQLViewConditions { get; set; }
        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns { get; set; }
        public virtual ICollection<tQQSQLViewTable> tQQSQLViewTables { get; set; }
        public virtual ICollection<tQQSQLFunctionRelation> tQQSQLFunctionRelations { get; set; }

        [ForeignKey("StatusId")]
        public virtual tQQStatus tQQStatus { get; set; }
    }

    /// <summary>
    /// One output column of a view, with its own single-int key; SQLViewId is an ordinary required
    /// foreign key and not part of the key.
    /// </summary>
    [Table("tQQSQLViewColumn", Schema = "public")]
    public class tQQSQLViewColumn
    {
        public int SQLViewId { get; set; }

        [Key]
        public int SQLViewColumnId { get; set; }
        public string ExcelColumn { get; set; }
        /// <summary>
        /// SQLViewTableId, TableColumnId and FunctionId are all nullable, so a column may refer to
        /// a view table and table column, or hold only CustomColumn or Expression text with none of
        /// these links.
        /// </summary>
        public Nullable<int> SQLViewTableId { get; set; }
        public string NewColumnName { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public Nullable<bool> DisplayOnOutput { get; set; }
        public Nullable<int> TableColumnId { get; set; }
        public string CustomColumn { get; set; }
        public string Expression { get; set; }
        public Nullable<int> FunctionId { get; set; }
        public bool HasFunction { get; set; }


        [ForeignKey("SQLViewId")]
        public virtual tQQSQLView tQQSQLView { get; set; }

        [ForeignKey("SQLViewTableId")]
        public virtual tQQSQLViewTable tQQSQLViewTable { get; set; }

        [ForeignKey("TableColumnId")]
        public virtual tQQTableColumn tQQTableColumn { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
    }

    /// <summary>
    /// A filter on a view, with its own key, a required condition type and optional links to a view
    /// table, a table column and a function.
    /// </summary>
    [Table("tQQSQLViewCondition", Schema = "public")]
    public class tQQSQLViewCondition
    {
        public int SQLViewId { get; set; }

        [Key]
        public int SQLViewConditionId { get; set; }
        public Nullable<int> SQLViewTableId { get; set; }
        public string FromValue { get; set; }
        public string ToValue { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public Nullable<int> TableColumnId { get; set; }
        /// <summary>
        /// ConditionTypeId is a non-nullable int, so every condition must name an existing
        /// tQQConditionType.
        /// </summary>
        public int ConditionTypeId { get; set; }
        public string CustomCondition { get; set; }
        public string NewColumnDataType { get; set; }
        public Nullable<int> FunctionId { get; set; }
        public bool HasFunction { get; set; }


        [ForeignKey("ConditionTypeId")]
        public virtual tQQConditionType tQQConditionType { get; set; }

        [ForeignKey("SQLViewId")]
        public virtual tQQSQLView tQQSQLView { get; set; }

        [ForeignKey("SQLViewTableId")]
        public virtual tQQSQLViewTable tQQSQLViewTable { get; set; }

        [ForeignKey("TableColumnId")]
        public virtual tQQTableColumn tQQTableColumn { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
    }

    /// <summary>
    /// One join between two tables of a view, giving a left and a right side, each as a view table,
    /// a table column and clause text.
    /// </summary>
    [Table("tQQSQLViewJoinColumn", Schema = "public")]
    public class tQQSQLViewJoinColumn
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
        public int JoinTypeId { get; set; }
        public Nullable<int> LeftTableColumnId { get; set; }
        public Nullable<int> RightTableColumnId { get; set; }
        public string LeftJoinClause { get; set; }
        public string RightJoinClause { get; set; }


        /// <summary>
        /// There are two navigations to tQQTableColumn and two to tQQSQLViewTable, so each needs
        /// its own [ForeignKey] to say which id property it uses.
        /// </summary>
        [ForeignKey("LeftTableColumnId")]
        public virtual tQQTableColumn LeftTableColumn { get; set; }

        [ForeignKey("RightTableColumnId")]
        public virtual tQQTableColumn RightTableColumn { get; set; }

        [ForeignKey("JoinTypeId")]
        public virtual tQQJoinType tQQJoinType { get; set; }

        [ForeignKey("SQLViewId")]
        public virtual tQQSQLView tQQSQLView { get; set; }

        [ForeignKey("LeftViewTableId")]
        public virtual tQQSQLViewTable LeftViewTable { get; set; }

        [ForeignKey("RightViewTableId")]
        public virtual tQQSQLViewTable RightViewTable { get; set; }
    }

    /// <summary>
    /// One table placed in a view under an alias, with OrderIndex giving its position among the
    /// view's tables.
    /// </summary>
    [Table("tQQSQLViewTable", Schema = "public")]
    public class tQQSQLViewTable
    {
        public tQQSQLViewTable()
        {
            tQQSQLViewColumns = new HashSet<tQQSQLViewColumn>();
            tQQSQLViewConditions = new HashSet<tQQSQLViewCondition>();
            tQQSQLViewJoinColumns = new HashSet<tQQSQLViewJoinColumn>();
            // Two join-column collections are needed because a join row can refer to a view table
            // from either its left or its right side.
            tQQSQLViewJoinColumn1 = new HashSet<tQQSQLViewJoinColumn>();
        }

        [Key]
        public int SQLViewTableId { get; set; }
        public int SQLViewId { get; set; }
        public string TableAlias { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public System.DateTime DateLastChanged { get; set; }
        public int TableId { get; set; }
        public Nullable<bool> IsControllingTable { get; set; }
        /// <summary>
        /// OrderIndex is a non-nullable int, so a table whose position is never set holds 0.
        /// </summary>
        public int OrderIndex { get; set; }

        public virtual ICollection<tQQSQLViewColumn> tQQSQLViewColumns { get; set; }
        public virtual ICollection<tQQSQLViewCondition> tQQSQLViewConditions { get; set; }
        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns { get; set; }
        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumn1 { get; set; }

        [ForeignKey("SQLViewId")]
        public virtual tQQSQLView tQQSQLView { get; set; }

        [ForeignKey("TableId")]
        public virtual tQQTable tQQTable { get; set; }
    }

    /// <summary>
    /// A lookup of status values, referenced by both query and view definitions.
    /// </summary>
    [Table("tQQStatus", Schema = "public")]
    public class tQQStatus
    {
        public tQQStatus()
        {
            tQQSQLExecs = new HashSet<tQQSQLExec>();
            tQQSQLViews = new HashSet<tQQSQLView>();
        }

        /// <summary>
        /// DatabaseGeneratedOption.None turns off generation of the key, so the caller must give
        /// each StatusId, and inserting an id that already exists fails on the key.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int StatusId { get; set; }
        public string StatusDescription { get; set; }

        public virtual ICollection<tQQSQLExec> tQQSQLExecs { get; set; }
        public virtual ICollection<tQQSQLView> tQQSQLViews { get; set; }
    }

    /// <summary>
    /// A catalog table belonging to a database, with its columns and the view tables that use it.
    /// </summary>
    [Table("tQQTable", Schema = "public")]
    public class tQQTable
    {
        public tQQTable()
        {
            tQQSQLViewTables = new HashSet<tQQSQLViewTable>();
            tQQTableColumns = new HashSet<tQQTableColumn>();
        }

        [Key]
        public int TableId { get; set; }
        /// <summary>
        /// DatabaseId is a non-nullable int foreign key, so each table must belong to an existing
        /// tQQDatabase.
        /// </summary>
        public int DatabaseId { get; set; }
        public string TableName { get; set; }
        public string TableDescription { get; set; }
        public bool IsActive { get; set; }

        public virtual ICollection<tQQSQLViewTable> tQQSQLViewTables { get; set; }
        public virtual ICollection<tQQTableColumn> tQQTableColumns { get; set; }

        [ForeignKey("DatabaseId")]
        public virtual tQQDatabase tQQDatabase { get; set; }
    }

    /// <summary>
    /// A column of a catalog table, with its data type details and the view columns, conditions and
    /// join columns that refer to it.
    /// </summary>
    [Table("tQQTableColumn", Schema = "public")]
    public class tQQTableColumn
    {
        public tQQTableColumn()
        {
            tQQSQLViewColumns = new HashSet<tQQSQLViewColumn>();
            tQQSQLViewConditions = new HashSet<tQQSQLViewCondition>();
            tQQSQLViewJoinColumns = new HashSet<tQQSQLViewJoinColumn>();
            // The second join-column collection matches the second relationship from
            // tQQSQLViewJoinColumn, since a column can appear on either side of a join.
            tQQSQLViewJoinColumn1 = new HashSet<tQQSQLViewJoinColumn>();
        }

        [Key]
        public int TableColumnId { get; set; }
        public int TableId { get; set; }
        public string ColumnName { get; set; }
        public string ISDataType { get; set; }
        public Nullable<int> ISMaxChar { get; set; }
        public Nullable<int> ISPrecision { get; set; }
        public Nullable<int> ISScale { get; set; }

        public virtual ICollection<tQQSQLViewColumn> tQQSQLViewColumns { get; set; }
        public virtual ICollection<tQQSQLViewCondition> tQQSQLViewConditions { get; set; }
        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumns { get; set; }
        public virtual ICollection<tQQSQLViewJoinColumn> tQQSQLViewJoinColumn1 { get; set; }

        [ForeignKey("TableId")]
        public virtual tQQTable tQQTable { get; set; }
    }
}
