/*
 * Shared base for view-management repositories: every operation of the view-management interface
 * is declared abstract for a database-specific subclass, while the concrete helpers here only work
 * on strings and binding models and never touch a database. The naming helpers build strings.
 * TruncateViewName cuts a trailing word plus its separator, so "Sales view" with numberOfString 4
 * keeps the first 10 - 4 - 1 = 5 characters, "Sales"; a count larger than the name allows gives a
 * negative length and Substring throws. GetTechnicalName turns spaces into underscores, so "Sales
 * Data" on "My DB" becomes "vQQ_Sales_Data_My_DB". The validators throw an Exception with a
 * user-facing message on the first problem and otherwise return true, and ExtractSelectQuery pulls
 * the SELECT body out of a CREATE VIEW script.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using log4net;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Quartz.Util;

namespace WelveRio.Models.Repository
{
    public abstract class ManageViewRepositoryBase : IManageViewRepository
    {
        #region Implement IManageViewRepository
        /// <summary>
        /// Each interface member is left abstract here, so a concrete subclass must supply all of
        /// them while reusing the helpers below.
        /// </summary>
        public abstract BooleanViewModel ActivateView(UpdateViewStatusBindingModel model, string userId);
        public abstract DefineClauseDataTypeColumnViewModel CheckDefineClauseDataType(DefineClauseDataTypeColumnsBindingModel model, string userId);
        public abstract CloneCreatedViewViewModel CloneView(CloneCreatedViewBindingModel model, string userId);
        public abstract AddCreatedViewViewModel CreateBasicInformation(AddCreatedViewBindingModel model, string userId);
        public abstract CreateImportedViewViewModel CreateImportedView(ImportViewBindingModel model, string userId);
        public abstract Task<ExportTestViewResultViewModel> ExportTestViewResult(ExportTestViewResultBindingModel model, string userId, CancellationToken cancellationToken);
        public abstract GenerateCreatedViewViewModel GenerateView(GenerateCreatedViewBindingModel model, string userId);
        public abstract GetColumnsForTableDefineOnClauseViewModel GetColumnsForTableDefineClause(GetColumnForTableDefineOnClauseBindingModel model, string userId);
        public abstract GetCreatedViewDetailViewModel GetDetailCreatedView(int id, CommonPELRIMEXRequestModel model, string userId);
        public abstract GetImportedViewDetailViewModel GetDetailImportedView(int id, CommonPELRIMEXRequestModel model, string userId);
        public abstract ImportedViewInfoViewModel GetImportViewInfoFromUploadFile(ImportViewBindingModel model, string userId);
        public abstract GetViewsManageViewModel GetManageViews(QueryModel model, string userId);
        public abstract GetOnClauseRelationshipsViewModel GetOnClausesForTable(GetOnClauseBindingModel model, string userId);
        public abstract GetViewsToUseViewModel GetViewsToUse(CommonPELRIMEXRequestModel model, int sqlExecId, string userId);
        public abstract BooleanViewModel InactivateView(UpdateViewStatusBindingModel model, string userId);
        public abstract BooleanViewModel SaveAllView(UpdateViewStatusBindingModel model, string userId);
        public abstract Task<ViewResultViewModel> TestView(TestViewBindingModel model, string userId, CancellationToken cancellationToken);
        public abstract UpdateBasicInformationViewModel UpdateBasicInformation(UpdateCreatedViewBindingModel model, string userId);
        public abstract UpdateViewColumnsListViewModel UpdateColumnList(UpdateCreatedViewBindingModel model, string userId);
        public abstract UpdateViewConditionsListViewModel UpdateConditionList(UpdateCreatedViewBindingModel model, string userId);
        public abstract UpdateImportedViewViewModel UpdateImportedView(ImportViewBindingModel model, string userId);
        public abstract UpdateViewTablesListViewModel UpdateTableList(UpdateCreatedViewBindingModel model, string userId);
        public abstract BooleanViewModel UpdateViewStatus(UpdateViewStatusBindingModel model, string userId);
        public abstract BooleanViewModel VoidView(UpdateViewStatusBindingModel model, string userId);
        #endregion

        /// <summary>
        /// Truncate the name of view include: "view", "results", "query"
        /// </summary>
        /// <param name="viewName">The name of view need truncate</param>
        /// <param name="numberOfString">The number of words in VIEW NAME</param>
        /// <returns>SQL View Name</returns>
        public string TruncateViewName(string viewName, int numberOfString)
            => viewName.Substring(0, (viewName.Length - numberOfString - 1));

        /// <summary>
        /// Get SQL View Name by prefix: "vQQ_{viewName}_{databaseName}", which vew name and database name of import file.
        /// </summary>
        /// <param name="viewName">The name of view need truncate</param>
        /// <param name="databaseName">The name of database</param>
        /// <returns>SQL View Name</returns>
        public string GetTechnicalName(string viewName, string databaseName)
            => "vQQ_" + viewName.Replace(' ', '_') + "_" + databaseName.Replace(' ', '_');

        /// <summary>
        /// Validate list of columns is selected is ok
        /// </summary>
        /// <param name="model">list of columns is selected</param>
        /// <returns>True or False</returns>
        /// <exception cref="Exception">Error Message</exception>
        public bool ValidateColumnList(List<ViewColumnListBindingModel> model)
        {
            // Starts true and is cleared only if some row has DisplayOnOutput set; the check waits
            // until after the duplicate scan, so a duplicate error is reported before a
            // missing-output error, and an empty list ends with the missing-output error.
            var displayOutFieldZero = true;

            //Check no one is on screen
            var countOfZero = 0;

            /// view output = true
            if (model.Exists(c => c.DisplayOnOutput == true))
            {
                displayOutFieldZero = false;
            }
            //Check special cases
            foreach (var item in model)
            {
                // countOfZero is the index of the outer row and count the index of the inner row;
                // comparing them skips pairing a row with itself, so every other ordered pair is
                // checked, each clashing pair is met twice, and the first pair hit decides which
                // Excel column is reported.
                var count = 0;

                // current element
                string columnName = String.IsNullOrEmpty(item.ColumnName) ? "" : item.ColumnName.ToLower();
                // Names are lowered and null becomes empty, so matching ignores case and a missing
                // name equals another missing name.
                string newColumnName = String.IsNullOrEmpty(item.NewColumnName) ? "" : item.NewColumnName.ToLower();

                foreach (var listItem in model)
                {
                    // get element not same row.
                    if (countOfZero != count)
                    {
                        // element in loop each collect
                        string tableColumnName = String.IsNullOrEmpty(listItem.ColumnName) ? "" : listItem.ColumnName.ToLower();
                        // The inner row is normalised the same way as the outer row so the
                        // comparisons below are like for like.
                        string tableNewColumnName = String.IsNullOrEmpty(listItem.NewColumnName) ? "" : listItem.NewColumnName.ToLower();

                        //Column Name = Column Name
                        if (columnName.Equals(tableColumnName))
                        {
                            // Same source column and same alias, with two empty aliases counting
                            // as equal; e.g. two displayed rows with ColumnName "Amount" and
                            // "amount" and no new name fail here.
                            if (newColumnName.Equals(tableNewColumnName))
                            {
                                // A clash only matters when both rows appear on output; hidden
                                // rows may repeat names freely.
                                if (item.DisplayOnOutput && listItem.DisplayOnOutput)
                                {
                                    // The message shows the inner row's column name, or its new
                                    // name when the column name is empty, together with the inner
                                    // row's Excel column.
                                    throw new Exception($"View output field {(string.IsNullOrEmpty(listItem.ColumnName) ? listItem.NewColumnName : listItem.ColumnName)} is specified more than once. See Excel column: {listItem.ExcelColumn}");
                                }
                            }
                        }

                        //Column Name = New Column Name
                        if (newColumnName.Equals(tableColumnName))
                        {
                            // The outer row's alias equals the inner row's source column and the
                            // inner row is not renamed, so both would output under one name; e.g.
                            // outer Price renamed Total against an inner Total left as is.
                            if (string.IsNullOrEmpty(tableNewColumnName))
                            {
                                if (item.DisplayOnOutput && listItem.DisplayOnOutput)
                                {
                                    throw new Exception($"View output field {listItem.ColumnName} is specified more than once. See Excel column: {listItem.ExcelColumn}");
                                }
                            }
                        }

                        //only New Column Name
                        if (!string.IsNullOrEmpty(newColumnName))
                        {
                            // A non-empty alias clashes with either the inner alias or the inner
                            // source column; unlike the rule above it fires even when the inner
                            // row is renamed, e.g. alias Total against an inner row with column
                            // Total renamed Net.
                            if (newColumnName.Equals(tableNewColumnName) || newColumnName.Equals(tableColumnName))
                            {
                                if (item.DisplayOnOutput && listItem.DisplayOnOutput)
                                {
                                    throw new Exception($"View output field {item.NewColumnName} is specified more than once. See Excel column: {listItem.ExcelColumn}");
                                }
                            }

                        }
                    }
                    count++;
                }
                // Advances the outer index in step with the foreach so the self-skip above keeps
                // lining up with the current row.
                countOfZero++;
            }

            // Only reached when no displayed pair clashed, so this message appears only for lists
            // free of duplicates.
            if (displayOutFieldZero)
            {
                throw new Exception($"There is no column has display on output checked in column list. Please edit your view and try again.");
            }

            // Failures never return false; callers see either true or an exception whose text is
            // the error to show.
            return true;
        }

        /// <summary>
        /// Validate condition is added by user
        /// </summary>
        /// <param name="model">Condition is added by user </param>
        /// <returns>True or Flase</returns>
        /// <exception cref="Exception">Error Message</exception>
        public bool ValidateConditionList(ViewConditionListBindingModel model)
        {
            // The message names the chosen column, or the custom condition text when no column is
            // chosen.
            var tableColumnName = String.IsNullOrEmpty(model.ColumnName) ? model.CustomCondition : model.ColumnName;


            // Only FromValue is required; a whitespace-only value passes because just null or
            // empty is refused.
            if (string.IsNullOrEmpty(model.FromValue))
            {
                throw new Exception($"You must supply value for the selection {tableColumnName}. Your work cannot be saved or processed without it.");
            }

            return true;
        }

        /// <summary>
        /// Returns the SELECT part of a CREATE VIEW ... AS ... script, cut before the first
        /// semicolon or double dash, or at the end of the text.
        /// </summary>
        public string ExtractSelectQuery(string sql)
        {
            // Regex: phá»§ tá»« CREATE VIEW ... AS ... SELECT ... cho Ä‘áº¿n trÆ°á»›c dáº¥u ; hoáº·c --
            string pattern = @"(?i)CREATE\s+VIEW[\s\S]+?\s+AS\s+([\s\S]*?SELECT[\s\S]+?)(?=\s*;|\s*--|\s*$)";
            // The pattern is case-insensitive through (?i); with no Multiline option, $ means the
            // end of the whole text, and the lazy quantifiers stop at the earliest point the
            // lookahead accepts.
            var match = System.Text.RegularExpressions.Regex.Match(sql, pattern);
            if (match.Success)
            {
                // Group 1 starts after the first AS that has whitespace on both sides; e.g.
                // "CREATE VIEW v AS SELECT a FROM t; GO" yields "SELECT a FROM t".
                return match.Groups[1].Value.Trim();
            }

            // Text without the CREATE VIEW ... AS ... SELECT shape, such as a bare SELECT, gives
            // an empty string rather than null.
            return string.Empty;
        }
    }
}
