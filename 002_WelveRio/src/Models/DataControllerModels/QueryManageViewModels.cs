/*
 * Models for managing created queries: a paged list of query summaries, and the full detail of one
 * query with its SQL segments, pivot and export-template settings and six related lists. Small
 * results cover add, clone, update and script generation. The detail model derives two values on
 * read: HasFormattedTemplate from ExcelTemplateToUse, and ObjectWrapperCharacter from
 * Utility.GetObjectWrapperChar().
 */
using WelveRio.Helpers;
using System;
using System.Collections.Generic;

namespace WelveRio.Models.DataControllerModels
{
    public class QueryManageViewModels
    {

    }

    /// <summary>
    /// Uses the same paging shape as the user and role lists, with TotalItems and CurrentPage set
    /// independently of Data.
    /// </summary>
    public class GetQueriesManageViewModel
    {
        public int TotalItems { get; set; }

        public int ItemPerPage { get; set; }

        public int CurrentPage { get; set; }

        public List<GetQueryManageViewModel> Data { get; set; }

    }

    public class GetQueryManageViewModel
    {
        public int SQLExecId { get; set; }

        public string SQLName { get; set; }

        public string ProcName { get; set; }

        public string FromObjectName { get; set; }

        public string QueryType { get; set; }

        public int QuickQueryTypeKey { get; set; }

        /// <summary>
        /// StatusId is a plain int here but int? in GetCreatedQueryDetailViewModel, so copying it
        /// from the detail model needs a value for the null case, e.g. StatusId ?? 0.
        /// </summary>
        public int StatusId { get; set; }

        public string QueryStatus { get; set; }

        public string ViewStatus { get; set; }

        public int SQLViewId { get; set; }

        public bool IsCreatedView { get; set; }

        public string SQLTip { get; set; }
    }

    public class AddCreatedQueryViewModel
    {
        public int SQLExecId { get; set; }
    }

    public class GetCreatedQueryDetailViewModel
    {
        /// <summary>
        /// Starts all six related lists empty, so a detail built without input can be serialized or
        /// appended to without null checks.
        /// </summary>
        public GetCreatedQueryDetailViewModel()
        {
            this.ViewColumnsList = new List<GetQueryViewColumnViewModel>();
            this.QuerySelectedColumnsList = new List<GetQuerySelectedColumnListViewModel>();
            this.QueryConditionsList = new List<GetQueryConditionListViewModel>();
            this.QueryParametersList = new List<GetQueryParameterListViewModel>();
            this.QuerySortsByList = new List<GetQuerySortByListViewModel>();
            this.QueryParametersExecList = new List<GetQueryParameterExecListViewModel>();
        }

        public int SQLExecId { get; set; }

        public string SQLName { get; set; }

        public string ProcName { get; set; }

        public string SourceServerName { get; set; }

        public string SQLCatalog { get; set; }

        public string SQLSchema { get; set; }

        public string FromObjectName { get; set; }

        public int SQLViewId { get; set; }

        public bool IsCreatedView { get; set; }

        public string SQLComment { get; set; }

        public string SQLTip { get; set; }

        public int QuickQueryTypeKey { get; set; }

        public int SQLTypeKey { get; set; }

        public int AppId { get; set; }

        /// <summary>
        /// FnId and StatusId are nullable, so an absent value stays null rather than 0.
        /// </summary>
        public int? FnId { get; set; }

        public int? StatusId { get; set; }

        public string CreatedBy { get; set; }

        public DateTime DateCreated { get; set; }

        public string ChangedBy { get; set; }

        public DateTime DateLastChanged { get; set; }

        public bool HasGrouping { get; set; }

        /// <summary>
        /// The statement segments from DropStatement through Epilogue are held as separate strings;
        /// nothing in this class joins them or checks their order.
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


        public string QueryStatus { get; set; }

        public string ViewStatus { get; set; }
        /// <summary>
        /// HasPivot is bool?, so it has three states: null, false and true. Code that treats it as
        /// a bool must decide what null means, e.g. HasPivot == true is false for null.
        /// TwoLevelExport and FirstDataColumn are nullable in the same way.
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

        /// <summary>
        /// Computed on every read: null or "" in ExcelTemplateToUse gives false, and any other
        /// string, even " ", gives true. The empty setter discards whatever is assigned, so a
        /// deserializer writing true here leaves the result unchanged.
        /// </summary>
        public bool HasFormattedTemplate
        {
            get { return !string.IsNullOrEmpty(ExcelTemplateToUse); }
            set { }
        }

        public bool ResultOptionEnabled { get; set; }
        public string DefaultExportFormat { get; set; }


        public List<GetQueryViewColumnViewModel> ViewColumnsList { get; set; }

        public List<GetQuerySelectedColumnListViewModel> QuerySelectedColumnsList { get; set; }

        public List<GetQueryConditionListViewModel> QueryConditionsList { get; set; }

        public List<GetQueryParameterListViewModel> QueryParametersList { get; set; }

        public List<GetQuerySortByListViewModel> QuerySortsByList { get; set; }

        public List<GetQueryParameterExecListViewModel> QueryParametersExecList { get; set; }

        /// <summary>
        /// Has no setter and calls Utility.GetObjectWrapperChar() on each read. Serializing the
        /// model writes whatever that call returns at that moment, and input data can't set it.
        /// </summary>
        public GetObjectWrapperCharacter ObjectWrapperCharacter
        {
            get { return Utility.GetObjectWrapperChar(); }
        }


        /// <summary>
        /// Stays null unless set, because the constructor doesn't create it, unlike the six lists.
        /// </summary>
        public EpilogueBreakDownViewModel EpilogueBreakDown { get; set; }
    }

    public class UpdateQueryBasicInformationViewModel
    {
        public bool IsSuccess { get; set; }

        public string QueryStatus { get; set; }
    }

    /// <summary>
    /// Has the same members as UpdateQueryBasicInformationViewModel but is a separate type, so one
    /// can't be assigned to the other.
    /// </summary>
    public class UpdateQueryEpilogueViewModel
    {
        public bool IsSuccess { get; set; }

        public string QueryStatus { get; set; }
    }

    public class QueryViewToUseViewModel
    {
        public List<GetQueryViewColumnViewModel> ViewColumnsList { get; set; }
    }

    public class CloneCreatedQueryViewModel
    {
        public int SQLExecId { get; set; }
    }

    public class GenerateCreatedQueryViewModel
    {
        public string Script { get; set; }

        public bool IsSuccess { get; set; }
    }

    /// <summary>
    /// Each URL has a matching IsValid flag; the flags are set separately, and nothing here checks
    /// them against the URL strings.
    /// </summary>
    public class EpilogueBreakDownViewModel
    {
        public bool IsOpenApplicationPage { get; set; }

        public string ApplicationURL { get; set; }

        public bool IsValidApplicationURL { get; set; }
        
        public string ApplicationURLFallback { get; set; }

        public bool IsValidApplicationURLFallback { get; set; }


        public string PageName { get; set; }

        public string RecordSource { get; set; }

        public string PrimaryKeyName { get; set; }
    }
}
