/*
 * Turns a view definition model into the T-SQL script that creates a SQL Server view.
 * GenerateMSSQLView first walks the selected output columns and inlines references to aliased or
 * computed columns into other columns' expressions. It then builds the FROM list from the
 * controlling and joined tables, and splits the conditions into plain and custom WHERE parts.
 * Finally it places the header from GenerateMSSQLCreatedViewSegment in front. The column pass
 * writes back to Expression on the model's column objects, so the call changes the model it is
 * given. GenerateMSSQLDroppedViewSegment separately produces a guarded DROP VIEW statement for the
 * same SQLName.
 */
using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveRio.Helpers
{
    public partial class GenerateHelper
    {
        /// <summary>
        /// Time of day added to a smalldatetime upper bound so that the whole final day is
        /// included; smalldatetime is stored to the minute, so 23:59 is its last value of a day.
        /// Only the function-argument branches use this constant, while the plain-column branches
        /// spell the same text inline.
        /// </summary>
        private const string SmallDateTimeRounding = " 23:59";
        /// <summary>
        /// Same role for datetime, whose values are stored in steps of about 3 milliseconds: .997
        /// is the last moment of a day it can hold, while .999 would round up to the next midnight.
        /// </summary>
        private const string DateTimeRounding = " 23:59:59.997";

        /// <summary>
        /// Returns the full CREATE VIEW script. Columns are processed first because their pass can
        /// rewrite the Expression values that later columns emit. Tables and conditions follow, and
        /// all pieces are joined with CRLF line breaks.
        /// </summary>
        public static string GenerateMSSQLView(GetCreatedViewDetailViewModel viewModel)
        { 
            var selectedColumns = new List<string>();
            var tablesList = new List<string>();
            // criteriaList feeds the inner WHERE on source columns; customCriteriaList holds
            // conditions built from CustomCondition, which are applied to an outer query over the
            // result.
            var criteriaList = new List<string>();
            var customCriteriaList = new List<string>();

            // An index loop rather than foreach, because the body sets i back to -1 to rescan from
            // the first column after any substitution into another column's expression.
            for (var i = 0; i < viewModel.ViewSelectedColumnsList.Count; i++)
            {
                var sColumn = viewModel.ViewSelectedColumnsList[i];

                // Hidden columns are skipped entirely: they produce no output, and their names are
                // never substituted into other expressions.
                if (!sColumn.DisplayOnOutput)
                    continue;

                // ColumnName set means a physical source column; otherwise the entry is a computed
                // or constant column that is emitted only when it has a NewColumnName, and entries
                // with neither produce nothing.
                if (!string.IsNullOrEmpty(sColumn.ColumnName))
                {
                    if (!string.IsNullOrEmpty(sColumn.NewColumnName))
                    {
                        var shouldRestart = false;
                        // Replace expression
                        foreach (var col in viewModel.ViewSelectedColumnsList)
                        {
                            if (col.Expression == null) continue;

                            // A reference counts only when the bracketed alias stands alone; one
                            // preceded by a dot is already qualified with a table alias, as in
                            // [t].[P], and is left untouched.
                            if (col.Expression.Contains(viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper) &&
                                !col.Expression.Contains("." + viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper)) // [TableName].[NewColumnName]
                            {
                                // With "[" and "]" as wrappers, column Price of table alias t
                                // renamed to P turns another column's Expression "[P]*2" into
                                // "[t].[Price]*2". This is needed because an output alias cannot
                                // be referenced by another expression in the same SELECT.
                                col.Expression = col.Expression.Replace(viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper, viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.TableAlias + "].[" + sColumn.ColumnName + viewModel.ObjectWrapperCharacter.RightWrapper);
                                shouldRestart = true;
                            }
                        }

                        // A substitution can change text already emitted for earlier columns, so
                        // the output list is cleared and i is set to -1, which the loop's i++
                        // turns into 0 for a full rescan.
                        if (shouldRestart)
                        {
                            i = -1;
                            selectedColumns.Clear();
                            continue;
                        }

                        // Columns whose IsDataType is exactly "text" are cast to NVARCHAR(MAX).
                        // The comparison is case-sensitive, so "TEXT" takes the plain path.
                        if (sColumn.IsDataType.Equals("text"))
                        {
                            var text = "CAST([" + sColumn.TableAlias + "].[" + sColumn.ColumnName + "]  AS NVARCHAR(MAX)) AS [" + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                            selectedColumns.Add(text);
                        }
                        else
                        {
                            // Only the outer brackets come from the wrapper characters; the
                            // separator between table alias and column is always written as "].[".
                            var text = viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.TableAlias + "].[" + sColumn.ColumnName + "] AS [" + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                            selectedColumns.Add(text);
                        }
                    }
                    else
                    {
                        if (sColumn.IsDataType.Equals("text"))
                        {
                            // The CAST form needs an explicit AS, because a cast expression has no
                            // column name of its own; the output keeps the source column name.
                            var text = "CAST([" + sColumn.TableAlias + "].[" + sColumn.ColumnName + "]  AS NVARCHAR(MAX)) AS [" + sColumn.ColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                            selectedColumns.Add(text);
                        }
                        else
                        {
                            // An unrenamed physical column is emitted as just [alias].[column], so
                            // the view exposes it under its source name.
                            var text = viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.TableAlias + "].[" + sColumn.ColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                            selectedColumns.Add(text);
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(sColumn.NewColumnName))
                    {
                        // Computed column: Expression is emitted under NewColumnName, and other
                        // expressions that refer to [NewColumnName] get it inlined in parentheses.
                        if (!string.IsNullOrEmpty(sColumn.Expression))
                        {
                            var shouldRestart = false;
                            // True when the expression refers to its own alias. In that case no
                            // substitution is made anywhere, so the expression is never expanded
                            // into itself on each rescan.
                            var reintroducesAlias = sColumn.Expression.Contains(viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper) &&
                                !sColumn.Expression.Contains("." + viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper);
                            // Replace expression
                            foreach (var col in viewModel.ViewSelectedColumnsList)
                            {
                                if (col.Expression == null || reintroducesAlias) continue;

                                if (col.Expression.Contains(viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper) &&
                                    !col.Expression.Contains("." + viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper)) // [TableName].[NewColumnName]
                                {
                                    // The parentheses keep operator precedence. With Total =
                                    // "[a].[x]+[a].[y]" and another expression "[Total]*2", the
                                    // result is "([a].[x]+[a].[y])*2" rather than a sum in which
                                    // only the last term is doubled.
                                    col.Expression = col.Expression.Replace(viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper, "(" + sColumn.Expression + ")");
                                    shouldRestart = true;
                                }
                            }

                            // Unlike the physical-column branch there is no continue here, but
                            // this is the last statement of the loop body, so the effect is the
                            // same rescan from index 0.
                            if (shouldRestart)
                            {
                                i = -1;
                                selectedColumns.Clear();
                            }
                            else
                            {
                                var text = sColumn.Expression + " AS [" + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                                selectedColumns.Add(text);
                            }
                        }
                        else
                        {
                            // Named column without an expression: it outputs an empty string
                            // literal under its name.
                            var shouldRestart = false;
                            // Replace expression
                            foreach (var col in viewModel.ViewSelectedColumnsList)
                            {
                                if (col.Expression == null) continue;

                                if (col.Expression.Contains(viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper) &&
                                    !col.Expression.Contains("." + viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper)) // [TableName].[NewColumnName]
                                {
                                    // Any other expression that refers to this name gets '' in its
                                    // place, for example "[Note]+[a].[x]" becomes "''+[a].[x]".
                                    col.Expression = col.Expression.Replace(viewModel.ObjectWrapperCharacter.LeftWrapper + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper, "''");
                                    shouldRestart = true;
                                }
                            }

                            if (shouldRestart)
                            {
                                i = -1;
                                selectedColumns.Clear();
                            }
                            else
                            {
                                var text = "'' AS [" + sColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                                selectedColumns.Add(text);
                            }
                        }
                    }
                }
            }

            // A fully qualified prefix shared by all tables; for example, catalog Sales and schema
            // dbo give [Sales].[dbo]. in front of each table name.
            var tablePrefix = viewModel.ObjectWrapperCharacter.LeftWrapper + viewModel.SQLCatalog + "].[" + viewModel.SQLSchema + "].";

            foreach (var colTable in viewModel.ViewControllingTableList)
            {
                // Each controlling table becomes "prefix[Table] AS [alias]". Entries are separated
                // only by the line breaks added when tablesList is joined.
                var text = tablePrefix + viewModel.ObjectWrapperCharacter.LeftWrapper + colTable.TableName + "] AS [" + colTable.TableAlias + viewModel.ObjectWrapperCharacter.RightWrapper;
                tablesList.Add(text);
            }

            // Each dependent table becomes a single join clause. The first join column writes
            // JoinType, the qualified table and ON, and each further one adds AND, so several join
            // columns form one compound ON condition. A table with no join columns adds an empty
            // entry.
            foreach (var colTable in viewModel.ViewDependentTableList)
            {
                var headerColTable = "";

                foreach (var colJoin in colTable.JoinColumn)
                {
                    if (string.IsNullOrEmpty(headerColTable))
                        headerColTable = colJoin.JoinType + " " + tablePrefix + viewModel.ObjectWrapperCharacter.LeftWrapper + colTable.TableName + "] AS [" + colTable.TableAlias + "] ON ";
                    else
                        headerColTable += " AND ";

                    // A hand-written pair of join clauses wins when both sides are given; if
                    // either side is empty, the condition is built from aliases and column names
                    // as [la].[lc]=[ra].[rc].
                    if (!string.IsNullOrEmpty(colJoin.LeftJoinClause) && !string.IsNullOrEmpty(colJoin.RightJoinClause))
                    {
                        headerColTable += colJoin.LeftJoinClause + "=" + colJoin.RightJoinClause;
                    }
                    else
                    {
                        headerColTable += viewModel.ObjectWrapperCharacter.LeftWrapper + colJoin.LeftTableAlias + "].[" + colJoin.LeftColumnName + "]=[" + colJoin.RightTableAlias + "].[" + colJoin.RightColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                    }

                }
                tablesList.Add(headerColTable);
            }

            foreach (var sCriteria in viewModel.ViewConditionsList)
            {
                // Left operand of the condition: the custom condition text when one is given,
                // otherwise the bracketed [alias].[column]. Both end with a space that the
                // branches below rely on.
                var headerText = !string.IsNullOrEmpty(sCriteria.CustomCondition) ? sCriteria.CustomCondition + " " : viewModel.ObjectWrapperCharacter.LeftWrapper + sCriteria.TableAlias + "].[" + sCriteria.ColumnName + "] ";
                
                var text = "";

                var leftWrapperChar = viewModel.ObjectWrapperCharacter.LeftWrapper;
                var rightWrapperChar = viewModel.ObjectWrapperCharacter.RightWrapper;

                // Arguments are rendered only when Args is present. functionSql stays empty
                // without them, and the branches that test Args then use headerText instead.
                var arguments = sCriteria.FunctionArgs?.Args != null ? 
                    ProcessFunctionArguments(sCriteria.FunctionArgs.Args, leftWrapperChar, rightWrapperChar)
                    : new List<string>();

                var functionSql = sCriteria.FunctionArgs != null && arguments.Any()
                    ? ReplaceTemplateFunctionParamPlaceholders(sCriteria.FunctionArgs.SyntaxTemplate, arguments)
                    : string.Empty;

                // Computed columns may carry only NewColumnDataType. It is lower-cased so that the
                // case-sensitive "datetime" and "smalldatetime" checks below can match.
                if (string.IsNullOrEmpty(sCriteria.IsDataType) && !string.IsNullOrEmpty(sCriteria.NewColumnDataType))
                {
                    sCriteria.IsDataType = sCriteria.NewColumnDataType.ToLower();
                }

                // Each ConditionType is compared with the description text of the enum members.
                // ConditionTypeDesc supplies the SQL operator text placed between the operand and
                // the value.
                if (sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListInclude)) ||
                    sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListExclude)))
                {
                    if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                    {
                        // FromValue is placed verbatim inside parentheses, so it must already be a
                        // comma-separated list of SQL literals.
                        text = string.Format("({0}{1}({2}))", functionSql, sCriteria.ConditionTypeDesc, sCriteria.FromValue);
                    }
                    else
                    {
                        var fromValue = sCriteria.FromValue;
                        text = "(" + headerText + sCriteria.ConditionTypeDesc + "(" + fromValue + "))";
                    }
                }
                else if (sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNullOrNotNull)))
                {
                    if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                    {
                        text = string.Format("({0}{1} {2})", functionSql, sCriteria.ConditionTypeDesc,
                            sCriteria.FromValue);
                    }
                    else
                    {
                        // FromValue is appended after a space, completing whatever operator text
                        // ConditionTypeDesc begins.
                        text = "(" + headerText + sCriteria.ConditionTypeDesc + " " + sCriteria.FromValue + ")";
                    }
                }
                else if (sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.FromToRange)))
                {
                    // Contains also matches "smalldatetime" and any other type name holding
                    // "datetime"; every such name except exactly "smalldatetime" gets the datetime
                    // suffix.
                    if (sCriteria.IsDataType.Contains("datetime"))
                    {
                        if (sCriteria.IsDataType.Equals("smalldatetime"))
                        {
                            if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                            {
                                text = string.Format("({0} BETWEEN {1} AND {2} + '{3}')", functionSql, sCriteria.FromValue, sCriteria.ToValue, SmallDateTimeRounding);
                            }
                            else
                            {
                                // ToValue is a quoted SQL date literal, so +' 23:59' concatenates
                                // the time onto the date text before SQL Server converts it. The
                                // upper bound becomes that date at 23:59, and rows from the whole
                                // last day fall inside BETWEEN.
                                text = "(" + headerText + "BETWEEN " + sCriteria.FromValue + " AND " + sCriteria.ToValue + "+' 23:59')";
                            }
                        }
                        else
                        {
                            if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                            {
                                text = string.Format("({0} BETWEEN {1} AND {2} + '{3}')", functionSql, sCriteria.FromValue, sCriteria.ToValue, DateTimeRounding);
                            }
                            else
                            {
                                text = "(" + headerText + "BETWEEN " + sCriteria.FromValue + " AND " + sCriteria.ToValue + "+' 23:59:59.997')";
                            }
                        }
                    }
                    else
                    {
                        if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                        {
                            text = string.Format("({0} BETWEEN {1} AND {2})", functionSql, sCriteria.FromValue, sCriteria.ToValue);
                        }
                        else
                        {
                            text = "(" + headerText + "BETWEEN " + sCriteria.FromValue + " AND " + sCriteria.ToValue + ")";
                        }
                    }
                }
                else if (sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.Contains)) ||
                         sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotContain)) ||
                         sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.BeginsWith)) ||
                         sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotBeginWith)) ||
                         sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.EndsWith)) ||
                         sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotEndWith)))
                {
                    if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                    {
                        // ConditionTypeDesc holds the word Value, and every occurrence of it is
                        // replaced by FromValue to build the match text. With a function, the
                        // result follows the function call after a space.
                        var fromValue = sCriteria.ConditionTypeDesc.Replace("Value", sCriteria.FromValue);
                        text = string.Format("({0} {1})", functionSql, fromValue);
                    }
                    else
                    {
                        var fromValue = sCriteria.ConditionTypeDesc.Replace("Value", sCriteria.FromValue);
                        text = "(" + headerText + fromValue + ")";
                    }
                }
                else if (sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsEqualTo)))
                {
                    if (sCriteria.IsDataType.Contains("datetime"))
                    {
                        if (sCriteria.IsDataType.Equals("smalldatetime"))
                        {
                            if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                            {
                                // Equality on a date column matches the whole day: FromValue
                                // serves as both bounds, and the upper one is pushed to the day's
                                // last moment.
                                text = string.Format("({0} BETWEEN {1} AND {2} + '{3}')", functionSql, sCriteria.FromValue, sCriteria.FromValue, SmallDateTimeRounding);
                            }
                            else
                            {
                                text = "(" + headerText + "BETWEEN " + sCriteria.FromValue + " AND " + sCriteria.FromValue + "+' 23:59')";
                            }
                        }
                        else
                        {
                            if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                            {
                                text = string.Format("({0} BETWEEN {1} AND {2} + '{3}')", functionSql, sCriteria.FromValue, sCriteria.FromValue, DateTimeRounding);
                            }
                            else
                            {
                                text = "(" + headerText + "BETWEEN " + sCriteria.FromValue + " AND " + sCriteria.FromValue + "+' 23:59:59.997')";
                            }
                        }
                    }
                    else
                    {
                        if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                        {
                            text = string.Format("({0}{1}{2})", functionSql, sCriteria.ConditionTypeDesc, sCriteria.FromValue);
                        }
                        else
                        {
                            text = "(" + headerText + sCriteria.ConditionTypeDesc + sCriteria.FromValue + ")";
                        }
                    }
                }
                else if (sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNotEqualTo)))
                {
                    if (sCriteria.IsDataType.Contains("datetime"))
                    {
                        if (sCriteria.IsDataType.Equals("smalldatetime"))
                        {
                            if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                            {
                                // Inequality is the complement: NOT BETWEEN over the same
                                // whole-day range.
                                text = string.Format("({0} NOT BETWEEN {1} AND {2} + '{3}')", functionSql, sCriteria.FromValue, sCriteria.FromValue, SmallDateTimeRounding);
                            }
                            else
                            {
                                text = "(" + headerText + "NOT BETWEEN " + sCriteria.FromValue + " AND " + sCriteria.FromValue + "+' 23:59')";
                            }
                        }
                        else
                        {
                            if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                            {
                                text = string.Format("({0} NOT BETWEEN {1} AND {2} + '{3}')", functionSql, sCriteria.FromValue, sCriteria.FromValue, DateTimeRounding);
                            }
                            else
                            {
                                text = "(" + headerText + "NOT BETWEEN " + sCriteria.FromValue + " AND " + sCriteria.FromValue + "+' 23:59:59.997')";
                            }
                        }
                    }
                    else
                    {
                        if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                        {
                            text = string.Format("({0} {1} {2})", functionSql, sCriteria.ConditionTypeDesc, sCriteria.FromValue);
                        }
                        else
                        {
                            text = "(" + headerText + sCriteria.ConditionTypeDesc + sCriteria.FromValue + ")";
                        }
                    }
                }
                else if (sCriteria.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsLessThanOrEqualTo)))
                {
                    // Add time for DateTime DataType So that the Date picked by user is also included
                    if (sCriteria.IsDataType.Contains("datetime"))
                    {
                        if (sCriteria.IsDataType.Equals("smalldatetime"))
                        {
                            if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                            {
                                text = string.Format("({0} {1} {2} + '{3}')", functionSql, sCriteria.ConditionTypeDesc, sCriteria.FromValue, SmallDateTimeRounding);
                            }
                            else
                            {
                                text = "(" + headerText + sCriteria.ConditionTypeDesc + sCriteria.FromValue + "+' 23:59')";
                            }
                        }
                        else
                        {
                            if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                            {
                                text = string.Format("({0} {1} {2} + '{3}')", functionSql, sCriteria.ConditionTypeDesc, sCriteria.FromValue, DateTimeRounding);
                            }
                            else
                            {
                                text = "(" + headerText + sCriteria.ConditionTypeDesc + sCriteria.FromValue + "+' 23:59:59.997')";
                            }
                        }
                    }
                    else
                    {
                        if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                        {
                            text = string.Format("({0} {1} {2})", functionSql, sCriteria.ConditionTypeDesc, sCriteria.FromValue);
                        }
                        else
                        {
                            text = "(" + headerText + sCriteria.ConditionTypeDesc + sCriteria.FromValue + ")";
                        }
                    }
                }
                else
                {
                    // Any other condition type takes the simple form of operand, ConditionTypeDesc
                    // and FromValue, with no date adjustment.
                    if (sCriteria.FunctionArgs != null && sCriteria.FunctionArgs.Args.Any())
                    {
                        text = string.Format("({0} {1} {2})", functionSql, sCriteria.ConditionTypeDesc, sCriteria.FromValue);
                    }
                    else
                    {
                        text = "(" + headerText + sCriteria.ConditionTypeDesc + sCriteria.FromValue + ")";
                    }
                }

                // Conditions written with CustomCondition are kept apart because they filter the
                // outer query's result, not the source tables.
                if (!string.IsNullOrEmpty(sCriteria.CustomCondition))
                    customCriteriaList.Add(text);
                else
                    criteriaList.Add(text);
            }

            var text1 = "";
            // The header comment block and the CREATE VIEW ... AS line go before the query text.
            var filecontent = GenerateMSSQLCreatedViewSegment(viewModel);
            // Separators differ by part: columns by comma and CRLF, tables by CRLF only, and
            // conditions by CRLF followed by AND.
            var selectedColumnsString = string.Join(",\r\n", selectedColumns);
            var tablesString = string.Join("\r\n", tablesList);
            var criteriaString = string.Join("\r\nAND ", criteriaList);

            // With custom conditions, the inner SELECT becomes a derived table named [TempTable],
            // and the custom conditions filter it in an outer WHERE. There the output column
            // names, including NewColumnName aliases, are visible, which the inner WHERE cannot
            // see.
            if (customCriteriaList.Count > 0)
            {
                var customCriteriaString = string.Join("\r\nAND ", customCriteriaList);
                if (criteriaList.Count > 0)
                {
                    text1 = filecontent + "\r\nSELECT * FROM ( SELECT " + selectedColumnsString + "\r\nFROM " + tablesString +
                            "\r\nWHERE " + criteriaString + ") AS [TempTable] WHERE " + customCriteriaString;
                }
                else
                {
                    text1 = filecontent + "\r\nSELECT * FROM ( SELECT " + selectedColumnsString + "\r\nFROM " + tablesString +
                            ") AS [TempTable] WHERE " + customCriteriaString;
                }
            }
            else
            {
                // Without custom conditions a single SELECT is emitted, with a WHERE only when
                // there are column conditions. An empty column list still yields "SELECT" followed
                // directly by the FROM line.
                if (criteriaList.Count > 0)
                {
                    text1 = filecontent + "\r\nSELECT " + selectedColumnsString + "\r\nFROM " + tablesString + "\r\nWHERE " +
                            criteriaString;
                }
                else
                {
                    text1 = filecontent + "\r\nSELECT " + selectedColumnsString + "\r\nFROM " + tablesString;
                }
            }

            return text1;
        }

        /// <summary>
        /// Builds an IF EXISTS check on sys.views followed by DROP VIEW. Both are fixed to schema
        /// dbo, independent of the SQLSchema used for source tables.
        /// </summary>
        public static string GenerateMSSQLDroppedViewSegment(GetCreatedViewDetailViewModel viewModel)
        {
            var content = "/* Delete view {0} */ \r\nIF  EXISTS (SELECT * FROM sys.views WHERE object_id = OBJECT_ID(N'[dbo].[{1}]')) \r\n";
            content += "DROP VIEW [dbo].[{0}]\r\n";

            // {1} sits inside the N'...' literal passed to OBJECT_ID, so single quotes are doubled
            // there, and a name A'B becomes N'[dbo].[A''B]'. {0} is used as is in the comment and
            // in the bracketed DROP name.
            return string.Format(content, viewModel.SQLName, viewModel.SQLName.Replace("'", "''"));
        }

        /// <summary>
        /// The header records ViewName, ChangedBy and the local time from DateTime.Now, then opens
        /// CREATE VIEW [dbo].[SQLName] with AS on its own line. GenerateMSSQLView appends the
        /// SELECT directly after it.
        /// </summary>
        public static string GenerateMSSQLCreatedViewSegment(GetCreatedViewDetailViewModel viewModel)
        {
            var content = "-- ===============================================\r\n-- Created or Updated by: {2}\r\n-- Created on: {3}\r\n-- View Name: {1}\r\n-- Copyright (c) {4} Sample Vendor Inc. All rights reserved.\r\n-- ===============================================\r\n";
            content += "CREATE VIEW [dbo].[{0}]\r\n \r\nAS\r\n";

            // The placeholders are not in template order: {0} is the SQL name used in CREATE VIEW,
            // {1} the display ViewName in the comment, and {4} the current year. DateTime.Now is
            // formatted with the current culture's default format.
            return string.Format(content, viewModel.SQLName, viewModel.ViewName, viewModel.ChangedBy, DateTime.Now,
                DateTime.Now.Year);
        }
    }
}
