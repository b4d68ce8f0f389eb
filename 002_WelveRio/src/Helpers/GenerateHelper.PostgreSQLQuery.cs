/*
 * Builds the text of a PL/pgSQL function that returns one page of query results as JSON. Its input
 * is a query model of selected and computed columns, fixed conditions, runtime parameters, sort
 * terms and an optional epilogue. Select, FROM, fixed WHERE, GROUP BY and ORDER BY pieces are
 * first gathered into lists. Each runtime parameter becomes a function argument plus a text
 * variable whose IF block, run inside the function, sets a WHERE/AND fragment or an empty string.
 * These pieces are spliced into a dynamic statement run with EXECUTE, with LIMIT/OFFSET paging and
 * a row count, and the passed model is changed along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveRio.Models.DataControllerModels;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Helpers
{
    public partial class GenerateHelper
    {
        #region ExecManager - PostgreSQL Query Generation

        /// <summary>
        /// Generates a PostgreSQL query based on the query model.
        /// Uses PostgreSQL syntax: $$ delimiters, || concatenation, LIMIT/OFFSET pagination.
        /// </summary>
        /// <param name="queryModel">The query configuration model</param>
        /// <returns>A complete PostgreSQL CREATE FUNCTION statement</returns>
        public static string GeneratePostgreSQLQuery(GetCreatedQueryDetailViewModel queryModel)
        {
            // Working lists hold the pieces of the function. They cover the select columns, GROUP
            // BY columns, FROM object, fixed WHERE predicates, fragment variable names, function
            // argument definitions, PL/pgSQL body blocks, fragment variable declarations and ORDER
            // BY terms. Each list is joined into text only near the end of the method.
            List<string> v_selectColumnList = new List<string>(), v_groupList = new List<string>(), v_fromList = new List<string>(), v_whereList = new List<string>(), v_queryVarList = new List<string>(), v_queryDefinitionList = new List<string>(), v_queryBodyList = new List<string>(), v_queryVarDeclarationList = new List<string>(), v_sortsByList = new List<string>();

            // Column expressions end up inside the single-quoted string assigned to mySqlStmt, so
            // every single quote in them is doubled here. For example a'b becomes a''b, which the
            // PL/pgSQL literal turns back into a'b when the statement executes. The model's
            // objects are changed in place, so the doubling happens once per call on the same
            // model.
            queryModel.QuerySelectedColumnsList.Where(w => !string.IsNullOrEmpty(w.Expression)).ToList().ForEach(s => s.Expression = s.Expression.Replace("'", "''"));

            #region Break down the epilogue

            string v_query;
            // Splits the epilogue. Only its IsOpenApplicationPage flag and RecordSource are read
            // below, where they choose the FROM object and decide whether the epilogue code is
            // emitted at all.
            EpilogueBreakDownViewModel v_break_Down = BreakDownEpilogue(queryModel.Epilogue);

            #region Build SelectClause

            // The counter lives outside the loop because the computed-column branches reset it to
            // -1. The loop increment then turns that into 0, so the select list is rebuilt from
            // the first column after a column's value has been substituted into another column's
            // expression.
            int i = 0;
            for (; i < queryModel.QuerySelectedColumnsList.Count; i++)
            {
                var v_item = queryModel.QuerySelectedColumnsList[i];
                // Only displayed columns reach the select list. Hidden ones fall to the outer else
                // branch, where a GROUP BY option can still add them to the grouping list.
                if (v_item.DisplayOnOutput)
                {
                    // A non-empty ColumnName means a real column of the source object. An empty
                    // one means a computed column defined only by NewColumnName together with an
                    // Expression, an Output parameter, or neither.
                    if (!string.IsNullOrEmpty(v_item.ColumnName))
                    { //It's a table column
                        if (!string.IsNullOrEmpty(v_item.NewColumnName))
                        {

                            // SQL does not let one select-list expression use an alias defined in
                            // the same select list. Any expression that mentions this column's
                            // wrapped alias is therefore rewritten to the wrapped source column
                            // name. An expression that also contains the alias preceded by a dot,
                            // as in a qualified name, is left entirely unchanged.
                            foreach (var v_variable in queryModel.QuerySelectedColumnsList)
                            {
                                if (v_variable.Expression != null)
                                {
                                    if (v_variable.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper) && !v_variable.Expression.Contains("."+queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper))
                                    {
                                        v_variable.Expression = v_variable.Expression.Replace(queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper, queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                                    }
                                }
                            }
                            // A grouping option other than GROUP BY is used as an aggregate
                            // function name placed in front of the parenthesised column. GROUP BY
                            // or no option gives the plain wrapped column with its alias.
                            if ((!string.IsNullOrEmpty(v_item.GroupingOption)) && (!v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY))))
                            {
                                // SUM or AVG over a data type whose name contains int casts the
                                // column to BIGINT inside the aggregate. As the inline example
                                // shows, this gives sum(cast(annualsalary as bigint)) AS "Total"
                                // when double quotes are the wrappers.
                                if ((v_item.IsDataType.Contains("int")) && (v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.AVG)) || v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.SUM))))
                                {
                                    //sum(cast(annualsalary as bigint)) AS "Total",
                                    string v_tempQuery = v_item.GroupingOption + "(CAST(" + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + "  AS BIGINT)) AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    v_selectColumnList.Add(v_tempQuery);
                                }
                                else
                                {
                                    // Any other aggregate wraps the column unchanged, for example
                                    // MAX over a column with alias Top gives MAX("col") AS "Top"
                                    // with double-quote wrappers.
                                    string v_tempAggQuery = v_item.GroupingOption + "(" + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + ") AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    v_selectColumnList.Add(v_tempAggQuery);
                                }
                            }
                            else
                            {
                                string v_tempColumnNewColumnName = queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + " AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                v_selectColumnList.Add(v_tempColumnNewColumnName);
                            }

                        }
                        else
                        {
                            // Same aggregate choice as above, but with no NewColumnName the output
                            // keeps the source column name as its alias.
                            if ((!string.IsNullOrEmpty(v_item.GroupingOption)) && (!v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY))))
                            {
                                if ((v_item.IsDataType.Contains("int")) && (v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.AVG)) || v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.SUM))))
                                {
                                    string v_tempQuery = v_item.GroupingOption + "(CAST(" + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + "  AS BIGINT)) AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    v_selectColumnList.Add(v_tempQuery);
                                }
                                else
                                {
                                    string v_tempAggQuery = v_item.GroupingOption + "(" + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + ") AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    v_selectColumnList.Add(v_tempAggQuery);
                                }
                            }
                            else
                            {
                                // No alias and no aggregate emits just the wrapped column name.
                                string v_tempColumn = queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                v_selectColumnList.Add(v_tempColumn);
                            }
                        }

                        // GROUP BY columns are added to the grouping list whether or not an alias
                        // was given. The check passes ColumnName.Contains as the predicate, so an
                        // entry is skipped only when the raw column name contains an existing
                        // wrapped entry.
                        if (!string.IsNullOrEmpty(v_item.GroupingOption))
                        {
                            if (v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY)))
                            {
                                if (!v_groupList.Any(v_item.ColumnName.Contains))
                                {
                                    v_groupList.Add(queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Computed columns are handled in three ways: no expression but a matching
                        // Output parameter, no expression and no such parameter, or an explicit
                        // expression. In each case, if another column's expression mentions this
                        // column's wrapped name, that mention is replaced by this column's value
                        // and the select list restarts. Otherwise this column itself is emitted.
                        if (!string.IsNullOrEmpty(v_item.NewColumnName))
                        {
                            // when expression is empty then replace all the new column with empty
                            if (string.IsNullOrEmpty(v_item.Expression))
                            {
                                // Looks for an Output parameter bound to this computed column.
                                // That parameter's runtime value is spliced into the dynamic
                                // statement in place of a column reference.
                                GetQueryParameterExecListViewModel queryParameterExec = queryModel.QueryParametersExecList.Where(a => a.ColumnName.Equals(v_item.NewColumnName) && a.ParamType.Equals(Utility.GetEnumDescription(ConditionType.Output))).FirstOrDefault();
                                if (queryParameterExec != null)
                                {
                                    string v_tempunaryOperator = string.Empty;
                                    // Each splice text closes the mySqlStmt literal, concatenates
                                    // the PL/pgSQL variable and reopens the literal. For Nvarchar,
                                    // '''||p||''' yields 'value' in the executed SQL, a quoted
                                    // string. Datetime additionally casts that string to
                                    // timestamp, and Bit casts the variable to CHAR(10) before
                                    // quoting. Float uses a single quote on each side, so the
                                    // number is spliced bare. Any other data type leaves the
                                    // splice text empty.
                                    if (v_item.NewColumnDataType.Equals(NewColumnDataType.Nvarchar.ToString()))
                                    {
                                        v_tempunaryOperator = "\'\'\'||" + queryParameterExec.RealParamName + "||\'\'\'";
                                    }
                                    else if (v_item.NewColumnDataType.Equals(NewColumnDataType.Datetime.ToString()))
                                    {
                                        v_tempunaryOperator = "CAST(\'\'\'||" + queryParameterExec.RealParamName + "||\'\'\' AS timestamp)";
                                    }
                                    else if (v_item.NewColumnDataType.Equals(NewColumnDataType.Bit.ToString()))
                                    {
                                        v_tempunaryOperator = "\'\'\'||CAST(" + queryParameterExec.RealParamName + " AS CHAR(10))||\'\'\'";
                                    }
                                    else if (v_item.NewColumnDataType.Equals(NewColumnDataType.Float.ToString()))
                                    {
                                        v_tempunaryOperator = "\'||CAST(" + queryParameterExec.RealParamName + " AS CHAR(255))||\'";
                                    }
                                    // Substitutes this column's value into every other column
                                    // expression that mentions its wrapped name. The check on
                                    // NewColumnName keeps a column from being rewritten into
                                    // itself. A column with an expression but a null NewColumnName
                                    // makes that check throw.
                                    bool IsFound = false;
                                    foreach (var column in queryModel.QuerySelectedColumnsList)
                                    {
                                        if (column.Expression != null)
                                        {
                                            if (column.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper) && !column.NewColumnName.Equals(v_item.NewColumnName))
                                            {
                                                column.Expression = column.Expression.Replace(queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper, v_tempunaryOperator);
                                                IsFound = true;
                                            }
                                        }
                                    }

                                    // The select entries built so far may come from expressions
                                    // that have just been rewritten. The list is therefore cleared
                                    // and i set to -1, so the loop increment restarts at index 0.
                                    if (IsFound)
                                    {
                                        i = -1;
                                        v_selectColumnList.Clear();
                                    }
                                    else
                                    {

                                        // Only an option other than empty, NONE, GROUP BY and
                                        // WHERE is treated as an aggregate around the spliced
                                        // value. Those four produce the plain value with its
                                        // alias.
                                        if ((!string.IsNullOrEmpty(v_item.GroupingOption)) && (!v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.NONE))) && (!v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY))) && (!v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.WHERE))))
                                        {
                                            string v_tempunaryAggOperator = v_item.GroupingOption + "(" + queryModel.ObjectWrapperCharacter.LeftWrapper + v_tempunaryOperator + queryModel.ObjectWrapperCharacter.RightWrapper + ") AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                            v_selectColumnList.Add(v_tempunaryAggOperator);
                                        }
                                        else
                                        {
                                            string v_tempunaryOperatorAs = v_tempunaryOperator + " AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                            v_selectColumnList.Add(v_tempunaryOperatorAs);
                                        }

                                    }
                                }
                                else
                                {
                                    // No expression and no Output parameter makes the column an
                                    // empty string. Inside the mySqlStmt literal, '''' becomes ''
                                    // in the executed SQL, an empty string constant. This holds
                                    // both when it is substituted into other expressions and when
                                    // it is emitted as this column.
                                    bool IsFound = false;
                                    foreach (var column in queryModel.QuerySelectedColumnsList)
                                    {
                                        if (column.Expression != null)
                                        {
                                            if (column.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper) && !column.NewColumnName.Equals(v_item.NewColumnName))
                                            {
                                                column.Expression = column.Expression.Replace(queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper, "\'\'\'\'");
                                                IsFound = true;
                                            }
                                        }
                                    }

                                    if (IsFound)
                                    {
                                        i = -1;
                                        v_selectColumnList.Clear();
                                    }
                                    else
                                    {
                                        // Emits the empty string constant under this column's
                                        // alias, for example '' AS "Note" in the executed SQL.
                                        string v_tempunaryAsOperator = "\'\'\'\' AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                        v_selectColumnList.Add(v_tempunaryAsOperator);
                                    }
                                }
                            }
                            else
                            {
                                // An explicit expression is substituted in parentheses to keep its
                                // operator precedence. For example [A]*2, with A defined as x+1,
                                // becomes (x+1)*2.
                                bool IsFound = false;
                                foreach (var column in queryModel.QuerySelectedColumnsList)
                                {
                                    if (column.Expression != null)
                                    {
                                        if (column.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper) && !column.NewColumnName.Equals(v_item.NewColumnName))
                                        {
                                            column.Expression = column.Expression.Replace(queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper, "(" + v_item.Expression + ")");
                                            IsFound = true;
                                        }
                                    }
                                }

                                if (IsFound)
                                {
                                    i = -1;
                                    v_selectColumnList.Clear();
                                }
                                else
                                {
                                    // Same aggregate rule as for Output-parameter columns: the
                                    // expression is wrapped in the grouping option unless that
                                    // option is empty, NONE, GROUP BY or WHERE.
                                    if ((!string.IsNullOrEmpty(v_item.GroupingOption)) && (!v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.NONE))) && (!v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY))) && (!v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.WHERE))))
                                    {
                                        string v_exprQueryAgg = v_item.GroupingOption + "(" + v_item.Expression + ") AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                        v_selectColumnList.Add(v_exprQueryAgg);
                                    }
                                    else
                                    {
                                        string v_tempExprAs = v_item.Expression + " AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                        v_selectColumnList.Add(v_tempExprAs);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Hidden columns add nothing to the select list, but a GROUP BY option still
                    // adds them to the grouping list, with the same containment check as for
                    // displayed columns.
                    if (!string.IsNullOrEmpty(v_item.GroupingOption))
                    {
                        if (v_item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY)))
                        {
                            if (!v_groupList.Any(v_item.ColumnName.Contains))
                            {
                                v_groupList.Add(queryModel.ObjectWrapperCharacter.LeftWrapper + v_item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                            }
                        }
                    }
                }
            }

            #endregion

            #region Build FromClause

            // An epilogue that marks an application page with a record source replaces the model's
            // FROM object; that source is wrapped without a schema. Otherwise the model's
            // FromObjectName is read from the public schema.
            if (v_break_Down.IsOpenApplicationPage && !string.IsNullOrEmpty(v_break_Down.RecordSource))
            {
                string tempChangeObject = queryModel.ObjectWrapperCharacter.LeftWrapper + v_break_Down.RecordSource + queryModel.ObjectWrapperCharacter.RightWrapper;
                v_fromList.Add(tempChangeObject);
            }
            else
            {
                string tempFromObject = "public." + queryModel.ObjectWrapperCharacter.LeftWrapper + queryModel.FromObjectName + queryModel.ObjectWrapperCharacter.RightWrapper;
                v_fromList.Add(tempFromObject);
            }

            #endregion

            #region WhereClause
            // Debug logging of the condition list. Only this count line tolerates a null
            // QueryConditionsList; the loop below requires it to be non-null.
            logger.Debug($"=== PostgreSQL Query Generation Debug - {DateTime.Now:MM/dd/yyyy h:mm:ss tt} ===");
            logger.Debug($"Query ID: {queryModel.SQLExecId}");
            logger.Debug($"Conditions Count: {queryModel.QueryConditionsList?.Count ?? 0}");

            // Each fixed condition becomes one parenthesised predicate in v_whereList. These
            // predicates are joined with AND after a literal WHERE inside the dynamic statement
            // text.
            foreach (var item in queryModel.QueryConditionsList)
            {
                string tempColumn = "";
                logger.Debug($"Processing Condition: FunctionId={item.FunctionId}, HasFunction={item.FunctionArgs != null}, ConditionType={item.ConditionTypeLabel}");

                logger.Debug($"  Item.FromValue: '{item.FromValue}'");
                logger.Debug($"  Item.IsDataType: '{item.IsDataType}'");
                logger.Debug($"  Item.ColumnName: '{item.ColumnName}'");
                if (item.FunctionArgs != null)
                {
                    logger.Debug($"  Function Args Count: {item.FunctionArgs.Args?.Count ?? 0}");
                    logger.Debug($"  SyntaxTemplate: {item.FunctionArgs.SyntaxTemplate}");
                }

                // Resolves the left-hand side of the condition. A view column becomes its wrapped
                // name plus a trailing space. A computed column with no source column becomes its
                // expression in parentheses. If neither matches, tempColumn stays empty.
                var keyColumn = queryModel.ViewColumnsList
                    .Where(a => a.ColumnName.Equals(item.ColumnName))
                    .FirstOrDefault();
                if (keyColumn == null)
                {
                    var newCol = queryModel.QuerySelectedColumnsList.Where(a => !string.IsNullOrEmpty(a.NewColumnName) && a.NewColumnName.Equals(item.ColumnName) && string.IsNullOrEmpty(a.ColumnName)).FirstOrDefault();
                    if (newCol != null)
                    {
                        GetQueryParameterExecListViewModel queryParameterExec = queryModel.QueryParametersExecList.Where(a => a.ColumnName.Equals(newCol.NewColumnName) && a.ParamTypeLabel.Equals(ConditionType.Output.ToString())).FirstOrDefault();
                        // Without an Output parameter, an empty expression becomes '''', an empty
                        // string in the executed SQL. With one, the parameter's value is cast,
                        // passed through REPLACE and spliced into the statement at run time.
                        if (queryParameterExec == null)
                        {
                            tempColumn = "(" + (string.IsNullOrEmpty(newCol.Expression) ? "''''" : newCol.Expression) + ")";
                        }
                        else
                        {
                            tempColumn = "(" + (string.IsNullOrEmpty(newCol.Expression) ? "\'\'\'||REPLACE(CAST(" + queryParameterExec.RealParamName + " as CHAR(255)), \'\', \'\'\'\')||\'\'\'" : newCol.Expression) + ")";
                        }
                    }
                }
                else
                {
                    tempColumn = queryModel.ObjectWrapperCharacter.LeftWrapper + item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + " ";
                }

                string tempSortOperator = "";
                if (!string.IsNullOrEmpty(item.IsDataType))
                {
                    // The type name is lowercased on the model itself, so IsPostgreSqlTimeType and
                    // FormatConstantBasedOnDataType below always see one case.
                    item.IsDataType = item.IsDataType.ToLower();
                }

                string leftTick = queryModel.ObjectWrapperCharacter.LeftWrapper;
                string rightTick = queryModel.ObjectWrapperCharacter.RightWrapper;
                // When the condition applies a function, its arguments are processed with the
                // wrappers and substituted into the syntax template. This gives the left-hand
                // expression in functionSyntax, with backslashes in the template doubled first.
                // Without a template functionSyntax is empty, and the no-function paths below use
                // tempColumn instead.
                List<string> args = item.FunctionArgs?.Args != null ? ProcessQueryFunctionArguments(item.FunctionArgs.Args, leftTick, rightTick) : new List<string>();
                string rawSyntax = item.FunctionArgs?.SyntaxTemplate?.Replace("\\", "\\\\");
                string functionSyntax = rawSyntax != null && args != null ? ReplaceTemplateFunctionParamPlaceholders(rawSyntax, args) : string.Empty;
                logger.Debug($"  FunctionSyntax: {functionSyntax}");

                // Each branch below checks for a function with arguments. With one, the value goes
                // through FormatConstantBasedOnDataType; without one, its single quotes are
                // doubled for the mySqlStmt literal. item.ConditionType supplies the operator text
                // placed between the left-hand side and the value.
                if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.ListInclude)) || item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.ListExclude)))
                {
                    if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                    {
                        string escapedFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                        tempSortOperator = $"({functionSyntax}{item.ConditionType}({escapedFromValue}))";
                    }
                    else
                    {
                        string escapedFromValue = item.FromValue.Replace("\'", "\'\'");
                        // For list conditions FromValue is the whole list inside the parentheses.
                        // For example 'a','b' becomes ''a'',''b'' here, which the literal turns
                        // back into 'a','b' when executed.
                        tempSortOperator = "(" + tempColumn + item.ConditionType + "(" + escapedFromValue + "))";
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsNullOrNotNull)))
                {
                    if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                    {
                        // Null tests append FromValue after the operator and a space, with no
                        // formatting or quote doubling in either path.
                        tempSortOperator = $"({functionSyntax}{item.ConditionType} {item.FromValue})";
                    }
                    else
                    {
                        tempSortOperator = "(" + tempColumn + item.ConditionType + " " + item.FromValue + ")";
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.FromToRange)))
                {
                    // Date and time columns are parsed as month/day/year text after trimming
                    // quotes and spaces; any other format makes ParseExact throw a
                    // FormatException. The lower bound is midnight of the start day. The upper
                    // bound is midnight of the end day plus the DateTimeRounding span, written
                    // with milliseconds.
                    if (IsPostgreSqlTimeType(item.IsDataType))
                    {
                        // Parse the dates using invariant culture
                        DateTime startDate = DateTime.ParseExact(item.FromValue.Trim('\'').Trim(), "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        DateTime endDate = DateTime.ParseExact(item.ToValue.Trim('\'').Trim(), "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                        // Add DateTimeRounding to end date
                        TimeSpan timeToAdd = TimeSpan.Parse(DateTimeRounding);
                        DateTime adjustedEndDate = endDate.Date.Add(timeToAdd);

                        string startDateFormatted = startDate.ToString("yyyy-MM-dd HH:mm:ss");
                        string adjustedEndDateFormatted = adjustedEndDate.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            // Each date is placed between doubled quotes, so the executed SQL sees
                            // an ordinary quoted timestamp after BETWEEN.
                            tempSortOperator = $"({functionSyntax} BETWEEN ''{startDateFormatted}'' AND ''{adjustedEndDateFormatted}'')";
                        }
                        else
                        {
                            tempSortOperator = $"({tempColumn} BETWEEN ''{startDateFormatted}'' AND ''{adjustedEndDateFormatted}'')";
                        }
                    }
                    else
                    {
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            // Non-date ranges: with a function, both ends are formatted by data
                            // type. Without one, both are quote-doubled and placed after BETWEEN,
                            // relying on the trailing space that view-column names carry.
                            string tmpFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            string tmpToValue = FormatConstantBasedOnDataType(item.ToValue, item.IsDataType);
                            tempSortOperator = $"({functionSyntax}BETWEEN {tmpFromValue} AND {tmpToValue})";
                        }
                        else
                        {
                            tempSortOperator = "(" + tempColumn + "BETWEEN " + item.FromValue.Replace("'", "''") + " AND " + item.ToValue.Replace("'", "''") + ")";
                        }
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.Contains)) || item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotContain))
                    || item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.BeginsWith)) || item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotBeginWith))
                    || item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.EndsWith)) || item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotEndWith)))
                {
                    if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                    {
                        // Text-match conditions carry a Value placeholder in their operator text.
                        // It is replaced by the formatted value, or by the quote-doubled value
                        // wrapped in single quotes. The rest of the operator text stays around the
                        // value exactly as given.
                        string tmpConditionType = item.ConditionType;
                        string tmpFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                        tmpConditionType = tmpConditionType.Replace("Value", tmpFromValue); // Replace only the Value in the given string
                        tempSortOperator = $"({functionSyntax}{tmpConditionType})";
                    }
                    else
                    {
                        string tmpConditionType = item.ConditionType;
                        tmpConditionType = tmpConditionType.Replace("Value", "\'" + item.FromValue.Replace("'", "''") + "\'"); // Replace only the Value in the given string

                        tempSortOperator = "(" + tempColumn + tmpConditionType + ")";
                    }

                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsEqualTo)))
                {
                    // Equality on a date compares against a whole day. The same FromValue gives
                    // both bounds: midnight as the start, and midnight plus DateTimeRounding as
                    // the end, combined with BETWEEN.
                    if (IsPostgreSqlTimeType(item.IsDataType))
                    {
                        // Parse the dates using invariant culture
                        DateTime startDate = DateTime.ParseExact(item.FromValue.Trim('\'').Trim(), "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        DateTime endDate = DateTime.ParseExact(item.FromValue.Trim('\'').Trim(), "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                        // Add DateTimeRounding to end date
                        TimeSpan timeToAdd = TimeSpan.Parse(DateTimeRounding);
                        DateTime adjustedEndDate = endDate.Date.Add(timeToAdd);

                        string startDateFormatted = startDate.ToString("yyyy-MM-dd HH:mm:ss");
                        string adjustedEndDateFormatted = adjustedEndDate.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            tempSortOperator = $"({functionSyntax} BETWEEN ''{startDateFormatted}'' AND ''{adjustedEndDateFormatted}'')";
                        }
                        else
                        {
                            tempSortOperator = $"({tempColumn} BETWEEN ''{startDateFormatted}'' AND ''{adjustedEndDateFormatted}'')";
                        }
                    }
                    else
                    {
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            // Equality with a function logs the value before and after formatting
                            // and the finished predicate, which is the only place the formatted
                            // constant is traced.
                            logger.Debug($"  IsEqualTo: Formatting value '{item.FromValue}' with datatype '{item.IsDataType}'");
                            string tmpFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            logger.Debug($"  IsEqualTo: Formatted result: '{tmpFromValue}'");
                            tempSortOperator = $"({functionSyntax}{item.ConditionType}{tmpFromValue})";
                            logger.Debug($"  IsEqualTo: Final condition: {tempSortOperator}");
                        }
                        else
                        { 
                            tempSortOperator = "(" + tempColumn + item.ConditionType + item.FromValue.Replace("'", "''") + ")";
                        }
                    }

                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsNotEqualTo)))
                {
                    // Inequality on a date excludes the same day span that equality matches, using
                    // NOT BETWEEN with midnight and midnight plus DateTimeRounding.
                    if (IsPostgreSqlTimeType(item.IsDataType))
                    {  
                        // PostgreSQL uses NOT BETWEEN for range exclusion

                        // Parse the dates using invariant culture
                        DateTime startDate = DateTime.ParseExact(item.FromValue.Trim('\'').Trim(), "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        DateTime endDate = DateTime.ParseExact(item.FromValue.Trim('\'').Trim(), "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                        // Add DateTimeRounding to end date
                        TimeSpan timeToAdd = TimeSpan.Parse(DateTimeRounding);
                        DateTime adjustedEndDate = endDate.Date.Add(timeToAdd);

                        string startDateFormatted = startDate.ToString("yyyy-MM-dd HH:mm:ss");
                        string adjustedEndDateFormatted = adjustedEndDate.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            tempSortOperator = $"({functionSyntax} NOT BETWEEN ''{startDateFormatted}'' AND ''{adjustedEndDateFormatted}'')";
                        }
                        else
                        {
                            tempSortOperator = $"({tempColumn} NOT BETWEEN ''{startDateFormatted}'' AND ''{adjustedEndDateFormatted}'')";
                        }
                    }
                    else
                    {
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            string tmpFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            tempSortOperator = $"({functionSyntax}{item.ConditionType}{tmpFromValue})";
                        }
                        else
                        {
                            tempSortOperator = "(" + tempColumn + item.ConditionType + item.FromValue.Replace("'", "''") + ")";
                        }
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsLessThanOrEqualTo)))
                {
                    // For less-than-or-equal on a date, the single bound is moved from midnight to
                    // midnight plus DateTimeRounding. The final branch compares other operators
                    // against midnight itself.
                    if (IsPostgreSqlTimeType(item.IsDataType))
                    {
                        // For <= comparison, AdjustedDate = selectedDate + DateTimeRounding

                        // Parse the date using invariant culture
                        DateTime date = DateTime.ParseExact(item.FromValue.Trim('\'').Trim(), "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                        // Add DateTimeRounding to end date
                        TimeSpan timeToAdd = TimeSpan.Parse(DateTimeRounding);
                        DateTime adjustedDate = date.Date.Add(timeToAdd);

                        string adjustedDateFormatted = adjustedDate.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            tempSortOperator = $"({functionSyntax} {item.ConditionType} ''{adjustedDateFormatted}'')";
                        }
                        else
                        {
                            tempSortOperator = $"({tempColumn} {item.ConditionType} ''{adjustedDateFormatted}'')";
                        }
                    }
                    else
                    {
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            string tmpFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            tempSortOperator = $"({functionSyntax}{item.ConditionType}{tmpFromValue})";
                        }
                        else
                        {
                            tempSortOperator = "(" + tempColumn + item.ConditionType + item.FromValue.Replace("'", "''") + ")";
                        }
                    }
                }
                else
                {
                    // Any other condition type on a date compares against midnight of the given
                    // day, formatted with milliseconds. Non-date values follow the same function
                    // or quote-doubling choice as the other branches.
                    if (IsPostgreSqlTimeType(item.IsDataType))
                    {
                        // Parse the date using invariant culture
                        DateTime date = DateTime.ParseExact(item.FromValue.Trim('\'').Trim(), "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                        string dateFormatted = date.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            tempSortOperator = $"({functionSyntax} {item.ConditionType} ''{dateFormatted}'')";
                        }
                        else
                        {
                            tempSortOperator = $"({tempColumn} {item.ConditionType} ''{dateFormatted}'')";
                        }
                    }
                    else
                    {
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            string tmpFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            tempSortOperator = $"({functionSyntax}{item.ConditionType}{tmpFromValue})";
                        }
                        else
                        {
                            tempSortOperator = "(" + tempColumn + item.ConditionType + item.FromValue.Replace("'", "''") + ")";
                        }
                    }
                }

                // Each condition adds exactly one predicate. The list's count later decides
                // whether whereText exists and which of the two function layouts is generated.
                v_whereList.Add(tempSortOperator);
            }
            // True when fixed conditions exist. In that case no parameter fragment may begin with
            // WHERE, because the static WHERE already precedes the fragments.
            bool hasWhereClause = queryModel.QueryConditionsList.Count > 0;

            // The index lives outside the loop because list and range parameters move it past the
            // rows they consume together.
            int id = 0;
            for (; id < queryModel.QueryParametersExecList.Count; id++)
            {
                var item = queryModel.QueryParametersExecList[id];
                // Name of the PL/pgSQL variable that holds this parameter's WHERE/AND fragment. It
                // is made from ColumnName, CreatorSeq and the suffix WHERE; for example Amount
                // with sequence 2 gives the input Amount2WHERE.
                string tempParamName = MakeValidParameterName(item.ColumnName + item.CreatorSeq + "WHERE");
                string conditionedColumn = string.Empty;
                // Resolves the compared expression as for fixed conditions, but matches names
                // case-insensitively after trimming. Computed columns bound to an Output parameter
                // splice that parameter's value: bare for Float, quoted for other types.
                var viewColumn = queryModel.ViewColumnsList
                    .Where(a => !string.IsNullOrEmpty(a.ColumnName) && a.ColumnName.Trim().ToLower().Equals(item.ColumnName.Trim().ToLower()))
                    .FirstOrDefault();
                if (viewColumn != null)
                {
                    conditionedColumn = queryModel.ObjectWrapperCharacter.LeftWrapper + item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + " ";
                }
                else
                {
                    var newCol = queryModel.QuerySelectedColumnsList.Where(a => !string.IsNullOrEmpty(a.NewColumnName) && a.NewColumnName.Trim().ToLower().Equals(item.ColumnName.Trim().ToLower())).FirstOrDefault();
                    if (newCol != null)
                    {
                        GetQueryParameterExecListViewModel queryParameterExec = queryModel.QueryParametersExecList.Where(a => a.ColumnName.Equals(newCol.NewColumnName) && a.ParamTypeLabel.Equals(ConditionType.Output.ToString())).FirstOrDefault();
                        if (queryParameterExec == null)
                        {
                            conditionedColumn = "(" + (string.IsNullOrEmpty(newCol.Expression) ? "\'\'\'\'" : newCol.Expression) + ") ";
                        }
                        else
                        {
                            string conditionedColumnDataType = queryModel.QuerySelectedColumnsList.Where(a => !string.IsNullOrEmpty(a.NewColumnName) && a.NewColumnName.Equals(item.ColumnName)).Select(a => a.NewColumnDataType).FirstOrDefault();
                            if (conditionedColumnDataType.Equals(NewColumnDataType.Float.ToString()))
                                conditionedColumn = "(\'||REPLACE(CAST(" + queryParameterExec.RealParamName + " as CHAR(255)), \'\', \'\'\'\')||\') ";
                            else
                                conditionedColumn = "(\'\'\'||REPLACE(CAST(" + queryParameterExec.RealParamName + " as CHAR(255)), \'\', \'\'\'\')||\'\'\') ";
                        }
                    }
                }
                // Each fragment variable defaults to '', so a parameter whose block never assigns
                // it adds nothing when the fragments are concatenated.
                v_queryVarDeclarationList.Add(tempParamName + " VARCHAR(1000) default '';");

                // Nvarchar and text parameters become varchar(1000) in the function's argument
                // list. The model's ParamDataType is overwritten, so the type checks in later
                // branches see varchar(1000).
                if (item.ParamDataType.Equals(NewColumnDataType.Nvarchar.ToString()) || item.IsDataType.Equals("text"))
                    item.ParamDataType = "varchar(1000)";

                // Every branch except Output sets the fragment variable to '' when its parameter
                // is NULL, so an unsupplied parameter drops its filter. Otherwise the fragment
                // starts with WHERE ( only for the first row when it is required and no fixed
                // conditions exist. In every other case it starts with AND (.
                if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.ListExclude)) || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.ListInclude)))
                {
                    string v_varTempQuery = string.Empty;
                    if (id == 0 && item.IsRequired && !hasWhereClause)
                    {
                        v_varTempQuery = tempParamName + " := \'WHERE (" + conditionedColumn + item.ParamType + " (";
                    }
                    else
                    {
                        v_varTempQuery = tempParamName + " := \'AND (" + conditionedColumn + item.ParamType + " (";
                    }

                    // Registers the fragment variable so that its runtime value is concatenated
                    // into the dynamic statement after the FROM and WHERE text.
                    string v_tempEqual = tempParamName;
                    v_queryVarList.Add(v_tempEqual);

                    // Iterate query params
                    var queryParameterExecList = queryModel.QueryParametersExecList
                        .Where(a => a.ColumnName == item.ColumnName && a.CreatorSeq == item.CreatorSeq && a.ParamType == item.ParamType)
                        .OrderBy(a => a.ParamSeq)
                        .ToList();

                    List<string> realParamNameList = new List<string>();
                    List<string> checkRealParamNameNullConditionList = new List<string>();

                    foreach (var queryParameterExec in queryParameterExecList)
                    {
                        // Each value is cast to text and quoted with its single quotes doubled;
                        // for example it's becomes 'it''s'. A NULL value makes the CASE yield
                        // NULL, and array_to_string omits NULL elements, so only supplied values
                        // reach the list.
                        string realParamName = "CASE WHEN " + queryParameterExec.RealParamName + " IS NOT NULL THEN ''''||REPLACE(CAST(" + queryParameterExec.RealParamName + " AS CHAR(255)),'''','''''')||'''' END";
                        realParamNameList.Add(realParamName);

                        // The first row opens the IF and later rows chain with AND. The fragment
                        // is therefore cleared only when every value in the list is NULL.
                        if (checkRealParamNameNullConditionList.Count == 0)
                        {
                            string ifCondition = "IF " + queryParameterExec.RealParamName + " IS NULL ";
                            checkRealParamNameNullConditionList.Add(ifCondition);
                        }
                        else
                        {
                            string ifCondition = "AND " + queryParameterExec.RealParamName + " IS NULL ";
                            checkRealParamNameNullConditionList.Add(ifCondition);
                        }

                        if (queryParameterExec.ParamDataType.Equals(NewColumnDataType.Nvarchar.ToString()) || queryParameterExec.IsDataType.Equals("text"))
                            queryParameterExec.ParamDataType = "varchar(1000)";

                        // After the loop, id equals the last row's ParamSeq minus one. The outer
                        // increment lands just after the group only when ParamSeq is each row's
                        // 1-based position in QueryParametersExecList.
                        string v_tempRealParam = queryParameterExec.RealParamName + " " + queryParameterExec.ParamDataType;
                        v_queryDefinitionList.Add(v_tempRealParam);
                        // id = queryParameterExec.ParamSeq-1 skip past processed rows
                        id = queryParameterExec.ParamSeq - 1;
                    }

                    // Generated shape: IF p1 IS NULL AND p2 IS NULL THEN var := ''; ELSE var :=
                    // 'AND (col op (' || array_to_string(ARRAY[...], ',') || '))'; END IF;. With
                    // values a and b this yields AND (col op ('a','b')).
                    string checkRealParamNameNull = String.Join("", checkRealParamNameNullConditionList) + "\r\n THEN \r\n" + tempParamName + " :=\'\';\r\n";
                    v_varTempQuery = checkRealParamNameNull + "ELSE\r\n" + v_varTempQuery + "'||array_to_string(ARRAY[" + string.Join(",", realParamNameList) + "],',')||'))';\r\nEND IF;\r\n";
                    v_queryBodyList.Add(v_varTempQuery);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsNullOrNotNull)))
                {
                    string v_tempIsNullNonNullTypes = string.Empty;
                    if (id == 0 && item.IsRequired && !hasWhereClause)
                    {
                        // A null test builds the fragment from the operator text followed by the
                        // parameter's text, concatenated raw with no quoting or quote doubling.
                        v_tempIsNullNonNullTypes = tempParamName + " := 'WHERE (" + conditionedColumn + item.ParamType;
                    }
                    else
                    {
                        v_tempIsNullNonNullTypes = tempParamName + " := 'AND (" + conditionedColumn + item.ParamType;
                    }
                    string v_tempRealParamName = item.RealParamName + " " + item.ParamDataType;
                    v_queryDefinitionList.Add(v_tempRealParamName);

                    string v_tempIsNullNonNullEqual = tempParamName;
                    v_queryVarList.Add(v_tempIsNullNonNullEqual);

                    v_tempIsNullNonNullTypes = v_tempIsNullNonNullTypes + " '||" + item.RealParamName + "||')';";
                    // The null test is cleared when its parameter is NULL; otherwise it closes
                    // with a parenthesis inside one assignment.
                    string tempIsNullNonNull = "IF " + item.RealParamName + " IS NULL \r\nTHEN\r\n" + tempParamName + " :=\'\';\r\n";
                    v_tempIsNullNonNullTypes = tempIsNullNonNull + "ELSE\r\n" + v_tempIsNullNonNullTypes + "\r\nEND IF;\r\n";
                    v_queryBodyList.Add(v_tempIsNullNonNullTypes);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.FromToRange)))
                {
                    string v_tempQuery = string.Empty;
                    if (id == 0 && item.IsRequired && !hasWhereClause)
                    {
                        v_tempQuery = tempParamName + " := 'WHERE (" + conditionedColumn + "BETWEEN ";
                    }
                    else
                    {
                        v_tempQuery = tempParamName + " := 'AND (" + conditionedColumn + "BETWEEN ";
                    }

                    string v_tempFromTo = tempParamName;
                    v_queryVarList.Add(v_tempFromTo);

                    // Iterate query params
                    var queryParameterExecList = queryModel.QueryParametersExecList
                        .Where(a => a.ColumnName == item.ColumnName && a.CreatorSeq == item.CreatorSeq && a.ParamType == item.ParamType)
                        .OrderBy(a => a.ParamSeq)
                        .ToList();

                    // Include date range rounding in where clause
                    List<string> fromToParamList = new List<string>();
                    List<string> checkParamNullConditionList = new List<string>();
                    List<string> checkParamNullErrorMsgList = new List<string>();

                    foreach (var queryParameterExec in queryParameterExecList)
                    {
                        if (fromToParamList.Count == 0)
                        {
                            // Lower bound: a type name containing date is formatted with TO_CHAR
                            // to date and time. Any other type is cast to text, has its quotes
                            // doubled and is wrapped in quotes.
                            if (queryParameterExec.ParamDataType.Contains("date")) // datetime2, date, datetimeoffset
                            {
                                string fromToParam = "'||''''||TO_CHAR(" + queryParameterExec.RealParamName + " ,'YYYY-MM-DD HH24:MI:SS')||''''||' AND ";
                                fromToParamList.Add(fromToParam);
                            }
                            else
                            {
                                string fromToParam = "'||''''||REPLACE(CAST(" + queryParameterExec.RealParamName + " as CHAR(255)), '''', '''''')||''''||' AND ";
                                fromToParamList.Add(fromToParam);
                            }
                        }
                        else
                        {
                            // Upper bound: timestamp keeps only the day and appends 23:59:59.997,
                            // reaching the end of that day. date uses the full date-time format.
                            // Other types use quoted text with doubled quotes.
                            if (queryParameterExec.ParamDataType.Equals("timestamp"))
                            {
                                string fromToParam = "'||''''||TO_CHAR(" + queryParameterExec.RealParamName + ", 'YYYY-MM-DD') ||' 23:59:59.997'||''''||')';";
                                fromToParamList.Add(fromToParam);
                            }
                            else if (queryParameterExec.ParamDataType.Equals("date"))
                            {
                                string fromToParam = "'||''''||TO_CHAR(" + queryParameterExec.RealParamName + " ,'YYYY-MM-DD HH24:MI:SS')||''''||')';";
                                fromToParamList.Add(fromToParam);
                            }
                            else
                            {
                                string fromToParam = "'||''''||REPLACE(CAST(" + queryParameterExec.RealParamName + " as CHAR(255)), '''', '''''')||''''||')';";
                                fromToParamList.Add(fromToParam);
                            }
                        }

                        // Chaining the rows with AND means the fragment is cleared only when both
                        // bounds are NULL.
                        if (checkParamNullConditionList.Count == 0)
                        {
                            string ifCondition = "IF " + queryParameterExec.RealParamName + " IS NULL ";
                            checkParamNullConditionList.Add(ifCondition);
                        }
                        else
                        {
                            string ifCondition = "AND " + queryParameterExec.RealParamName + " IS NULL ";
                            checkParamNullConditionList.Add(ifCondition);
                        }

                        // When just one bound is missing, the ELSEIF path selects an error row.
                        // The message names the first two rows by label and sequence, so this
                        // branch reads two rows from the group.
                        if (checkParamNullErrorMsgList.Count == 0)
                        {
                            string ifCondition = "ELSEIF " + queryParameterExec.RealParamName + " IS NULL ";
                            checkParamNullErrorMsgList.Add(ifCondition);
                        }
                        else
                        {
                            string ifCondition = "OR " + queryParameterExec.RealParamName + " IS NULL \r\nTHEN\r\nSELECT 'You must supply value for both " + queryParameterExecList[0].ParamLabel + " at #" + queryParameterExecList[0].ParamSeq + " and " + queryParameterExecList[1].ParamLabel + " at #" + queryParameterExecList[1].ParamSeq + "' AS \"Error\";\r\n";
                            checkParamNullErrorMsgList.Add(ifCondition);
                        }

                        if (queryParameterExec.ParamDataType.Equals(NewColumnDataType.Nvarchar.ToString()) || queryParameterExec.IsDataType.Equals("text"))
                            queryParameterExec.ParamDataType = "varchar(1000)";

                        string v_tempRealParam = queryParameterExec.RealParamName + " " + queryParameterExec.ParamDataType;
                        v_queryDefinitionList.Add(v_tempRealParam);
                        // id = queryParameterExec.ParamSeq-1 skip past processed rows
                        id = queryParameterExec.ParamSeq - 1;
                    }

                    // Assembled as IF both NULL THEN var := '' ELSEIF either NULL THEN error
                    // SELECT ELSE var := 'AND (col BETWEEN ' || from || ' AND ' || to || ')'; END
                    // IF;. The pieces of fromToParamList join to close and reopen the literal
                    // around each bound.
                    string checkParamNull = String.Join("", checkParamNullConditionList) + "\r\n THEN \r\n " + tempParamName + ":=\'\';\r\n" + string.Join("", checkParamNullErrorMsgList);
                    v_tempQuery = checkParamNull + "ELSE\r\n" + v_tempQuery + string.Join(" ", fromToParamList) + "\r\nEND IF;\r\n";
                    v_queryBodyList.Add(v_tempQuery);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.Contains)) || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotContain))
                   || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.BeginsWith)) || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotBeginWith))
                   || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.EndsWith)) || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotEndWith)))
                {
                    // The Value placeholder in the operator text is replaced by a REPLACE/CAST
                    // expression over the parameter. The whole clause, ending in a closing
                    // parenthesis, is then assigned as one literal.
                    string tmpConditionType = item.ParamType; // Make a copy of item.ParamType
                    tmpConditionType = tmpConditionType.Replace("Value", "REPLACE(CAST(" + item.RealParamName + " as CHAR(255)),'''','''''')");

                    string v_tempLikeOperator = string.Empty;
                    if (id == 0 && item.IsRequired && !hasWhereClause)
                    {
                        v_tempLikeOperator = tempParamName + ":= 'WHERE (" + conditionedColumn + tmpConditionType + ")';";
                    }
                    else
                    {
                        v_tempLikeOperator = tempParamName + ":= 'AND (" + conditionedColumn + tmpConditionType + ")';";
                    }

                    string v_tempRealParameter = item.RealParamName + " " + item.ParamDataType;
                    v_queryDefinitionList.Add(v_tempRealParameter);

                    string v_tempRealEqual = tempParamName;
                    v_queryVarList.Add(v_tempRealEqual);

                    // Clears the fragment when the parameter is NULL; otherwise the match clause
                    // is assigned.
                    string tempContains = "IF " + item.RealParamName + " IS NULL \r\nTHEN\r\n" + tempParamName + " :=\'\';\r\n";
                    v_tempLikeOperator = tempContains + "ELSE\r\n" + v_tempLikeOperator + "\r\nEND IF;\r\n";
                    v_queryBodyList.Add(v_tempLikeOperator);

                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.Output)))
                {
                    // Output parameters add no filter. They become function arguments typed after
                    // the computed column they feed: date and bit types become varchar(30), and
                    // Nvarchar becomes varchar(1000). A NULL argument is defaulted at the start of
                    // the body, to 0 for float types and to '' otherwise, before any spliced use.
                    string newColumnDataType = queryModel.QuerySelectedColumnsList.Where(a => !string.IsNullOrEmpty(a.NewColumnName) && a.NewColumnName.Equals(item.ColumnName)).Select(a => a.NewColumnDataType).FirstOrDefault();
                    string v_tempRealOutputParam = string.Empty;
                    if (newColumnDataType.ToLower().Contains("date") || newColumnDataType.ToLower().Contains("bit"))
                    {
                        v_tempRealOutputParam = item.RealParamName + " varchar(30)";
                    }
                    else
                    {
                        if (newColumnDataType.Equals(NewColumnDataType.Nvarchar.ToString()))
                            newColumnDataType = "varchar(1000)";

                        v_tempRealOutputParam = item.RealParamName + " " + newColumnDataType;
                    }
                    v_queryDefinitionList.Add(v_tempRealOutputParam);
                    string v_tempCheckRealParamNameNull = string.Empty;
                    if (newColumnDataType.ToLower().Contains("float"))
                       
                        v_tempCheckRealParamNameNull = "IF " + item.RealParamName + " IS NULL \r\nTHEN\r\n " + item.RealParamName + ":=0;\r\nEND IF;\r\n";
                    else
                        v_tempCheckRealParamNameNull = "IF " + item.RealParamName + " IS NULL \r\nTHEN\r\n " + item.RealParamName + ":=\'\';\r\nEND IF;\r\n";

                    v_queryBodyList.Add(v_tempCheckRealParamNameNull);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsEqualTo)) || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsNotEqualTo)))
                {
                    string v_tempQuery = string.Empty;
                    if (id == 0 && item.IsRequired && !hasWhereClause)
                    {
                        v_tempQuery = tempParamName + " := \'WHERE (" + conditionedColumn;
                    }
                    else
                    {
                        v_tempQuery = tempParamName + " := \'AND (" + conditionedColumn;
                    }

                    string v_tempRealParamName = item.RealParamName + " " + item.ParamDataType;
                    v_queryDefinitionList.Add(v_tempRealParamName);

                    string v_tempRealEqual = tempParamName;
                    v_queryVarList.Add(v_tempRealEqual);

                    // Timestamp equality matches a whole day: BETWEEN the day's date and the same
                    // date with 23:59:59.997 appended, or NOT BETWEEN for inequality. date
                    // parameters are compared as YYYY-MM-DD text after the ParamType operator. Any
                    // other type is compared as quoted text with doubled quotes.
                    if (item.ParamDataType.Contains("timestamp"))// This is not Datetime2, but timestamp
                    {
                        if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsEqualTo)))
                        {
                            v_tempQuery += "BETWEEN '||''''||TO_CHAR(" + item.RealParamName + ",'YYYY-MM-DD')||''''||' AND ";
                        }
                        else
                        {
                            v_tempQuery += "NOT BETWEEN '||''''||TO_CHAR(" + item.RealParamName + ",'YYYY-MM-DD')||''''||' AND ";
                        }
                        v_tempQuery += "'||''''|| TO_CHAR(" + item.RealParamName + " ,'YYYY-MM-DD')||' 23:59:59.997'||''''||')';";
                    }
                    else if (item.ParamDataType.Equals("date")) // datetime2, date, datetimeoffset
                        v_tempQuery += item.ParamType + "'||''''||TO_CHAR(" + item.RealParamName + ",'YYYY-MM-DD')||''''||')';";
                    else
                        v_tempQuery += item.ParamType + "'||''''|| REPLACE(CAST(" + item.RealParamName + " as CHAR(255)), '''', '''''')||''''||')';";

                    // As in the other branches, a NULL parameter leaves the fragment empty and so
                    // disables this filter.
                    string checkRealParamNameNull = "IF " + item.RealParamName + " IS NULL \r\nTHEN\r\n" + tempParamName + " :=\'\';\r\n";

                    v_tempQuery = checkRealParamNameNull + "ELSE\r\n" + v_tempQuery + "\r\nEND IF;\r\n";
                    v_queryBodyList.Add(v_tempQuery);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsLessThan)) || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsLessThanOrEqualTo)))
                {
                    string tempQueryMethod = string.Empty;
                    if (id == 0 && item.IsRequired && !hasWhereClause)
                    {
                        tempQueryMethod = tempParamName + " := \'WHERE (" + conditionedColumn + item.ParamType;
                    }
                    else
                    {
                        tempQueryMethod = tempParamName + " := \'AND (" + conditionedColumn + item.ParamType;
                    }

                    string tempParamVariableName = item.RealParamName + " " + item.ParamDataType;
                    v_queryDefinitionList.Add(tempParamVariableName);

                    string variableParamString = tempParamName;
                    v_queryVarList.Add(variableParamString);

                    // Only a timestamp combined with less-than-or-equal is pushed to the end of
                    // its day. A timestamp with strict less-than uses the generic quoted-text
                    // form, and date compares against YYYY-MM-DD text.
                    if (item.ParamDataType.Equals("timestamp") && item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsLessThanOrEqualTo)))
                        tempQueryMethod += "'||''''|| TO_CHAR(" + item.RealParamName + ",'YYYY-MM-DD')||' 23:59:59.997'||''''||')';";
                    else if  (item.ParamDataType.Equals("date"))
                        tempQueryMethod += "'||''''||TO_CHAR(" + item.RealParamName + " ,'YYYY-MM-DD')||''''||')';";
                    else
                        tempQueryMethod += "'||''''||REPLACE(CAST(" + item.RealParamName + " as CHAR(255)), '''', '''''')||''''||')';";

                    string checkRealParamNameNull = "IF " + item.RealParamName + " IS NULL \r\nTHEN\r\n" + tempParamName + " :=\'\';\r\n";

                    tempQueryMethod = checkRealParamNameNull + "ELSE\r\n" + tempQueryMethod + "\r\nEND IF;\r\n";
                    v_queryBodyList.Add(tempQueryMethod);
                }
                else
                {
                    string tempAppend = string.Empty;
                    if (id == 0 && item.IsRequired && !hasWhereClause)
                    {
                        tempAppend = tempParamName + " := \'WHERE (" + conditionedColumn + item.ParamType;
                    }
                    else
                    {
                        tempAppend = tempParamName + " := \'AND (" + conditionedColumn + item.ParamType;
                    }

                    string v_tempRealParamName = item.RealParamName + " " + item.ParamDataType;
                    v_queryDefinitionList.Add(v_tempRealParamName);

                    string v_tempRealEqual = tempParamName;
                    v_queryVarList.Add(v_tempRealEqual);

                    // Any other operator: type names containing date compare against the
                    // YYYY-MM-DD text of the parameter, and all other types against quoted text
                    // with doubled quotes.
                    if (item.ParamDataType.Contains("date")) // datetime2, date, datetimeoffset,timestamp
                        tempAppend += "'||''''||TO_CHAR(" + item.RealParamName + " ,'YYYY-MM-DD')||''''||')';";
                    else
                        tempAppend += "'||''''||REPLACE(CAST(" + item.RealParamName + " as CHAR(255)), '''', '''''')||''''||')';";

                    string v_tempCheckRealParamNameNull = "IF " + item.RealParamName + " IS NULL \r\nTHEN\r\n" + tempParamName + " :=\'\';\r\n";

                    tempAppend = v_tempCheckRealParamNameNull + "ELSE\r\n" + tempAppend + "\r\nEND IF;\r\n";
                    v_queryBodyList.Add(tempAppend);
                }
            }

            #endregion

            #region OrderByClause

            // Each sort term uses the selected column's alias when the sorted column is selected
            // with a NewColumnName and is not a WHERE-only grouping. Otherwise the sort column's
            // own name is wrapped. Its SortType follows after a space.
            foreach (var item in queryModel.QuerySortsByList)
            {
                var tempSortBy = item.ColumnName;

                var newViewCol = queryModel.QuerySelectedColumnsList.Where(a => a.ColumnName.Equals(item.ColumnName) && (string.IsNullOrEmpty(a.GroupingOption) || !a.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.WHERE)))).FirstOrDefault();
                if (newViewCol != null)
                {
                    if (!string.IsNullOrEmpty(newViewCol.NewColumnName))
                    {
                        tempSortBy = newViewCol.NewColumnName;
                    }
                }

                string v_tempAggSortBy = queryModel.ObjectWrapperCharacter.LeftWrapper + tempSortBy + queryModel.ObjectWrapperCharacter.RightWrapper + " " + item.SortType;
                v_sortsByList.Add(v_tempAggSortBy);
            }
            #endregion
            #endregion

            // Every generated function ends with these three arguments. RowIndex and RowSize
            // arrive as text and are converted to integers in the body, and IsEpilogue decides
            // whether the epilogue block runs.
            v_queryDefinitionList.Add("RowIndex VARCHAR(20)");
            v_queryDefinitionList.Add("RowSize VARCHAR(20)");
            v_queryDefinitionList.Add("IsEpilogue BOOLEAN");

            // Build final query parts
            string fromClause = string.Join("\r\n", v_fromList);
            // Fixed conditions become part of the literal statement text. Parameter fragments are
            // joined with || so that their current values are concatenated at run time.
            string whereText = v_whereList.Count > 0 ? $"\r\nWHERE {string.Join("\r\nAND ", v_whereList)}" : string.Empty;
            string whereClauseText = string.Join("||\r\n", v_queryVarList);
            string queryDefinitions = string.Join(",\r\n", v_queryDefinitionList);
            string queryVarDeclaration = string.Join("\r\n", v_queryVarDeclarationList);
            string queryBody = string.Join("\r\n", v_queryBodyList);
            string queryAggregation = string.Join(", ", v_groupList);
            string orderByClause = string.Empty;
            // The epilogue is emitted only when it is non-empty and not an application-page
            // epilogue. It is passed through AddSchemaToAllTables with SQLCatalog and then placed
            // inside IF IsEpilogueBoolean THEN ... END IF;.
            string ifEpilogue = string.IsNullOrEmpty(queryModel.Epilogue) || v_break_Down.IsOpenApplicationPage
                ? string.Empty
                : AddSchemaToAllTables(queryModel.Epilogue, queryModel.SQLCatalog);
            string ifEpilogueToken = string.IsNullOrEmpty(ifEpilogue) ? string.Empty : string.Format("IF IsEpilogueBoolean THEN\r\n{0}\r\nEND IF;", ifEpilogue);

            if (v_sortsByList.Count > 0)
            {
                orderByClause = string.Join(", ", v_sortsByList);
            }
            else
            {
                // Without sort terms, the first displayed column orders the paging. That column is
                // written as its wrapped ColumnName, its NewColumnName when it uses a function, or
                // its expression in parentheses. With no displayed column the result is null,
                // which becomes '' below.
                orderByClause = queryModel.QuerySelectedColumnsList.Where(a => a.DisplayOnOutput).Select(a => string.IsNullOrEmpty(a.Expression) ? (!a.HasFunction ? queryModel.ObjectWrapperCharacter.LeftWrapper + a.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper : queryModel.ObjectWrapperCharacter.LeftWrapper + a.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper) : "(" + a.Expression + ")").FirstOrDefault();
            }

            string selectColumns = string.Join(",\r\n", v_selectColumnList);

            // Each of these pieces is concatenated with || in the PL/pgSQL text, so an empty piece
            // becomes the literal '' to keep the expression valid. Non-empty ORDER BY and GROUP BY
            // text is wrapped as a literal ending in a space, so LIMIT can follow it directly.
            if (string.IsNullOrEmpty(whereClauseText)) whereClauseText = "''";
            if (string.IsNullOrEmpty(orderByClause))
            {
                orderByClause = "''";
            }
            else
            {
                orderByClause = "\'ORDER BY " + orderByClause + " \'";
            }

            if (string.IsNullOrEmpty(queryAggregation))
            {
                queryAggregation = "''";
            }
            else
            {
                queryAggregation = "\'GROUP BY " + queryAggregation + " \'";
            }

            // This layout is used when fixed conditions exist, or when the first parameter is
            // required and not Output. In it, the fragments follow the static WHERE or begin with
            // WHERE themselves. The other layout writes WHERE 1=1 so that fragments beginning with
            // AND attach to it.
            if (v_whereList.Count > 0 || (queryModel.QueryParametersExecList.Count > 0 && queryModel.QueryParametersExecList[0].IsRequired && !queryModel.QueryParametersExecList[0].ParamTypeLabel.Equals(ConditionType.Output.ToString())))
            {
                // RowIndex '-1' or NULL gives offset 0, while for example '40' gives 40. A NULL
                // RowSize pages by the unfiltered row count of the FROM source, so all rows fit on
                // one page. A NULL IsEpilogue counts as FALSE.
                string rowIndexInt = "RowIndexInt := COALESCE(NULLIF(CAST(RowIndex AS INT), -1), 0);\r";
                string rowSizeInt = $"RowSizeInt := COALESCE(CAST(RowSize AS INT), (SELECT COUNT(1) FROM {fromClause}));\r";
                string isEpilogueBoolean = "IsEpilogueBoolean := COALESCE(isepilogue, FALSE);\r";
                // Supplies the header text placed in front of the parenthesised argument list.
                v_query = GeneratePostgreSQLCreatedQuerySegment(queryModel);
                // When RowIndex is not '-1', one page is returned with Count set to NULL and no
                // count query runs. A NULL RowIndex makes the comparison NULL, so the ELSE path
                // runs instead.
                string queryWithIndex = $"IF RowIndex != \'-1\' THEN\r" +
                    $"mySqlStmt := 'SELECT json_build_object(\'\'Result\'\', json_agg(t), \'\'Count\'\', NULL)\r" +
                    $"FROM (SELECT {selectColumns}\r\nFROM {fromClause}{whereText}\'||\r\n{whereClauseText}||\r\n{queryAggregation}||\r\n{orderByClause}||\r\n\'LIMIT \' || RowSizeInt || \' OFFSET \' || RowIndexInt || \' )t';\r" +
                    $"EXECUTE mySqlStmt INTO result;\r";

                // The ELSE path runs the count statement first and then the page, putting
                // count_result into the JSON Count field. The doubled quotes around Result and
                // Count become quoted keys once the literal is read.
                string queryWithoutIndex = $"mySqlStmt := 'SELECT json_build_object(\'\'Result\'\', json_agg(t), \'\'Count\'\', ' || count_result || ')\r" +
                    $"FROM (SELECT {selectColumns}\r\nFROM {fromClause}{whereText}\'||\r\n{whereClauseText}||\r\n{queryAggregation}||\r\n{orderByClause}||\r\n\'LIMIT \' || RowSizeInt || \' OFFSET \' || RowIndexInt || \' )t';\r" +
                    $"EXECUTE mySqlStmt INTO result;\r";

                string queryCount = string.Empty;
                if (!string.IsNullOrEmpty(queryAggregation))
                {
                    // With grouping, the count wraps the grouped statement, so it counts groups
                    // rather than source rows.
                    queryCount = $"mySqlCountStmt := 'SELECT COUNT(*) \r\n FROM (SELECT * FROM {fromClause}{whereText}\'||\r\n{whereClauseText}||\r\n{queryAggregation}|| \' )t';\r" +
                    $"EXECUTE mySqlCountStmt INTO count_result;\r";
                }
                else
                {
                    queryCount = $"mySqlCountStmt := 'SELECT COUNT(*) \r\n FROM (SELECT * FROM {fromClause}{whereText}\'||\r\n{whereClauseText}|| \' )t';\r" +
                    $"EXECUTE mySqlCountStmt INTO count_result;\r";
                }

                // The body declares the fixed working variables and one fragment variable per
                // parameter. It then runs the parameter IF blocks, which must come before the
                // paging statements that read those variables. After them come the paging IF/ELSE,
                // the optional epilogue block and RETURN result.
                v_query = $"{v_query}\r\n(\r\n{queryDefinitions}\r\n)\r\nRETURNS JSON AS $$\r\nDECLARE\r" +
                    $"mySqlStmt TEXT;\rmySqlCountStmt TEXT;\rcount_result INT;\rRowIndexInt INT;\rRowSizeInt INT;\rIsEpilogueBoolean BOOLEAN;\rresult JSON;\r" +
                    $"{queryVarDeclaration}\r\nBEGIN\r\n" +
                    $"{queryBody}" +
                    $"{rowIndexInt}" +
                    $"{rowSizeInt}" +
                    $"{isEpilogueBoolean}" +
                    $"{queryWithIndex}" +
                    $"ELSE\r" +
                    $"{queryCount}" +
                    $"{queryWithoutIndex}" +
                    $"END IF;\r\n" +
                    $"{ifEpilogueToken}" +
                    $"\r\nRETURN result;\r\nEND;\r\n$$ LANGUAGE plpgsql;";

                logger.Debug("Generated PostgreSQL Query SQL:");
                logger.Debug(v_query);
            }

            else
            {
                string rowIndexInt = "RowIndexInt := COALESCE(NULLIF(CAST(RowIndex AS INT), -1), 0);\r";
                // Here the default page size counts the model's FromObjectName in public, written
                // in double quotes, not the record source that may have been chosen for FROM.
                string rowSizeInt = "RowSizeInt := COALESCE(CAST(RowSize AS INT), (SELECT COUNT(1) FROM public.\"" + queryModel.FromObjectName + "\"));\r";
                string isEpilogueBoolean = "IsEpilogueBoolean := COALESCE(isepilogue, FALSE);\r";
                v_query = GeneratePostgreSQLCreatedQuerySegment(queryModel);
                string queryWithIndex = $"IF RowIndex != \'-1\' THEN\r" +
                    $"mySqlStmt := 'SELECT json_build_object(\'\'Result\'\', json_agg(t), \'\'Count\'\', NULL)\r" +
                    $"FROM (SELECT {selectColumns}\r\nFROM {fromClause}\r\nWHERE 1=1 " +
                    $"'||\r\n{whereClauseText}||\r\n{queryAggregation}||\r\n{orderByClause}||\r\n\'LIMIT \' || RowSizeInt || \' OFFSET \' || RowIndexInt || \' )t';\r" +
                    $"EXECUTE mySqlStmt INTO result;\r";
                string queryWithoutIndex = $"mySqlStmt := 'SELECT json_build_object(\'\'Result\'\', json_agg(t), \'\'Count\'\', ' || count_result || ')\r" +
                    $"FROM (SELECT {selectColumns}\r\nFROM {fromClause}\r\nWHERE 1=1 " +
                    $"'||\r\n{whereClauseText}||\r\n{queryAggregation}||\r\n{orderByClause}||\r\n\'LIMIT \' || RowSizeInt || \' OFFSET \' || RowIndexInt || \' )t';\r" +
                    $"EXECUTE mySqlStmt INTO result;\r";
                string queryCount = string.Empty;
                if (!string.IsNullOrEmpty(queryAggregation))
                {
                    // The count subquery selects the grouping columns, so with GROUP BY it yields
                    // one row per group.
                    string selectCountAggregationColumns = (string.IsNullOrEmpty(string.Join(", ", v_groupList)) ? "*" : string.Join(", ", v_groupList));
                    queryCount = $"mySqlCountStmt := 'SELECT COUNT(*) \r\n FROM (SELECT {selectCountAggregationColumns} FROM {fromClause}\r\nWHERE 1=1 '||\r\n{whereClauseText}||\r\n{queryAggregation}|| \' )t';\r" +
                    $"EXECUTE mySqlCountStmt INTO count_result;\r";
                }
                else
                {
                    queryCount = $"mySqlCountStmt := 'SELECT COUNT(*) \r\n FROM (SELECT COUNT(*) \r\n FROM {fromClause}\r\nWHERE 1=1 '||\r\n{whereClauseText}|| \' )t';\r" +
                    $"EXECUTE mySqlCountStmt INTO count_result;\r";
                }

                // Same layout as the other branch. Only the WHERE 1=1 base, the count statements
                // and the default page size differ.
                v_query = $"{v_query}\r\n(\r\n{queryDefinitions}\r\n)\r\nRETURNS JSON AS $$\r\nDECLARE\r" +
                    $"mySqlStmt TEXT;\rmySqlCountStmt TEXT;\rcount_result INT;\rRowIndexInt INT;\rRowSizeInt INT;\rIsEpilogueBoolean BOOLEAN;\rresult JSON;\r" +
                    $"{queryVarDeclaration}\rBEGIN\r\n" +
                    $"{queryBody}" +
                    $"{rowIndexInt}" +
                    $"{rowSizeInt}" +
                    $"{isEpilogueBoolean}" +
                    $"{queryWithIndex}" +
                    $"ELSE\r" +
                    $"{queryCount}" +
                    $"{queryWithoutIndex}" +
                    $"END IF;\r\n" +
                    $"{ifEpilogueToken}" +
                    $"\r\nRETURN result;\r\nEND;\r\n$$ LANGUAGE plpgsql;";

                logger.Debug("Generated PostgreSQL Query SQL:");
                logger.Debug(v_query);
            }

            // Returns the complete function text, which both branches have also written to the
            // debug log.
            return v_query;
        }
        #endregion
    }
}
