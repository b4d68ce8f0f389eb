using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Parses an imported SQL Server view script with the T-SQL parser (ScriptDom).
    /// </summary>
    public class MSSQLParserHelper
    {
        /// <summary>
        /// The parse errors of the script and the name of the view it creates (or alters). A script
        /// without a view definition gets a parse error saying so.
        /// </summary>
        public MSSQLParserResult ParseImportView(string script)
        {
            IList<ParseError> errors;
            TSqlFragment fragment;
            using (var reader = new StringReader(script ?? string.Empty))
            {
                fragment = new TSql150Parser(true).Parse(reader, out errors);
            }
            var visitor = new ImportViewVisitor();
            if (errors == null || errors.Count == 0)
            {
                fragment.Accept(visitor);
                if (string.IsNullOrEmpty(visitor.TechnicalImportedViewName))
                {
                    errors = new List<ParseError> { new ParseError(0, 0, 1, 1, "No CREATE VIEW statement was found in the script.") };
                }
            }
            return new MSSQLParserResult
            {
                Visitor = visitor,
                ParseErrors = errors
            };
        }
    }

    public class MSSQLParserResult
    {
        public ImportViewVisitor Visitor { get; set; }

        public IList<ParseError> ParseErrors { get; set; }
    }

    /// <summary>
    /// Finds the first view definition (CREATE, ALTER or CREATE OR ALTER VIEW) and keeps its name,
    /// without schema and brackets.
    /// </summary>
    public class ImportViewVisitor : TSqlFragmentVisitor
    {
        public ImportViewVisitor()
        {
            TechnicalImportedViewName = string.Empty;
        }

        public string TechnicalImportedViewName { get; private set; }

        public override void Visit(ViewStatementBody node)
        {
            if (string.IsNullOrEmpty(TechnicalImportedViewName) && node.SchemaObjectName != null)
            {
                TechnicalImportedViewName = node.SchemaObjectName.BaseIdentifier.Value;
            }
        }
    }
}
