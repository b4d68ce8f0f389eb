/*
 * Builds the full text of a MySQL stored procedure from a saved query model, and changes some of
 * that model's fields along the way. The first pass turns the selected columns into the SELECT
 * list and the GROUP BY list, expanding references between computed columns. Fixed conditions then
 * become one static WHERE clause. Each runtime parameter becomes a procedure parameter plus a
 * local variable whose text is a WHERE fragment, left empty when the parameter is NULL. Sorts,
 * grouping and paging come last, and everything is spliced into a CONCAT that builds, prepares and
 * executes the final SELECT, optionally followed by a row count and an epilogue block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveRio.Models;
using WelveRio.Models.DataControllerModels;
using System.Data.SqlClient;
using Npgsql;
using System.Data;
using MySql.Data.MySqlClient;
using System.Globalization;
using Newtonsoft.Json;
using System.Data.Common;
using OfficeOpenXml;
using RestSharp;
using System.Xml;
namespace WelveRio.Helpers
{
    public partial class GenerateHelper
    {
        
        #region Generate MySQL Query
        /// <summary>
        /// Returns the procedure script as one string: text from GenerateMySQLCreatedQuerySegment,
        /// then the parameter list and the body assembled here. The model is changed in place:
        /// column expressions get their quotes doubled and their references expanded, condition
        /// IsDataType values are lowercased, and some ParamDataType values are rewritten, so a
        /// caller that reuses the model sees those edits. Each list below is joined only at the
        /// end, so the order in which items are added is the order they appear in the generated
        /// SQL.
        /// </summary>
        public static string GenerateMySQLQuery(GetCreatedQueryDetailViewModel queryModel)
        {
            // SELECT list entries, each already wrapped and aliased, later joined with commas into
            // the first CONCAT argument. The list is cleared whenever the column loop restarts, so
            // it only ever holds entries from the final pass.
            List<string> queryOutputColumns = new List<string>();

            // Wrapped column names for GROUP BY, filled from both displayed and hidden columns
            // whose grouping option is GROUP BY.
            List<string> groupingColumns = new List<string>();
            // FROM source; exactly one entry is added, taken either from the epilogue's record
            // source or from the query's object name.
            List<string> queyFromColumns = new List<string>();
            // Parenthesised fixed conditions from QueryConditionsList, later joined with AND after
            // a single WHERE.
            List<string> queryWhereStatement = new List<string>();

            // Declarations for the procedure's parameter list, each a name plus an SQL type;
            // RowIndex, RowSize and IsEpilogue are appended after all query parameters.
            List<string> queryParamNames = new List<string>();

            // DECLARE statements for the per-parameter local variables that hold WHERE fragments;
            // each variable starts as an empty string.
            List<string> queryPortalParamDeclareList = new List<string>();
            // Names of those local variables, in order; they become extra CONCAT arguments, so
            // each fragment is appended to the dynamic SQL after the static WHERE text.
            List<string> generateQueryPortalParamUpdateList = new List<string>();
            // IF/ELSE blocks that fill each local variable at run time or, for output parameters,
            // replace a NULL value with a default.
            List<string> queryParamList = new List<string>();
            // ORDER BY items built from QuerySortsByList.
            List<string> querySortList = new List<string>();
            
            // The SELECT list is later placed inside the single-quoted first argument of a CONCAT
            // in the generated procedure, so each single quote in an expression is doubled to
            // survive as a literal quote: `Flag`='Y' becomes `Flag`=''Y''. This runs once, before
            // the loop, so expression text copied into other expressions during restarts is not
            // doubled a second time.
            queryModel.QuerySelectedColumnsList.Where(w => !string.IsNullOrEmpty(w.Expression)).ToList().ForEach(s => s.Expression = s.Expression.Replace("'", "''"));
            //groping all selected columns and applied a grouping/aggregate function
            for (int x = 0; x < queryModel.QuerySelectedColumnsList.Count; x++)
            {
                // Columns are visited by index because x is reset to -1 when one computed column's
                // text is substituted into another's expression. The loop then starts again from
                // index 0 with the output list cleared, so every SELECT entry is built from fully
                // expanded expressions. Restarts continue until a whole pass makes no
                // substitution.
                GetQuerySelectedColumnListViewModel column = queryModel.QuerySelectedColumnsList[x];
                // Hidden columns are left out of the SELECT list but can still add to GROUP BY
                // through the final else-if of this loop.
                if (column.DisplayOnOutput)
                {
                    if (!string.IsNullOrEmpty(column.ColumnName))
                    {
                        // A base-table column with an alias: the output is `Column` AS `Alias`,
                        // optionally inside an aggregate.
                        if (!string.IsNullOrEmpty(column.NewColumnName))
                        {
                            // MySQL does not resolve a SELECT alias inside another expression of
                            // the same SELECT list, so each wrapped reference to this alias in
                            // other expressions is rewritten to the underlying column. A reference
                            // preceded by a dot, such as a table-qualified name, is left alone.
                            // Example with backtick wrappers: alias Total on column Amount turns
                            // `Total` * 2 into `Amount` * 2.
                            foreach (var sluCol in queryModel.QuerySelectedColumnsList)
                            {
                                if (sluCol.Expression != null)
                                {
                                    if (sluCol.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper) &&
                                        !sluCol.Expression.Contains("." + queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper))
                                    {
                                        sluCol.Expression = sluCol.Expression.Replace(queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper,
                                            queryModel.ObjectWrapperCharacter.LeftWrapper + column.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                                    }
                                }


                            }
                            // Any option other than GROUP BY wraps the column as Option(`Column`)
                            // AS `Alias`; the GroupingOption text itself is used as the SQL
                            // function name.
                            if (!string.IsNullOrEmpty(column.GroupingOption) && !column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.GROUPBY)))
                            {
                                // For AVG and SUM on a type whose name contains the lowercase text
                                // int (int, bigint, tinyint and the like), the column is cast to
                                // UNSIGNED INTEGER first, giving for instance SUM(CAST(`Qty`  AS
                                // UNSIGNED INTEGER)) AS `TotalQty`. The match is case-sensitive,
                                // and IsDataType must not be null on this path.
                                if (column.IsDataType.Contains("int") && (column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.AVG)) ||
                                    column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.SUM))))
                                {
                                    var outputSelectedColumn = column.GroupingOption + "(CAST(" + queryModel.ObjectWrapperCharacter.LeftWrapper + column.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + "  AS UNSIGNED INTEGER)) AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    queryOutputColumns.Add(outputSelectedColumn);
                                }
                                else
                                {
                                    var outputSelectedColumn = column.GroupingOption + "(" + queryModel.ObjectWrapperCharacter.LeftWrapper + column.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + ") AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    queryOutputColumns.Add(outputSelectedColumn);
                                }
                            }
                            else
                            {
                                // No aggregate (empty option or GROUP BY): the column is only
                                // renamed.
                                var outputSelectedColumn = queryModel.ObjectWrapperCharacter.LeftWrapper + column.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + " AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                queryOutputColumns.Add(outputSelectedColumn);
                            }
                        }
                        else
                        {
                            // The same three cases without an alias; aggregated output is aliased
                            // back to the column's own name, so the result keeps that header.
                            if (!string.IsNullOrEmpty(column.GroupingOption) && !column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.GROUPBY)))
                            {
                                if (column.IsDataType.Contains("int") && (column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.AVG)) ||
                                    column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.SUM))))
                                {
                                    var outputSelectedColumn = column.GroupingOption + "(CAST(" + queryModel.ObjectWrapperCharacter.LeftWrapper + column.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + "  AS UNSIGNED INTEGER)) AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + column.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    queryOutputColumns.Add(outputSelectedColumn);
                                }
                                else
                                {
                                    var outputSelectedColumn = column.GroupingOption + "(" + queryModel.ObjectWrapperCharacter.LeftWrapper + column.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + ") AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + column.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    queryOutputColumns.Add(outputSelectedColumn);
                                }
                            }
                            else
                            {
                                // Neither alias nor aggregate: the wrapped name alone.
                                var outputSelectedColumn = queryModel.ObjectWrapperCharacter.LeftWrapper + column.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                queryOutputColumns.Add(outputSelectedColumn);
                            }
                        }
                        // A displayed column grouped with GROUP BY also goes into groupingColumns;
                        // the Contains check skips it when the bare column name contains any
                        // wrapped entry already collected.
                        if (!string.IsNullOrEmpty(column.GroupingOption))
                        {
                            if (column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.GROUPBY)))
                            {
                                if (!groupingColumns.Any(column.ColumnName.Contains))
                                {
                                    groupingColumns.Add(queryModel.ObjectWrapperCharacter.LeftWrapper + column.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                                }
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(column.NewColumnName))
                    {
                        // A computed column with no base column and no expression takes its value
                        // from an output parameter of the same name, or becomes an empty string
                        // when there is none.
                        if (string.IsNullOrEmpty(column.Expression))
                        {
                            // Matches an entry whose ColumnName equals the computed column's name
                            // and whose ParamType equals the Output description.
                            var col = queryModel.QueryParametersExecList.Where(a => a.ColumnName.Equals(column.NewColumnName) && a.ParamType.Equals(Utility.GetEnumDescription(Constants.ConditionType.Output))).FirstOrDefault();
                            if (col != null)
                            {
                                var outputSelectedColumn = string.Empty;
                                // Each fragment is written to sit inside the outer CONCAT literal:
                                // ''' closes the literal with a quote character, the parameter is
                                // concatenated in, and ''' reopens the literal with another quote,
                                // so the dynamic SQL sees the value as a quoted string. A
                                // parameter holding abc gives 'abc' in the SELECT. Data types
                                // other than the four handled here leave the fragment empty.
                                if (column.NewColumnDataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()))
                                {
                                    outputSelectedColumn = "'''," + col.RealParamName + ",'''";
                                }
                                else if (column.NewColumnDataType.Equals(Constants.NewColumnDataType.Datetime.ToString()))
                                {
                                    // Datetime wraps the quoted value in CONVERT(..., datetime);
                                    // bit converts the parameter to CHAR(10) before quoting it.
                                    outputSelectedColumn = "CONVERT('''," + col.RealParamName + ",''', datetime)";
                                }
                                else if (column.NewColumnDataType.Equals(Constants.NewColumnDataType.Bit.ToString()))
                                {
                                    outputSelectedColumn = "''',CONVERT(" + col.RealParamName + ",CHAR(10)),'''";
                                }
                                else if (column.NewColumnDataType.Equals(Constants.NewColumnDataType.Float.ToString()))
                                {
                                    // Float closes and reopens the literal with a single quote
                                    // only, so the value lands unquoted and the dynamic SQL reads
                                    // it as a number.
                                    outputSelectedColumn = "',CAST(" + col.RealParamName + " AS CHAR(255)),'";
                                }
                                //recursive function start
                                var isRecursiveUpdated = false;
                                // Any other column whose expression refers to this computed column
                                // in wrapped form gets that reference replaced by the fragment; a
                                // column with the same NewColumnName is excluded, so a column
                                // never substitutes into itself.
                                foreach (var sluCol in queryModel.QuerySelectedColumnsList)
                                {
                                    if (sluCol.Expression != null)
                                    {
                                        if (sluCol.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper) && !sluCol.NewColumnName.Equals(column.NewColumnName))
                                        {
                                            sluCol.Expression = sluCol.Expression.Replace(queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper, outputSelectedColumn);
                                            isRecursiveUpdated = true;
                                        }
                                    }
                                }
                                if (isRecursiveUpdated)
                                {
                                    // A substitution changed another expression, so the pass
                                    // restarts: x becomes 0 after the loop increment, and the
                                    // partly built SELECT list is discarded.
                                    x = -1;
                                    queryOutputColumns.Clear();

                                }
                                else
                                {
                                    // The options NONE and WHERE, like GROUP BY, add no function;
                                    // any other option wraps the fragment, itself placed between
                                    // the wrappers, as Option(...) AS `Name`.
                                    if (!string.IsNullOrEmpty(column.GroupingOption) && !column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.NONE))
                                        && !column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.GROUPBY)) && !column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.WHERE)))
                                    {
                                        var outputSelectedColumnWithFunction = column.GroupingOption + "(" + queryModel.ObjectWrapperCharacter.LeftWrapper + outputSelectedColumn + queryModel.ObjectWrapperCharacter.RightWrapper + ") AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                        queryOutputColumns.Add(outputSelectedColumnWithFunction);
                                    }
                                    else
                                    {
                                        var outputSelectedColumnWithFunction = outputSelectedColumn + " AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                        queryOutputColumns.Add(outputSelectedColumnWithFunction);
                                    }
                                }
                                //recursive function end
                            }
                            else
                            {
                                //recursive function start
                                var isRecursiveUpdated = false;
                                foreach (var sluCol in queryModel.QuerySelectedColumnsList)
                                {
                                    if (sluCol.Expression != null)
                                    {
                                        if (sluCol.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper) && !sluCol.NewColumnName.Equals(column.NewColumnName))
                                        {
                                            // With no output parameter, each reference is replaced
                                            // by ''''. Inside the outer literal this is the empty
                                            // string literal '' in the dynamic SQL, and the column
                                            // itself is selected as that same empty string.
                                            sluCol.Expression = sluCol.Expression.Replace(queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper, "''''");
                                            isRecursiveUpdated = true;
                                        }
                                    }
                                }
                                if (isRecursiveUpdated)
                                {
                                    x = -1;
                                    queryOutputColumns.Clear();
                                }
                                else
                                {
                                    var outputSelectedColumn = "'''' AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    queryOutputColumns.Add(outputSelectedColumn);
                                }
                                //recursive function end
                            }
                        }
                        else
                        {
                            //recursive function start
                            var isRecursiveUpdated = false;
                            foreach (var sluCol in queryModel.QuerySelectedColumnsList)
                            {
                                if (sluCol.Expression != null)
                                {
                                    if (sluCol.Expression.Contains(queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper) && !sluCol.NewColumnName.Equals(column.NewColumnName))
                                    {
                                        // A computed column with an expression is inlined into
                                        // every expression that names it, wrapped in parentheses
                                        // to keep operator precedence. Example: B = `A` * 2 and A
                                        // = `X` + 1 make B (`X` + 1) * 2 after the restart.
                                        sluCol.Expression = sluCol.Expression.Replace(queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper, "(" + column.Expression + ")");
                                        isRecursiveUpdated = true;
                                    }
                                }
                            }
                            if (isRecursiveUpdated)
                            {
                                x = -1;
                                queryOutputColumns.Clear();
                            }
                            else
                            {
                                // An aggregate option applies directly to the expanded expression
                                // as Option(expr) AS `Name`; NONE, GROUP BY and WHERE leave it as
                                // expr AS `Name`.
                                if (!string.IsNullOrEmpty(column.GroupingOption) && !column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.NONE))
                                    && !column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.GROUPBY)) && !column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.WHERE)))
                                {
                                    var outputSelectedColumnWithFunction = column.GroupingOption + "(" + column.Expression + ") AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    queryOutputColumns.Add(outputSelectedColumnWithFunction);
                                }
                                else
                                {
                                    var outputSelectedColumnWithFunction = column.Expression + " AS " + queryModel.ObjectWrapperCharacter.LeftWrapper + column.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper;
                                    queryOutputColumns.Add(outputSelectedColumnWithFunction);
                                }
                            }
                            //recursive function end
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(column.GroupingOption))
                {
                    // A hidden column grouped with GROUP BY still groups the rows, so a result can
                    // be grouped by a column it does not show; the same Contains guard applies.
                    if (column.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.GROUPBY)))
                    {
                        if (!groupingColumns.Any(column.ColumnName.Contains))
                        {
                            groupingColumns.Add(queryModel.ObjectWrapperCharacter.LeftWrapper + column.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper);
                        }
                    }
                }
            }            
            
            // BreakDownEpilogue parses the epilogue text. When it is flagged as an
            // open-application-page epilogue and has a record source, that source replaces the
            // query's own object in FROM. Whenever the flag is set, the epilogue block at the end
            // of the procedure is left out.
            var epilogue = BreakDownEpilogue(queryModel.Epilogue);
            if (epilogue.IsOpenApplicationPage && !string.IsNullOrEmpty(epilogue.RecordSource))
            {
                var queryFromDataSource = queryModel.ObjectWrapperCharacter.LeftWrapper + epilogue.RecordSource + queryModel.ObjectWrapperCharacter.RightWrapper;
                queyFromColumns.Add(queryFromDataSource);
            }
            else
            {
                // Otherwise the source is the query's object in the `EQQuery` schema; the schema
                // name is always written with backticks, and the object name with the model's
                // wrapper characters.
                var queryFromDataSource = "`EQQuery`." + queryModel.ObjectWrapperCharacter.LeftWrapper + queryModel.FromObjectName + queryModel.ObjectWrapperCharacter.RightWrapper;
                queyFromColumns.Add(queryFromDataSource);
            }

            // Debug logging of the condition pass; it does not change the generated text.
            logger.Debug($"=== MySQL Query Generation Debug - {DateTime.Now:MM/dd/yyyy h:mm:ss tt} ===");
            logger.Debug($"Query ID: {queryModel.SQLExecId}");
            logger.Debug($"Conditions Count: {queryModel.QueryConditionsList?.Count ?? 0}");

            //write where condition (handles function arguments)
            foreach (var item in queryModel.QueryConditionsList)
            {
                logger.Debug($"Processing Condition: FunctionId={item.FunctionId}, HasFunction={item.FunctionArgs != null}, ConditionType={item.ConditionTypeLabel}");
                logger.Debug($"  Item.FromValue: '{item.FromValue}'");
                logger.Debug($"  Item.IsDataType: '{item.IsDataType}'");
                logger.Debug($"  Item.ColumnName: '{item.ColumnName}'");
                if (item.FunctionArgs != null)
                {
                    logger.Debug($"  Function Args Count: {item.FunctionArgs.Args?.Count ?? 0}");
                    logger.Debug($"  SyntaxTemplate: {item.FunctionArgs.SyntaxTemplate}");
                }

                // Resolves the condition's left side. A view column gives its wrapped name plus a
                // trailing space, a computed column gives its expression in parentheses, and
                // anything else leaves columnName empty.
                var columnName = "";
                var viewCol = queryModel.ViewColumnsList.Where(a => a.ColumnName.Equals(item.ColumnName)).FirstOrDefault();
                if (viewCol == null)
                {
                    // Only computed columns (alias set, base column empty) are considered, matched
                    // on their alias.
                    var col = queryModel.QuerySelectedColumnsList.Where(a => !string.IsNullOrEmpty(a.NewColumnName) && a.NewColumnName.Equals(item.ColumnName) && string.IsNullOrEmpty(a.ColumnName)).FirstOrDefault();
                    if (col != null)
                    {
                        var queryParam = queryModel.QueryParametersExecList.Where(a => a.ColumnName.Equals(col.NewColumnName) && a.ParamTypeLabel.Equals(Constants.ConditionType.Output.ToString())).FirstOrDefault();
                        if (queryParam == null)
                        {
                            // No expression and no output parameter: the empty string literal, as
                            // in the SELECT list.
                            columnName = "(" + (string.IsNullOrEmpty(col.Expression) ? "''''" : col.Expression) + ")";
                        }
                        else
                        {
                            // No expression but an output parameter: the value is cast to
                            // CHAR(255) and spliced in as a quoted literal by closing and
                            // reopening the outer CONCAT literal.
                            columnName = "(" + (string.IsNullOrEmpty(col.Expression) ? "''',REPLACE(CAST(" + queryParam.RealParamName
                            + " as CHAR(255)), '', ''''),'''" : col.Expression) + ")";
                        }
                    }
                }
                else
                {
                    columnName = queryModel.ObjectWrapperCharacter.LeftWrapper + item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + " ";
                }
                var conditionStatement = "";

                if(!string.IsNullOrEmpty(item.IsDataType))
                {
                    // Lowercased on the item itself, so the datetime checks below match any casing
                    // and FormatConstantBasedOnDataType receives lowercase text.
                    item.IsDataType = item.IsDataType.ToLower();
                }
                // Process function arguments using shared helper
                var left = queryModel.ObjectWrapperCharacter.LeftWrapper;
                var right = queryModel.ObjectWrapperCharacter.RightWrapper;
                // Function arguments are turned into SQL pieces using the query's wrapper
                // characters and then placed into the function's SyntaxTemplate; without a
                // template, functionSyntax stays empty.
                var processedFunctionParts = item.FunctionArgs?.Args != null
                    ? ProcessQueryFunctionArguments(item.FunctionArgs.Args, left, right)
                    : new List<string>();

                // Build the SQL template with processed function arguments
                var queryPortalSyntax = item.FunctionArgs?.SyntaxTemplate?.Replace("\\", "\\\\");
                // Backslashes in the template were doubled just before this, because the result
                // ends up inside a MySQL string literal, where a backslash starts an escape
                // sequence by default.
                var functionSyntax = (queryPortalSyntax != null && processedFunctionParts != null)
                    ? ReplaceTemplateFunctionParamPlaceholders(queryPortalSyntax, processedFunctionParts)
                    : string.Empty;

                logger.Debug($"  FunctionSyntax: {functionSyntax}");
                // Each branch has the same shape. With function arguments, the left side is
                // functionSyntax and the value goes through FormatConstantBasedOnDataType. Without
                // them, the left side is columnName and the raw value is used with its single
                // quotes doubled. ConditionType holds the SQL text placed between the two, and
                // every result is wrapped in parentheses so the AND join at the end keeps each
                // condition separate.
                if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListInclude)) || item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListExclude)))
                {
                    // Check if this is a simple constant (no function with actual arguments)
                    if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                    {
                        // Function with template substitution for list values - multiple values supported
                        var listValues = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                        conditionStatement = string.Format("({0}{1}({2}))", functionSyntax, item.ConditionType, listValues);
                    }
                    else
                    {
                        // Simple constant value
                        var conditionValue = item.FromValue.Replace("'", "''");
                        // Without function arguments, FromValue is used as the whole list text
                        // inside a second pair of parentheses; a FromValue of 'a','b' becomes
                        // ''a'',''b'' for the outer literal.
                        conditionStatement = "(" + columnName + item.ConditionType + "(" + conditionValue + "))";
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNullOrNotNull)))
                {
                    if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                    {
                        // IS NULL style text: ConditionType, a space, then FromValue with no
                        // quoting applied.
                        conditionStatement = string.Format("({0}{1} {2})", functionSyntax, item.ConditionType, item.FromValue);
                    }
                    else
                    {
                        conditionStatement = "(" + columnName + item.ConditionType + " " + item.FromValue + ")";
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.FromToRange)))
                {
                    // Datetime ranges skip the generic formatter and turn both ends into timestamp
                    // literals. The lower end stays at midnight and the upper end gets
                    // DateTimeRounding added, so the whole last day falls inside BETWEEN.
                    if (!string.IsNullOrEmpty(item.IsDataType) && item.IsDataType.Contains("datetime"))
                    {
                        // Values must be in MM/dd/yyyy form, optionally wrapped in single quotes
                        // and spaces, which are trimmed first; any other form makes ParseExact
                        // throw a FormatException, and generation stops.
                        var modifiedFromValue = DateTime.ParseExact(item.FromValue.Trim(new char[] { '\'' }).Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture); ;
                        var modifiedToValue = DateTime.ParseExact(item.ToValue.Trim(new char[] { '\'' }).Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture);
                        // DateTimeRounding is parsed as a TimeSpan and added to the start of the
                        // day; the result is printed with milliseconds.
                        TimeSpan timeToAdd = TimeSpan.Parse(DateTimeRounding);
                        var updatedToValue = modifiedToValue.Date.Add(timeToAdd); // add time rounding milisecond

                        var fromVal = modifiedFromValue.ToString("yyyy-MM-dd HH:mm:ss");
                        var toVal = updatedToValue.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        // Use processed function arguments if available
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            // The doubled quotes put each timestamp between quotes in the dynamic
                            // SQL, since this text sits inside the outer CONCAT literal.
                            conditionStatement = string.Format("({0} BETWEEN ''{1}'' AND ''{2}'')", functionSyntax, fromVal, toVal);
                        }
                        else
                        {
                            conditionStatement = string.Format("({0} BETWEEN ''{1}'' AND ''{2}'')", columnName, fromVal, toVal);
                        }
                    }
                    else
                    {
                        // Use processed function arguments if available
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            // Non-date ranges with a function format both ends with
                            // FormatConstantBasedOnDataType; without a function, both raw values
                            // are used with their quotes doubled.
                            var fromVal = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            var toVal = FormatConstantBasedOnDataType(item.ToValue, item.IsDataType);
                            conditionStatement = string.Format("({0}BETWEEN {1} AND {2})", functionSyntax, fromVal, toVal);
                        }
                        else
                        {
                            conditionStatement = "(" + columnName + "BETWEEN " + item.FromValue.Replace("'", "''") + " AND " + item.ToValue.Replace("'", "''") + ")";
                        }
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.Contains)) || item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotContain)) ||
                    item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.BeginsWith)) || item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotBeginWith)) ||
                    item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.EndsWith)) || item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotEndWith)))
                {
                    // Use processed function arguments if available, otherwise use raw values
                    if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                    {
                        // ConditionType holds a pattern in which each '%' is doubled to ''%'' for
                        // the outer literal, and every occurrence of the word Value is replaced by
                        // the formatted value, or by the raw value with quotes doubled. The
                        // replacement is case-sensitive, so only the exact text Value is
                        // substituted.
                        var cond = item.ConditionType.Replace("'%'", "''%''");
                        var fromVal = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                        var conditionValue = cond.Replace("Value", fromVal);
                        conditionStatement = string.Format("({0}{1})", functionSyntax, conditionValue);
                    }
                    else
                    {
                        var cond = item.ConditionType.Replace("'%'", "''%''");
                        var conditionValue = cond.Replace("Value", item.FromValue.Replace("'", "''"));
                        conditionStatement = "(" + columnName + conditionValue + ")";
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsEqualTo)))
                {
                    // Equality on a datetime becomes a whole-day range: BETWEEN midnight of
                    // FromValue and midnight plus DateTimeRounding, so rows at any time on that
                    // day match. Both ends come from FromValue; ToValue is not read.
                    if (!string.IsNullOrEmpty(item.IsDataType) && item.IsDataType.Contains("datetime"))
                    {
                        var modifiedFromValue = DateTime.ParseExact(item.FromValue.Trim(new char[] { '\'' }).Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture); ;
                        var modifiedToValue = DateTime.ParseExact(item.FromValue.Trim(new char[] { '\'' }).Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture);
                        TimeSpan timeToAdd = TimeSpan.Parse(DateTimeRounding);
                        var updatedToValue = modifiedToValue.Date.Add(timeToAdd); // add time rounding milisecond

                        var fromVal = modifiedFromValue.ToString("yyyy-MM-dd HH:mm:ss");
                        var toVal = updatedToValue.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            conditionStatement = string.Format("({0} BETWEEN ''{1}'' AND ''{2}'')", functionSyntax, fromVal, toVal);
                        }
                        else
                        {
                            conditionStatement = string.Format("({0} BETWEEN ''{1}'' AND ''{2}'')", columnName, fromVal, toVal);
                        }

                    }
                    else
                    {
                        // Use processed function arguments if available
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            logger.Debug($"  IsEqualTo: Formatting value '{item.FromValue}' with datatype '{item.IsDataType}'");
                            var fromVal = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            logger.Debug($"  IsEqualTo: Formatted result: '{fromVal}'");
                            conditionStatement = string.Format("({0}{1}{2})", functionSyntax, item.ConditionType, fromVal);
                            logger.Debug($"  IsEqualTo: Final condition: {conditionStatement}");
                        }
                        else
                        {
                            conditionStatement = "(" + columnName + item.ConditionType + item.FromValue.Replace("'", "''") + ")";
                        }
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNotEqualTo)))
                {
                    // Inequality on a datetime is the inverse: NOT BETWEEN the same whole-day
                    // bounds.
                    if (!string.IsNullOrEmpty(item.IsDataType) && item.IsDataType.Contains("datetime"))
                    {
                        var modifiedFromValue = DateTime.ParseExact(item.FromValue.Trim(new char[] { '\'' }).Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture); ;
                        var modifiedToValue = DateTime.ParseExact(item.FromValue.Trim(new char[] { '\'' }).Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture);
                        TimeSpan timeToAdd = TimeSpan.Parse(DateTimeRounding);
                        var updatedToValue = modifiedToValue.Date.Add(timeToAdd); // add time rounding milisecond

                        var fromVal = modifiedFromValue.ToString("yyyy-MM-dd HH:mm:ss");
                        var toVal = updatedToValue.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            conditionStatement = string.Format("({0} NOT BETWEEN ''{1}'' AND ''{2}'')", functionSyntax, fromVal, toVal);
                        }
                        else
                        {
                            conditionStatement = string.Format("({0} NOT BETWEEN ''{1}'' AND ''{2}'')", columnName, fromVal, toVal);
                        }

                    }
                    else
                    {
                        // Use processed function arguments if available
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            var fromVal = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            conditionStatement = string.Format("({0}{1}{2})", functionSyntax, item.ConditionType, fromVal);
                        }
                        else
                        {
                            conditionStatement = "(" + columnName + item.ConditionType + item.FromValue.Replace("'", "''") + ")";
                        }
                    }
                }
                else if (item.ConditionTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsLessThanOrEqualTo)))
                {
                    // For <= on a datetime, the bound is the end of the given day (midnight plus
                    // DateTimeRounding), so times later on that day still satisfy the condition.
                    if (!string.IsNullOrEmpty(item.IsDataType) && item.IsDataType.Contains("datetime"))
                    {
                        var modifiedFromValue = DateTime.ParseExact(item.FromValue.Trim(new char[] { '\'' }).Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture);
                        TimeSpan timeToAdd = TimeSpan.Parse(DateTimeRounding);
                        var updatedToValue = modifiedFromValue.Date.Add(timeToAdd); // add time rounding milisecond
                        var fromVal = updatedToValue.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            conditionStatement = string.Format("({0} {1} ''{2}'')", functionSyntax, item.ConditionType, fromVal);
                        }
                        else
                        {
                            conditionStatement = string.Format("({0} {1} ''{2}'')", columnName, item.ConditionType, fromVal);
                        }
                    }
                    else
                    {
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            var fromVal = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            conditionStatement = string.Format("({0}{1}{2})", functionSyntax, item.ConditionType, fromVal);
                        }
                        else
                        {
                            conditionStatement = "(" + columnName + item.ConditionType + item.FromValue.Replace("'", "''") + ")";
                        }
                    }
                }
                else
                {
                    // Any other operator on a datetime compares against midnight of FromValue,
                    // printed with milliseconds, with no rounding added.
                    if (!string.IsNullOrEmpty(item.IsDataType) && item.IsDataType.Contains("datetime"))
                    {
                        var modifiedFromValue = DateTime.ParseExact(item.FromValue.Trim(new char[] { '\'' }).Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture);
                        var fromVal = modifiedFromValue.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            conditionStatement = string.Format("({0} {1} ''{2}'')", functionSyntax, item.ConditionType, fromVal);
                        }
                        else
                        {
                            conditionStatement = string.Format("({0} {1} ''{2}'')", columnName, item.ConditionType, fromVal);
                        }

                    }
                    else
                    {
                        if (item.FunctionArgs != null && item.FunctionArgs.Args.Any())
                        {
                            var fromVal = FormatConstantBasedOnDataType(item.FromValue, item.IsDataType);
                            conditionStatement = string.Format("({0}{1}{2})", functionSyntax, item.ConditionType, fromVal);
                        }
                        else
                        {
                            conditionStatement = "(" + columnName + item.ConditionType + item.FromValue.Replace("'", "''") + ")";
                        }
                    }
                }
                
                // Added in list order, then joined later with AND after one WHERE.
                queryWhereStatement.Add(conditionStatement);
            }

            // True when fixed conditions exist; in that case no parameter fragment starts with
            // WHERE, since the static WHERE clause is already present.
            var isConditionExists = queryModel.QueryConditionsList.Count > 0;
            // Parameters are walked by index because the list and range types consume several
            // entries at once and move x past their group.
            for (int x = 0; x < queryModel.QueryParametersExecList.Count; x++)
            {
                var item = queryModel.QueryParametersExecList[x];

                // Name of the local variable that holds this parameter's WHERE fragment, built
                // from the column name, CreatorSeq and the suffix WHERE, then passed through
                // MakeValidParameterName.
                var realParamName = MakeValidParameterName(item.ColumnName + item.CreatorSeq + "WHERE");
                var colValue = string.Empty;
                // colValue is the fragment's left side, resolved like columnName above but matched
                // trimmed and case-insensitively: a view column's wrapped name, a computed
                // column's expression, or a spliced output parameter value.
                var viewColAvail = queryModel.ViewColumnsList.Where(a => !string.IsNullOrEmpty(a.ColumnName) && a.ColumnName.Trim().ToLower().Equals(item.ColumnName.Trim().ToLower())).FirstOrDefault();
                if (viewColAvail != null)
                {
                    colValue = queryModel.ObjectWrapperCharacter.LeftWrapper + item.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + " ";
                }
                else
                {
                    var colAvail = queryModel.QuerySelectedColumnsList.Where(a => !string.IsNullOrEmpty(a.NewColumnName) && a.NewColumnName.Trim().ToLower().Equals(item.ColumnName.Trim().ToLower())).FirstOrDefault();
                    if (colAvail != null)
                    {
                        var queryParam = queryModel.QueryParametersExecList.Where(a => a.ColumnName.Equals(colAvail.NewColumnName) && a.ParamTypeLabel.Equals(Constants.ConditionType.Output.ToString())).FirstOrDefault();
                        if (queryParam == null)
                        {
                            colValue = "(" + (!string.IsNullOrEmpty(colAvail.Expression) ? colAvail.Expression : "''''") + ") ";
                        }
                        else
                        {
                            var columnAvailType = queryModel.QuerySelectedColumnsList.Where(a => !string.IsNullOrEmpty(a.NewColumnName) && a.NewColumnName.Equals(item.ColumnName))
                                .Select(a => a.NewColumnDataType).FirstOrDefault();
                            // A Float output column is spliced unquoted, so the dynamic SQL treats
                            // it as a number; other types are spliced between quote characters.
                            if (columnAvailType.Equals(Constants.NewColumnDataType.Float.ToString()))
                            {
                                colValue = "(',REPLACE(CAST(" + queryParam.RealParamName
                                + " as CHAR(255)), '', ''''),N') ";
                            }
                            else
                            {
                                colValue = "(''',REPLACE(CAST(" + queryParam.RealParamName
                                + " as CHAR(255)), '', ''''),N''') ";
                            }
                        }
                    }
                }
                
                // Declared for every entry the loop visits, output parameters included. The ''
                // default matters because MySQL's CONCAT returns NULL when any argument is NULL,
                // so an unset fragment adds nothing instead of nulling the whole statement.
                var queryDeclareStmt = "DECLARE " + realParamName + " NVARCHAR(1000) default '';";
                queryPortalParamDeclareList.Add(queryDeclareStmt);
                // Nvarchar or text parameters are declared in the procedure as Nvarchar(1000); the
                // type is rewritten on the model item itself.
                if (item.ParamDataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()) || item.IsDataType.Equals("text"))
                {                    
                    item.ParamDataType = "Nvarchar(1000)";
                }
                #region Between Or Not Between for params
                // List include/exclude: all entries with the same ColumnName, CreatorSeq and
                // ParamType form one list, ordered by ParamSeq.
                if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListExclude)) || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListInclude)))
                {
                    var outputString = string.Empty;

                    // The fragment starts with WHERE only for a required first parameter when
                    // there are no fixed conditions; every other fragment starts with AND. This
                    // has to agree with the WHERE 1=1 decision at the end of the method.
                    if (x == 0 && item.IsRequired && !isConditionExists)
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'WHERE (" + colValue + item.ParamType + " (";
                    }
                    else
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'AND (" + colValue + item.ParamType + " (";
                    }

                    var queryTemplate = realParamName;
                    generateQueryPortalParamUpdateList.Add(queryTemplate);

                    var queryPortalParams = queryModel.QueryParametersExecList
                        .Where(a => a.ColumnName == item.ColumnName && a.CreatorSeq == item.CreatorSeq && a.ParamType == item.ParamType)
                    .OrderBy(a => a.ParamSeq).ToList();
                    var queryPortalParamStrings = new List<string>();
                    var queryPortalConditionStrings = new List<string>();
                    foreach (var queryPortalParam in queryPortalParams)
                    {
                        // Each value becomes CONCAT arguments that emit a quote, the value with
                        // its own quotes doubled (NULL becomes empty), and a closing quote. Pieces
                        // are joined with a comma literal, so two values a and b yield ('a','b')
                        // in the dynamic SQL.
                        var queryPortalParamString = "','''',CAST(IFNULL(REPLACE(" + queryPortalParam.RealParamName + ",'''',''''''),'') AS CHAR(255)) ,'''', '";
                        queryPortalParamStrings.Add(queryPortalParamString);

                        // The first value opens an IF with an IS NULL test and later ones add AND
                        // tests, so the fragment is cleared only when every value in the list is
                        // NULL.
                        if (queryPortalConditionStrings.Count == 0)
                        {
                            var nullCondition = "IF " + queryPortalParam.RealParamName + " IS NULL ";
                            queryPortalConditionStrings.Add(nullCondition);
                        }
                        else
                        {
                            var nullCondition = "AND " + queryPortalParam.RealParamName + " IS NULL ";
                            queryPortalConditionStrings.Add(nullCondition);
                        }
                        if (queryPortalParam.ParamDataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()) || queryPortalParam.IsDataType.Equals("text"))
                        {
                            queryPortalParam.ParamDataType = "Nvarchar(1000)";
                        }
                        var paramColumn = queryPortalParam.RealParamName + " " + queryPortalParam.ParamDataType;
                        queryParamNames.Add(paramColumn);
                        // Moves the outer index to the group's last ParamSeq, so the loop's x++
                        // lands on the entry after the group; this relies on ParamSeq matching
                        // each entry's 1-based position in QueryParametersExecList.
                        x = queryPortalParam.ParamSeq - 1;
                    }
                    // Assembles IF all NULL THEN clear ELSE SET local = CONCAT(N'AND (col op (',
                    // values, '))') END IF.
                    var newoutputString = string.Join("", queryPortalConditionStrings) + "\r\n" + " THEN \r\n" + "SET " + realParamName + "='';\r\n";
                    outputString = newoutputString + "ELSE\r\n" + outputString + string.Join(",", queryPortalParamStrings) + "))');\r\n" + "END IF;\r\n";
                    queryParamList.Add(outputString);

                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNullOrNotNull)))
                {
                    // IS NULL style parameter: the parameter's raw value is spliced after
                    // ParamType with no quoting, and a NULL parameter clears the fragment.
                    var outputString = string.Empty;
                    if (x == 0 && item.IsRequired && !isConditionExists)
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'WHERE (" + colValue + item.ParamType;
                    }
                    else
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'AND (" + colValue + item.ParamType;
                    }

                    var paramColumn = item.RealParamName + " " + item.ParamDataType;
                    queryParamNames.Add(paramColumn);

                    var queryTemplate = realParamName;
                    generateQueryPortalParamUpdateList.Add(queryTemplate);

                    outputString = outputString + " '," + item.RealParamName + ",')');";
                    var nullCondition = "IF " + item.RealParamName + " IS NULL " + "\r\n" + "THEN\r\n" + "SET " + realParamName + "='';\r\n";
                    outputString = nullCondition + "ELSE\r\n" + outputString + "\r\nEND IF;\r\n";
                    queryParamList.Add(outputString);

                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.FromToRange)))
                {
                    // From-to range: the group's first entry supplies the lower bound followed by
                    // AND, and the second supplies the upper bound and the closing parenthesis.
                    var outputString = string.Empty;

                    if (x == 0 && item.IsRequired && !isConditionExists)
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'WHERE (" + colValue + "BETWEEN ";
                    }
                    else
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'AND (" + colValue + "BETWEEN ";
                    }

                    var queryTemplate = realParamName;
                    generateQueryPortalParamUpdateList.Add(queryTemplate);

                    var queryPortalParams = queryModel.QueryParametersExecList
                        .Where(a => a.ColumnName == item.ColumnName && a.CreatorSeq == item.CreatorSeq && a.ParamType == item.ParamType)
                    .OrderBy(a => a.ParamSeq).ToList();
                    var queryPortalParamStrings = new List<string>();
                    var queryPortalConditionStrings = new List<string>();
                    var queryPortalNullConditionStrings = new List<string>();

                    foreach (var queryPortalParam in queryPortalParams)
                    {
                        if (queryPortalParamStrings.Count == 0)
                        {
                            // For the lower bound, any type containing date, datetime included, is
                            // formatted as year-month-day with time; other types are cast and have
                            // their quotes doubled.
                            if (queryPortalParam.ParamDataType.Contains("date"))
                            {
                                var queryPortalParamString = "',N'''',DATE_FORMAT(" + queryPortalParam.RealParamName + " ,'%Y-%m-%d %T'),N'''',N' AND ";
                                queryPortalParamStrings.Add(queryPortalParamString);
                            }
                            else
                            {
                                var queryPortalParamString = "',N'''',REPLACE(CAST(" + queryPortalParam.RealParamName + " as NCHAR(255)), '''', ''''''),N'''',N' AND ";
                                queryPortalParamStrings.Add(queryPortalParamString);
                            }
                        }
                        else
                        {
                            // The upper bound matches types exactly: datetime keeps only the date
                            // and appends 23:59:59.997 so the whole day is included, date is
                            // formatted with time, and any other type is cast with its quotes
                            // doubled.
                            if (queryPortalParam.ParamDataType.Equals("datetime"))
                            {
                                var queryPortalParamString = "',N'''',CONCAT(DATE_FORMAT(" + queryPortalParam.RealParamName + ",'%Y-%m-%d'),' 23:59:59.997'),N'''',N')');";
                                queryPortalParamStrings.Add(queryPortalParamString);
                            }
                            else if (queryPortalParam.ParamDataType.Equals("date"))
                            {
                                var queryPortalParamString = "',N'''',DATE_FORMAT(" + queryPortalParam.RealParamName + " ,'%Y-%m-%d %T'),N'''',N')');";
                                queryPortalParamStrings.Add(queryPortalParamString);
                            }
                            else
                            {
                                var queryPortalParamString = "',N'''',REPLACE(CAST(" + queryPortalParam.RealParamName + " as CHAR(255)), '''', ''''''),N'''',N')');";
                                queryPortalParamStrings.Add(queryPortalParamString);
                            }
                        }

                        // IS NULL tests joined with AND: the fragment is cleared only when both
                        // bounds are NULL.
                        if (queryPortalConditionStrings.Count == 0)
                        {
                            var nullCondition = "IF " + queryPortalParam.RealParamName + " IS NULL ";
                            queryPortalConditionStrings.Add(nullCondition);
                        }
                        else
                        {
                            var nullCondition = "AND " + queryPortalParam.RealParamName + " IS NULL ";
                            queryPortalConditionStrings.Add(nullCondition);
                        }

                        // Builds ELSEIF first IS NULL OR second IS NULL THEN a SELECT that returns
                        // an error row naming both parameters' labels and ParamSeq values. The
                        // local variable then keeps its '' default, and the procedure goes on to
                        // run the query without this range.
                        if (queryPortalNullConditionStrings.Count == 0)
                        {
                            var nullCondition = "ELSEIF " + queryPortalParam.RealParamName + " IS NULL ";
                            queryPortalNullConditionStrings.Add(nullCondition);
                        }
                        else
                        {
                            // This runs first on the second entry of the group, so indexing [0]
                            // and [1] is in range here.
                            var nullCondition = "OR " + queryPortalParam.RealParamName + " IS NULL " + "\r\n" + "THEN\r\n"
                                + "SELECT 'You must supply value for both " + queryPortalParams[0].ParamLabel + " at #" + queryPortalParams[0].ParamSeq + " and " + queryPortalParams[1].ParamLabel + " at #" + queryPortalParams[1].ParamSeq
                                + "' AS `Error`;\r\n";
                            queryPortalNullConditionStrings.Add(nullCondition);
                        }

                        if (queryPortalParam.ParamDataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()) || queryPortalParam.IsDataType.Equals("text"))
                        {
                            queryPortalParam.ParamDataType = "Nvarchar(1000)";
                        }
                        var paramColumn = queryPortalParam.RealParamName + " " + queryPortalParam.ParamDataType;
                        queryParamNames.Add(paramColumn);
                        x = queryPortalParam.ParamSeq - 1;

                    }
                    // Result: IF both NULL THEN clear, ELSEIF one NULL THEN error row, ELSE SET
                    // local = CONCAT(...), END IF.
                    var newoutputString = string.Join("", queryPortalConditionStrings) + "\r\n" + " THEN \r\n" + "SET " + realParamName + "='';\r\n"
                        + string.Join("", queryPortalNullConditionStrings);
                    outputString = newoutputString + "ELSE\r\n" + outputString + string.Join(" ", queryPortalParamStrings) + "\r\nEND IF;\r\n";
                    queryParamList.Add(outputString);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.Contains)) || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotContain)) ||
                    item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.BeginsWith)) || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotBeginWith)) ||
                    item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.EndsWith)) || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.DoesNotEndWith)))
                {
                    // Contains-type parameter: in ParamType each % becomes '%', and Value becomes
                    // a piece that closes the literal, splices the parameter cast to CHAR(255)
                    // with quotes doubled, and reopens it.
                    var paramType = item.ParamType.Replace("%", "'%'");
                    paramType = paramType.Replace("Value", "',N'''',REPLACE(CAST(" + item.RealParamName
                        + " as CHAR(255)),'''',''''''),N'''',N'");
                    var outputString = string.Empty;

                    if (x == 0 && item.IsRequired && !isConditionExists)
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'WHERE (" + colValue + paramType + ")');";
                    }
                    else
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'AND (" + colValue + paramType + ")');";
                    }

                    var paramColumn = item.RealParamName + " " + item.ParamDataType;
                    queryParamNames.Add(paramColumn);

                    var queryTemplate = realParamName;
                    generateQueryPortalParamUpdateList.Add(queryTemplate);

                    var nullCondition = "IF " + item.RealParamName + " IS NULL " + "\r\n" + "THEN\r\n" + "SET " + realParamName + "='';\r\n";
                    outputString = nullCondition + "ELSE\r\n" + outputString + "\r\nEND IF;\r\n";
                    queryParamList.Add(outputString);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.Output)))
                {
                    // Output parameter: its SQL type comes from the computed column with the same
                    // name, and date and bit types are declared nvarchar(30). It adds no WHERE
                    // fragment, only a default for NULL input.
                    var newColumnDataType = queryModel.QuerySelectedColumnsList.Where(a => !string.IsNullOrEmpty(a.NewColumnName) && a.NewColumnName.Equals(item.ColumnName))
                        .Select(a => a.NewColumnDataType).FirstOrDefault();
                    var paramColumn = "";
                    if(newColumnDataType.ToLower().Contains("date") || newColumnDataType.ToLower().Contains("bit"))
                    {
                        paramColumn = item.RealParamName + " nvarchar(30)";
                    }
                    else
                    {
                        if (newColumnDataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()))
                        {
                            newColumnDataType = "Nvarchar(1000)";
                        }
                        paramColumn = item.RealParamName + " " + newColumnDataType;
                    }
                    queryParamNames.Add(paramColumn);

                    var setString = "";
                    // A NULL float output becomes 0 and any other NULL output becomes an empty
                    // string; the value is a CONCAT argument in the SELECT list, and a NULL there
                    // would make the whole statement text NULL.
                    if (newColumnDataType.ToLower().Contains("float"))
                    {
                        setString = "IF " + item.RealParamName + " IS NULL \r\nTHEN\r\n" + "SET " + item.RealParamName + "=0;\r\n" + "END IF;\r\n";
                    }
                    else
                    {
                        setString = "IF " + item.RealParamName + " IS NULL \r\nTHEN\r\n" + "SET " + item.RealParamName + "='';\r\n" + "END IF;\r\n";
                    }
                    queryParamList.Add(setString);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsEqualTo))
                    || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNotEqualTo)))
                {
                    // Equality or inequality parameter: the fragment is SET local = CONCAT(N'AND
                    // (col ...'), and NULL input clears it.
                    var returnValue = string.Empty;
                    if (x == 0 && item.IsRequired && !isConditionExists)
                    {
                        returnValue = "SET " + realParamName + "= CONCAT(N'WHERE (" + colValue;
                    }
                    else
                    {
                        returnValue = "SET " + realParamName + "= CONCAT(N'AND (" + colValue;
                    }

                    var paramColumn = item.RealParamName + " " + item.ParamDataType;
                    queryParamNames.Add(paramColumn);

                    var queryTemplate = realParamName;
                    generateQueryPortalParamUpdateList.Add(queryTemplate);
                    // For datetime types ParamType is not used: equality becomes BETWEEN the day's
                    // date and that date with 23:59:59.997, and inequality becomes NOT BETWEEN, so
                    // any time on that day counts.
                    if (item.ParamDataType.Contains("datetime"))
                    {
                        if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsEqualTo)))
                        {
                            returnValue = returnValue + "BETWEEN ',N'''',DATE_FORMAT(" + item.RealParamName + ",'%Y-%m-%d'),N'''',N' AND ";
                        }
                        else
                        {
                            returnValue = returnValue + "NOT BETWEEN ',N'''',DATE_FORMAT(" + item.RealParamName + ",'%Y-%m-%d'),N'''',N' AND ";
                        }
                        returnValue = returnValue + "',N'''',CONCAT(DATE_FORMAT(" + item.RealParamName + " ,'%Y-%m-%d'),N' 23:59:59.997'),N'''',N')');";
                    }
                    else if (item.ParamDataType.Equals("date"))
                    {
                        // date: ParamType, then the formatted date in quotes. Other types:
                        // ParamType, then the value cast to CHAR(255) with quotes doubled and
                        // wrapped in quotes.
                        returnValue = returnValue + item.ParamType + "',N'''',DATE_FORMAT(" + item.RealParamName + ",'%Y-%m-%d'),N'''',N')');";
                    }
                    else
                    {
                        returnValue = returnValue + item.ParamType + "',N'''',REPLACE(CAST(" + item.RealParamName
                        + " as CHAR(255)), '''', ''''''),N'''',')');";
                    }
                    // A NULL parameter leaves the fragment empty, so an unset optional filter
                    // simply drops out of the query.
                    var nullCondition = "IF " + item.RealParamName + " IS NULL " + "\r\n" + "THEN\r\n" + "SET " + realParamName + "='';\r\n";
                    returnValue = nullCondition + "ELSE\r\n" + returnValue + "\r\nEND IF;\r\n";
                    queryParamList.Add(returnValue);
                }
                else if (item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsLessThan))
                    || item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsLessThanOrEqualTo)))
                {
                    // Less-than parameters: only <= on an exact datetime type uses the end-of-day
                    // bound; < on a datetime falls to the cast branch, and date is formatted.
                    var outputString = string.Empty;
                    if (x == 0 && item.IsRequired && !isConditionExists)
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'WHERE (" + colValue + item.ParamType;
                    }
                    else
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'AND (" + colValue + item.ParamType;
                    }

                    var paramColumn = item.RealParamName + " " + item.ParamDataType;
                    queryParamNames.Add(paramColumn);

                    var queryTemplate = realParamName;
                    generateQueryPortalParamUpdateList.Add(queryTemplate);

                    if (item.ParamDataType.Equals("datetime") &&
                        item.ParamTypeLabel.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsLessThanOrEqualTo)))
                    {
                        outputString = outputString + "',N'''',CONCAT(DATE_FORMAT(" + item.RealParamName + ",'%Y-%m-%d'),N' 23:59:59.997'),'''',')');";
                    }
                    else if (item.ParamDataType.Equals("date"))
                    {
                        outputString = outputString + "',N'''',DATE_FORMAT(" + item.RealParamName + " ,'%Y-%m-%d'),N'''',N')');";
                    }
                    else
                    {                        
                        outputString = outputString + "',N'''',REPLACE(CAST(" + item.RealParamName
                        + " as CHAR(255)), '''', ''''''),N'''',N')');";
                    }
                    var nullCondition = "IF " + item.RealParamName + " IS NULL " + "\r\n" + "THEN\r\n" + "SET " + realParamName + "='';\r\n";
                    outputString = nullCondition + "ELSE\r\n" + outputString + "\r\nEND IF;\r\n";
                    queryParamList.Add(outputString);
                }
                else
                {
                    // Any other parameter type: ParamType followed by a date-formatted value for
                    // types containing date, otherwise by the cast, quote-escaped value.
                    var outputString = string.Empty;

                    if (x == 0 && item.IsRequired && !isConditionExists)
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'WHERE (" + colValue + item.ParamType;
                    }
                    else
                    {
                        outputString = "SET " + realParamName + "= CONCAT(N'AND (" + colValue + item.ParamType;
                    }

                    var paramColumn = item.RealParamName + " " + item.ParamDataType;
                    queryParamNames.Add(paramColumn);

                    var queryTemplate = realParamName;
                    generateQueryPortalParamUpdateList.Add(queryTemplate);
                    if (item.ParamDataType.Contains("date"))
                    {
                        outputString = outputString + "',N'''',DATE_FORMAT(" + item.RealParamName + " ,'%Y-%m-%d'),N'''',N')');";
                    }
                    else
                    {
                        outputString = outputString + "',N'''',REPLACE(CAST(" + item.RealParamName
                        + " as CHAR(255)), '''', ''''''),N'''',N')');";
                    }

                    var nullCondition = "IF " + item.RealParamName + " IS NULL " + "\r\n" + "THEN\r\n" + "SET " + realParamName + "='';\r\n";
                    outputString = nullCondition + "ELSE\r\n" + outputString + "\r\nEND IF;\r\n";
                    queryParamList.Add(outputString);
                }
                #endregion
            }

            // Each sort column is wrapped and followed by its SortType text.
            foreach (var item in queryModel.QuerySortsByList)
            {
                var sortByColumnName = item.ColumnName;
                // If the sort column is a selected base column that is not used as a WHERE-only
                // column, and it has an alias, the alias is used instead of the base name.
                var colAvail = queryModel.QuerySelectedColumnsList.Where(a => a.ColumnName.Equals(item.ColumnName) &&
                    (string.IsNullOrEmpty(a.GroupingOption) || !a.GroupingOption.Equals(Utility.GetEnumDescription(Constants.GroupingOption.WHERE))
                    )).FirstOrDefault();
                if (colAvail != null)
                {
                    if (!string.IsNullOrEmpty(colAvail.NewColumnName))
                    {
                        sortByColumnName = colAvail.NewColumnName;
                    }
                }
                var sortBrStm = queryModel.ObjectWrapperCharacter.LeftWrapper + sortByColumnName + queryModel.ObjectWrapperCharacter.RightWrapper + " " + item.SortType;
                querySortList.Add(sortBrStm);
            }
            // Paging and epilogue controls always close the parameter list: RowIndex and RowSize
            // as text, IsEpilogue as a flag.
            queryParamNames.Add("RowIndex NVARCHAR(20)");
            queryParamNames.Add("RowSize NVARCHAR(20)");
            queryParamNames.Add("IsEpilogue TINYINT(1)");

            var storedProcedure = "";
            // Text placed before the parameter list; the body follows inside BEGIN ... END$$.
            var procedureStatement = GenerateMySQLCreatedQuerySegment(queryModel);
            var queryFromTable = string.Join("\r\n", queyFromColumns);
            // Fixed conditions become one WHERE followed by AND-joined conditions; with none, the
            // FROM text is followed directly by the parameter fragments.
            var queryWhereStmt = queryWhereStatement.Count > 0 ? "\r\nWHERE " + string.Join("\r\nAND ", queryWhereStatement) : string.Empty;
            // The local-variable names become a comma-separated run of CONCAT arguments; when
            // there are none, '' keeps the CONCAT argument list valid.
            var queryParamListString = string.Join(",\r\n", generateQueryPortalParamUpdateList);
            var queryParamNamesString = string.Join(",\r\n", queryParamNames);
            var paramSetStatement = string.Join("\r\n", queryPortalParamDeclareList);
            var paramUpdateStatement = string.Join("\r\n", queryParamList);
            var groupByStatement = string.Join(", ", groupingColumns);
            var orderByStatement = string.Empty;
            // The epilogue is emitted only when it is not an open-application-page epilogue.
            // AddSchemaToAllTables adjusts its table names using SQLCatalog, and the block runs
            // only when the caller passes a true IsEpilogue.
            var epilogueStmt = !string.IsNullOrEmpty(queryModel.Epilogue) && !epilogue.IsOpenApplicationPage ? AddSchemaToAllTables(queryModel.Epilogue, queryModel.SQLCatalog) : string.Empty;                
            var epilogueStatment = string.IsNullOrEmpty(epilogueStmt) ? string.Empty : string.Format("IF IsEpilogue THEN\r\n{0}\r\nEND IF;", epilogueStmt);
            if (querySortList.Count > 0)
            {
                orderByStatement = string.Join(", ", querySortList);
            }
            else
            {
                // Without explicit sorts, the first displayed column decides the order: its
                // expression in parentheses, otherwise its alias when HasFunction is set,
                // otherwise its base column. FirstOrDefault gives null when no column is
                // displayed, and then no ORDER BY is emitted.
                orderByStatement = queryModel.QuerySelectedColumnsList
                    .Where(a => a.DisplayOnOutput)
                    .Select(a => string.IsNullOrEmpty(a.Expression) ? (!a.HasFunction ? queryModel.ObjectWrapperCharacter.LeftWrapper + a.ColumnName + queryModel.ObjectWrapperCharacter.RightWrapper
                : queryModel.ObjectWrapperCharacter.LeftWrapper + a.NewColumnName + queryModel.ObjectWrapperCharacter.RightWrapper) : "(" + a.Expression + ")")
                    .FirstOrDefault();

            }

            var queryColumns = string.Join(",\r\n", queryOutputColumns);

            if (string.IsNullOrEmpty(queryParamListString))
            {
                queryParamListString = "''";
            }
            if (string.IsNullOrEmpty(orderByStatement))
            {
                orderByStatement = "''";
            }
            else
            {
                // ORDER BY and GROUP BY are passed as quoted CONCAT arguments with a leading
                // keyword and a trailing space; an empty one becomes '' so the argument positions
                // stay fixed.
                orderByStatement = "'ORDER BY " + orderByStatement + " '";
            }

            if (string.IsNullOrEmpty(groupByStatement))
            {
                groupByStatement = "''";
            }
            else
            {
                groupByStatement = "'GROUP BY " + groupByStatement + " '";
            }

            // Chooses the body shape. With fixed conditions, or a required non-output first
            // parameter whose fragment then starts with WHERE, the SELECT is built without extra
            // text. Otherwise WHERE 1=1 is added, so every fragment, which then starts with AND,
            // still forms valid SQL.
            if (queryWhereStatement.Count > 0 || (queryModel.QueryParametersExecList.Count > 0 && queryModel.QueryParametersExecList[0].IsRequired
                && !queryModel.QueryParametersExecList[0].ParamTypeLabel.Equals(Constants.ConditionType.Output.ToString())))
            {
                // CONCAT joins the static SELECT/FROM/WHERE text, each parameter fragment, GROUP
                // BY, ORDER BY and LIMIT ? , ? into @mySqlStmt, which is prepared and executed
                // with two user variables. RowIndex NULL or -1 gives offset 0, and RowSize NULL
                // uses the unfiltered row count of the FROM source as the page size. Example:
                // RowIndex 20 and RowSize 10 return rows 21 to 30.
                var retrieveDataQuery = "SET @mySqlStmt = CONCAT('SELECT " + queryColumns + "\r\n" +
                    "FROM " + queryFromTable + queryWhereStmt + "',\r\n" +
                    queryParamListString + ",\r\n" + groupByStatement + ",\r\n" + orderByStatement + ",\r\n'LIMIT ? , ?');\r\n" +
                    "PREPARE stmt FROM @mySqlStmt;\r\n" +
                    "SET @RowIndex = IFNULL(NULLIF(CAST(RowIndex AS SIGNED), -1), 0);\r\n" +
                   "SET @RowSize = IFNULL(CAST(RowSize AS SIGNED), (SELECT COUNT(1) FROM " + queryFromTable + "));\r\n" +
                    "EXECUTE stmt USING @RowIndex, @RowSize;\r\n" +
                    "DEALLOCATE PREPARE stmt;\r\n";
                // Only when RowIndex is the text -1 does a second statement run after the page of
                // data, returning the count of matching rows as an extra result set.
                var resultCountQuery = string.Empty;
                if (!string.IsNullOrEmpty(groupByStatement))
                {
                    // The count wraps the filtered, grouped SELECT in a derived table, so COUNT(*)
                    // counts result rows (groups) rather than source rows.
                    resultCountQuery = "IF RowIndex='-1' THEN \r\n set @mySqlCountStmt=CONCAT( N'SELECT COUNT(*) \r\n FROM (SELECT * FROM " + queryFromTable + queryWhereStmt + "',\r\n" + queryParamListString + ",\r\n" + groupByStatement + ",') derivedTable');\r\n"
                    + " PREPARE stmt FROM @mySqlCountStmt;\r\n EXECUTE stmt;DEALLOCATE PREPARE stmt;\r\nEND IF;\r\n";
                }
                else
                {
                    // Counts matching source rows directly, with the same static WHERE and
                    // parameter fragments as the data query.
                    resultCountQuery = "IF RowIndex='-1' THEN \r\n set @mySqlCountStmt=CONCAT( N'SELECT COUNT(*) \r\n FROM " + queryFromTable + queryWhereStmt + "',\r\n" + queryParamListString + ");\r\n"
                   + " PREPARE stmt FROM @mySqlCountStmt;\r\n EXECUTE stmt;DEALLOCATE PREPARE stmt;\r\nEND IF;\r\n";
                }

                // Final script: the leading text, the parameter list, BEGIN, the DECLAREs, the IF
                // blocks that fill the fragments, the data and count statements, the optional
                // epilogue, then END$$ and DELIMITER ; to set the client delimiter back.
                storedProcedure = procedureStatement + "\r\n" +
                    "(\r\n" + queryParamNamesString + "\r\n)\r\nBEGIN\r\n" + paramSetStatement + "\r\n" + paramUpdateStatement + retrieveDataQuery + resultCountQuery + "\r\n" + epilogueStatment + "\r\nEND$$\r\n DELIMITER ;";
                logger.Debug($"Generated MySQL Query SQL:");
                logger.Debug(storedProcedure);
            }
            else
            {
                // WHERE 1=1 gives the AND-prefixed fragments something to attach to when there is
                // no static WHERE.
                var retrieveDataQuery = "SET @mySqlStmt = CONCAT('SELECT " + queryColumns + "\r\n" +
                    "FROM " + queryFromTable + "\r\n" +
                    "WHERE 1=1 ',\r\n" +
                    queryParamListString + ",\r\n" + groupByStatement + ",\r\n" + orderByStatement + ",\r\n'LIMIT ? , ?');\r\n" +
                    "PREPARE stmt FROM @mySqlStmt;\r\n" +
                    "SET @RowIndex = IFNULL(NULLIF(CAST(RowIndex AS SIGNED), -1), 0);\r\n" +
                    "SET @RowSize = IFNULL(CAST(RowSize AS SIGNED), (SELECT COUNT(1) FROM " + queryFromTable + "));\r\n" +
                    "EXECUTE stmt USING @RowIndex, @RowSize;\r\n" +
                    "DEALLOCATE PREPARE stmt;\r\n";
                var resultCountQuery = string.Empty;
                if (!string.IsNullOrEmpty(groupByStatement))
                {
                    // In this shape the derived table selects only the grouping columns, or * when
                    // there are none.
                    var groupSelectStmt = string.Join(", ", groupingColumns);
                    if (string.IsNullOrEmpty(groupSelectStmt))
                    {
                        groupSelectStmt = "*";
                    }
                    resultCountQuery = "IF RowIndex='-1' THEN \r\n set @mySqlCountStmt=CONCAT( N'SELECT COUNT(*) \r\n FROM (SELECT " + groupSelectStmt + " FROM " + queryFromTable + "\r\nWHERE 1=1 ',\r\n" + queryParamListString + ",\r\n" + groupByStatement + ",') derivedTable');\r\n"
                    + " PREPARE stmt FROM @mySqlCountStmt;\r\n EXECUTE stmt;DEALLOCATE PREPARE stmt;\r\nEND IF;\r\n";
                }
                else
                {
                    resultCountQuery = "IF RowIndex='-1' THEN \r\n set @mySqlCountStmt=CONCAT( N'SELECT COUNT(*) \r\n FROM " + queryFromTable + "\r\nWHERE 1=1 ',\r\n" + queryParamListString + ");\r\n"
                    + " PREPARE stmt FROM @mySqlCountStmt;\r\n EXECUTE stmt;DEALLOCATE PREPARE stmt;\r\nEND IF;\r\n";
                }

                storedProcedure = procedureStatement + "\r\n" +
                    "(\r\n" + queryParamNamesString + "\r\n)\r\nBEGIN\r\n" + paramSetStatement + "\r\n" + paramUpdateStatement + retrieveDataQuery + resultCountQuery + "\r\n" + epilogueStatment + "\r\nEND$$\r\n DELIMITER ;";
            }
            // The whole script is returned as text; nothing is executed against a database here.
            return storedProcedure;
        }
        #endregion
    }
}
