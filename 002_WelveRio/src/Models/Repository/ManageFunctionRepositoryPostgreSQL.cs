/*
 * Stores, scopes and maintains scalar PostgreSQL functions that users upload as SQL scripts,
 * keeping a catalog record (name, signature template, parameters, categories, stored script) in
 * step with the function actually created in the database. Most public overrides first check the
 * ManageFunction role at View or Use level and then hand off to a private PostgreSQL method that
 * opens its own short-lived context. A function is global when its catalog and schema are empty;
 * otherwise it belongs to one authorized database and its name carries a sanitized database-name
 * suffix. ResolveFunctionScope and EnsureFunctionInScope decide which records a user may list,
 * read or change. Uploaded scripts pass through the same chain of clean, strip DROP FUNCTION,
 * format, parse and rename before they are run through the query executor and saved, and a copy
 * may be written to a configured folder.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;
using System.Web;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// PostgreSQL variant of the function-management repository. It holds no per-request state:
    /// every call builds a fresh context from the factory, so instances can be shared across
    /// requests as long as the three injected services can be.
    /// </summary>
    public class ManageFunctionRepositoryPostgreSQL : ManageFunctionRepositoryBase
    {
        /// <summary>
        /// Context factory; each method calls Create() inside a using block, so tracked entities
        /// never outlive a single call and changes only persist through that call's own
        /// SaveChanges.
        /// </summary>
        private readonly IPostgreSQLEQQDbContext _postgreSQLEQQDbContext;
        /// <summary>
        /// Runs raw SQL against the target database: the CREATE and DROP FUNCTION scripts and the
        /// pg_proc return-type lookup. These statements are not part of the context's SaveChanges,
        /// so they take effect immediately when executed.
        /// </summary>
        private readonly IQueryExecutor _executor;
        /// <summary>
        /// Supplies the role check and the list of databases a user is authorized for; every
        /// permission and scope decision in this repository comes from here.
        /// </summary>
        private readonly IUtilityWrapper _utilityWrapper;

        public ManageFunctionRepositoryPostgreSQL(IPostgreSQLEQQDbContext postgreSQLEQQDbContext, IQueryExecutor executor, IUtilityWrapper utilityWrapper)
        {
            _postgreSQLEQQDbContext = postgreSQLEQQDbContext;
            _executor = executor;
            _utilityWrapper = utilityWrapper;
        }

        /// <summary>
        /// Throws a plain Exception whose message names the role description and the required
        /// level; callers run it before any data access, so a failure stops the request before
        /// anything is read or changed.
        /// </summary>
        private void EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel level, string userId)
        {
            var role = Helpers.Constants.PELRIMEXRole.ManageFunction;
            if (!_utilityWrapper.VerifyUserRole(userId, role, level))
                throw new Exception($"Requires role level '{Utility.GetEnumDescription(role)} - {level}' for this action.");
        }

        /// <summary>
        /// Returns the user's authorized databases, narrowed to requestedDatabaseId when one is
        /// given. It throws only when requireRequestedDatabase is true, an id was supplied and the
        /// list came back empty; in every other case an empty list is returned, and callers treat
        /// that as "global functions only". Example: id 5 with require true and no match throws
        /// "Database Id is not found or inactive."; the same call with require false returns an
        /// empty list.
        /// </summary>
        private List<UserDatabasePermissionScopeItem> ResolveFunctionScope(string userId, int? requestedDatabaseId = null, bool requireRequestedDatabase = false)
        {
            var authorizedDatabases = _utilityWrapper.ResolveAuthorizedDatabases(userId, requestedDatabaseId);
            if (requireRequestedDatabase && requestedDatabaseId.HasValue && !authorizedDatabases.Any())
                throw new Exception("Database Id is not found or inactive.");
            return authorizedDatabases;
        }

        /// <summary>
        /// A function counts as global only when both SQLCatalog and SQLSchema are null or empty; a
        /// null function is not global.
        /// </summary>
        private bool IsGlobalFunction(tQQSQLFunction function)
        {
            return function != null && string.IsNullOrEmpty(function.SQLCatalog) && string.IsNullOrEmpty(function.SQLSchema);
        }

        /// <summary>
        /// Matches on exact string equality of DatabaseName with SQLCatalog and Schema with
        /// SQLSchema, so a stored empty schema does not match a null scope schema. Returns null for
        /// a null function or when no authorized database matches, which callers read as "not in
        /// scope" or "no database to report".
        /// </summary>
        private UserDatabasePermissionScopeItem ResolveFunctionDatabaseScope(tQQSQLFunction function, List<UserDatabasePermissionScopeItem> authorizedDatabases)
        {
            if (function == null) return null;
            return authorizedDatabases.FirstOrDefault(db =>
                db.DatabaseName == function.SQLCatalog &&
                db.Schema == function.SQLSchema);
        }

        /// <summary>
        /// A missing function and a database-scoped function outside the user's authorized list
        /// produce the same "not found" message, so callers cannot tell the two apart. Global
        /// functions always pass.
        /// </summary>
        private void EnsureFunctionInScope(tQQSQLFunction function, List<UserDatabasePermissionScopeItem> authorizedDatabases)
        {
            if (function == null)
                throw new Exception($"{Helpers.Constants.Function} is not found.");

            // Global functions are visible to every user who holds the role, so no database match
            // is needed.
            if (IsGlobalFunction(function))
                return;

            var functionScope = ResolveFunctionDatabaseScope(function, authorizedDatabases);
            if (functionScope == null)
                throw new Exception($"{Helpers.Constants.Function} is not found.");
        }

        #region override methods
        /// <summary>
        /// Needs only View level. The catch rethrows with a bare throw, which keeps the original
        /// exception and stack trace, so permission and query failures reach the caller unchanged;
        /// the other wrappers below follow the same pattern.
        /// </summary>
        public override GetFunctionsModel GetBuiltInFunctions(QueryModel model, string userId)
        {
            try
            {
                EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel.View, userId);
                return GetBuiltInFunctionsPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override GetFunctionCategoriesModel GetFunctionCategories(QueryModel model, string userId)
        {
            try
            {
                EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel.View, userId);
                return GetFunctionCategoriesPostgreSQL(model);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Previews an upload without writing anything, but still requires Use level because it
        /// belongs to the import workflow.
        /// </summary>
        public override ImportedFunctionInfoModel GetImportFunctionInfoFromUploadFile(ImportFunctionBindingModel model, string userId)
        {
            try
            {
                EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel.Use, userId);
                return GetImportFunctionInfoFromUploadFilePostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// executeScript is passed straight through; bulk import sets it to false so scripts
        /// already present in the database are only recorded, not re-run, except where a database
        /// suffix forces a rename.
        /// </summary>
        public override CreateImportedFunctionModel CreateImportedFunction(ImportFunctionBindingModel model, string userId, bool executeScript = true)
        {
            try
            {
                EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel.Use, userId);
                return CreateImportedFunctionPostgreSQL(model, userId, executeScript);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Read-only detail view at View level; the scope check for the function itself happens
        /// inside the private method once the record is loaded.
        /// </summary>
        public override GetImportedFunctionDetailModel GetDetailImportedFunction(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            try
            {
                EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel.View, userId);
                return GetDetailImportedFunctionPostgreSQL(id, model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Handles both metadata-only edits (no file) and script replacement; the private method
        /// decides which path to take from whether the uploaded script is empty.
        /// </summary>
        public override UpdateImportedFunctionModel UpdateImportedFunction(ImportFunctionBindingModel model, string userId)
        {
            try
            {
                EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel.Use, userId);
                return UpdateImportedFunctionPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Creating a category needs Use level; an existing category with the same name is returned
        /// instead of a new row.
        /// </summary>
        public override CreateFunctionCategoryResponse AddFunctionCategory(CreateFunctionCategoryRequest model, string userId)
        {
            try
            {
                EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel.Use, userId);
                return AddFunctionCategoryPostgreSQL(model);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Only toggles IsActive; the private method refuses when the function is referenced by any
        /// view or query.
        /// </summary>
        public override bool UpdateFunctionStatus(ImportFunctionBindingModel model, string userId)
        {
            try
            {
                EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel.Use, userId);
                return UpdateFunctionStatusPostgreSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Builds one IQueryable in stages: PostgreSQL-type filter, database scope, ordering, user
        /// filters, count, then paging. It executes once for the count and once for the page, then
        /// maps in memory and fills return types from pg_proc.
        /// </summary>
        private GetFunctionsModel GetBuiltInFunctionsPostgreSQL(QueryModel model, string userId)
        {
            using (var _dbContext = _postgreSQLEQQDbContext.Create())
            {
                // Check if there's a DatabaseId filter in the request
                int requestedDatabaseId = 0;
                // requestedDatabaseId receives the value of the first DatabaseId filter whose
                // value parses as an int. A DatabaseId filter with a non-numeric value is ignored
                // here, so no narrowing takes place and the later loop also skips it.
                bool filterByDatabaseId = model.Filters != null &&
                    model.Filters.Any(f => f.FieldName == "DatabaseId" &&
                    int.TryParse(f.FilterValue, out requestedDatabaseId));
                // Null means "all authorized databases"; a number narrows authorization to that
                // database and, through the third argument below, makes an unknown id an error.
                var filterDatabaseScopeId = filterByDatabaseId ? requestedDatabaseId : (int?)null;

                // Resolve database scope via strict user authorization.
                // When DatabaseId filter is provided, only authorize that database.
                // Always include general functions (SQLCatalog = null AND SQLSchema = null).
                var authorizedDatabases = ResolveFunctionScope(userId, filterDatabaseScopeId, filterByDatabaseId);

                // Parameters and categories are eagerly loaded because the in-memory mapping after
                // ToList reads both collections. DatabaseTypes is matched with Contains, a
                // substring test, so a value listing several types still qualifies.
                var data = _dbContext.tQQSQLFunctions
                    .Include(f => f.tQQSQLFunctionParameters)
                    .Include(f => f.tQQSQLFunctionCatTags.Select(ct => ct.tQQSQLFunctionCategory))
                    .Where(f => f.DatabaseTypes.Contains("PostgreSQL"));

                // Apply database scope filter (always include generals, plus database-specific only if user has access)
                if (authorizedDatabases.Count > 0)
                {
                    // Builds one Dynamic LINQ condition per authorized database, escaping double
                    // quotes in names with a backslash and turning a null schema into an empty
                    // string literal. Example: DatabaseName Sales with a null Schema gives
                    // (SQLCatalog == "Sales" && SQLSchema == ""). Distinct drops repeated pairs.
                    var scopeConditions = authorizedDatabases.Select(db =>
                        $"(SQLCatalog == \"{db.DatabaseName.Replace("\"", "\\\"")}\" && SQLSchema == \"{(db.Schema ?? string.Empty).Replace("\"", "\\\"")}\")").Distinct();
                    // The global clause is always first in the OR list, so global functions stay
                    // visible however many databases are added.
                    var scopeClause = new List<string> { "(SQLCatalog == null && SQLSchema == null)" };
                    scopeClause.AddRange(scopeConditions);
                    data = data.Where(string.Join(" OR ", scopeClause));
                }
                else
                {
                    // With no authorized databases, only global functions remain.
                    data = data.Where("SQLCatalog == null && SQLSchema == null");
                }

                // Apply ordering
                if (model.Order != null)
                {
                    // Sorting by category uses each function's alphabetically first category name
                    // as the key; a function with no categories gets a null key and sorts
                    // according to the database's null ordering.
                    if (model.Order.FieldName == "FunctionCategory")
                    {
                        data = model.Order.Type.ToLower() == "asc"
                            ? data.OrderBy(f => f.tQQSQLFunctionCatTags.OrderBy(ct => ct.tQQSQLFunctionCategory.FunctionCategory).Select(ct => ct.tQQSQLFunctionCategory.FunctionCategory).FirstOrDefault())
                            : data.OrderByDescending(f => f.tQQSQLFunctionCatTags.OrderBy(ct => ct.tQQSQLFunctionCategory.FunctionCategory).Select(ct => ct.tQQSQLFunctionCategory.FunctionCategory).FirstOrDefault());
                    }
                    else
                    {
                        // Any other field goes through BuildOrderingClause, which checks the
                        // property path and direction against the entity type before the string
                        // reaches Dynamic LINQ, so an unknown field throws instead of building a
                        // bad query.
                        data = data.OrderBy(BuildOrderingClause(typeof(tQQSQLFunction), model.Order.FieldName, model.Order.Type));
                    }
                }
                else
                {
                    // FunctionId as the default key keeps Skip and Take pages stable between
                    // requests.
                    data = data.OrderBy(s => s.FunctionId);
                }

                // Apply additional filters
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    var whereConditionItems = new List<string>();
                    foreach (var item in model.Filters)
                    {
                        // Filters with an empty value are ignored rather than matching empty
                        // fields.
                        if (!string.IsNullOrEmpty(item.FilterValue))
                        {
                            // Skip DatabaseId filter as it's already handled in scope filter
                            if (item.FieldName == "DatabaseId") continue;
                            if (item.FieldName == "FunctionCategory")
                            {
                                // The category filter value is a comma list matched
                                // case-insensitively by substring. Example: "Math, date" becomes
                                // ["math", "date"]; a function tagged "DateTime" matches because
                                // "datetime" contains "date". Blank entries such as the one in
                                // "math,,"" are dropped.
                                var categories = item.FilterValue.Split(',')
                                    .Select(s => s.Trim().ToLower())
                                    .Where(s => !string.IsNullOrEmpty(s))
                                    .ToList();

                                if (categories.Any())
                                {
                                    // A function passes when any of its categories contains any of
                                    // the terms, so several terms widen the result instead of
                                    // narrowing it.
                                    data = data.Where(f => f.tQQSQLFunctionCatTags.Any(ct => 
                                        categories.Any(term => ct.tQQSQLFunctionCategory.FunctionCategory.ToLower().Contains(term))));
                                }
                            }
                            else
                            {
                                // Other filters become Dynamic LINQ fragments from the shared
                                // utility and are combined with AND below, so each additional
                                // filter narrows the result.
                                string whereCondition = Utility.GetWhereConditionString(typeof(tQQSQLFunction), item.FieldName, item.FilterValue, null);
                                whereConditionItems.Add(whereCondition);
                            }
                        }
                    }

                    if (whereConditionItems.Count > 0)
                    {
                        string whereConditionString = string.Join(" AND ", whereConditionItems);
                        data = data.Where(whereConditionString);
                    }
                }

                // Get total number of functions
                var total = data.Count();

                // Paging functionality
                if (!model.GetAll)
                {
                    // Page is 1-based: Page 3 with Count 20 skips 40 rows and takes 20. The total
                    // was counted before this step, so TotalItems reflects every match and not
                    // just the page.
                    data = data.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }
                else
                {
                    // GetAll returns every match and reports it as page 1; ItemPerPage still
                    // echoes the requested Count.
                    model.Page = 1;
                }

                // The query runs here; everything after works on the loaded entities and their
                // eagerly loaded collections.
                var functions = data.ToList();
                // Keys have the form "DatabaseName|Schema" with a null schema written as empty,
                // the same shape built for each function below. ToDictionary throws on a repeated
                // key, so authorized entries are expected to be unique per name and schema pair.
                var authorizedLookup = authorizedDatabases.ToDictionary(
                    db => $"{db.DatabaseName}|{(db.Schema ?? string.Empty)}",
                    db => db);
                var mappedData = functions.Select(f =>
                {
                    // Built the same way as the lookup keys. A global function yields "|", which
                    // normally matches no authorized database, so its DatabaseId and DatabaseName
                    // stay null.
                    var functionDbScope = $"{f.SQLCatalog}|{(f.SQLSchema ?? string.Empty)}";
                    return new GetFunctionModel
                    {
                        FunctionId = f.FunctionId,
                        Categories = f.tQQSQLFunctionCatTags.Select(ct => ct.tQQSQLFunctionCategory.FunctionCategory).OrderBy(c => c).ToList(),
                        FunctionCategoryIds = f.tQQSQLFunctionCatTags.Select(ct => ct.FunctionCategoryId).ToList(),
                        FunctionName = f.FunctionName,
                        DatabaseTypes = f.DatabaseTypes,
                        ParameterTypes = f.tQQSQLFunctionParameters.Select(p => new FunctionParameter
                        {
                            ParameterName = p.ParameterName,
                            DataType = p.DataType,
                            ParameterType = p.ParameterType,
                            IsRequired = p.IsRequired
                        }).ToList(),
                        WrapperTemplate = f.WrapperTemplate,
                        IsScalar = f.IsScalar,
                        Description = f.Description,
                        IsActive = f.IsActive,
                        SQLCatalog = f.SQLCatalog,
                        SQLSchema = f.SQLSchema,
                        IsGlobalFunction = string.IsNullOrEmpty(f.SQLCatalog) && string.IsNullOrEmpty(f.SQLSchema),
                        DatabaseId = authorizedLookup.ContainsKey(functionDbScope) ? authorizedLookup[functionDbScope].DatabaseId : (int?)null,
                        DatabaseName = authorizedLookup.ContainsKey(functionDbScope) ? authorizedLookup[functionDbScope].DatabaseName : null,
                        Scope = (string.IsNullOrEmpty(f.SQLCatalog) && string.IsNullOrEmpty(f.SQLSchema)) ? "Global" : "Database"
                    };
                }).ToList();
                // Return types are looked up only for the functions on the current page, by name
                // in the public schema.
                FunctionReturnTypeMapping(mappedData);
                return new GetFunctionsModel
                {
                    Data = mappedData,
                    ItemPerPage = model.Count,
                    TotalItems = total,
                    CurrentPage = model.Page
                };
            }
        }

        /// <summary>
        /// Same order, filter and page pattern as the function list, without database scoping,
        /// because categories are shared across all scopes.
        /// </summary>
        private GetFunctionCategoriesModel GetFunctionCategoriesPostgreSQL(QueryModel model)
        {
            using (var _dbContext = _postgreSQLEQQDbContext.Create())
            {
                var data = _dbContext.tQQSQLFunctionCategorys.AsQueryable();

                if (model.Order != null)
                {
                    data = data.OrderBy(BuildOrderingClause(typeof(tQQSQLFunctionCategory), model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    data = data.OrderBy(s => s.FunctionCategoryId);
                }

                if (model.Filters != null && model.Filters.Count > 0)
                {
                    var whereConditionItems = new List<string>();
                    foreach (var item in model.Filters)
                    {
                        if (!string.IsNullOrEmpty(item.FilterValue))
                        {
                            string whereCondition = Utility.GetWhereConditionString(typeof(tQQSQLFunctionCategory), item.FieldName, item.FilterValue, null);
                            whereConditionItems.Add(whereCondition);
                        }
                    }

                    if (whereConditionItems.Count > 0)
                    {
                        // The single-item branch and the joined branch give the same result; with
                        // one fragment, joining with " AND " would produce that same string.
                        if (whereConditionItems.Count > 1)
                        {
                            string whereConditionString = string.Join(" AND ", whereConditionItems);
                            data = data.Where(whereConditionString);
                        }
                        else
                        {
                            data = data.Where(whereConditionItems[0]);
                        }
                    }
                }

                var total = data.Count();
                // Reset to page 1 for GetAll, matching the function list's behaviour.
                if (model.GetAll)
                {
                    model.Page = 1;
                }
                else
                {
                    data = data.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // AsEnumerable makes AutoMapper work on loaded entities, so the mapping does not
                // have to be translatable to SQL.
                var result = new GetFunctionCategoriesModel
                {
                    Data = data.AsEnumerable().Select(f => Mapper.Map<GetFunctionCategoryModel>(f)).ToList(),
                    ItemPerPage = model.Count,
                    TotalItems = total,
                    CurrentPage = model.Page
                };
                return result;
            }
        }

        /// <summary>
        /// Fills ReturnType by asking PostgreSQL's catalog for functions with these names in the
        /// public schema. Names with no match keep their existing ReturnType.
        /// </summary>
        private void FunctionReturnTypeMapping(List<GetFunctionModel> listData)
        {
            // Returning early avoids building an empty IN () list, which PostgreSQL rejects.
            if (listData == null || listData.Count == 0) return;
            var functionNames = listData.Select(x => x.FunctionName).ToList();
            // Query: look up the return type of each function in the actual database
            string sql = @"SELECT p.proname AS FunctionName, pg_catalog.format_type(p.prorettype, NULL) AS ReturnType FROM pg_proc p JOIN pg_namespace n ON p.pronamespace = n.oid WHERE n.nspname = 'public' AND p.proname IN ({0});";
            var parameters = new List<object>();
            // One numbered placeholder per name. Example: three names give "@p0,@p1,@p2", and the
            // loop below adds the values in the same order so each placeholder binds to its name
            // by position.
            var inClause = string.Join(",", functionNames.Select((f, i) => "@p" + i));
            sql = string.Format(sql, inClause);
            for (int i = 0; i < functionNames.Count; i++) parameters.Add(functionNames[i]);
            var result = _executor.ExecuteRawQuery<FunctionReturnTypeResult>(sql, parameters.ToArray());
            // Overloaded functions return several rows for one name; grouping keeps the first
            // row's return type so the dictionary has one entry per name. Matching is exact and
            // case-sensitive, so a stored name must match pg_proc's spelling.
            var returnTypeMap = result.GroupBy(x => x.FunctionName).ToDictionary(g => g.Key, g => g.First().ReturnType);
            foreach (var x in listData)
            {
                if (returnTypeMap.TryGetValue(x.FunctionName, out var returnType))
                    x.ReturnType = returnType;
            }
        }

        /// <summary>
        /// Preview for the import screen: it checks the user, the target database and whether the
        /// function is in use, then runs the same cleaning and parsing as a real import and returns
        /// the name, arguments, cleaned script and description. A duplicate name produces a warning
        /// here instead of an error.
        /// </summary>
        private ImportedFunctionInfoModel GetImportFunctionInfoFromUploadFilePostgreSQL(ImportFunctionBindingModel model, string userId)
        {
            using (var _dbContext = _postgreSQLEQQDbContext.Create())
            {
                // The user must exist and have LockoutEnabled set to false; any other user is
                // rejected before the script is read.
                var user = _dbContext.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null) throw new InvalidOperationException($"{Constants.User} Id is not found or inactive.");

                if (!model.IsGlobalFunction)
                {
                    // For a database-scoped import, the requested database must be authorized. The
                    // second check also requires that exact id to be in the list returned for it.
                    var authorizedDatabases = ResolveFunctionScope(userId, model.UsingDatabaseId, true);
                    if (!authorizedDatabases.Any(s => s.DatabaseId == model.UsingDatabaseId))
                        throw new InvalidOperationException($"{Constants.Database} Id is not found or inactive.");
                }

                // A non-zero FunctionId means an existing record is being replaced; any relation
                // row referencing it blocks the preview, matching the rule enforced on update.
                if (model.FunctionId != 0)
                {
                    var mapped = _dbContext.tQQSQLFunctionRelations.Any(s => s.FunctionId == model.FunctionId);
                    if (mapped) throw new Exception("Function is currently in use and cannot be updated");
                }

                var script = model.Data != null ? Utility.ReadTextFromBinary(model.Data) : string.Empty;

                // Clean script to remove BOM, unwanted control characters, and convert line endings
                var cleanedScript = PostgreSQLFunctionParser.CleanScriptForStorage(script);
                // Clean, strip DROP FUNCTION, then format, the same order used by create and
                // update, so the parser sees the same text that would be stored.
                cleanedScript = RemoveDropFunctionStatements(cleanedScript);
                cleanedScript = FormatSqlScript(cleanedScript);

                var functionParser = new PostgreSQLFunctionParser(cleanedScript);
                functionParser.ParseFromScript();
                // All parser messages are joined with "; " into one exception, so the user sees
                // every problem at once.
                if (functionParser.result.ErrorMsgs?.Any() == true)
                    throw new InvalidOperationException(string.Join("; ", functionParser.result.ErrorMsgs));

                // Get function info
                if (functionParser.result.TechnicalImportedFunctionName.Length > 64)
                    throw new InvalidOperationException("Technical name of this function exceeds limit length 64. Please shorten your function name.");

                // Extract function name without schema prefix
                var technicalNameWithoutSchema = Regex.Replace(functionParser.result.TechnicalImportedFunctionName, @"^\w+\.", "");

                // Check function name based on quotes detection
                // PostgreSQL identifier case preservation: double-quoted = case-sensitive, case-insensitive not quoted
                // If quoted: use exact name as-is (preserve uppercase/lowercase)
                // If not quoted: convert to lowercase (PostgreSQL standard)
                var functionNameForComparison = functionParser.result.HasQuotes
                    ? technicalNameWithoutSchema
                    : technicalNameWithoutSchema.ToLower();

                // Compares against stored names, leaving out the record being edited. The
                // comparison uses the case chosen above, so an unquoted "CalcTax" is checked as
                // "calctax" while a quoted one is checked as written.
                var existFunction = _dbContext.tQQSQLFunctions.Any(a => a.FunctionName.Equals(functionNameForComparison) && a.FunctionId != model.FunctionId);

                // Extract description from comments in the script
                var description = ExtractDescriptionFromScript(script);

                // FunctionContent is the cleaned and formatted script rather than the upload,
                // while the description is read from the raw script so its header comments are
                // seen as uploaded.
                var result = new ImportedFunctionInfoModel
                {
                    FunctionName = functionParser.result.TechnicalImportedFunctionName,
                    FunctionArguments = functionParser.result.FunctionArguments,
                    FunctionContent = cleanedScript,  // Use cleaned script instead of raw binary content
                    FunctionDescr = description
                };

                // Only a warning at this stage; CreateImportedFunctionPostgreSQL throws for the
                // same condition.
                if (existFunction)
                {
                    result.HasWarning = true;
                    result.WarningMessage = "This technical name already exists on either database or function management table.";
                }

                return result;
            }
        }

        /// <summary>
        /// Validates the user and scope, cleans and checks the script, settles the final name (with
        /// a database suffix for scoped functions), rejects duplicates, runs the renamed script,
        /// then saves the function with its syntax, parameters and category tags in one
        /// SaveChanges. The script runs before the record is saved.
        /// </summary>
        private CreateImportedFunctionModel CreateImportedFunctionPostgreSQL(ImportFunctionBindingModel model, string userId, bool executeScript = true)
        {
            using (var _dbContext = _postgreSQLEQQDbContext.Create())
            {
                var user = _dbContext.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null) throw new Exception($"{Constants.User} Id is not found or inactive.");

                // Stays empty for global functions, so the database lookup further down is only
                // reached for scoped imports.
                var authorizedDatabases = new List<UserDatabasePermissionScopeItem>();
                if (!model.IsGlobalFunction)
                {
                    authorizedDatabases = ResolveFunctionScope(userId, model.UsingDatabaseId, true);
                }
                
                // A missing file gives an empty script, which then fails the scalar check below.
                var script = model.Data != null ? Utility.ReadTextFromBinary(model.Data) : string.Empty;
                
                // Clean script to remove BOM, unwanted control characters, and convert line endings
                var cleanedScript = PostgreSQLFunctionParser.CleanScriptForStorage(script);
                cleanedScript = RemoveDropFunctionStatements(cleanedScript);
                cleanedScript = FormatSqlScript(cleanedScript);
                
                var result = new CreateImportedFunctionModel();

                // Ensure the function is scalar
                if (!this.IsScalarFunctionPostgreSQL(cleanedScript))
                    throw new Exception($"Only support for scalar functions");

                // Parsing runs on the cleaned script, so the argument list and signature describe
                // the text that will be executed and stored.
                var functionParser = new PostgreSQLFunctionParser(cleanedScript);
                functionParser.ParseFromScript();
                if (functionParser.result.ErrorMsgs?.Any() == true)
                    throw new Exception(string.Join(";", functionParser.result.ErrorMsgs));

                // Get function info
                var importedFunction = !string.IsNullOrWhiteSpace(model.FunctionName) ? model.FunctionName : functionParser.result.TechnicalImportedFunctionName;
                // A name supplied by the caller replaces the parsed one. The 64-character limit is
                // checked on this name before any database suffix is added.
                if (importedFunction.Length > 64)
                    throw new Exception("Technical name of this function exceeds limit length 64. Please shorten your function name.");

                // Extract function name without schema prefix
                // importedFunction may be: "analytics.fQQ_EQ_ComplexCaseLogic" or "fQQ_EQ_ComplexCaseLogic"
                var technicalNameWithoutSchema = Regex.Replace(importedFunction, @"^\w+\.", "");

                // Check function name based on quotes detection
                // PostgreSQL identifier case preservation: double-quoted = case-sensitive, case-insensitive not quoted
                // If quoted: use exact name as-is (preserve uppercase/lowercase)
                // If not quoted: convert to lowercase (PostgreSQL standard)
                var functionNameForComparison = functionParser.result.HasQuotes
                    ? technicalNameWithoutSchema
                    : technicalNameWithoutSchema.ToLower();

                // First duplicate check on the name without a suffix; scoped imports get a second
                // check after the suffix is added.
                var existFunction = _dbContext.tQQSQLFunctions.Any(a => a.FunctionName.Equals(functionNameForComparison) && a.FunctionId != model.FunctionId);
                if (existFunction)
                    throw new Exception("This technical name already exists on either database or function management table.");

                // Prepare function name with database suffix if needed
                // Apply same logic: if quotes detected, keep original case; otherwise convert to lowercase
                string functionName = functionParser.result.HasQuotes
                    ? technicalNameWithoutSchema
                    : technicalNameWithoutSchema.ToLower();
                // These stay null for global functions; leaving catalog and schema empty is what
                // makes the saved record global.
                string dbCatalog = null;
                string dbSchema = null;
                bool modifiedScript = false;

                if (!model.IsGlobalFunction)
                {
                    var selectedDb = authorizedDatabases.FirstOrDefault(s => s.DatabaseId == model.UsingDatabaseId);
                    if (selectedDb == null) throw new Exception($"{Constants.Database} Id is not found or inactive.");

                    // Characters other than word characters in the database name become
                    // underscores. Example: database "Sales-DB 2" gives suffix "_Sales_DB_2", and
                    // an unquoted "CalcTax" becomes "calctax_sales_db_2"; a quoted name keeps its
                    // case and gets "CalcTax_Sales_DB_2".
                    var suffix = string.Format("_{0}", Regex.Replace(selectedDb.DatabaseName, @"[^\w]", "_"));
                    functionName = functionParser.result.HasQuotes ? technicalNameWithoutSchema + suffix : (technicalNameWithoutSchema + suffix).ToLower();
                    dbCatalog = selectedDb.DatabaseName;
                    dbSchema = selectedDb.Schema;
                    // The scoped name differs from the name in the uploaded script, so the script
                    // has to be run even when executeScript is false; this flag forces that below.
                    modifiedScript = true;

                    // Check for existing function with new name
                    var existingFunctionWithDbName = _dbContext.tQQSQLFunctions.Any(a => a.FunctionName.Equals(functionName) && a.FunctionId != model.FunctionId);
                    // Second duplicate check, on the suffixed name that will actually be stored.
                    if (existingFunctionWithDbName)
                        throw new Exception("This technical name already exists on either database or function management table.");
                }

                // Handle script modifications and execution
                if (!string.IsNullOrWhiteSpace(cleanedScript))
                {
                    // Puts the final name into the CREATE statement, then repeats clean, strip and
                    // format so the stored and executed text match the preview's processing.
                    cleanedScript = ReplaceFunctionNameInScriptPostgreSQL(cleanedScript, functionName, functionParser.result.HasQuotes);

                    // Clean the script again after renaming
                    cleanedScript = PostgreSQLFunctionParser.CleanScriptForStorage(cleanedScript);

                    // Remove any DROP FUNCTION statements that may have been introduced
                    cleanedScript = RemoveDropFunctionStatements(cleanedScript);

                    // Format the script with uppercase keywords and proper indentation
                    cleanedScript = FormatSqlScript(cleanedScript);

                    // The DROP uses the quoted final name with no argument list, so it targets
                    // exactly that case-sensitive name. When executeScript is false and the
                    // function is global, neither statement runs and only the record is created.
                    if (executeScript || modifiedScript)
                    {
                        // Drop any existing functions with the same name
                        _executor.ExecuteNonQuery($@"DROP FUNCTION IF EXISTS ""{functionName}"";");
                        
                        // Execute the cleaned script
                        _executor.ExecuteNonQuery(cleanedScript);
                    }
                }

                // Create function record
                var function = new tQQSQLFunction
                {
                    FunctionName = functionName,
                    WrapperTemplate = BuildSignatureWithNewNamePostgreSQL(functionParser.result.FunctionSignature, functionName, functionParser.result.HasQuotes),
                    IsScalar = true,
                    Description = model.FunctionDescr,
                    DatabaseTypes = "PostgreSQL",
                    IsActive = true,
                    SQLCatalog = dbCatalog,
                    SQLSchema = dbSchema,
                    CreatedDate = DateTime.Now,
                    CreatedBy = user.UserName
                };

                // SyntaxTemplate is the signature with the final name, prefixed with "public." and
                // with each :name parameter replaced by a numbered placeholder; FunctionContent
                // keeps the exact script that was executed.
                function.tQQSQLFunctionSyntaxs.Add(new tQQSQLFunctionSyntax
                {
                    DatabaseType = "PostgreSQL",
                    SyntaxTemplate = $"public.{ConvertParamsToPlaceholders(BuildSignatureWithNewNamePostgreSQL(functionParser.result.FunctionSignature, functionName, functionParser.result.HasQuotes), functionParser.result.HasQuotes)}",
                    FunctionContent = cleanedScript
                });

                // Add function parameters
                foreach (var argument in functionParser.result.FunctionArguments)
                {
                    // Every parsed argument is stored as a required parameter of type "Column", in
                    // the order the parser reported.
                    function.tQQSQLFunctionParameters.Add(new tQQSQLFunctionParameter
                    {
                        ParameterName = argument.ParameterName,
                        ParameterType = "Column", // Default parameter type for function arguments
                        DataType = argument.DataType,
                        IsRequired = true,
                        ParameterOrder = argument.ParameterOrder
                    });
                }

                // Add function categories
                foreach (var categoryId in model.FunctionCategoryIds)
                {
                    // Category ids are tagged exactly as sent; duplicates in the list produce
                    // duplicate tags.
                    function.tQQSQLFunctionCatTags.Add(new tQQSQLFunctionCatTag
                    {
                        FunctionCategoryId = categoryId
                    });
                }

                _dbContext.tQQSQLFunctions.Add(function);
                // One SaveChanges inserts the function and its child rows together; after it
                // returns, function.FunctionId holds the database-generated key.
                _dbContext.SaveChanges();

                // Save cleaned parsed function to SQLObjects folder
                var savedSQLObjectsFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                // Writing a copy is optional: an empty folder setting disables it, and the folder
                // is created on first use.
                if (!string.IsNullOrEmpty(savedSQLObjectsFolderPath) && !string.IsNullOrEmpty(cleanedScript))
                {
                    if (!System.IO.Directory.Exists(savedSQLObjectsFolderPath))
                    {
                        System.IO.Directory.CreateDirectory(savedSQLObjectsFolderPath);
                    }

                    // The file name combines the function name with a local timestamp using
                    // hyphens instead of colons, so repeated saves of one function produce
                    // separate files.
                    string filePath = System.IO.Path.Combine(savedSQLObjectsFolderPath, String.Format("{0} {1}.sql", function.FunctionName, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")));
                    using (var fileStream = System.IO.File.Create(filePath))
                    {
                        var fileContent = PostgreSQLFunctionParser.CleanScriptForStorage(cleanedScript);
                        var encoding = new System.Text.UTF8Encoding(true);
                        var bytes = encoding.GetBytes(fileContent);
                        fileStream.Write(bytes, 0, bytes.Length);
                    }
                }

                // The generated id is the only value returned; bulk import counts a positive id as
                // success.
                result.FunctionId = function.FunctionId;
                return result;
            }
        }

        /// <summary>
        /// Loads one function with its syntax, parameters and category tags, enforces scope,
        /// re-parses the stored script for arguments, and adds the views and queries that use it.
        /// </summary>
        private GetImportedFunctionDetailModel GetDetailImportedFunctionPostgreSQL(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            using (var _dbContext = _postgreSQLEQQDbContext.Create())
            {
                var user = _dbContext.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null) throw new Exception($"{Constants.User} Id is not found or inactive.");

                // A positive DatabaseId narrows authorization to that database and makes an
                // unknown id an error; zero or less uses all authorized databases.
                var authorizedDatabases = ResolveFunctionScope(userId, model.DatabaseId > 0 ? model.DatabaseId : (int?)null, model.DatabaseId > 0);

                // Get function with all related data
                var function = _dbContext.tQQSQLFunctions
                    .Include(f => f.tQQSQLFunctionSyntaxs)
                    .Include(f => f.tQQSQLFunctionParameters)
                    .Include(f => f.tQQSQLFunctionCatTags)
                    .FirstOrDefault(s => s.FunctionId == id);

                if (function == null) 
                    throw new Exception($"{Constants.Function} is not found.");

                // Scope is checked before anything else is read, so out-of-scope functions look
                // the same as missing ones; functionScope is null for global functions, leaving
                // DatabaseId and DatabaseName empty.
                EnsureFunctionInScope(function, authorizedDatabases);
                var functionScope = ResolveFunctionDatabaseScope(function, authorizedDatabases);

                // Get the latest function content from syntax
                var syntax = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "PostgreSQL");

                // Get function arguments from parameters and parse type from actual function definition
                var functionParser = new PostgreSQLFunctionParser(syntax.FunctionContent);
                // Arguments come from re-parsing the stored script, not from the parameter rows;
                // the rows only contribute ParameterType and IsRequired, matched by parameter
                // name.
                functionParser.ParseFromScript();
                var functionArguments = functionParser.result.FunctionArguments;

                foreach (var item in functionArguments)
                {
                    var param = function.tQQSQLFunctionParameters.FirstOrDefault(p => p.ParameterName == item.ParameterName);
                    if (param != null)
                    {
                        item.ParameterType = param.ParameterType;
                        item.IsRequired = param.IsRequired;
                    }
                }

                // Left as a deferred query so the Contains below becomes an IN list in SQL.
                var functionCategoryIds = function.tQQSQLFunctionCatTags.Select(c => c.FunctionCategoryId);
                var functionCategories = _dbContext.tQQSQLFunctionCategorys
                    .Where(c => functionCategoryIds.Contains(c.FunctionCategoryId))
                    .Select(c => new GetFunctionCategoryModel { FunctionCategoryId = c.FunctionCategoryId, FunctionCategory = c.FunctionCategory })
                    .ToList();

                // Get usage information for views and queries
                var usedInViews = _dbContext.tQQSQLFunctionRelations
                    .Where(fr => fr.FunctionId == id && fr.SQLViewId.HasValue)
                    .Join(_dbContext.tQQSQLViews,
                        fr => fr.SQLViewId,
                        v => v.SQLViewId,
                        (fr, v) => new FunctionUsageModel
                        {
                            Id = v.SQLViewId,
                            Name = v.ViewName,
                            UsageType = Constants.View,
                            CreatedDate = v.DateCreated,
                            CreatedBy = v.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                // Joins relation rows to saved queries; Distinct collapses repeated references
                // from one query into a single entry, as the view list above does.
                var usedInQueries = _dbContext.tQQSQLFunctionRelations
                    .Where(fr => fr.FunctionId == id && fr.SQLExecId.HasValue)
                    .Join(_dbContext.tQQSQLExecs,
                        fr => fr.SQLExecId,
                        q => q.SQLExecId,
                        (fr, q) => new FunctionUsageModel
                        {
                            Id = q.SQLExecId,
                            Name = q.SQLName,
                            UsageType = Constants.Query,
                            CreatedDate = q.DateCreated,
                            CreatedBy = q.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                // FunctionName is always shown schema-qualified and double-quoted, whatever case
                // rule applied on import.
                var result = new GetImportedFunctionDetailModel
                {
                    FunctionId = function.FunctionId,
                    FunctionName = $"public.\"{function.FunctionName}\"",
                    IsActive = function.IsActive,
                    Categories = functionCategories,
                    FunctionContent = syntax.FunctionContent,
                    FunctionDescr = function.Description,
                    CreatedBy = function.CreatedBy,
                    ModifiedBy = function.ModifiedBy,
                    DateCreated = function.CreatedDate,
                    ModifiedDate = function.ModifiedDate,
                    FunctionArguments = functionArguments,
                    UsedInViews = usedInViews,
                    UsedInQueries = usedInQueries,
                    DatabaseId = functionScope?.DatabaseId,
                    DatabaseName = functionScope?.DatabaseName,
                    IsGlobalFunction = string.IsNullOrEmpty(function.SQLCatalog) && string.IsNullOrEmpty(function.SQLSchema),
                    SQLCatalog = function.SQLCatalog,
                    SQLSchema = function.SQLSchema
                };

                return result;
            }
        }

        /// <summary>
        /// Takes one of two paths. With a new script it requires the function to be unused,
        /// re-parses, renames for the target scope, drops the old function and runs the new one,
        /// restoring the old definition if that fails. Without a script it updates metadata and, if
        /// the scope changed, recreates the stored script under a name that fits the new scope.
        /// Both paths refresh parameters and return the full detail model.
        /// </summary>
        private UpdateImportedFunctionModel UpdateImportedFunctionPostgreSQL(ImportFunctionBindingModel model, string userId)
        {
            using (var _dbContext = _postgreSQLEQQDbContext.Create())
            {
                var user = _dbContext.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null) throw new Exception($"{Constants.User} Id is not found or inactive.");

                // The unfiltered list is used to check that the user may touch the existing
                // record; the narrowed call below only resolves the target database.
                var authorizedDatabases = ResolveFunctionScope(userId);
                var selectedDb = model.IsGlobalFunction
                    ? null
                    : ResolveFunctionScope(userId, model.UsingDatabaseId, true).FirstOrDefault(s => s.DatabaseId == model.UsingDatabaseId);

                if (!model.IsGlobalFunction && selectedDb == null)
                    throw new Exception($"{Constants.Database} Id is not found or inactive.");

                var function = _dbContext.tQQSQLFunctions
                    .Include(f => f.tQQSQLFunctionSyntaxs)
                    .Include(f => f.tQQSQLFunctionParameters)
                    .Include(f => f.tQQSQLFunctionCatTags)
                    .FirstOrDefault(a => a.FunctionId == model.FunctionId);

                if (function == null) 
                    throw new Exception($"{Constants.Function} is not found.");

                EnsureFunctionInScope(function, authorizedDatabases);

                var targetDatabaseName = model.IsGlobalFunction ? null : selectedDb.DatabaseName;
                var targetSchema = model.IsGlobalFunction ? null : selectedDb.Schema;

                // scopeChanged is true only when switching between global and database-specific.
                // Example: a global record updated with IsGlobalFunction false gives true; moving
                // between two databases gives false.
                bool currentIsGlobal = string.IsNullOrEmpty(function.SQLCatalog) && string.IsNullOrEmpty(function.SQLSchema);
                bool scopeChanged = currentIsGlobal != model.IsGlobalFunction;

                var mapped = _dbContext.tQQSQLFunctionRelations.Any(r => r.FunctionId == model.FunctionId);
                // Scope changes are blocked while any view or query references the function, since
                // the function's name would change under it.
                if (mapped && scopeChanged)
                    throw new Exception("Function is currently in use. Cannot change scope (global/database-specific) while function is in use.");

                // Check script modification
                var script = model.Data != null ? Utility.ReadTextFromBinary(model.Data) : string.Empty;

                // Clean script for saving to database to remove wrapper tags
                var cleanedScript = PostgreSQLFunctionParser.CleanScriptForStorage(script);
                cleanedScript = RemoveDropFunctionStatements(cleanedScript);
                cleanedScript = FormatSqlScript(cleanedScript);

                var result = new UpdateImportedFunctionModel();

                // Handle category updates
                var currentCategoryIds = function.tQQSQLFunctionCatTags.Select(c => c.FunctionCategoryId).ToList();
                // A null category list is treated as empty, so every existing tag is removed.
                var newCategoryIds = model.FunctionCategoryIds ?? new List<int>();

                // Add new categories
                var categoriesToAdd = newCategoryIds.Except(currentCategoryIds).ToList();
                // Set difference by id. Example: current [1, 2] and new [2, 3] add 3 here and
                // remove 1 below, leaving 2 untouched.
                foreach (var categoryId in categoriesToAdd)
                {
                    function.tQQSQLFunctionCatTags.Add(new tQQSQLFunctionCatTag
                    {
                        FunctionCategoryId = categoryId
                    });
                }

                // Remove categories that are no longer selected
                var categoriesToRemove = currentCategoryIds.Except(newCategoryIds).ToList();
                // Materialized before removal so the tag collection is not changed while it is
                // being enumerated.
                var catsToRemove = function.tQQSQLFunctionCatTags.Where(c => categoriesToRemove.Contains(c.FunctionCategoryId)).ToList();
                foreach (var cat in catsToRemove)
                {
                    _dbContext.tQQSQLFunctionCatTags.Remove(cat);
                }

                // Update function description
                function.Description = model.FunctionDescr;

                // Stays empty unless one of the branches below fills it; it is returned as
                // FunctionArguments.
                var functionArguments = new List<FunctionArgument>();

                // Handle script content updates
                if (!string.IsNullOrEmpty(cleanedScript))
                {
                    // Any script change is refused while the function is referenced, even if the
                    // scope is unchanged; the earlier check only covered scope changes.
                    bool mappedActually = _dbContext.tQQSQLFunctionRelations.Any(r => r.FunctionId == model.FunctionId);
                    if (mappedActually)
                        throw new Exception("Function is currently in use and cannot be updated");

                    if (!this.IsScalarFunctionPostgreSQL(cleanedScript))
                        throw new Exception($"Only support for scalar functions");

                    var functionParser = new PostgreSQLFunctionParser(cleanedScript);
                    functionParser.ParseFromScript();
                    if (functionParser.result.ErrorMsgs?.Any() == true)
                        throw new Exception(string.Join(";", functionParser.result.ErrorMsgs));

                    // Determine the function name to use
                    // Priority: user-specified name > extracted from script
                    var selectedFunctionName = !string.IsNullOrWhiteSpace(model.FunctionName) 
                        ? model.FunctionName 
                        : functionParser.result.TechnicalImportedFunctionName;

                    // The limit applies to the chosen name before a suffix is added, as it does on
                    // create.
                    if (selectedFunctionName.Length > 64)
                        throw new Exception("Technical name of this function exceeds limit length 64. Please shorten your function name.");

                    // Extract function name without schema prefix
                    var technicalNameInternal = Regex.Replace(selectedFunctionName, @"^\w+\.", "").Replace("\"", "");

                    // Construct the new database function name
                    string dbFunctionName = technicalNameInternal;
                    
                    // Add or strip the database suffix depending on the target scope
                    if (!model.IsGlobalFunction)
                    {
                        // The suffix is added only when the name does not already end with it,
                        // ignoring case. Example: "calctax_sales" with target database "Sales"
                        // already ends with "_Sales" ignoring case and stays as it is.
                        var dbSanitized = Regex.Replace(selectedDb.DatabaseName, @"[^\w]", "_");
                        var expectedSuffix = $"_{dbSanitized}";

                        if (!dbFunctionName.EndsWith(expectedSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Add the suffix
                            dbFunctionName = $"{dbFunctionName}{expectedSuffix}";
                        }
                    }
                    else
                    {
                        // Strip existing DB suffix if it was previously DB-specific
                        var oldDbSanitized = Regex.Replace(function.SQLCatalog ?? string.Empty, @"[^\w]", "_");
                        // When switching to global, the previous database's suffix is removed.
                        // Example: SQLCatalog "Sales" and name "calctax_sales" become "calctax".
                        // For a record that was already global, SQLCatalog is empty, so the
                        // expected suffix is a lone underscore and a trailing underscore is
                        // trimmed.
                        var expectedOldSuffix = $"_{oldDbSanitized}";
                        if (dbFunctionName.EndsWith(expectedOldSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            dbFunctionName = dbFunctionName.Substring(0, dbFunctionName.Length - expectedOldSuffix.Length);
                        }
                    }

                    // Apply same logic for PostgreSQL identifier case preservation
                    // Compare with existing functions using appropriate case
                    var functionNameForComparison = functionParser.result.HasQuotes
                        ? dbFunctionName
                        : dbFunctionName.ToLower();

                    // Duplicate check on the final name in the chosen case, leaving out the record
                    // being updated.
                    bool existFunction = _dbContext.tQQSQLFunctions.Any(a => a.FunctionName.Equals(functionNameForComparison) && a.FunctionId != model.FunctionId);
                    if (existFunction)
                        throw new Exception("This technical name already exists on either database or function management table.");

                    // Drop old function
                    _executor.ExecuteNonQuery($"DROP FUNCTION IF EXISTS \"{function.FunctionName}\";");

                    // Apply formatting and replace function name in script
                    if (!string.IsNullOrWhiteSpace(cleanedScript))
                    {
                        // The new name goes into the script before it runs, so the created
                        // function and the stored record share one name.
                        cleanedScript = ReplaceFunctionNameInScriptPostgreSQL(cleanedScript, functionNameForComparison, functionParser.result.HasQuotes);
                        cleanedScript = PostgreSQLFunctionParser.CleanScriptForStorage(cleanedScript);
                        cleanedScript = RemoveDropFunctionStatements(cleanedScript);
                        cleanedScript = FormatSqlScript(cleanedScript);

                        // Execute new function script
                        try
                        {
                            // The old function was dropped just above, so a failure here would
                            // leave the record pointing at nothing; the catch re-creates the
                            // previous definition before rethrowing.
                            _executor.ExecuteNonQuery(cleanedScript);
                        }
                        catch
                        {
                            // Re-create the previous definition so the stored record still points to an existing function
                            var previousSyntax = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "PostgreSQL");
                            if (previousSyntax != null && !string.IsNullOrWhiteSpace(previousSyntax.FunctionContent))
                            {
                                try
                                {
                                    // Failures while restoring are swallowed on purpose so the
                                    // bare throw below rethrows the new script's original
                                    // exception.
                                    _executor.ExecuteNonQuery(previousSyntax.FunctionContent);
                                }
                                catch
                                {
                                    // the new script's error is the one reported
                                }
                            }
                            throw;
                        }
                    }

                    // Update function entity
                    function.FunctionName = functionNameForComparison;
                    // Catalog and schema are set from the target only after the script ran, so a
                    // failed run leaves the record's scope unchanged.
                    function.SQLCatalog = targetDatabaseName;
                    function.SQLSchema = targetSchema;
                    var newSignature = this.BuildSignatureWithNewNamePostgreSQL(functionParser.result.FunctionSignature, functionNameForComparison, functionParser.result.HasQuotes);
                    function.WrapperTemplate = newSignature;
                    function.IsScalar = true;
                    function.Description = model.FunctionDescr;
                    function.DatabaseTypes = "PostgreSQL";
                    // IsActive is taken from the request on every script update, not only in the
                    // status endpoint.
                    function.IsActive = model.IsActive;
                    function.ModifiedDate = DateTime.Now;
                    function.ModifiedBy = user.UserName;

                    // Update syntax entity
                    var syntax = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "PostgreSQL");
                    syntax.DatabaseType = "PostgreSQL";
                    // Same template format as on create: "public." plus the signature with :name
                    // parameters replaced by numbered placeholders.
                    syntax.SyntaxTemplate = $"public.{ConvertParamsToPlaceholders(newSignature, functionParser.result.HasQuotes)}";
                    syntax.FunctionContent = cleanedScript;

                    // Update parameters
                    var existingParams = _dbContext.tQQSQLFunctionParameters.Where(p => p.FunctionId == function.FunctionId);
                    // Parameters are replaced wholesale from the new parse, so any earlier
                    // ParameterType or IsRequired values are reset to "Column" and true.
                    _dbContext.tQQSQLFunctionParameters.RemoveRange(existingParams);
                    var newParams = functionParser.result.FunctionArguments.Select((f, index) => new tQQSQLFunctionParameter
                    {
                        FunctionId = function.FunctionId,
                        ParameterName = f.ParameterName,
                        ParameterType = "Column",
                        DataType = f.DataType,
                        IsRequired = true,
                        ParameterOrder = f.ParameterOrder
                    }).ToList();
                    _dbContext.tQQSQLFunctionParameters.AddRange(newParams);

                    // One SaveChanges covers tag changes, the function, its syntax and the
                    // replaced parameters; the database function itself was already created above.
                    _dbContext.SaveChanges();

                    // Save cleaned parsed function to SQLObjects folder
                    var savedSQLObjectsFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                    // Same optional copy as on create; the script is known to be non-empty in this
                    // branch.
                    if (!string.IsNullOrEmpty(savedSQLObjectsFolderPath))
                    {
                        if (!System.IO.Directory.Exists(savedSQLObjectsFolderPath))
                        {
                            System.IO.Directory.CreateDirectory(savedSQLObjectsFolderPath);
                        }

                        string filePath = System.IO.Path.Combine(savedSQLObjectsFolderPath, String.Format("{0} {1}.sql", function.FunctionName, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")));
                        using (var fileStream = System.IO.File.Create(filePath))
                        {
                            var fileContent = PostgreSQLFunctionParser.CleanScriptForStorage(cleanedScript);
                            var encoding = new System.Text.UTF8Encoding(true);
                            var bytes = encoding.GetBytes(fileContent);
                            fileStream.Write(bytes, 0, bytes.Length);
                        }
                    }

                    functionArguments = functionParser.result.FunctionArguments;
                }
                else
                {
                    // Update function metadata even without syntax change
                    function.Description = model.FunctionDescr;
                    function.DatabaseTypes = "PostgreSQL";
                    function.IsActive = model.IsActive;
                    function.ModifiedDate = DateTime.Now;
                    function.ModifiedBy = user.UserName;

                    // Without a new script, a scope change still needs the database function
                    // renamed, so the stored script is re-parsed and re-run under the scoped name.
                    // If there is no stored script or it fails to parse, nothing in this block
                    // runs and the record keeps its old name and scope fields.
                    if (scopeChanged)
                    {
                        // Recreate the stored function under the name that matches the new scope
                        var currentSyntax = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "PostgreSQL");
                        if (currentSyntax != null && !string.IsNullOrEmpty(currentSyntax.FunctionContent))
                        {
                            var currentParser = new PostgreSQLFunctionParser(currentSyntax.FunctionContent);
                            currentParser.ParseFromScript();
                            if (currentParser.result.ErrorMsgs?.Any() != true)
                            {
                                var technicalName = currentParser.result.TechnicalImportedFunctionName;
                                var scopedName = technicalName;
                                if (!model.IsGlobalFunction)
                                {
                                    var dbSanitized = Regex.Replace(selectedDb.DatabaseName, @"[^\w]", "_");
                                    var expectedSuffix = $"_{dbSanitized}";
                                    // Same suffix rules as the script path: add the new database's
                                    // suffix when it is missing, or remove the old one when going
                                    // global.
                                    if (!technicalName.EndsWith(expectedSuffix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        scopedName = $"{technicalName}{expectedSuffix}";
                                    }
                                }
                                else
                                {
                                    var oldDbSanitized = Regex.Replace(function.SQLCatalog ?? string.Empty, @"[^\w]", "_");
                                    var expectedOldSuffix = $"_{oldDbSanitized}";
                                    if (technicalName.EndsWith(expectedOldSuffix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        scopedName = technicalName.Substring(0, technicalName.Length - expectedOldSuffix.Length);
                                    }
                                }

                                var scopedNameForComparison = currentParser.result.HasQuotes ? scopedName : scopedName.ToLower();
                                bool existScopedFunction = _dbContext.tQQSQLFunctions.Any(a => a.FunctionName.Equals(scopedNameForComparison) && a.FunctionId != model.FunctionId);
                                if (existScopedFunction)
                                    throw new Exception("This technical name already exists on either database or function management table.");

                                // This drop uses the schema-qualified quoted name, unlike the
                                // unqualified drops elsewhere in this class.
                                _executor.ExecuteNonQuery($"DROP FUNCTION IF EXISTS public.\"{function.FunctionName}\"");
                                // The renamed script is cleaned but not passed through DROP
                                // removal or formatting again before it runs and is stored.
                                var renamedScript = ReplaceFunctionNameInScriptPostgreSQL(currentSyntax.FunctionContent, scopedName, currentParser.result.HasQuotes);
                                renamedScript = PostgreSQLFunctionParser.CleanScriptForStorage(renamedScript);
                                _executor.ExecuteNonQuery(renamedScript);

                                function.FunctionName = scopedNameForComparison;
                                function.SQLCatalog = targetDatabaseName;
                                function.SQLSchema = targetSchema;
                                var renamedSignature = BuildSignatureWithNewNamePostgreSQL(currentParser.result.FunctionSignature, scopedName, currentParser.result.HasQuotes);
                                function.WrapperTemplate = renamedSignature;
                                currentSyntax.SyntaxTemplate = ConvertParamsToPlaceholders(renamedSignature, currentParser.result.HasQuotes);
                                currentSyntax.FunctionContent = renamedScript;
                            }
                        }
                    }
                    else
                    {
                        // Scope did not change between global and database-specific, so only the
                        // catalog and schema fields are reassigned; a move from one database to
                        // another lands here without renaming the function.
                        function.SQLCatalog = targetDatabaseName;
                        function.SQLSchema = targetSchema;
                    }

                    // Refresh parameters from the stored function content when it parses cleanly
                    var syntax = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "PostgreSQL");
                    // Parameters are rebuilt from the stored script only when it parses without
                    // errors; otherwise the existing rows are kept.
                    if (syntax != null && !string.IsNullOrEmpty(syntax.FunctionContent))
                    {
                        var functionParser = new PostgreSQLFunctionParser(syntax.FunctionContent);
                        functionParser.ParseFromScript();
                        if (functionParser.result.ErrorMsgs?.Any() != true)
                        {
                            var existingParams = _dbContext.tQQSQLFunctionParameters.Where(p => p.FunctionId == function.FunctionId);
                            _dbContext.tQQSQLFunctionParameters.RemoveRange(existingParams);
                            var newParams = functionParser.result.FunctionArguments.Select((f, index) => new tQQSQLFunctionParameter
                            {
                                FunctionId = function.FunctionId,
                                ParameterName = f.ParameterName,
                                ParameterType = "Column",
                                DataType = f.DataType,
                                IsRequired = true,
                                ParameterOrder = f.ParameterOrder
                            }).ToList();
                            _dbContext.tQQSQLFunctionParameters.AddRange(newParams);
                        }
                    }

                    // Saves the metadata, any rename and the refreshed parameters together.
                    _dbContext.SaveChanges();

                    // Get function arguments from the stored definition and apply saved parameter settings
                    var savedSyntax = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "PostgreSQL");
                    // Arguments for the response come from the stored script, with ParameterType
                    // and IsRequired copied from the parameter rows matched by name.
                    if (savedSyntax != null && !string.IsNullOrEmpty(savedSyntax.FunctionContent))
                    {
                        var functionParser = new PostgreSQLFunctionParser(savedSyntax.FunctionContent);
                        functionParser.ParseFromScript();
                        functionArguments = functionParser.result.FunctionArguments;
                        foreach (var arg in functionArguments)
                        {
                            var param = function.tQQSQLFunctionParameters.FirstOrDefault(p => p.ParameterName == arg.ParameterName);
                            if (param != null)
                            {
                                arg.ParameterType = param.ParameterType;
                                arg.IsRequired = param.IsRequired;
                            }
                        }
                    }
                }

                // Get updated categories for response
                var updatedCategories = _dbContext.tQQSQLFunctionCategorys
                    .Where(c => newCategoryIds.Contains(c.FunctionCategoryId))
                    .Select(c => new GetFunctionCategoryModel { FunctionCategoryId = c.FunctionCategoryId, FunctionCategory = c.FunctionCategory })
                    .ToList();

                // Read after saving so the response reflects any rename carried out above.
                var updatedSyntax = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "PostgreSQL");

                // Usage lists are rebuilt after the update in the same way as the detail view, so
                // the client gets the full detail in one response.
                var updatedUsedInViews = _dbContext.tQQSQLFunctionRelations
                    .Where(fr => fr.FunctionId == function.FunctionId && fr.SQLViewId.HasValue)
                    .Join(_dbContext.tQQSQLViews,
                        fr => fr.SQLViewId,
                        v => v.SQLViewId,
                        (fr, v) => new FunctionUsageModel
                        {
                            Id = v.SQLViewId,
                            Name = v.ViewName,
                            UsageType = Constants.View,
                            CreatedDate = v.DateCreated,
                            CreatedBy = v.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                var updatedUsedInQueries = _dbContext.tQQSQLFunctionRelations
                    .Where(fr => fr.FunctionId == function.FunctionId && fr.SQLExecId.HasValue)
                    .Join(_dbContext.tQQSQLExecs,
                        fr => fr.SQLExecId,
                        q => q.SQLExecId,
                        (fr, q) => new FunctionUsageModel
                        {
                            Id = q.SQLExecId,
                            Name = q.SQLName,
                            UsageType = Constants.Query,
                            CreatedDate = q.DateCreated,
                            CreatedBy = q.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                // IsSuccess is true whenever this point is reached; every failure above is
                // reported by an exception instead.
                result.IsSuccess = true;
                result.FunctionContent = updatedSyntax?.FunctionContent;
                result.FunctionId = function.FunctionId;
                result.FunctionName = $"public.\"{function.FunctionName}\"";
                result.Categories = updatedCategories;
                result.IsActive = function.IsActive;
                result.FunctionDescr = function.Description;
                result.CreatedBy = function.CreatedBy;
                result.ModifiedBy = function.ModifiedBy;
                result.DateCreated = function.CreatedDate;
                result.ModifiedDate = function.ModifiedDate;
                result.FunctionArguments = functionArguments;
                result.UsedInViews = updatedUsedInViews;
                result.UsedInQueries = updatedUsedInQueries;

                return result;
            }
        }

        /// <summary>
        /// Returns the existing category when one with exactly the same name is found, so repeated
        /// calls with one name do not create duplicates; bulk import relies on this for its default
        /// category. The name is stored as given, without trimming.
        /// </summary>
        private CreateFunctionCategoryResponse AddFunctionCategoryPostgreSQL(CreateFunctionCategoryRequest model)
        {
            using (var _dbContext = _postgreSQLEQQDbContext.Create())
            {
                // A null request and a blank name are rejected before any query runs.
                if (model == null || string.IsNullOrWhiteSpace(model.FunctionCategory))
                    throw new InvalidOperationException("Category name is required");

                // Check if category with same name already exists
                var existingCategory = _dbContext.tQQSQLFunctionCategorys
                    .FirstOrDefault(c => c.FunctionCategory == model.FunctionCategory);

                if (existingCategory != null)
                {
                    return new CreateFunctionCategoryResponse
                    {
                        FunctionCategoryId = existingCategory.FunctionCategoryId,
                        FunctionCategory = existingCategory.FunctionCategory
                    };
                }

                var newCategory = new tQQSQLFunctionCategory
                {
                    FunctionCategory = model.FunctionCategory,
                    CreatedDate = DateTime.Now
                };

                _dbContext.tQQSQLFunctionCategorys.Add(newCategory);
                _dbContext.SaveChanges();

                var result = new CreateFunctionCategoryResponse
                {
                    FunctionCategoryId = newCategory.FunctionCategoryId,
                    FunctionCategory = newCategory.FunctionCategory
                };

                return result;
            }
        }

        /// <summary>
        /// Only IsActive changes. The scope is checked against all authorized databases, and any
        /// view or query reference blocks the change.
        /// </summary>
        private bool UpdateFunctionStatusPostgreSQL(ImportFunctionBindingModel model, string userId)
        {
            using (var _dbContext = _postgreSQLEQQDbContext.Create())
            {
                var function = _dbContext.tQQSQLFunctions.FirstOrDefault(f => f.FunctionId == model.FunctionId);
                if (function == null) 
                    throw new Exception($"{Constants.Function} is not found.");

                var authorizedDatabases = ResolveFunctionScope(userId);
                EnsureFunctionInScope(function, authorizedDatabases);
                
                var mapped = _dbContext.tQQSQLFunctionRelations.Any(r => r.FunctionId == model.FunctionId);
                if (mapped) 
                    throw new Exception("Function is currently in use and cannot be updated");

                function.IsActive = model.IsActive;
                // Returns false when nothing was written, for example when IsActive already had
                // the requested value and no row changed.
                return _dbContext.SaveChanges() > 0;
            }
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Checks each dot-separated segment against public instance properties, ignoring case, and
        /// rebuilds the path with the real property names. Example: "functionname" with "DESC"
        /// gives "FunctionName desc". An empty field name yields one empty segment, finds no
        /// property and throws.
        /// </summary>
        private static string BuildOrderingClause(Type entityType, string fieldName, string direction)
        {
            var segments = (fieldName ?? string.Empty).Trim().Split('.');
            var resolved = new List<string>();
            var currentType = entityType;
            foreach (var segment in segments)
            {
                var property = currentType.GetProperty(segment.Trim(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (property == null)
                    throw new Exception($"Invalid order field '{fieldName}'.");
                resolved.Add(property.Name);
                // Moving to the property's type lets a nested path such as a navigation property
                // followed by one of its fields resolve step by step.
                currentType = property.PropertyType;
            }

            var dir = (direction ?? string.Empty).Trim().ToLower();
            // No direction leaves the path alone, which Dynamic LINQ sorts in ascending order.
            if (dir.Length == 0)
                return string.Join(".", resolved);
            // Only these four words are accepted, after trimming and lowercasing; anything else
            // throws instead of reaching the query.
            if (dir != "asc" && dir != "desc" && dir != "ascending" && dir != "descending")
                throw new Exception($"Invalid order type '{direction}'.");
            return string.Join(".", resolved) + " " + dir;
        }

        /// <summary>
        /// A text check, not a parse: the script counts as scalar when "returns" is followed by
        /// whitespace and one of the listed type names. Example: "RETURNS numeric(10,2)" matches;
        /// "RETURNS TABLE (...)" and "RETURNS SETOF integer" do not. With no word boundary after
        /// the type, "returns character varying" matches through "char".
        /// </summary>
        private bool IsScalarFunctionPostgreSQL(string script)
        {
            // An empty or missing script is never scalar, which is how an upload without a file is
            // rejected.
            if (string.IsNullOrWhiteSpace(script)) return false;

            // Simple heuristic: check if the function returns a scalar value
            var normalizedScript = script.ToLower();
            
            // Look for common scalar return patterns
            var scalarReturnPatterns = new[]
            {
                @"returns\s+(smallint|integer|int4|bigint|int8|decimal|numeric|real|float4|double\s+precision|float8|serial|bigserial|char|varchar|text|citext|uuid|date|time|timetz|timestamp|timestamptz|interval|boolean|bool|json|jsonb|bytea)",
            };

            foreach (var pattern in scalarReturnPatterns)
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(normalizedScript, pattern, System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace))
                    return true;
            }

            return false;
        }

        private string RemoveDropFunctionStatements(string script)
        {
            if (string.IsNullOrWhiteSpace(script)) return script;

            // Remove any DROP FUNCTION statements from the script
            var pattern = @"(?im)^\s*DROP\s+FUNCTION\b[\s\S]*?;\s*\r?\n?";
            // Multiline and case-insensitive: each DROP FUNCTION that starts a line is removed up
            // to the next semicolon, along with the whitespace after it. The lazy match can span
            // lines, so a DROP with no semicolon of its own takes everything up to the next
            // semicolon in the script.
            return System.Text.RegularExpressions.Regex.Replace(script, pattern, String.Empty);
        }

        private string FormatSqlScript(string script)
        {
            if (string.IsNullOrWhiteSpace(script)) return script;
            // Three or more line breaks become one blank line; since blank lines are skipped
            // below, none remain in the output outside string literals.
            var formatted = Regex.Replace(script, @"(\r?\n){3,}", "\r\n\r\n");
            var lines = formatted.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var builder = new System.Text.StringBuilder();
            int indent = 0;
            bool inLiteral = false;

            foreach (var rawLine in lines)
            {
                // Inside a literal, the line is copied as is; only the quote state is updated,
                // starting from "inside a string".
                if (inLiteral)
                {
                    builder.AppendLine(rawLine);
                    inLiteral = EndsInsideLiteral(rawLine, true);
                    continue;
                }

                var endsInLiteral = EndsInsideLiteral(rawLine, false);
                // When a line opens a literal that carries on to the next line, only the leading
                // whitespace is trimmed, so trailing spaces inside the string are kept.
                var trimmed = endsInLiteral ? rawLine.TrimStart() : rawLine.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                // Comment lines are re-indented but never uppercased or counted for BEGIN and END.
                var isComment = trimmed.StartsWith("--") || trimmed.StartsWith("/*");
                if (!isComment)
                {
                    // Quoted strings and double-quoted identifiers are matched first and returned
                    // unchanged, so only bare keywords in group 1 are uppercased. Example: "select
                    // 'begin' from t" becomes "SELECT 'begin' FROM t". Dollar-quoted bodies are
                    // not treated as literals, so keywords inside the function body are uppercased
                    // as well.
                    trimmed = Regex.Replace(trimmed, @"'(?:[^']|'')*'?|""[^""]*""?|\b(CREATE|OR|REPLACE|FUNCTION|RETURNS|LANGUAGE|PLPGSQL|IMMUTABLE|STABLE|VOLATILE|STRICT|SECURITY|DEFINER|INVOKER|AS|BEGIN|END|RETURN|DECLARE|IF|THEN|ELSE|ELSIF|WHILE|LOOP|FOR|FOREACH|CASE|WHEN|SELECT|FROM|WHERE|AND|OR|JOIN|LEFT|RIGHT|INNER|OUTER|FULL|ON|GROUP|ORDER|BY|HAVING|SMALLINT|INTEGER|BIGINT|DECIMAL|NUMERIC|REAL|FLOAT|DOUBLE|PRECISION|SERIAL|BIGSERIAL|CHAR|VARCHAR|TEXT|CITEXT|UUID|DATE|TIME|TIMESTAMP|INTERVAL|BOOLEAN|BOOL|JSON|JSONB|BYTEA)\b", m => m.Groups[1].Success ? m.Value.ToUpper() : m.Value, RegexOptions.IgnoreCase);
                }

                // Any line starting with END, including END IF and END LOOP, steps the indent back
                // before it is written, never below zero; only BEGIN steps it forward, after the
                // line is written.
                if (!isComment && Regex.IsMatch(trimmed, @"^\s*\bEND\b", RegexOptions.IgnoreCase))
                {
                    indent = Math.Max(0, indent - 1);
                }

                builder.AppendLine(new string(' ', indent * 4) + trimmed);

                if (!isComment && Regex.IsMatch(trimmed, @"\bBEGIN\b", RegexOptions.IgnoreCase))
                {
                    indent++;
                }

                inLiteral = endsInLiteral;
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Walks one line and reports whether it ends inside a single-quoted string, starting from
        /// inString. Double-quoted identifiers are skipped, and "--" outside quotes ends the scan.
        /// Example: "x := 'abc" returns true; "'it''s'" returns false, because the doubled quote
        /// closes and reopens the string.
        /// </summary>
        private static bool EndsInsideLiteral(string line, bool inString)
        {
            bool inIdent = false;
            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (inString) { if (c == '\'') inString = false; continue; }
                if (inIdent) { if (c == '"') inIdent = false; continue; }
                if (c == '\'') inString = true;
                else if (c == '"') inIdent = true;
                else if (c == '-' && i + 1 < line.Length && line[i + 1] == '-') break;
            }
            return inString;
        }

        /// <summary>
        /// Reads header comments above CREATE FUNCTION and returns "description | Author: name |
        /// Created: date", leaving out the empty parts. Example: lines "-- Description: Computes
        /// tax" and "-- Author: A" give "Computes tax | Author: A". Returns null when none are
        /// found; block comments are ignored.
        /// </summary>
        private string ExtractDescriptionFromScript(string script)
        {
            if (string.IsNullOrWhiteSpace(script)) return null;

            // Split into lines to handle multi-line comments
            var lines = script.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var descriptionBuilder = new System.Text.StringBuilder();
            string authorName = null;
            string createDate = null;

            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();

                // Stop when we reach the CREATE FUNCTION statement
                if (Regex.IsMatch(trimmedLine, @"^\s*CREATE\s+(OR\s+REPLACE\s+)?FUNCTION", RegexOptions.IgnoreCase))
                {
                    // Only the header is read; comments inside the function body never contribute.
                    break;
                }

                // Skip separator lines made only of equals signs
                if (Regex.IsMatch(trimmedLine, @"^--\s*=+\s*$"))
                {
                    // Separator lines made of equals signs are skipped so they do not become
                    // description text.
                    continue;
                }

                // Extract Author
                var authorMatch = Regex.Match(trimmedLine, @"^--\s*Author\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                // Author and create date are taken from their labelled lines; a later occurrence
                // replaces an earlier one.
                if (authorMatch.Success)
                {
                    authorName = authorMatch.Groups[1].Value.Trim();
                    continue;
                }

                // Extract Create date
                var dateMatch = Regex.Match(trimmedLine, @"^--\s*Create\s+date\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (dateMatch.Success)
                {
                    createDate = dateMatch.Groups[1].Value.Trim();
                    continue;
                }

                // Extract Description lines
                var descMatch = Regex.Match(trimmedLine, @"^--\s*Description\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                // Each "Description:" line starts or extends the description; several such lines
                // are joined with line breaks.
                if (descMatch.Success)
                {
                    descriptionBuilder.AppendLine(descMatch.Groups[1].Value.Trim());
                    continue;
                }

                // Capture other continuation comment lines after the "Description:" marker
                // but only if we've already found a Description (to avoid capturing generic comments)
                if (descriptionBuilder.Length > 0 && trimmedLine.StartsWith("--"))
                {
                    // Once a description exists, any other "--" line before CREATE is appended as
                    // continuation text, including lines that come after the Author or Create date
                    // markers.
                    var continuationText = trimmedLine.Substring(2).Trim();
                    if (!string.IsNullOrEmpty(continuationText))
                    {
                        descriptionBuilder.AppendLine(continuationText);
                    }
                }
            }

            // Build the final description combining description, author, and date
            var descriptions = new System.Text.StringBuilder();

            if (descriptionBuilder.Length > 0)
            {
                descriptions.Append(descriptionBuilder.ToString().Trim());
            }

            if (!string.IsNullOrEmpty(authorName))
            {
                if (descriptions.Length > 0) descriptions.Append(" | ");
                descriptions.Append($"Author: {authorName}");
            }

            if (!string.IsNullOrEmpty(createDate))
            {
                if (descriptions.Length > 0) descriptions.Append(" | ");
                descriptions.Append($"Created: {createDate}");
            }

            return descriptions.Length > 0 ? descriptions.ToString() : null;
        }

        /// <summary>
        /// Replaces only the first CREATE [OR REPLACE] FUNCTION name, dropping any schema prefix.
        /// Example: "CREATE OR REPLACE FUNCTION analytics.CalcTax(" with "calctax_sales" and no
        /// quotes becomes "CREATE OR REPLACE FUNCTION calctax_sales(". Names with characters
        /// outside letters, digits and underscore are only partly matched.
        /// </summary>
        private string ReplaceFunctionNameInScriptPostgreSQL(string script, string newFunctionName, bool hasQuotes)
        {
            if (string.IsNullOrWhiteSpace(script) || string.IsNullOrWhiteSpace(newFunctionName)) return script;

            // Replace function name in CREATE FUNCTION statement
            var functionPattern = new Regex(@"(?is)\b(CREATE\s+(?:OR\s+REPLACE\s+)?FUNCTION)\s+(?:""?[A-Za-z0-9_]+""?\.)?(""?[A-Za-z0-9_]+""?)");
            var result = functionPattern.Replace(script, m =>
            {
                var prefix = m.Groups[1].Value;
                string normalizedName;
                // A quoted name is wrapped in double quotes unless it already has them, which
                // preserves its case; an unquoted name is lowercased to match how PostgreSQL folds
                // it.
                if (hasQuotes)
                {
                    // If user provided quotes, preserve exactly as provided
                    normalizedName = (newFunctionName.StartsWith("\"") && newFunctionName.EndsWith("\""))
                        ? newFunctionName
                        : $"\"{newFunctionName}\"";
                }
                else
                {
                    // If no quotes, PostgreSQL will lowercase, so we match that
                    normalizedName = newFunctionName.ToLower();
                }
                return $"{prefix} {normalizedName}";
            }, 1);

            return result;
        }

        /// <summary>
        /// Keeps everything from the first "(" of the signature and puts the new name in front.
        /// Example: "analytics.CalcTax(:amount numeric)" with "calctax_sales" unquoted gives
        /// "calctax_sales(:amount numeric)". With no "(" or one at position 0, only the formatted
        /// name is returned.
        /// </summary>
        private string BuildSignatureWithNewNamePostgreSQL(string originalSignature, string newFunctionName, bool hasQuotes)
        {
            if (string.IsNullOrWhiteSpace(originalSignature) || string.IsNullOrWhiteSpace(newFunctionName)) return originalSignature;

            var idx = originalSignature.IndexOf('(');
            if (idx <= 0)
            {
                if (hasQuotes)
                {
                    // If user provided quotes, preserve exactly as provided
                    return (newFunctionName.StartsWith("\"") && newFunctionName.EndsWith("\""))
                        ? newFunctionName
                        : $"\"{newFunctionName}\"";
                }
                else
                {
                    // If no quotes, PostgreSQL will lowercase, so we match that
                    return newFunctionName.ToLower();
                }
            }

            var suffix = originalSignature.Substring(idx);
            var normalizedName = hasQuotes
                ? ((newFunctionName.StartsWith("\"") && newFunctionName.EndsWith("\"")) ? newFunctionName : $"\"{newFunctionName}\"")
                : newFunctionName.ToLower();
            return $"{normalizedName}{suffix}";
        }

        /// <summary>
        /// When the flag is set, bare identifiers starting with fQQ, case-insensitively, are
        /// wrapped in double quotes. Then each ":word" becomes a numbered placeholder from left to
        /// right. Example: "calc(:a, :b)" becomes "calc({0}, {1})".
        /// </summary>
        private string ConvertParamsToPlaceholders(string sql, bool hasBacktick)
        {
            if (string.IsNullOrWhiteSpace(sql)) return sql;
            
            // Wrap fQQ function names with double-quotes when the name was quoted
            if (hasBacktick)
            {
                sql = Regex.Replace(sql, @"(?<!\"")(\bfQQ\w+\b)(?!\"")", m => $"\"{m.Value}\"", RegexOptions.IgnoreCase);
            }

            // PostgreSQL parameter placeholder format - use numbered parameters
            var index = 0;
            // The counter is captured by the lambda and increases with each match, so numbering
            // follows the order in which parameters appear.
            return Regex.Replace(sql, @":\w+", m => "{" + index++ + "}");
        }
        #endregion


        /// <summary>
        /// Checks View level, loads the function, enforces scope against all authorized databases,
        /// then lists distinct views and queries that reference it. TotalUsageCount is the sum of
        /// the two lists after Distinct.
        /// </summary>
        public override FunctionUsageResponseModel GetFunctionUsage(int functionId, string userId)
        {
            using (var _dbContext = _postgreSQLEQQDbContext.Create())
            {
                EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel.View, userId);

                var function = _dbContext.tQQSQLFunctions.FirstOrDefault(f => f.FunctionId == functionId);
                if (function == null)
                    throw new Exception($"{Constants.Function} is not found.");

                var authorizedDatabases = ResolveFunctionScope(userId);
                EnsureFunctionInScope(function, authorizedDatabases);
                var functionScope = ResolveFunctionDatabaseScope(function, authorizedDatabases);

                var usedInViews = _dbContext.tQQSQLFunctionRelations
                    .Where(fr => fr.FunctionId == functionId && fr.SQLViewId.HasValue)
                    .Join(_dbContext.tQQSQLViews,
                        fr => fr.SQLViewId,
                        v => v.SQLViewId,
                        (fr, v) => new FunctionUsageModel
                        {
                            Id = v.SQLViewId,
                            Name = v.ViewName,
                            UsageType = Constants.View,
                            CreatedDate = v.DateCreated,
                            CreatedBy = v.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                var usedInQueries = _dbContext.tQQSQLFunctionRelations
                    .Where(fr => fr.FunctionId == functionId && fr.SQLExecId.HasValue)
                    .Join(_dbContext.tQQSQLExecs,
                        fr => fr.SQLExecId,
                        q => q.SQLExecId,
                        (fr, q) => new FunctionUsageModel
                        {
                            Id = q.SQLExecId,
                            Name = q.SQLName,
                            UsageType = Constants.Query,
                            CreatedDate = q.DateCreated,
                            CreatedBy = q.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                var result = new FunctionUsageResponseModel
                {
                    FunctionId = functionId,
                    FunctionName = $"public.\"{function.FunctionName}\"",
                    DatabaseId = functionScope?.DatabaseId,
                    DatabaseName = functionScope?.DatabaseName,
                    UsedInViews = usedInViews,
                    UsedInQueries = usedInQueries,
                    TotalUsageCount = usedInViews.Count + usedInQueries.Count
                };

                return result;
            }
        }

        /// <summary>
        /// Missing functions and functions still in use give a response with IsSuccess false
        /// instead of an exception; a function outside the user's scope still throws from
        /// EnsureFunctionInScope.
        /// </summary>
        public override DeleteFunctionResponseModel DeleteImportedFunction(int functionId, string userId)
        {
            using (var _dbContext = _postgreSQLEQQDbContext.Create())
            {
                EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel.Use, userId);

                var function = _dbContext.tQQSQLFunctions.FirstOrDefault(f => f.FunctionId == functionId);
                if (function == null)
                {
                    return new DeleteFunctionResponseModel
                    {
                        IsSuccess = false,
                        Message = "Function not found",
                        CanDelete = false,
                        UsageCount = 0
                    };
                }

                var authorizedDatabases = ResolveFunctionScope(userId);
                EnsureFunctionInScope(function, authorizedDatabases);

                // Counts relation rows, so one view that references the function twice counts
                // twice in the message.
                var usageCount = _dbContext.tQQSQLFunctionRelations.Count(fr => fr.FunctionId == functionId);
                if (usageCount > 0)
                {
                    return new DeleteFunctionResponseModel
                    {
                        IsSuccess = false,
                        Message = $"Cannot delete function. It is being used in {usageCount} view(s) or query(ies).",
                        CanDelete = false,
                        UsageCount = usageCount
                    };
                }

                // The database function is dropped first, then the tags, parameters and record are
                // removed in one SaveChanges. Any exception in this block becomes a failure
                // response with CanDelete true.
                try
                {
                    // Drop the function from the database
                    _executor.ExecuteNonQuery($@"DROP FUNCTION IF EXISTS ""{function.FunctionName}"";");

                    // Remove the function record
                    var functionCatTags = _dbContext.tQQSQLFunctionCatTags.Where(fc => fc.FunctionId == functionId);
                    _dbContext.tQQSQLFunctionCatTags.RemoveRange(functionCatTags);

                    var functionParams = _dbContext.tQQSQLFunctionParameters.Where(fa => fa.FunctionId == functionId);
                    _dbContext.tQQSQLFunctionParameters.RemoveRange(functionParams);

                    _dbContext.tQQSQLFunctions.Remove(function);
                    var result = _dbContext.SaveChanges();

                    return new DeleteFunctionResponseModel
                    {
                        IsSuccess = result > 0,
                        Message = result > 0 ? "Function deleted successfully" : "Failed to delete function",
                        CanDelete = true,
                        UsageCount = 0
                    };
                }
                catch (Exception ex)
                {
                    return new DeleteFunctionResponseModel
                    {
                        IsSuccess = false,
                        Message = $"Error deleting function: {ex.Message}",
                        CanDelete = true,
                        UsageCount = 0
                    };
                }
            }
        }

        /// <summary>
        /// Lists the functions in the current database's public schema, leaving out trigger
        /// functions and aggregates, adds each one's IN parameters, and removes names that are
        /// already imported. A supplied DatabaseId is only checked for authorization; it does not
        /// filter the scan.
        /// </summary>
        public override ScanExistingFunctionsResponseModel ScanExistingFunctions(CommonPELRIMEXRequestModel model, string userId)
        {
            using (var _dbContext = _postgreSQLEQQDbContext.Create())
            {
                EnsureManageFunctionPermission(Helpers.Constants.PELRIMEXPermissionLevel.View, userId);
                if (model != null && model.DatabaseId > 0)
                {
                    ResolveFunctionScope(userId, model.DatabaseId, true);
                }

                // Query PostgreSQL database for all functions in the public schema
                var sql = $@"
                    SELECT 
                        n.nspname AS ""Schema"",
                        p.proname AS FunctionName,
                        current_database() AS Catalog,
                        pg_get_functiondef(p.oid) AS Definition,
                        pg_get_function_result(p.oid) AS ReturnType,
                        p.pronargs AS ParameterCount
                    FROM pg_proc p
                    INNER JOIN pg_namespace n ON p.pronamespace = n.oid
                    WHERE n.nspname = 'public'
                    AND p.prorettype <> 'pg_catalog.trigger'::regtype
                    AND NOT EXISTS (
                        SELECT 1 FROM pg_aggregate a WHERE a.aggfnoid = p.oid
                    )
                    ORDER BY p.proname";

                var result = new List<ScannedFunctionModel>();

                // Functions that are already imported
                var alreadyImportedNames = _dbContext.tQQSQLFunctions.Select(f => f.FunctionName.ToLower()).ToList();

                // The connection is opened only if it was closed, and the finally block closes it
                // only in that case, returning it to the state it was found in.
                using (var connection = _dbContext.Database.Connection)
                {
                    var connectionState = connection.State;
                    if (connectionState != System.Data.ConnectionState.Open)
                        connection.Open();

                    try
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = sql;

                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var functionName = reader["FunctionName"].ToString();
                                    var definition = reader["Definition"].ToString();

                                    result.Add(new ScannedFunctionModel
                                    {
                                        FunctionName = functionName,
                                        Schema = reader["Schema"].ToString(),
                                        Catalog = reader["Catalog"].ToString(),
                                        ParameterCount = Convert.ToInt32(reader["ParameterCount"]),
                                        ReturnType = reader["ReturnType"].ToString(),
                                        Definition = definition,
                                        Parameters = new List<FunctionArgument>(),
                                        IsSelected = true, // Default all to selected
                                        IsGlobalScope = true
                                    });
                                }
                            }
                        }

                        // Now fetch parameters for each function
                        foreach (var func in result)
                        {
                            // Builds readable type text from information_schema: array types use
                            // udt_name plus "[]", character types get their length, and numeric
                            // types get precision and scale, for example "numeric(10,2)". It
                            // matches on routine name only, so overloads sharing a name all add
                            // their IN parameters to the same list.
                            var paramSql = $@"
                                SELECT 
                                    p.parameter_name AS ParameterName,
                                    CASE 
                                        WHEN p.data_type = 'ARRAY' THEN p.udt_name || '[]'
                                        WHEN p.character_maximum_length IS NOT NULL THEN p.data_type || '(' || p.character_maximum_length || ')'
                                        WHEN p.numeric_precision IS NOT NULL AND p.numeric_scale IS NOT NULL THEN p.data_type || '(' || p.numeric_precision || ',' || p.numeric_scale || ')'
                                        WHEN p.numeric_precision IS NOT NULL THEN p.data_type || '(' || p.numeric_precision || ')'
                                        ELSE p.data_type
                                    END AS DataType
                                FROM information_schema.parameters p
                                INNER JOIN information_schema.routines r ON p.specific_name = r.specific_name
                                WHERE r.routine_name = :functionName
                                AND r.routine_schema = 'public'
                                AND p.parameter_mode = 'IN'
                                ORDER BY p.ordinal_position";

                            using (var paramCommand = connection.CreateCommand())
                            {
                                paramCommand.CommandText = paramSql;
                                var paramFunctionName = paramCommand.CreateParameter();
                                paramFunctionName.ParameterName = "functionName";
                                paramFunctionName.Value = func.FunctionName;
                                paramCommand.Parameters.Add(paramFunctionName);

                                // A failed parameter lookup leaves that function's parameter list
                                // empty or partial; the scan continues with the next function.
                                try
                                {
                                    using (var paramReader = paramCommand.ExecuteReader())
                                    {
                                        while (paramReader.Read())
                                        {
                                            var paramName = paramReader["ParameterName"]?.ToString();
                                            var paramType = paramReader["DataType"]?.ToString();
                                            // Unnamed parameters are skipped, since parameters are
                                            // matched by name elsewhere.
                                            if (!string.IsNullOrWhiteSpace(paramName) && !string.IsNullOrWhiteSpace(paramType))
                                            {
                                                func.Parameters.Add(new FunctionArgument
                                                {
                                                    ParameterName = paramName,
                                                    DataType = paramType
                                                });
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    // Silently skip parameter enrichment failures for individual functions
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (connectionState != System.Data.ConnectionState.Open)
                            connection.Close();
                    }
                }

                // Already imported names are compared in lowercase against the raw pg_proc names.
                // Database-scoped imports are stored with a suffix, so the originals they came
                // from still appear in the scan.
                var toImport = result.Where(f => !alreadyImportedNames.Contains(f.FunctionName.ToLower())).ToList();
                var alreadyImportedCount = result.Count - toImport.Count;

                var response = new ScanExistingFunctionsResponseModel
                {
                    DiscoveredFunctions = toImport,
                    TotalDiscovered = result.Count,
                    AlreadyImported = alreadyImportedCount
                };

                return response;
            }
        }

        /// <summary>
        /// Makes sure a "General" category exists, then sends each function through the public
        /// CreateImportedFunction (which checks Use level) with executeScript false. Each failure
        /// is counted with its message and the loop carries on, so one bad function does not stop
        /// the rest.
        /// </summary>
        public override BulkImportFunctionsResponseModel BulkImportExistingFunctions(BulkImportFunctionsRequest request, string userId)
        {
            var response = new BulkImportFunctionsResponseModel
            {
                SuccessCount = 0,
                FailedCount = 0,
                FailedFunctions = new List<string>(),
                ErrorMessages = new List<string>()
            };

            if (request?.Functions == null || !request.Functions.Any())
            {
                response.ErrorMessages.Add("No functions provided for import");
                return response;
            }

            // AddFunctionCategoryPostgreSQL returns the existing "General" row when present, so
            // every batch tags its imports with the same category id.
            var defaultCategory = new CreateFunctionCategoryRequest { FunctionCategory = "General" };
            var categoryResult = AddFunctionCategoryPostgreSQL(defaultCategory);
            var defaultCategoryId = categoryResult.FunctionCategoryId;

            foreach (var function in request.Functions)
            {
                try
                {
                    // Create import function binding model matching CreateImportedFunctionModel structure
                    byte[] scriptBytes = string.IsNullOrWhiteSpace(function.FunctionContent)
                        ? null
                        : System.Text.Encoding.UTF8.GetBytes(function.FunctionContent);

                    // A missing UsingDatabaseId becomes 0. Empty content leaves Data null, which
                    // gives an empty script that fails the scalar check and is recorded as a
                    // failure with that message.
                    var importModel = new ImportFunctionBindingModel
                    {
                        FunctionName = function.FunctionName,
                        FunctionDescr = function.FunctionDescr ?? $"Imported from database: {function.FunctionName}",
                        IsGlobalFunction = function.IsGlobalFunction,
                        UsingDatabaseId = function.UsingDatabaseId ?? 0,
                        Data = scriptBytes,
                        FunctionParamInfos = function.FunctionArguments?.Select(arg => new FunctionParamImportedBindingModel
                        {
                            ParamName = arg.ParameterName,
                            ParameterType = arg.DataType,
                            IsRequired = arg.IsRequired
                        }).ToList(),
                        FunctionCategoryIds = new List<int> { defaultCategoryId }
                    };

                    var result = CreateImportedFunction(importModel, userId, false);

                    // A positive generated id counts as success; anything else is recorded as a
                    // failure with a generic message.
                    if (result != null && result.FunctionId > 0)
                    {
                        response.SuccessCount++;
                    }
                    else
                    {
                        response.FailedCount++;
                        response.FailedFunctions.Add(function.FunctionName);
                        response.ErrorMessages.Add($"{function.FunctionName}: Failed to create function");
                    }
                }
                catch (Exception ex)
                {
                    response.FailedCount++;
                    response.FailedFunctions.Add(function.FunctionName);
                    response.ErrorMessages.Add($"{function.FunctionName}: {ex.Message}");
                }
            }

            return response;
        }
    }
}
