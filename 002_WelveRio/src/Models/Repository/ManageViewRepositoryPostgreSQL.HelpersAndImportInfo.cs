/*
 * Helper steps for the PostgreSQL view-management repository: checking which foreign-data
 * databases an uploaded view script references, naming cloned views, composing UNION queries over
 * existing views, listing usable views, and deriving import metadata from a script. The import
 * path reads the upload as text, runs PostgreSQLParserHelper, rejects over-long or duplicate
 * technical names, and uses GetDatabaseNames to make sure the script only reads from the selected
 * database's _FDW schema. It then turns the technical name into a display name. The listing and
 * import methods each check the user, the database assignment and the database's active flag, in
 * that order, before doing any work. Each method opens its own short-lived context from
 * _postgreSQLEQQDbContext.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System.Net.Http;
using Utility = WelveRio.Helpers.Utility;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryPostgreSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Returns the distinct schema names that follow FROM or JOIN and end in _FDW, in the order
        /// they are first seen. Returns null when neither keyword matches at all, and an empty list
        /// when every match is skipped.
        /// </summary>
        private List<string> GetDatabaseNames(string source)
        {
            Regex regexFrom = null;
            Regex regexJoin = null;
            MatchCollection matchFrom = null;
            MatchCollection matchJoin = null;

            // The database group must end in _FDW, optionally quoted, followed by a dot. The table
            // group must close with a double quote. For example, FROM "SALES_FDW"."orders"
            // captures "SALES_FDW". as the database.
            regexFrom = new Regex(@"FROM\s+(?<database>\""?.+?[\w]+_FDW\""?\.)(?<table>\""?.+?\w]?\"")", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            regexJoin = new Regex(@"JOIN\s+(?<database>\""?.+?[\w]+_FDW\""?\.)(?<table>\""?.+?\w]?\"")", RegexOptions.IgnoreCase | RegexOptions.Multiline);

            matchFrom = regexFrom.Matches(source);
            matchJoin = regexJoin.Matches(source);

            // FROM hits fill slots 0..n-1 and JOIN hits fill the slots after them. Skipped hits
            // leave null slots, which the final loop ignores.
            string[] toCheck = new string[matchFrom.Count + matchJoin.Count];

            if (matchFrom.Count > 0 || matchJoin.Count > 0)
            {
                for (int i = 0; i < matchFrom.Count; i++)
                {
                    // Captures that begin with "(" (a subquery) or "--" (a commented line) are
                    // left null and so are not reported as databases.
                    if (!matchFrom[i].Groups["database"].Value.Trim().StartsWith("("))
                    {
                        if (!matchFrom[i].Groups["database"].Value.Trim().StartsWith("--"))
                        {
                            // Strips the keyword fragments, the schema dot and the surrounding
                            // quotes, so "SALES_FDW". becomes SALES_FDW.
                            toCheck[i] = matchFrom[i].Groups["database"].Value
                                            .Replace("from ", string.Empty)
                                            .Replace("select ", string.Empty)
                                            .Replace(".", string.Empty)
                                            .Trim().Trim('"');
                        }
                    }
                }

                for (int i = 0; i < matchJoin.Count; i++)
                {
                    bool isValid = false;

                    if (!matchJoin[i].Groups["database"].Value.Trim().StartsWith("("))
                    {
                        if (!matchJoin[i].Groups["database"].Value.Trim().StartsWith("--"))
                        {
                            toCheck[i + matchFrom.Count] = matchJoin[i].Groups["database"].Value
                                                                .Replace("from ", string.Empty)
                                                                .Replace("select ", string.Empty)
                                                                .Replace(".", string.Empty)
                                                                .Trim().Trim('"');
                            isValid = true;
                        }
                    }

                    // Only JOIN captures that were actually stored are checked for an embedded
                    // join keyword.
                    if (isValid)
                    {
                        // A JOIN hit can span an earlier "join" keyword; only the text after the
                        // last such keyword position found is kept, in its original case.
                        int indexJoin = toCheck[i + matchFrom.Count].ToLower().IndexOf("join");

                        if (indexJoin != -1)
                        {
                            string v = toCheck[i + matchFrom.Count].Substring(indexJoin + "join".Length).Trim().Trim('"');
                            toCheck[i + matchFrom.Count] = v;
                        }
                    }
                }

                // prevCount remembers the slot that the inner loop already added as the first
                // entry, so the outer check does not add it a second time.
                int prevCount = -1;
                List<string> retVal = new List<string>();
                for (int i = 0; i < toCheck.Length; i++)
                {
                    bool isExists = false;
                    if (toCheck[i] != null)
                    {
                        for (int j = 0; j < toCheck.Length; j++)
                        {
                            if (toCheck[j] != null)
                            {
                                // A name that already appears in an earlier slot is marked as
                                // duplicate and is not added again by the final check.
                                if (j < i && toCheck[i].Trim().Equals(toCheck[j].Trim())) isExists = true;
                                else if (retVal.Count == 0)
                                {
                                    retVal.Add(toCheck[i].Trim());
                                    prevCount = i;
                                }
                            }
                        }
                    }

                    // A slot is appended only if no earlier slot held the same trimmed text and it
                    // was not the first entry already added. For example, slots [A, null, A, B]
                    // give [A, B].
                    if (!isExists && (i != prevCount))
                    {
                        if (!string.IsNullOrEmpty(toCheck[i])) retVal.Add(toCheck[i].Trim());
                    }
                }

                return retVal;
            }
            else return null;
        }

        /// <summary>
        /// Builds a clone name from the view name plus a random suffix made with "_Cloned_" and
        /// length 5, retrying until the name is not already used by any stored view.
        /// </summary>
        private string GetCloneViewName(string viewName, string technicalViewName)
        {
            int tvnLength = 0;

            tvnLength = 64;

            int maxAttempts = 100;
            string delimiter = "_Cloned_";
            int randLength = 5;

            // The overflow is measured against 64 using the technical name's length. For example,
            // a 60-character technical name gives 64 - (60 + 8 + 5) = -9, so TruncateViewName is
            // called with 9.
            int maxLength = tvnLength - (technicalViewName.Length + delimiter.Length + randLength);

            if (maxLength <= 0)
            {
                viewName = TruncateViewName(viewName, -maxLength);
            }

            List<string> allViewNames = new List<string>();

            using (var ctx = _postgreSQLEQQDbContext.Create())
            {
                // All view names are loaded once, so the collision test below runs in memory
                // rather than as one query per attempt.
                allViewNames = ctx.tQQSQLViews.Select(a => a.ViewName).ToList();
            }

            for (int i = 0; i < maxAttempts; i++)
            {
                string newViewName = viewName + Utility.CreateRandomString(randLength, delimiter);

                if (allViewNames.Contains(newViewName)) continue;

                return newViewName;
            }

            // Reached only after 100 generated names have all collided with existing views.
            throw new Exception("Unable to clone the view.");
        }

        private string GenerateCreatedViewUnionAll(List<SelectedViewsUnionAll> models, string unionType, string userId)
        {
            return GenerateCreatedViewUnionAllPostgreSQL(models, unionType, userId);
        }


        /// <summary>
        /// Produces one SELECT per view, joined by the union keyword. Every branch lists the same
        /// columns in the same order, which UNION requires. models.First() throws if the list is
        /// empty.
        /// </summary>
        private string GenerateCreatedViewUnionAllPostgreSQL(List<SelectedViewsUnionAll> models, string unionType, string userId)
        {
            using (var ctx = _postgreSQLEQQDbContext.Create())
            {
                // A missing union type defaults to UNION. Any other value must normalize to UNION
                // or UNION ALL, so only those two keywords ever reach the SQL text.
                unionType = string.IsNullOrEmpty(unionType) ? "UNION" : NormalizeUnionType(unionType);

                StringBuilder sql = new StringBuilder();
                // The union of all column names, in first-seen order. For example, views with (id,
                // name) and (id, price) give id, name, price.
                List<string> cols = models.SelectMany(m => m.ViewColumnsList)
                                          .Select(c => c.ColumnName)
                                          .Distinct()
                                          .ToList();

                var firstModel = models.First();

                sql.Append($"SELECT ");
                // The first view's branch carries the shared column list. For example, with id,
                // name, price it becomes "id", "name", NULL AS "price".
                sql.Append(BuildPostgreSQLColumnSelectList(firstModel.ViewColumnsList, cols));
                sql.Append(" FROM public." + QuoteIdentifier(firstModel.SQLName));

                foreach (var item in models.Skip(1))
                {
                    sql.Append($"\n{unionType}\n");
                    sql.Append($"SELECT ");
                    sql.Append(BuildPostgreSQLColumnSelectList(item.ViewColumnsList, cols));
                    sql.Append(" FROM public." + QuoteIdentifier(item.SQLName));
                }

                sql.Append(";");
                return sql.ToString();
            }

        }

        /// <summary>
        /// Maps each column in the shared list either to the view's own quoted column, or to a NULL
        /// placeholder aliased to that name so the branch keeps its width.
        /// </summary>
        private string BuildPostgreSQLColumnSelectList(List<GetQueryViewColumnViewModel> viewColumns, List<string> allColumns)
        {
            var columnSelects = allColumns.Select(columnName =>
            {
                var column = viewColumns.FirstOrDefault(c => c.ColumnName == columnName);
                return column != null ? QuoteIdentifier(column.ColumnName) : "NULL AS " + QuoteIdentifier(columnName);
            });

            return string.Join(", ", columnSelects);
        }

        private static string NormalizeUnionType(string unionType)
        {
            // Collapses runs of whitespace and uppercases the value, so " union   all " becomes
            // "UNION ALL". Every other value is rejected.
            string normalized = Regex.Replace(unionType.Trim(), @"\s+", " ").ToUpperInvariant();

            if (normalized == "UNION" || normalized == "UNION ALL")
            {
                return normalized;
            }

            throw new Exception("Union type is not supported.");
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any embedded quotes, so my"view becomes
        /// "my""view". A null name becomes "".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }


        /// <summary>
        /// Lists the active views whose catalog matches the chosen database. It then also appends
        /// the view named by the given execution's FromObjectName when that view is not active, so
        /// it can still be offered.
        /// </summary>
        private GetViewsToUseViewModel GetViewsToUsePostgreSQL(CommonPELRIMEXRequestModel model, int sqlExecId, string userId)
        {
            using (var ctx = _postgreSQLEQQDbContext.Create())
            {
                // Only users whose LockoutEnabled is false pass this check.
                var author = ctx.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);

                if (author == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var checkDB = ctx.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive == true);
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                GetViewsToUseViewModel retVal = new GetViewsToUseViewModel();

                // The active status row is found by matching its description to the enum's
                // description text. If no row matches, the catalog listing is skipped.
                string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                var sttActive = ctx.tQQStatuses.FirstOrDefault(a => a.StatusDescription.Equals(sttActiveStr));

                if (sttActive != null)
                {
                    var tQQSQLViews = ctx.tQQSQLViews.Where(a => a.SQLCatalog.Equals(checkDB.Database) && a.StatusId == sttActive.StatusId).AsEnumerable();

                    retVal.Data = tQQSQLViews.Select(f => Mapper.Map<ViewToUseViewModel>(f)).ToList();

                    foreach (var item in retVal.Data)
                    {
                        // Resolves each view's status text with a separate query per view.
                        item.ViewStatus = ctx.tQQStatuses.Where(a => a.StatusId == item.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                    }
                }


                // check recall last
                var query = ctx.tQQSQLExecs.FirstOrDefault(a => a.SQLExecId == sqlExecId);
                if (query != null)
                {
                    var view = ctx.tQQSQLViews.FirstOrDefault(a => a.SQLName.Equals(query.FromObjectName));
                    // The view is found by SQLName alone. It is added only when it is not active,
                    // because active views in this catalog are already in the list.
                    if (view != null)
                    {
                        // make sure it not active
                        if (sttActive == null || view.StatusId != sttActive.StatusId)
                        {
                            var viewVM = Mapper.Map<ViewToUseViewModel>(view);
                            viewVM.ViewStatus = ctx.tQQStatuses.Where(a => a.StatusId == view.StatusId).Select(a => a.StatusDescription).FirstOrDefault();

                            retVal.Data.Add(viewVM);
                        }
                    }
                }

                return retVal;
            }
        }

        /// <summary>
        /// Turns an uploaded script into the technical name and display name of the view it
        /// creates, after validating the user, the database, the name length, uniqueness and the
        /// schemas it reads from.
        /// </summary>
        private ImportedViewInfoViewModel GetImportViewInfoFromUploadFilePostgreSQL(ImportViewBindingModel model, string userId)
        {
            using (var ctx = _postgreSQLEQQDbContext.Create())
            {
                var author = ctx.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);

                if (author == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.UsingDatabaseId);

                var checkDB = ctx.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive == true);
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                ImportedViewInfoViewModel retVal = new ImportedViewInfoViewModel();
                // read text from binary
                string source = string.Empty;
                // With no upload data the parser receives an empty string.
                if (model.Data != null)
                {
                    source = Utility.ReadTextFromBinary(model.Data);
                }

                PostgreSQLParserHelper parserHelper = new PostgreSQLParserHelper(source);
                parserHelper.ParseFromScript();

                // When the parser reports errors, the first message is thrown as the exception and
                // the rest are not reached.
                if (parserHelper.result.ErrorMsgs != null && parserHelper.result.ErrorMsgs.Count > 0)
                {
                    foreach (var item in parserHelper.result.ErrorMsgs)
                    {
                        throw new Exception(item);
                    }
                }
                else
                {

                    // Names longer than 64 characters are rejected before any lookup.
                    if (parserHelper.result.TechnicalImportedViewName.Length > 64)
                    {
                        throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                    }
                    var duplicateViews = ctx.tQQSQLViews.Where(a => a.SQLName.Equals(parserHelper.result.TechnicalImportedViewName));

                    // A positive SqlViewId means an existing view is being replaced, so that
                    // view's own row does not count as a duplicate.
                    if (model.SqlViewId > 0) 
                    {
                        duplicateViews = ctx.tQQSQLViews.Where(a => a.SQLName.Equals(parserHelper.result.TechnicalImportedViewName) && a.SQLViewId != model.SqlViewId);
                    }


                    if (duplicateViews.Count() > 0)
                    {
                        throw new Exception("This technical name already exists on either database or view management table.");
                    }

                    var usedDatabase = ctx.tQQDatabases.FirstOrDefault(a => a.DatabaseId == model.UsingDatabaseId);
                    if (usedDatabase != null)
                    {
                        //check another database usage
                        var usedDatabases = GetDatabaseNames(source);

                        foreach (var db in usedDatabases ?? new List<string>())
                        {
                            // Each referenced schema must equal the database name plus _FDW
                            // exactly, with case-sensitive comparison. A single other schema
                            // aborts the import.
                            if (!db.Trim().Equals(usedDatabase.Database + "_FDW"))
                            {
                                throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", usedDatabase.Database));

                            }
                        }

                        retVal.SQLName = parserHelper.result.TechnicalImportedViewName;

                        // The alternation covers every upper- and lower-case spelling of vqq, and
                        // removes each occurrence anywhere in the name.
                        var rx = new Regex("vQQ|vqq|vQq|vqQ|VQQ|VqQ|VQq|Vqq");
                        string result = rx.Replace(retVal.SQLName, "");

                        // Drops a trailing underscore plus the database name, ignoring case. For
                        // example, vQQ_Monthly_sales_SALES with database SALES becomes
                        // _Monthly_sales, then Monthly sales after the underscore step.
                        var rx2 = new Regex("_" + Regex.Escape(usedDatabase.Database) + "$", RegexOptions.IgnoreCase);
                        result = rx2.Replace(result, "");

                        /*replace string "_" to " "*/
                        result = result.Replace("_", " ").Trim();

                        // ToTitleCase capitalizes lower-case words but leaves all-uppercase words
                        // unchanged, so Monthly sales becomes Monthly Sales.
                        TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
                        retVal.ViewName = textInfo.ToTitleCase(result);


                    }
                }
                return retVal;
            }
        }
    }
}
