/*
 * Holds the request and response shapes for working with saved queries. The binding models carry
 * what a client sends: a status or type change, a new query, a clone or generate request, or a
 * full redefinition with columns, parameters, sorts, an Excel template and extra settings. The
 * view models carry what goes back: column, condition, parameter and sort lists, execution rows
 * and exported files. Each Update*ListViewModel pairs one edited list with a QueryStatus string.
 * Apart from SQLQueryFunctionArgNode, whose constructor starts Args as an empty list, the types
 * only store properties.
 */
using System;
using System.Collections.Generic;

namespace WelveRio.Models.DataControllerModels
{
    #region Binding Model
    /// <summary>
    /// Each query binding model here that acts on an existing query names it by both DatabaseId and
    /// SQLExecId, so a caller must supply the pair.
    /// </summary>
    public class UpdateQueryStatusBindingModel
    {
        public int DatabaseId { get; set; }
        public int SQLExecId { get; set; }
        /// <summary>
        /// Non-nullable, so a request that omits it leaves it at 0 instead of null.
        /// </summary>
        public int NewStatusId { get; set; }
    }

    public class UpdateQueryTypeBindingModel
    {
        public int DatabaseId { get; set; }
        public int SQLExecId { get; set; }
        public int NewQueryTypeKey { get; set; }
    }

    /// <summary>
    /// Unlike the models that act on an existing query, this one has no SQLExecId, only the target
    /// database and a ProcName.
    /// </summary>
    public class AddCreatedQueryBindingModel
    {
        public int DatabaseId { get; set; }
        public string ProcName { get; set; }
    }

    public class GenerateCreatedQueryBindingModel
    {
        public int DatabaseId { get; set; }
        public int SQLExecId { get; set; }
    }

    public class CloneCreatedQueryBindingModel
    {
        public int DatabaseId { get; set; }
        public int SQLExecId { get; set; }
    }

    public class QueryViewToUseBindingModel
    {
        public int DatabaseId { get; set; }
        public string FromObjectName { get; set; }
    }

    /// <summary>
    /// Sends a query's whole definition in one request: output columns, parameters, sort order,
    /// Excel template and the two extra settings. It has no list of conditions. The column and sort
    /// lists reuse the same view-model types that responses return, while parameters use their own
    /// binding shape.
    /// </summary>
    public class UpdateCreatedQueryBindingModel
    {
        public int DatabaseId { get; set; }
        public int SQLExecId { get; set; }
        public string ProcName { get; set; }
        public string FromObjectName { get; set; }
        public List<GetQuerySelectedColumnListViewModel> QuerySelectedColumnsList { get; set; }
        public List<QueryParameterListBindingModel> QueryParametersList { get; set; }
        public List<GetQuerySortByListViewModel> QuerySortsByList { get; set; }
        /// <summary>
        /// File name of the Excel template; its content, when uploaded, is in
        /// ExcelTemplateToUseBase64 (Base64 in the JSON request).
        /// </summary>
        public string ExcelTemplateToUse { get; set; }
        public byte[] ExcelTemplateToUseBase64 { get; set; }
        /// <summary>
        /// Nullable, so a request can leave it unset (null), which differs from an explicit false.
        /// </summary>
        public bool? HasFormattedTemplate { get; set; }
        /// <summary>
        /// This property and DefaultExportFormat have the same names and types as the properties of
        /// QueryExtraSettings.
        /// </summary>
        public bool ResultOptionEnabled { get; set; }
        public string DefaultExportFormat { get; set; }
    }

    /// <summary>
    /// Carries more than GetQueryParameterListViewModel: a length limit, a requirement flag held as
    /// a string rather than a bool, and minimum and maximum entry counts.
    /// </summary>
    public class QueryParameterListBindingModel
    {
        public int SQLExecId { get; set; }
        public int CreatorSeq { get; set; }
        public string ColumnName { get; set; }
        public string IsDataType { get; set; }
        /// <summary>
        /// All three counts are nullable, so a parameter can leave any of them unset.
        /// </summary>
        public int? ISMaxChar { get; set; }
        public string ParamType { get; set; }
        public string ParamRequired { get; set; }
        public int? MinRequired { get; set; }
        public int? MaxEntries { get; set; }
    }
    #endregion

    #region View Model
    /// <summary>
    /// Also used for the ViewColumnsList entries of the view models, so query and view column
    /// listings share one name-plus-type shape.
    /// </summary>
    public class GetQueryViewColumnViewModel
    {
        public string ColumnName { get; set; }
        public string DataType { get; set; }
    }

    /// <summary>
    /// Used in both directions: inbound in UpdateCreatedQueryBindingModel.QuerySelectedColumnsList
    /// and outbound in UpdateQueryColumnsListViewModel.
    /// </summary>
    public class GetQuerySelectedColumnListViewModel
    {
        public int CreatorSeq { get; set; }
        public string ColumnName { get; set; }
        public string NewColumnName { get; set; }
        public string Expression { get; set; }
        public string GroupingOption { get; set; }
        public string IsDataType { get; set; }
        public string NewColumnDataType { get; set; }
        /// <summary>
        /// Lets a column stay in the list while being marked not to display.
        /// </summary>
        public bool DisplayOnOutput { get; set; }
        public bool HasFunction { get; set; }
        public int OrderIndex { get; set; }
    }

    /// <summary>
    /// FromValue and ToValue are strings whatever the column's IsDataType is, so any typed
    /// comparison has to convert them.
    /// </summary>
    public class GetQueryConditionListViewModel
    {
        public int CreatorSeq { get; set; }
        public string ColumnName { get; set; }
        public string IsDataType { get; set; }
        public string ConditionType { get; set; }
        public string ConditionTypeLabel { get; set; }
        public string FromValue { get; set; }
        public string ToValue { get; set; }
        public int? FunctionId { get; set; }
        public SQLQueryFunctionArgNode FunctionArgs { get; set; }
    }

    public class GetQueryParameterListViewModel
    {
        public int CreatorSeq { get; set; }
        public string ColumnName { get; set; }
        public string IsDataType { get; set; }
        public string ParamType { get; set; }
        public int OrderIndex { get; set; }
    }

    /// <summary>
    /// Describes a parameter as shown for execution. It carries three separate names (ParamLabel,
    /// ParamFieldName, RealParamName) and a bool IsRequired, where the binding model uses a string
    /// ParamRequired.
    /// </summary>
    public class GetQueryParameterExecListViewModel
    {
        public int ParamSeq { get; set; }
        public int CreatorSeq { get; set; }
        public string ColumnName { get; set; }
        public string IsDataType { get; set; }
        public string ParamType { get; set; }
        public string ParamTypeLabel { get; set; }
        public string ParamDataType { get; set; }
        public string ParamLabel { get; set; }
        public string ParamFieldName { get; set; }
        public string RealParamName { get; set; }
        public bool IsRequired { get; set; }
    }

    /// <summary>
    /// Like the selected columns, it serves as both the inbound sort list and the outbound one in
    /// UpdateQuerySortsByListViewModel.
    /// </summary>
    public class GetQuerySortByListViewModel
    {
        public int CreatorSeq { get; set; }
        public string ColumnName { get; set; }
        public string SortType { get; set; }
        public int OrderIndex { get; set; }
    }

    /// <summary>
    /// Type information of a column used as a query parameter.
    /// </summary>
    public class GetQueryParameterColumnInfoViewModel
    {
        /// <summary>
        /// All three size fields are nullable, so a data type with no length, precision or scale
        /// can leave them null.
        /// </summary>
        public string IsDataType { get; set; }
        public int? IsMaxChar { get; set; }
        public int? IsPrecision { get; set; }
        public int? IsScale { get; set; }
    }

    /// <summary>
    /// A function call in a query column or condition: the syntax template of the function and
    /// its arguments.
    /// </summary>
    public class SQLQueryFunctionArgNode
    {
        public SQLQueryFunctionArgNode()
        {
            // Starting with an empty list means a node built in code can have arguments added
            // without a null check.
            Args = new List<ParameterQueryInfoFunction>();
        }

        public string Name { get; set; }
        public string SyntaxTemplate { get; set; }
        public List<ParameterQueryInfoFunction> Args { get; set; }
    }

    public class ParameterQueryInfoFunction
    {
        public string ColumnName { get; set; }
        public string DataType { get; set; }
        public string ParameterName { get; set; }
        public string ParameterType { get; set; }
        public int ParameterOrder { get; set; }
        /// <summary>
        /// Typed as object, so the runtime type of the value depends on whatever set it, and code
        /// reading it must test the type before use.
        /// </summary>
        public object ConstantValue { get; set; }
        public bool IsRequired { get; set; }
    }

    /// <summary>
    /// The edited column list comes back with the query's QueryStatus string in the same response.
    /// </summary>
    public class UpdateQueryColumnsListViewModel
    {
        public List<GetQuerySelectedColumnListViewModel> QuerySelectedColumnsList { get; set; }
        public string QueryStatus { get; set; }
    }

    public class UpdateQueryConditionsListViewModel
    {
        public List<GetQueryConditionListViewModel> QueryConditionsList { get; set; }
        public string QueryStatus { get; set; }
    }

    public class UpdateQueryParametersListViewModel
    {
        public List<GetQueryParameterListViewModel> QueryParametersList { get; set; }
        public string QueryStatus { get; set; }
    }

    public class UpdateQuerySortsByListViewModel
    {
        public List<GetQuerySortByListViewModel> QuerySortsByList { get; set; }
        public string QueryStatus { get; set; }
    }

    public class ExecuteQueryAndExportViewModel
    {
        public int TotalItems { get; set; }
        /// <summary>
        /// Each row maps a column name to its value. Because the values are dynamic, member access
        /// on them is resolved at run time, not checked at compile time.
        /// </summary>
        public List<Dictionary<string, dynamic>> Data { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        /// <summary>
        /// The exported file, Base64 encoded.
        /// </summary>
        public string FileData { get; set; }
    }

    /// <summary>
    /// Settings of a saved query kept as JSON in tQQSQLExec.ExtraSettingsJson.
    /// </summary>
    public class QueryExtraSettings
    {
        public bool ResultOptionEnabled { get; set; }
        public string DefaultExportFormat { get; set; }
    }

    /// <summary>
    /// The pair of extra settings of a saved query (result option, default export format), saved
    /// as JSON in tQQSQLExec.ExtraSettingsJson under the names QueryExtraSettings reads back.
    /// </summary>
    public class SettingPair<T1, T2>
    {
        /// <summary>
        /// To read back into QueryExtraSettings, T1 must serialize as a JSON boolean and T2 as a
        /// string. For example, new SettingPair&lt;bool, string&gt;(true, "pdf") writes
        /// {"ResultOptionEnabled":true,"DefaultExportFormat":"pdf"}.
        /// </summary>
        public SettingPair(T1 resultOptionEnabled, T2 defaultExportFormat)
        {
            ResultOptionEnabled = resultOptionEnabled;
            DefaultExportFormat = defaultExportFormat;
        }

        public T1 ResultOptionEnabled { get; set; }
        public T2 DefaultExportFormat { get; set; }
    }

    public class JSONReponseViewModel
    {
        /// <summary>
        /// TotalItems and NextRowIndex are nullable, so a response can leave them unset, while
        /// CurrentRowIndex and RowSize are always present.
        /// </summary>
        public int? TotalItems { get; set; }
        public int CurrentRowIndex { get; set; }
        public int RowSize { get; set; }
        public int? NextRowIndex { get; set; }
        public string QueryMoreCode { get; set; }
        public List<Dictionary<string, object>> Items { get; set; }
    }

    /// <summary>
    /// Names the query by QueryName, not by an id, and passes the same PELRIMEXParameter list type
    /// that the view test models use.
    /// </summary>
    public class GraphBuilderRequestModel
    {
        public string QueryName { get; set; }
        public List<PELRIMEXParameter> Parameters { get; set; }
    }
    #endregion
}
