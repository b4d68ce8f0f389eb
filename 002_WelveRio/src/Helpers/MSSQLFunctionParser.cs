/*
 * Reads a SQL Server function script with the ScriptDom T-SQL parser into a FunctionParserResult
 * holding the schema-qualified name, the parameters in script order and a signature built from
 * them. The constructor runs ParseFromScript at once, so result is set as soon as the parser
 * exists, and each later call replaces it. Parse errors and a script without a function definition
 * both end the work early with only ErrorMsgs filled.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Reads the name and parameters of a SQL Server CREATE / ALTER / CREATE OR ALTER FUNCTION script
    /// with the T-SQL parser (ScriptDom). Syntax errors become ErrorMsgs. The script is parsed when
    /// the parser is made; ParseFromScript parses it again.
    /// </summary>
    public class MSSQLFunctionParser
    {
        private readonly string _script;

        public MSSQLFunctionParser(string script)
        {
            // A null script is read as an empty one, since a StringReader cannot be built on null.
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
            IList<ParseError> errors;
            TSqlFragment fragment;
            using (var reader = new StringReader(_script))
            {
                // The true argument makes double-quoted text read as identifiers, as with
                // QUOTED_IDENTIFIER ON.
                fragment = new TSql150Parser(true).Parse(reader, out errors);
            }
            if (errors != null && errors.Count > 0)
            {
                parsed.ErrorMsgs.AddRange(errors.Select(e => string.Format("Line {0}, column {1}: {2}", e.Line, e.Column, e.Message)));
                result = parsed;
                return parsed;
            }

            var visitor = new FunctionVisitor();
            fragment.Accept(visitor);
            if (visitor.Function == null)
            {
                parsed.ErrorMsgs.Add("No CREATE FUNCTION statement was found in the script.");
                result = parsed;
                return parsed;
            }

            var name = visitor.Function.Name;
            // Identifier values come without brackets, so [dbo].[GetTotal] gives "dbo.GetTotal"
            // and an unqualified GetTotal gives "GetTotal".
            parsed.TechnicalImportedFunctionName = name.SchemaIdentifier != null
                ? name.SchemaIdentifier.Value + "." + name.BaseIdentifier.Value
                : name.BaseIdentifier.Value;
            foreach (var parameter in visitor.Function.Parameters)
            {
                // Parameters are taken in script order, and ParameterOrder is counted before the
                // add, so it starts at 1; @Top int = 10 has a default value and becomes Top, not
                // required.
                parsed.FunctionArguments.Add(new FunctionArgument
                {
                    ParameterName = parameter.VariableName.Value.TrimStart('@'),
                    DataType = ScriptOf(parameter.DataType),
                    IsRequired = parameter.Value == null,
                    ParameterOrder = parsed.FunctionArguments.Count + 1
                });
            }
            parsed.FunctionSignature = SqlScriptText.BuildSignature(parsed.TechnicalImportedFunctionName, parsed.FunctionArguments);
            result = parsed;
            return parsed;
        }

        /// <summary>
        /// The text of a fragment as written in the script.
        /// </summary>
        private static string ScriptOf(TSqlFragment fragment)
        {
            // The inclusive token range also holds the whitespace tokens between the words, so
            // decimal(18, 2) comes back with its spacing and case as written, and only the ends
            // are trimmed.
            if (fragment == null || fragment.ScriptTokenStream == null) return string.Empty;
            var builder = new StringBuilder();
            for (int i = fragment.FirstTokenIndex; i <= fragment.LastTokenIndex; i++)
            {
                builder.Append(fragment.ScriptTokenStream[i].Text);
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Keeps the first function definition (CREATE, ALTER or CREATE OR ALTER).
        /// </summary>
        private class FunctionVisitor : TSqlFragmentVisitor
        {
            public FunctionStatementBody Function { get; private set; }

            public override void Visit(FunctionStatementBody node)
            {
                // The base type is visited for CREATE, ALTER and CREATE OR ALTER nodes alike, in
                // tree order, so only the first function in the script is kept.
                if (Function == null)
                {
                    Function = node;
                }
            }
        }
    }
}
