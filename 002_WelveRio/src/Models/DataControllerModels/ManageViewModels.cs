/*
 * Holds the request and response shapes for managing views. These include views built from tables,
 * columns, joins and conditions, views imported from an uploaded script, and views formed by
 * joining other views with UNION or UNION ALL. Most binding models name a view by DatabaseId and
 * SQLViewId, and responses return the view's details, its test or export results, a generated
 * script, or an edited list paired with a ViewStatus string. A function applied to a column or
 * condition travels in two forms: a flat FunctionParamInfos list in both directions, and in
 * responses also a SQLViewFunctionArgNode holding the syntax template and arguments. The
 * constructors of GetCreatedViewDetailViewModel, SQLViewFunctionArgNode and GetViewsToUseViewModel
 * start their lists empty; the other types only store properties.
 */
using System;
using System.Collections.Generic;

namespace WelveRio.Models.DataControllerModels
{
    #region Binding Model
    /// <summary>
    /// Mirrors UpdateQueryStatusBindingModel, with SQLViewId in place of SQLExecId.
    /// </summary>
    public class UpdateViewStatusBindingModel
    {
        public int DatabaseId { get; set; }
        public int SQLViewId { get; set; }
        public int NewStatusId { get; set; }
    }

    /// <summary>
    /// Controlling and dependent tables have the same element type, so the list a table is placed
    /// in is what tells the two roles apart. The request carries no join list; joins use
    /// ViewJoinColumnBindingModel.
    /// </summary>
    public class UpdateCreatedViewBindingModel
    {
        public int DatabaseId { get; set; }
        public int SQLViewId { get; set; }
        public string SQLName { get; set; }
        public List<ViewTableListBindingModel> ViewControllingTableList { get; set; }
        public List<ViewTableListBindingModel> ViewDependentTableList { get; set; }
        public List<ViewColumnListBindingModel> ViewSelectedColumnsList { get; set; }
        public List<ViewConditionListBindingModel> ViewConditionsList { get; set; }
    }

    /// <summary>
    /// Uses UsingDatabaseId where the other models use DatabaseId, and SqlViewId with different
    /// casing, so clients must send those property names.
    /// </summary>
    public class ImportViewBindingModel
    {
        public int SqlViewId { get; set; }
        public int UsingDatabaseId { get; set; }
        public string ViewName { get; set; }
        public string ViewDescr { get; set; }
        public string ViewTip { get; set; }
        /// <summary>
        /// The view script file as uploaded.
        /// </summary>
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Names what to run by Id and CommandName together with a parameter list.
    /// ExportTestViewResultBindingModel is the same request plus the FileType of the export.
    /// </summary>
    public class TestViewBindingModel
    {
        public int Id { get; set; }
        public int DatabaseId { get; set; }
        public string CommandName { get; set; }
        public List<PELRIMEXParameter> PELRIMEXParameters { get; set; }
    }

    public class ExportTestViewResultBindingModel
    {
        public int Id { get; set; }
        public int DatabaseId { get; set; }
        public string CommandName { get; set; }
        public List<PELRIMEXParameter> PELRIMEXParameters { get; set; }
        public string FileType { get; set; }
    }

    public class GenerateCreatedViewBindingModel
    {
        public int DatabaseId { get; set; }
        public int SQLViewId { get; set; }
    }

    public class CloneCreatedViewBindingModel
    {
        public int DatabaseId { get; set; }
        public int SQLViewId { get; set; }
    }

    /// <summary>
    /// Creates a view either from a name alone or, when IsUnionAll is set, from the views listed in
    /// ViewsUnionAll.
    /// </summary>
    public class AddCreatedViewBindingModel
    {
        public int DatabaseId { get; set; }
        public string SQLName { get; set; }
        public bool IsUnionAll { get; set; }
        /// <summary>
        /// "UNION" or "UNION ALL", used when IsUnionAll joins the views of ViewsUnionAll.
        /// </summary>
        public string UnionType { get; set; }
        public List<SelectedViewsUnionAll> ViewsUnionAll { get; set; }
    }

    /// <summary>
    /// One view taking part in a union: its SQL name and the columns it offers.
    /// </summary>
    public class SelectedViewsUnionAll
    {
        public string SQLName { get; set; }
        public List<GetQueryViewColumnViewModel> ViewColumnsList { get; set; }
    }

    /// <summary>
    /// Items reuse the condition binding shape, so each item carries the LeftDataType and
    /// RightDataType to compare. The response reports a single failing index, not a list.
    /// </summary>
    public class DefineClauseDataTypeColumnsBindingModel
    {
        public int DatabaseId { get; set; }
        public List<ViewConditionListBindingModel> Items { get; set; }
    }

    /// <summary>
    /// A column is identified twice: by ids (SQLViewTableId, TableColumnId) and by names
    /// (TableAlias, ColumnName). NewColumnName and Expression describe the output column. The
    /// nullable FunctionId, FunctionCategoryIds and FunctionParamInfos go with HasFunction.
    /// </summary>
    public class ViewColumnListBindingModel
    {
        public int SQLViewColumnId { get; set; }
        public int SQLViewId { get; set; }
        public int SQLViewTableId { get; set; }
        public int TableColumnId { get; set; }
        public string TableAlias { get; set; }
        public string ColumnName { get; set; }
        public string NewColumnName { get; set; }
        public string Expression { get; set; }
        public bool DisplayOnOutput { get; set; }
        public string ExcelColumn { get; set; }
        public bool HasFunction { get; set; }
        public int? FunctionId { get; set; }
        public List<int> FunctionCategoryIds { get; set; }
        public List<FunctionParamViewBindingModel> FunctionParamInfos { get; set; }
    }

    public class ViewConditionListBindingModel
    {
        /// <summary>
        /// Nullable here, unlike in GetViewConditionListViewModel, so a condition that has no
        /// stored id yet can be sent without one.
        /// </summary>
        public int? SQLViewConditionId { get; set; }
        public int? SQLViewId { get; set; }
        public int SQLViewTableId { get; set; }
        public int TableColumnId { get; set; }
        public string TableAlias { get; set; }
        public string ColumnName { get; set; }
        /// <summary>
        /// Only the numeric id comes in; responses add the ConditionType and ConditionTypeDesc
        /// strings beside it.
        /// </summary>
        public int ConditionTypeId { get; set; }
        public string FromValue { get; set; }
        public string ToValue { get; set; }
        public string CustomCondition { get; set; }
        /// <summary>
        /// Data types of the two sides of the condition, checked against each other.
        /// </summary>
        public string LeftDataType { get; set; }
        public string RightDataType { get; set; }
        public bool HasFunction { get; set; }
        public int? FunctionId { get; set; }
        public List<int> FunctionCategoryIds { get; set; }
        public List<FunctionParamViewBindingModel> FunctionParamInfos { get; set; }
    }

    /// <summary>
    /// The request form of a join pair, by alias and column name only. GetViewJoinColumnViewModel
    /// returns the join type, the table and column ids, the table names and both join clauses as
    /// well.
    /// </summary>
    public class ViewJoinColumnBindingModel
    {
        public int SQLViewId { get; set; }
        public string LeftTableAlias { get; set; }
        public string LeftColumnName { get; set; }
        public string RightTableAlias { get; set; }
        public string RightColumnName { get; set; }
    }

    /// <summary>
    /// One function argument, with both column fields and a ConstantValue. ConstantValue is an
    /// object, so its runtime type depends on what set it.
    /// </summary>
    public class FunctionParamViewBindingModel
    {
        public int SQLViewTableId { get; set; }
        public int TableColumnID { get; set; }
        public string TableAlias { get; set; }
        public string ColumnName { get; set; }
        public string IsDataType { get; set; }
        public string ParamName { get; set; }
        public string ParameterType { get; set; }
        public object ConstantValue { get; set; }
        public int ParameterOrder { get; set; }
        public bool IsRequired { get; set; }
    }

    /// <summary>
    /// A function and its arguments without a column or condition around them.
    /// </summary>
    public class SQLViewFunctionArgBindingModel
    {
        public int? FunctionId { get; set; }
        public List<FunctionParamViewBindingModel> FunctionParamInfos { get; set; }
    }
    #endregion

    #region View Model
    /// <summary>
    /// The full editing state of a created view in one response: its tables, selected tables with
    /// their columns, selected columns, conditions, the queries that use it, and
    /// DatabaseTablesList, the tables of the database it can draw on.
    /// </summary>
    public class GetCreatedViewDetailViewModel
    {
        public GetCreatedViewDetailViewModel()
        {
            // Lists start empty so a new view serializes as [] rather than null.
            ViewControllingTableList = new List<GetViewTableListViewModel>();
            ViewDependentTableList = new List<GetViewTableListViewModel>();
            ViewSelectedTablesList = new List<GetViewSelectedTableListViewModel>();
            ViewSelectedColumnsList = new List<GetViewColumnListViewModel>();
            ViewConditionsList = new List<GetViewConditionListViewModel>();
            QueryUsingViewList = new List<GetQueryUsingViewViewModel>();
            DatabaseTablesList = new List<GetViewDatabaseTableListViewModel>();
        }

        public int SQLViewId { get; set; }
        public string SQLName { get; set; }
        public string ViewName { get; set; }
        public string SQLCatalog { get; set; }
        public string SQLSchema { get; set; }
        public int StatusId { get; set; }
        public string Status { get; set; }
        public string CreatedBy { get; set; }
        public string ChangedBy { get; set; }
        public GetObjectWrapperCharacter ObjectWrapperCharacter { get; set; }
        public List<GetViewTableListViewModel> ViewControllingTableList { get; set; }
        public List<GetViewTableListViewModel> ViewDependentTableList { get; set; }
        public List<GetViewSelectedTableListViewModel> ViewSelectedTablesList { get; set; }
        public List<GetViewColumnListViewModel> ViewSelectedColumnsList { get; set; }
        public List<GetViewConditionListViewModel> ViewConditionsList { get; set; }
        public List<GetQueryUsingViewViewModel> QueryUsingViewList { get; set; }
        public List<GetViewDatabaseTableListViewModel> DatabaseTablesList { get; set; }
    }

    /// <summary>
    /// Much smaller than the created-view detail: an imported view returns only its names, status
    /// and the queries that use it, with no table, column or condition lists.
    /// </summary>
    public class GetImportedViewDetailViewModel
    {
        public int SQLViewId { get; set; }
        public string SQLName { get; set; }
        public string ViewName { get; set; }
        public int StatusId { get; set; }
        public string Status { get; set; }
        public List<GetQueryUsingViewViewModel> QueryUsingViewList { get; set; }
    }

    /// <summary>
    /// Links a view to a saved query (SQLExecId) that uses it, along with that query's status.
    /// </summary>
    public class GetQueryUsingViewViewModel
    {
        public int SQLExecId { get; set; }
        public string SQLName { get; set; }
        public int StatusId { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// Carries the same SQLViewTableId that column and condition entries hold, and lists the
    /// columns of that table under its alias.
    /// </summary>
    public class GetViewSelectedTableListViewModel
    {
        public int SQLViewTableId { get; set; }
        public string Table { get; set; }
        public string TableAlias { get; set; }
        public List<GetViewSelectedTableColumnListViewModel> Columns { get; set; }
    }

    /// <summary>
    /// A column of a table, as the column-listing routine of the database returns it.
    /// </summary>
    public class GetViewSelectedTableColumnListViewModel
    {
        public string ColumnName { get; set; }
        public string DataType { get; set; }
    }

    /// <summary>
    /// A table of the client database, as the table-listing routine returns it.
    /// </summary>
    public class GetViewDatabaseTableListViewModel
    {
        public string TableName { get; set; }
    }

    /// <summary>
    /// The response form of a view column. It has everything the binding form has, plus IsDataType
    /// and FunctionArgs, so a function appears both as the flat FunctionParamInfos list and as a
    /// node.
    /// </summary>
    public class GetViewColumnListViewModel
    {
        public int SQLViewColumnId { get; set; }
        public int SQLViewTableId { get; set; }
        public int TableColumnId { get; set; }
        public string TableAlias { get; set; }
        public string ColumnName { get; set; }
        public string NewColumnName { get; set; }
        public string Expression { get; set; }
        public string IsDataType { get; set; }
        public bool DisplayOnOutput { get; set; }
        public string ExcelColumn { get; set; }
        public bool HasFunction { get; set; }
        public int? FunctionId { get; set; }
        public List<int> FunctionCategoryIds { get; set; }
        public List<FunctionParamViewBindingModel> FunctionParamInfos { get; set; }
        public SQLViewFunctionArgNode FunctionArgs { get; set; }
    }

    /// <summary>
    /// Besides the column's IsDataType, it carries NewColumnDataType, along with the id and text
    /// forms of the condition type.
    /// </summary>
    public class GetViewConditionListViewModel
    {
        public int SQLViewConditionId { get; set; }
        public int SQLViewId { get; set; }
        public int SQLViewTableId { get; set; }
        public int TableColumnId { get; set; }
        public string TableAlias { get; set; }
        public string ColumnName { get; set; }
        public string IsDataType { get; set; }
        public string NewColumnDataType { get; set; }
        public int ConditionTypeId { get; set; }
        public string ConditionType { get; set; }
        public string ConditionTypeDesc { get; set; }
        public string FromValue { get; set; }
        public string ToValue { get; set; }
        public string CustomCondition { get; set; }
        public bool HasFunction { get; set; }
        public int? FunctionId { get; set; }
        public List<int> FunctionCategoryIds { get; set; }
        public List<FunctionParamViewBindingModel> FunctionParamInfos { get; set; }
        public SQLViewFunctionArgNode FunctionArgs { get; set; }
    }

    public class GetViewJoinColumnViewModel
    {
        public string LeftTableAlias { get; set; }
        public string LeftColumnName { get; set; }
        public string RightTableAlias { get; set; }
        public string RightColumnName { get; set; }
        public int JoinTypeId { get; set; }
        public string JoinType { get; set; }
        public int LeftViewTableId { get; set; }
        public int LeftTableColumnId { get; set; }
        public string LeftTableName { get; set; }
        public int RightViewTableId { get; set; }
        public int RightTableColumnId { get; set; }
        public string RightTableName { get; set; }
        public string LeftJoinClause { get; set; }
        public string RightJoinClause { get; set; }
    }

    /// <summary>
    /// A function call in a view column or condition: the syntax template of the function and its
    /// arguments, each of which may be a column, a constant or a nested call.
    /// </summary>
    public class SQLViewFunctionArgNode
    {
        /// <summary>
        /// Starting with an empty list means arguments can be added at once without a null check.
        /// </summary>
        public SQLViewFunctionArgNode()
        {
            Args = new List<ParameterViewInfoFunction>();
        }

        public string Name { get; set; }
        public string SyntaxTemplate { get; set; }
        public List<ParameterViewInfoFunction> Args { get; set; }
    }

    public class ParameterViewInfoFunction
    {
        public int SQLViewTableId { get; set; }
        public int TableColumnID { get; set; }
        public string TableAlias { get; set; }
        public string ColumnName { get; set; }
        public string DataType { get; set; }
        public string ParameterName { get; set; }
        public string ParameterType { get; set; }
        public int ParameterOrder { get; set; }
        public object ConstantValue { get; set; }
        public bool IsRequired { get; set; }
    }

    /// <summary>
    /// Pairs a view id with one column name.
    /// </summary>
    public class ViewModel
    {
        public int SQLViewId { get; set; }
        public string ColumnName { get; set; }
    }

    /// <summary>
    /// Data sits beside the paging fields. With TotalItems 45 and ItemPerPage 20, a client reckons
    /// three pages of 20, 20 and 5 items.
    /// </summary>
    public class GetViewsManageViewModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        public List<GetViewManageViewModel> Data { get; set; }
    }

    public class GetViewManageViewModel
    {
        public int SQLViewId { get; set; }
        public string SQLName { get; set; }
        public string ViewName { get; set; }
        public int StatusId { get; set; }
        public string Status { get; set; }
        public List<GetQueryViewColumnViewModel> ViewColumnsList { get; set; }
    }

    public class GetViewsToUseViewModel
    {
        /// <summary>
        /// Data starts empty, so a result with no views still serializes as an empty list.
        /// </summary>
        public GetViewsToUseViewModel()
        {
            Data = new List<ViewToUseViewModel>();
        }

        public List<ViewToUseViewModel> Data { get; set; }
    }

    public class ViewToUseViewModel
    {
        public int SQLViewId { get; set; }
        public string SQLName { get; set; }
        public string ViewName { get; set; }
        public string SQLTip { get; set; }
        /// <summary>
        /// Nullable here, unlike the StatusId of the other view models, so a view can be listed
        /// without a status.
        /// </summary>
        public int? StatusId { get; set; }
        public string ViewStatus { get; set; }
    }

    public class ViewResultViewModel
    {
        public string ViewName { get; set; }
        public int TotalItems { get; set; }
        /// <summary>
        /// Each row maps a column name to an object value, where ExecuteQueryAndExportViewModel
        /// uses dynamic values.
        /// </summary>
        public List<Dictionary<string, object>> Data { get; set; }
    }

    public class ExportTestViewResultViewModel
    {
        /// <summary>
        /// Nullable, unlike the TotalItems of ViewResultViewModel.
        /// </summary>
        public int? TotalItems { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        /// <summary>
        /// The exported file, Base64 encoded.
        /// </summary>
        public string FileData { get; set; }
    }

    public class ImportedViewInfoViewModel
    {
        public string SQLName { get; set; }
        public string ViewName { get; set; }
    }

    public class CreateImportedViewViewModel
    {
        public int SQLViewId { get; set; }
    }

    /// <summary>
    /// Reports success together with the view's status and its content after the update.
    /// </summary>
    public class UpdateImportedViewViewModel
    {
        public bool IsSuccess { get; set; }
        public string ViewStatus { get; set; }
        public string ViewContent { get; set; }
    }

    public class DefineClauseDataTypeColumnViewModel
    {
        public bool IsSuccess { get; set; }
        /// <summary>
        /// Index in the request's Items of the first item that failed.
        /// </summary>
        public int FailedItemIndex { get; set; }
    }

    public class UpdateBasicInformationViewModel
    {
        public bool IsSuccess { get; set; }
        public string ViewStatus { get; set; }
    }

    public class GenerateCreatedViewViewModel
    {
        public bool IsSuccess { get; set; }
        public string Script { get; set; }
    }

    /// <summary>
    /// The SQLViewId returned for a clone, separate from the SQLViewId sent in
    /// CloneCreatedViewBindingModel.
    /// </summary>
    public class CloneCreatedViewViewModel
    {
        public int SQLViewId { get; set; }
    }

    public class AddCreatedViewViewModel
    {
        public int SQLViewId { get; set; }
    }

    /// <summary>
    /// The edited condition list comes back with the view's ViewStatus string in the same response.
    /// </summary>
    public class UpdateViewConditionsListViewModel
    {
        public List<GetViewConditionListViewModel> ViewConditionsList { get; set; }
        public string ViewStatus { get; set; }
    }

    public class UpdateViewColumnsListViewModel
    {
        public List<GetViewColumnListViewModel> ViewSelectedColumnsList { get; set; }
        public string ViewStatus { get; set; }
    }
    #endregion
}
