/*
 * Finds the view name in a MySQL / MariaDB script with one regular expression over the text
 * returned by SqlScriptText.BlankComments. Unlike the function parsers, the constructor does not
 * parse: result stays an empty ViewParserResult until ParseFromScript is called.
 */
using System.Text.RegularExpressions;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Reads the name of the view a MySQL / MariaDB CREATE VIEW script creates (ALGORITHM, DEFINER
    /// and SQL SECURITY clauses are allowed).
    /// </summary>
    public class MySQLParserHelper
    {
        private static readonly Regex CreateView = new Regex(
            @"\bCREATE\s+(?:OR\s+REPLACE\s+)?(?:ALGORITHM\s*=\s*\w+\s+)?(?:DEFINER\s*=\s*(?:`[^`]*`|'[^']*'|\w+)(?:\s*@\s*(?:`[^`]*`|'[^']*'|[\w.%]+))?\s+)?(?:SQL\s+SECURITY\s+\w+\s+)?VIEW\s+(?:IF\s+NOT\s+EXISTS\s+)?(?:(?:`[^`]+`|\w+)\s*\.\s*)?(?<name>`[^`]+`|\w+)",
            RegexOptions.IgnoreCase);

        private readonly string _script;

        public MySQLParserHelper(string script)
        {
            _script = script ?? string.Empty;
            result = new ViewParserResult();
        }

        public ViewParserResult result { get; private set; }

        public ViewParserResult ParseFromScript()
        {
            var parsed = new ViewParserResult();
            var match = CreateView.Match(SqlScriptText.BlankComments(_script));
            if (match.Success)
            {
                // The schema is matched but dropped, and backticks are trimmed, so
                // `shop`.`v_orders` gives "v_orders".
                parsed.TechnicalImportedViewName = match.Groups["name"].Value.Trim('`');
            }
            else
            {
                parsed.ErrorMsgs.Add("No CREATE VIEW statement was found in the script.");
            }
            result = parsed;
            return parsed;
        }
    }
}
