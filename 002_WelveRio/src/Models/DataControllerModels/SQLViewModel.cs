/*
 * Defines models for building SQL views from joined tables. They cover a table entry with its
 * alias, join columns and ON clause, requests for ON clause relationships and for a table's
 * columns, and the responses that return them. UpdateViewTablesListViewModel gathers a view's
 * controlling tables, dependent tables, selected tables, selected columns and conditions in one
 * object, with every list starting empty. GetOnClauseRelationshipViewModel builds each ON clause
 * text from its two column names.
 */
using WelveRio.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveRio.Models.DataControllerModels
{
    #region Binding Model
    public class ViewTableListBindingModels
    {

    }
    /// <summary>
    /// Table entry as posted back. IsControllingTable is nullable here, but non-nullable in
    /// GetViewTableListViewModel.
    /// </summary>
    public class ViewTableListBindingModel
    {
        // Table Id (SQLViewTableId, SQLViewId, TableAlias, CreatedBy, DateCreated, ChangedBy, DateLastChanged)
        public int SQLViewTableId { get; set; }
        public int SQLViewId { get; set; }

        /// <summary>
        /// Validation rejects aliases longer than 128 characters.
        /// </summary>
        [MaxLength(128)]
        public string TableAlias { get; set; }
        public string CreatedBy { get; set; }
        public DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public DateTime DateLastChanged { get; set; }

        // Table Data (TableId, TableName)
        public int TableId { get; set; }
        public string TableName { get; set; }
        public bool? IsControllingTable { get; set; }

        // Column Data (SQLViewTableColumnId, SQLViewTableId, ColumnId, CreatedBy, DateCreated, ChangedBy, DateLastChanged)        
        public List<ViewJoinColumnBindingModel> JoinColumn { get; set; }

        // Table ON Clause
        public string TableOnClause { get; set; }

        public int OrderIndex { get; set; }
    }
    /// <summary>
    /// Request for the join relationships between a target table and related tables, all given as
    /// strings, with a DatabaseId and a TableIndex.
    /// </summary>
    public class GetOnClauseBindingModel
    {
        public string RelatingTables { get; set; }
        public string RelatingAliases { get; set; }
        public string TargetTable { get; set; }
        public string TargetAlias { get; set; }
        public int DatabaseId { get; set; }
        public int TableIndex { get; set; }
    }
    /// <summary>
    /// Requests a table's columns for a given database. ItemIndex also appears in
    /// GetColumnsForTableDefineOnClauseViewModel.
    /// </summary>
    public class GetColumnForTableDefineOnClauseBindingModel
    {
        public string TableName { get; set; }
        public bool IsRightTable { get; set; }
        public int DatabaseId { get; set; }
        public int ItemIndex { get; set; }
    }
    #endregion

    #region View Model
    public class ViewTableListViewModels
    {

    }
    public class GetViewTablesListViewModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        public List<GetViewTableListViewModel> Data { get; set; }
    }
    public class GetViewTableListViewModel
    {
        public int SQLViewTableId { get; set; }
        public int SQLViewId { get; set; }
        public string TableAlias { get; set; }
        public string TableName { get; set; }
        public string CreatedBy { get; set; }
        public DateTime DateCreated { get; set; }
        public string ChangedBy { get; set; }
        public DateTime DateLastChanged { get; set; }
        public int TableId { get; set; }
        public bool IsControllingTable { get; set; }
        public List<GetViewJoinColumnViewModel> JoinColumn { get; set; }
        public List<GetOnClauseRelationshipViewModel> OnClauses { get; set; }
        public string TableOnClause { get; set; }
        public int OrderIndex { get; set; }
    }
    /// <summary>
    /// Response that carries TableIndex next to the clauses, the same field that
    /// GetOnClauseBindingModel sends.
    /// </summary>
    public class GetOnClauseRelationshipsViewModel
    {
        public List<GetOnClauseRelationshipViewModel> OnClauses { get; set; }
        public int TableIndex { get; set; }
    }

    public class GetOnClauseRelationshipViewModel
    {
        public string LeftColumn { get; set; }
        public string RightColumn { get; set; }
        public int OrdinalPosition { get; set; }
        /// <summary>
        /// Returns "" only when both columns are null or empty; otherwise it joins them with '='.
        /// So "a.Id" and "b.AId" give "a.Id=b.AId", and a missing right column gives "a.Id="
        /// because null concatenates as an empty string.
        /// </summary>
        public string OnClause
        {
            get
            {
                return (string.IsNullOrEmpty(this.LeftColumn) && string.IsNullOrEmpty(this.RightColumn)) ?
                    "" : this.LeftColumn + "=" + this.RightColumn;
            }
        }
    }
    public class GetColumnForTableDefineOnClauseViewModel
    {
        public string Column_Name { get; set; }
        public string Data_Type { get; set; }
    }
    /// <summary>
    /// Column list for one table. ItemIndex matches the field of the same name in
    /// GetColumnForTableDefineOnClauseBindingModel.
    /// </summary>
    public class GetColumnsForTableDefineOnClauseViewModel
    {
        public List<GetColumnForTableDefineOnClauseViewModel> Columns { get; set; }
        public int ItemIndex { get; set; }
    }

    public class UpdateViewTablesListViewModel
    {
        /// <summary>
        /// Initialises all five lists, so each is empty rather than null until it is filled.
        /// </summary>
        public UpdateViewTablesListViewModel()
        {
            ViewControllingTableList = new List<GetViewTableListViewModel>();
            ViewDependentTableList = new List<GetViewTableListViewModel>();
            ViewSelectedTablesList = new List<GetViewSelectedTableListViewModel>();
            ViewSelectedColumnsList = new List<GetViewColumnListViewModel>();
            ViewConditionsList = new List<GetViewConditionListViewModel>();
        }
        public List<GetViewTableListViewModel> ViewControllingTableList { get; set; }
        public List<GetViewTableListViewModel> ViewDependentTableList { get; set; }
        public List<GetViewSelectedTableListViewModel> ViewSelectedTablesList { get; set; }
        public List<GetViewColumnListViewModel> ViewSelectedColumnsList { get; set; }
        public List<GetViewConditionListViewModel> ViewConditionsList { get; set; }
        public string ViewStatus { get; set; }


    }
    #endregion
}
