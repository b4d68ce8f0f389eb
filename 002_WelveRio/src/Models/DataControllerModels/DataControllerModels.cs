/*
 * Declares request and response shapes for running stored queries. They cover parameter lists sent
 * to execute a command against a chosen database, query parameter definitions, status and query
 * listings wrapped in paging fields, query detail and result models, and Excel export settings
 * that include a two-level layout built from column mappings. The classes hold data only. The
 * constructors that exist start their lists empty, so callers can add items without a null check.
 * Result rows are dictionaries, so their columns are not fixed by a type.
 */
using static WelveRio.Helpers.Constants;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Web;

namespace WelveRio.Models.DataControllerModels
{
    public class UnionAllAnyViewModel
    {
        public string ViewName { get; set; }
        public string SQLName { get; set; }
    }
    #region Parameters
    public class ParameterModels
    {

    }
    /// <summary>
    /// Bundles a command name, its parameters and the target database id. The constructor creates
    /// an empty Parameters list, so the list is non-null unless a caller assigns null.
    /// </summary>
    public class ParameterModel
    {
        public ParameterModel()
        {
            Parameters = new List<PELRIMEXParameter>();
        }
        public string CommandName { get; set; }
        public List<PELRIMEXParameter> Parameters { get; set; }
        public int DatabaseId { get; set; }
        public int Id { get; set; }
    }
    /// <summary>
    /// One named argument. Value and DataType are both strings, so the parameter's type travels
    /// only as text.
    /// </summary>
    public class PELRIMEXParameter
    {
        public string ParameterName { get; set; }
        public string Value { get; set; }
        public string DataType { get; set; }

    }
    public class PELRIMEXParameters
    {
        public List<PELRIMEXParameter> Items { get; set; }
    }
    #endregion
    #region Query Parameter
    public class QueryParameterBindingModels
    {

    }
    /// <summary>
    /// Parameter as sent by the client. Unlike GetQueryParameterViewModel, it carries the entered
    /// Value and has no ParamType or ParamTypeLabel.
    /// </summary>
    public class GetQueryParameterBindingModel
    {        
        public int ParamSeq { get; set; }
        public string ParamLabel { get; set; }
        public string RealParamName { get; set; }
        public string ParamTip { get; set; }
        public bool IsRequired { get; set; }
        public string ParamDataType { get; set; }
        public string Value { get; set; }
    }
    public class QueryParameterViewModels
    {

    }
    /// <summary>
    /// Parameter definition sent to the client. It has no Value field, which only the binding
    /// counterpart carries.
    /// </summary>
    public class GetQueryParameterViewModel
    {
        public int ParamSeq { get; set; }
        public string ParamLabel { get; set; }
        public string RealParamName { get; set; }
        public string ParamTip { get; set; }
        public bool IsRequired { get; set; }
        public string ParamDataType { get; set; }
        public string ParamType { get; set; }
        public string ParamTypeLabel { get; set; }
    }
    #endregion
    #region Status
    public class StatusViewModels
    {

    }
    /// <summary>
    /// Paging envelope: Data holds one page of statuses, while TotalItems, ItemPerPage and
    /// CurrentPage describe the whole list around that page.
    /// </summary>
    public class GetStatusViewsModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        public List<GetStatusViewModel> Data { get; set; }
    }

    public class GetStatusViewModel
    {
        public int StatusId { get; set; }
        public string StatusDescription { get; set; }
    }
    #endregion
    #region Use Query
    public class UseQueryBindingModels
    {

    }
    /// <summary>
    /// Query detail as posted back. Params carries the binding form of each parameter, including
    /// its entered Value.
    /// </summary>
    public class GetUseQueryDetailBindingModel
    {
        public int SQLExecId { get; set; }
        public string SQLName { get; set; }
        public string ProcName { get; set; }
        public string QueryType { get; set; }
        public int QuickQueryTypeKey { get; set; }
        public string SQLComment { get; set; }
        public string SQLTip { get; set; }
        public List<GetQueryParameterBindingModel> Params { get; set; }
    }
    public class ExportQueryResultBindingModel
    {
        /// <summary>
        /// Export request whose constructor starts PELRIMEXParameters empty. The template can be
        /// named in ExcelTemplateToUse or supplied as raw bytes in ExcelTemplateToUseBase64, which
        /// is typed byte[].
        /// </summary>
        public ExportQueryResultBindingModel()
        {
            PELRIMEXParameters = new List<PELRIMEXParameter>();
        }
        public string FileType { get; set; }
        public string CommandName { get; set; }
        public List<PELRIMEXParameter> PELRIMEXParameters { get; set; }
        public int DatabaseId { get; set; }
        public int Id { get; set; }
        public string ExcelTemplateToUse { get; set; }
        public byte[] ExcelTemplateToUseBase64 { get; set; }
        public string SQLName { get; set; }
    }
    #endregion
    #region Use Query Views
    public class UseQueryViewModels
    {

    }
    public class GetUseQueriesViewModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        public List<GetUseQueryViewModel> Data { get; set; }
    }

    /// <summary>
    /// Listing row for one query. DatabaseId is nullable, so a row can have no database attached.
    /// </summary>
    public class GetUseQueryViewModel
    {
        public int SQLExecId { get; set; }
        public string SQLName { get; set; }
        public string ProcName { get; set; }
        public string QueryType { get; set; }
        public int QuickQueryTypeKey { get; set; }
        public string SQLComment { get; set; }
        public string SQLTip { get; set; }

        public int? DatabaseId { get; set; }
        public string DatabaseName { get; set; }
    }
    /// <summary>
    /// Full detail for one query, combining its definition with view status, template and export
    /// options, and the display form of its parameters.
    /// </summary>
    public class GetUseQueryDetailViewModel
    {
        public int SQLExecId { get; set; }
        public string SQLName { get; set; }
        public string ProcName { get; set; }
        public string QueryType { get; set; }
        public int QuickQueryTypeKey { get; set; }
        public string SQLComment { get; set; }
        public string SQLTip { get; set; }

        public string ViewStatus { get; set; }

        // Two level excel file continuous export
        public bool? TwoLevelExport { get; set; }
        public bool HasUploadedTemplate { get; set; }

        // Check if Excel Template being used by Query exists or not
        public bool? ExcelTemplateToUseExist { get; set; }

        public List<GetQueryParameterViewModel> Params { get; set; }
        public EpilogueBreakDownViewModel EpilogueBreakDown { get; set; }
        public bool ResultOptionEnabled { get; set; }
        public string DefaultExportFormat { get; set; }
        public int? DatabaseId { get; set; }
    }
    /// <summary>
    /// Rows are string-keyed dictionaries of dynamic values, so a result's columns need not be
    /// known in advance. TotalItems is kept as its own field beside the rows.
    /// </summary>
    public class UseQueryResultViewModel
    {
        public int TotalItems { get; set; }
        public List<Dictionary<string, dynamic>> Data { get; set; }
    }
    /// <summary>
    /// Exported file returned to the client as text in FileData, together with its name and type.
    /// </summary>
    public class ExportQueryResultViewModel
    {
        public string FileData { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
    }

    // Two level excel file continuous export
    #region Two Level Excel Export
    public class ExcelExportInfo
    {
        /// <summary>
        /// Excel export settings for one query: template, target worksheet, first data column and
        /// column mappings. The constructor starts ColumnList empty so mappings can be appended at
        /// once.
        /// </summary>
        public ExcelExportInfo()
        {
            ColumnList = new List<TwoLevelExportColumnInfo>();
        }
        public int SQLExecId { get; set; }
        public string ExcelTemplateToUse { get; set; }

        // Check if Excel Template being used by Query exists or not
        public bool ExcelTemplateToUseExist { get; set; }

        public string WorksheetToPopulate { get; set; }

        // Zero-based index. First column is zero.
        public int? FirstDataColumn { get; set; }
        public List<TwoLevelExportColumnInfo> ColumnList { get; set; }
    }

    /// <summary>
    /// Extends the Excel settings with a CollectionId. The base constructor still runs, so
    /// ColumnList starts empty here too.
    /// </summary>
    public class TwoLevelExportInfo : ExcelExportInfo
    {        
        public string CollectionId { get; set; }
    }

    public class TwoLevelExportColumnInfo
    {
        /// <summary>
        /// Maps one output column to a target column in the worksheet.
        /// </summary>
        public string ExcelColumn { get; set; }

        // Must be unique within one collection
        public string OutputColumnName { get; set; }

        // 2 = From the Result Detail
        // 3 = From the Single Input Result
        // Otherwise = From user inputted data
        public string CIROption { get; set; }
    }
    #endregion
    #endregion
}
