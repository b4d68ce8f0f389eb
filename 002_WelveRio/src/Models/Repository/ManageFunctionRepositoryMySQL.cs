/*
 * Serves function management against a MySQL catalogue. It lists stored SQL functions and
 * categories with sorting, filtering and paging, and previews uploaded scalar-function scripts. It
 * creates, updates and deletes functions both as catalogue rows and as live routines, and scans
 * the current schema for routines not yet catalogued. Most public overrides check the
 * ManageFunction role, View for reads and Use for writes, then hand off to a private MySQL method
 * that opens and disposes its own context. A function with empty SQLCatalog and SQLSchema is
 * global; any other function must match a catalog/schema pair the user is authorized for. Uploaded
 * scripts go through clean, DROP-removal, format, parse, name validation and rename before
 * anything runs.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.MySQLContext;
using MySql.Data.MySqlClient;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Models.Repository
{
    public class ManageFunctionRepositoryMySQL : ManageFunctionRepositoryBase
    {
        /// <summary>
        /// Context factory; every data method calls Create() inside a using block, so no context or
        /// tracked entity outlives a single call.
        /// </summary>
        private readonly IMySQLEQQDbContext _mySQLEQQDbContext;
        /// <summary>
        /// Runs raw SQL text outside EF change tracking: the DROP/CREATE FUNCTION statements and
        /// the INFORMATION_SCHEMA return-type lookup all go through it rather than through a
        /// context.
        /// </summary>
        private readonly IQueryExecutor _executor;
        /// <summary>
        /// Source of both role checks and the list of catalog/schema pairs a user may work with;
        /// the scope helpers below rely on it entirely.
        /// </summary>
        private readonly IUtilityWrapper _utilityWrapper;

        public ManageFunctionRepositoryMySQL(
            IMySQLEQQDbContext mySQLEQQDbContext,
            IQueryExecutor executor,
            IUtilityWrapper utilityWrapper)
        {
            // The injected dependencies are stored without null checks, so a missing one surfaces
            // only when the first method uses it.
            this._mySQLEQQDbContext = mySQLEQQDbContext;
            this._executor = executor;
            this._utilityWrapper = utilityWrapper;
        }

        /// <summary>
        /// Guard called first by the public overrides: it returns quietly when the user holds
        /// ManageFunction at the given level and otherwise throws a plain Exception, which the
        /// overrides let propagate unchanged.
        /// </summary>
        private void EnsureManageFunctionPermission(PELRIMEXPermissionLevel level, string userId)
        {
            var role = PELRIMEXRole.ManageFunction;
            var hasAccess = _utilityWrapper.VerifyUserRole(userId, role, level);
            if (!hasAccess)
            {
                // The message uses the enum's description text for the role and the enum member
                // name for the level.
                var errMsg = $"Requires role level '{Utility.GetEnumDescription(role)} - {level.ToString()}' for this action.";
                throw new Exception(errMsg);
            }
        }

        /// <summary>
        /// Returns the catalog/schema entries the user is authorized for, narrowed to
        /// requestedDatabaseId when one is given. An empty list is a normal answer meaning only
        /// global functions are visible, unless the caller sets requireRequestedDatabase for a
        /// specific id.
        /// </summary>
        private List<UserDatabasePermissionScopeItem> ResolveFunctionScope(string userId,
            int? requestedDatabaseId = null,
            bool requireRequestedDatabase = false)
        {
            var authorizedDatabases = _utilityWrapper.ResolveAuthorizedDatabases(userId, requestedDatabaseId);

            // All three conditions must hold to throw: (true, 5, empty list) throws, while (true,
            // null, empty) or (false, 5, empty) return the empty list to the caller.
            if (requireRequestedDatabase && requestedDatabaseId.HasValue && authorizedDatabases.Count == 0)
            {
                throw new Exception("Database Id is not found or inactive.");
            }

            return authorizedDatabases;
        }

        /// <summary>
        /// Null and empty strings both count as absent, so a row with SQLCatalog "" and SQLSchema
        /// null is global; a null function is never global.
        /// </summary>
        private bool IsGlobalFunction(tqqsqlfunction function)
        {
            return function != null &&
                string.IsNullOrEmpty(function.SQLCatalog) &&
                string.IsNullOrEmpty(function.SQLSchema);
        }

        /// <summary>
        /// Matches with ordinary string equality on both DatabaseName and Schema, so case and
        /// null-versus-empty differences prevent a match. A global function only matches an entry
        /// whose name and schema are both null, so callers get null for it in practice.
        /// </summary>
        private UserDatabasePermissionScopeItem ResolveFunctionDatabaseScope(tqqsqlfunction function,
            List<UserDatabasePermissionScopeItem> authorizedDatabases)
        {
            if (function == null)
            {
                return null;
            }

            return authorizedDatabases.FirstOrDefault(db =>
                db.DatabaseName == function.SQLCatalog && db.Schema == function.SQLSchema);
        }

        /// <summary>
        /// Both a missing function and one outside the user's scope raise the same "Function is not
        /// found." message, so callers and clients cannot tell the two apart.
        /// </summary>
        private void EnsureFunctionInScope(tqqsqlfunction function, List<UserDatabasePermissionScopeItem> authorizedDatabases)
        {
            if (function == null)
            {
                throw new Exception("Function is not found.");
            }

            // Global functions skip the scope lookup entirely, so a user with no authorized
            // databases can still read and change them.
            if (IsGlobalFunction(function))
            {
                return; // Global functions are always visible to all users
            }

            // Example: a function with SQLCatalog "Sales" and SQLSchema "dbo" passes only if
            // authorizedDatabases holds an entry with exactly those two values.
            var inScope = ResolveFunctionDatabaseScope(function, authorizedDatabases) != null;
            if (!inScope)
            {
                throw new Exception("Function is not found.");
            }
        }

        public override GetFunctionsModel GetBuiltInFunctions(QueryModel model, string userId)
        {
            try
            {
                // Listing built-in functions needs only View level.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.View, userId);

                return GetBuiltInFunctionsMySQL(model, userId);
            }
            catch (Exception)
            {
                // The catch only rethrows with a bare throw, keeping the original stack trace; the
                // same try/rethrow shape repeats in the overrides below and adds no handling.
                throw;
            }
        }

        public override GetFunctionCategoriesModel GetFunctionCategories(QueryModel model, string userId)
        {
            try
            {
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.View, userId);

                return GetFunctionCategoriesMySQL(model);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override ImportedFunctionInfoModel GetImportFunctionInfoFromUploadFile(ImportFunctionBindingModel model, string userId)
        {
            try
            {
                // Parsing an upload requires Use level even though the preview itself writes
                // nothing.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);

                return GetImportFunctionInfoFromUploadFileMySQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// executeScript defaults to true for direct calls; the bulk import passes false to record
        /// functions without re-creating global ones in the database.
        /// </summary>
        public override CreateImportedFunctionModel CreateImportedFunction(ImportFunctionBindingModel model, string userId, bool executeScript = true)
        {
            try
            {
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);

                return CreateImportedFunctionMySQL(model, userId, executeScript);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override GetImportedFunctionDetailModel GetDetailImportedFunction(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            try
            {
                // Reading one function's detail needs only View level; scope is checked later
                // inside the private method.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.View, userId);

                return GetDetailImportedFunctionMySQL(id, model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override UpdateImportedFunctionModel UpdateImportedFunction(ImportFunctionBindingModel model, string userId)
        {
            try
            {
                // Updating needs Use level; the private method adds scope and in-use checks on
                // top.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);

                return UpdateImportedFunctionMySQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override CreateFunctionCategoryResponse AddFunctionCategory(CreateFunctionCategoryRequest model, string userId)
        {
            try
            {
                // Adding a category needs Use level; the private method returns an existing
                // category instead of failing on a duplicate name.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);

                return AddFunctionCategoryMySQL(model);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override bool UpdateFunctionStatus(ImportFunctionBindingModel model, string userId)
        {
            try
            {
                // Changing the active flag needs Use level; it is refused while the function has
                // relation rows.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);

                return UpdateFunctionStatusMySQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the function list in stages on one IQueryable: scope from an optional DatabaseId
        /// filter, MySQL-only rows, scope predicate, ordering, remaining filters, count, paging,
        /// in-memory projection, then a return-type lookup. The count is taken after filtering but
        /// before paging, so TotalItems is the full match count.
        /// </summary>
        private GetFunctionsModel GetBuiltInFunctionsMySQL(QueryModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                var requestedDatabaseId = 0;
                // Any stops at the first DatabaseId filter whose value parses as an int, and
                // TryParse fills requestedDatabaseId as a side effect; a non-numeric DatabaseId
                // filter is treated as if no database were requested.
                var hasRequestedDatabaseFilter = model.Filters != null &&
                    model.Filters.Any(f => f.FieldName == "DatabaseId" && int.TryParse(f.FilterValue, out requestedDatabaseId));

                // When a database is requested, passing true turns an unknown or unauthorized id
                // into an error instead of quietly showing only global functions.
                var authorizedDatabases = ResolveFunctionScope(userId,
                    hasRequestedDatabaseFilter ? requestedDatabaseId : (int?)null,
                    hasRequestedDatabaseFilter);

                // The string Includes load parameters and category tags for the projection;
                // DatabaseTypes.Contains is a substring test, so a value naming several database
                // types still qualifies.
                var queryableData = (from f in context.tqqsqlfunctions
                                                .Include("tqqsqlfunctionparameters")
                                                .Include("tqqsqlfunctioncattags.tqqsqlfunctioncategory")
                                     where f.DatabaseTypes.Contains("MySQL")
                                     select f).AsQueryable();

                //SQLCatalog and SQLSchema null means global function
                if (authorizedDatabases.Count > 0)
                {
                    // Each authorized pair becomes one Dynamic LINQ clause with double quotes
                    // backslash-escaped, and a null Schema is written as an empty string. Example:
                    // DatabaseName "Sales" with Schema null gives (SQLCatalog == "Sales" &&
                    // SQLSchema == ""). Distinct drops repeated pairs.
                    var scopeConditions = authorizedDatabases
                        .Select(db => $"(SQLCatalog == \"{db.DatabaseName.Replace("\"", "\\\"")}\" && SQLSchema == \"{(db.Schema ?? string.Empty).Replace("\"", "\\\"")}\")")
                        .Distinct()
                        .ToList();
                    // Putting the global clause first keeps global functions in the result beside
                    // the database-scoped ones once all clauses are joined with OR.
                    scopeConditions.Insert(0, "(SQLCatalog == null && SQLSchema == null)");

                    queryableData = DynamicQueryableExtensions.Where(queryableData, string.Join(" OR ", scopeConditions));
                }
                else
                {
                    // With no authorized databases only the global clause applies; here global
                    // means both columns are null, so rows holding empty strings are not selected
                    // by it.
                    queryableData = DynamicQueryableExtensions.Where(queryableData, "SQLCatalog == null && SQLSchema == null");
                }

                if (model.Order != null)
                {
                    // Sorting by category uses the first tag's category name, and untagged
                    // functions sort on null. Order.Type must be non-null here, and any value
                    // other than "asc" sorts descending.
                    if (model.Order.FieldName == "FunctionCategory")
                    {
                        queryableData = model.Order.Type.ToLower() == "asc" ?
                            queryableData.OrderBy(f => f.tqqsqlfunctioncattags.Select(ct => ct.tqqsqlfunctioncategory.FunctionCategory).FirstOrDefault()) :
                            queryableData.OrderByDescending(f => f.tqqsqlfunctioncattags.Select(ct => ct.tqqsqlfunctioncategory.FunctionCategory).FirstOrDefault());
                    }
                    else
                    {
                        // Every other sort field goes through BuildOrderingExpression, which
                        // rejects unknown property names and directions before Dynamic LINQ sees
                        // them.
                        queryableData = queryableData.OrderBy(BuildOrderingExpression(typeof(tqqsqlfunction), model.Order.FieldName, model.Order.Type));
                    }
                }
                else
                {
                    // Without a requested order the list is sorted by FunctionId; EF6 needs an
                    // ordering before Skip, and a unique key keeps pages stable between calls.
                    queryableData = queryableData.OrderBy(s => s.FunctionId);
                }

                if (model.Filters != null && model.Filters.Count > 0)
                {
                    var filterStrs = new List<string>();
                    foreach (var filter in model.Filters)
                    {
                        // Filters with an empty value are ignored, so clients can send blank
                        // filter fields without narrowing the result.
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            // Skip DatabaseId filter as it's not a direct field in tqqsqlfunction
                            if (filter.FieldName == "DatabaseId")
                            {
                                // DatabaseId was already consumed above to choose the scope, and
                                // tqqsqlfunction has no such column for Dynamic LINQ to filter on.
                                continue;
                            }

                            if (filter.FieldName == "FunctionCategory")
                            {
                                // The category filter takes comma-separated terms, trimmed and
                                // lowercased; a function matches when any of its categories
                                // contains any term. Example: "Date, Text" becomes ["date",
                                // "text"] and matches a function tagged "DateTime".
                                var categories = filter.FilterValue.Split(',')
                                    .Select(s => s.Trim().ToLower())
                                    .ToList();
                                queryableData = queryableData.Where(f => f.tqqsqlfunctioncattags
                                    .Any(ct => categories.Any(term => ct.tqqsqlfunctioncategory.FunctionCategory.ToLower().Contains(term))));
                            }
                            else
                            {
                                // Other fields become Dynamic LINQ condition strings built by
                                // Utility from the entity type, field name and value, and are
                                // combined with AND below.
                                var currItem = Utility.GetWhereConditionString(typeof(tqqsqlfunction), filter.FieldName, filter.FilterValue);
                                filterStrs.Add(currItem);
                            }
                        }
                    }
                    if (filterStrs.Count > 0)
                    {
                        // Both branches produce the same predicate, because joining a single
                        // condition yields that condition unchanged.
                        if (filterStrs.Count > 1)
                        {
                            var filterStr = string.Join(" AND ", filterStrs);
                            queryableData = queryableData.Where(filterStr);
                        }
                        else
                        {
                            queryableData = queryableData.Where(filterStrs[0]);
                        }
                    }
                }
                // The count runs as its own query before paging, so it reflects every row that
                // survives scope and filters.
                var listItemCount = queryableData.Count();

                // GetAll returns every row and reports page 1, writing that back into the caller's
                // model. Otherwise page 3 with Count 20 skips 40 rows and takes 20.
                if (model.GetAll)
                {
                    model.Page = 1;
                }
                else
                {
                    queryableData = queryableData.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // AsEnumerable moves the projection into memory, where the Included tags and
                // parameters are already loaded and the lookups against the local
                // authorizedDatabases list can run, which EF could not translate. DatabaseId and
                // DatabaseName stay null for functions that match no authorized entry.
                var listData = queryableData.AsEnumerable().Select(f => new GetFunctionModel
                {
                    FunctionId = f.FunctionId,
                    Categories = f.tqqsqlfunctioncattags.Select(ct => ct.tqqsqlfunctioncategory.FunctionCategory).ToList(),
                    FunctionCategoryIds = f.tqqsqlfunctioncattags.Select(ct => ct.FunctionCategoryId).ToList(),
                    FunctionName = f.FunctionName,
                    DatabaseTypes = f.DatabaseTypes,
                    ParameterTypes = f.tqqsqlfunctionparameters.Select(p => new FunctionParameter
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
                    Scope = (string.IsNullOrEmpty(f.SQLCatalog) && string.IsNullOrEmpty(f.SQLSchema)) ? "Global" : "Database",
                    DatabaseId = authorizedDatabases.FirstOrDefault(db =>
                        db.DatabaseName == f.SQLCatalog && db.Schema == f.SQLSchema)?.DatabaseId,
                    DatabaseName = authorizedDatabases.FirstOrDefault(db =>
                        db.DatabaseName == f.SQLCatalog && db.Schema == f.SQLSchema)?.DatabaseName
                }).ToList();

                // Get return types from database
                FunctionReturnTypeMapping(listData);

                // ItemPerPage echoes the requested Count even when GetAll returned more rows than
                // that.
                return new GetFunctionsModel
                {
                    Data = listData,
                    ItemPerPage = model.Count,
                    TotalItems = listItemCount,
                    CurrentPage = model.Page
                };

            }
        }
        /// <summary>
        /// Same list pipeline as the function list but over categories and without any scope rules:
        /// order, filters, count, page, then map.
        /// </summary>
        private GetFunctionCategoriesModel GetFunctionCategoriesMySQL(QueryModel model)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                var queryableData = (from c in context.tqqsqlfunctioncategorys
                                     select c).AsQueryable();

                if (model.Order != null)
                {
                    // Category sort fields are checked against tqqsqlfunctioncategory properties,
                    // so a function-only field name throws here.
                    queryableData = queryableData.OrderBy(BuildOrderingExpression(typeof(tqqsqlfunctioncategory), model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    // Default ordering by key gives Skip/Take a stable order when the client sends
                    // none.
                    queryableData = queryableData.OrderBy(s => s.FunctionCategoryId);
                }

                if (model.Filters != null && model.Filters.Count > 0)
                {
                    var filterStrs = new List<string>();
                    foreach (var filter in model.Filters)
                    {
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            // Each non-empty filter is turned into a Dynamic LINQ condition for
                            // the category entity; all of them must hold.
                            var currItem = Utility.GetWhereConditionString(typeof(tqqsqlfunctioncategory), filter.FieldName, filter.FilterValue);
                            filterStrs.Add(currItem);
                        }
                    }
                    if (filterStrs.Count > 0)
                    {
                        if (filterStrs.Count > 1)
                        {
                            var filterStr = string.Join(" AND ", filterStrs);
                            queryableData = queryableData.Where(filterStr);
                        }
                        else
                        {
                            queryableData = queryableData.Where(filterStrs[0]);
                        }
                    }
                }
                // Counted after filtering and before paging, like the function list.
                var listItemCount = queryableData.Count();

                if (model.GetAll)
                {
                    model.Page = 1;
                }
                else
                {
                    queryableData = queryableData.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // Mapping runs in memory after AsEnumerable, through the static AutoMapper
                // configuration for tqqsqlfunctioncategory to GetFunctionCategoryModel.
                var listData = queryableData.AsEnumerable().Select(f => AutoMapper.Mapper.Map<GetFunctionCategoryModel>(f)).ToList();

                return new GetFunctionCategoriesModel
                {
                    Data = listData,
                    ItemPerPage = model.Count,
                    TotalItems = listItemCount,
                    CurrentPage = model.Page
                };

            }
        }
        /// <summary>
        /// Turns a client sort request into a Dynamic LINQ ordering string. The field is resolved
        /// to a public instance property ignoring case, and the property's declared name is what
        /// gets emitted. The direction, trimmed and lowercased, must be empty, asc, desc, ascending
        /// or descending. Example: (" functionname ", "DESC") yields "FunctionName desc", while an
        /// empty direction yields just "FunctionName", which sorts ascending. A blank field or
        /// unknown name throws.
        /// </summary>
        private static string BuildOrderingExpression(Type entityType, string fieldName, string direction)
        {
            var property = string.IsNullOrWhiteSpace(fieldName)
                ? null
                : entityType.GetProperty(fieldName.Trim(),
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (property == null)
                throw new Exception($"Invalid sort field '{fieldName}'.");

            var dir = (direction ?? string.Empty).Trim().ToLower();
            if (dir != string.Empty && dir != "asc" && dir != "desc" && dir != "ascending" && dir != "descending")
                throw new Exception($"Invalid sort direction '{direction}'.");

            // TrimEnd removes the trailing space left when dir is empty.
            return $"{property.Name} {dir}".TrimEnd();
        }

        /// <summary>
        /// Fills ReturnType for each listed function from INFORMATION_SCHEMA.ROUTINES of the
        /// connection's current database. The names are bound as parameters rather than spliced
        /// into the SQL. Rows with no matching routine keep their existing ReturnType.
        /// </summary>
        private void FunctionReturnTypeMapping(List<GetFunctionModel> listData)
        {
            // Returning early on an empty list also avoids building an IN () clause with nothing
            // in it, which MySQL rejects.
            if (listData == null || listData.Count == 0)
                return;

            var functionNames = listData.Select(x => x.FunctionName).ToList();

            string query = @"SELECT ROUTINE_NAME AS FunctionName, DATA_TYPE AS ReturnType FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_TYPE='FUNCTION' AND ROUTINE_SCHEMA=DATABASE() AND ROUTINE_NAME IN ({0});";

            var parameters = new List<object>();
            // One placeholder per name, by position: three functions give "@p0,@p1,@p2", matching
            // the order in which the values are added to parameters.
            string inClause = string.Join(",", functionNames.Select((f, i) => "@p" + i));
            query = string.Format(query, inClause);
            for (int i = 0; i < functionNames.Count; i++)
            {
                parameters.Add(functionNames[i]);
            }

            var results = _executor.ExecuteRawQuery<FunctionReturnTypeResult>(query, parameters.ToArray());

            // The dictionary is keyed by exact ROUTINE_NAME, so the lookup below is case-sensitive
            // and a stored name differing only in case gets no return type.
            var typeDict = results.ToDictionary(x => x.FunctionName, x => x.ReturnType);

            foreach (var row in listData)
            {
                if (typeDict.TryGetValue(row.FunctionName, out var returnType))
                {
                    row.ReturnType = returnType;
                }
            }
        }
        /// <summary>
        /// Previews an uploaded script without writing anything. It checks the user and the target
        /// database, refuses re-uploads for functions in use, and cleans and parses the script. It
        /// enforces the 64-character MySQL identifier limit and returns the parsed name, arguments,
        /// formatted content and a description taken from header comments. A clashing name is only
        /// reported as a warning here.
        /// </summary>
        private ImportedFunctionInfoModel GetImportFunctionInfoFromUploadFileMySQL(ImportFunctionBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                // A user row with LockoutEnabled set is treated as inactive, as in the other write
                // paths.
                var existingUser = context.tqqaspnetusers
                    .FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (existingUser == null) throw new InvalidOperationException("User Id is not found or inactive.");

                if (!model.IsGlobalFunction)
                {
                    // Passing true already throws on an empty scope; the Any check also confirms
                    // the exact requested id is in the returned list.
                    var authorizedDatabases = ResolveFunctionScope(userId, model.UsingDatabaseId, true);
                    if (!authorizedDatabases.Any(s => s.DatabaseId == model.UsingDatabaseId))
                        throw new InvalidOperationException("Database Id is not found or inactive.");
                }

                // FunctionId 0 means a new import; a non-zero id is a replacement upload for an
                // existing record and is refused while any view or query relation points to it.
                if (model.FunctionId != 0)
                {
                    var inUse = context.tqqsqlfunctionrelations.Any(r => r.FunctionId == model.FunctionId);
                    if (inUse) throw new Exception("Function is currently in use and cannot be updated");
                }

                // Missing file data becomes an empty script, which still goes through the cleanup
                // steps and the parser.
                string rawScript = model.Data != null ? Utility.ReadTextFromBinary(model.Data) : string.Empty;
                
                // Clean script: trim outer whitespace/newlines and normalize line endings
                var functionContent = MySQLFunctionParser.CleanScriptForStorage(rawScript);
                // DROP FUNCTION statements are removed before formatting, so the stored content
                // holds only the CREATE statement and its surrounding comments.
                functionContent = RemoveDropFunctionStatements(functionContent);
                functionContent = FormatSqlScript(functionContent);

                var parser = new MySQLFunctionParser(functionContent);
                parser.ParseFromScript();

                if (parser.result.ErrorMsgs?.Any() == true) throw new InvalidOperationException(string.Join("; ", parser.result.ErrorMsgs));
                // The length check runs on the parser's name before the schema prefix is stripped,
                // so "payroll.fn_tax" counts the prefix toward the 64 characters.
                if (parser.result.TechnicalImportedFunctionName.Length > 64)
                    throw new InvalidOperationException($"Technical name of this function exceeds limit length {64}. Please shorten your function name.");

                // Remove schema prefix (e.g., "payroll." or "mysql.") from function name if present
                var functionNameWithoutSchema = Regex.Replace(parser.result.TechnicalImportedFunctionName, @"^\w+\.", "");

                // Preserve backticks; don't lowercase if script used them (backticks make identifiers case-sensitive)
                string functionNameForComparison = parser.result.HasBacktick ? functionNameWithoutSchema : functionNameWithoutSchema.ToLower();

                // Compares the bare, case-adjusted name and excludes only the row whose id equals
                // model.FunctionId. For a new import with id 0, every existing row is compared.
                bool duplicatedTechnicalName = context.tqqsqlfunctions.Any(a => a.FunctionName.Equals(functionNameForComparison) && a.FunctionId != model.FunctionId);

                // The description is read from the raw upload, not the cleaned content, so header
                // comments are seen in their original form.
                var description = ExtractDescriptionFromScript(rawScript);

                // FunctionName here is the parser's technical name as written, schema prefix
                // included, while FunctionContent is the cleaned and formatted script.
                var result = new ImportedFunctionInfoModel
                {
                    FunctionName = parser.result.TechnicalImportedFunctionName,
                    FunctionArguments = parser.result.FunctionArguments,
                    FunctionContent = functionContent,
                    FunctionDescr = description
                };

                // A duplicate only sets a warning in this preview, while
                // CreateImportedFunctionMySQL throws on the same condition.
                if (duplicatedTechnicalName)
                {
                    result.HasWarning = true;
                    result.WarningMessage = "This technical name already exists on either database or function management table.";
                }

                return result;
            }
        }
        /// <summary>
        /// Creates a function in several steps: it checks the user, resolves the target database
        /// and cleans the script. It then requires a scalar RETURNS clause, chooses and validates
        /// the name, and for a database-scoped function appends a sanitized database suffix. Next
        /// it rewrites the CREATE header to that name, drops and re-creates the routine when
        /// allowed, and saves the record with its syntax, parameters and category tags in one
        /// SaveChanges. The routine statements run before SaveChanges, so a failing save leaves the
        /// routine in the database without a catalogue row.
        /// </summary>
        private CreateImportedFunctionModel CreateImportedFunctionMySQL(ImportFunctionBindingModel model, string userId, bool executeScript = true)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                var sessionUser = context.tqqaspnetusers
                    .FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                // Locked-out or unknown users stop the import before any script is read or
                // executed.
                if (sessionUser == null) throw new Exception("User Id is not found or inactive.");

                List<UserDatabasePermissionScopeItem> selectedDatabase = new List<UserDatabasePermissionScopeItem>();
                if (!model.IsGlobalFunction)
                {
                    // For a database-scoped import the scope must contain the requested database,
                    // or ResolveFunctionScope throws; global imports leave the list empty.
                    selectedDatabase = ResolveFunctionScope(userId, model.UsingDatabaseId, true);
                }

                string rawScript = model.Data != null ? Utility.ReadTextFromBinary(model.Data) : string.Empty;
                
                // Clean script: trim outer whitespace/newlines and normalize line endings
                var cleanedScript = MySQLFunctionParser.CleanScriptForStorage(rawScript);
                cleanedScript = RemoveDropFunctionStatements(cleanedScript);
                cleanedScript = FormatSqlScript(cleanedScript);

                // Only FunctionId is ever set on this response object, at the end once the insert
                // has assigned it.
                var existingFunction = new CreateImportedFunctionModel();

                // Rejects scripts without a RETURNS clause of a supported type before parsing; a
                // blank script also fails here, so the later steps always receive text.
                if (!IsScalarFunctionMySQL(cleanedScript)) throw new Exception("Only support for scalar functions");

                var parser = new MySQLFunctionParser(cleanedScript);
                parser.ParseFromScript();
                if (parser.result.ErrorMsgs?.Any() == true) throw new Exception(string.Join(";", parser.result.ErrorMsgs));

                // Use provided FunctionName or fall back to parser result
                string functionName = !string.IsNullOrWhiteSpace(model.FunctionName) ? model.FunctionName : parser.result.TechnicalImportedFunctionName;
                // The limit applies to whichever name wins, the client's FunctionName or the
                // parser's, before the schema prefix is removed.
                if (functionName.Length > 64)
                    throw new Exception($"Technical name of this function exceeds limit length {64}. Please shorten your function name.");

                // Remove schema prefix (e.g., "payroll." or "mysql.") from function name if present
                var functionNameWithoutSchema = Regex.Replace(functionName, @"^\w+\.", "");

                // Preserve backticks; don't lowercase if script used them (backticks make identifiers case-sensitive)
                string functionNameForComparison = parser.result.HasBacktick ? functionNameWithoutSchema : functionNameWithoutSchema.ToLower();

                // First duplicate check on the bare name; for database-scoped imports a second
                // check on the suffixed name follows.
                bool duplicatedTechnicalName = context.tqqsqlfunctions.Any(a => a.FunctionName.Equals(functionNameForComparison) && a.FunctionId != model.FunctionId);
                if (duplicatedTechnicalName)
                    throw new Exception("This technical name already exists on either database or function management table.");

                // --- Determine final function name and catalog/schema ---
                string functionName_Name = parser.result.HasBacktick ? functionNameWithoutSchema : functionNameWithoutSchema.ToLower();
                // Catalog and schema stay null for a global import, which is what IsGlobalFunction
                // and the list queries read as global.
                string catalog_Name = null; // null for global functions
                string schema_Name = null;
                // Set to true only in the database-scoped branch below; combined with
                // executeScript it decides whether the routine is dropped and created. So
                // database-scoped imports always run their script, and global ones only when
                // executeScript is true.
                bool isGlobalFn = false;

                if (!model.IsGlobalFunction)
                {
                    // The scope list was already narrowed to this id, so this mainly turns a
                    // missing entry into the "not found or inactive" error.
                    var selectedDb = selectedDatabase.FirstOrDefault(s => s.DatabaseId == model.UsingDatabaseId);
                    if (selectedDb == null) throw new Exception("Database Id is not found or inactive.");

                    // Every non-word character in the database name becomes an underscore and the
                    // result is appended. Example: bare name "fn_tax" with database "Sales-EU"
                    // gives "fn_tax_Sales_EU". The suffix keeps the database name's case even when
                    // the base name was lowercased.
                    string conSuffix_Name = $"_{Regex.Replace(selectedDb.DatabaseName, @"[^\w]", "_")}";
                    functionName_Name = (parser.result.HasBacktick ? functionNameWithoutSchema : functionNameWithoutSchema.ToLower()) + conSuffix_Name;
                    catalog_Name = selectedDb.DatabaseName;
                    schema_Name = selectedDb.Schema;
                    isGlobalFn = true;

                    //add extension after user input technical name
                    bool duplicatedTechnicalName_with_database = context.tqqsqlfunctions.Any(a => a.FunctionName.Equals(functionName_Name) && a.FunctionId != model.FunctionId);
                    if (duplicatedTechnicalName_with_database)
                        throw new Exception("This technical name already exists on either database or function management table.");
                }

                if (!string.IsNullOrWhiteSpace(cleanedScript))
                {
                    // Rewrites only the CREATE header's name, then repeats the three cleanup steps
                    // so the executed and stored text share one format.
                    cleanedScript = ReplaceFunctionNameInScriptMySQL(cleanedScript, functionName_Name, parser.result.HasBacktick);
                    // Clean again after replacing function name
                    cleanedScript = MySQLFunctionParser.CleanScriptForStorage(cleanedScript);
                    cleanedScript = RemoveDropFunctionStatements(cleanedScript);
                    cleanedScript = FormatSqlScript(cleanedScript);
                    if (executeScript || isGlobalFn)
                    {
                        // The routine is dropped under the final name first so the following
                        // CREATE does not fail when a routine of that name already exists.
                        _executor.ExecuteNonQuery($"DROP FUNCTION IF EXISTS `{functionName_Name}`;");
                        _executor.ExecuteNonQuery(cleanedScript);
                    }
                }

                // Create function record
                var newFunction = new tqqsqlfunction
                {
                    FunctionName = functionName_Name,
                    WrapperTemplate = BuildSignatureWithNewNameMySQL(parser.result.FunctionSignature, functionName_Name, parser.result.HasBacktick),
                    IsScalar = true,
                    Description = model.FunctionDescr,
                    DatabaseTypes = "MySQL",
                    IsActive = true,
                    SQLCatalog = catalog_Name,
                    SQLSchema = schema_Name,
                    CreatedDate = DateTime.Now,
                    CreatedBy = sessionUser.UserName,
                    tqqsqlfunctionsyntaxs = new List<tqqsqlfunctionsyntax>
            {
                new tqqsqlfunctionsyntax
                {
                    // One MySQL syntax row is stored per function; SyntaxTemplate holds the
                    // signature with :name markers turned into numbered placeholders, and
                    // FunctionContent holds the exact script that was executed.
                    DatabaseType = "MySQL",
                    SyntaxTemplate = ConvertParamsToPlaceholders(BuildSignatureWithNewNameMySQL(parser.result.FunctionSignature, functionName_Name, parser.result.HasBacktick), parser.result.HasBacktick),
                    FunctionContent = cleanedScript
                }
            }
                };

                // Parameters come from the parsed script, each stored as a required "Column"
                // parameter in the parser's order.
                foreach (var param in parser.result.FunctionArguments)
                {
                    newFunction.tqqsqlfunctionparameters.Add(new tqqsqlfunctionparameter
                    {
                        ParameterName = param.ParameterName,
                        ParameterType = "Column",
                        DataType = param.DataType,
                        IsRequired = true,
                        ParameterOrder = param.ParameterOrder
                    });
                }
                // model.FunctionCategoryIds must not be null here, or the foreach throws after the
                // routine has already been created.
                foreach (var categoryId in model.FunctionCategoryIds)
                {
                    newFunction.tqqsqlfunctioncattags.Add(new tqqsqlfunctioncattag
                    {
                        FunctionCategoryId = categoryId
                    });
                }

                context.tqqsqlfunctions.Add(newFunction);
                // A single SaveChanges inserts the function with its syntax, parameters and tags
                // and assigns FunctionId, which the file name and response use.
                context.SaveChanges();

                // --- Save to SQL Objects AutoSave folder if configured ---
                string savedSQLObjectsFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                // The copy on disk is written only when the folder setting is non-empty; the
                // folder is created on first use.
                if (!string.IsNullOrEmpty(savedSQLObjectsFolderPath) && !string.IsNullOrEmpty(cleanedScript))
                {
                    if (!Directory.Exists(savedSQLObjectsFolderPath))
                    {
                        Directory.CreateDirectory(savedSQLObjectsFolderPath);
                    }

                    // The file name is the function name, a space and a timestamp to the second,
                    // so two saves of one function within the same second target the same file.
                    string currentFileName = newFunction.FunctionName + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".sql";
                    string filePath = Path.Combine(savedSQLObjectsFolderPath, currentFileName);
                    // File.Create replaces an existing file of that name rather than appending to
                    // it.
                    using (FileStream fs = File.Create(filePath))
                    {
                        // Write UTF-8 with signature at start of file
                        string contentWithSignature = MySQLFunctionParser.CleanScriptForStorage(cleanedScript);
                        byte[] buffer = new UTF8Encoding(true).GetBytes(contentWithSignature);
                        fs.Write(buffer, 0, buffer.Length);
                    }
                }

                // Only the new id is returned; callers reload details through
                // GetDetailImportedFunction.
                existingFunction.FunctionId = newFunction.FunctionId;
                
                return existingFunction;
            }
        }

        /// <summary>
        /// Loads one function for display. It resolves scope with an optional DatabaseId and checks
        /// the function is visible, then parses its stored MySQL script to rebuild the argument
        /// list. It overlays ParameterType and IsRequired from the saved parameter rows by name and
        /// adds categories plus the views and queries that use it.
        /// </summary>
        private GetImportedFunctionDetailModel GetDetailImportedFunctionMySQL(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                var existingUser = context.tqqaspnetusers
                    .FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (existingUser == null) throw new Exception("User Id is not found or inactive.");

                // A DatabaseId above zero narrows the scope and must be authorized; zero or
                // negative means all of the user's databases.
                var authorizedDatabases = ResolveFunctionScope(userId,
                    model.DatabaseId > 0 ? model.DatabaseId : (int?)null,
                    model.DatabaseId > 0);

                var function = context.tqqsqlfunctions
                    .Include(f => f.tqqsqlfunctionsyntaxs)
                    .Include(f => f.tqqsqlfunctionparameters)
                    .Include(f => f.tqqsqlfunctioncattags)
                    .FirstOrDefault(f => f.FunctionId == id);
                // Checked before EnsureFunctionInScope, which would raise the same message for a
                // null function.
                if (function == null) throw new Exception("Function is not found.");
                EnsureFunctionInScope(function, authorizedDatabases);
                // Null for global functions, so DatabaseId and DatabaseName come back empty for
                // them.
                var functionDatabaseScope = ResolveFunctionDatabaseScope(function, authorizedDatabases);

                // Functions created here always get one MySQL syntax row; a record without one
                // makes the next line throw a NullReferenceException.
                var syntax = function.tqqsqlfunctionsyntaxs.FirstOrDefault(f => f.DatabaseType == "MySQL");
                
                var parser = new MySQLFunctionParser(syntax.FunctionContent);
                parser.ParseFromScript();
                // Argument names and types come from the stored script, not from the parameter
                // table; the table contributes only ParameterType and IsRequired, and only where
                // the names match exactly.
                var arguments = parser.result.FunctionArguments;
                foreach (var item in arguments)
                {
                    var param = function.tqqsqlfunctionparameters.FirstOrDefault(p => p.ParameterName == item.ParameterName);
                    if (param != null)
                    {
                        item.ParameterType = param.ParameterType;
                        item.IsRequired = param.IsRequired;
                    }
                }

                // Built from the loaded tags; the Contains below is sent to the database as an IN
                // list of these ids.
                var functionCategoryIds = function.tqqsqlfunctioncattags.Select(c => c.FunctionCategoryId);
                var categories = context.tqqsqlfunctioncategorys
                                    .Where(c => functionCategoryIds.Contains(c.FunctionCategoryId))
                                    .Select(c => new GetFunctionCategoryModel
                                    {
                                        FunctionCategoryId = c.FunctionCategoryId,
                                        FunctionCategory = c.FunctionCategory
                                    })
                                    .ToList();
                // Joins relation rows to views; Distinct collapses several relation rows pointing
                // at the same view into one entry.
                var usageViews = context.tqqsqlfunctionrelations
                    .Where(fr => fr.FunctionId == id && fr.SQLViewId != null)
                    .Join(context.tqqsqlviews, 
                        fr => fr.SQLViewId, 
                        v => v.SQLViewId, 
                        (fr, v) => new FunctionUsageModel
                        {
                            Id = v.SQLViewId,
                            Name = v.ViewName,
                            UsageType = "View",
                            CreatedDate = v.DateCreated,
                            CreatedBy = v.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                // Same join for saved queries, keyed by SQLExecId instead of SQLViewId.
                var usageQueries = context.tqqsqlfunctionrelations
                    .Where(fr => fr.FunctionId == id && fr.SQLExecId != null)
                    .Join(context.tqqsqlexecs, 
                        fr => fr.SQLExecId, 
                        q => q.SQLExecId, 
                        (fr, q) => new FunctionUsageModel
                        {
                            Id = q.SQLExecId,
                            Name = q.SQLName,
                            UsageType = "Query",
                            CreatedDate = q.DateCreated,
                            CreatedBy = q.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                return new GetImportedFunctionDetailModel
                {
                    FunctionId = function.FunctionId,
                    FunctionName = function.FunctionName,
                    IsActive = function.IsActive,
                    Categories = categories,
                    FunctionContent = syntax.FunctionContent,
                    FunctionDescr = function.Description,
                    CreatedBy = function.CreatedBy,
                    ModifiedBy = function.ModifiedBy,
                    DateCreated = function.CreatedDate,
                    ModifiedDate = function.ModifiedDate,
                    FunctionArguments = arguments,
                    UsedInViews = usageViews,
                    UsedInQueries = usageQueries,
                    DatabaseId = functionDatabaseScope?.DatabaseId,
                    DatabaseName = functionDatabaseScope?.DatabaseName,
                    IsGlobalFunction = string.IsNullOrEmpty(function.SQLCatalog) && string.IsNullOrEmpty(function.SQLSchema),
                    SQLCatalog = function.SQLCatalog,
                    SQLSchema = function.SQLSchema
                };
            }
        }

        /// <summary>
        /// Updates a function along one of two paths. With a new script, the old routine is dropped
        /// and the new one created under a validated name, and metadata, syntax and parameters are
        /// replaced. Without a script, description and status are updated, and a global/database
        /// scope change re-creates the stored script under a renamed identifier. Category tags are
        /// synchronised on both paths, and the response is rebuilt from the updated entity.
        /// </summary>
        private UpdateImportedFunctionModel UpdateImportedFunctionMySQL(ImportFunctionBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                var existingUser = context.tqqaspnetusers
                    .FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (existingUser == null) throw new Exception("User Id is not found or inactive.");
                // The unrestricted scope is used to check the existing function is visible; the
                // target database is resolved separately below with the requested id required.
                var authorizedDatabases = ResolveFunctionScope(userId);
                UserDatabasePermissionScopeItem selectedDatabase = model.IsGlobalFunction
                    ? null
                    : ResolveFunctionScope(userId, model.UsingDatabaseId, true)
                        .FirstOrDefault(s => s.DatabaseId == model.UsingDatabaseId);
                // A database-scoped update must name an authorized database; selectedDatabase is
                // dereferenced later without further checks.
                if (!model.IsGlobalFunction && selectedDatabase == null) throw new Exception("Database Id is not found or inactive.");

                var function = context.tqqsqlfunctions
                    .Include(f => f.tqqsqlfunctionsyntaxs)
                    .Include(f => f.tqqsqlfunctionparameters)
                    .Include(f => f.tqqsqlfunctioncattags)
                    .FirstOrDefault(a => a.FunctionId == model.FunctionId);
                if (function == null) throw new Exception("Function is not found.");
                EnsureFunctionInScope(function, authorizedDatabases);

                // Check if function is currently in use before changing scope
                var newCatalog = model.IsGlobalFunction ? null : selectedDatabase.DatabaseName;
                var newSchema = model.IsGlobalFunction ? null : selectedDatabase.Schema;
                var currentlyGlobal = string.IsNullOrEmpty(function.SQLCatalog) && string.IsNullOrEmpty(function.SQLSchema);
                // Only a switch between global and database-scoped counts as a scope change.
                // Moving from database A to database B leaves both flags false, so scopeChanged is
                // false.
                var scopeChanged = currentlyGlobal != model.IsGlobalFunction;
                
                var inUse = context.tqqsqlfunctionrelations.Any(r => r.FunctionId == model.FunctionId);
                // Usage blocks a scope change here; a script change is checked for usage again
                // further down, so a used function can still change only its description, status
                // and categories.
                if (inUse && scopeChanged)
                    throw new Exception("Function is currently in use. Cannot change scope (global/database-specific) while function is in use.");

                string rawScript = model.Data != null ? Utility.ReadTextFromBinary(model.Data) : string.Empty;
                
                // Clean script: trim outer whitespace/newlines and normalize line endings
                var cleanedScript = MySQLFunctionParser.CleanScriptForStorage(rawScript);
                cleanedScript = RemoveDropFunctionStatements(cleanedScript);
                cleanedScript = FormatSqlScript(cleanedScript);

                var result = new UpdateImportedFunctionModel();

                // Find existing Category Ids
                var currentCategoryIds = function.tqqsqlfunctioncattags.Select(c => c.FunctionCategoryId).ToList();

                // Source: the list of category ids from model (Save changes to database)
                var newCategoryIds = model.FunctionCategoryIds ?? new List<int>();

                // Categories to Add (in model but not in DB)
                var toAdd = newCategoryIds.Except(currentCategoryIds).ToList();

                // Categories to Remove (in DB but not in model)
                var toRemove = currentCategoryIds.Except(newCategoryIds).ToList();

                // Remove old ones
                var categoriesToRemove = function.tqqsqlfunctioncattags
                    .Where(c => toRemove.Contains(c.FunctionCategoryId))
                    .ToList();

                // Add new ones
                foreach (var catId in toAdd)
                {
                    function.tqqsqlfunctioncattags.Add(new tqqsqlfunctioncattag
                    {
                        FunctionCategoryId = catId
                    });
                }

                // The tags to remove were materialized before this loop, so removing them from the
                // context does not disturb the enumeration; additions and removals are persisted
                // by the SaveChanges of whichever branch runs.
                foreach (var catToRemove in categoriesToRemove)
                {
                    context.tqqsqlfunctioncattags.Remove(catToRemove);
                }


                function.Description = model.FunctionDescr;

                if (!string.IsNullOrEmpty(cleanedScript))
                {
                    // verify if the function is in use throw an error
                    var inUseScript = context.tqqsqlfunctionrelations.Any(r => r.FunctionId == model.FunctionId);
                    // A replacement script is refused whenever any view or query relation exists,
                    // even without a scope change, because both would still reference the old
                    // definition.
                    if (inUseScript) throw new Exception("Function is currently in use and cannot be updated");

                    // Same scalar RETURNS requirement as on import.
                    if (!IsScalarFunctionMySQL(cleanedScript)) throw new Exception("Only support for scalar functions");

                    var parser = new MySQLFunctionParser(cleanedScript);
                    parser.ParseFromScript();
                    if (parser.result.ErrorMsgs?.Any() == true) throw new Exception(string.Join(";", parser.result.ErrorMsgs));

                    // Use provided FunctionName or fall back to parser result
                    string functionName = !string.IsNullOrWhiteSpace(model.FunctionName) ? model.FunctionName : parser.result.TechnicalImportedFunctionName;
                    if (functionName.Length > 64)
                        throw new Exception($"Technical name of this function exceeds limit length {64}. Please shorten your function name.");

                    // Remove schema prefix (e.g., "payroll." or "mysql.") from function name if present
                    var functionNameWithoutSchema = Regex.Replace(functionName, @"^\w+\.", "");

                    // Preserve backticks; don't lowercase if script used them (backticks make identifiers case-sensitive)
                    string functionNameForComparison = parser.result.HasBacktick ? functionNameWithoutSchema : functionNameWithoutSchema.ToLower();

                    // A database's own function carries the database name as suffix, as on import
                    if (!model.IsGlobalFunction)
                    {
                        // The suffix is appended only when missing, ignoring case, so re-saving
                        // "fn_tax_sales" for database "Sales" keeps that name. A global update
                        // adds no suffix and does not strip one that is already there.
                        var dbSuffix = $"_{Regex.Replace(selectedDatabase.DatabaseName, @"[^\w]", "_")}";
                        if (!functionNameForComparison.EndsWith(dbSuffix, StringComparison.OrdinalIgnoreCase))
                            functionNameForComparison += dbSuffix;
                    }

                    // Compares the final name that the routine and record will get, excluding the
                    // function's own row.
                    bool duplicatedTechnicalName = context.tqqsqlfunctions.Any(a => a.FunctionName.Equals(functionNameForComparison) && a.FunctionId != model.FunctionId);
                    if (duplicatedTechnicalName)
                        throw new Exception("This technical name already exists on either database or function management table.");

                    // The old routine is dropped under its stored name before the new one is
                    // created; if the CREATE fails, the catch below tries to restore the previous
                    // definition.
                    _executor.ExecuteNonQuery($"DROP FUNCTION IF EXISTS `{function.FunctionName}`;");
                    
                    string scripttoExec = null;
                    if (!string.IsNullOrWhiteSpace(cleanedScript))
                    {
                        // The renamed script goes through the same cleanup steps as on import
                        // before it is executed and stored.
                        scripttoExec = ReplaceFunctionNameInScriptMySQL(cleanedScript, functionNameForComparison, parser.result.HasBacktick);
                        // Clean again after replacing function name
                        scripttoExec = MySQLFunctionParser.CleanScriptForStorage(scripttoExec);
                        scripttoExec = RemoveDropFunctionStatements(scripttoExec);
                        scripttoExec = FormatSqlScript(scripttoExec);
                        try
                        {
                            _executor.ExecuteNonQuery(scripttoExec);
                        }
                        catch
                        {
                            // Re-create the previous definition so the stored record still points to an existing function
                            var previousSyntax = function.tqqsqlfunctionsyntaxs.FirstOrDefault(f => f.DatabaseType == "MySQL");
                            // Restoring uses the previously stored content as is and only when it
                            // is non-blank; a failure while restoring is swallowed.
                            if (previousSyntax != null && !string.IsNullOrWhiteSpace(previousSyntax.FunctionContent))
                            {
                                try
                                {
                                    _executor.ExecuteNonQuery(previousSyntax.FunctionContent);
                                }
                                catch
                                {
                                    // the new script's error is the one reported
                                }
                            }
                            // Rethrows the new script's exception, so SaveChanges is never reached
                            // and the catalogue row keeps its old name, scope and content.
                            throw;
                        }
                    }
                    // Name, catalog and schema are switched only after the new routine exists.
                    function.FunctionName = functionNameForComparison;
                    function.SQLCatalog = newCatalog;
                    function.SQLSchema = newSchema;
                    var functionSignature = BuildSignatureWithNewNameMySQL(parser.result.FunctionSignature, functionNameForComparison, parser.result.HasBacktick);
                    function.WrapperTemplate = functionSignature;
                    function.IsScalar = true;
                    function.Description = model.FunctionDescr;
                    function.DatabaseTypes = "MySQL";
                    function.IsActive = model.IsActive;
                    function.ModifiedDate = DateTime.Now;
                    function.ModifiedBy = existingUser.UserName;

                    //replace the syntaxs
                    var syntax = function.tqqsqlfunctionsyntaxs.FirstOrDefault(f => f.DatabaseType == "MySQL");
                    // Assumes the MySQL syntax row exists, as on import; a missing row throws here
                    // after the routine has already been replaced.
                    syntax.DatabaseType = "MySQL";
                    syntax.SyntaxTemplate = ConvertParamsToPlaceholders(functionSignature, parser.result.HasBacktick);
                    syntax.FunctionContent = scripttoExec;

                    //replace the arguments
                    var param = context.tqqsqlfunctionparameters.Where(p => p.FunctionId == function.FunctionId);
                    // Old parameter rows are queued for deletion and the reparsed ones for
                    // insertion; both take effect in the single SaveChanges below.
                    context.tqqsqlfunctionparameters.RemoveRange(param);
                    var argumentNames = parser.result.FunctionArguments.Select((f, index) => new tqqsqlfunctionparameter
                    {
                        FunctionId = function.FunctionId,
                        ParameterName = f.ParameterName,
                        ParameterType = "Column",
                        DataType = f.DataType,
                        IsRequired = true,
                        ParameterOrder = f.ParameterOrder
                    }).ToList();
                    context.tqqsqlfunctionparameters.AddRange(argumentNames);

                    // Commits tag changes, metadata, syntax and parameters together.
                    context.SaveChanges();

                    // --- Save to SQL Objects AutoSave folder if configured ---
                    string savedSQLObjectsFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                    // The updated script is written to the optional folder under the new name with
                    // a fresh timestamp.
                    if (!string.IsNullOrEmpty(savedSQLObjectsFolderPath))
                    {
                        if (!Directory.Exists(savedSQLObjectsFolderPath))
                        {
                            Directory.CreateDirectory(savedSQLObjectsFolderPath);
                        }

                        string currentFileName = function.FunctionName + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".sql";
                        string filePath = Path.Combine(savedSQLObjectsFolderPath, currentFileName);
                        using (FileStream fs = File.Create(filePath))
                        {
                            // Write UTF-8 with signature at start of file
                            string contentWithSignature = MySQLFunctionParser.CleanScriptForStorage(scripttoExec);
                            byte[] buffer = new UTF8Encoding(true).GetBytes(contentWithSignature);
                            fs.Write(buffer, 0, buffer.Length);
                        }
                    }
                }
                else
                { 
                    // Path without a new script: metadata is always updated, and the routine is
                    // touched only when the scope changes.
                    function.Description = model.FunctionDescr;
                    function.DatabaseTypes = "MySQL";
                    function.IsActive = model.IsActive;
                    function.ModifiedDate = DateTime.Now;
                    function.ModifiedBy = existingUser.UserName;

                    // Scope change without a new script: the stored content is reparsed, renamed
                    // with or without a database suffix, dropped under its old name and
                    // re-created. If the stored content fails to parse, nothing in this block runs
                    // and catalog and schema keep their old values.
                    if (scopeChanged)
                    {
                        //update syntax
                        var syntax = function.tqqsqlfunctionsyntaxs.FirstOrDefault(f => f.DatabaseType == "MySQL");
                        if (syntax != null && !string.IsNullOrEmpty(syntax.FunctionContent))
                        {
                            var parser = new MySQLFunctionParser(syntax.FunctionContent);
                            parser.ParseFromScript();
                            
                            if (parser.result.ErrorMsgs == null || !parser.result.ErrorMsgs.Any())
                            {
                                var techName = parser.result.TechnicalImportedFunctionName;
                                var functionNameForComparison = techName;
                                
                                // Append the target database name as suffix when converting to database scope,
                                // or strip the original catalog suffix when converting to global scope
                                if (!model.IsGlobalFunction)
                                {
                                    var sanitizedDb = Regex.Replace(selectedDatabase.DatabaseName, @"[^\w]", "_");
                                    var dbSuffix = $"_{sanitizedDb}";

                                    // Example towards database scope: techName "fn_tax" with
                                    // database "Sales" becomes "fn_tax_Sales", and then
                                    // "fn_tax_sales" once lowercased below.
                                    if (techName.EndsWith(dbSuffix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        functionNameForComparison = techName;
                                    }
                                    else
                                    {
                                        functionNameForComparison = $"{techName}{dbSuffix}";
                                    }
                                }
                                else
                                {
                                    // Converting to Global - remove catalog suffix if it exists
                                    var origCatalog = Regex.Replace(function.SQLCatalog ?? string.Empty, @"[^\w]", "_");
                                    var origDbSuffix = $"_{origCatalog}";
                                    // Example towards global: catalog "Sales" gives suffix
                                    // "_Sales"; "fn_tax_sales" ends with it ignoring case, so the
                                    // name becomes "fn_tax".
                                    if (techName.EndsWith(origDbSuffix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        functionNameForComparison = techName.Substring(0, techName.Length - origDbSuffix.Length);
                                    }
                                }
                                
                                // Case is applied after the suffix logic, so an appended database
                                // suffix is lowercased too when the script used no backticks.
                                functionNameForComparison = parser.result.HasBacktick ? functionNameForComparison : functionNameForComparison.ToLower();
                                
                                // Check duplicates
                                var duplicatedTechnicalName = context.tqqsqlfunctions.Any(a => a.FunctionName.Equals(functionNameForComparison) && a.FunctionId != model.FunctionId);
                                // The duplicate check uses the final name, excluding this
                                // function's own row.
                                if (duplicatedTechnicalName) throw new Exception("This technical name already exists on either database or function management table.");
                                
                                //drop old function
                                _executor.ExecuteNonQuery($"DROP FUNCTION IF EXISTS {function.FunctionName}");
                                
                                var scripttoExec = ReplaceFunctionNameInScriptMySQL(syntax.FunctionContent, functionNameForComparison, parser.result.HasBacktick);
                                scripttoExec = MySQLFunctionParser.CleanScriptForStorage(scripttoExec);
                                // Runs the renamed stored content after a single cleanup pass.
                                _executor.ExecuteNonQuery(scripttoExec);
                                
                                // Update function record
                                function.FunctionName = parser.result.HasBacktick ? functionNameForComparison : functionNameForComparison.ToLower();
                                // Catalog and schema change together with the name, so the record
                                // matches the re-created routine.
                                function.SQLCatalog = newCatalog;
                                function.SQLSchema = newSchema;
                                var functionSignature = BuildSignatureWithNewNameMySQL(parser.result.FunctionSignature, functionNameForComparison, parser.result.HasBacktick);
                                function.WrapperTemplate = functionSignature;
                                
                                syntax.SyntaxTemplate = ConvertParamsToPlaceholders(functionSignature, parser.result.HasBacktick);
                                syntax.FunctionContent = scripttoExec;
                            }
                        }
                    }
                    else
                    {
                        // No scope change: the record takes the requested catalog and schema
                        // directly, without renaming or re-creating the routine.
                        function.SQLCatalog = newCatalog;
                        function.SQLSchema = newSchema;
                    }

                    //if the script parser failed to parse the script, KEEP the old parsed parameters.
                    var syntaxForParams = function.tqqsqlfunctionsyntaxs.FirstOrDefault(f => f.DatabaseType == "MySQL");
                    if (syntaxForParams != null && !string.IsNullOrEmpty(syntaxForParams.FunctionContent))
                    {
                        var parser = new MySQLFunctionParser(syntaxForParams.FunctionContent);
                        parser.ParseFromScript();
                        if (parser.result.ErrorMsgs == null || !parser.result.ErrorMsgs.Any())
                        {
                            //replace the arguments
                            var param = context.tqqsqlfunctionparameters.Where(p => p.FunctionId == function.FunctionId);
                            // Parameter rows are rebuilt from whatever content is stored now, so a
                            // rename above is reflected; when parsing fails the old rows stay.
                            context.tqqsqlfunctionparameters.RemoveRange(param);
                            var argumentNames = parser.result.FunctionArguments.Select((f, index) => new tqqsqlfunctionparameter
                            {
                                FunctionId = function.FunctionId,
                                ParameterName = f.ParameterName,
                                ParameterType = "Column",
                                DataType = f.DataType,
                                IsRequired = true,
                                ParameterOrder = f.ParameterOrder
                            }).ToList();
                            context.tqqsqlfunctionparameters.AddRange(argumentNames);
                        }
                    }

                    // Commits tags, metadata and any scope-change edits made in this branch.
                    context.SaveChanges();
                }

                // Categories in the response come from the requested ids, not from the entity, so
                // they reflect the update even before tags are reloaded.
                var categories = context.tqqsqlfunctioncategorys
                                    .Where(c => newCategoryIds.Contains(c.FunctionCategoryId))
                                    .Select(c => new GetFunctionCategoryModel
                                    {
                                        FunctionCategoryId = c.FunctionCategoryId,
                                        FunctionCategory = c.FunctionCategory
                                    })
                                    .ToList();

                // Response arguments are reparsed from the final syntax content and overlaid with
                // saved ParameterType and IsRequired by name, as in the detail view.
                var syntaxAfterUpdate = function.tqqsqlfunctionsyntaxs.FirstOrDefault(f => f.DatabaseType == "MySQL");
                var arguments = new List<FunctionArgument>();
                if (syntaxAfterUpdate != null && !string.IsNullOrEmpty(syntaxAfterUpdate.FunctionContent))
                {
                    var parser = new MySQLFunctionParser(syntaxAfterUpdate.FunctionContent);
                    parser.ParseFromScript();
                    arguments = parser.result.FunctionArguments;
                    foreach (var arg in arguments)
                    {
                        var param = function.tqqsqlfunctionparameters.FirstOrDefault(p => p.ParameterName == arg.ParameterName);
                        if (param != null)
                        {
                            arg.ParameterType = param.ParameterType;
                            arg.IsRequired = param.IsRequired;
                        }
                    }
                }

                // Usage lists are queried after saving and reflect the relations at that point.
                var usageViews = context.tqqsqlfunctionrelations
                    .Where(fr => fr.FunctionId == function.FunctionId && fr.SQLViewId != null)
                    .Join(context.tqqsqlviews, 
                        fr => fr.SQLViewId, 
                        v => v.SQLViewId, 
                        (fr, v) => new FunctionUsageModel
                        {
                            Id = v.SQLViewId,
                            Name = v.ViewName,
                            UsageType = "View",
                            CreatedDate = v.DateCreated,
                            CreatedBy = v.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                var usageQueries = context.tqqsqlfunctionrelations
                    .Where(fr => fr.FunctionId == function.FunctionId && fr.SQLExecId != null)
                    .Join(context.tqqsqlexecs, 
                        fr => fr.SQLExecId, 
                        q => q.SQLExecId, 
                        (fr, q) => new FunctionUsageModel
                        {
                            Id = q.SQLExecId,
                            Name = q.SQLName,
                            UsageType = "Query",
                            CreatedDate = q.DateCreated,
                            CreatedBy = q.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                // Success is set only when no step above threw; failures reach the caller as
                // exceptions, not as IsSuccess false.
                result.IsSuccess = true;
                result.FunctionContent = syntaxAfterUpdate?.FunctionContent;
                result.FunctionId = function.FunctionId;
                result.FunctionName = function.FunctionName;
                result.Categories = categories;
                result.IsActive = function.IsActive;
                result.FunctionDescr = function.Description;
                result.CreatedBy = function.CreatedBy;
                result.ModifiedBy = function.ModifiedBy;
                result.DateCreated = function.CreatedDate;
                result.ModifiedDate = function.ModifiedDate;
                result.FunctionArguments = arguments;
                result.UsedInViews = usageViews;
                result.UsedInQueries = usageQueries;

                return result;
            }
        }
        /// <summary>
        /// Returns the category with the given name, creating it first when none exists, so calling
        /// it twice with the same name yields one row. The name is compared as the database
        /// compares it, and a blank or missing name throws.
        /// </summary>
        private CreateFunctionCategoryResponse AddFunctionCategoryMySQL(CreateFunctionCategoryRequest model)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                if (model == null || string.IsNullOrWhiteSpace(model.FunctionCategory)) throw new InvalidOperationException("Category name is required");

                var existingCategory = context.tqqsqlfunctioncategorys.FirstOrDefault(c => c.FunctionCategory == model.FunctionCategory);
                if (existingCategory != null)
                {
                    return new CreateFunctionCategoryResponse
                    {
                        FunctionCategoryId = existingCategory.FunctionCategoryId,
                        FunctionCategory = existingCategory.FunctionCategory
                    };
                }

                var newCategory = new tqqsqlfunctioncategory
                {
                    FunctionCategory = model.FunctionCategory,
                    CreatedDate = DateTime.Now
                };

                // CreatedDate is set to local time; the new id is read back after SaveChanges.
                context.tqqsqlfunctioncategorys.Add(newCategory);
                context.SaveChanges();

                return new CreateFunctionCategoryResponse
                {
                    FunctionCategoryId = newCategory.FunctionCategoryId,
                    FunctionCategory = newCategory.FunctionCategory
                };
            }
        }

        /// <summary>
        /// Toggles IsActive on a visible function that nothing uses, and returns true only when
        /// SaveChanges reports written rows.
        /// </summary>
        private bool UpdateFunctionStatusMySQL(ImportFunctionBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                var function = context.tqqsqlfunctions.FirstOrDefault(f => f.FunctionId == model.FunctionId);
                if (function == null) throw new Exception("Function is not found.");
                // The scope covers all of the user's databases, so no database id is needed to
                // change a status.
                var authorizedDatabases = ResolveFunctionScope(userId, null, false);
                EnsureFunctionInScope(function, authorizedDatabases);

                var inUse = context.tqqsqlfunctionrelations.Any(r => r.FunctionId == model.FunctionId);
                // Any relation row blocks the change, in the same way as a script replacement.
                if (inUse) throw new Exception("Function is currently in use and cannot be updated");

                function.IsActive = model.IsActive;

                return context.SaveChanges() > 0;
            }
        }

        /// <summary>
        /// Decides scalar-ness by pattern alone: after lowercasing, the text must contain
        /// "returns", whitespace and one of the listed types, optionally followed by a
        /// parenthesised size. Example: "RETURNS DECIMAL(10,2)" matches, "RETURNS TABLE" does not.
        /// The match can occur anywhere in the text, comments included.
        /// </summary>
        private bool IsScalarFunctionMySQL(string script)
        {
            if (string.IsNullOrWhiteSpace(script)) return false;

            var normalized = script.ToLower();
            var returnMatch = @"returns\s+(int|integer|bigint|smallint|tinyint|decimal|numeric|float|double|real|char|varchar|text|tinytext|mediumtext|longtext|enum|set|date|datetime|timestamp|time|year|json|blob|binary|varbinary|boolean)(\s*\([^)]+\))?";

            return Regex.IsMatch(normalized, returnMatch);
        }

        /// <summary>
        /// Removes DROP FUNCTION statements that start a line, case-insensitively. Each match runs
        /// lazily up to its first semicolon and takes the whitespace after it, including any blank
        /// lines. Example: "DROP FUNCTION IF EXISTS fn;\r\n\r\nCREATE ..." becomes "CREATE ...".
        /// Blank input is returned unchanged.
        /// </summary>
        private string RemoveDropFunctionStatements(string script)
        {
            if (string.IsNullOrWhiteSpace(script)) return script;
            
            // Remove all DROP FUNCTION statements anywhere in the script
            // Pattern matches: DROP FUNCTION [IF EXISTS] ... ; and the following newlines
            string dropPattern = @"(?im)^\s*DROP\s+FUNCTION\b[\s\S]*?;\s*\r?\n?";
            return Regex.Replace(script, dropPattern, string.Empty);
        }

        /// <summary>
        /// Reformats a script line by line. Blank lines are dropped and every kept line is trimmed.
        /// Listed keywords are uppercased outside quoted strings, and lines are indented four
        /// spaces per open BEGIN. Only a line containing BEGIN raises the level, while any line
        /// starting with END, END IF included, lowers it, clamped at zero. Lines are joined with
        /// the environment's newline and the trailing one is trimmed.
        /// </summary>
        private string FormatSqlScript(string script)
        {
            if (string.IsNullOrWhiteSpace(script)) return script;
            
            // Normalize consecutive blank lines: reduce 3+ blank lines to maximum 2 blank lines
            script = Regex.Replace(script, @"(\r?\n){3,}", "\r\n\r\n");
            
            var lines = script.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var formatted = new StringBuilder();
            int indentLevel = 0;
            
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                
                // Blank lines are skipped here, so the output contains none at all.
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }
                
                // Skip comment lines (READ but don't process)
                // Comments: -- or /*
                bool isComment = trimmed.StartsWith("--") || trimmed.StartsWith("/*");
                
                if (!isComment)
                {
                    // Capitalize SQL keywords for consistency
                    // Only for non-comment lines
                    trimmed = Regex.Replace(
                        trimmed,
                        @"'(?:[^'\\]|''|\\.)*'?|""(?:[^""\\]|""""|\\.)*""?|\b(CREATE|FUNCTION|DEFINER|RETURNS|DETERMINISTIC|READS|SQL|DATA|BEGIN|END|RETURN|DECLARE|SET|IF|THEN|ELSE|ELSEIF|WHILE|DO|LOOP|REPEAT|UNTIL|CASE|WHEN|SELECT|FROM|WHERE|AND|OR|JOIN|LEFT|RIGHT|INNER|OUTER|ON|GROUP|ORDER|BY|HAVING|VARCHAR|INT|INTEGER|DECIMAL|DATETIME|DATE|TIME|TIMESTAMP|FLOAT|DOUBLE|CHAR|TEXT|BIGINT|SMALLINT|TINYINT|BOOLEAN|JSON|BLOB|BINARY|ENUM|SET)\b",
                        m => m.Groups[1].Success ? m.Value.ToUpper() : m.Value,
                        RegexOptions.IgnoreCase
                    );
                }
                
                // Adjust indent: END should decrease indent before appending
                if (!isComment && Regex.IsMatch(trimmed, @"^\s*\bEND\b", RegexOptions.IgnoreCase))
                {
                    // The level drops before the END line is written, so END lines up with its
                    // BEGIN. Example: "begin", "declare x int;", "end" become "BEGIN", four spaces
                    // plus "DECLARE x INT;", then "END".
                    indentLevel = Math.Max(0, indentLevel - 1);
                }
                
                // Apply indentation and append line
                formatted.AppendLine(new string(' ', indentLevel * 4) + trimmed);
                
                // Increase indent after BEGIN
                // Skip comments - don't read the BEGIN inside comments
                if (!isComment && Regex.IsMatch(trimmed, @"\bBEGIN\b", RegexOptions.IgnoreCase))
                {
                    // The increase applies after appending, so BEGIN stays at the outer level and
                    // the following lines are indented.
                    indentLevel++;
                }
            }
            
            return formatted.ToString().TrimEnd();
        }

        /// <summary>
        /// Builds a description from the header comments before the CREATE FUNCTION line. It
        /// collects "-- Description:" values plus later non-empty "--" lines once a description has
        /// started, and keeps the last Author and Create date values. These are joined as "text |
        /// Author: x | Created: y". Example: "-- Author: X", "-- Description: Computes tax", "--
        /// on gross pay" give "Computes tax", a line break, "on gross pay | Author: X". It returns
        /// null when nothing is found.
        /// </summary>
        private string ExtractDescriptionFromScript(string script)
        {
            if (string.IsNullOrWhiteSpace(script)) return null;
            
            var lines = script.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var descriptionBuilder = new StringBuilder();
            string author = null;
            string createDate = null;
            
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                
                // Stop at CREATE FUNCTION statement
                if (Regex.IsMatch(trimmed, @"^\s*CREATE\s+(OR\s+REPLACE\s+)?(DEFINER\s*=\s*[^\s]+\s+)?FUNCTION", RegexOptions.IgnoreCase))
                {
                    // Comments after the CREATE line, including those inside the function body,
                    // are never read.
                    break;
                }
                
                // Skip separator lines
                if (Regex.IsMatch(trimmed, @"^--\s*=+\s*$"))
                {
                    // Lines such as "-- =====" are skipped and never become description text.
                    continue;
                }
                
                // Extract Author
                var authorMatch = Regex.Match(trimmed, @"^--\s*Author\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (authorMatch.Success)
                {
                    author = authorMatch.Groups[1].Value.Trim();
                    continue;
                }
                
                // Extract Create date
                var createDateMatch = Regex.Match(trimmed, @"^--\s*Create\s+date\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (createDateMatch.Success)
                {
                    createDate = createDateMatch.Groups[1].Value.Trim();
                    continue;
                }
                
                // Extract description field value
                var descMatch = Regex.Match(trimmed, @"^--\s*Description\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (descMatch.Success)
                {
                    // Several Description lines are all kept, each on its own line.
                    descriptionBuilder.AppendLine(descMatch.Groups[1].Value.Trim());
                    continue;
                }
                
                // Extract other comment lines as description if not already processed and content exists
                if (descriptionBuilder.Length > 0 && trimmed.StartsWith("--"))
                {
                    var commentLine = trimmed.Substring(2).Trim();
                    if (!string.IsNullOrEmpty(commentLine))
                    {
                        descriptionBuilder.AppendLine(commentLine);
                    }
                }
            }
            
            var result = new StringBuilder();
            
            // Add description
            if (descriptionBuilder.Length > 0)
            {
                result.Append(descriptionBuilder.ToString().Trim());
            }
            
            // Append metadata
            if (!string.IsNullOrEmpty(author))
            {
                if (result.Length > 0) result.Append(" | ");
                result.Append($"Author: {author}");
            }
            
            if (!string.IsNullOrEmpty(createDate))
            {
                if (result.Length > 0) result.Append(" | ");
                result.Append($"Created: {createDate}");
            }
            
            // Null rather than an empty string when no description, author or date was found.
            return result.Length > 0 ? result.ToString() : null;
        }

        /// <summary>
        /// Replaces the identifier after the first CREATE [DEFINER=...] FUNCTION and after the
        /// first CREATE OR REPLACE FUNCTION with newFunctionName. The identifier pattern spans
        /// backticks, letters, digits, underscores and dots, so a prefix such as "`payroll`.`fn`"
        /// is replaced whole while the parameter list is untouched. Example: ("CREATE FUNCTION
        /// Payroll.FnTax(p INT)", "fn_tax_sales", false) gives "CREATE FUNCTION fn_tax_sales(p
        /// INT)".
        /// </summary>
        private string ReplaceFunctionNameInScriptMySQL(string script, string newFunctionName, bool hasBacktick)
        {
            if (string.IsNullOrWhiteSpace(script) || string.IsNullOrWhiteSpace(newFunctionName)) return script;

            // Replace function name - handles schema references like taxonomy.FunctionName
            // Also handles backticked identifiers and preserves CREATE OR REPLACE / CREATE FUNCTION
            var pattern = @"(?is)\b(CREATE\s+(?:DEFINER\s*=\s*[^\s]+\s+)?FUNCTION)\s+([`A-Za-z0-9_\.]+)";
            // The first pattern cannot match a CREATE OR REPLACE header, because OR REPLACE is
            // neither DEFINER nor FUNCTION; that form is handled by the second pass.
            var regex = new Regex(pattern);
            
            var updatedScript = regex.Replace(script, m =>
            {
                var prefix = m.Groups[1].Value; // "CREATE FUNCTION"
                string newIdentifier;
                if (hasBacktick)
                {
                    // With backticks the name is wrapped once unless it already carries them;
                    // without backticks it is lowercased, as in the other naming helpers.
                    newIdentifier = newFunctionName.StartsWith("`") && newFunctionName.EndsWith("`") 
                        ? newFunctionName 
                        : $"`{newFunctionName}`";
                }
                else
                {
                    newIdentifier = newFunctionName.ToLower();
                }
                return $"{prefix} {newIdentifier}";
            }, count: 1);

            // Also handle "CREATE OR REPLACE FUNCTION"
            var patternWithOrReplace = @"(?is)\b(CREATE\s+OR\s+REPLACE\s+FUNCTION)\s+([`A-Za-z0-9_\.]+)";
            var regexWithOrReplace = new Regex(patternWithOrReplace);
            updatedScript = regexWithOrReplace.Replace(updatedScript, m =>
            {
                var prefix = m.Groups[1].Value; // "CREATE OR REPLACE FUNCTION"
                string newIdentifier;
                if (hasBacktick)
                {
                    newIdentifier = newFunctionName.StartsWith("`") && newFunctionName.EndsWith("`") 
                        ? newFunctionName 
                        : $"`{newFunctionName}`";
                }
                else
                {
                    newIdentifier = newFunctionName.ToLower();
                }
                return $"{prefix} {newIdentifier}";
            }, count: 1);

            return updatedScript;
        }

        /// <summary>
        /// Keeps everything from the first "(" of the signature and puts the new name in front,
        /// backticked or lowercased like the script rewrite. Example: ("Payroll.FnTax(p1 INT)",
        /// "fn_tax_sales", false) gives "fn_tax_sales(p1 INT)". Blank inputs return the original
        /// signature.
        /// </summary>
        private string BuildSignatureWithNewNameMySQL(string originalSignature, string newFunctionName, bool hasBacktick)
        {
            if (string.IsNullOrWhiteSpace(originalSignature) || string.IsNullOrWhiteSpace(newFunctionName)) return originalSignature;

            var parenIndex = originalSignature.IndexOf('(');
            // No "(" at all, or one at position 0, leaves no name to replace, so only the new name
            // is returned.
            if (parenIndex <= 0) 
            {
                // No signature, just return function name
                string functionNameToReturn;
                if (hasBacktick)
                {
                    functionNameToReturn = newFunctionName.StartsWith("`") && newFunctionName.EndsWith("`") 
                        ? newFunctionName 
                        : $"`{newFunctionName}`";
                }
                else
                {
                    functionNameToReturn = newFunctionName.ToLower();
                }
                return functionNameToReturn;
            }

            var argsWithTypes = originalSignature.Substring(parenIndex);
            
            string newNameToUse;
            if (hasBacktick)
            {
                newNameToUse = newFunctionName.StartsWith("`") && newFunctionName.EndsWith("`") 
                    ? newFunctionName 
                    : $"`{newFunctionName}`";
            }
            else
            {
                newNameToUse = newFunctionName.ToLower();
            }

            return $"{newNameToUse}{argsWithTypes}";
        }

        /// <summary>
        /// Prepares a signature for use as a template. With backticks, identifiers starting with
        /// fQQ that are not already next to a backtick are wrapped in them. Each ":word" marker is
        /// then replaced by a numbered placeholder in order of appearance. Example: "fn(:a, :b)"
        /// gives "fn({0}, {1})".
        /// </summary>
        private string ConvertParamsToPlaceholders(string sql, bool hasBacktick)
        {
            if (string.IsNullOrWhiteSpace(sql)) return sql;

            // Ensure parameter identifiers (fQQ...) are properly quoted when backticks are used
            if (hasBacktick)
            {
                // Find parameter identifiers that aren't already backticked and wrap them
                sql = Regex.Replace(sql, @"(?<!`)(\bfQQ\w+\b)(?!`)", m => $"`{m.Value}`", RegexOptions.IgnoreCase);
            }

            int index = 0;
            // The counter lives in this call's closure, so numbering restarts at 0 on every call.
            return Regex.Replace(sql, @":\w+", m => $"{{{index++}}}");
        }

        /// <summary>
        /// Reports which views and queries reference a visible function; TotalUsageCount adds the
        /// two de-duplicated lists. DeleteImportedFunction instead counts raw relation rows.
        /// </summary>
        public override FunctionUsageResponseModel GetFunctionUsage(int functionId, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.View, userId);

                var function = context.tqqsqlfunctions
                    .FirstOrDefault(f => f.FunctionId == functionId);

                if (function == null)
                    throw new Exception("Function is not found.");

                // The full authorized scope is used; a global function passes regardless of it.
                var authorizedDatabases = ResolveFunctionScope(userId);
                EnsureFunctionInScope(function, authorizedDatabases);
                var functionDatabaseScope = ResolveFunctionDatabaseScope(function, authorizedDatabases);

                // Get views using this function
                var usageViews = context.tqqsqlfunctionrelations
                    .Where(fr => fr.FunctionId == functionId && fr.SQLViewId != null)
                    .Join(context.tqqsqlviews,
                        fr => fr.SQLViewId,
                        v => v.SQLViewId,
                        (fr, v) => new FunctionUsageModel
                        {
                            Id = v.SQLViewId,
                            Name = v.ViewName,
                            UsageType = "View",
                            CreatedDate = v.DateCreated,
                            CreatedBy = v.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                // Get queries using this function
                var usageQueries = context.tqqsqlfunctionrelations
                    .Where(fr => fr.FunctionId == functionId && fr.SQLExecId != null)
                    .Join(context.tqqsqlexecs,
                        fr => fr.SQLExecId,
                        q => q.SQLExecId,
                        (fr, q) => new FunctionUsageModel
                        {
                            Id = q.SQLExecId,
                            Name = q.SQLName,
                            UsageType = "Query",
                            CreatedDate = q.DateCreated,
                            CreatedBy = q.CreatedBy
                        })
                    .Distinct()
                    .ToList();

                return new FunctionUsageResponseModel
                {
                    FunctionId = functionId,
                    FunctionName = function.FunctionName,
                    DatabaseId = functionDatabaseScope?.DatabaseId,
                    DatabaseName = functionDatabaseScope?.DatabaseName,
                    UsedInViews = usageViews,
                    UsedInQueries = usageQueries,
                    TotalUsageCount = usageViews.Count + usageQueries.Count
                };
            }
        }

        /// <summary>
        /// Deletes an unused, visible function. A missing function is reported in the response
        /// rather than thrown, while an out-of-scope one throws from EnsureFunctionInScope.
        /// Relation rows block the delete and are reported with their count. Otherwise the routine
        /// is dropped first, then tags, parameters and the record are removed in one SaveChanges.
        /// Failures from that point are returned as a message instead of thrown.
        /// </summary>
        public override DeleteFunctionResponseModel DeleteImportedFunction(int functionId, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);

                var function = context.tqqsqlfunctions.FirstOrDefault(f => f.FunctionId == functionId);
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
                var authorizedDatabases = ResolveFunctionScope(userId, null, false);
                EnsureFunctionInScope(function, authorizedDatabases);

                // Check if function is currently being used
                var usageCount = context.tqqsqlfunctionrelations.Count(fr => fr.FunctionId == functionId);
                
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

                try
                {
                    // Drop the function from the database
                    _executor.ExecuteNonQuery($"DROP FUNCTION IF EXISTS `{function.FunctionName}`;");

                    // Remove from function categories
                    var categoryRelations = context.tqqsqlfunctioncattags.Where(fc => fc.FunctionId == functionId);
                    context.tqqsqlfunctioncattags.RemoveRange(categoryRelations);

                    // Remove function parameters
                    var parameters = context.tqqsqlfunctionparameters.Where(fa => fa.FunctionId == functionId);
                    context.tqqsqlfunctionparameters.RemoveRange(parameters);

                    // Remove the function itself
                    context.tqqsqlfunctions.Remove(function);

                    // IsSuccess depends on SaveChanges reporting at least one written row.
                    int result = context.SaveChanges();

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
        /// Lists routines of the connection's current database that are not yet catalogued. It
        /// reads ROUTINES, then queries PARAMETERS for each function and rebuilds a CREATE FUNCTION
        /// script from the name, parameters, return type and body. Functions whose lowercased name
        /// already exists in the catalogue are then dropped from the list. Every result is marked
        /// selected and global for the bulk import screen.
        /// </summary>
        public override ScanExistingFunctionsResponseModel ScanExistingFunctions(CommonPELRIMEXRequestModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.View, userId);

                if (model != null && model.DatabaseId > 0)
                {
                    // Only validates the requested database id; its result is not used, and the
                    // scan itself always reads DATABASE().
                    ResolveFunctionScope(userId, model.DatabaseId, true);
                }

                // Query to get all user-defined functions from information_schema
                string scanQuery = @"
                    SELECT 
                        ROUTINE_SCHEMA AS `Schema`,
                        ROUTINE_NAME AS FunctionName,
                        ROUTINE_CATALOG AS Catalog,
                        ROUTINE_DEFINITION AS Definition,
                        DATA_TYPE AS ReturnType,
                        DTD_IDENTIFIER AS ReturnTypeDetails,
                        (SELECT COUNT(*) 
                         FROM INFORMATION_SCHEMA.PARAMETERS 
                         WHERE SPECIFIC_NAME = r.ROUTINE_NAME 
                         AND SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA) AS ParameterCount
                    FROM INFORMATION_SCHEMA.ROUTINES r
                    WHERE ROUTINE_TYPE = 'FUNCTION'
                    AND ROUTINE_SCHEMA = DATABASE()
                    ORDER BY ROUTINE_NAME";

                var discoveredFunctions = new List<ScannedFunctionModel>();
                // Loaded before the connection block, because the using below disposes the
                // context's connection when it ends.
                var alreadyImportedNames = context.tqqsqlfunctions
                    .Select(f => f.FunctionName.ToLower())
                    .ToList();

                // The using disposes the context's own connection on exit; the context runs no
                // further queries after this block.
                using (var connection = context.Database.Connection)
                {
                    // The connection is closed at the end only when this method opened it.
                    bool wasOpen = connection.State == System.Data.ConnectionState.Open;
                    if (!wasOpen) connection.Open();

                    try
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = scanQuery;
                            // This reader is disposed before the per-function queries start, as a
                            // MySQL connection serves one open reader at a time.
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string functionName = reader["FunctionName"].ToString();
                                    string definition = reader["Definition"].ToString();
                                    // ReturnType takes DTD_IDENTIFIER, the full type such as
                                    // "decimal(10,2)", rather than the bare DATA_TYPE.
                                    string returnType = reader["ReturnTypeDetails"].ToString();
                                    
                                    var scannedFunction = new ScannedFunctionModel
                                    {
                                        FunctionName = functionName,
                                        Schema = reader["Schema"].ToString(),
                                        Catalog = reader["Catalog"] != DBNull.Value ? reader["Catalog"].ToString() : "",
                                        ParameterCount = Convert.ToInt32(reader["ParameterCount"]),
                                        ReturnType = returnType,
                                        Definition = definition,
                                        Parameters = new List<FunctionArgument>(),
                                        IsSelected = true, // All functions are selected by default
                                        IsGlobalScope = true // Auto-scanned functions are global by default
                                    };

                                    discoveredFunctions.Add(scannedFunction);
                                }
                            }
                        }

                        // For each discovered function, get parameter details
                        foreach (var func in discoveredFunctions)
                        {
                            // PARAMETER_MODE IS NOT NULL skips the row MySQL keeps for a
                            // function's return value, which the ParameterCount subquery above
                            // still counts. A two-argument function therefore reports
                            // ParameterCount 3 but gets two parameters here.
                            string paramQuery = @"
                                SELECT 
                                    PARAMETER_NAME AS ParameterName,
                                    DATA_TYPE AS DataType,
                                    DTD_IDENTIFIER AS DataTypeDetails,
                                    ORDINAL_POSITION AS Position
                                FROM INFORMATION_SCHEMA.PARAMETERS
                                WHERE SPECIFIC_NAME = @FunctionName
                                AND SPECIFIC_SCHEMA = DATABASE()
                                AND PARAMETER_MODE IS NOT NULL
                                ORDER BY ORDINAL_POSITION";

                            // One parameterized query per function, bound by name, on the same
                            // open connection.
                            using (var paramCommand = connection.CreateCommand())
                            {
                                paramCommand.CommandText = paramQuery;
                                var funcNameParam = paramCommand.CreateParameter();
                                funcNameParam.ParameterName = "@FunctionName";
                                funcNameParam.Value = func.FunctionName;
                                paramCommand.Parameters.Add(funcNameParam);

                                using (var paramReader = paramCommand.ExecuteReader())
                                {
                                    while (paramReader.Read())
                                    {
                                        string dataTypeDetails = paramReader["DataTypeDetails"].ToString();
                                        func.Parameters.Add(new FunctionArgument
                                        {
                                            ParameterName = paramReader["ParameterName"].ToString(),
                                            DataType = dataTypeDetails
                                        });
                                    }
                                }
                            }

                            // Construct the function definition
                            string paramList = string.Join(", ",
                                func.Parameters.Select(p => $"{p.ParameterName} {p.DataType.ToUpper()}"));
                            
                            // Example: `fn_tax` with p1 of type int, returning decimal(10,2), with
                            // body "RETURN p1*2" becomes "CREATE FUNCTION `fn_tax`(p1 INT)",
                            // "RETURNS DECIMAL(10,2)", "DETERMINISTIC", "RETURN p1*2" on separate
                            // lines. DETERMINISTIC is always added, whatever the routine declared.
                            string definitionScript = $"CREATE FUNCTION `{func.FunctionName}`({paramList})\r\nRETURNS {func.ReturnType.ToUpper()}\r\nDETERMINISTIC\r\n{func.Definition}";
                            func.Definition = definitionScript;
                        }
                    }
                    finally
                    {
                        if (!wasOpen) connection.Close();
                    }
                }

                // Filter out already imported functions
                var filteredFunctions = discoveredFunctions
                    .Where(f => !alreadyImportedNames.Contains(f.FunctionName.ToLower()))
                    .ToList();

                // The difference between discovered and returned functions is reported as the
                // already-imported count.
                int alreadyImportedCount = discoveredFunctions.Count - filteredFunctions.Count;

                return new ScanExistingFunctionsResponseModel
                {
                    DiscoveredFunctions = filteredFunctions,
                    TotalDiscovered = discoveredFunctions.Count,
                    AlreadyImported = alreadyImportedCount
                };
            }
        }

        /// <summary>
        /// Imports many scripts by sending each through CreateImportedFunction with executeScript
        /// false. A global item is only recorded, while a database-scoped one is still dropped and
        /// created under its suffixed name. Every item is tagged with a "General" category, created
        /// first if missing. Each item saves separately and failures are collected per item, so
        /// earlier successes remain when a later item fails.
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
                // An empty request returns with only this message and zero counts.
                response.ErrorMessages.Add("No functions provided for import");
                return response;
            }

            // Create a default "General" function category if not already existing
            var defaultCategory = AddFunctionCategoryMySQL(new CreateFunctionCategoryRequest
            {
                FunctionCategory = "General"
            });
            // The same id is used for every item, so imported functions get exactly one category.
            int defaultCategoryId = defaultCategory.FunctionCategoryId;

            foreach (var func in request.Functions)
            {
                try
                {
                    // Convert BulkImportFunctionItem to ImportFunctionBindingModel
                    var importModel = new ImportFunctionBindingModel
                    {
                        FunctionName = func.FunctionName,
                        FunctionDescr = func.FunctionDescr ?? $"Imported from database: {func.FunctionName}",
                        IsGlobalFunction = func.IsGlobalFunction,
                        UsingDatabaseId = func.UsingDatabaseId ?? 0,
                        Data = string.IsNullOrWhiteSpace(func.FunctionContent) ? null : System.Text.Encoding.UTF8.GetBytes(func.FunctionContent),
                        FunctionParamInfos = func.FunctionArguments?.Select(arg => new FunctionParamImportedBindingModel
                        {
                            ParamName = arg.ParameterName,
                            ParameterType = arg.DataType,
                            IsRequired = arg.IsRequired
                        }).ToList(),
                        FunctionCategoryIds = new List<int> { defaultCategoryId }
                    };

                    // CreateImportedFunction handles:
                    // - Parameter parsing and extraction
                    // - Script validation
                    // - Function creation in database
                    // - Function category assignment
                    var createdFunction = CreateImportedFunction(importModel, userId, executeScript: false);

                    // An item counts as created only when a positive FunctionId came back; any
                    // exception is counted as a failure with its message.
                    if (createdFunction != null && createdFunction.FunctionId > 0)
                    {
                        response.SuccessCount++;
                    }
                    else
                    {
                        response.FailedCount++;
                        response.FailedFunctions.Add(func.FunctionName);
                        response.ErrorMessages.Add($"{func.FunctionName}: Failed to create function");
                    }
                }
                catch (Exception ex)
                {
                    response.FailedCount++;
                    response.FailedFunctions.Add(func.FunctionName);
                    // Each failure records the function name and the exception text, and the loop
                    // continues with the next item.
                    response.ErrorMessages.Add($"{func.FunctionName}: {ex.Message}");
                }
            }

            // Counts and messages are returned even when every item failed; the method itself does
            // not throw for item errors.
            return response;
        }
    }
}
