/*
 * Builds SQL text from view-model objects: a PostgreSQL CREATE VIEW statement assembled from
 * selected columns, tables, joins and filter conditions, plus DROP statements and comment-header
 * segments for PostgreSQL views and MySQL procedures. GeneratePostgreSQLView is the main path. It
 * turns the selected columns into SELECT items, rewriting other columns' expressions that name an
 * output alias, then builds the FROM list with its joins, then turns each condition into a
 * parenthesized predicate, and finally joins the pieces under the header from
 * GeneratePostgreSQLCreatedViewSegment. Identifiers are wrapped with the model's LeftWrapper and
 * RightWrapper, and tables are qualified with SQLCatalog plus an _FDW suffix. The column pass
 * writes to Expression on the model's columns and the condition pass may set IsDataType, so the
 * caller's model comes back changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelveRio.Helpers
{
    public partial class GenerateHelper
    {
        public static string GenerateMySQLDroppedQuerySegment(Models.DataControllerModels.GetCreatedQueryDetailViewModel queryModel)
        {
            string dropQueryTemplate =
                "/* Delete procedure {0} */ \r\n DROP PROCEDURE IF EXISTS `eqquery`.`{1}`;\r\n";

            string finalDropQuery = string.Format(dropQueryTemplate, queryModel.ProcName.Replace("*/", "* /"),
                queryModel.ProcName.Replace("`", "``"));
            return finalDropQuery;
        }

        /// <summary>
        /// Builds the opening of a MySQL procedure script: a DELIMITER $$ line, a dashed comment
        /// header and the CREATE PROCEDURE line for ProcName in eqquery. The string ends right
        /// after that line, so whatever is appended to it forms the rest of the procedure.
        /// Placeholders map as {0} ProcName, {1} SQLName, {2} CreatedBy, {3} the current local time
        /// and {4} the current year. string.Format renders the time with the current culture, so
        /// that text depends on machine settings.
        /// </summary>
        private static string GenerateMySQLCreatedQuerySegment(
            Models.DataControllerModels.GetCreatedQueryDetailViewModel queryModel)
        {
            string querySegment =
                "DELIMITER $$ \r\n -- ===============================================\r\n-- Created or Updated by: {2}\r\n-- Created on: {3}\r\n-- QQ Name: {1}\r\n-- Copyright (c) {4} Example Software Inc. All rights reserved.\r\n-- ===============================================\r\nCREATE PROCEDURE `eqquery`.`{0}`\r\n";

            string formattedQuery = string.Format(querySegment, queryModel.ProcName, queryModel.SQLName,
                queryModel.CreatedBy, DateTime.Now, DateTime.Now.Year);

            return formattedQuery;
        }

        /// <summary>
        /// Builds the complete CREATE VIEW script for one view model in four passes (columns,
        /// tables and joins, conditions, assembly) and returns it as one string. Besides the return
        /// value, it changes the model: Expression on selected columns and IsDataType on conditions
        /// may be rewritten in place.
        /// </summary>
        public static string GeneratePostgreSQLView(Models.DataControllerModels.GetCreatedViewDetailViewModel viewModel)
        {
            // These lists collect SQL fragments that are joined at the end. They hold SELECT
            // items, FROM entries (base tables and join clauses share one list), ordinary WHERE
            // predicates, and predicates built from CustomCondition, which are applied in an outer
            // WHERE.
            List<string> ViewSelectedColumnsList = new List<string>();
            List<string> ViewControllingTableList = new List<string>();
            List<string> ViewConditionsList = new List<string>();
            List<string> CustomViewConditionsList = new List<string>();
            string generatedPostgreSQLQuery = "";

            // A counter is used instead of foreach because any expression rewrite resets it to -1,
            // which the loop increment turns into 0. The whole column list is then processed again
            // from the start, so the loop ends only once a full pass makes no rewrite.
            for (int cnt = 0; cnt < viewModel.ViewSelectedColumnsList.Count; cnt++)
            {
                var col = viewModel.ViewSelectedColumnsList[cnt];

                // Columns with DisplayOnOutput false add no SELECT item and trigger no rewrite.
                // Their Expression can still be rewritten when another column's alias appears in
                // it, because the inner scans cover every column.
                if (col.DisplayOnOutput)
                {
                    // Three kinds of output column are handled. A table column has ColumnName set;
                    // a computed column has no ColumnName but both NewColumnName and Expression; a
                    // blank placeholder has only NewColumnName. A column with neither ColumnName
                    // nor NewColumnName produces nothing.
                    if (!string.IsNullOrEmpty(col.ColumnName))
                    {
                        if (!string.IsNullOrEmpty(col.NewColumnName))
                        {
                            // A renamed table column may be referenced by its alias inside another
                            // column's Expression. PostgreSQL cannot use a SELECT alias within the
                            // same SELECT list, so such references are replaced with the qualified
                            // source column.
                            bool isReplace = false;
                            foreach (var item in viewModel.ViewSelectedColumnsList)
                                if (item.Expression != null)
                                {
                                    // The match needs the wrapped alias and rejects any expression
                                    // containing a dot, RightWrapper, the alias and RightWrapper.
                                    // An expression holding both forms is left untouched, since
                                    // both tests look at the whole string. Example with
                                    // double-quote wrappers, alias Total and source t.amount:
                                    // "Total" * 2 becomes "t"."amount" * 2.
                                    if (item.Expression.Contains(viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                                 col.NewColumnName +
                                                                 viewModel.ObjectWrapperCharacter.RightWrapper) &&
                                        !item.Expression.Contains("." + viewModel.ObjectWrapperCharacter.RightWrapper +
                                                                  col.NewColumnName +
                                                                  viewModel.ObjectWrapperCharacter.RightWrapper))
                                    {
                                        // string.Replace swaps every occurrence in the expression
                                        // at once. The result is stored back on the model object,
                                        // so it persists into the next pass and is visible to the
                                        // caller.
                                        item.Expression = item.Expression.Replace(
                                            viewModel.ObjectWrapperCharacter.LeftWrapper + col.NewColumnName +
                                            viewModel.ObjectWrapperCharacter.RightWrapper,
                                            viewModel.ObjectWrapperCharacter.LeftWrapper + col.TableAlias +
                                            viewModel.ObjectWrapperCharacter.RightWrapper + "." +
                                            viewModel.ObjectWrapperCharacter.LeftWrapper + col.ColumnName +
                                            viewModel.ObjectWrapperCharacter.RightWrapper);
                                        isReplace = true;
                                    }
                                }

                            // A computed column taken before this one still names the alias: start again.
                            if (isReplace)
                            {
                                // The value is -1 rather than 0 because the for-loop increment
                                // still runs after continue.
                                cnt = -1;
                                // Items emitted earlier in this pass were built before the
                                // rewrite, so they are discarded and rebuilt on the fresh pass.
                                ViewSelectedColumnsList.Clear();
                                continue;
                            }

                            // Example with double-quote wrappers: TableAlias t, ColumnName amount
                            // and NewColumnName Total give "t"."amount" AS "Total".
                            var SelectedColumnStatement = viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                          col.TableAlias +
                                                          viewModel.ObjectWrapperCharacter.RightWrapper + "." +
                                                          viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                          col.ColumnName + viewModel.ObjectWrapperCharacter.RightWrapper +
                                                          " AS " + viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                          col.NewColumnName +
                                                          viewModel.ObjectWrapperCharacter.RightWrapper;

                            ViewSelectedColumnsList.Add(SelectedColumnStatement);
                        }
                        else
                        {
                            // Without a new name, the item is just the qualified column, for
                            // example "t"."amount", and the view exposes it under the source
                            // column name.
                            var SelectedColumnStatement = viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                          col.TableAlias +
                                                          viewModel.ObjectWrapperCharacter.RightWrapper + "." +
                                                          viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                          col.ColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;

                            ViewSelectedColumnsList.Add(SelectedColumnStatement);
                        }
                    }
                    else if (!string.IsNullOrEmpty(col.NewColumnName))
                    {
                        // When another expression uses a computed column's alias, the alias is
                        // replaced by this column's own Expression in parentheses. The parentheses
                        // keep operator precedence: with Total defined as a + b, "Total" * 2
                        // becomes (a + b) * 2.
                        if (!string.IsNullOrEmpty(col.Expression))
                        {
                            bool isReplace = false;
                            // ReferenceEquals skips the column itself, so a computed expression is
                            // never substituted into itself.
                            foreach (var item in viewModel.ViewSelectedColumnsList)
                                if (item.Expression != null && !ReferenceEquals(item, col))
                                {
                                    if (item.Expression.Contains(viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                                 col.NewColumnName +
                                                                 viewModel.ObjectWrapperCharacter.RightWrapper) &&
                                        !item.Expression.Contains("." + viewModel.ObjectWrapperCharacter.RightWrapper +
                                                                  col.NewColumnName +
                                                                  viewModel.ObjectWrapperCharacter.RightWrapper))
                                    {
                                        item.Expression = item.Expression.Replace(
                                            viewModel.ObjectWrapperCharacter.LeftWrapper + col.NewColumnName +
                                            viewModel.ObjectWrapperCharacter.RightWrapper, "(" + col.Expression + ")");
                                        isReplace = true;
                                    }
                                }

                            // Unlike the first branch there is no continue here, but the else
                            // leaves nothing more to run, so resetting to -1 restarts the scan in
                            // the same way.
                            if (isReplace)
                            {
                                cnt = -1;
                                ViewSelectedColumnsList.Clear();
                            }
                            else
                            {
                                // Expression is inserted as written, for example a + b AS "Total";
                                // alias references inside it were expanded on earlier passes.
                                var SelectedColumnStatement = col.Expression + " AS " +
                                                              viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                              col.NewColumnName +
                                                              viewModel.ObjectWrapperCharacter.RightWrapper;

                                ViewSelectedColumnsList.Add(SelectedColumnStatement);
                            }
                        }
                        else
                        {
                            // A column with only a new name produces an empty-string literal.
                            // References to its alias in other expressions become '' so those
                            // expressions still parse.
                            bool isReplace = false;
                            foreach (var item in viewModel.ViewSelectedColumnsList)
                                if (item.Expression != null)
                                {
                                    if (item.Expression.Contains(viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                                 col.NewColumnName +
                                                                 viewModel.ObjectWrapperCharacter.RightWrapper) &&
                                        !item.Expression.Contains("." + viewModel.ObjectWrapperCharacter.RightWrapper +
                                                                  col.NewColumnName +
                                                                  viewModel.ObjectWrapperCharacter.RightWrapper))
                                    {
                                        item.Expression = item.Expression.Replace(
                                            viewModel.ObjectWrapperCharacter.LeftWrapper + col.NewColumnName +
                                            viewModel.ObjectWrapperCharacter.RightWrapper, "''");
                                        isReplace = true;
                                    }
                                }

                            if (isReplace)
                            {
                                cnt = -1;
                                ViewSelectedColumnsList.Clear();
                            }
                            else
                            {
                                // Example: NewColumnName Note yields '' AS "Note".
                                var SelectedColumnStatement = "'' AS " +
                                                              viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                              col.NewColumnName +
                                                              viewModel.ObjectWrapperCharacter.RightWrapper;

                                ViewSelectedColumnsList.Add(SelectedColumnStatement);
                            }
                        }
                    }
                }
            }

            // Every table, base or joined, is read through a schema named after SQLCatalog with
            // _FDW appended. With double-quote wrappers and catalog Sales, the prefix is
            // "Sales_FDW". (including the dot).
            var fromPartWrapper = viewModel.ObjectWrapperCharacter.LeftWrapper +
                                  viewModel.SQLCatalog + "_FDW" +
                                  viewModel.ObjectWrapperCharacter.RightWrapper + ".";
            // Base tables become "schema"."table" AS "alias" entries and are added before any join
            // clause.
            foreach (var tbl in viewModel.ViewControllingTableList)
            {
                var ViewControllingTableStatement = fromPartWrapper + viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                    tbl.TableName + viewModel.ObjectWrapperCharacter.RightWrapper +
                                                    " AS " + viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                    tbl.TableAlias + viewModel.ObjectWrapperCharacter.RightWrapper;
                ViewControllingTableList.Add(ViewControllingTableStatement);
            }

            // Each dependent table becomes one join clause, and its JoinColumn entries are
            // combined with AND into the ON condition.
            foreach (var tbl in viewModel.ViewDependentTableList)
            {
                // The statement starts empty so the first join column knows to write the join
                // header. A table with no JoinColumn entries still adds an empty string to the
                // FROM list.
                string ViewDependentTableStatement = "";
                foreach (var joins in tbl.JoinColumn)
                {
                    // Only the first join column's JoinType is used; JoinType on later entries is
                    // ignored.
                    if (string.IsNullOrEmpty(ViewDependentTableStatement))
                    {
                        // Example: JoinType LEFT JOIN, table orders and alias o give LEFT JOIN
                        // "Sales_FDW"."orders" AS "o" ON .
                        ViewDependentTableStatement = joins.JoinType + " " + fromPartWrapper +
                                                      viewModel.ObjectWrapperCharacter.LeftWrapper + tbl.TableName +
                                                      viewModel.ObjectWrapperCharacter.RightWrapper + " AS " +
                                                      viewModel.ObjectWrapperCharacter.LeftWrapper + tbl.TableAlias +
                                                      viewModel.ObjectWrapperCharacter.RightWrapper + " ON ";
                    }
                    else
                    {
                        ViewDependentTableStatement += " AND ";
                    }

                    // When both raw clause strings are present they are used as written; otherwise
                    // the equality is built from aliases and column names. For example o.cid to
                    // c.id gives "o"."cid"="c"."id", and a second pair appends AND
                    // "o"."region"="c"."region".
                    if (!string.IsNullOrEmpty(joins.LeftJoinClause) && !string.IsNullOrEmpty(joins.RightJoinClause))
                    {
                        ViewDependentTableStatement += joins.LeftJoinClause + "=" + joins.RightJoinClause;
                    }
                    else
                    {
                        ViewDependentTableStatement += viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                       joins.LeftTableAlias +
                                                       viewModel.ObjectWrapperCharacter.RightWrapper + "." +
                                                       viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                       joins.LeftColumnName +
                                                       viewModel.ObjectWrapperCharacter.RightWrapper + "=" +
                                                       viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                       joins.RightTableAlias +
                                                       viewModel.ObjectWrapperCharacter.RightWrapper + "." +
                                                       viewModel.ObjectWrapperCharacter.LeftWrapper +
                                                       joins.RightColumnName +
                                                       viewModel.ObjectWrapperCharacter.RightWrapper;
                    }
                }

                // Join clauses follow the base tables in the FROM text, in the order of
                // ViewDependentTableList.
                ViewControllingTableList.Add(ViewDependentTableStatement);
            }

            // Each condition yields one parenthesized predicate. The left operand is
            // CustomCondition when it is set, otherwise the qualified column. When function
            // arguments are present, the evaluated function template replaces that operand.
            foreach (var cnd in viewModel.ViewConditionsList)
            {
                // The trailing space separates the operand from ConditionTypeDesc in the branches
                // that concatenate them directly.
                string ViewConditionsListStatement = !string.IsNullOrEmpty(cnd.CustomCondition)
                    ? cnd.CustomCondition + " "
                    : viewModel.ObjectWrapperCharacter.LeftWrapper + cnd.TableAlias +
                      viewModel.ObjectWrapperCharacter.RightWrapper + "." +
                      viewModel.ObjectWrapperCharacter.LeftWrapper + cnd.ColumnName +
                      viewModel.ObjectWrapperCharacter.RightWrapper + " ";
                string preparedValue = "";

                // Function Arguments SyntaxTemplate
                var opt_start_text =
                    viewModel.ObjectWrapperCharacter.LeftWrapper; // "SyntaxTemplate Options -Start Wrapping Text Value
                var opt_end_text = viewModel.ObjectWrapperCharacter.RightWrapper; // "SyntaxTemplate Options -End Wrapping Text Value

                // Function arguments are processed with the same wrappers and substituted into
                // SyntaxTemplate. tmp_func_temp_eval stays empty when there are no arguments or
                // processing returns none.
                var FuncProcessedList = cnd.FunctionArgs?.Args != null
                    ? ProcessViewFunctionArguments(cnd.FunctionArgs.Args, opt_start_text, opt_end_text)
                    : new List<string>();
                var tmp_func_temp_eval =
                    (cnd.FunctionArgs != null && FuncProcessedList.Any())
                        ? ReplaceTemplateFunctionParamPlaceholders(cnd.FunctionArgs.SyntaxTemplate, FuncProcessedList)
                        : string.Empty;

                // A missing IsDataType is taken from NewColumnDataType in lower case and written
                // back to the condition, so the time-type checks below see it.
                if ((string.IsNullOrEmpty(cnd.IsDataType)) && (!string.IsNullOrEmpty(cnd.NewColumnDataType)))
                {
                    cnd.IsDataType = cnd.NewColumnDataType.ToLower();
                }

                // ConditionType is compared by exact, case-sensitive equality with each enum
                // member's description, in this order. Anything not matched falls to the final
                // else, which treats ConditionTypeDesc as a binary operator.
                if (cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListInclude)) ||
                    cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListExclude)))
                {
                    if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                    {
                        ViewConditionsListStatement = $"({tmp_func_temp_eval}{cnd.ConditionTypeDesc}({cnd.FromValue}))";
                    }
                    else
                    {
                        preparedValue = cnd.FromValue;
                        // FromValue goes inside the parentheses after the operator text, so it
                        // must already be a quoted, comma-separated list. Example: if
                        // ConditionTypeDesc is IN and FromValue is 'a','b', the result is
                        // ("t"."code" IN('a','b')).
                        ViewConditionsListStatement = "(" + ViewConditionsListStatement + cnd.ConditionTypeDesc + "(" +
                                                      preparedValue + "))";
                    }
                }
                else if (cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNullOrNotNull)))
                {
                    if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                    {
                        ViewConditionsListStatement =
                            $"({tmp_func_temp_eval}{cnd.ConditionTypeDesc} {cnd.FromValue})";
                    }
                    else
                    {
                        // The test text is ConditionTypeDesc, a space, then FromValue, all inside
                        // one pair of parentheses.
                        ViewConditionsListStatement = "(" + ViewConditionsListStatement + cnd.ConditionTypeDesc + " " +
                                                      cnd.FromValue + ")";
                    }
                }
                else if (cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.FromToRange)))
                {
                    // For time-typed columns, a range is rewritten on whole days. From and To must
                    // be MM/dd/yyyy, optionally wrapped in single quotes; ParseExact throws
                    // FormatException on any other shape. The lower bound is midnight of its day,
                    // and the upper bound is its day's midnight plus DateTimeRounding.
                    if (IsPostgreSqlTimeType(cnd.IsDataType))
                    {
                        DateTime dtimeFrom = DateTime.ParseExact(
                            cnd.FromValue.Trim('\'').Trim(),
                            "MM/dd/yyyy",
                            CultureInfo.InvariantCulture);

                        DateTime dtimeTo =
                            DateTime.ParseExact(cnd.ToValue.Trim('\'').Trim(), "MM/dd/yyyy",
                                CultureInfo.InvariantCulture);

                        // DateTimeRounding is parsed as a TimeSpan each time it is used, and a
                        // value TimeSpan.Parse rejects throws here. Adding it to Date moves the
                        // upper bound from midnight by that span.
                        TimeSpan ts = TimeSpan.Parse(DateTimeRounding);

                        DateTime updateDtimeTo = dtimeTo.Date + ts;

                        // The upper bound keeps milliseconds (.fff) and the lower bound omits
                        // them. Both are quoted so PostgreSQL reads them as timestamp literals.
                        string convertedFrom = dtimeFrom.ToString("yyyy-MM-dd HH:mm:ss");
                        string convertedTo = updateDtimeTo.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        
                        // With function arguments, the evaluated template is the compared value;
                        // otherwise the base operand is used.
                        if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                        {
                            ViewConditionsListStatement =
                                $"({tmp_func_temp_eval} BETWEEN '{convertedFrom}' AND '{convertedTo}')";
                        }
                        else
                        {
                            ViewConditionsListStatement =
                                $"({ViewConditionsListStatement} BETWEEN '{convertedFrom}' AND '{convertedTo}')";
                        }
                    }
                    else
                    {
                        // Non-time ranges insert From and To exactly as given, so text values must
                        // carry their own quotes. The base operand's trailing space separates it
                        // from BETWEEN.
                        if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                        {
                            ViewConditionsListStatement =
                                $"({tmp_func_temp_eval}BETWEEN {cnd.FromValue} AND {cnd.ToValue})";
                        }
                        else
                        {
                            ViewConditionsListStatement = "(" + ViewConditionsListStatement + "BETWEEN " +
                                                          cnd.FromValue + " AND " + cnd.ToValue + ")";
                        }
                    }
                }
                else if (cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.Contains)) ||
                         cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotContain)) ||
                         cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.BeginsWith)) ||
                         cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotBeginWith)) ||
                         cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.EndsWith)) ||
                         cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotEndWith)))
                {
                    
                    // For text-matching conditions, ConditionTypeDesc is a pattern.
                    // CleanConditionTypeView turns it into a clause where the literal word Value
                    // marks the place for the search text, and Replace puts FromValue at every
                    // occurrence of Value.
                    if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                    {
                        var extractClause = CleanConditionTypeView(cnd.ConditionTypeDesc);
                        var tmp_eval = extractClause.Replace("Value", cnd.FromValue);
                        ViewConditionsListStatement = $"({tmp_func_temp_eval}{tmp_eval})";
                    }
                    else
                    {
                        var extractClause = CleanConditionTypeView(cnd.ConditionTypeDesc);
                        var tmp_eval = extractClause.Replace("Value", cnd.FromValue);
                        ViewConditionsListStatement = $"({ViewConditionsListStatement}{tmp_eval})";
                    }
                }
                else if (cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsEqualTo)))
                {
                    // Equality on a time type becomes a whole-day BETWEEN. Both bounds come from
                    // FromValue: the lower at midnight and the upper at midnight plus
                    // DateTimeRounding. Any timestamp in that window matches, not only the exact
                    // midnight.
                    if (IsPostgreSqlTimeType(cnd.IsDataType))
                    {
                        DateTime dtimeFrom = DateTime.ParseExact(
                            cnd.FromValue.Trim('\'').Trim(),
                            "MM/dd/yyyy",
                            CultureInfo.InvariantCulture);
                        DateTime dtimeTo = DateTime.ParseExact(cnd.FromValue.Trim('\'').Trim(), "MM/dd/yyyy",
                            CultureInfo.InvariantCulture);

                        TimeSpan ts = TimeSpan.Parse(DateTimeRounding);
                        DateTime updateDtimeTo = dtimeTo.Date + ts;

                        string convertedFrom = dtimeFrom.ToString("yyyy-MM-dd HH:mm:ss");
                        string convertedTo = updateDtimeTo.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                        {
                            ViewConditionsListStatement =
                                $"({tmp_func_temp_eval} BETWEEN '{convertedFrom}' AND '{convertedTo}')";
                        }
                        else
                        {
                            ViewConditionsListStatement =
                                $"({ViewConditionsListStatement} BETWEEN '{convertedFrom}' AND '{convertedTo}')";
                        }

                    }
                    else
                    {
                        if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                        {
                            ViewConditionsListStatement =
                                $"({tmp_func_temp_eval}{cnd.ConditionTypeDesc}{cnd.FromValue})";
                        }
                        else
                        {
                            ViewConditionsListStatement = "(" + ViewConditionsListStatement +
                                                          cnd.ConditionTypeDesc + cnd.FromValue + ")";
                        }
                    }
                }
                else if (cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNotEqualTo)))
                {
                    // Inequality on a time type mirrors the equality case with NOT BETWEEN,
                    // excluding the same day window.
                    if (IsPostgreSqlTimeType(cnd.IsDataType))
                    {
                        DateTime dtimeFrom = DateTime.ParseExact(
                            cnd.FromValue.Trim('\'').Trim(),
                            "MM/dd/yyyy",
                            CultureInfo.InvariantCulture);
                        DateTime dtimeTo = DateTime.ParseExact(cnd.FromValue.Trim('\'').Trim(), "MM/dd/yyyy",
                            CultureInfo.InvariantCulture);

                        TimeSpan ts = TimeSpan.Parse(DateTimeRounding);
                        DateTime updateDtimeTo = dtimeTo.Date + ts;

                        string convertedFrom = dtimeFrom.ToString("yyyy-MM-dd HH:mm:ss");
                        string convertedTo = updateDtimeTo.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                        {
                            ViewConditionsListStatement =
                                $"({tmp_func_temp_eval} NOT BETWEEN '{convertedFrom}' AND '{convertedTo}')";
                        }
                        else
                        {
                            ViewConditionsListStatement =
                                $"({ViewConditionsListStatement} NOT BETWEEN '{convertedFrom}' AND '{convertedTo}')";
                        }
                    }
                    else
                    {
                        if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                        {
                            ViewConditionsListStatement =
                                $"({tmp_func_temp_eval}{cnd.ConditionTypeDesc}{cnd.FromValue})";
                        }
                        else
                        {
                            ViewConditionsListStatement = "(" + ViewConditionsListStatement +
                                                          cnd.ConditionTypeDesc + cnd.FromValue + ")";
                        }
                    }
                }
                else if (cnd.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType
                             .IsLessThanOrEqualTo)))
                {
                    // For less-than-or-equal on a time type, the bound is moved to the day's
                    // midnight plus DateTimeRounding, so rows later that day still pass.
                    // ConditionTypeDesc supplies the operator.
                    if (IsPostgreSqlTimeType(cnd.IsDataType))
                    {
                        DateTime dtimeFrom = DateTime.ParseExact(
                            cnd.FromValue.Trim('\'').Trim(),
                            "MM/dd/yyyy",
                            CultureInfo.InvariantCulture);
                        
                        TimeSpan ts = TimeSpan.Parse(DateTimeRounding);
                        DateTime updateDt = dtimeFrom.Date + ts;
                        
                        string convertedFrom = updateDt.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                        {
                            ViewConditionsListStatement =
                                $"({tmp_func_temp_eval} {cnd.ConditionTypeDesc} '{convertedFrom}')";
                        }
                        else
                        {
                            ViewConditionsListStatement =
                                $"({ViewConditionsListStatement} {cnd.ConditionTypeDesc} '{convertedFrom}')";
                        }
                    }
                    else
                    {
                        if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                        {
                            ViewConditionsListStatement =
                                $"({tmp_func_temp_eval}{cnd.ConditionTypeDesc}{cnd.FromValue})";
                        }
                        else
                        {
                            ViewConditionsListStatement = "(" + ViewConditionsListStatement +
                                                          cnd.ConditionTypeDesc + cnd.FromValue + ")";
                        }
                    }
                }
                else
                {
                    // Other comparisons on time types compare against midnight of the given day
                    // with no rounding, using ConditionTypeDesc as the operator.
                    if (IsPostgreSqlTimeType(cnd.IsDataType))
                    {
                        DateTime dtimeFrom = DateTime.ParseExact(
                            cnd.FromValue.Trim('\'').Trim(),
                            "MM/dd/yyyy",
                            CultureInfo.InvariantCulture);
  
                        string convertedFrom = dtimeFrom.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                        {
                            ViewConditionsListStatement =
                                $"({tmp_func_temp_eval} {cnd.ConditionTypeDesc} '{convertedFrom}')";
                        }
                        else
                        {
                            ViewConditionsListStatement =
                                $"({ViewConditionsListStatement} {cnd.ConditionTypeDesc} '{convertedFrom}')";
                        }
                    }
                    else
                    {
                        if ((cnd.FunctionArgs != null) && cnd.FunctionArgs.Args.Any())
                        {
                            ViewConditionsListStatement =
                                $"({tmp_func_temp_eval}{cnd.ConditionTypeDesc}{cnd.FromValue})";
                        }
                        else
                        {
                            // Operand, operator text and FromValue are concatenated with no spaces
                            // added. Example: if ConditionTypeDesc is > and FromValue is 5, the
                            // result is ("t"."qty" >5).
                            ViewConditionsListStatement = "(" + ViewConditionsListStatement +
                                                          cnd.ConditionTypeDesc + cnd.FromValue + ")";
                        }
                    }
                }

                // Predicates built from CustomCondition go to a separate list that is applied
                // outside the inner query.
                if (!string.IsNullOrEmpty(cnd.CustomCondition))
                {
                    CustomViewConditionsList.Add(ViewConditionsListStatement);
                }
                else
                {
                    ViewConditionsList.Add(ViewConditionsListStatement);
                }
            }

            // The header comes from the same model, so the view name and author it shows match
            // SQLName and CreatedBy.
            string createViewStatement = GeneratePostgreSQLCreatedViewSegment(viewModel);
            // SELECT items are separated by a comma and newline, FROM entries by a newline only,
            // and ordinary predicates by a newline and AND.
            string constructedSelectStatement = string.Join(",\r\n", ViewSelectedColumnsList);
            string constructedTableStatement = string.Join("\r\n", ViewControllingTableList);
            string constructedWhereStatement = string.Join("\r\nAND ", ViewConditionsList);

            // When custom predicates exist, the whole select becomes a subquery named TempTable
            // and the custom predicates filter its output. PostgreSQL's WHERE cannot see
            // SELECT-list aliases at the same level, so only the outer level can use the new
            // column names.
            if (CustomViewConditionsList.Count > 0)
            {
                string constructedCustomWhereStatement = string.Join("\r\nAND ", CustomViewConditionsList);

                if (ViewConditionsList.Count > 0)
                {
                    generatedPostgreSQLQuery = createViewStatement + "\r\nSELECT * FROM ( SELECT " +
                                               constructedSelectStatement + "\r\nFROM " +
                                               constructedTableStatement + "\r\nWHERE " + constructedWhereStatement +
                                               ") AS \"TempTable\" WHERE " + constructedCustomWhereStatement;
                }
                else
                {
                    generatedPostgreSQLQuery = createViewStatement + "\r\nSELECT * FROM ( SELECT " +
                                               constructedSelectStatement + "\r\nFROM " + constructedTableStatement +
                                               ") AS \"TempTable\" WHERE " + constructedCustomWhereStatement;
                }
            }
            else
            {
                // Without custom predicates, the SELECT is emitted directly. A WHERE is added only
                // when at least one ordinary predicate exists, so an empty condition list gives no
                // WHERE at all.
                if (ViewConditionsList.Count > 0)
                {
                    generatedPostgreSQLQuery = createViewStatement + "\r\nSELECT " + constructedSelectStatement +
                                               "\r\nFROM " + constructedTableStatement + "\r\nWHERE " +
                                               constructedWhereStatement;
                }
                else
                {
                    generatedPostgreSQLQuery = createViewStatement + "\r\nSELECT " + constructedSelectStatement +
                                               "\r\nFROM " + constructedTableStatement;
                }
            }

            return generatedPostgreSQLQuery;
        }

        public static string GeneratePostgreSQLDroppedViewSegment(
            Models.DataControllerModels.GetCreatedViewDetailViewModel viewModel)
        {
            string dropQueryTemplate =
                "/* Delete view {0} */ \r\n DROP VIEW IF EXISTS \"public\".\"{1}\";\r\n";

            string finalDropQuery = string.Format(dropQueryTemplate, viewModel.SQLName.Replace("*/", "* /"),
                viewModel.SQLName.Replace("\"", "\"\""));
            return finalDropQuery;
        }

        /// <summary>
        /// Returns the dashed comment header followed by CREATE VIEW "public"."SQLName" and AS,
        /// ending in a line break so the SELECT text appended by GeneratePostgreSQLView follows
        /// directly. Placeholders map as {0} SQLName, {1} ViewName, {2} CreatedBy, {3} the current
        /// local time in current-culture format and {4} the current year.
        /// </summary>
        public static string GeneratePostgreSQLCreatedViewSegment(
            Models.DataControllerModels.GetCreatedViewDetailViewModel viewModel)
        {
            string querySegment =
                "-- ===============================================\r\n-- Created or Updated by: {2}\r\n-- Created on: {3}\r\n-- View Name: {1}\r\n-- Copyright (c) {4} Example Software Inc. All rights reserved.\r\n-- ===============================================\r\nCREATE VIEW \"public\".\"{0}\"\r\n \r\nAS\r\n";

            string formattedQuery = string.Format(querySegment, viewModel.SQLName, viewModel.ViewName,
                viewModel.CreatedBy, DateTime.Now, DateTime.Now.Year);

            return formattedQuery;
        }
    }
}
