/*
 * Builds SQL script text as strings. Three small helpers emit SQL Server fragments for a stored
 * procedure: a guarded DROP, a header comment with CREATE PROCEDURE, and an ADD SIGNATURE
 * statement. GenerateMySQLView assembles a full MySQL CREATE VIEW from a view model. It first
 * rewrites column expressions so that no expression refers to another output alias. It then builds
 * the SELECT list, the FROM/JOIN lines and the WHERE conditions, and prepends the header from
 * GenerateMySQLCreatedViewSegment. It changes the passed model as it works, rewriting column
 * Expression values and filling empty IsDataType values, so calling it twice on one model starts
 * from the rewritten state.
 */
using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace WelveRio.Helpers
{
    public partial class GenerateHelper
    {
        /// <summary>
        /// Returns a guarded DROP PROCEDURE for ProcName. The IF EXISTS test looks in sys.objects
        /// for a procedure of type P or PC. Placeholder {1} sits inside the N'...' literal, so it
        /// gets the name with each single quote doubled. Placeholder {0} appears in the comment and
        /// inside the [dbo].[...] brackets, and gets the name as given.
        /// </summary>
        public static string GenerateMSSQLDroppedQuerySegment(GetCreatedQueryDetailViewModel queryModel)
        {
            string segment = "/* Delete procedure {0} */ \r\n" +
                             "IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[{1}]') AND type in(N'P', N'PC')) \r\n" +
                             "DROP PROCEDURE [dbo].[{0}]\r\n";
            return String.Format(segment, queryModel.ProcName, queryModel.ProcName.Replace("'", "''"));
        }

        /// <summary>
        /// Returns the header comment block and the opening CREATE PROCEDURE line; the caller is
        /// expected to append the procedure body. Placeholders map as {0} ProcName, {1} SQLName,
        /// {2} ChangedBy, {3} the current local time and {4} the current year, all filled in at the
        /// moment of the call.
        /// </summary>
        private static string GenerateMSSQLCreatedQuerySegment(GetCreatedQueryDetailViewModel queryModel)
        {
            string segment = "-- ===============================================\r\n" +
                             "-- Created or Updated by: {2}\r\n" +
                             "-- Created on: {3}\r\n" +
                             "-- QQ Name: {1}\r\n" +
                             "-- Copyright (c) {4} Seldaren LLC. All rights reserved.\r\n" +
                             "-- ===============================================\r\n" +
                             "CREATE PROCEDURE [dbo].[{0}]\r\n";
            return String.Format(segment, queryModel.ProcName, queryModel.SQLName, queryModel.ChangedBy, DateTime.Now, DateTime.Now.Year);
        }

        public static string GenerateMSSQLCertificateQuerySegment(GetCreatedQueryDetailViewModel queryModel)
        {
            // Reads the password used for the signing clause from the application settings through
            // AppSettingsHelper.
            string signingPassword =  AppSettingsHelper.GetSetting(AppSettingKey.Cert_SigningPassword) ?? "CHANGE_ME_SIGNING_PASSWORD" ;
            string segment = "\r\nADD SIGNATURE TO [{0}] BY CERTIFICATE QQCrossDbCertificate \r\n" +
                             "WITH PASSWORD = N'{1}'";
            // The password goes inside an N'...' literal, so each single quote in it is doubled. A
            // value of ab'c comes out as N'ab''c'. The procedure name in {0} is inserted as given.
            return String.Format(segment,queryModel.ProcName, signingPassword.Replace("'", "''"));
        }

        public static string GenerateMySQLView(GetCreatedViewDetailViewModel viewModel)
        {
            // Collectors for the query parts. ColumnsList becomes the SELECT list and TableList
            // the FROM/JOIN lines. WhereList holds plain conditions. CustomFilterWhereList holds
            // conditions that have CustomCondition text; those are applied outside a derived
            // table.
            List<string> ColumnsList = new List<String>() ;
            List<string> TableList = new List<String>();
            List<string> WhereList = new List<String>();
            List<string> CustomFilterWhereList = new List<string>();

            // The loop uses an index, not foreach, because a rewrite sets j to -1 and the loop
            // increment then restarts the scan at 0 with an empty ColumnsList.
            for (int j = 0; j < (viewModel.ViewSelectedColumnsList.Count); j++)
            {
                GetViewColumnListViewModel queryViewColumn = viewModel.ViewSelectedColumnsList[j];
                // Columns whose DisplayOnOutput is not true add nothing to the SELECT list, and
                // their aliases are never inlined. Their Expression can still be rewritten by the
                // scans run for other columns.
                if (queryViewColumn.DisplayOnOutput == true)
                {
                    // Three cases, chosen by which of ColumnName and NewColumnName are present.
                    // Both present means a renamed table column. Only ColumnName means a plain
                    // table column. Only NewColumnName means a computed column. A column with
                    // neither is skipped.
                    if (!String.IsNullOrEmpty(queryViewColumn.ColumnName) && !String.IsNullOrEmpty(queryViewColumn.NewColumnName))
                    {
                        bool refreshLoop = false;
                        // Scans every selected column, including this one, for an expression that
                        // uses this column's output alias wrapped in the wrapper characters.
                        // Inside a view, an output alias cannot be referenced by another
                        // expression in the same SELECT.
                        foreach (GetViewColumnListViewModel viewColumn in viewModel.ViewSelectedColumnsList)
                        {
                            if (viewColumn.Expression != null)
                            {
                                // The rewrite happens only when the expression contains
                                // LeftWrapper+alias+RightWrapper and does not contain a dot
                                // followed by RightWrapper+alias+RightWrapper.
                                if (viewColumn.Expression.Contains(viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper) &&
                                    !viewColumn.Expression.Contains("." + viewModel.ObjectWrapperCharacter.RightWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper))
                                {
                                    // Replaces the alias with the real qualified column. With
                                    // backticks, TableAlias a, ColumnName id and NewColumnName
                                    // UserId, the expression `UserId` * 2 becomes `a`.`id` * 2.
                                    viewColumn.Expression = viewColumn.Expression.Replace(viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper, viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.TableAlias + viewModel.ObjectWrapperCharacter.RightWrapper + "." + viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.ColumnName + viewModel.ObjectWrapperCharacter.RightWrapper);
                                    refreshLoop = true;
                                }
                            }
                        }
                        // A computed column taken before this one still names the alias: start again.
                        if (refreshLoop)
                        {
                            // Setting j to -1 makes the next iteration start at index 0. The
                            // collected columns are dropped so that no entry is added twice.
                            j = -1;
                            ColumnsList.Clear();
                            continue;
                        }
                        // Emits `alias`.`column` AS `newname` using the model's wrapper
                        // characters. With a, id and UserId this gives `a`.`id` AS `UserId`.
                        string enumerateColumn = viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.TableAlias + viewModel.ObjectWrapperCharacter.RightWrapper + "." + viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.ColumnName + viewModel.ObjectWrapperCharacter.RightWrapper + " AS " + viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                        ColumnsList.Add(enumerateColumn);
                    }
                    else if (!String.IsNullOrEmpty(queryViewColumn.ColumnName) && String.IsNullOrEmpty(queryViewColumn.NewColumnName))
                    {
                        // A plain column keeps its own name, so no alias is added and no
                        // expression needs rewriting.
                        string enumerateColumn = viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.TableAlias + viewModel.ObjectWrapperCharacter.RightWrapper + "." + viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.ColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                        ColumnsList.Add(enumerateColumn);
                    }
                    else if (String.IsNullOrEmpty(queryViewColumn.ColumnName) && !String.IsNullOrEmpty(queryViewColumn.NewColumnName))
                    {
                        // A computed column with an expression is emitted as that expression under
                        // its alias. Other expressions that use the alias first get the expression
                        // inlined.
                        if (!String.IsNullOrEmpty(queryViewColumn.Expression))
                        {
                            bool refreshLoop = false;
                            foreach (GetViewColumnListViewModel viewColumn in viewModel.ViewSelectedColumnsList)
                            {
                                // The ReferenceEquals test stops a computed column from
                                // substituting its own alias into its own expression.
                                if (viewColumn.Expression != null && !ReferenceEquals(viewColumn, queryViewColumn))
                                {
                                    if (viewColumn.Expression.Contains(viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper) &&
                                        !viewColumn.Expression.Contains("." + viewModel.ObjectWrapperCharacter.RightWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper))
                                    {
                                        // The inlined expression is wrapped in parentheses to keep
                                        // its precedence. If Total has the expression `a`.`x` +
                                        // `a`.`y`, then `Total` / 2 becomes (`a`.`x` + `a`.`y`) /
                                        // 2.
                                        viewColumn.Expression = viewColumn.Expression.Replace(viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper, "(" + queryViewColumn.Expression + ")");
                                        refreshLoop = true;
                                    }
                                }
                            }
                            // After a rewrite the scan restarts without adding this column yet. It
                            // is added on a later pass, once no other expression refers to its
                            // alias.
                            if (refreshLoop)
                            {
                                j = -1;
                                ColumnsList.Clear();
                            }
                            else
                            {
                                // The expression text is inserted as is, followed by AS and the
                                // wrapped alias.
                                string enumerateColumn = queryViewColumn.Expression + " AS " + viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                                ColumnsList.Add(enumerateColumn);
                            }
                        }
                        else
                        {
                            // A computed column with no expression becomes an empty string
                            // literal. Any other expression that uses its alias gets '' in that
                            // place.
                            bool refreshLoop = false;
                            foreach (GetViewColumnListViewModel viewColumn in viewModel.ViewSelectedColumnsList)
                            {
                                if (viewColumn.Expression != null && !ReferenceEquals(viewColumn, queryViewColumn))
                                {
                                    if (viewColumn.Expression.Contains(viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper) &&
                                        !viewColumn.Expression.Contains("." + viewModel.ObjectWrapperCharacter.RightWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper))
                                    {
                                        // The alias is replaced by the two-character literal ''
                                        // and not by a parenthesised expression, so `Blank` + 1
                                        // becomes '' + 1.
                                        viewColumn.Expression = viewColumn.Expression.Replace(viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper, "''");
                                        refreshLoop = true;
                                    }
                                }
                            }
                            if (refreshLoop)
                            {
                                j = -1;
                                ColumnsList.Clear();
                            }
                            else
                            {
                                // Emits '' AS `newname`, so the output still has a column under
                                // that name.
                                string enumerateColumn = "''" + " AS " + viewModel.ObjectWrapperCharacter.LeftWrapper + queryViewColumn.NewColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                                ColumnsList.Add(enumerateColumn);
                            }
                        }
                    }
                }
            }
            // Every table is qualified with the wrapped SQLCatalog name followed by a dot, so all
            // tables come from that one catalog.
            string fromDB = viewModel.ObjectWrapperCharacter.LeftWrapper + viewModel.SQLCatalog + viewModel.ObjectWrapperCharacter.RightWrapper + ".";
            foreach (GetViewTableListViewModel controllingTableViewModel in viewModel.ViewControllingTableList)
            {
                // Each controlling table becomes a `catalog`.`table` AS `alias` line. Entries in
                // TableList are later joined with a line break only.
                string enumerateTable = fromDB + viewModel.ObjectWrapperCharacter.LeftWrapper + controllingTableViewModel.TableName + viewModel.ObjectWrapperCharacter.RightWrapper + " AS " + viewModel.ObjectWrapperCharacter.LeftWrapper + controllingTableViewModel.TableAlias + viewModel.ObjectWrapperCharacter.RightWrapper;
                TableList.Add(enumerateTable);
            }
            foreach (GetViewTableListViewModel dependentTableViewModel in viewModel.ViewDependentTableList)
            {
                string enumerateTable = "";
                // Builds one JOIN clause per dependent table. The first join column supplies
                // JoinType and starts the text with "JoinType `catalog`.`table` AS `alias` ON ".
                // Each further join column is appended after AND. If JoinColumn is empty, an empty
                // string is added to TableList.
                foreach (GetViewJoinColumnViewModel viewJoinColumn in dependentTableViewModel.JoinColumn)
                {
                    if (String.IsNullOrEmpty(enumerateTable))
                    {
                        enumerateTable = viewJoinColumn.JoinType + " " + fromDB + viewModel.ObjectWrapperCharacter.LeftWrapper + dependentTableViewModel.TableName + viewModel.ObjectWrapperCharacter.RightWrapper + " AS " + viewModel.ObjectWrapperCharacter.LeftWrapper + dependentTableViewModel.TableAlias + viewModel.ObjectWrapperCharacter.RightWrapper + " ON ";
                    }
                    else
                    {
                        enumerateTable += " AND ";
                    }
                    // When both raw join clauses are present they are used verbatim around "=".
                    // Otherwise the condition is built from the wrapped left and right aliases and
                    // column names, for example `a`.`id`=`b`.`a_id`.
                    if (!String.IsNullOrEmpty(viewJoinColumn.LeftJoinClause) && !String.IsNullOrEmpty(viewJoinColumn.RightJoinClause))
                    {
                        enumerateTable += viewJoinColumn.LeftJoinClause + "=" + viewJoinColumn.RightJoinClause;
                    }
                    else
                    {
                        enumerateTable += viewModel.ObjectWrapperCharacter.LeftWrapper + viewJoinColumn.LeftTableAlias + viewModel.ObjectWrapperCharacter.RightWrapper + "." + viewModel.ObjectWrapperCharacter.LeftWrapper + viewJoinColumn.LeftColumnName + viewModel.ObjectWrapperCharacter.RightWrapper + "=" + viewModel.ObjectWrapperCharacter.LeftWrapper + viewJoinColumn.RightTableAlias + viewModel.ObjectWrapperCharacter.RightWrapper + "." + viewModel.ObjectWrapperCharacter.LeftWrapper + viewJoinColumn.RightColumnName + viewModel.ObjectWrapperCharacter.RightWrapper;
                    }
                }
                TableList.Add(enumerateTable);
            }
            foreach (GetViewConditionListViewModel viewConditionViewModel in viewModel.ViewConditionsList)
            {
                string enumerateWhere;
                // The left side of a condition is either the CustomCondition text or the wrapped
                // alias.column. Both forms end in a space, so operators that follow it can be
                // appended directly.
                string columnName = !String.IsNullOrEmpty(viewConditionViewModel.CustomCondition) ? viewConditionViewModel.CustomCondition + " " : viewModel.ObjectWrapperCharacter.LeftWrapper + viewConditionViewModel.TableAlias + viewModel.ObjectWrapperCharacter.RightWrapper + "." + viewModel.ObjectWrapperCharacter.LeftWrapper + viewConditionViewModel.ColumnName + viewModel.ObjectWrapperCharacter.RightWrapper + " ";

                var wrapperLeft = viewModel.ObjectWrapperCharacter.LeftWrapper;
                var wrapperRight = viewModel.ObjectWrapperCharacter.RightWrapper;
                // Function arguments are processed with the wrapper characters only when an Args
                // list exists; otherwise the list is empty.
                List<string> processedArgs = viewConditionViewModel.FunctionArgs?.Args != null
                                                ? ProcessViewFunctionArguments(viewConditionViewModel.FunctionArgs.Args, wrapperLeft, wrapperRight)
                                                : new List<string>();
                // functionTemplate is the function's SyntaxTemplate with its parameter
                // placeholders filled from the processed arguments. It stays empty when there are
                // no arguments. The branches below use it in place of columnName whenever
                // FunctionArgs has arguments.
                string functionTemplate = viewConditionViewModel.FunctionArgs != null && processedArgs.Any()
                    ? ReplaceTemplateFunctionParamPlaceholders(viewConditionViewModel.FunctionArgs.SyntaxTemplate, processedArgs)
                    : string.Empty;

                // Falls back to the lower-cased NewColumnDataType when IsDataType is empty, and
                // writes the result back into the model. The date branches below call
                // IsDataType.Contains, so they need a non-null value.
                if (String.IsNullOrEmpty(viewConditionViewModel.IsDataType) && !String.IsNullOrEmpty(viewConditionViewModel.NewColumnDataType))
                {
                    viewConditionViewModel.IsDataType = viewConditionViewModel.NewColumnDataType.ToLower();
                }
                // The condition kind is found by comparing ConditionType with the description
                // string of each Constants.ConditionType member through
                // Utility.GetEnumDescription. The first matching branch wins, and any other kind
                // falls to the final else.
                if (viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListInclude))
                    || viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListExclude)))
                {
                    if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                    {
                        // A list condition puts FromValue inside parentheses after
                        // ConditionTypeDesc, giving (left desc(FromValue)). FromValue is inserted
                        // as given, so it has to be SQL list text already.
                        enumerateWhere = string.Format("({0}{1}({2}))", functionTemplate, viewConditionViewModel.ConditionTypeDesc, viewConditionViewModel.FromValue);
                    }
                    else
                    {
                        var parameterValue = viewConditionViewModel.FromValue;
                        enumerateWhere = "(" + columnName + viewConditionViewModel.ConditionTypeDesc + "(" + parameterValue + "))";
                    }
                }
                else if (viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNullOrNotNull)))
                {
                    if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                    {
                        // The null test is rendered as (left desc FromValue), with one space
                        // before FromValue.
                        enumerateWhere = string.Format("({0}{1} {2})", functionTemplate, viewConditionViewModel.ConditionTypeDesc, viewConditionViewModel.FromValue);
                    }
                    else
                    {
                        enumerateWhere = "(" + columnName + viewConditionViewModel.ConditionTypeDesc + " " + viewConditionViewModel.FromValue + ")";
                    }
                }
                else if (viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.FromToRange)))
                {
                    // Date ranges are read by matching "datetime" anywhere in the lower-cased type
                    // name.
                    if (viewConditionViewModel.IsDataType.Contains("datetime"))
                    {
                        // Removes surrounding single quotes, then whitespace, before parsing. The
                        // text must match MM/dd/yyyy exactly in the invariant culture, otherwise
                        // ParseExact throws FormatException.
                        DateTime FromDate = DateTime.ParseExact(viewConditionViewModel.FromValue.Trim('\'').Trim(),
                                          "MM/dd/yyyy",
                                          CultureInfo.InvariantCulture);

                        DateTime ToDate = DateTime.ParseExact(viewConditionViewModel.ToValue.Trim('\'').Trim(),
                                         "MM/dd/yyyy",
                                         CultureInfo.InvariantCulture);
                        // The end bound is the end date's date part plus the TimeSpan parsed from
                        // DateTimeRounding, so the range can reach into the last day instead of
                        // stopping at its midnight.
                        var rounding = TimeSpan.Parse(DateTimeRounding);
                        var toDate = ToDate.Date.Add(rounding);

                        // The start is written without milliseconds. The end is written with .fff
                        // so any fractional part of the rounding time is kept. Both are quoted in
                        // the BETWEEN clause.
                        String FromDateSqlString = FromDate.ToString("yyyy-MM-dd HH:mm:ss");
                        String ToDateSqlString = toDate.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                        {
                            enumerateWhere = string.Format("({0} BETWEEN '{1}' AND '{2}')", functionTemplate, FromDateSqlString, ToDateSqlString);
                        }
                        else
                        {
                            enumerateWhere = string.Format("({0} BETWEEN '{1}' AND '{2}')", columnName, FromDateSqlString, ToDateSqlString);
                        }
                    }
                    else
                    {
                        if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                        {
                            // Non-date ranges insert FromValue and ToValue as given, with no
                            // quoting.
                            enumerateWhere = string.Format("({0}BETWEEN {1} AND {2})", functionTemplate, viewConditionViewModel.FromValue, viewConditionViewModel.ToValue);
                        }
                        else
                        {
                            enumerateWhere = "(" + columnName + "BETWEEN " + viewConditionViewModel.FromValue + " AND " + viewConditionViewModel.ToValue + ")";
                        }
                    }
                }
                else if (viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.Contains))
                    || viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotContain))
                    || viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.BeginsWith))
                    || viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotBeginWith))
                    || viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.EndsWith))
                    || viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotEndWith)))
                {
                    if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                    {
                        // ConditionTypeDesc works as a pattern whose "Value" text is replaced by
                        // FromValue; every occurrence of "Value" is replaced. The result follows
                        // the left side directly.
                        string condition = viewConditionViewModel.ConditionTypeDesc.Replace("Value", viewConditionViewModel.FromValue);
                        enumerateWhere = string.Format("({0}{1})", functionTemplate, condition);
                    }
                    else
                    {
                        string condition = viewConditionViewModel.ConditionTypeDesc.Replace("Value", viewConditionViewModel.FromValue);
                        enumerateWhere = "(" + columnName + condition + ")";
                    }
                }
                else if (viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsEqualTo)))
                {
                    // Equality on a date compares against the whole day. Both bounds are parsed
                    // from FromValue: the start is midnight and the end is that date plus the
                    // rounding time, joined by BETWEEN.
                    if (viewConditionViewModel.IsDataType.Contains("datetime"))
                    {
                        DateTime FromDate = DateTime.ParseExact(viewConditionViewModel.FromValue.Trim('\'').Trim(),
                                          "MM/dd/yyyy",
                                          CultureInfo.InvariantCulture);

                        DateTime ToDate = DateTime.ParseExact(viewConditionViewModel.FromValue.Trim('\'').Trim(),
                                         "MM/dd/yyyy",
                                         CultureInfo.InvariantCulture);
                        var rounding = TimeSpan.Parse(DateTimeRounding);
                        var toDate = ToDate.Date.Add(rounding);

                        String FromDateSqlString = FromDate.ToString("yyyy-MM-dd HH:mm:ss");
                        String ToDateSqlString = toDate.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                        {
                            enumerateWhere = string.Format("({0} BETWEEN '{1}' AND '{2}')", functionTemplate, FromDateSqlString, ToDateSqlString);
                        }
                        else
                        {
                            enumerateWhere = string.Format("({0} BETWEEN '{1}' AND '{2}')", columnName, FromDateSqlString, ToDateSqlString);
                        }
                    }
                    else
                    {
                        if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                        {
                            enumerateWhere = string.Format("({0}{1}{2})", functionTemplate, viewConditionViewModel.ConditionTypeDesc, viewConditionViewModel.FromValue);
                        }
                        else
                        {
                            enumerateWhere = "(" + columnName + viewConditionViewModel.ConditionTypeDesc + viewConditionViewModel.FromValue + ")";
                        }
                    }
                }
                else if (viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNotEqualTo)))
                {
                    // Same single-day range as equality, but negated with NOT BETWEEN, so any time
                    // on that day is excluded.
                    if (viewConditionViewModel.IsDataType.Contains("datetime"))
                    {
                        DateTime FromDate = DateTime.ParseExact(viewConditionViewModel.FromValue.Trim('\'').Trim(),
                                          "MM/dd/yyyy",
                                          CultureInfo.InvariantCulture);

                        DateTime ToDate = DateTime.ParseExact(viewConditionViewModel.FromValue.Trim('\'').Trim(),
                                         "MM/dd/yyyy",
                                         CultureInfo.InvariantCulture);
                        var rounding = TimeSpan.Parse(DateTimeRounding);
                        var toDate = ToDate.Date.Add(rounding);

                        String FromDateSqlString = FromDate.ToString("yyyy-MM-dd HH:mm:ss");
                        String ToDateSqlString = toDate.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                        {
                            enumerateWhere = string.Format("({0} NOT BETWEEN '{1}' AND '{2}')", functionTemplate, FromDateSqlString, ToDateSqlString);
                        }
                        else
                        {
                            enumerateWhere = string.Format("({0} NOT BETWEEN '{1}' AND '{2}')", columnName, FromDateSqlString, ToDateSqlString);
                        }
                    }
                    else
                    {
                        if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                        {
                            enumerateWhere = string.Format("({0}{1}{2})", functionTemplate, viewConditionViewModel.ConditionTypeDesc, viewConditionViewModel.FromValue);
                        }
                        else
                        {
                            enumerateWhere = "(" + columnName + viewConditionViewModel.ConditionTypeDesc + viewConditionViewModel.FromValue + ")";
                        }
                    }
                }
                else if (viewConditionViewModel.ConditionType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsLessThanOrEqualTo)))
                {
                    // For less-than-or-equal on a date, the bound is moved to the date plus the
                    // rounding time, so values later on the same day still match.
                    if (viewConditionViewModel.IsDataType.Contains("datetime"))
                    {
                        DateTime FromDate = DateTime.ParseExact(viewConditionViewModel.FromValue.Trim('\'').Trim(),
                                          "MM/dd/yyyy",
                                          CultureInfo.InvariantCulture);

                        var rounding = TimeSpan.Parse(DateTimeRounding);
                        var fromDate = FromDate.Date.Add(rounding);

                        String FromDateSqlString = fromDate.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                        {
                            enumerateWhere = string.Format("({0} {1} '{2}')", functionTemplate, viewConditionViewModel.ConditionTypeDesc, FromDateSqlString);
                        }
                        else
                        {
                            enumerateWhere = string.Format("({0} {1} '{2}')", columnName, viewConditionViewModel.ConditionTypeDesc, FromDateSqlString);
                        }
                    }
                    else
                    {
                        if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                        {
                            enumerateWhere = string.Format("({0}{1}{2})", functionTemplate, viewConditionViewModel.ConditionTypeDesc, viewConditionViewModel.FromValue);
                        }
                        else
                        {
                            enumerateWhere = "(" + columnName + viewConditionViewModel.ConditionTypeDesc + viewConditionViewModel.FromValue + ")";
                        }
                    }
                }
                else
                {
                    // Every other comparison on a date uses the parsed date at midnight, written
                    // with milliseconds and quoted after ConditionTypeDesc.
                    if (viewConditionViewModel.IsDataType.Contains("datetime"))
                    {
                        DateTime FromDate = DateTime.ParseExact(viewConditionViewModel.FromValue.Trim('\'').Trim(),
                                          "MM/dd/yyyy",
                                          CultureInfo.InvariantCulture);

                        String FromDateSqlString = FromDate.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                        {
                            enumerateWhere = string.Format("({0} {1} '{2}')", functionTemplate, viewConditionViewModel.ConditionTypeDesc, FromDateSqlString);
                        }
                        else
                        {
                            enumerateWhere = string.Format("({0} {1} '{2}')", columnName, viewConditionViewModel.ConditionTypeDesc, FromDateSqlString);
                        }
                    }
                    else
                    {
                        if (viewConditionViewModel.FunctionArgs != null && viewConditionViewModel.FunctionArgs.Args.Any())
                        {
                            enumerateWhere = string.Format("({0}{1}{2})", functionTemplate, viewConditionViewModel.ConditionTypeDesc, viewConditionViewModel.FromValue);
                        }
                        else
                        {
                            // Non-date comparisons join the left side, ConditionTypeDesc and
                            // FromValue with no separators added, so any spacing has to come from
                            // ConditionTypeDesc.
                            enumerateWhere = "(" + columnName + viewConditionViewModel.ConditionTypeDesc + viewConditionViewModel.FromValue + ")";
                        }
                    }
                }
                // Conditions built from CustomCondition text are kept apart. The final query
                // applies them in an outer WHERE over the derived table.
                if (!String.IsNullOrEmpty(viewConditionViewModel.CustomCondition))
                {
                    CustomFilterWhereList.Add(enumerateWhere);
                }
                else
                {
                    WhereList.Add(enumerateWhere);
                }
            }


            string selectQuery="";
            // The view header and CREATE VIEW ... AS text are prepended to whichever SELECT shape
            // is chosen below.
            string createdQueryModel = GenerateMySQLCreatedViewSegment(viewModel);
            // Columns are joined with a comma and line break, tables with a line break, and
            // conditions with a line break followed by AND.
            string aggregateColumns = String.Join(",\r\n", ColumnsList);
            string aggregateTables = String.Join("\r\n", TableList);
            string aggregateWheres = String.Join("\r\nAND ", WhereList);
            // With custom conditions, the main SELECT and its plain WHERE become a derived table
            // named `TempTable`, and the custom conditions filter its rows.
            if(CustomFilterWhereList.Count>0)
            {
                string aggregateCustomFilterWhere = String.Join("\r\nAND ", CustomFilterWhereList);

                if (WhereList.Count > 0)
                {
                    selectQuery = createdQueryModel + "\r\nSELECT * FROM ( SELECT " + aggregateColumns + "\r\nFROM " + aggregateTables + "\r\nWHERE " + aggregateWheres + ") AS `TempTable` WHERE " + aggregateCustomFilterWhere;
                }
                else
                {
                    selectQuery = createdQueryModel + "\r\nSELECT * FROM ( SELECT " + aggregateColumns + "\r\nFROM " + aggregateTables + ") AS `TempTable` WHERE " + aggregateCustomFilterWhere;
                }
            }
            else
            {
                // Without custom conditions the SELECT is emitted directly, and a WHERE clause is
                // added only when there are plain conditions.
                if (WhereList.Count>0)
                {
                    selectQuery = createdQueryModel + "\r\nSELECT " + aggregateColumns + "\r\nFROM " + aggregateTables + "\r\nWHERE " + aggregateWheres;
                }
                else
                {
                    selectQuery = createdQueryModel + "\r\nSELECT " + aggregateColumns + "\r\nFROM " + aggregateTables;
                }
            }
            // Returns the script text; nothing is executed here.
            return selectQuery;
        }
        /// <summary>
        /// Returns a DROP VIEW IF EXISTS statement for SQLName in the fixed schema named in the
        /// text.
        /// </summary>
        public static string GenerateMySQLDroppedViewSegment(GetCreatedViewDetailViewModel viewModel)
        {
            string droppedViewModel = "/* Delete view {0} */ \r\n DROP VIEW IF EXISTS `eqquery`.`{1}`;\r\n";
            return String.Format(droppedViewModel, viewModel.SQLName.Replace("*/", "* /"), viewModel.SQLName.Replace("`", "``"));
        }
        /// <summary>
        /// Returns the header comment block followed by CREATE VIEW ... AS in the same fixed schema
        /// as the drop statement; GenerateMySQLView appends the SELECT after it.
        /// </summary>
        public static string GenerateMySQLCreatedViewSegment(GetCreatedViewDetailViewModel viewModel)
        {
            string createdViewModel = "-- ===============================================\r\n" +
                                      "-- Created or Updated by: {2}\r\n" +
                                      "-- Created on: {3}\r\n" +
                                      "-- View Name: {1}\r\n" +
                                      "-- Copyright (c) {4} Seldaren LLC. All rights reserved.\r\n" +
                                      "-- ===============================================\r\n" +
                                      "CREATE VIEW `eqquery`.`{0}`\r\n" +
                                      " \r\n" +
                                      "AS\r\n";
            // Placeholders map as {0} SQLName, which goes into the CREATE VIEW identifier as
            // given, {1} ViewName, {2} CreatedBy, {3} the current local time and {4} the current
            // year.
            return String.Format(createdViewModel, viewModel.SQLName, viewModel.ViewName, viewModel.CreatedBy, DateTime.Now, DateTime.Now.Year);
        }
    }
}
