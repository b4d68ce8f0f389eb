/*
 * Reads a MySQL / MariaDB function script with a regular expression and a scan of the parameter
 * list rather than a full parser. The expression finds the first CREATE FUNCTION header in the
 * text returned by SqlScriptText.BlankComments. The parentheses after it are read and split into
 * parameters, and each parameter is taken as a name followed by its type. The constructor parses
 * at once, so result is set from the start.
 */
using System.Linq;
using System.Text.RegularExpressions;
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Reads the name and parameters of a MySQL / MariaDB CREATE FUNCTION script (a DEFINER clause,
    /// IF NOT EXISTS and DELIMITER lines are allowed). The script is parsed when the parser is made.
    /// </summary>
    public class MySQLFunctionParser
    {
        /// <summary>
        /// The match ends on the opening parenthesis of the parameter list, and ParseFromScript
        /// uses that position as its start index.
        /// </summary>
        private static readonly Regex CreateFunction = new Regex(
            @"\bCREATE\s+(?:OR\s+REPLACE\s+)?(?:DEFINER\s*=\s*(?:`[^`]*`|'[^']*'|\w+)(?:\s*@\s*(?:`[^`]*`|'[^']*'|[\w.%]+))?\s+)?(?:AGGREGATE\s+)?FUNCTION\s+(?:IF\s+NOT\s+EXISTS\s+)?(?:(?<schema>`[^`]+`|\w+)\s*\.\s*)?(?<name>`[^`]+`|\w+)\s*\(",
            RegexOptions.IgnoreCase);

        private readonly string _script;

        public MySQLFunctionParser(string script)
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
            // A backticked name is remembered so the signature can quote it again:
            // `shop`.`net_price` gives TechnicalImportedFunctionName "shop.net_price" and a
            // signature built on "`net_price`", without the schema.
            parsed.HasBacktick = name.StartsWith("`");
            name = name.Trim('`');
            string schema = match.Groups["schema"].Success ? match.Groups["schema"].Value.Trim('`') : null;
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

            foreach (var part in SqlScriptText.SplitTopLevel(argumentList))
            {
                // name type [CHARSET x] [COLLATE y]
                var words = Regex.Split(part, @"\s+").Where(w => w.Length > 0).ToList();
                // A single word has no type, so it is reported, but the other parameters are still
                // read and the signature is still built.
                if (words.Count < 2)
                {
                    parsed.ErrorMsgs.Add(string.Format("The parameter '{0}' has no data type.", part));
                    continue;
                }
                // p_rate DECIMAL(10,2) gives the name p_rate and the type DECIMAL(10,2); further
                // words such as a CHARSET clause stay in the type, joined by single spaces, and
                // every parameter is marked required.
                parsed.FunctionArguments.Add(new FunctionArgument
                {
                    ParameterName = words[0].Trim('`'),
                    DataType = string.Join(" ", words.Skip(1)),
                    IsRequired = true,
                    ParameterOrder = parsed.FunctionArguments.Count + 1
                });
            }
            parsed.FunctionSignature = SqlScriptText.BuildSignature(parsed.HasBacktick ? "`" + name + "`" : name, parsed.FunctionArguments);
            result = parsed;
            return parsed;
        }
    }
}
