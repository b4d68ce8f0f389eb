/*
 * Helpers for the MySQL view repository. They pull schema names out of SQL text, pick an unused
 * name for a cloned view, read a view's effective column names and check whether several views
 * share them, and build a UNION statement over several views. The schema scanner works only on the
 * text it is given. The name and column helpers each open their own context from
 * _mySQLEQQDbContext and dispose it before returning. The UNION builder pads the columns a view
 * lacks with NULL so that every SELECT has the same width and order. Identifiers are
 * backtick-escaped, and the set operator is reduced to a fixed list of keywords.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WelveRio.Helpers;

using WelveRio.Models.IRepository;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.Repository;

using WelveRio.Models.ModelContexts.MySQLContext;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMySQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Returns distinct schema qualifiers found after FROM and JOIN, in first-seen order, or
        /// null when neither regex matches at all. If there are matches but every one is skipped,
        /// the result is an empty list instead.
        /// </summary>
        private List<string> GetDatabaseNames(string source)
        {
            Regex fromRegex = null;
            Regex joinRegex = null;
            MatchCollection fromMatches = null;
            MatchCollection joinMatches = null;

            // The database group captures lazily up to the first dot, and the table group is
            // captured after it. Matching ignores case, so "from" and "join" in any case are
            // found.
            fromRegex = new Regex("FROM (?<database>\\`?.+?[\\w]?\\`?\\.)(?<table>\\`?.+?\\w]?\\`)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            joinRegex = new Regex("JOIN (?<database>\\`?.+?[\\w]?\\`?\\.)(?<table>\\`?.+?\\w]?\\`)", RegexOptions.IgnoreCase | RegexOptions.Multiline);


            fromMatches = fromRegex.Matches(source);
            joinMatches = joinRegex.Matches(source);

            // FROM results fill slots 0 to fromMatches.Count-1, and JOIN results follow at offset
            // fromMatches.Count. A skipped match leaves its slot null.
            string[] outPut = new string[fromMatches.Count + joinMatches.Count];

            if (fromMatches.Count > 0 || joinMatches.Count > 0)
            {
                for (int i = 0; i < fromMatches.Count; i++)
                {
                    // Captures starting with "(" or "--" are skipped, so they never reach the
                    // result.
                    if (!fromMatches[i].Groups["database"].Value.Trim().StartsWith("("))
                        if (!fromMatches[i].Groups["database"].Value.Trim().StartsWith("--"))
                        {
                            {
                                // String.Replace is case-sensitive here, so only lowercase "from "
                                // and "select " are removed. Removing dots and backticks turns
                                // "`sales`." into "sales".
                                outPut[i] = fromMatches[i].Groups["database"].Value
                                .Replace("from ", string.Empty)
                                .Replace("select ", string.Empty)
                                .Replace(".", string.Empty)
                                .Trim().Trim('`');
                            }
                        }
                }

                for (int i = 0; i < joinMatches.Count; i++)
                {
                    bool processed = false;
                    if (!joinMatches[i].Groups["database"].Value.Trim().StartsWith("("))
                    {
                        if (!joinMatches[i].Groups["database"].Value.Trim().StartsWith("--"))
                        {
                            outPut[i + fromMatches.Count] = joinMatches[i].Groups["database"].Value.Replace("from ", string.Empty)
                                                              .Replace("select ", string.Empty)
                                                              .Replace(".", string.Empty)
                                                              .Trim().Trim('`');
                            processed = true;
                        }
                    }

                    if (processed)
                    {
                        // A capture can still contain "join" after cleanup, because the lazy group
                        // can run over it. In that case only the lowercased text after the first
                        // "join" is kept, and its leading space is trimmed later.
                        int joinPos = outPut[i + fromMatches.Count].ToLower().IndexOf("join");
                        if (joinPos != -1)
                        {
                            string output = outPut[i + fromMatches.Count].ToLower().Substring(joinPos + "join".Length);
                            outPut[i + fromMatches.Count] = output;
                        }
                    }
                }

                // Example with outPut = ["db1", null, "db2", "db1"]. At i=0 the list is empty, so
                // "db1" is added inside the inner loop and index 0 is remembered so it is not
                // added again below. At i=2 "db2" is added. At i=3 "db1" matches index 0 and is
                // dropped. The result is ["db1", "db2"].
                int duplicatedValueIndex = -1;
                List<string> noDuplicateResult = new List<string>();
                for (int i = 0; i < outPut.Length; i++)
                {
                    bool isDuplicated = false;
                    if (outPut[i] != null)
                    {
                        for (int j = 0; j < outPut.Length; j++)
                        {
                            if (outPut[j] != null)
                            {
                                // Comparison is ordinal and case-sensitive on trimmed text. An
                                // entry whose text occurs at an earlier index is flagged and is not
                                // added by the check below.
                                if (j < i && (outPut[i].Trim().Equals(outPut[j].Trim())))
                                    isDuplicated = true;
                                else if (noDuplicateResult.Count == 0)
                                {
                                    noDuplicateResult.Add(outPut[i].Trim());
                                    duplicatedValueIndex = i;
                                }
                            }
                        }
                    }
                    if (!isDuplicated)
                    {
                        if (i != duplicatedValueIndex)
                        {
                            if (!String.IsNullOrEmpty(outPut[i]))
                                noDuplicateResult.Add(outPut[i].Trim());
                        }
                    }
                }
                return noDuplicateResult;
            }
            else
                return null;
        }


        /// <summary>
        /// Builds viewName plus a random suffix from Utility.CreateRandomString and retries until
        /// the name is absent from tqqsqlviews.
        /// </summary>
        private string GetCloneViewName(string viewName, string technicalViewName)
        {
            int maxLength = 0;
            maxLength = 64; // Maximum length of the table name allowed by MySQL is 64
            int maxAttempt = 100;
            string uniqueIdentifier = "_Cloned_"; //  But MySQL throws an error if the length of the table name exceeds 64
            int randomStringLength = 5;

            // Example: a 60-character technicalViewName gives 64 - (60 + 8 + 5) = -9, so
            // TruncateViewName receives 9. A result of exactly 0 also calls it, with 0.
            int remaining = maxLength - (technicalViewName.Length + uniqueIdentifier.Length + randomStringLength);

            if (remaining <= 0)
            {
                viewName = TruncateViewName(viewName, -remaining);
            }


            List<string> existingViewNames = new List<string>();

            // All existing names are loaded once, so the retries below do no further queries.
            // List.Contains compares exact, case-sensitive text.
            using (var interceptContext = _mySQLEQQDbContext.Create())
            {
                existingViewNames = interceptContext.tqqsqlviews.Select(a => a.ViewName).ToList();
            }

            //  ViewName.length + SQLName.lenqth + "_Cloned_" = <=64

            for (int i = 0; i < maxAttempt; i++)
            {
                // A candidate that collides is discarded, and the first one not present is
                // returned.
                var viewNameGen = viewName + Utility.CreateRandomString(randomStringLength, uniqueIdentifier);
                if (existingViewNames.Contains(viewNameGen))
                    continue;
                return viewNameGen;
            }

            // Reached only after all 100 candidates collided with existing names.
            throw new Exception(@"Unable to clone the view.");

        }


        /// <summary>
        /// Inner joins keep only view columns that have a matching table-column row.
        /// </summary>
        private List<ViewModel> GetViewsModel(int viewId)
        {
            using (var interceptContext = _mySQLEQQDbContext.Create())
            {
                var viewsModel = (from v in interceptContext.tqqsqlviews
                                  join t in interceptContext.tqqsqlviewcolumns on v.SQLViewId equals t.SQLViewId
                                  join t1 in interceptContext.tqqtablecolumns on t.TableColumnId equals t1.TableColumnId
                                  where v.SQLViewId == viewId
                                  select new ViewModel
                                  {
                                      // A renamed column reports its NewColumnName, and otherwise
                                      // the original table column name is used.
                                      SQLViewId = v.SQLViewId,
                                      ColumnName = t.NewColumnName ?? t1.ColumnName
                                  }).ToList();                

                return viewsModel;
            }
        }


        /// <summary>
        /// An empty list gives false and a single id gives true. Each view is queried through
        /// GetViewsModel, which opens a new context per id.
        /// </summary>
        private bool AreAllColumnNamesMatching(List<int> viewIds)
        {
            if (!viewIds.Any())
                return false;

            var firstColNames = GetViewsModel(viewIds.First()).Select(v => v.ColumnName).ToList();
            // Duplicate names collapse in the set. SetEquals then compares the sets regardless
            // of order.
            var firstColSet = new HashSet<string>(firstColNames);

            foreach (var viewId in viewIds.Skip(1))
            {
                var colNames = GetViewsModel(viewId).Select(v => v.ColumnName).ToList();
                var colSet = new HashSet<string>(colNames);

                if (!firstColSet.SetEquals(colSet))
                    return false;
            }

            return true;
        }

        private string GenerateCreatedViewUnionAll(List<SelectedViewsUnionAll> models, string unionType, string userId)
        {
            return GenerateCreatedViewUnionAllMySQL(models, unionType, userId);
        }

        private string GenerateCreatedViewUnionAllMySQL(List<SelectedViewsUnionAll> models, string unionType, string userId)
        {
            using (var interceptContext = _mySQLEQQDbContext.Create())
            {
                // A null or empty type becomes UNION before normalization.
                unionType = String.IsNullOrEmpty(unionType) ? "UNION" : unionType;
                unionType = NormalizeUnionType(unionType);
                // The column list is the distinct union of all views' column names, in first-seen
                // order. It defines the shared SELECT shape.
                StringBuilder viewSQL = new StringBuilder();

                // Get all column names across views
                var columnNames = models
                    .SelectMany(m => m.ViewColumnsList)
                    .Select(c => c.ColumnName)
                    .Distinct()
                    .ToList();

                // First throws on an empty models list.
                var firstView = models.First();
                viewSQL.Append("SELECT ");
                // Example: view A has columns [x, y] and view B has [y, z], giving [x, y, z]. A
                // selects `x`, `y`, NULL AS `z`. B selects NULL AS `x`, `y`, `z`.
                viewSQL.Append(BuildMySQLColumnSelectList(firstView.ViewColumnsList, columnNames));
                viewSQL.Append(" FROM `" + EscapeIdentifier(firstView.SQLName) + "`");

                foreach (var model in models.Skip(1))
                {
                    // The normalized operator is placed on its own line between the SELECT blocks.
                    viewSQL.Append($"\n{unionType}\n");
                    viewSQL.Append("SELECT ");
                    viewSQL.Append(BuildMySQLColumnSelectList(model.ViewColumnsList, columnNames));
                    viewSQL.Append(" FROM `" + EscapeIdentifier(model.SQLName) + "`");
                }

                viewSQL.Append(";");

                return viewSQL.ToString();
            }
        }

        /// <summary>
        /// The output follows the order of allColumns, not the view's own order. Names match by
        /// exact, case-sensitive equality.
        /// </summary>
        private string BuildMySQLColumnSelectList(List<GetQueryViewColumnViewModel> viewColumns, List<string> allColumns)
        {
            var selectParts = allColumns.Select(columnName =>
            {
                var match = viewColumns.FirstOrDefault(c => c.ColumnName == columnName);
                return match != null ? $"`{EscapeIdentifier(match.ColumnName)}`" : $"NULL AS `{EscapeIdentifier(columnName)}`";
            });

            return string.Join(", ", selectParts);
        }

        /// <summary>
        /// Doubling a backtick is MySQL's escape inside a backtick-quoted identifier, so names
        /// containing ` stay one identifier. Null passes through as null.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name == null ? null : name.Replace("`", "``");
        }

        private static string NormalizeUnionType(string unionType)
        {
            // Example: " union   all " becomes "UNION ALL". Any value other than the three
            // accepted forms, such as "INTERSECT", falls back to "UNION", so only those keywords
            // reach the SQL text.
            string normalized = Regex.Replace(unionType.Trim(), "\\s+", " ").ToUpperInvariant();
            if (normalized == "UNION" || normalized == "UNION ALL" || normalized == "UNION DISTINCT")
                return normalized;
            return "UNION";
        }

    }

}
