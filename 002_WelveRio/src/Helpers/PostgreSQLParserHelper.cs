/*
 * Finds the first CREATE VIEW statement in the script with one case-insensitive regex and returns
 * the bare name of the view, or an error message when no statement matches. Each parse also
 * replaces the result property.
 */
using System.Text.RegularExpressions;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Reads the name of the view a PostgreSQL CREATE [OR REPLACE] [TEMP] [RECURSIVE] VIEW script
    /// creates.
    /// </summary>
    public class PostgreSQLParserHelper
    {
        /// <summary>
        /// The optional OR REPLACE, TEMP, RECURSIVE, MATERIALIZED and IF NOT EXISTS parts and one
        /// optional schema prefix are skipped, and only the name after them is captured.
        /// </summary>
        private static readonly Regex CreateView = new Regex(
            @"\bCREATE\s+(?:OR\s+REPLACE\s+)?(?:(?:TEMP|TEMPORARY)\s+)?(?:RECURSIVE\s+)?(?:MATERIALIZED\s+)?VIEW\s+(?:IF\s+NOT\s+EXISTS\s+)?(?:(?:""[^""]+""|\w+)\s*\.\s*)?(?<name>""[^""]+""|\w+)",
            RegexOptions.IgnoreCase);

        private readonly string _script;

        public PostgreSQLParserHelper(string script)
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
                // Surrounding quotes are trimmed, so "sales"."Monthly Totals" gives Monthly
                // Totals.
                parsed.TechnicalImportedViewName = match.Groups["name"].Value.Trim('"');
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
