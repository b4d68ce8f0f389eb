/*
 * Turns a saved query definition into the text of a SQL Server stored procedure that runs the
 * query as dynamic SQL, with optional filters, sorting, pivoting, paging and a row count.
 * GenerateMSSQLQuery first walks the selected columns to build the SELECT and GROUP BY lists, then
 * turns static conditions into WHERE terms. Each runtime parameter becomes a procedure parameter
 * plus an NVARCHAR fragment variable, which the generated code fills with a WHERE or AND term only
 * when the parameter has a value. The collected pieces are joined into statements that build
 * @pelrimexSqlStmt and @pelrimexSqlCountStmt, run them with sp_executesql and can append an
 * epilogue block. The method changes the model it is given: it doubles quotes in expressions,
 * inlines references between computed columns, lowercases condition data types and rewrites some
 * parameter data types, so passing the same model twice doubles its quotes again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using WelveRio.Models.DataControllerModels;
using log4net;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Newtonsoft.Json;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Helpers
{
    public partial class GenerateHelper
    {
        public static string GenerateMSSQLQuery(GetCreatedQueryDetailViewModel queryModel)
        {
            // Each list collects one kind of fragment and is joined once near the end.
            // selectClause, groupByClause, fromClause, whereClause and orderByClause shape the
            // inner query. procedureParameters feeds both the procedure signature and the
            // sp_executesql parameter definition. declaration holds DECLARE lines, and
            // parameterAssignment holds the IF/SET blocks that fill the fragment variables.
            // parameters holds the '+@var+N' splice tokens placed after the static WHERE.
            var selectClause = new List<string>();
            var groupByClause = new List<string>();
            var fromClause = new List<string>();
            var whereClause = new List<string>();
            var parameters = new List<string>();
            var declaration = new List<string>();
            var procedureParameters = new List<string>();
            var parameterAssignment = new List<string>();
            var orderByClause = new List<string>();

            // Doubles every single quote in each non-empty expression once, before anything else.
            // Expressions are later copied into the N'...' literal that holds the dynamic query,
            // so a value written 'a' becomes ''a'' here and the inner query reads 'a' again. Later
            // inlining copies these already-doubled expressions into other expressions and
            // conditions, so they are not doubled again.
            queryModel.QuerySelectedColumnsList.Where(w => !string.IsNullOrEmpty(w.Expression)).ToList()
                .ForEach(s => s.Expression = s.Expression.Replace("'", "''"));
            // Builds the select and group-by lists in column order. The index is a plain loop
            // variable because the computed-column branches below set it to -1 to restart the
            // whole pass after they rewrite other columns' expressions.
            for (int i = 0; i < queryModel.QuerySelectedColumnsList.Count; i++)
            {
                var item = queryModel.QuerySelectedColumnsList[i];
                // Hidden columns skip the SELECT list entirely but can still add a GROUP BY entry
                // in the else branch at the end of this loop.
                if (item.DisplayOnOutput)
                {
                    // A non-empty ColumnName marks a physical column of the source. An empty
                    // ColumnName with a NewColumnName marks a computed column, whose value comes
                    // from an expression or an output parameter. An item with neither name adds
                    // nothing.
                    if (!string.IsNullOrEmpty(item.ColumnName))
                    {
                        // Physical column with an alias. An alias cannot be referenced from
                        // another column of the same SELECT, so every other expression that
                        // mentions the alias in wrappers is rewritten to the physical column
                        // before this column is emitted.
                        if (!string.IsNullOrEmpty(item.NewColumnName))
                        {
                            foreach (var col in queryModel.QuerySelectedColumnsList)
                            {
                                if (col.Expression != null)
                                {
                                    // Replaces a wrapped alias such as [Total] with the wrapped
                                    // physical name such as [Qty] in the expression. The
                                    // replacement is skipped when the expression also contains a
                                    // dot, the right wrapper, the alias and the right wrapper in
                                    // that sequence.
                                    if (col.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper +
                                                                item.NewColumnName +
                                                                queryModel.ObjectWrapperCharacter.RightWrapper) && !col.Expression.Contains(
                                        "." + queryModel.ObjectWrapperCharacter.RightWrapper +
                                        item.NewColumnName +
                                        queryModel.ObjectWrapperCharacter.RightWrapper))
                                    {
                                        col.Expression = col.Expression.Replace(
                                            queryModel.ObjectWrapperCharacter.LeftWrapper +
                                            item.NewColumnName +
                                            queryModel.ObjectWrapperCharacter.RightWrapper,
                                            queryModel.ObjectWrapperCharacter.LeftWrapper +
                                            item.ColumnName +
                                            queryModel.ObjectWrapperCharacter.RightWrapper);
                                    }
                                }
                            }

                            // Any non-empty grouping option other than GROUPBY is written as a
                            // function call around the column, with the option text itself used as
                            // the function name.
                            if (!string.IsNullOrEmpty(item.GroupingOption) &&
                                !item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY)))
                            {
                                // Data types whose name contains int (int, bigint, smallint,
                                // tinyint) are treated specially for SUM and AVG. The column is
                                // first cast to BIGINT, so summing many large int values does not
                                // overflow the int range. With [ and ] as wrappers, SUM on Qty of
                                // type int aliased Total gives SUM(CAST([Qty]  AS BIGINT)) AS
                                // [Total]. Other functions, and columns of other types, keep the
                                // column as it is, for example MAX([Price]) AS [Top].
                                if (item.IsDataType.Contains("int"))
                                {
                                    if (item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.AVG)) ||
                                        item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.SUM)))
                                    {
                                        selectClause.Add(item.GroupingOption + "(CAST([" + item.ColumnName + "]  AS BIGINT)) AS [" +
                                                 item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                                    }
                                    else
                                    {
                                        selectClause.Add(item.GroupingOption + "([" + item.ColumnName + "]) AS [" +
                                                 item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                                    }
                                }
                                else
                                {
                                    selectClause.Add(item.GroupingOption + "([" + item.ColumnName + "]) AS [" +
                                             item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                                }
                            }
                            else
                            {
                                // Columns without an aggregate are selected as they are, except
                                // text columns, which are cast to NVARCHAR(MAX). The text type
                                // cannot be used in GROUP BY or ORDER BY, and the generated result
                                // is always numbered with ROW_NUMBER over an ORDER BY.
                                if (item.IsDataType.Equals("text"))
                                {
                                    selectClause.Add("CAST([" + item.ColumnName + "]  AS NVARCHAR(MAX)) AS [" +
                                             item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                                }
                                else
                                {
                                    selectClause.Add(queryModel.ObjectWrapperCharacter.LeftWrapper + item.ColumnName + "] AS [" +
                                             item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                                }
                            }
                        }
                        else
                        {
                            // The same shapes as the aliased case above, except that the column
                            // keeps its own name as the output name, for example MAX([Price]) AS
                            // [Price].
                            if (!string.IsNullOrEmpty(item.GroupingOption) &&
                                !item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY)))
                            {
                                if (item.IsDataType.Contains("int"))
                                {
                                    if (item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.AVG)) ||
                                        item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.SUM)))
                                    {
                                        selectClause.Add(item.GroupingOption + "(CAST([" + item.ColumnName + "]  AS BIGINT)) AS [" +
                                                 item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                                    }
                                    else
                                    {
                                        selectClause.Add(item.GroupingOption + "([" + item.ColumnName + "]) AS [" +
                                                 item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                                    }
                                }
                                else
                                {
                                    selectClause.Add(item.GroupingOption + "([" + item.ColumnName + "]) AS [" + item.ColumnName +
                                             queryModel.ObjectWrapperCharacter.RightWrapper);
                                }
                            }
                            else
                            {
                                if (item.IsDataType.Equals("text"))
                                {
                                    selectClause.Add("CAST([" + item.ColumnName + "]  AS NVARCHAR(MAX)) AS [" + item.ColumnName +
                                             queryModel.ObjectWrapperCharacter.RightWrapper);
                                }
                                else
                                {
                                    // A plain column with no alias, no function and no text cast
                                    // is emitted as the wrapped name alone, for example [Price].
                                    selectClause.Add(queryModel.ObjectWrapperCharacter.LeftWrapper + item.ColumnName +
                                             queryModel.ObjectWrapperCharacter.RightWrapper);
                                }
                            }
                        }

                        // GROUPBY adds the column to the GROUP BY list. This runs here for
                        // displayed columns and again in the else branch below for hidden ones, so
                        // a query can group by a column without showing it.
                        if (!string.IsNullOrEmpty(item.GroupingOption))
                        {
                            if (item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY)))
                            {
                                // The duplicate test asks whether the column name contains any
                                // entry already in the list, and a new entry is added only when
                                // none does. A text column is grouped on its NVARCHAR(MAX) cast,
                                // so the GROUP BY entry matches the cast in the select list.
                                if (!groupByClause.Any(item.ColumnName.Contains))
                                {
                                    if (item.IsDataType.Equals("text"))
                                    {
                                        groupByClause.Add("CAST([" + item.ColumnName + "]  AS NVARCHAR(MAX))");
                                    }
                                    else
                                    {
                                        groupByClause.Add(queryModel.ObjectWrapperCharacter.LeftWrapper + item.ColumnName +
                                                          queryModel.ObjectWrapperCharacter.RightWrapper);
                                    }
                                }
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(item.NewColumnName))
                    {
                        // With no expression, the value comes from the output parameter whose
                        // ColumnName equals this column's NewColumnName. If there is no such
                        // parameter, the column becomes an empty string.
                        if (string.IsNullOrEmpty(item.Expression))
                        {
                            var param = queryModel.QueryParametersExecList.Where(a =>
                                    a.ColumnName.Equals(item.NewColumnName) && a.ParamType.Equals(
                                        Utility.GetEnumDescription(Constants.ConditionType
                                            .Output)))
                                .FirstOrDefault();
                            if (param != null)
                            {
                                // Builds the text that splices the parameter into the dynamic
                                // literal, chosen by NewColumnDataType. For Nvarchar, '''+@p+'''
                                // ends the literal, adds the value and reopens it, with a quote on
                                // each side, so the inner query sees 'value'. Datetime wraps the
                                // same quoted value in CONVERT with style 120, and Bit converts
                                // the value to NVARCHAR(10) before quoting it. Float splices the
                                // value without quotes, so it stays a number. Any other data type
                                // leaves realParam empty.
                                var realParam = string.Empty;
                                if (item.NewColumnDataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()))
                                    realParam = "'''+" + param.RealParamName + "+'''";
                                else if (item.NewColumnDataType.Equals(Constants.NewColumnDataType.Datetime.ToString()))
                                    realParam = "CONVERT(datetime, '''+" + param.RealParamName + "+''', 120)";
                                else if (item.NewColumnDataType.Equals(Constants.NewColumnDataType.Bit.ToString()))
                                    realParam = "'''+CONVERT(NVARCHAR(10), " + param.RealParamName + ")+'''";
                                else if (item.NewColumnDataType.Equals(Constants.NewColumnDataType.Float.ToString()))
                                    realParam = "'+CAST(" + param.RealParamName + " AS NVARCHAR(255))+'";

                                // Inlines the parameter text into every other column's expression
                                // that refers to this column. The column itself is skipped by
                                // comparing NewColumnName.
                                var update = false;
                                foreach (var col in queryModel.QuerySelectedColumnsList)
                                {
                                    if (col.Expression != null)
                                    {
                                        if (col.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper +
                                                                    item.NewColumnName +
                                                                    queryModel.ObjectWrapperCharacter.RightWrapper) &&
                                            !col.NewColumnName.Equals(item.NewColumnName))
                                        {
                                            col.Expression = col.Expression.Replace(
                                                queryModel.ObjectWrapperCharacter.LeftWrapper + item.NewColumnName +
                                                queryModel.ObjectWrapperCharacter.RightWrapper, realParam);
                                            update = true;
                                        }
                                    }
                                }

                                // If any expression changed, columns already emitted may hold
                                // stale text. The select list is cleared and i is set to -1, so
                                // the loop's increment restarts at the first column. On the next
                                // pass the rewritten expressions no longer contain the bracketed
                                // name, unless the inserted text itself contains it, so this item
                                // falls through to the else branch and is emitted.
                                if (update)
                                {
                                    i = -1;
                                    selectClause.Clear();
                                }
                                else
                                {
                                    // Grouping options NONE, GROUPBY and WHERE mean no aggregate.
                                    // Any other option wraps the parameter text as option([text])
                                    // AS [name].
                                    if (!string.IsNullOrEmpty(item.GroupingOption) &&
                                        !item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.NONE)) &&
                                        !item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY)) &&
                                        !item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.WHERE)))
                                    {
                                        var col = item.GroupingOption + "([" + realParam + "]) AS [" + item.NewColumnName +
                                                  queryModel.ObjectWrapperCharacter.RightWrapper;
                                        selectClause.Add(col);
                                    }
                                    else
                                    {
                                        // Without an aggregate, the spliced value is selected
                                        // directly under the computed column's name, for example
                                        // '''+@p+''' AS [Label] for an Nvarchar column.
                                        var col = realParam + " AS [" + item.NewColumnName +
                                                  queryModel.ObjectWrapperCharacter.RightWrapper;
                                        selectClause.Add(col);
                                    }
                                }
                            }
                            else
                            {
                                // With no output parameter, references to this column in other
                                // expressions become ''''. The inner query reads that as an empty
                                // string literal, and the column itself is selected the same way.
                                var update = false;
                                foreach (var col in queryModel.QuerySelectedColumnsList)
                                {
                                    if (col.Expression != null)
                                    {
                                        if (col.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper +
                                                                    item.NewColumnName +
                                                                    queryModel.ObjectWrapperCharacter.RightWrapper) &&
                                            !col.NewColumnName.Equals(item.NewColumnName))
                                        {
                                            col.Expression = col.Expression.Replace(
                                                queryModel.ObjectWrapperCharacter.LeftWrapper + item.NewColumnName +
                                                queryModel.ObjectWrapperCharacter.RightWrapper, "''''");
                                            update = true;
                                        }
                                    }
                                }

                                if (update)
                                {
                                    i = -1;
                                    selectClause.Clear();
                                }
                                else
                                {
                                    var col = "'''' AS [" + item.NewColumnName +
                                              queryModel.ObjectWrapperCharacter.RightWrapper;
                                    selectClause.Add(col);
                                }
                            }
                        }
                        else
                        {
                            // With an expression, references from other computed columns are
                            // replaced by this expression in parentheses, which keeps operator
                            // precedence. If Net holds [Gross] - [Tax] and Pct holds [Net] / 2,
                            // Pct becomes ([Gross] - [Tax]) / 2, and the pass restarts so Pct is
                            // emitted with the new text.
                            var update = false;
                            foreach (var col in queryModel.QuerySelectedColumnsList)
                            {
                                if (col.Expression != null)
                                {
                                    if (col.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper +
                                                                item.NewColumnName +
                                                                queryModel.ObjectWrapperCharacter.RightWrapper) &&
                                        !col.NewColumnName.Equals(item.NewColumnName))
                                    {
                                        col.Expression = col.Expression.Replace(
                                            queryModel.ObjectWrapperCharacter.LeftWrapper + item.NewColumnName +
                                            queryModel.ObjectWrapperCharacter.RightWrapper,
                                            "(" + item.Expression + ")");
                                        update = true;
                                    }
                                }
                            }

                            // Same restart rule as above: any change clears the select list and
                            // resets i, and a column is emitted only on a pass where nothing
                            // refers to it.
                            if (update)
                            {
                                i = -1;
                                selectClause.Clear();
                            }
                            else
                            {
                                // An option other than NONE, GROUPBY or WHERE wraps the whole
                                // expression, for example SUM([Gross] - [Tax]) AS [Net]. Otherwise
                                // the expression is selected as it is under the new name.
                                if (!string.IsNullOrEmpty(item.GroupingOption) &&
                                    !item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.NONE)) &&
                                    !item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY)) &&
                                    !item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.WHERE)))
                                {
                                    var col = item.GroupingOption + "(" + item.Expression + ") AS [" +
                                              item.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    selectClause.Add(col);
                                }
                                else
                                {
                                    var col = item.Expression + " AS [" + item.NewColumnName +
                                              queryModel.ObjectWrapperCharacter.RightWrapper;
                                    selectClause.Add(col);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Hidden columns contribute only to GROUP BY, with the same duplicate test and
                    // text cast as displayed columns.
                    if (!string.IsNullOrEmpty(item.GroupingOption))
                    {
                        if (item.GroupingOption.Equals(Utility.GetEnumDescription(GroupingOption.GROUPBY)))
                        {
                            if (!groupByClause.Any(item.ColumnName.Contains))
                            {
                                if (item.IsDataType.Equals("text"))
                                {
                                    groupByClause.Add("CAST([" + item.ColumnName + "]  AS NVARCHAR(MAX))");
                                }
                                else
                                {
                                    groupByClause.Add(queryModel.ObjectWrapperCharacter.LeftWrapper + item.ColumnName +
                                                      queryModel.ObjectWrapperCharacter.RightWrapper);
                                }
                            }
                        }
                    }
                }
            }

            // BreakDownEpilogue parses the epilogue text. Its IsOpenApplicationPage flag and
            // RecordSource decide the FROM source here, and the same flag decides further down
            // whether an epilogue block is emitted.
            var breakdownEpilogue = BreakDownEpilogue(queryModel.Epilogue);

            //From clause
            if (breakdownEpilogue.IsOpenApplicationPage && !string.IsNullOrEmpty(breakdownEpilogue.RecordSource))
            {
                // With an open application page and a non-empty record source, the query reads
                // from that source as one wrapped name. Otherwise it reads from the model's object
                // through a three-part name in the EQQuery database under the model's SQLSchema.
                fromClause.Add(queryModel.ObjectWrapperCharacter.LeftWrapper + breakdownEpilogue.RecordSource +
                         queryModel.ObjectWrapperCharacter.RightWrapper);
            }
            else
            {
                fromClause.Add("[EQQuery].[" + queryModel.SQLSchema + "].[" + queryModel.FromObjectName +
                         queryModel.ObjectWrapperCharacter.RightWrapper);
            }

            #region Debug logging

            // These lines only write diagnostics to the class logger and do not affect the
            // generated text.
            logger.Debug($"=== MSSQL Query Generation Debug - {DateTime.Now:MM/dd/yyyy h:mm:ss tt} ===");
            logger.Debug($"Query ID: {queryModel.SQLExecId}");
            logger.Debug($"Conditions Count: {queryModel.QueryConditionsList?.Count ?? 0}");

            #endregion

            //Where clause
            foreach (var item in queryModel.QueryConditionsList)
            {
                // Each static condition becomes one parenthesized term in whereClause, and the
                // terms are later joined with AND under a single WHERE. The logging here only
                // records the condition's inputs.
                logger.Debug(
                    $"Processing Condition: FunctionId={item.FunctionId}, HasFunction={item.FunctionArgs != null}, ConditionType={item.ConditionTypeLabel}");
                logger.Debug($"  Item.FromValue: '{item.FromValue}'");
                logger.Debug($"  Item.IsDataType: '{item.IsDataType}'");
                logger.Debug($"  Item.ColumnName: '{item.ColumnName}'");
                if (item.FunctionArgs != null)
                {
                    logger.Debug($"  Function Args Count: {item.FunctionArgs.Args?.Count ?? 0}");
                    logger.Debug($"  SyntaxTemplate: {item.FunctionArgs.SyntaxTemplate}");
                }

                // whereClauseItem is the left-hand side of the term. It is a wrapped view column
                // followed by a space, a computed column's value in parentheses, or an empty
                // string when the name matches neither.
                var whereClauseItem = "";
                //check if column is already declared in select but using another column name
                var col = queryModel.ViewColumnsList.Where(a => a.ColumnName.Equals(item.ColumnName))
                    .FirstOrDefault();
                // A name not found among the view columns is looked up as a computed column that
                // has no physical column. Its left side is then the expression as already
                // quote-doubled and inlined by the select pass, or '''' for an empty string.
                if (col == null)
                {
                    var newCol = queryModel.QuerySelectedColumnsList.Where(a => !string.IsNullOrEmpty(a.NewColumnName) &&
                                                 a.NewColumnName.Equals(item.ColumnName) &&
                                                 string.IsNullOrEmpty(a.ColumnName))
                        .FirstOrDefault();
                    if (newCol != null)
                    {
                        var param = queryModel.QueryParametersExecList.Where(a =>
                                a.ColumnName.Equals(newCol.NewColumnName) && a.ParamTypeLabel.Equals(
                                    Constants.ConditionType
                                        .Output.ToString()))
                            .FirstOrDefault();
                        if (param == null)
                        {
                            whereClauseItem = "(" +
                                              (string.IsNullOrEmpty(newCol.Expression) ? "''''" : newCol.Expression) +
                                              ")";
                        }
                        else
                        {
                            // When the computed column draws on an output parameter and has no
                            // expression, the parameter value is cast to NVARCHAR(255) and spliced
                            // between quotes, so the inner condition compares against a string.
                            whereClauseItem = "(" +
                                              (string.IsNullOrEmpty(newCol.Expression)
                                                  ? "'''+REPLACE(CAST(" + param.RealParamName +
                                                    " as NVARCHAR(255)), '', '''')+'''"
                                                  : newCol.Expression) + ")";
                        }
                    }
                }
                else
                    whereClauseItem = queryModel.ObjectWrapperCharacter.LeftWrapper + item.ColumnName + "] ";

                // Receives the finished term for this condition. Exactly one branch of the chain
                // below assigns it.
                var constructedFromValue = string.Empty;

                #region Function-related

                // IsDataType is lowercased on the model itself, so the exact comparisons below
                // with datetime, smalldatetime and text work whatever case the model held.
                if (!string.IsNullOrEmpty(item.IsDataType))
                {
                    item.IsDataType = item.IsDataType.ToLower();
                }

                var left = queryModel.ObjectWrapperCharacter.LeftWrapper;
                var right = queryModel.ObjectWrapperCharacter.RightWrapper;

                // When the condition applies a function to the column, the function's arguments
                // are rendered with the object wrappers and substituted into its syntax template,
                // whose backslashes are doubled first. In every with-function branch this function
                // syntax, not whereClauseItem, is the left side. Without a template it is an empty
                // string.
                var processedParameterValuesEnrollment = item.FunctionArgs?.Args != null
                    ? ProcessQueryFunctionArguments(item.FunctionArgs.Args, left, right)
                    : new List<string>();
                var safeSyntaxTemplateEnrollment =
                    item.FunctionArgs?.SyntaxTemplate?.Replace("\\", "\\\\");
                var functionSyntaxEnrollment = safeSyntaxTemplateEnrollment != null &&
                                               processedParameterValuesEnrollment != null
                    ? ReplaceTemplateFunctionParamPlaceholders(safeSyntaxTemplateEnrollment,
                        processedParameterValuesEnrollment)
                    : string.Empty;

                logger.Debug($"  FunctionSyntax: {functionSyntaxEnrollment}");

                #endregion

                // List conditions put ConditionType as the operator text and the value list in
                // parentheses after it. Without a function, only the quotes in FromValue are
                // doubled. With a left side of [Region] , an operator of IN and the value 'N','S',
                // the term is ([Region] IN(''N'',''S'')), which the inner query reads as ([Region]
                // IN('N','S')).
                if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.ListInclude)) ||
                    item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.ListExclude)))
                {
                    // With a function, the whole list text goes through
                    // FormatConstantBasedOnDataType instead of plain quote doubling.
                    if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) // With function
                    {
                        // Format the list value by data type
                        var functionParams =
                            FormatConstantBasedOnDataType(item.FromValue,
                                item.IsDataType);
                        constructedFromValue =
                            $"({functionSyntaxEnrollment}{item.ConditionType}({functionParams}))";
                    }
                    else
                    {
                        var tmp = item.FromValue.Replace("'", "''");
                        constructedFromValue = "(" + whereClauseItem + item.ConditionType + "(" + tmp + "))";
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsNullOrNotNull)))
                {
                    // Null checks append FromValue after the operator text exactly as given, with
                    // one space between them and no quote doubling.
                    if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) // With function
                    {
                        constructedFromValue = $"({functionSyntaxEnrollment}{item.ConditionType} {item.FromValue})";
                    }
                    else
                    {
                        constructedFromValue = "(" + whereClauseItem + item.ConditionType + " " + item.FromValue + ")";
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.FromToRange)))
                {
                    // Ranges on date-and-time types extend the upper bound to the end of its day,
                    // so a range ending on day D also includes rows later on D. This applies to
                    // every type name containing datetime: datetime, smalldatetime, datetime2 and
                    // datetimeoffset. Other types, date included, use both bounds as given.
                    if (item.IsDataType.Contains("datetime"))
                    {
                        // smalldatetime has minute precision, so the plain form appends ' 23:59'
                        // to the upper bound as a string concatenation inside the query, giving
                        // 'D'+' 23:59'. The function form quadruples each quote in both bounds and
                        // appends SmallDateTimeRounding from Constants as its own quoted literal.
                        if (item.IsDataType.Equals("smalldatetime"))
                        {
                            if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) //With function
                                constructedFromValue =
                                    $"({functionSyntaxEnrollment} BETWEEN {item.FromValue.Replace("'", "''''")} AND {item.ToValue.Replace("'", "''''")} + ''{SmallDateTimeRounding}'')";
                            else
                                constructedFromValue = "(" + whereClauseItem + "BETWEEN " +
                                                       item.FromValue.Replace("'", "''")
                                                       + " AND " + item.ToValue.Replace("'", "''") +
                                                       "+'' 23:59'')";
                        }
                        else
                        {
                            // Other datetime types append ' 23:59:59.997'. That is the last time
                            // of day the datetime type can hold, because it stores time in steps
                            // of about three milliseconds. The function form appends
                            // DateTimeRounding from Constants instead.
                            if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) //With function
                                constructedFromValue =
                                    $"({functionSyntaxEnrollment} BETWEEN {item.FromValue.Replace("'", "''''")} AND {item.ToValue.Replace("'", "''''")} + ''{DateTimeRounding}'')";
                            else
                                constructedFromValue = "(" + whereClauseItem + "BETWEEN " +
                                                       item.FromValue.Replace("'", "''")
                                                       + " AND " + item.ToValue.Replace("'", "''") +
                                                       "+'' 23:59:59.997'')";
                        }
                    }
                    else
                    {
                        // Ranges on other types: with a function, both bounds are formatted by
                        // data type; without one, only their quotes are doubled.
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) // With function
                        {
                            var formattedFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            var formattedToValue = FormatConstantBasedOnDataType(item.ToValue, item.IsDataType);
                            constructedFromValue =
                                $"({functionSyntaxEnrollment} BETWEEN {formattedFromValue} AND {formattedToValue})";
                        }
                        else
                            constructedFromValue = "(" + whereClauseItem + "BETWEEN " +
                                                   item.FromValue.Replace("'", "''")
                                                   + " AND " + item.ToValue.Replace("'", "''") + ")";
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.Contains)) ||
                         item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotContain)) ||
                         item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.BeginsWith)) ||
                         item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotBeginWith)) ||
                         item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.EndsWith)) ||
                         item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotEndWith)))
                {
                    // Pattern conditions use ConditionType as a template holding '%' wildcards and
                    // a Value token. Each '%' is re-quoted as ''%'' for the literal level. Value
                    // is then replaced by the formatted value (with a function) or by FromValue
                    // with doubled quotes (without one), and the template follows the left-hand
                    // side.
                    if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) // With function
                    {
                        var conditionTypeWithQuotes = item.ConditionType.Replace("'%'", "''%''");
                        var formattedFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                        var conditionClauseWithFormattedValue =
                            conditionTypeWithQuotes.Replace("Value", formattedFromValue);
                        constructedFromValue = $"({functionSyntaxEnrollment} {conditionClauseWithFormattedValue})";
                    }
                    else
                    {
                        var conditionTypeWithQuotes = item.ConditionType.Replace("'%'", "''%''");
                        var conditionClauseWithFormattedValue =
                            conditionTypeWithQuotes.Replace("Value", item.FromValue.Replace("'", "''"));
                        constructedFromValue = "(" + whereClauseItem + conditionClauseWithFormattedValue + ")";
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsEqualTo)))
                {
                    // Equality on a date-and-time type becomes a BETWEEN from the value to the end
                    // of the same day, so a date without a time matches every row on that day. For
                    // datetime, [Created] equal to 'D' becomes [Created] BETWEEN 'D' AND 'D'+'
                    // 23:59:59.997' as the inner query reads it.
                    if (item.IsDataType.Contains("datetime"))
                    {
                        if (item.IsDataType.Equals("smalldatetime"))
                        {
                            if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) //With function
                                constructedFromValue =
                                    $"({functionSyntaxEnrollment} BETWEEN {item.FromValue.Replace("'", "''''")} AND {item.FromValue.Replace("'", "''''")} + ''{SmallDateTimeRounding}'')";
                            else
                                constructedFromValue = "(" + whereClauseItem + "BETWEEN " +
                                                       item.FromValue.Replace("'", "''")
                                                       + " AND " + item.FromValue.Replace("'", "''") + "+'' 23:59'')";
                        }
                        else
                        {
                            if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) //With function
                                constructedFromValue =
                                    $"({functionSyntaxEnrollment} BETWEEN {item.FromValue.Replace("'", "''''")} AND {item.FromValue.Replace("'", "''''")} + ''{DateTimeRounding}'')";
                            else
                                constructedFromValue = "(" + whereClauseItem + "BETWEEN " +
                                                       item.FromValue.Replace("'", "''")
                                                       + " AND " + item.FromValue.Replace("'", "''") +
                                                       "+'' 23:59:59.997'')";
                        }
                    }
                    else
                    {
                        // Equality on other types formats the value with
                        // FormatConstantBasedOnDataType in both forms. Only the left side differs,
                        // and the debug lines record the value before and after formatting.
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) // With function
                        {
                            logger.Debug(
                                $"  IsEqualTo: Formatting value '{item.FromValue}' with datatype '{item.IsDataType}'");
                            var formattedFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            logger.Debug($"  IsEqualTo: Formatted result: '{formattedFromValue}'");
                            constructedFromValue =
                                $"({functionSyntaxEnrollment} {item.ConditionType} {formattedFromValue})";
                            logger.Debug($"  IsEqualTo: Final condition: {constructedFromValue}");
                        }
                        else
                        {
                            var formattedFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            constructedFromValue = "(" + whereClauseItem + item.ConditionType + formattedFromValue +
                                                   ")";
                        }
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsNotEqualTo)))
                {
                    // Inequality mirrors equality. On a date-and-time type it becomes NOT BETWEEN
                    // the value and the end of its day, so every row of that day is excluded.
                    if (item.IsDataType.Contains("datetime"))
                    {
                        if (item.IsDataType.Equals("smalldatetime"))
                        {
                            if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) //With function
                                constructedFromValue =
                                    $"({functionSyntaxEnrollment} NOT BETWEEN {item.FromValue.Replace("'", "''''")} AND {item.FromValue.Replace("'", "''''")} + ''{SmallDateTimeRounding}'')";
                            else
                                constructedFromValue = "(" + whereClauseItem + "NOT BETWEEN " +
                                                       item.FromValue.Replace("'", "''")
                                                       + " AND " + item.FromValue.Replace("'", "''") + "+'' 23:59'')";
                        }
                        else
                        {
                            if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) //With function
                                constructedFromValue =
                                    $"({functionSyntaxEnrollment} NOT BETWEEN {item.FromValue.Replace("'", "''''")} AND {item.FromValue.Replace("'", "''''")} + ''{DateTimeRounding}'')";
                            else
                                constructedFromValue = "(" + whereClauseItem + "NOT BETWEEN " +
                                                       item.FromValue.Replace("'", "''")
                                                       + " AND " + item.FromValue.Replace("'", "''") +
                                                       "+'' 23:59:59.997'')";
                        }
                    }
                    else
                    {
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) // With function
                        {
                            var formattedFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            constructedFromValue =
                                $"({functionSyntaxEnrollment} {item.ConditionType} {formattedFromValue})";
                        }
                        else
                        {
                            var formattedFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            constructedFromValue = "(" + whereClauseItem + item.ConditionType + formattedFromValue +
                                                   ")";
                        }
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsLessThanOrEqualTo)))
                {
                    // For less-than-or-equal on a date-and-time type, only the value gets the
                    // end-of-day suffix, so <= 'D' also includes rows later on day D.
                    if (item.IsDataType.Contains("datetime"))
                    {
                        if (item.IsDataType.Equals("smalldatetime"))
                        {
                            if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) //With function
                                constructedFromValue =
                                    $"({functionSyntaxEnrollment} {item.ConditionType} {item.FromValue.Replace("'", "''''")} + ''{SmallDateTimeRounding}'')";
                            else
                                constructedFromValue = "(" + whereClauseItem + item.ConditionType +
                                                       item.FromValue.Replace("'", "''")
                                                       + "+'' 23:59'')";
                        }
                        else
                        {
                            if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) //With function
                                constructedFromValue =
                                    $"({functionSyntaxEnrollment} {item.ConditionType} {item.FromValue.Replace("'", "''''")} + ''{DateTimeRounding}'')";
                            else
                                constructedFromValue = "(" + whereClauseItem + item.ConditionType +
                                                       item.FromValue.Replace("'", "''")
                                                       + "+'' 23:59:59.997'')";
                        }
                    }
                    else
                    {
                        // Other types: the function form formats the value by data type, and the
                        // plain form only doubles its quotes.
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) // With function
                        {
                            var formattedFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            constructedFromValue =
                                $"({functionSyntaxEnrollment} {item.ConditionType} {formattedFromValue})";
                        }
                        else
                        {
                            constructedFromValue = "(" + whereClauseItem + item.ConditionType +
                                                   item.FromValue.Replace("'", "''") + ")";
                        }
                    }
                }
                else
                {
                    // IsLessThan, IsGreaterThan, IsGreaterThanOrEqualTo, and fallback cases
                    if (item.FunctionArgs != null && item.FunctionArgs.Args.Any()) // With function
                    {
                        // The remaining labels use ConditionType as the operator with no
                        // end-of-day handling. These are less than, greater than, greater than or
                        // equal, and any label not listed above.
                        var formattedFromValue = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                        constructedFromValue =
                            $"({functionSyntaxEnrollment} {item.ConditionType} {formattedFromValue})";
                    }
                    else
                    {
                        constructedFromValue =
                            "(" + whereClauseItem + item.ConditionType + item.FromValue.Replace("'", "''") + ")";
                    }
                }

                // Terms are later joined as WHERE (t1) AND (t2), each on its own line.
                whereClause.Add(constructedFromValue);
            }

            // Tells the parameter loop whether a static WHERE already exists. Only when none
            // exists may the first fragment open with WHERE instead of AND.
            var hasWhere = queryModel.QueryConditionsList.Count > 0;
            //Variables declaration and value assignment
            for (int i = 0; i < queryModel.QueryParametersExecList.Count; i++)
            {
                // Each parameter visited declares a fragment variable and a procedure parameter.
                // Every kind except output fills the variable, at run time, with a WHERE or AND
                // term, or with an empty string when the parameter is NULL. List and range
                // parameters are handled as a group: the members share one fragment, and i is
                // moved past them inside the branch.
                var item = queryModel.QueryParametersExecList[i];
                // The fragment variable's name is built from the column name, CreatorSeq and the
                // text WHERE, passed through MakeValidParameterName. Members of one group share
                // ColumnName and CreatorSeq and so share this name.
                var midVarName =
                    MakeValidParameterName(item.ColumnName + item.CreatorSeq + "WHERE");
                // realColName is the left-hand side inside the fragment. It is a view column
                // matched by trimmed, case-insensitive name, or otherwise a computed column's
                // expression, '''' for an empty string, or its output parameter spliced into the
                // text.
                var realColName = string.Empty;
                var col = queryModel.ViewColumnsList
                    .Where(a => !string.IsNullOrEmpty(a.ColumnName) &&
                                a.ColumnName.Trim().ToLower().Equals(item.ColumnName.Trim().ToLower()))
                    .FirstOrDefault();
                if (col != null)
                    realColName = queryModel.ObjectWrapperCharacter.LeftWrapper + item.ColumnName + "] ";
                else
                {
                    var newCol = queryModel.QuerySelectedColumnsList.Where(a =>
                        !string.IsNullOrEmpty(a.NewColumnName) &&
                        a.NewColumnName.Trim().ToLower().Equals(item.ColumnName.Trim().ToLower())).FirstOrDefault();
                    if (newCol != null)
                    {
                        var param = queryModel.QueryParametersExecList.Where(a =>
                                a.ColumnName.Equals(newCol.NewColumnName) && a.ParamTypeLabel.Equals(
                                    Constants.ConditionType
                                        .Output.ToString()))
                            .FirstOrDefault();
                        if (param == null)
                        {
                            realColName = "(" + (!string.IsNullOrEmpty(newCol.Expression) ? newCol.Expression : "''''") +
                                          ") ";
                        }
                        else
                        {
                            var dataType = queryModel.QuerySelectedColumnsList
                                .Where(a => !string.IsNullOrEmpty(a.NewColumnName) &&
                                            a.NewColumnName.Equals(item.ColumnName))
                                .Select(a => a.NewColumnDataType)
                                .FirstOrDefault();
                            // A Float output parameter is spliced without surrounding quotes, so
                            // the comparison stays numeric. Other types are spliced between
                            // quotes.
                            if (dataType.Equals(Constants.NewColumnDataType.Float.ToString()))
                            {
                                realColName = "('+REPLACE(CAST(" + param.RealParamName +
                                              " as NVARCHAR(255)), '', '''')+') ";
                            }
                            else
                            {
                                realColName = "('''+REPLACE(CAST(" + param.RealParamName +
                                              " as NVARCHAR(255)), '', '''')+''') ";
                            }
                        }
                    }
                }

                // Each fragment variable starts as an empty string, so a parameter whose variable
                // is never set adds nothing to the dynamic statement.
                declaration.Add("DECLARE @" + midVarName + " NVARCHAR(1000)=''");

                // Nvarchar and text parameters are declared as Nvarchar(max), and ParamDataType on
                // the model is overwritten with that text.
                if (item.ParamDataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()) ||
                    item.IsDataType.Equals("text"))
                    item.ParamDataType = "Nvarchar(max)";

                // List parameters: all members with the same ColumnName, CreatorSeq and ParamType
                // form one list, ordered by ParamSeq. The fragment is cleared only when every
                // member is NULL. With members @a and @b the block reads IF @a IS NULL AND @b IS
                // NULL BEGIN clear END ELSE BEGIN SET the fragment to AND ([col] IN ('a','b'))
                // END.
                if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.ListExclude)) ||
                    item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.ListInclude)))
                {
                    var update = string.Empty;
                    // Only the first parameter, when it is required and there is no static WHERE,
                    // opens the clause with WHERE. Every other fragment starts with AND, and the
                    // dynamic statement adds WHERE 1=1 when neither a static WHERE nor this
                    // opening fragment is expected.
                    if (i == 0 && item.IsRequired && !hasWhere)
                        update = "SET @" + midVarName + "= N'WHERE (" + realColName +
                                 item.ParamType + " (";
                    else
                        update = "SET @" + midVarName + "= N'AND (" + realColName + item.ParamType +
                                 " (";
                    // The splice token '+@var+N' is placed after the static WHERE in the dynamic
                    // statement text. At run time the fragment variable's content at that moment
                    // is concatenated into the statement.
                    parameters.Add("'+@" + midVarName + "+N'");
                    var list =
                        queryModel.QueryParametersExecList
                            .Where(a => a.ColumnName == item.ColumnName && a.CreatorSeq == item.CreatorSeq &&
                                        a.ParamType == item.ParamType)
                            .OrderBy(a => a.ParamSeq).ToList();

                    var vars = new List<string>();
                    var isnullCheck = new List<string>();
                    foreach (var i2 in list)
                    {
                        // Each member's value has its quotes doubled and is wrapped in quotes.
                        // ISNULL turns a NULL member into an empty string literal instead of
                        // making the whole fragment NULL.
                        var cond = "'+CAST(ISNULL(''''+REPLACE(" + i2.RealParamName +
                                   ",'''','''''')+'''','''''') AS NVARCHAR(255)) + '";
                        vars.Add(cond);
                        if (isnullCheck.Count == 0)
                        {
                            var isnull = "IF " + i2.RealParamName + " IS NULL ";
                            isnullCheck.Add(isnull);
                        }
                        else
                        {
                            var isnull = "AND " + i2.RealParamName + " IS NULL ";
                            isnullCheck.Add(isnull);
                        }

                        if (i2.ParamDataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()) ||
                            i2.IsDataType.Equals("text"))
                            i2.ParamDataType = "Nvarchar(max)";
                        procedureParameters.Add(i2.RealParamName + " " + i2.ParamDataType +
                                   (!i2.IsRequired ? "= NULL" : string.Empty));

                        // Moves the outer index to ParamSeq - 1, so after the loop's increment,
                        // processing resumes at position ParamSeq. This treats ParamSeq as the
                        // 1-based position of a parameter in QueryParametersExecList. For a group
                        // at ParamSeq 3 and 4, i becomes 3, then 4, and the next item read is the
                        // fifth entry.
                        i = i2.ParamSeq - 1;
                    }

                    // Puts the NULL checks first and the SET in the ELSE block. The '))' after the
                    // joined members closes the IN list and the term before the literal ends.
                    var isnullCheckStatement = string.Join("", isnullCheck) +
                                               "\r\n BEGIN \r\n SET @" + midVarName +
                                               "=''\r\nEND\r\n";
                    update = isnullCheckStatement + "ELSE\r\nBEGIN\r\n" + update + string.Join(",", vars) +
                             "))'\r\nEND\r\n";
                    parameterAssignment.Add(update);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsNullOrNotNull)))
                {
                    // Null-check parameters splice the parameter's own value after the operator
                    // text, so its content becomes the rest of the term. A NULL parameter clears
                    // the fragment.
                    var update = string.Empty;
                    if (i == 0 && item.IsRequired && !hasWhere)
                        update = "SET @" + midVarName + "= N'WHERE (" + realColName +
                                 item.ParamType;
                    else
                        update = "SET @" + midVarName + "= N'AND (" + realColName + item.ParamType;

                    procedureParameters.Add(item.RealParamName + " " + item.ParamDataType +
                               (!item.IsRequired ? "= NULL" : string.Empty));

                    parameters.Add("'+@" + midVarName + "+N'");

                    // The value is appended as ' '+@param+')'. If ParamType is IS and the
                    // parameter holds the text NOT NULL, the fragment becomes AND ([col] IS NOT
                    // NULL).
                    update = update + " '+" + item.RealParamName + "+')'";
                    var isnullCheckStatement = "IF " + item.RealParamName +
                                               " IS NULL \r\nBEGIN\r\nSET @" +
                                               midVarName + "=''\r\nEND\r\n";
                    update = isnullCheckStatement + "ELSE\r\nBEGIN\r\n" + update +
                             "\r\nEND\r\n";
                    parameterAssignment.Add(update);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.FromToRange)))
                {
                    // Range parameters: the group's first member gives the lower bound and the
                    // later members the upper bound, each spliced as quoted text. Date types are
                    // converted with style 121 (yyyy-mm-dd hh:mi:ss.mmm), so the inner query
                    // receives a canonical date string.
                    var update = string.Empty;
                    if (i == 0 && item.IsRequired && !hasWhere)
                        update = "SET @" + midVarName + "= N'WHERE (" + realColName +
                                 "BETWEEN ";
                    else
                        update = "SET @" + midVarName + "= N'AND (" + realColName +
                                 "BETWEEN ";
                    parameters.Add("'+@" + midVarName + "+N'");

                    var list =
                        queryModel.QueryParametersExecList
                            .Where(a => a.ColumnName == item.ColumnName && a.CreatorSeq == item.CreatorSeq &&
                                        a.ParamType == item.ParamType)
                            .OrderBy(a => a.ParamSeq).ToList();
                    var vars = new List<string>();
                    var vars2 = new List<string>();
                    var vars3 = new List<string>();
                    foreach (var i2 in list)
                    {
                        // First member: the lower bound is followed by AND. A ParamDataType
                        // containing date is converted with style 121; any other type is cast to
                        // NVARCHAR(255) with its quotes doubled.
                        if (vars.Count == 0)
                        {
                            if (i2.ParamDataType.Contains("date"))
                            {
                                var cond = "'+''''+CONVERT(NVARCHAR," + i2.RealParamName + " ,121)+''''+' AND ";
                                vars.Add(cond);
                            }
                            else
                            {
                                var cond = "'+''''+REPLACE(CAST(" + i2.RealParamName +
                                           " as NVARCHAR(255)), '''', '''''')+''''+' AND ";
                                vars.Add(cond);
                            }
                        }
                        else
                        {
                            // Upper bound, chosen by exact type. smalldatetime appends ' 23:59'
                            // and datetime appends ' 23:59:59.997'. datetime2 truncates the value
                            // to its day by counting whole days from a fixed base date and adding
                            // that count to the end-of-day time. So a range ending on day D covers
                            // all of D, while a date bound is used unchanged.
                            if (i2.ParamDataType.Equals("smalldatetime"))
                            {
                                var cond = "'+''''+CONVERT(NVARCHAR,(" + i2.RealParamName +
                                           "+' 23:59') ,121)+''''+')'";
                                vars.Add(cond);
                            }
                            else if (i2.ParamDataType.Equals("datetime2"))
                            {
                                var cond = "'+''''+CONVERT(NVARCHAR,((SELECT DATEADD(day, DATEDIFF(day,'19000101'," +
                                           i2.RealParamName +
                                           "), CAST(' 23:59:59.997' AS DATETIME2(7))))),121)+''''+')'";
                                vars.Add(cond);
                            }
                            else if (i2.ParamDataType.Equals("datetime"))
                            {
                                var cond = "'+''''+CONVERT(NVARCHAR,(" + i2.RealParamName +
                                           "+' 23:59:59.997') ,121)+''''+')'";
                                vars.Add(cond);
                            }
                            else if (i2.ParamDataType.Equals("date"))
                            {
                                var cond = "'+''''+CONVERT(NVARCHAR," + i2.RealParamName + ",121)+''''+')'";
                                vars.Add(cond);
                            }
                            else
                            {
                                var cond = "'+''''+REPLACE(CAST(" + i2.RealParamName +
                                           " as NVARCHAR(255)), '''', '''''')+''''+')'";
                                vars.Add(cond);
                            }
                        }

                        // Builds IF a IS NULL AND b IS NULL, which clears the fragment when no
                        // bound is given at all.
                        if (vars2.Count == 0)
                        {
                            var isnull = "IF " + i2.RealParamName + " IS NULL ";
                            vars2.Add(isnull);
                        }
                        else
                        {
                            var isnull = "AND " + i2.RealParamName + " IS NULL ";
                            vars2.Add(isnull);
                        }

                        // Builds ELSE IF a IS NULL OR b IS NULL, followed by a block that returns
                        // a one-row result with an Error column and leaves the procedure, so
                        // supplying only one bound is rejected. The message names the first two
                        // members, list[0] and list[1]. The block is added only when the second
                        // member is reached.
                        if (vars3.Count == 0)
                        {
                            var isnull = "ELSE\r\nIF " + i2.RealParamName + " IS NULL ";
                            vars3.Add(isnull);
                        }
                        else
                        {
                            var isnull = "OR " + i2.RealParamName + " IS NULL \r\nBEGIN\r\nSELECT 'You must supply value for both " +
                                         list[0].ParamLabel + " at #" + list[0].ParamSeq + " and " +
                                         list[1].ParamLabel + " at #" + list[1].ParamSeq + "' AS [Error]\r\nRETURN\r\nEND\r\n";
                            vars3.Add(isnull);
                        }


                        if (i2.ParamDataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()) ||
                            i2.IsDataType.Equals("text"))
                            i2.ParamDataType = "Nvarchar(max)";
                        procedureParameters.Add(i2.RealParamName + " " + i2.ParamDataType +
                                   (!i2.IsRequired ? "= NULL" : string.Empty));

                        i = i2.ParamSeq - 1;
                    }

                    // Resulting order: clear the fragment when both bounds are NULL, return the
                    // error when one is NULL, and otherwise set the fragment to AND ([col] BETWEEN
                    // 'lo' AND 'hi').
                    var isnullCheckStatement = string.Join("", vars2) +
                                               "\r\n BEGIN \r\n SET @" + midVarName +
                                               "=''\r\nEND\r\n" + string.Join("", vars3);
                    update = isnullCheckStatement + "ELSE\r\nBEGIN\r\n" + update + string.Join(" ", vars) +
                             "\r\nEND\r\n";
                    parameterAssignment.Add(update);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.Contains)) ||
                         item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotContain)) ||
                         item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.BeginsWith)) ||
                         item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotBeginWith)) ||
                         item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.EndsWith)) ||
                         item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.DoesNotEndWith)))
                {
                    // Pattern parameters: each % in ParamType is wrapped in quotes, and the Value
                    // token becomes an expression that splices the parameter, with its quotes
                    // doubled, between quotes. The fragment is cleared when the parameter is NULL.
                    var paramtype = item.ParamType.Replace("%", "'%'");
                    paramtype = paramtype.Replace("Value",
                        "'+''''+REPLACE(CAST(" + item.RealParamName + " as NVARCHAR(255)),'''','''''')+''''+'");
                    var update = string.Empty;
                    if (i == 0 && item.IsRequired && !hasWhere)
                        update = "SET @" + midVarName + "= N'WHERE (" + realColName +
                                 paramtype + ")'";
                    else
                        update = "SET @" + midVarName + "= N'AND (" + realColName + paramtype +
                                 ")'";
                    procedureParameters.Add(item.RealParamName + " " + item.ParamDataType +
                               (!item.IsRequired ? "= NULL" : string.Empty));

                    parameters.Add("'+@" + midVarName + "+N'");

                    var isnullCheckStatement = "IF " + item.RealParamName +
                                               " IS NULL \r\nBEGIN\r\nSET @" +
                                               midVarName + "=''\r\nEND\r\n";
                    update = isnullCheckStatement + "ELSE\r\nBEGIN\r\n" + update +
                             "\r\nEND\r\n";
                    parameterAssignment.Add(update);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.Output)))
                {
                    // Output parameters add no fragment text and no splice token. They only
                    // declare the parameter, typed from the computed column that uses it, and give
                    // it a default. Data types containing date or bit take the value as
                    // nvarchar(30) text, and Nvarchar becomes Nvarchar(max).
                    var dataType = queryModel.QuerySelectedColumnsList.Where(a =>
                            !string.IsNullOrEmpty(a.NewColumnName) &&
                            a.NewColumnName.Equals(item.ColumnName)).Select(a => a.NewColumnDataType)
                        .FirstOrDefault();

                    var vars = string.Empty;
                    if (dataType.ToLower().Contains("date") || dataType.ToLower().Contains("bit"))
                    {
                        vars = "nvarchar(30)";
                        vars = item.RealParamName + " " + vars + (!item.IsRequired ? "= NULL" : string.Empty);
                    }
                    else
                    {
                        if (dataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()))
                            dataType = "Nvarchar(max)";
                        vars = item.RealParamName + " " + dataType + (!item.IsRequired ? "= NULL" : string.Empty);
                    }

                    procedureParameters.Add(vars);

                    // A NULL output parameter is set to 0 for float columns and to an empty string
                    // otherwise. These parameters are concatenated into the dynamic text, and with
                    // SQL Server's default null handling a single NULL would make the whole
                    // concatenated statement NULL.
                    var vars2 = string.Empty;
                    if (dataType.ToLower().Contains("float"))
                    {
                        vars2 = "IF " + item.RealParamName + " IS NULL \r\nBEGIN\r\nSET " + item.RealParamName +
                                "=0\r\nEND\r\n";
                    }
                    else
                    {
                        vars2 = "IF " + item.RealParamName + " IS NULL \r\nBEGIN\r\nSET " + item.RealParamName +
                                "=''\r\nEND\r\n";
                    }

                    parameterAssignment.Add(vars2);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsEqualTo)) ||
                         item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsNotEqualTo)))
                {
                    // Equality and inequality parameters on datetime types become BETWEEN, or NOT
                    // BETWEEN for IsNotEqualTo, from the value to the end of its day, matching the
                    // static conditions above. A date parameter is compared with the operator on
                    // its style 121 text, and other types on quoted NVARCHAR text.
                    var update = string.Empty;
                    if (i == 0 && item.IsRequired && !hasWhere)
                        update = "SET @" + midVarName + "= N'WHERE (" + realColName;
                    else
                        update = "SET @" + midVarName + "= N'AND (" + realColName;

                    procedureParameters.Add(item.RealParamName + " " + item.ParamDataType +
                               (!item.IsRequired ? "= NULL" : string.Empty));

                    parameters.Add("'+@" + midVarName + "+N'");

                    if (item.ParamDataType.Contains("datetime"))
                    {
                        if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsEqualTo)))
                            update = update + "BETWEEN '+''''+CONVERT(NVARCHAR," + item.RealParamName + " ,121)+''''+' AND ";
                        else
                            update = update + "NOT BETWEEN '+''''+CONVERT(NVARCHAR," + item.RealParamName +
                                     " ,121)+''''+' AND ";

                        // End-of-day suffix by exact type: smalldatetime gets ' 23:59', datetime2
                        // the day-truncated end time, and datetime ' 23:59:59.997'.
                        if (item.ParamDataType.Equals("smalldatetime"))
                            update = update + "'+''''+CONVERT(NVARCHAR,(" + item.RealParamName +
                                     "+' 23:59') ,121)+''''+')'";
                        if (item.ParamDataType.Equals("datetime2"))
                            update = update + "'+''''+CONVERT(NVARCHAR,((SELECT DATEADD(day, DATEDIFF(day,'19000101'," +
                                     item.RealParamName +
                                     "), CAST(' 23:59:59.997' AS DATETIME2(7))))),121)+''''+')'";
                        if (item.ParamDataType.Equals("datetime"))
                            update = update + "'+''''+CONVERT(NVARCHAR,(" + item.RealParamName +
                                     "+' 23:59:59.997') ,121)+''''+')'";
                    }
                    else if (item.ParamDataType.Equals("date"))
                    {
                        update = update + item.ParamType + "'+''''+CONVERT(NVARCHAR," + item.RealParamName +
                                 " ,121)+''''+')'";
                    }
                    else
                    {
                        update = update + item.ParamType + "'+''''+REPLACE(CAST(" + item.RealParamName +
                                 " as NVARCHAR(255)), '''', '''''')+''''+')'";
                    }

                    var isnullCheckStatement = "IF " + item.RealParamName +
                                               " IS NULL \r\nBEGIN\r\nSET @" +
                                               midVarName + "=''\r\nEND\r\n";

                    update = isnullCheckStatement + "ELSE\r\nBEGIN\r\n" + update +
                             "\r\nEND\r\n";
                    parameterAssignment.Add(update);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsLessThan)) ||
                         item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsLessThanOrEqualTo)))
                {
                    // Less-than parameters: only IsLessThanOrEqualTo on datetime types extends the
                    // value to the end of its day. Other date types are compared on their style
                    // 121 text, and everything else on quoted text.
                    var update = string.Empty;
                    if (i == 0 && item.IsRequired && !hasWhere)
                        update = "SET @" + midVarName + "= N'WHERE (" + realColName +
                                 item.ParamType;
                    else
                        update = "SET @" + midVarName + "= N'AND (" + realColName + item.ParamType;

                    procedureParameters.Add(item.RealParamName + " " + item.ParamDataType +
                               (!item.IsRequired ? "= NULL" : string.Empty));

                    parameters.Add("'+@" + midVarName + "+N'");

                    if (item.ParamDataType.Contains("datetime") &&
                        item.ParamTypeLabel.Equals(Utility.GetEnumDescription(ConditionType.IsLessThanOrEqualTo)))
                    {
                        if (item.ParamDataType.Equals("smalldatetime"))
                            update = update + "'+''''+CONVERT(NVARCHAR,(" + item.RealParamName +
                                     "+' 23:59') ,121)+''''+')'";
                        if (item.ParamDataType.Equals("datetime2"))
                            update = update + "'+''''+CONVERT(NVARCHAR,((SELECT DATEADD(day, DATEDIFF(day,'19000101'," +
                                     item.RealParamName +
                                     "), CAST(' 23:59:59.997' AS DATETIME2(7))))),121)+''''+')'";
                        if (item.ParamDataType.Equals("datetime"))
                            update = update + "'+''''+CONVERT(NVARCHAR,(" + item.RealParamName +
                                     "+' 23:59:59.997') ,121)+''''+')'";
                    }
                    else if (item.ParamDataType.Contains("date"))
                    {
                        update = update + "'+''''+CONVERT(NVARCHAR," + item.RealParamName + " ,121)+''''+')'";
                    }
                    else
                    {
                        update = update + "'+''''+REPLACE(CAST(" + item.RealParamName +
                                 " as NVARCHAR(255)), '''', '''''')+''''+')'";
                    }

                    var isnullCheckStatement = "IF " + item.RealParamName +
                                               " IS NULL \r\nBEGIN\r\nSET @" +
                                               midVarName + "=''\r\nEND\r\n";
                    update = isnullCheckStatement + "ELSE\r\nBEGIN\r\n" + update +
                             "\r\nEND\r\n";
                    parameterAssignment.Add(update);
                }
                else
                {
                    // Any other parameter label uses ParamType as the operator. The value is
                    // spliced as style 121 text for types containing date, or as quoted text
                    // otherwise.
                    var update = string.Empty;
                    if (i == 0 && item.IsRequired && !hasWhere)
                        update = "SET @" + midVarName + "= N'WHERE (" + realColName +
                                 item.ParamType;
                    else
                        update = "SET @" + midVarName + "= N'AND (" + realColName + item.ParamType;

                    procedureParameters.Add(item.RealParamName + " " + item.ParamDataType +
                               (!item.IsRequired ? "= NULL" : string.Empty));

                    parameters.Add("'+@" + midVarName + "+N'");

                    if (item.ParamDataType.Contains("date"))
                        update = update + "'+''''+CONVERT(NVARCHAR," + item.RealParamName + " ,121)+''''+')'";
                    else
                        update = update + "'+''''+REPLACE(CAST(" + item.RealParamName +
                                 " as NVARCHAR(255)), '''', '''''')+''''+')'";

                    var isnullCheckStatement = "IF " + item.RealParamName +
                                               " IS NULL \r\nBEGIN\r\nSET @" +
                                               midVarName + "=''\r\nEND\r\n";
                    update = isnullCheckStatement + "ELSE\r\nBEGIN\r\n" + update +
                             "\r\nEND\r\n";

                    parameterAssignment.Add(update);
                }
            }

            //Sort
            foreach (var item in queryModel.QuerySortsByList)
            {
                // Each sort entry becomes an item of the ORDER BY inside ROW_NUMBER. The rows read
                // from the CTE carry that number, but no final ORDER BY is added.
                var whereClauseItem = "";
                var colName = item.ColumnName;
                // Finds the selected physical column being sorted, ignoring any whose grouping
                // option is WHERE, and switches to its alias when it has one. The alias then
                // drives the data-type lookup below.
                var col = queryModel.QuerySelectedColumnsList.Where(a =>
                    a.ColumnName.Equals(item.ColumnName) && (string.IsNullOrEmpty(a.GroupingOption) ||
                                                             !a.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption
                                                                 .WHERE)))).FirstOrDefault();
                if (col != null)
                {
                    if (!string.IsNullOrEmpty(col.NewColumnName))
                    {
                        colName = col.NewColumnName;
                    }
                }

                // Looks up the data type by physical name or alias. An empty result means the sort
                // is on a computed column or on a parameter.
                var dataType = queryModel.QuerySelectedColumnsList.Where(a =>
                        a.ColumnName.Equals(colName) || (!string.IsNullOrEmpty(a.NewColumnName) &&
                                                         a.NewColumnName.Equals(colName)))
                    .Select(a => a.IsDataType).FirstOrDefault();
                if (!string.IsNullOrEmpty(dataType) && dataType.Equals("text"))
                {
                    // Under a pivot the output columns carry their aliases, so text sorts cast the
                    // alias. Otherwise the physical column is cast.
                    if (queryModel.HasPivot == true && !string.IsNullOrEmpty(col.NewColumnName))
                    {
                        whereClauseItem = "CAST([" + col.NewColumnName + "]  AS NVARCHAR(MAX)) " + item.SortType;
                        orderByClause.Add(whereClauseItem);
                    }
                    else
                    {
                        whereClauseItem = "CAST([" + item.ColumnName + "]  AS NVARCHAR(MAX)) " + item.SortType;
                        orderByClause.Add(whereClauseItem);
                    }
                }
                else
                {
                    // Computed column: under a pivot it is sorted by its wrapped alias. Otherwise
                    // it is sorted by its expression wrapped as (SELECT expr), which lets an
                    // arbitrary expression stand as a sort key.
                    if (string.IsNullOrEmpty(dataType))
                    {
                        col = queryModel.QuerySelectedColumnsList.Where(a =>
                            !string.IsNullOrEmpty(a.NewColumnName) && a.NewColumnName.Equals(item.ColumnName) &&
                            !string.IsNullOrEmpty(a.Expression)).FirstOrDefault();
                        if (col != null)
                        {
                            if (queryModel.HasPivot == true)
                                colName = queryModel.ObjectWrapperCharacter.LeftWrapper + col.NewColumnName +
                                          queryModel.ObjectWrapperCharacter.RightWrapper;
                            else
                                colName = "(SELECT " + col.Expression + ")";
                            var var3 = colName + " " + item.SortType;
                            orderByClause.Add(var3);
                        }
                        else
                        {
                            // Failing that, a parameter with the same column name gives a constant
                            // sort key, (SELECT '''+@p+''' ), which does not change row order. If
                            // nothing matches, the entry adds no sort item.
                            var param = queryModel.QueryParametersExecList.Where(a => a.ColumnName.Equals(colName))
                                .FirstOrDefault();
                            if (param != null)
                            {
                                colName = "(SELECT '''+" + param.RealParamName + "+''' )";
                                var var3 = colName + " " + item.SortType;
                                orderByClause.Add(var3);
                            }
                        }
                    }
                    else
                    {
                        // Other types sort on the wrapped alias under a pivot and on the wrapped
                        // physical column name otherwise.
                        if (queryModel.HasPivot == true && !string.IsNullOrEmpty(col.NewColumnName))
                        {
                            whereClauseItem = queryModel.ObjectWrapperCharacter.LeftWrapper + col.NewColumnName +
                                              queryModel.ObjectWrapperCharacter.RightWrapper + " " + item.SortType;
                            orderByClause.Add(whereClauseItem);
                        }
                        else
                        {
                            whereClauseItem = queryModel.ObjectWrapperCharacter.LeftWrapper + item.ColumnName +
                                              queryModel.ObjectWrapperCharacter.RightWrapper + " " + item.SortType;
                            orderByClause.Add(whereClauseItem);
                        }
                    }
                }
            }

            // Paging and control parameters are appended after all user parameters, so they come
            // last in the signature. The row values arrive as NVARCHAR text and are checked with
            // TRY_CAST in the generated body before use. @IsEpilogue defaults to 0, so the
            // epilogue runs only when asked for.
            var parameterRowIndex = "@RowIndex NVARCHAR(20)=NULL";
            var parameterRowSize = "@RowSize NVARCHAR(20)=NULL";
            var parameterTotalRows = "@TotalRows NVARCHAR(20)=NULL";
            var parameterIsEpilogue = "@IsEpilogue BIT=0";
            procedureParameters.Add(parameterRowIndex);
            procedureParameters.Add(parameterRowSize);
            procedureParameters.Add(parameterTotalRows);
            procedureParameters.Add(parameterIsEpilogue);

            // These two variables receive the dynamic data statement and the dynamic count
            // statement. They are declared after the fragment variables.
            var pelrimexStatement = "DECLARE @pelrimexSqlStmt NVARCHAR(max)=''";
            var pelrimexCountStatement = "DECLARE @pelrimexSqlCountStmt NVARCHAR(max)=''";
            declaration.Add(pelrimexStatement);
            declaration.Add(pelrimexCountStatement);

            #region Main Query

            var finalQuery = "";
            // The text of this segment is placed at the very start of the result, before the
            // parameter list.
            var dataTableDefinition = GenerateMSSQLCreatedQuerySegment(queryModel);
            var from = string.Join("\r\n", fromClause);
            // Static terms are joined on separate lines as WHERE (t1) AND (t2). With no terms this
            // part is empty.
            var where = whereClause.Count > 0 ? "\r\nWHERE " + string.Join("\r\nAND ", whereClause) : string.Empty;
            // parameter1 joins the splice tokens. declaration1 is the comma-separated parameter
            // list, used both as the procedure signature and, when user parameters exist, as the
            // sp_executesql parameter definition.
            var parameter1 = string.Join("\r\n", parameters);
            var declaration1 = string.Join(",\r\n", procedureParameters);
            var declaration2 = string.Join("\r\n", declaration);
            var paramAssign = string.Join("\r\n", parameterAssignment);
            var groupBy = groupByClause.Count > 0 ? "\r\nGROUP BY " + string.Join(", ", groupByClause) : string.Empty;
            var orderBy = string.Empty;

            // Start with null and check for Epilogue
            string epilogueSegment = null;
            // The epilogue is emitted only when it is non-empty and not an open application page.
            // AddSchemaToAllTables rewrites its table references using the model's SQLCatalog, and
            // the result runs only when @IsEpilogue is 1.
            if (!string.IsNullOrEmpty(queryModel.Epilogue) && !breakdownEpilogue.IsOpenApplicationPage)
            {
                epilogueSegment = AddSchemaToAllTables(queryModel.Epilogue, queryModel.SQLCatalog);
            }

            string epilogue = string.IsNullOrEmpty(epilogueSegment)
                ? string.Empty
                : $"IF @IsEpilogue=1\r\nBEGIN\r\n{epilogueSegment}\r\nEND";

            // PIVOT consumes its FOR and aggregate columns, so sort items that begin with those
            // field names are removed. If every item is removed, (SELECT 1) is used, because
            // ROW_NUMBER requires an ORDER BY.
            if (orderByClause.Count > 0)
            {
                // With a pivot, sort entries on the pivot fields are dropped.
                if (queryModel.HasPivot == true)
                    orderByClause =
                        orderByClause.Where(a => !a.StartsWith(queryModel.PivotListForField) &&
                                                 !a.StartsWith(queryModel.PivotListAggregateField)).ToList();

                orderBy = string.Join(", ", orderByClause);
                if (string.IsNullOrEmpty(orderBy))
                    orderBy = "(SELECT 1)";
            }
            else
            {
                // With no sort entries, a pivot orders by the constant (SELECT 1). A plain query
                // orders by the first displayed column, or by (SELECT 1) when that column is
                // computed.
                if (queryModel.HasPivot == true)
                {
                    orderBy = "(SELECT 1)";
                }
                else
                {
                    orderBy = queryModel.QuerySelectedColumnsList.Where(a => a.DisplayOnOutput == true).Select(a =>
                        string.IsNullOrEmpty(a.ColumnName)
                            ? "(SELECT 1)"
                            : queryModel.ObjectWrapperCharacter.LeftWrapper + a.ColumnName +
                              queryModel.ObjectWrapperCharacter.RightWrapper).FirstOrDefault();
                }
            }

            var select = string.Empty;
            var with = string.Empty;
            var pivot = string.Empty;
            var rowNum = string.Empty;
            var pivot2 = string.Empty;
            // Pivot layout: the select list goes into an inner query, PIVOT applies to it as T,
            // and an outer SELECT adds TOP and ROW_NUMBER over the pivoted rows. Assembled, the
            // CTE reads WITH CTE AS ( SELECT TOP n *, ROW_NUMBER() ... FROM ( SELECT cols FROM src
            // WHERE ... GROUP BY ... ) AS T PIVOT (...) AS PelrimexPivot_Table ). The extra
            // closing parenthesis added to pivot closes the CTE.
            if (queryModel.HasPivot == true)
            {
                select = string.Join(",\r\n", selectClause);
                with = "SELECT '+@TotalRows+N' *,ROW_NUMBER() OVER(ORDER BY " + orderBy + ") AS ROWNUM FROM (\r\n";
                pivot = "AS T PIVOT (" + queryModel.PivotListAggregateOption + "( " +
                        queryModel.PivotListAggregateField
                        + " ) FOR " + queryModel.PivotListForField + " " +
                        queryModel.PivotResultDataOption;
                pivot = pivot +
                        " ( " + queryModel.PivotResultDataFields + " )) AS PelrimexPivot_Table";
                // rowNum and pivot2 give the count statement the same inner query and PIVOT,
                // without the CTE's closing parenthesis.
                rowNum = "(\r\nSELECT " + select + "\r\nFROM ";
                pivot2 = ") " + pivot;
                pivot = pivot + ")";
            }
            else
            {
                // Without a pivot, the row number is simply the last column of the select list,
                // computed alongside the selected columns.
                selectClause.Add("ROW_NUMBER() OVER (ORDER BY " + orderBy + ") AS ROWNUM");
                select = string.Join(",\r\n", selectClause);
            }

            var dynamicParamsSub = string.Empty;
            // When there are user parameters, sp_executesql gets the full parameter definition,
            // paging parameters included, plus one @name=@name pair per user parameter built from
            // ParamFieldName. Without user parameters, both dynamic statements run with no
            // parameters passed.
            if (queryModel.QueryParametersExecList.Count > 0)
            {
                dynamicParamsSub = string.Format(", N'{0}'", string.Join(",", procedureParameters));
                foreach (var item in queryModel.QueryParametersExecList)
                {
                    dynamicParamsSub += string.Format(", @{0}=@{0}", item.ParamFieldName);
                }
            }


            // Detects aggregates inside displayed expressions by a case-insensitive search for
            // SUM(, COUNT(, AVG(, MIN( or MAX( anywhere in the text.
            string[] aggregateKeywords = { "SUM(", "COUNT(", "AVG(", "MIN(", "MAX(" };

            bool hasAggregateInProjection = queryModel.QuerySelectedColumnsList.Any(c =>
                c.DisplayOnOutput
                && !string.IsNullOrEmpty(c.Expression)
                && aggregateKeywords.Any(kw =>
                    c.Expression.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0));

            // Any column with a non-empty grouping option other than GROUPBY counts as explicit
            // grouping, NONE and WHERE included, whether the column is displayed or not.
            bool hasExplicitGrouping = queryModel.QuerySelectedColumnsList.Any(c =>
                !string.IsNullOrEmpty(c.GroupingOption) &&
                !c.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.GROUPBY)));

            // A grouped or aggregated projection is counted by wrapping it in a subquery.
            bool requiresWindowedCount = !string.IsNullOrEmpty(groupBy) || hasAggregateInProjection || hasExplicitGrouping;

            // With aggregates, the count subquery repeats the real select list, so it yields one
            // row per group, or a single row for a whole-table aggregate. Otherwise 1 AS x is
            // enough, since only rows are counted. With GROUP BY alone, 1 AS x plus the GROUP BY
            // still yields one row per group.
            var dynamicOrderBySelect = (hasAggregateInProjection || hasExplicitGrouping) ? select : "1 AS x";

            #endregion

            // Chooses the statement shape. With static WHERE terms, or with a required first
            // parameter that is not an output parameter, the statement relies on the static WHERE
            // or on that first fragment to open the clause. Otherwise the else branch writes WHERE
            // 1=1 after FROM, so every fragment can begin with AND.
            if (where.Length > 0 ||
                (queryModel.QueryParametersExecList.Count > 0 &&
                 queryModel.QueryParametersExecList[0].IsRequired &&
                 !queryModel.QueryParametersExecList[0].ParamTypeLabel.Equals(Constants.ConditionType.Output.ToString())))
            {
                // The data statement is built in three SETs. The first holds the CTE head, select
                // list, FROM and static WHERE. The second appends the fragment variables through
                // the splice tokens. The third appends GROUP BY, the closing parenthesis or PIVOT,
                // SELECT * FROM CTE, and then @WhereConditionForROWNUM for paging. Each dynamic
                // batch begins with EXECUTE AS CALLER, so it runs as the caller and not as the
                // user named in the procedure's EXECUTE AS clause.
                var dynamicSelectExec =
                    "N'EXECUTE AS CALLER;WITH CTE AS (\r\n" + with + (queryModel.HasPivot == true ? "SELECT " : "SELECT  '+@TotalRows+N' ") +
                    select +
                    "\r\nFROM " + from + where +
                    "'\r\nSET @pelrimexSqlStmt=@pelrimexSqlStmt+ '" + parameter1 + "'\r\nSET @pelrimexSqlStmt=@pelrimexSqlStmt+ '" + groupBy +
                    ")" + pivot +
                    " \r\nSELECT  * FROM CTE " +
                    "'\r\n + @WhereConditionForROWNUM";

                string dynamicSelectCountExec;
                // Grouped or aggregated queries are counted as SELECT COUNT_BIG(*) FROM (inner
                // query) AS CountQuery, which counts result rows rather than source rows.
                if (requiresWindowedCount)
                {
                    dynamicSelectCountExec =
                        "N'EXECUTE AS CALLER;SELECT COUNT_BIG(*) FROM (\r\nSELECT " + dynamicOrderBySelect + "\r\nFROM " + rowNum + from + where +
                        "'\r\nSET @pelrimexSqlCountStmt=@pelrimexSqlCountStmt+ '" + parameter1 +
                        "'\r\nSET @pelrimexSqlCountStmt=@pelrimexSqlCountStmt+ '" + groupBy + pivot2 + ") AS CountQuery'";
                }
                else
                {
                    // Ungrouped queries use COUNT_BIG(*) OVER(), which puts the total on every
                    // matching row, and DISTINCT collapses that to one row. When no row matches,
                    // this form returns no row at all rather than a zero.
                    dynamicSelectCountExec = "N'EXECUTE AS CALLER;SELECT DISTINCT COUNT_BIG(*) OVER()\r\nFROM " + rowNum +
                                             from + where +
                                             "'\r\nSET @pelrimexSqlCountStmt=@pelrimexSqlCountStmt+ '" + parameter1 +
                                             "'\r\nSET @pelrimexSqlCountStmt=@pelrimexSqlCountStmt+ '" + groupBy + pivot2 +
                                             "'";
                }

                // The two assignments are emitted in order: the data statement first, then the
                // count statement.
                var dynamicStatement = "\r\nSET @pelrimexSqlStmt=" + dynamicSelectExec +
                                       "\r\n\r\nSET @pelrimexSqlCountStmt=" + dynamicSelectCountExec + "\r\n";


                // Generated procedure order: signature, EXECUTE AS header, declarations, parameter
                // assignment blocks, row-number filter variable, paging checks, @TotalRows
                // rewrite, building of both dynamic statements, then execution. Any non-numeric
                // @RowIndex, @RowSize or @TotalRows raises a severity 16 error and returns before
                // being concatenated. The assignments and rewrites must come before the SETs that
                // build the statements, because those SETs read the fragment variables and
                // @TotalRows when they run.
                finalQuery = dataTableDefinition + declaration1 +
                             "\r\nWITH EXECUTE AS 'PELRIMEXUser'\r\n" +
                             "AS\r\nBEGIN\r\n" +
                             declaration2 + "\r\n" + paramAssign + "\r\nDECLARE @WhereConditionForROWNUM NVARCHAR(200)=N''\r\n" +
                             "IF @RowIndex IS NOT NULL AND TRY_CAST(@RowIndex AS BIGINT) IS NULL\r\nBEGIN\r\n    RAISERROR(N'Invalid @RowIndex parameter',16,1);\r\n    RETURN;\r\nEND\r\n"
                             + "IF @RowSize IS NOT NULL AND TRY_CAST(@RowSize AS BIGINT) IS NULL\r\nBEGIN\r\n    RAISERROR(N'Invalid @RowSize parameter',16,1);\r\n    RETURN;\r\nEND\r\n"
                             + "IF @TotalRows IS NOT NULL AND TRY_CAST(@TotalRows AS BIGINT) IS NULL\r\nBEGIN\r\n    RAISERROR(N'Invalid @TotalRows parameter',16,1);\r\n    RETURN;\r\nEND\r\n"
                             + "IF @RowIndex IS NOT NULL AND @RowSize IS NOT NULL\r\nBEGIN\r\nSET @WhereConditionForROWNUM=N' WHERE [ROWNUM] > '+@RowIndex+' AND [ROWNUM] <= ('+REPLACE(@RowIndex,-1,0)+' +'+ @RowSize+')'\r\nEND\r\n"
                             + "IF @TotalRows IS NULL\r\nBEGIN\r\nSET @TotalRows=N' '\r\nEND\r\nELSE\r\nBEGIN\r\nSET @TotalRows=N'TOP '+@TotalRows \r\nEND\r\n"
                             + dynamicStatement +
                             "\r\nEXEC sp_executesql @pelrimexSqlStmt" + (dynamicParamsSub.Length > 0 ? dynamicParamsSub : "") + "\r\n" +
                             "IF @RowIndex='-1' \r\nBEGIN\r\nEXEC sp_executesql @pelrimexSqlCountStmt" + (dynamicParamsSub.Length > 0 ? dynamicParamsSub : "") +
                             "\r\nEND\r\n" +
                             epilogue +
                             "\r\nEND\r\n";
            }
            else
            {
                // The same three-step data statement as above, but with WHERE 1=1 written after
                // FROM so every fragment can open with AND. When all fragments are empty, WHERE
                // 1=1 filters nothing.
                var dynamicSelectExec = "N'EXECUTE AS CALLER;WITH CTE AS (\r\n" + with + (queryModel.HasPivot == true ? "SELECT " : "SELECT  '+@TotalRows+N' ") +
                                        select +
                                        "\r\nFROM " + from +
                                        "\r\nWHERE 1=1 '\r\nSET @pelrimexSqlStmt=@pelrimexSqlStmt+ '" + parameter1 +
                                        "'\r\nSET @pelrimexSqlStmt=@pelrimexSqlStmt+ '" + groupBy + ")" + pivot +
                                        " \r\nSELECT  * FROM CTE " +
                                        "'\r\n + @WhereConditionForROWNUM";

                string dynamicSelectCountExec;
                if (requiresWindowedCount)
                {
                    // The count statements take the same two forms as in the other branch, also
                    // followed by WHERE 1=1.
                    dynamicSelectCountExec =
                        "N'EXECUTE AS CALLER;SELECT COUNT_BIG(*) FROM (\r\nSELECT " + dynamicOrderBySelect + "\r\nFROM " + rowNum + from +
                        "\r\nWHERE 1=1 '\r\nSET @pelrimexSqlCountStmt=@pelrimexSqlCountStmt+ '" + parameter1 +
                        "'\r\nSET @pelrimexSqlCountStmt=@pelrimexSqlCountStmt+ '" + groupBy + pivot2 + ") AS CountQuery'";
                }
                else
                {
                    dynamicSelectCountExec = "N'EXECUTE AS CALLER;SELECT DISTINCT COUNT_BIG(*) OVER()\r\nFROM " + rowNum + from +
                                             "\r\nWHERE 1=1 '\r\nSET @pelrimexSqlCountStmt=@pelrimexSqlCountStmt+ '" + parameter1 +
                                             "'\r\nSET @pelrimexSqlCountStmt=@pelrimexSqlCountStmt+ '" + groupBy + pivot2 +
                                             "'";
                }

                var dynamicStatement = "\r\nSET @pelrimexSqlStmt=" + dynamicSelectExec +
                                       "\r\n\r\nSET @pelrimexSqlCountStmt=" + dynamicSelectCountExec + "\r\n";

                // Paging in the generated body: for @RowIndex '20' and @RowSize '10' the filter is
                // [ROWNUM] > 20 AND [ROWNUM] <= (20 +10), which gives rows 21 to 30. For @RowIndex
                // '-1', REPLACE turns the upper bound's start into 0, so the first @RowSize rows
                // are returned, and the IF @RowIndex='-1' block also runs the count statement.
                // @TotalRows becomes TOP n, or a blank when NULL.
                finalQuery = dataTableDefinition + declaration1 +
                             "\r\nWITH EXECUTE AS 'PELRIMEXUser'\r\n" +
                             "AS\r\nBEGIN\r\n" + declaration2 + "\r\n" + paramAssign +
                             "\r\nDECLARE @WhereConditionForROWNUM NVARCHAR(200)=N''\r\n" +
                             "IF @RowIndex IS NOT NULL AND TRY_CAST(@RowIndex AS BIGINT) IS NULL\r\nBEGIN\r\n    RAISERROR(N'Invalid @RowIndex parameter',16,1);\r\n    RETURN;\r\nEND\r\n"
                             + "IF @RowSize IS NOT NULL AND TRY_CAST(@RowSize AS BIGINT) IS NULL\r\nBEGIN\r\n    RAISERROR(N'Invalid @RowSize parameter',16,1);\r\n    RETURN;\r\nEND\r\n"
                             + "IF @TotalRows IS NOT NULL AND TRY_CAST(@TotalRows AS BIGINT) IS NULL\r\nBEGIN\r\n    RAISERROR(N'Invalid @TotalRows parameter',16,1);\r\n    RETURN;\r\nEND\r\n"
                             + "IF @RowIndex IS NOT NULL AND @RowSize IS NOT NULL\r\nBEGIN\r\nSET @WhereConditionForROWNUM=N' WHERE [ROWNUM] > '+@RowIndex+' AND [ROWNUM] <= ('+REPLACE(@RowIndex,-1,0)+' +'+ @RowSize+')'\r\nEND\r\n"
                             + "IF @TotalRows IS NULL\r\nBEGIN\r\nSET @TotalRows=N' '\r\nEND\r\nELSE\r\nBEGIN\r\nSET @TotalRows=N'TOP '+@TotalRows \r\nEND\r\n"
                             + dynamicStatement +
                             "\r\nEXEC sp_executesql @pelrimexSqlStmt " + (dynamicParamsSub.Length > 0 ? dynamicParamsSub : "") + "\r\n" +
                             "IF @RowIndex='-1' \r\nBEGIN\r\nEXEC sp_executesql @pelrimexSqlCountStmt " + (dynamicParamsSub.Length > 0 ? dynamicParamsSub : "") +
                             "\r\nEND\r\n" +
                             epilogue + "\r\nEND\r\n";

                #region Debug logging

                // The finished procedure text is written to the class logger at Debug level; the
                // other branch does no such logging.
                logger.Debug("Generated MSSQL Query SQL:");
                logger.Debug(finalQuery);

                #endregion

                #region Debug logging

                logger.Debug("Generated MSSQL Query SQL:");
                logger.Debug(finalQuery);

                #endregion
            }

            // The caller receives the complete procedure text; nothing is executed against a
            // database here.
            return finalQuery;
        }

    }
}
