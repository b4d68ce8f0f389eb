/*
 * Reads a PostgreSQL function header with a regular expression and a scan of the parameter list.
 * The name match ends at the opening parenthesis, and the list after it is split into parts that
 * ParseArgument turns into input arguments, dropping OUT results. The constructor parses at once,
 * so result is set from the start. The name, its quoting and the kept arguments then feed the
 * signature.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Reads the name and input parameters of a PostgreSQL CREATE [OR REPLACE] FUNCTION script.
    /// The script is parsed when the parser is made; ParseFromScript parses it again.
    /// </summary>
    public class PostgreSQLFunctionParser
    {
        private static readonly Regex CreateFunction = new Regex(
            @"\bCREATE\s+(?:OR\s+REPLACE\s+)?FUNCTION\s+(?:(?<schema>""[^""]+""|\w+)\s*\.\s*)?(?<name>""[^""]+""|\w+)\s*\(",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// First words of the built-in types written in more than one word.
        /// </summary>
        private static readonly HashSet<string> MultiWordTypeStarts = new HashSet<string>(new[] { "double", "character", "timestamp", "time", "bit", "interval", "national" }, System.StringComparer.OrdinalIgnoreCase);

        private readonly string _script;

        public PostgreSQLFunctionParser(string script)
        {
            _script = script ?? string.Empty;
            ParseFromScript();
        }

        public FunctionParserResult result { get; private set; }

        public static string CleanScriptForStorage(string script)
        {
            return SqlScriptText.CleanScriptForStorage(script);
        }

        public FunctionParserResult ParseFromScript()
        {
            var parsed = new FunctionParserResult();
            string text = SqlScriptText.BlankComments(_script);
            var match = CreateFunction.Match(text);
            if (!match.Success)
            {
                parsed.ErrorMsgs.Add("No CREATE FUNCTION statement was found in the script.");
                result = parsed;
                return parsed;
            }

            string name = match.Groups["name"].Value;
            // A double-quoted name keeps its quotes in the signature, since PostgreSQL folds
            // unquoted names to lower case; "NetPrice" is written quoted there, while
            // TechnicalImportedFunctionName holds it bare.
            parsed.HasQuotes = name.StartsWith("\"");
            name = name.Trim('"');
            string schema = match.Groups["schema"].Success ? match.Groups["schema"].Value.Trim('"') : null;
            parsed.TechnicalImportedFunctionName = schema == null ? name : schema + "." + name;

            int closeIndex;
            // The index is taken in the same text the regex ran on, so it points at the opening
            // parenthesis.
            string argumentList = SqlScriptText.ReadParenthesized(text, match.Index + match.Length - 1, out closeIndex);
            if (argumentList == null)
            {
                parsed.ErrorMsgs.Add("The parameter list of the function is not closed.");
                result = parsed;
                return parsed;
            }

            // position counts every part, OUT ones included, while ParameterOrder counts only the
            // kept ones: for (a int, OUT b int, text) the third part is named arg3 but gets order
            // 2.
            int position = 0;
            foreach (var part in SqlScriptText.SplitTopLevel(argumentList))
            {
                position++;
                var argument = ParseArgument(part, position);
                if (argument != null)
                {
                    argument.ParameterOrder = parsed.FunctionArguments.Count + 1;
                    parsed.FunctionArguments.Add(argument);
                }
            }
            parsed.FunctionSignature = SqlScriptText.BuildSignature(parsed.HasQuotes ? "\"" + name + "\"" : name, parsed.FunctionArguments);
            result = parsed;
            return parsed;
        }

        /// <summary>
        /// One argument: [IN | OUT | INOUT | VARIADIC] [name] type [DEFAULT value | = value]. OUT
        /// arguments are results, not inputs, and are left out; an unnamed argument (read as $1, $2
        /// ... in the body) is named by its position: arg1, arg2 ...
        /// </summary>
        private static FunctionArgument ParseArgument(string text, int position)
        {
            bool hasDefault = false;
            // The first DEFAULT or = cuts the default off, so p_limit integer DEFAULT 10 becomes
            // "p_limit integer" and is not required.
            var defaultMatch = Regex.Match(text, @"\s+DEFAULT\s+|\s*=\s*", RegexOptions.IgnoreCase);
            if (defaultMatch.Success)
            {
                text = text.Substring(0, defaultMatch.Index);
                hasDefault = true;
            }
            var words = Regex.Split(text.Trim(), @"\s+").Where(w => w.Length > 0).ToList();
            if (words.Count == 0) return null;

            string mode = words[0].ToUpperInvariant();
            // An OUT argument returns null and is skipped, while INOUT stays because it is also an
            // input.
            if (mode == "OUT") return null;
            if (mode == "IN" || mode == "INOUT" || mode == "VARIADIC")
            {
                words.RemoveAt(0);
                // A part that holds only a mode word has nothing left and is skipped.
                if (words.Count == 0) return null;
            }

            string parameterName;
            string dataType;
            // A first word that begins a built-in multi-word type means there is no name: "double
            // precision" alone gives arg{position} with the type "double precision", and so does a
            // single word such as integer.
            if (words.Count >= 2 && !MultiWordTypeStarts.Contains(words[0]))
            {
                parameterName = words[0].Trim('"');
                dataType = string.Join(" ", words.Skip(1));
            }
            else
            {
                parameterName = "arg" + position;
                dataType = string.Join(" ", words);
            }
            return new FunctionArgument
            {
                ParameterName = parameterName,
                DataType = dataType,
                IsRequired = !hasDefault
            };
        }
    }
}
