/*
 * Builds pieces of SQL text for three database systems: PostgreSQL function drop and create
 * headers, cleaned condition and template text, schema-qualified table names in epilogue
 * statements, and SQL literals for function arguments. ViewGenerator and QueryGenerator call, by
 * DBSystemName, the GenerateHelper methods that fill their create, drop and (for MSSQL only) ANSI
 * and certificate segments. The argument path sorts parameters by ParameterOrder, turns constants
 * into literals through one of the two FormatConstant methods and columns into wrapped names,
 * giving a list whose items ReplaceTemplateFunctionParamPlaceholders can put into a {n} template.
 * BreakDownEpilogue parses an "OpenApplicationPage" string into a view model. Shared state is
 * limited to the static logger and ConnectionSQLModel.DBSystem, which AddSchemaToAllTables reads.
 */
using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WelveRio.Helpers
{
    public partial class GenerateHelper
    {
        /// <summary>
        /// Static logger used by the view-argument methods; FormatConstantBasedOnDataType gets its
        /// own logger for the same type instead.
        /// </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(GenerateHelper));


        #region[Common]

        /// <summary>
        /// The raw name goes into the leading comment ({0}), while the identifier ({1}) has each
        /// double quote doubled, so a name a"b becomes "a""b" and stays one quoted identifier;
        /// Replace is called without a null check, so a null ProcName throws here.
        /// </summary>
        public static string GeneratePostgreSQLDroppedQuerySegment(GetCreatedQueryDetailViewModel queryModel)
        {
            var template = @"/* Delete function {0} */ 
 DROP FUNCTION IF EXISTS ""public"".""{1}"";
";
            return string.Format(template, queryModel.ProcName, queryModel.ProcName.Replace("\"", "\"\""));
        }
        /// <summary>
        /// Yields only the banner and the CREATE FUNCTION "public"."name" line, with no parameter
        /// list or body; the author fields come from CreatedBy and SQLName, and the timestamp and
        /// year come from the local clock. ProcName uses ?. here, so a null name yields an empty
        /// identifier instead of an exception.
        /// </summary>
        private static string GeneratePostgreSQLCreatedQuerySegment(GetCreatedQueryDetailViewModel queryModel)
        {
            var template = @"-- ===============================================
-- Created or Updated by: {2}
-- Created on: {3}
-- QQ Name: {1}
-- Copyright (c) {4} Seldaren LLC. All rights reserved.
-- ===============================================
CREATE FUNCTION ""public"".""{0}""
";
            return string.Format(template, queryModel.ProcName?.Replace("\"", "\"\""), queryModel.SQLName, queryModel.CreatedBy, DateTime.Now, DateTime.Now.Year);
        }
        private static string CleanConditionTypeView(string conditionType)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(conditionType)) return conditionType;

            // Order matters: dropping || first lets the quotes of neighbouring literals meet so
            // the later replacements can see them; for example '%'||'abc'||'%' becomes
            // '%''abc''%', step 2 leaves it as is, and step 3 turns each '%' into a bare %, giving
            // %'abc'%.
            string s = conditionType
                           .Replace("||", "") // 1) remove concatenation operators
                           .Replace("'''", "'") // 2) collapse any triple-quote into a single quote
                           .Replace("'%'", "%"); // 3) collapse '%' into a wildcard

            // Rebuild the first quoted literal together with its wildcards
            var m = Regex.Match(s, @"'(%?)([^']+?)(%?)'");
            if (m.Success)
            {
                var left = m.Groups[1].Value;
                var inner = m.Groups[2].Value;
                var right = m.Groups[3].Value;
                var idx = m.Index;
                var len = m.Length;
                var normalized = $"'{left}{inner}{right}'";
                s = s.Remove(idx, len).Insert(idx, normalized);
            }

            return s;
        }

        /// <summary>
        /// Substring match on the lowercased type, so "timestamp with time zone", "datetime2" and
        /// any name containing "date" or "time" return true; null or whitespace returns false.
        /// </summary>
        private static bool IsPostgreSqlTimeType(string dataType)
        {
            if (string.IsNullOrWhiteSpace(dataType))
                return false;

            var lowerType = dataType.ToLowerInvariant();
            // handles both "time" and "timetz" as well as any "timestamp"
            var timeTypes = new[] { "date", "time", "timetz", "timestamp", "timestamptz" };
            return timeTypes.Any(t => lowerType.Contains(t));
        }



        /// <summary>
        /// Keeps only ASCII letters and digits, e.g. "Order Date-1" becomes "OrderDate1"; text made
        /// only of symbols becomes an empty string, and Regex.Replace throws ArgumentNullException
        /// for null.
        /// </summary>
        private static string MakeValidParameterName(string text)
        {
            var regex = new Regex("[^A-Za-z0-9]");
            return regex.Replace(text, "");
        }
        /// <summary>
        /// Null, empty or input without the prefix returns a model left at its defaults; recognised
        /// pairs fill the matching property, unknown keys are ignored, and a repeated key keeps its
        /// last value.
        /// </summary>
        public static EpilogueBreakDownViewModel BreakDownEpilogue(string epilogue)
        {
            EpilogueBreakDownViewModel newEpilogue = new EpilogueBreakDownViewModel();
            if (!string.IsNullOrEmpty(epilogue))
            {
                // The prefix test ignores case and leading or trailing whitespace.
                if (epilogue.Trim().ToUpper().StartsWith("OpenApplicationPage".ToUpper()))
                {
                    newEpilogue.IsOpenApplicationPage = true;

                    // Example: "OpenApplicationPage;PageName=Orders;PrimaryKeyName=Id" leaves
                    // ";PageName=Orders;PrimaryKeyName=Id", which splits into an empty first entry
                    // that matches no case, then two pairs.
                    var temp = epilogue.Remove(0, "OpenApplicationPage".Length);

                    var prms = temp.Split(';');

                    foreach (var prm in prms)
                    {                           
                        var kvs = prm.Split('=');

                        if(kvs.Length > 0)
                        {
                            // Keys are trimmed and compared case-sensitively; the value in kvs[1]
                            // keeps any surrounding spaces.
                            switch (kvs[0].Trim())
                            {
                                case "ApplicationURL":
                                    newEpilogue.ApplicationURL = kvs[1];
                                    break;

                                case "ApplicationURLFallback":
                                    newEpilogue.ApplicationURLFallback = kvs[1];
                                    break;

                                case "PageName":
                                    newEpilogue.PageName = kvs[1];
                                    break;

                                case "PrimaryKeyName":
                                    newEpilogue.PrimaryKeyName = kvs[1];
                                    break;

                                case "RecordSource":
                                    newEpilogue.RecordSource = kvs[1];
                                    break;
                            }
                        }

                    }
                }

            }
            return newEpilogue;
        }
        /// <summary>
        /// Requires at least one semicolon-separated statement to contain UPDATE or DELETE,
        /// otherwise throws InvalidOperationException; the rewrite then runs on the whole original
        /// sql, not on the split statements. If DBSystem is none of the three systems, the empty
        /// initial result is returned.
        /// </summary>
        private static string AddSchemaToAllTables(string sql, string schemaName)
        {
            string result = string.Empty;

            List<string> statements = sql
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();

            // Word boundaries keep names such as UPDATED_AT from counting, though the word still
            // counts inside a string literal or comment.
            bool containsDML = statements.Any(statement =>
                        Regex.IsMatch(statement, @"\b(UPDATE|DELETE)\b", RegexOptions.IgnoreCase)
                    );

            if (!containsDML)
            {
                throw new InvalidOperationException("Epilogue must contain UPDATE or DELETE.");
            }


            if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
            {
                // The negative lookahead skips names already followed by a dot, so dbo.Orders or
                // "s".T stay as they are; otherwise an optionally double-quoted word is captured
                // and the keyword keeps its original case. Example: "DELETE FROM Orders" with
                // schema " Sales " becomes "DELETE FROM [Sales].[dbo].Orders".
                result = Regex.Replace(sql,
                            @"\b(FROM|JOIN|UPDATE)\s+(?![""']?\w+[""']?\.)(""?\w+""?)",
                            match =>
                            {
                                return $"{match.Groups[1].Value} [{schemaName.Trim()}].[dbo].{match.Groups[2].Value.Trim()}";
                            },
                            RegexOptions.IgnoreCase);
            }
            // MySQL form has no brackets: "UPDATE t" with schema Sales becomes "UPDATE Sales.t".
            if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
            {
                result = Regex.Replace(sql,
                            @"\b(FROM|JOIN|UPDATE)\s+(?![""']?\w+[""']?\.)(""?\w+""?)",
                            match =>
                            {
                                return $"{match.Groups[1].Value} {schemaName.Trim()}.{match.Groups[2].Value.Trim()}";
                            },
                            RegexOptions.IgnoreCase);
            }
            // PostgreSQL form appends _FDW to the schema and double-quotes it: "FROM t" becomes
            // FROM "Sales_FDW".t.
            if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
            {
                result = Regex.Replace(sql,
                            @"\b(FROM|JOIN|UPDATE)\s+(?![""']?\w+[""']?\.)(""?\w+""?)",
                            match =>
                            {
                                return $"{match.Groups[1].Value} \"{schemaName.Trim()}_FDW\".{match.Groups[2].Value.Trim()}";
                            },
                            RegexOptions.IgnoreCase);
            }
            return result;
        }
        /// <summary>
        /// Drops WHERE, HAVING or any word-plus-BY clause that has nothing after it, meaning it is
        /// followed only by optional whitespace and then the end of the text, a closing parenthesis
        /// or another such keyword. Example: "SELECT a FROM t WHERE ORDER BY a" loses "WHERE " and
        /// becomes "SELECT a FROM t ORDER BY a".
        /// </summary>
        private static string CleanSqlTemplate(string sql)
        {
            sql = Regex.Replace(sql,
                @"\b([A-Z]+\s+BY|WHERE|HAVING)\s*(?=($|\)|ORDER BY|GROUP BY|HAVING|PARTITION BY))",
                "",
                RegexOptions.IgnoreCase);
            // Every run of spaces, tabs and line breaks, including gaps left by the removal above,
            // becomes one space.
            sql = Regex.Replace(sql, @"\s+", " ").Trim();
            return sql;
        }
        /// <summary>
        /// Sorts by ParameterOrder; a ParameterType of exactly "Constant" (case-sensitive) goes
        /// through FormatConstantBasedOnDataType, and any other type becomes the wrapped column
        /// name, e.g. "[" and "]" give "[Price]". ToString() is called here without a culture,
        /// whereas the view path uses the invariant culture for formattable values.
        /// </summary>
        private static List<string> ProcessQueryFunctionArguments(
            IEnumerable<ParameterQueryInfoFunction> args,
            string wrapperLeft, string wrapperRight)
        {
            // Convert parameter values to strings in order:
            return args
                .OrderBy(arg => arg.ParameterOrder)
                .Select(arg =>
                    arg.ParameterType == "Constant"
                        ? FormatConstantBasedOnDataType(arg.ConstantValue?.ToString() ?? string.Empty, arg.DataType)
                        : $"{wrapperLeft}{arg.ColumnName}{wrapperRight}")
                .ToList();
        }

        /// <summary>
        /// View counterpart of the query path: constants go through
        /// FormatConstantBasedOnDataTypeForView, and IFormattable values are first converted with
        /// the invariant culture, so 1.5 stays "1.5" under a comma-decimal culture. Trace text is
        /// collected on every call but is written only when debug logging is enabled.
        /// </summary>
        private static List<string> ProcessViewFunctionArguments(
            IEnumerable<ParameterViewInfoFunction> args,
            string wrapperLeft, string wrapperRight)
        {
            // Debug logging
            var debugInfo = new System.Text.StringBuilder();
            // Count() enumerates args once and OrderBy enumerates it again, so a lazily produced
            // sequence is iterated twice.
            debugInfo.AppendLine($"ProcessViewFunctionArguments called with {args.Count()} arguments");

            // OrderBy is a stable sort, so parameters with equal ParameterOrder keep their input
            // order.
            var processedArgs = args
                .OrderBy(arg => arg.ParameterOrder)
                .Select(arg =>
                {
                    if (arg.ParameterType == "Constant")
                    {
                        var constantValueString = arg.ConstantValue is IFormattable formattable
                            ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
                            : arg.ConstantValue?.ToString() ?? string.Empty;
                        debugInfo.AppendLine($"  Parameter: {arg.ParameterName}, DataType: {arg.DataType}, Value: {constantValueString}, ParameterType: {arg.ParameterType}");
                        var result = FormatConstantBasedOnDataTypeForView(constantValueString, arg.DataType);
                        debugInfo.AppendLine($"    Formatted Value: {result}");

                        return result;
                    }
                    else
                    {
                        debugInfo.AppendLine($"  Column Parameter: {arg.ParameterName} -> {wrapperLeft}{arg.ColumnName}{wrapperRight}");
                        return $"{wrapperLeft}{arg.ColumnName}{wrapperRight}";
                    }
                })
                .ToList();

            // Always log debug info if logger is in debug mode
            if (logger.IsDebugEnabled)
            {
                logger.Debug("=== ProcessViewFunctionArguments Debug ===");
                logger.Debug(debugInfo.ToString());
                logger.Debug($"Result: [{string.Join(", ", processedArgs)}]");
            }

            return processedArgs;
        }

        private static List<string> ProcessFunctionArguments(
            IEnumerable<ParameterViewInfoFunction> args,
            string wrapperLeft, string wrapperRight)
        {
            // Only the view parameter type is accepted here; ParameterQueryInfoFunction arguments
            // go through ProcessQueryFunctionArguments.
            return ProcessViewFunctionArguments(args, wrapperLeft, wrapperRight);
        }

        /// <summary>
        /// Checks if a value is numeric (integer or decimal)
        /// </summary>
        private static bool IsNumericValue(string value)
        {
            // Null or empty is not numeric; the double parse also accepts exponent forms such as
            // "1e5", which decimal.TryParse with default styles rejects, and all parses use the
            // current culture.
            if (string.IsNullOrEmpty(value))
                return false;

            // Try to parse as decimal (covers integers and decimals)
            return decimal.TryParse(value, out _) ||
                   double.TryParse(value, out _) ||
                   long.TryParse(value, out _) ||
                   int.TryParse(value, out _);
        }

        /// <summary>
        /// Each {n} becomes values[n], and an index with no value keeps its braces: "f({0}, {2})"
        /// with ["a","b"] gives "f(a, {2})". Inserted values are not scanned again, and a digit run
        /// too large for int makes int.Parse throw OverflowException.
        /// </summary>
        private static string ReplaceTemplateFunctionParamPlaceholders(string template, List<string> values)
        {
            // We use a regex to match curly-brace placeholders
            // e.g. {0}, {1}, {2}, etc.
            var result = Regex.Replace(template, @"\{(\d+)\}", match =>
            {
                int index = int.Parse(match.Groups[1].Value);
                // If we don’t have enough arguments, just leave the braces as is
                return index < values.Count ? values[index] : match.Value;
            });
            return result;
        }

        /// <summary>
        /// Format constant value based on data type for view parameters with debug logging
        /// </summary>
        private static string FormatConstantBasedOnDataTypeForView(string value, string dataType)
        {
            // Debug logging
            if (logger.IsDebugEnabled)
            {
                logger.Debug("=== FormatConstantBasedOnDataTypeForView Debug ===");
                logger.Debug($"Input Value: '{value}' (Type: {value?.GetType().Name})");
                logger.Debug($"Input DataType: '{dataType}' (Type: {dataType?.GetType().Name})");
                logger.Debug($"Value IsNullOrEmpty: {string.IsNullOrEmpty(value)}");
                logger.Debug($"DataType IsNull: {dataType == null}");
            }

            // Null or empty maps to the bare keyword NULL, whatever the data type.
            if (string.IsNullOrEmpty(value))
            {
                if (logger.IsDebugEnabled) logger.Debug("Returning NULL for empty value");
                return "NULL";
            }

            // Surrounding single or double quotes are stripped from the type name before
            // lowercasing, e.g. "'Decimal'" becomes "decimal".
            var normalized = dataType?.Trim('"', '\'').ToLowerInvariant();
            if (logger.IsDebugEnabled)
            {
                logger.Debug($"Cleaned DataType: '{normalized}'");
            }

            // This is a substring test, so "bigint", "smallint", "interval" and "point" all count
            // as numeric.
            bool isNumeric = normalized != null && (
                normalized.Contains("int") ||
                normalized.Contains("decimal") ||
                normalized.Contains("float") ||
                normalized.Contains("double") ||
                normalized.Contains("numeric") ||
                normalized.Contains("real")
            );

            if (logger.IsDebugEnabled)
            {
                logger.Debug($"Is Numeric Type: {isNumeric}");
            }

            // As for a query constant: surrounding quotes are dropped and a comma-separated list of
            // numbers stays numeric; any other text is quoted below.
            string numericText = System.Text.RegularExpressions.Regex.Replace(value, @"^'|'$", "");
            // Example: "'1.5, 2'" with type numeric loses its outer quotes, each part parses
            // (current culture), and "1.5, 2" is returned bare; non-numeric text such as "abc"
            // falls through and is quoted.
            if (isNumeric && numericText.Split(',').All(p => decimal.TryParse(p.Trim(), out _)))
            {
                if (logger.IsDebugEnabled) logger.Debug($"Returning numeric value without quotes: {numericText}");
                return numericText;
            }

            // For string types, wrap in single quotes
            string result = "'" + value.Replace("'", "''") + "'";
            if (logger.IsDebugEnabled)
            {
                logger.Debug($"Returning quoted value: {result}");
            }
            return result;
        }

        /// <summary>
        /// Format constant value based on data type with debug logging
        /// </summary>
        private static string FormatConstantBasedOnDataType(string value, string dataType)
        {
            // Debug calls run whether or not debug is enabled; log4net discards them at higher
            // levels, but the interpolated strings are still built.
            var logger = log4net.LogManager.GetLogger(typeof(GenerateHelper));

            // === CENTRALIZED DEBUG LOGGING ===
            logger.Debug($"=== FormatConstantBasedOnDataType Debug ===");
            logger.Debug($"Input Value: '{value}' (Type: {value?.GetType().Name})");
            logger.Debug($"Input DataType: '{dataType}' (Type: {dataType?.GetType().Name})");
            logger.Debug($"Value IsNullOrEmpty: {string.IsNullOrEmpty(value)}");
            logger.Debug($"DataType IsNull: {dataType == null}");

            // Handle empty values
            if (string.IsNullOrEmpty(value))
            {
                // Empty input maps to NULL before any type check.
                logger.Debug("Returning NULL for empty value");
                return "NULL";
            }

            // Clean and normalize data type
            var cleanDataType = dataType?.Trim().ToLowerInvariant() ?? string.Empty;
            logger.Debug($"Cleaned DataType: '{cleanDataType}'");

            // === CENTRALIZED INFERENCE LOGIC ===
            if (string.IsNullOrEmpty(cleanDataType))
            {
                // Without a type the value's shape decides: inner text that parses as int or
                // decimal comes back bare, e.g. "'007'" gives "7" and "3.50" gives "3.50" (decimal
                // keeps scale), and anything else gets two quotes per side, e.g. abc gives
                // ''abc'', which reads as a literal only inside an enclosing single-quoted string.
                logger.Debug("DataType is empty - attempting smart inference");

                // Check if already quoted: 'hello' -> hello
                if (value.StartsWith("'") && value.EndsWith("'") && value.Length > 1)
                {
                    // The Length > 1 test guarantees at least two characters, so a lone "'" is not
                    // treated as both opening and closing quote.
                    var unquotedValue = value.Substring(1, value.Length - 2);
                    logger.Debug($"Inferred as quoted string literal, inner value: '{unquotedValue}'");

                    if (int.TryParse(unquotedValue, out int intVal))
                    {
                        logger.Debug($"Inner value is integer: {intVal}");
                        return intVal.ToString(); // Already unquoted
                    }
                    else if (decimal.TryParse(unquotedValue, out decimal decVal))
                    {
                        logger.Debug($"Inner value is decimal: {decVal}");
                        return decVal.ToString(); // Already unquoted
                    }
                    else
                    {
                        string result = "''" + unquotedValue.Replace("'", "''") + "''";
                        logger.Debug($"Inferred as string, returning: {result}");
                        return result;
                    }
                }
                else
                {
                    // Not quoted, try to infer
                    if (int.TryParse(value, out int intValue))
                    {
                        logger.Debug($"Inferred as unquoted integer: {intValue}");
                        return intValue.ToString(); // Return unquoted
                    }
                    else if (decimal.TryParse(value, out decimal decimalValue))
                    {
                        logger.Debug($"Inferred as unquoted decimal: {decimalValue}");
                        return decimalValue.ToString(); // Return unquoted
                    }
                    else
                    {
                        string result = "''" + value.Replace("'", "''") + "''";
                        logger.Debug($"Inferred as unquoted string, returning: {result}");
                        return result;
                    }
                }
            }

            // Check if it's a numeric type
            bool isNumeric = cleanDataType.Contains("int") ||
                           cleanDataType.Contains("decimal") ||
                           cleanDataType.Contains("float") ||
                           cleanDataType.Contains("double") ||
                           cleanDataType.Contains("numeric") ||
                           cleanDataType.Contains("real");

            // Numeric types take a number without quotes; values that fail to parse continue to
            // the quoting steps below.
            logger.Debug($"Is Numeric Type: {isNumeric}");

            // === DETECTION LOGIC ===
            if (isNumeric)
            {
                // Strip any surrounding quotes first
                string cleanValue = System.Text.RegularExpressions.Regex.Replace(value, @"^'|'$", "");
                // Handle multi-part numeric values (e.g., latitude,longitude)
                if (cleanValue.Contains(","))
                {
                    // Split IGNORING any quotes around individual parts
                    string[] parts = cleanValue.Split(',');
                    decimal temp;
                    // Every comma-separated part must parse, so "40.7,-74.0" stays bare; one
                    // failing part makes the whole value quoted.
                    bool allParts = parts.All(p => decimal.TryParse(p.Trim(), out temp));
                    if (allParts)
                    {
                        logger.Debug($"Returning numeric list value without quotes: {cleanValue}");
                        return cleanValue;
                    }
                }
                else
                {
                    // Check if it's a pure numeric value (integer or decimal)
                    decimal whole;
                    // "'12'" has been stripped to "12" and is returned bare, while "12abc" falls
                    // through to quoting.
                    if (decimal.TryParse(cleanValue, out whole))
                    {
                        logger.Debug($"Returning numeric value without quotes: {cleanValue}");
                        return cleanValue;
                    }
                }
            }

            // Check for already quoted values (avoid double-quoting)
            bool isAlreadyQuoted = value.StartsWith("'") && value.EndsWith("'") && value.Length > 1;
            // Already-quoted input is unwrapped and requoted so its own quotes are not doubled:
            // 'x' and bare x both give ''x''.
            logger.Debug($"Is Already Quoted: {isAlreadyQuoted}");

            if (isAlreadyQuoted)
            {
                var unquotedValue = value.Substring(1, value.Length - 2);
                logger.Debug($"Extracted inner value: '{unquotedValue}'");
                string requoted = "''" + unquotedValue.Replace("'", "''") + "''";
                logger.Debug($"Returning re-quoted value: {requoted}");
                return requoted;
            }

            // For string types and dates, wrap in single quotes
            string finalResult = "''" + value.Replace("'", "''") + "''";
            logger.Debug($"Returning quoted value: {finalResult}");
            return finalResult;
        }


        #endregion[Common]
    }

    #region[ViewGenerator]
    /// <summary>
    /// The constructor fills the segments for the given system; for any other value all three stay
    /// null, and AnsiiSegment is set only for MSSQL.
    /// </summary>
    public class ViewGenerator
    {
        public string CreateSegment { get; set; }
        public string DropSegment { get; set; }
        public string AnsiiSegment { get; set; }
        public ViewGenerator(GetCreatedViewDetailViewModel viewModel, Constants.DBSystemName dBSystemName)
        {
            if (dBSystemName == Constants.DBSystemName.MSSQL)
            {
                CreateSegment = GenerateHelper.GenerateMSSQLView(viewModel);
                DropSegment = GenerateHelper.GenerateMSSQLDroppedViewSegment(viewModel);
                // GO is a batch separator read by SQL Server client tools, not a T-SQL statement.
                AnsiiSegment = @"SET ANSI_NULLS ON 
GO
SET QUOTED_IDENTIFIER ON
GO
";
            }
            else if (dBSystemName == Constants.DBSystemName.MySQL)
            {
                CreateSegment = GenerateHelper.GenerateMySQLView(viewModel);
                DropSegment = GenerateHelper.GenerateMySQLDroppedViewSegment(viewModel);
            }
            else if (dBSystemName == Constants.DBSystemName.PostgreSQL)
            {
                CreateSegment = GenerateHelper.GeneratePostgreSQLView(viewModel);
                DropSegment = GenerateHelper.GeneratePostgreSQLDroppedViewSegment(viewModel);
            }
        }
    }

    #endregion

    #region[QueryGenerator]
    /// <summary>
    /// Same selection as ViewGenerator; CertificateSegment and AnsiiSegment are set only for MSSQL
    /// and stay null otherwise.
    /// </summary>
    public class QueryGenerator
    {
        public string CreateSegment { get; set; }
        public string DropSegment { get; set; }
        public string AnsiiSegment { get; set; }
        public string CertificateSegment { get; set; }

        public QueryGenerator(GetCreatedQueryDetailViewModel viewModel, Constants.DBSystemName dBSystemName)
        {
            if (dBSystemName == Constants.DBSystemName.MSSQL)
            {
                CreateSegment = GenerateHelper.GenerateMSSQLQuery(viewModel);
                DropSegment = GenerateHelper.GenerateMSSQLDroppedQuerySegment(viewModel);
                AnsiiSegment = @"SET ANSI_NULLS ON 
GO
SET QUOTED_IDENTIFIER ON
GO
";
                CertificateSegment = GenerateHelper.GenerateMSSQLCertificateQuerySegment(viewModel);
            }
            else if (dBSystemName == Constants.DBSystemName.MySQL)
            {
                CreateSegment = GenerateHelper.GenerateMySQLQuery(viewModel);
                DropSegment = GenerateHelper.GenerateMySQLDroppedQuerySegment(viewModel);
            }
            else if (dBSystemName == Constants.DBSystemName.PostgreSQL)
            {
                CreateSegment = GenerateHelper.GeneratePostgreSQLQuery(viewModel);
                DropSegment = GenerateHelper.GeneratePostgreSQLDroppedQuerySegment(viewModel);
            }
        }
    }
    #endregion
    /// <summary>
    /// Plain holder of a key, two values and a quote-wrapping flag; it has no behavior of its own.
    /// </summary>
    public class KeyWithTwoValuesPair
    {
        public string Key { get; set; }
        public string Value1 { get; set; }
        public string Value2 { get; set; }
        public bool ValueQuoteWrap { get; set; }
    }
}
