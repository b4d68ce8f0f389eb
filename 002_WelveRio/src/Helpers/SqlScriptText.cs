using System.Collections.Generic;
using System.Text;
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Helpers
{
    /// <summary>
    /// What a function parser finds in a CREATE FUNCTION script.
    /// </summary>
    public class FunctionParserResult
    {
        public FunctionParserResult()
        {
            ErrorMsgs = new List<string>();
            FunctionArguments = new List<FunctionArgument>();
            TechnicalImportedFunctionName = string.Empty;
            FunctionSignature = string.Empty;
        }

        public List<string> ErrorMsgs { get; set; }

        /// <summary>
        /// The function's name as the script creates it, with its schema when the script gives one
        /// and without quote characters.
        /// </summary>
        public string TechnicalImportedFunctionName { get; set; }

        /// <summary>
        /// The input parameters in order (name without "@" or ":", and data type).
        /// </summary>
        public List<FunctionArgument> FunctionArguments { get; set; }

        /// <summary>
        /// The call shape, "name(:param1, :param2)", whose ":param" parts become placeholders.
        /// </summary>
        public string FunctionSignature { get; set; }

        /// <summary>PostgreSQL: the name was written in double quotes (case kept).</summary>
        public bool HasQuotes { get; set; }

        /// <summary>MySQL: the name was written in backticks.</summary>
        public bool HasBacktick { get; set; }
    }

    /// <summary>
    /// What a view parser finds in a CREATE VIEW script.
    /// </summary>
    public class ViewParserResult
    {
        public ViewParserResult()
        {
            ErrorMsgs = new List<string>();
            TechnicalImportedViewName = string.Empty;
        }

        public List<string> ErrorMsgs { get; set; }

        /// <summary>
        /// The view's name as the script creates it, without schema and quote characters.
        /// </summary>
        public string TechnicalImportedViewName { get; set; }
    }

    /// <summary>
    /// Text handling shared by the SQL script parsers.
    /// </summary>
    internal static class SqlScriptText
    {
        /// <summary>
        /// The script without byte-order marks and control characters other than tab and line
        /// breaks, with every line break as "\n".
        /// </summary>
        public static string CleanScriptForStorage(string script)
        {
            if (string.IsNullOrEmpty(script))
            {
                return string.Empty;
            }
            var builder = new StringBuilder(script.Length);
            foreach (char c in script.Replace("\r\n", "\n").Replace('\r', '\n'))
            {
                if (c == '\uFEFF' || c == '\uFFFE' || c == '\u200B') continue;
                if (char.IsControl(c) && c != '\n' && c != '\t') continue;
                builder.Append(c);
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// The script with -- and /* */ comments blanked out (string literals kept), so the
        /// offsets of the remaining text stay the same.
        /// </summary>
        public static string BlankComments(string script)
        {
            var chars = script.ToCharArray();
            int i = 0;
            while (i < chars.Length)
            {
                char c = chars[i];
                if (c == '\'')
                {
                    i++;
                    while (i < chars.Length)
                    {
                        if (chars[i] == '\'')
                        {
                            if (i + 1 < chars.Length && chars[i + 1] == '\'')
                            {
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        i++;
                    }
                }
                else if (c == '-' && i + 1 < chars.Length && chars[i + 1] == '-')
                {
                    while (i < chars.Length && chars[i] != '\n') chars[i++] = ' ';
                }
                else if (c == '/' && i + 1 < chars.Length && chars[i + 1] == '*')
                {
                    while (i < chars.Length && !(chars[i] == '*' && i + 1 < chars.Length && chars[i + 1] == '/'))
                    {
                        if (chars[i] != '\n') chars[i] = ' ';
                        i++;
                    }
                    if (i < chars.Length) { chars[i] = ' '; i++; }
                    if (i < chars.Length) { chars[i] = ' '; i++; }
                }
                else
                {
                    i++;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// The text between the parenthesis at openIndex and its matching one, or null when it is
        /// not closed.
        /// </summary>
        public static string ReadParenthesized(string text, int openIndex, out int closeIndex)
        {
            int depth = 0;
            for (int i = openIndex; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')')
                {
                    depth--;
                    if (depth == 0)
                    {
                        closeIndex = i;
                        return text.Substring(openIndex + 1, i - openIndex - 1);
                    }
                }
            }
            closeIndex = -1;
            return null;
        }

        /// <summary>
        /// The list split at the commas outside parentheses, each part trimmed; empty parts left out.
        /// </summary>
        public static List<string> SplitTopLevel(string list)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == '(') depth++;
                else if (list[i] == ')') depth--;
                else if (list[i] == ',' && depth == 0)
                {
                    parts.Add(list.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(list.Substring(start).Trim());
            parts.RemoveAll(string.IsNullOrEmpty);
            return parts;
        }

        /// <summary>
        /// "name(:p1, :p2)" for the name and arguments.
        /// </summary>
        public static string BuildSignature(string name, List<FunctionArgument> arguments)
        {
            var names = new List<string>();
            foreach (var argument in arguments)
            {
                names.Add(":" + argument.ParameterName);
            }
            return name + "(" + string.Join(", ", names) + ")";
        }
    }
}
