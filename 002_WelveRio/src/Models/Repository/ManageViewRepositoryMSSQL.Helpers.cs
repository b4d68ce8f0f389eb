/*
 * Helpers for the SQL Server view repository: they pull database names out of SQL text, pick an
 * unused name for a cloned view, read a view's effective column names, check that several views
 * share one column set, and build a set-operation script over several views. Each database-backed
 * helper opens its own context from _sQLServerPELRIMEXDbContext and disposes it before returning.
 * GenerateCreatedViewUnionAll hands off to GenerateCreatedViewUnionAllMSSQL, which calls
 * BuildColumnSelectList for every SELECT branch and EscapeIdentifier for every bracketed name.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMSSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Upper-case set operators accepted by GenerateCreatedViewUnionAllMSSQL; any other
        /// requested operator is replaced with UNION.
        /// </summary>
        private static readonly HashSet<string> AllowedUnionTypes = new HashSet<string> { "UNION", "UNION ALL", "INTERSECT", "EXCEPT" };

        /// <summary>
        /// Returns null when neither regex matches at all. Otherwise it returns a list, which can
        /// be empty when every match was filtered out.
        /// </summary>
        private List<string> GetDatabaseNames(string source)
        {
            Regex databaseQueryRegex = null;
            Regex databaseQueryRegex2 = null;
            MatchCollection m = null;
            MatchCollection m2 = null;

            // The FROM and JOIN patterns both capture a two-part prefix ending in a dot, such as
            // "[Sales].[dbo].", as a database group and a schema group.
            databaseQueryRegex = new Regex(@"FROM (?<database>\[?.+?[\w]?\]?\.)(?<schema>\[?.+?\w]?\]?\.)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            databaseQueryRegex2 = new Regex(@"JOIN (?<database>\[?.+?[\w]?\]?\.)(?<schema>\[?.+?\w]?\]?\.)", RegexOptions.IgnoreCase | RegexOptions.Multiline);


            m = databaseQueryRegex.Matches(source);
            m2 = databaseQueryRegex2.Matches(source);

            // FROM results go in slots 0 to m.Count-1 and JOIN results follow at offset m.Count. A
            // filtered-out match leaves its slot null, and the later loop skips null slots.
            string[] databases = new string[m.Count + m2.Count];
            if (m.Count > 0 || m2.Count > 0)
            {
                for (int i = 0; i < m.Count; i++)
                {
                    // A match is skipped when its database part begins with "(" or "--", or its
                    // schema part contains "=". A kept value has "from ", "dbo", "select " and
                    // dots removed and outer brackets trimmed, so the capture "[Sales]." becomes
                    // "Sales". These Replace calls are case-sensitive.
                    if (!m[i].Groups["database"].Value.Trim().StartsWith("("))
                        if (!m[i].Groups["schema"].Value.Contains("="))
                            if (!m[i].Groups["database"].Value.Trim().StartsWith("--"))
                                databases[i] = m[i].Groups["database"].Value.Replace("from ", string.Empty).Replace("dbo", string.Empty).Replace("select ", string.Empty).Replace(".", string.Empty).Trim().Trim(new char[] { '[', ']' });
                }
                for (int i = 0; i < m2.Count; i++)
                {
                    bool set = false;
                    if (!m2[i].Groups["database"].Value.Trim().StartsWith("("))
                    {
                        if (!m2[i].Groups["schema"].Value.Contains("="))
                        {
                            if (!m2[i].Groups["database"].Value.Trim().StartsWith("--"))
                            {
                                databases[i + m.Count] = m2[i].Groups["database"].Value.Replace("from ", string.Empty).Replace("dbo", string.Empty).Replace("select ", string.Empty).Replace(".", string.Empty).Trim().Trim(new char[] { '[', ']' });
                                set = true;
                            }
                        }
                    }
                    // If a cleaned JOIN value still contains "join" in any case, only the
                    // lowercased text after its first occurrence is kept. For example "x inner
                    // join Sales" becomes " sales", and the space is trimmed during deduplication.
                    if (set)
                    {
                        int joinPosition = databases[i + m.Count].ToLower().IndexOf("join");
                        if (joinPosition != -1)
                        {

                            string db = databases[i + m.Count].ToLower().Substring(joinPosition + ("join").Length);
                            databases[i + m.Count] = db;
                        }
                    }

                }

                // The first non-null entry is always added once. Any later entry is added only if
                // its value occurs nowhere earlier in the array.
                int indexOfSetItem = -1;
                List<string> items = new List<string>();
                for (int i = 0; i < databases.Length; i++)
                {
                    // addItem becomes true when an earlier slot holds the same trimmed value, and
                    // that value is then not added a second time. Example: ["Sales", null,
                    // "Sales"] yields ["Sales"].
                    bool addItem = false;
                    if (databases[i] != null)
                    {
                        for (int j = 0; j < databases.Length; j++)
                        {
                            if (databases[j] != null)
                            {
                                if (j < i && databases[i].Trim().Equals(databases[j].Trim()))
                                    addItem = true;
                                else if (items.Count == 0)
                                {
                                    items.Add(databases[i].Trim()); indexOfSetItem = i;
                                }
                            }
                        }
                    }
                    if (!addItem)
                        if (i != indexOfSetItem)
                        {
                            // Empty strings are skipped here, but the first non-null entry was
                            // already added above even if it is empty.
                            if (!string.IsNullOrEmpty(databases[i]))
                                items.Add(databases[i].Trim());
                        }

                }
                return items;
            }
            return null;

        }
        private string GetCloneViewName(string viewName, string technicalViewName)
        {
            // 128 characters is SQL Server's identifier length limit.
            int dbNameLenMax = 128;
            dbNameLenMax = 128;

            int maxRetries = 100;
            string randomStringDelimiter = "_Cloned_";
            int maxRandomString = 5;

            // The space left for the view name is worked out from technicalViewName plus the
            // "_Cloned_" delimiter and a 5-character random part. Example: a 120-character
            // technical name gives 128 - 133 = -5, so TruncateViewName gets 5. When the result is
            // exactly 0, TruncateViewName gets 0.
            int charCount = dbNameLenMax - (technicalViewName.Length + randomStringDelimiter.Length + maxRandomString);
            if (!(charCount > 0))
            {
                viewName = TruncateViewName(viewName, -charCount);
            }
            List<string> clonedViewNames = new List<string>();
            using (SQLServerEQQueryEntities dbContext = _sQLServerPELRIMEXDbContext.Create())
            {
                // Every existing view name is loaded once, so each retry below checks only the
                // in-memory list.
                clonedViewNames = dbContext.tQQSQLViews.Select(a => a.ViewName).ToList();
            }
            int value = 0;
            // The method tries up to 100 random suffixes and returns the first candidate not
            // already in use. If all 100 collide, it throws.
            while (value < maxRetries)
            {
                var rname = viewName + Utility.CreateRandomString(maxRandomString, randomStringDelimiter);
                if (!clonedViewNames.Contains(rname))
                    return rname;

                value += 1;
            }

            throw new Exception("Unable to clone the view.");
        }
        private List<ViewModel> GetViewsModel(int viewId)
        {
            using (SQLServerEQQueryEntities dbContext = _sQLServerPELRIMEXDbContext.Create())
            {
                // The query joins view to view column to table column and keeps only rows for
                // viewId, giving one row per view column. A renamed column reports NewColumnName,
                // and an unrenamed one reports the table column's name.
                List<ViewModel> list = (from v in dbContext.tQQSQLViews.Join(dbContext.tQQSQLViewColumns, (tQQSQLView v) => v.SQLViewId, (tQQSQLViewColumn t) => t.SQLViewId, (tQQSQLView v, tQQSQLViewColumn t) => new
                {
                    v = v,
                    t = t
                }).Join(dbContext.tQQTableColumns, vt => vt.t.TableColumnId, (tQQTableColumn t1) => t1.TableColumnId, (joined, t1) => new
                {
                    vt = joined,
                    t1 = t1
                }).Where(joined => joined.vt.v.SQLViewId == viewId)
                            select new ViewModel
                            {
                                SQLViewId = v.vt.v.SQLViewId,
                                ColumnName = ((v.vt.t.NewColumnName == null) ? v.t1.ColumnName : v.vt.t.NewColumnName)
                            }).ToList();
                return list;
            }
        }
        private bool AreAllColumnNamesMatching(List<int> viewIds)
        {
            // An empty list counts as not matching. A null list throws here.
            if (!viewIds.Any())
            {
                return false;
            }
            List<string> first = GetViewsModel(viewIds.First()).Select((v) => v.ColumnName).ToList();
            // The comparison uses sets, so column order and repeated names make no difference.
            // Each view is loaded with its own GetViewsModel query.
            var set = new HashSet<string>(first);
            foreach (int item in viewIds.Skip(1))
            {
                List<string> list = GetViewsModel(item).Select((v) => v.ColumnName).ToList<string>();
                var set2 = new HashSet<string>(list);
                if (!set.SetEquals(set2))
                {
                    return false;
                }
            }
            return true;
        }
        private string GenerateCreatedViewUnionAll(List<SelectedViewsUnionAll> models, string unionType, string userId)
        {
            return GenerateCreatedViewUnionAllMSSQL(models, unionType, userId);
        }
        private string GenerateCreatedViewUnionAllMSSQL(List<SelectedViewsUnionAll> models, string unionType, string userId)
        {
            using (SQLServerEQQueryEntities dbContext = _sQLServerPELRIMEXDbContext.Create())
            {
                // Validation uses the trimmed upper-case form, but the text appended to the script
                // is unionType as passed. For example, "union all" passes the check and is written
                // in lower case.
                unionType = string.IsNullOrEmpty(unionType) ? "UNION" : unionType;
                if (!AllowedUnionTypes.Contains(unionType.Trim().ToUpperInvariant()))
                    unionType = "UNION";
                var selectStatement = new StringBuilder();
                // This is the union of column names across all views. Each branch selects all of
                // them, so every SELECT has the same number of columns, which UNION, INTERSECT and
                // EXCEPT require.
                var allUniqueColumnNames = models.SelectMany(m => m.ViewColumnsList).Select(c => c.ColumnName).Distinct().ToList();
                // First throws when models is empty.
                var firstModel = models.First();
                selectStatement.Append("SELECT ");
                selectStatement.Append(BuildColumnSelectList(firstModel.ViewColumnsList, allUniqueColumnNames));
                selectStatement.Append($" FROM [{EscapeIdentifier(firstModel.SQLName)}]");
                foreach (var model in models.Skip(1))
                {
                    selectStatement.Append($"{Environment.NewLine}{unionType}{Environment.NewLine}");
                    selectStatement.Append("SELECT ");
                    selectStatement.Append(BuildColumnSelectList(model.ViewColumnsList, allUniqueColumnNames));
                    selectStatement.Append($" FROM [{EscapeIdentifier(model.SQLName)}]");
                }
                // GO is a batch separator that client tools such as sqlcmd and SSMS recognize. It
                // is not a T-SQL statement.
                selectStatement.Append($"{Environment.NewLine}GO");
                return selectStatement.ToString();
            }
        }

        /// <summary>
        /// Column names are matched with case-sensitive string equality. Example: allColumns [Id,
        /// Name, Price] and a view holding Id and Name give "[Id], [Name], NULL AS [Price]".
        /// </summary>
        private string BuildColumnSelectList(List<GetQueryViewColumnViewModel> viewColumns, List<string> allColumns)
        {
            var columnExpressions = allColumns.Select(columnName =>
            {
                var column = viewColumns.FirstOrDefault(c => c.ColumnName == columnName);
                return column != null
                    ? $"[{EscapeIdentifier(column.ColumnName)}]"
                    : $"NULL AS [{EscapeIdentifier(columnName)}]";
            });
            return string.Join(", ", columnExpressions);
        }

        /// <summary>
        /// Doubling "]" keeps a name intact inside [ ] delimiters, so "a]b" is written as "[a]]b]".
        /// A null name returns null.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name?.Replace("]", "]]");
        }
    }
}
