/*
 * Manages SQL Server scalar functions: it lists and pages registered functions and their
 * categories, previews and creates functions from an uploaded CREATE FUNCTION script, updates,
 * activates and deletes them, scans the connected database for unregistered dbo functions, and
 * registers them in bulk. Every public entry point checks the ManageFunction role at View or Use
 * level, and most then resolve the user's authorized databases. A function is reachable only when
 * it is global (no catalog and no schema) or its catalog and schema match an authorized database.
 * Metadata goes through a short-lived context from the factory, while DDL runs through the query
 * executor, so server changes and SaveChanges are separate steps. Database-scoped functions get
 * the sanitized database name as a suffix so same-named functions can coexist, and scripts pass
 * through storage cleaning, DROP removal and formatting before they are parsed, executed, stored
 * or written to the saved-objects folder.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;

using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.IRepository;


namespace WelveRio.Models.Repository
{
    /// <summary>
    /// ManageFunctionRepositoryMSSQL Class
    /// </summary>
    public class ManageFunctionRepositoryMSSQL : ManageFunctionRepositoryBase
    {
        #region Private Fields

        /// <summary>
        /// One logger for the class; it records signing results, update scripts and failed restores
        /// of a previous definition.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ManageFunctionRepositoryMSSQL));
        /// <summary>
        /// Every method calls Create() on this inside a using block, so each call works with its
        /// own context and must materialize results before the block ends.
        /// </summary>
        private readonly ISQLServerPELRIMEXDbContext _sQLServerPELRIMEXDbContext;
        /// <summary>
        /// Runs raw SQL outside the context: ExecuteNonQuery for DROP, CREATE and ADD SIGNATURE,
        /// and ExecuteRawQuery for the return-type lookup. Its statements are not part of any
        /// context SaveChanges.
        /// </summary>
        private readonly IQueryExecutor _executor;
        /// <summary>
        /// Supplies role verification and the list of databases a user is authorized for; all scope
        /// decisions in this class start from it.
        /// </summary>
        private readonly IUtilityWrapper _utilityWrapper;

        #endregion Private Fields

        /// <summary>
        /// ManageFunctionRepositoryMSSQL method
        /// </summary>
        /// <param name="sQLServerPELRIMEXDbContext">ISQLServerPELRIMEXDbContext object</param>
        /// <param name="executor">IQueryExecutor object</param>
        /// <param name="utilityWrapper">IUtilityWrapper object</param>
        public ManageFunctionRepositoryMSSQL(ISQLServerPELRIMEXDbContext sQLServerPELRIMEXDbContext, IQueryExecutor executor,  IUtilityWrapper utilityWrapper)
        {
            // Dependencies are stored as given, with no null checks; a null argument surfaces only
            // when a method first uses it.
            _sQLServerPELRIMEXDbContext = sQLServerPELRIMEXDbContext;
            _executor = executor;
            _utilityWrapper = utilityWrapper;
        }

        #region Public Methods

        /// <summary>
        /// Asks the wrapper whether the user holds the ManageFunction role at the given level and
        /// throws a plain Exception otherwise, so nothing after the call runs without the role.
        /// View guards the listing, detail, usage and scan methods; Use guards upload preview,
        /// create, update, category creation, status, delete and bulk import. The message names the
        /// role by its enum description followed by the level name.
        /// </summary>
        private void EnsureManageFunctionPermission(PELRIMEXPermissionLevel level, string userId)
        {
            var role = PELRIMEXRole.ManageFunction;

            var isAllow = _utilityWrapper.VerifyUserRole(userId, role, level);
            if (!isAllow)
            {
                var msg = $"Requires role level '{Utility.GetEnumDescription(role)} - {level.ToString()}' for this action.";
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Returns the databases the user may work with, passing the requested id on to the
        /// wrapper. It throws only when the caller requires the requested database, an id was given
        /// and the result is empty; otherwise an empty list simply means only global functions are
        /// in reach. Callers that need one specific database still look its id up in the returned
        /// list.
        /// </summary>
        private List<UserDatabasePermissionScopeItem> ResolveFunctionScope(string userId, int? requestedDatabaseId = null, bool requireRequestedDatabase = false)
        {
            var authorizedDatabases = _utilityWrapper.ResolveAuthorizedDatabases(userId, requestedDatabaseId);
            if (requireRequestedDatabase && requestedDatabaseId.HasValue && authorizedDatabases.Count == 0)
            {
                throw new Exception("Database Id is not found or inactive.");
            }

            return authorizedDatabases;
        }

        /// <summary>
        /// Global means both catalog and schema are null or empty; a null function is not global,
        /// which is why EnsureFunctionInScope tests for null first.
        /// </summary>
        private bool IsGlobalFunction(tQQSQLFunction function) =>
            function != null &&
            string.IsNullOrEmpty(function.SQLCatalog) &&
            string.IsNullOrEmpty(function.SQLSchema);

        /// <summary>
        /// Finds the authorized database whose name and schema equal the function's catalog and
        /// schema with ordinal, case-sensitive string equality, or null when nothing matches or the
        /// function is null. Callers use the result to fill DatabaseId and DatabaseName for
        /// display.
        /// </summary>
        private UserDatabasePermissionScopeItem ResolveFunctionDatabaseScope(
            tQQSQLFunction function,
            List<UserDatabasePermissionScopeItem> authorizedDatabases)
        {
            if (function == null)
            {
                return null;
            }

            return authorizedDatabases.FirstOrDefault(db =>
                db.DatabaseName == function.SQLCatalog &&
                db.Schema == function.SQLSchema);
        }

        /// <summary>
        /// Throws for a missing function and for a database-scoped function outside the authorized
        /// list with the same 'Function is not found.' message, so an out-of-scope id is
        /// indistinguishable from an unknown one. Global functions pass for any user that got this
        /// far.
        /// </summary>
        private void EnsureFunctionInScope(
            tQQSQLFunction function,
            List<UserDatabasePermissionScopeItem> authorizedDatabases)
        {
            if (function == null)
            {
                throw new Exception(string.Format("{0} is not found.", "Function"));
            }

            if (IsGlobalFunction(function))
            {
                return;
            }

            var scopedDatabase = ResolveFunctionDatabaseScope(function, authorizedDatabases);
            if (scopedDatabase == null)
            {
                throw new Exception(string.Format("{0} is not found.", "Function"));
            }
        }

        /// <summary>
        /// Get built-in functions list from database
        /// </summary>
        /// <param name="model">QueryModel object</param>
        /// <param name="userId">User id</param>
        /// <returns>GetFunctionsModel object</returns>
        public override GetFunctionsModel GetBuiltInFunctions(QueryModel model, string userId)
        {
            // The catch rethrows with a bare throw, so permission and query exceptions reach the
            // caller unchanged with their original stack trace; each wrapper below has the same
            // shape.
            try
            {
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.View, userId);
                return GetBuiltInFunctionsMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Get function categories list from database
        /// </summary>
        /// <param name="model">QueryModel object</param>
        /// <param name="userId">User id</param>
        /// <returns>GetFunctionCategoriesModel object</returns>
        public override GetFunctionCategoriesModel GetFunctionCategories(QueryModel model, string userId)
        {
            try
            {
                // Listing categories needs only View level, and the category query applies no
                // database scope.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.View, userId);
                return GetFunctionCategoriesMSSQL(model);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Get imported function info from upload file
        /// </summary>
        /// <param name="model">ImportFunctionBindingModel object</param>
        /// <param name="userId">User id</param>
        /// <returns>ImportedFunctionInfoModel object</returns>
        public override ImportedFunctionInfoModel GetImportFunctionInfoFromUploadFile(ImportFunctionBindingModel model, string userId)
        {
            try
            {
                // Preview only reads the upload and the database, yet it requires Use level like
                // the write operations it precedes.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);
                return GetImportFunctionInfoFromUploadFileMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Create imported function
        /// </summary>
        /// <param name="model">ImportFunctionBindingModel object</param>
        /// <param name="userId">User id</param>
        /// <param name="executeScript">Whether to execute the DDL script (default true)</param>
        /// <returns>CreateImportedFunctionModel object</returns>
        public override CreateImportedFunctionModel CreateImportedFunction(ImportFunctionBindingModel model, string userId, bool executeScript = true)
        {
            try
            {
                // Use level is checked once here; executeScript is passed through, but the MSSQL
                // method still executes DDL for database-scoped functions whatever its value.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);
                return CreateImportedFunctionMSSQL(model, userId, executeScript);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Get detail imported function
        /// </summary>
        /// <param name="id">Function id</param>
        /// <param name="model">CommonPELRIMEXRequestModel object</param>
        /// <param name="userId">User id</param>
        /// <returns>GetImportedFunctionDetailModel object</returns>
        public override GetImportedFunctionDetailModel GetDetailImportedFunction(
            int id,
            CommonPELRIMEXRequestModel model,
            string userId)
        {
            try
            {
                // View level is enough here; database scope is enforced inside the MSSQL method.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.View, userId);
                return GetDetailImportedFunctionMSSQL(id, model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Update imported function
        /// </summary>
        /// <param name="model">ImportFunctionBindingModel object</param>
        /// <param name="userId">User id</param>
        /// <returns>UpdateImportedFunctionModel object</returns>
        public override UpdateImportedFunctionModel UpdateImportedFunction(ImportFunctionBindingModel model, string userId)
        {
            try
            {
                // Use level is required for any update, whether or not a script is supplied.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);
                return UpdateImportedFunctionMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Add function category
        /// </summary>
        /// <param name="model">CreateFunctionCategoryRequest object</param>
        /// <param name="userId">User id</param>
        /// <returns>CreateFunctionCategoryResponse object</returns>
        public override CreateFunctionCategoryResponse AddFunctionCategory(CreateFunctionCategoryRequest model, string userId)
        {
            try
            {
                // Creating a category needs Use level; an existing category with the same name is
                // returned instead of a new one.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);
                return AddFunctionCategoryMSSQL(model);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Update function status
        /// </summary>
        /// <param name="model">ImportFunctionBindingModel object</param>
        /// <param name="userId">User id</param>
        /// <returns>Is successful or failed</returns>
        public override bool UpdateFunctionStatus(ImportFunctionBindingModel model, string userId)
        {
            try
            {
                // Use level is required; scope and in-use checks follow inside the MSSQL method.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);
                return UpdateFunctionStatusMSSQL(model, userId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds one page of functions for the grid in a fixed order: resolve scope from an
        /// optional DatabaseId filter, restrict to SQLServer-compatible functions inside that
        /// scope, sort, apply the remaining filters, count, page, project, then enrich return types
        /// from the server catalog. The total is counted after filtering but before paging so the
        /// caller can compute page counts.
        /// </summary>
        private GetFunctionsModel GetBuiltInFunctionsMSSQL(QueryModel model, string userId)
        {
            // The query is materialized with ToList below before this context is disposed;
            // FunctionReturnTypeMapping then runs on plain objects.
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                // Check if DatabaseId filter is specified for deployment
                int requestedDatabaseId = 0;
                // Any stops at the first DatabaseId filter whose value parses, leaving that value
                // in requestedDatabaseId; filters DatabaseId='abc' and DatabaseId='7' give 7. If
                // no DatabaseId value parses, the flag stays false and the listing covers all
                // authorized databases.
                var hasDatabaseIdFilter = model.Filters != null &&
                    model.Filters.Any(f => f.FieldName == "DatabaseId" && int.TryParse(f.FilterValue, out requestedDatabaseId));

                // With a parsed DatabaseId the scope is required, so an unknown or unauthorized id
                // throws instead of silently returning only global functions.
                var authorizedDatabases = ResolveFunctionScope(
                    userId,
                    hasDatabaseIdFilter ? requestedDatabaseId : (int?)null,
                    hasDatabaseIdFilter);

                // For deployment: filter by specific database
                // For regular listing: show global + all authorized databases

                IQueryable<tQQSQLFunction> lsts = context.tQQSQLFunctions
                    .Include("tQQSQLFunctionParameters")
                    .Include("tQQSQLFunctionCatTags.tQQSQLFunctionCategory")
                    .Where(f => f.DatabaseTypes.Contains("SQLServer")) // only functions compatible with MSSQL
                    .AsQueryable();

                // Builds a Dynamic LINQ OR clause of global rows plus one catalog/schema pair per
                // authorized database. For authorized (Sales, dbo) and (HR, null) the clause is
                // (SQLCatalog == null && SQLSchema == null) OR (SQLCatalog == "Sales" && SQLSchema
                // == "dbo") OR (SQLCatalog == "HR" && SQLSchema == "").
                if (authorizedDatabases.Count > 0)
                {
                    // Double quotes in names are backslash-escaped so each value stays inside its
                    // Dynamic LINQ string literal, a null schema is written as an empty string,
                    // and Distinct drops repeated pairs.
                    var scopeConditions = authorizedDatabases
                        .Select(db => $"(SQLCatalog == \"{db.DatabaseName.Replace("\"", "\\\"")}\" && SQLSchema == \"{(db.Schema ?? string.Empty).Replace("\"", "\\\"")}\")")
                        .Distinct()
                        .ToList();

                    // The global condition goes first and matches rows whose catalog and schema
                    // columns are null.
                    scopeConditions.Insert(0, "(SQLCatalog == null && SQLSchema == null)");
                    var scopedWhereClause = string.Join(" OR ", scopeConditions);
                    lsts = lsts.Where(scopedWhereClause);
                }
                else
                {
                    // With no authorized database at all, only global functions are listed.
                    lsts = lsts.Where("SQLCatalog == null && SQLSchema == null");
                }

                // Sorting
                if (model.Order != null)
                {
                    // FunctionCategory is not a column, so sorting by it uses the first tag's
                    // category name, and functions without tags get a null key. Type is compared
                    // case-insensitively with "asc"; any other value sorts descending.
                    if (model.Order.FieldName == "FunctionCategory")
                        lsts = model.Order.Type.ToLower() == "asc" ? lsts.OrderBy(f => f.tQQSQLFunctionCatTags.Select(ct => ct.tQQSQLFunctionCategory.FunctionCategory).FirstOrDefault()) : lsts.OrderByDescending(f => f.tQQSQLFunctionCatTags.Select(ct => ct.tQQSQLFunctionCategory.FunctionCategory).FirstOrDefault());
                    else
                    {
                        // Other fields go to Dynamic LINQ as "FieldName Type", for example
                        // "FunctionName desc"; the field must be a property of tQQSQLFunction or
                        // parsing the expression throws.
                        lsts = lsts.OrderBy(string.Format("{0} {1}", model.Order.FieldName, model.Order.Type));
                    }
                }
                else
                {
                    // A default order by id keeps paging deterministic; Entity Framework also
                    // refuses Skip on an unordered query.
                    lsts = lsts.OrderBy(s => s.FunctionId);
                }

                // Filters
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    // Field filters are gathered as Dynamic LINQ fragments and ANDed at the end,
                    // while category filters are applied right away as LINQ because they go
                    // through the tag navigation.
                    var sqlWhereString = new List<string>();
                    foreach (FilterModel item in model.Filters)
                    {
                        // Filters with an empty value are ignored entirely.
                        if (!string.IsNullOrEmpty(item.FilterValue))
                        {
                            // Skip DatabaseId filter as it's used for deployment scope, not SQL filter
                            if (item.FieldName == "DatabaseId")
                            {
                                // DatabaseId was already used to shape the scope above, so it is
                                // not turned into a column condition.
                                continue;
                            }
                            if (item.FieldName == "FunctionCategory")
                            {
                                // The value is split on commas and each term trimmed, so "Math,
                                // Date" gives Math and Date. A function is kept when any of its
                                // tags has a lowercased category name containing any of the terms.
                                var categories = item.FilterValue.Split(',').Select(s => s.Trim()).ToList();
                                lsts = lsts.Where(f => f.tQQSQLFunctionCatTags.Any(ct => categories.Any(term => ct.tQQSQLFunctionCategory.FunctionCategory.ToLower().Contains(term))));
                            }
                            else
                            {
                                // Utility.GetWhereConditionString builds the fragment for this
                                // field against the tQQSQLFunction type.
                                var str = Utility.GetWhereConditionString(typeof(tQQSQLFunction), item.FieldName, item.FilterValue);
                                sqlWhereString.Add(str);
                            }
                        }
                    }

                    // One fragment is applied as it is; several are joined so fragments A and B
                    // become "A AND B", meaning every filter must hold.
                    if (sqlWhereString.Count > 0)
                    {
                        if (sqlWhereString.Count > 1)
                        {
                            var filters = string.Join(" AND ", sqlWhereString);
                            lsts = lsts.Where(filters);
                        }
                        else
                        {
                            lsts = lsts.Where(sqlWhereString[0]);
                        }
                    }
                }

                // Counted on the scoped and filtered query, before paging, so TotalItems is the
                // full match count.
                var total = lsts.Count();

                // GetAll returns every row and reports page 1, while ItemPerPage still echoes
                // model.Count; otherwise page 3 with Count 20 skips 40 rows and takes 20.
                if (model.GetAll)
                {
                    // Always ignore pagination when GetAll is true
                    model.Page = 1;
                }
                else
                {
                    // Apply pagination
                    lsts = lsts.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // Determine Scope based on actual match in authorizedDatabases
                var data = lsts.AsEnumerable()
                    .Select(f =>
                    {
                        // Determine Scope based on actual match in authorizedDatabases
                        var isGlobal = string.IsNullOrEmpty(f.SQLCatalog) && string.IsNullOrEmpty(f.SQLSchema);
                        // Scope is 'Global' when both catalog and schema are null or empty,
                        // otherwise 'Database'.
                        var scope = isGlobal ? "Global" : "Database";
                        // Matching runs in memory against the authorized list; an exact name and
                        // schema match supplies DatabaseId and DatabaseName, otherwise both stay
                        // null.
                        var matchingDb = authorizedDatabases.FirstOrDefault(db => db.DatabaseName == f.SQLCatalog && db.Schema == f.SQLSchema);

                        // Categories and FunctionCategoryIds are projected from the same tag list
                        // in the same order, so index i in both refers to the same tag.
                        return new GetFunctionModel
                        {
                            FunctionId = f.FunctionId,
                            FunctionName = f.FunctionName,
                            Scope = scope,
                            DatabaseTypes = f.DatabaseTypes,
                            Categories = f.tQQSQLFunctionCatTags.Select(ct => ct.tQQSQLFunctionCategory.FunctionCategory).ToList(),
                            FunctionCategoryIds = f.tQQSQLFunctionCatTags.Select(ct => ct.FunctionCategoryId).ToList(),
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
                            IsGlobalFunction = isGlobal,
                            DatabaseId = matchingDb?.DatabaseId,
                            DatabaseName = matchingDb?.DatabaseName
                        };
                    }).ToList();

                // Enrich ReturnType for MSSQL functions
                FunctionReturnTypeMapping(data);

                // CurrentPage reflects model.Page, which GetAll has already forced to 1.
                return new GetFunctionsModel()
                {
                    Data = data,
                    ItemPerPage = model.Count,
                    TotalItems = total,
                    CurrentPage = model.Page
                };
            }
        }

        /// <summary>
        /// Same sort, filter, count and page sequence as the function listing, but without any
        /// database scope, so every category is visible to a user with View level. Rows are mapped
        /// with AutoMapper only after they are materialized.
        /// </summary>
        private GetFunctionCategoriesModel GetFunctionCategoriesMSSQL(QueryModel model)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                IQueryable<tQQSQLFunctionCategory> lsts = context.tQQSQLFunctionCategorys.AsQueryable();
                // sorting
                if (model.Order != null)
                {
                    // The sort expression comes straight from the request as "FieldName Type" and
                    // is parsed by Dynamic LINQ against tQQSQLFunctionCategory.
                    lsts = lsts.OrderBy(string.Format("{0} {1}", model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    // Default ordering by id gives Skip a stable order and satisfies Entity
                    // Framework's requirement for an ordered query.
                    lsts = lsts.OrderBy(s => s.FunctionCategoryId);
                }

                // filters
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    var sqlWhereString = new List<string>();
                    foreach (FilterModel item in model.Filters)
                    {
                        if (!string.IsNullOrEmpty(item.FilterValue))
                        {
                            // Each non-empty filter becomes one fragment built against the
                            // category entity type; all fragments must hold.
                            var str = Utility.GetWhereConditionString(typeof(tQQSQLFunctionCategory), item.FieldName, item.FilterValue);
                            sqlWhereString.Add(str);
                        }
                    }

                    if (sqlWhereString.Count > 0)
                    {
                        if (sqlWhereString.Count > 1)
                        {
                            var filters = string.Join(" AND ", sqlWhereString);
                            lsts = lsts.Where(filters);
                        }
                        else
                        {
                            lsts = lsts.Where(sqlWhereString[0]);
                        }
                    }
                }

                // Total is taken after filtering and before paging.
                var total = lsts.Count();

                if (model.GetAll)
                {
                    // GetAll skips paging and reports page 1.
                    model.Page = 1;
                }
                else
                {
                    // Page 2 with Count 10 skips 10 rows and takes 10.
                    lsts = lsts.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // AsEnumerable switches to in-memory mapping, because the AutoMapper call cannot
                // be translated to SQL.
                var data = lsts.AsEnumerable().Select(f => AutoMapper.Mapper.Map<GetFunctionCategoryModel>(f)).ToList();

                return new GetFunctionCategoriesModel()
                {
                    Data = data,
                    ItemPerPage = model.Count,
                    TotalItems = total,
                    CurrentPage = model.Page
                };
            }
        }

        /// <summary>
        /// Fills ReturnType for each listed function from the server catalog: sys.parameters holds
        /// a row with parameter_id 0 for a scalar function's return value, and TYPE_NAME turns its
        /// system_type_id into a type name. OBJECT_NAME with DB_ID() resolves names in the
        /// connection's current database only, so functions not found there keep ReturnType unset.
        /// </summary>
        private void FunctionReturnTypeMapping(List<GetFunctionModel> listData)
        {
            // An empty page issues no query, since an IN list with no placeholders would be
            // invalid SQL.
            if (listData == null || listData.Count == 0) return;

            // Get unique function names
            var functionNames = listData.Select(x => x.FunctionName).ToList();

            // The {0} slot receives only placeholder names; function names travel as query
            // parameters, not as part of the statement text.
            string sqlWhereString = @"SELECT OBJECT_NAME(p.object_id, DB_ID()) AS FunctionName, TYPE_NAME(p.system_type_id) AS ReturnType FROM sys.parameters p WHERE p.parameter_id = 0 AND OBJECT_NAME(p.object_id, DB_ID()) IN ({0});";

            var paramList = new List<object>();

            // Create params placeholders
            string paramsPart = string.Join(",", functionNames.Select((f, i) => "@p" + i));

            // For three names the statement ends with IN (@p0,@p1,@p2).
            sqlWhereString = string.Format(sqlWhereString, paramsPart);

            // Values are added in placeholder order, so the value at index i belongs to @pi.
            for (int i = 0; i < functionNames.Count; i++)
            {
                paramList.Add(functionNames[i]);
            }

            var results = _executor.ExecuteRawQuery<FunctionReturnTypeResult>(
                sqlWhereString.ToString(),
                paramList.ToArray()
            );

            // Results are keyed by function name for lookup; names the server did not return are
            // left without a ReturnType.
            var dict = results.ToDictionary(x => x.FunctionName, x => x.ReturnType);

            foreach (var item in listData)
            {
                if (dict.TryGetValue(item.FunctionName, out var returnType))
                {
                    item.ReturnType = returnType;
                }
            }
        }

        /// <summary>
        /// Preview step before creation: checks user, target database and that the function is not
        /// referenced, parses the uploaded script and returns its name, arguments, cleaned content
        /// and extracted description. Nothing is written, and a duplicate name only raises a
        /// warning here, whereas creation rejects it.
        /// </summary>
        private ImportedFunctionInfoModel GetImportFunctionInfoFromUploadFileMSSQL(ImportFunctionBindingModel model, string userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                // The user must exist with LockoutEnabled false; any other state is reported as
                // not found or inactive.
                var user = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (user == null) throw new InvalidOperationException("User Id is not found or inactive.");

                if (!model.IsGlobalFunction)
                {
                    // For a database-scoped import the exact requested id must be in the
                    // authorized list; a non-empty list alone is not accepted.
                    var authorizedDatabases = ResolveFunctionScope(userId, model.UsingDatabaseId, true);
                    if (!authorizedDatabases.Any(s => s.DatabaseId == model.UsingDatabaseId))
                        throw new InvalidOperationException("Database Id is not found or inactive.");
                }

                // Check if function is currently in use (prevent editing in-use functions)
                if (model.FunctionId != 0)
                {
                    // A non-zero FunctionId means a new upload for an existing function, and any
                    // relation row, view or query, blocks it.
                    var isInUse = context.tQQSQLFunctionRelations.Any(r => r.FunctionId == model.FunctionId);
                    if (isInUse)
                        throw new Exception("Function is currently in use and cannot be updated");
                }

                // Read text from upload file
                string script = model.Data != null ? Utility.ReadTextFromBinary(model.Data) : string.Empty;

                // Parse
                MSSQLFunctionParser parser = new MSSQLFunctionParser(script);
                // ParseFromScript collects problems in parser.result.ErrorMsgs rather than
                // throwing, so the errors are checked next and joined with '; '.
                parser.ParseFromScript();

                if (parser.result.ErrorMsgs != null && parser.result.ErrorMsgs.Any())
                    throw new InvalidOperationException(string.Join("; ", parser.result.ErrorMsgs));

                // The 64-character limit applies to the name as parsed, before the schema prefix
                // is removed; 'dbo.' plus 61 characters is 65 and is rejected.
                if (parser.result.TechnicalImportedFunctionName.Length > 64)
                    throw new InvalidOperationException(
                        $"Technical name of this function exceeds limit length {64}. Please shorten your function name.");

                // Strip 'dbo.' prefix only - function name already contains database suffix from import
                var clearFunctionName = System.Text.RegularExpressions.Regex.Replace(parser.result.TechnicalImportedFunctionName, @"^\w+\.", "");

                // Check duplicate function name
                var isDuplicate = context.tQQSQLFunctions.Any(a => a.FunctionName.Equals(clearFunctionName) && a.FunctionId != model.FunctionId);

                // Extract description from script comments
                var extractedDescription = ExtractDescriptionFromScript(script);

                // Sanitize for UI display
                var cleanedContent = MSSQLFunctionParser.CleanScriptForStorage(script);
                // Storage cleaning, then DROP removal, then formatting is the same three-step
                // pipeline that create and update apply, so the preview shows content processed
                // the same way.
                cleanedContent = RemoveDropFunctionStatements(cleanedContent);
                cleanedContent = FormatSqlScript(cleanedContent);

                // FunctionName is returned as parsed, schema prefix included, while the duplicate
                // check used the stripped form; 'dbo.fnRate' is checked as 'fnRate'.
                var result = new ImportedFunctionInfoModel()
                {
                    FunctionName = parser.result.TechnicalImportedFunctionName,
                    FunctionArguments = parser.result.FunctionArguments,
                    FunctionContent = cleanedContent,
                    FunctionDescr = extractedDescription,
                    HasWarning = isDuplicate,
                    WarningMessage = isDuplicate ? "This technical name already exists on either database or function management table." : null
                };

                return result;
            }
        }
        /// <summary>
        /// Registers a new scalar function and creates it on the server when needed. Steps:
        /// validate user and scope, clean and validate the script, choose and de-duplicate the
        /// name, suffix it for database-scoped functions, drop and run the CREATE script under the
        /// final name, attempt signing, then save function, syntax, parameter and category rows and
        /// optionally write the script to the saved-objects folder. executeScript false skips DDL
        /// only for global functions.
        /// </summary>
        private CreateImportedFunctionModel CreateImportedFunctionMSSQL(ImportFunctionBindingModel model, string userId, bool executeScript = true)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                var user = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                // Only an existing user with LockoutEnabled false may create; the user name is
                // later written to CreatedBy.
                if (user == null) throw new Exception("User Id is not found or inactive.");

                // Stays empty for global functions; the database-scoped branch below looks the
                // selected database up in it.
                List<UserDatabasePermissionScopeItem> authorizedDatabases = new List<UserDatabasePermissionScopeItem>();
                if (!model.IsGlobalFunction)
                {
                    // Throws when the requested id resolves to no authorized database.
                    authorizedDatabases = ResolveFunctionScope(userId, model.UsingDatabaseId, true);
                }

                // Read text from upload file (if provided)
                string script = model.Data != null ? Utility.ReadTextFromBinary(model.Data) : string.Empty;
                // Sanitize script (remove destructive DROP statements and data INSERTs)
                string cleanedScript = MSSQLFunctionParser.CleanScriptForStorage(script);
                // DROP FUNCTION statements from the upload are stripped; the only drop issued on
                // this path is the method's own drop of the final name below.
                cleanedScript = RemoveDropFunctionStatements(cleanedScript);
                // Format SQL script for proper display
                cleanedScript = FormatSqlScript(cleanedScript);

                // Check data is valid
                var result = new CreateImportedFunctionModel();
                // The scalar check runs on the cleaned text; an empty script fails it as well, so
                // every creation needs a script body even when executeScript is false.
                if (!IsScalarFunctionMSSQL(cleanedScript))
                    throw new Exception("Only support for scalar functions");

                // The parser works on the cleaned script, so its signature and arguments describe
                // the text that is stored.
                MSSQLFunctionParser parser = new MSSQLFunctionParser(cleanedScript);
                parser.ParseFromScript();
                // Any parser error aborts before the name checks, with messages joined by ';'.
                if (parser.result.ErrorMsgs != null && parser.result.ErrorMsgs.Any())
                    throw new Exception(string.Join(";", parser.result.ErrorMsgs));

                // A name supplied in the request wins over the parsed one; FunctionName 'fnRate'
                // with a script creating 'dbo.fnCalc' registers 'fnRate', and the CREATE statement
                // is rewritten to it when the script is executed.
                var functionName = !string.IsNullOrWhiteSpace(model.FunctionName) ? model.FunctionName : parser.result.TechnicalImportedFunctionName;
                // The limit is checked on the chosen name before any schema prefix is removed.
                if (functionName.Length > 64)
                    throw new Exception(
                        $"Technical name of this function exceeds limit length {64}. Please shorten your function name.");

                // Strip 'dbo.' prefix only - function name already contains database suffix from UI
                var clearFunctionName = System.Text.RegularExpressions.Regex.Replace(functionName, @"^\w+\.", "");
                // The unsuffixed name must not already be registered; the model's FunctionId is
                // excluded from the match.
                var functionExisted = context.tQQSQLFunctions.Any(a => a.FunctionName.Equals(clearFunctionName) && a.FunctionId != model.FunctionId);
                if (functionExisted)
                    throw new Exception("This technical name already exists on either database or function management table.");

                // For database-specific functions, suffix the function name with database name to allow same-named functions across databases
                var functionNameForDb = clearFunctionName;
                // Global functions keep null catalog and schema, which is what the listing's
                // global clause tests for.
                string sqlCatalog = null;
                string sqlSchema = null;
                bool isDatabaseScoped = false;

                if (!model.IsGlobalFunction)
                {
                    // The exact requested id must be present; another authorized database in the
                    // list does not count.
                    var selectedDatabase = authorizedDatabases.FirstOrDefault(s => s.DatabaseId == model.UsingDatabaseId);
                    if (selectedDatabase == null)
                        throw new Exception("Database Id is not found or inactive.");

                    // Non-word characters in the database name become underscores, so 'fnRate' for
                    // database 'Sales-EU' becomes 'fnRate_Sales_EU'; both the plain and the
                    // suffixed name must be free.
                    functionNameForDb = $"{clearFunctionName}_{Regex.Replace(selectedDatabase.DatabaseName, @"[^\w]", "_")}";
                    sqlCatalog = selectedDatabase.DatabaseName;
                    sqlSchema = selectedDatabase.Schema;
                    isDatabaseScoped = true;

                    // Check if the function name with database suffix exists
                    var suffixedFunctionExists = context.tQQSQLFunctions.Any(a => a.FunctionName.Equals(functionNameForDb) && a.FunctionId != model.FunctionId);
                    // The suffixed name is checked separately because another function may already
                    // have been registered for this database under it.
                    if (suffixedFunctionExists)
                        throw new Exception("This technical name already exists on either database or function management table.");
                }

                // Execute the CREATE FUNCTION script so the function exists on the server
                // The script is rewritten to use the final (possibly suffixed) function name
                // Always execute when adding signature for database-scoped functions
                if ((executeScript || isDatabaseScoped) && !string.IsNullOrWhiteSpace(cleanedScript))
                {
                    // Replace function name in CREATE FUNCTION statement with the final name
                    cleanedScript = ReplaceFunctionNameInScript(cleanedScript, functionNameForDb);
                    // The renamed script is cleaned again; this text is both what runs on the
                    // server and what is stored in FunctionContent.
                    cleanedScript = MSSQLFunctionParser.CleanScriptForStorage(cleanedScript);

                    // drop function
                    _executor.ExecuteNonQuery($"DROP FUNCTION IF EXISTS dbo.{QuoteSqlIdentifier(functionNameForDb)}");

                    // Runs the rewritten CREATE script; a failure throws before SaveChanges, so no
                    // record is created.
                    _executor.ExecuteNonQuery(cleanedScript);
                    // Add signature with certificate to enable cross-database execution
                    try
                    {
                        // Signing takes the certificate password from app settings, with single
                        // quotes doubled for the N'...' literal. Any signing error is logged as a
                        // warning and swallowed, so the function is still registered.
                        var signingPassword = AppSettingsHelper.GetSetting(AppSettingKey.Cert_SigningPassword, null) ?? "CHANGE_ME_SIGNING_PASSWORD";
                        var addSignatureSql = $"\r\nADD SIGNATURE TO [dbo].{QuoteSqlIdentifier(functionNameForDb)} BY CERTIFICATE QQCrossDbCertificate \r\nWITH PASSWORD = N'{signingPassword.Replace("'", "''")}'";
                        _executor.ExecuteNonQuery(addSignatureSql);
                        // The log names sqlCatalog, which is null for a global function executed
                        // here.
                        _log.Info($"Signed function dbo.{functionNameForDb} with certificate QQCrossDbCertificate in database {sqlCatalog}.");
                    }
                    catch (Exception signEx)
                    {
                        _log.Warn($"Failed to add signature to function dbo.{functionNameForDb} with certificate QQCrossDbCertificate. Exception: {signEx}");
                    }
                }
                else if (!executeScript)
                {
                    // Only clean script for storage (no DB execution requested)
                    if (!string.IsNullOrWhiteSpace(cleanedScript) && isDatabaseScoped)
                    {
                        // Also update for database-scoped even if not executing
                        cleanedScript = ReplaceFunctionNameInScript(cleanedScript, functionNameForDb);
                        cleanedScript = MSSQLFunctionParser.CleanScriptForStorage(cleanedScript);
                    }
                }

                // Insert function records
                tQQSQLFunction function = new tQQSQLFunction()
                {
                    FunctionName = functionNameForDb,
                    WrapperTemplate = BuildSignatureWithNewName(parser.result.FunctionSignature, functionNameForDb),
                    IsScalar = true,
                    Description = model.FunctionDescr,
                    DatabaseTypes = "SQLServer",
                    IsActive = true,
                    SQLCatalog = sqlCatalog,
                    SQLSchema = sqlSchema,
                    CreatedDate = DateTime.Now,
                    CreatedBy = user.UserName,
                };

                // Need to generate syntax to replace to the root sql command
                // eg. eqqamountconversion(1, 'USD') => eqqamountconversion({0}, {1})
                // replace ":paramName" => "{index}"

                // Re-apply the CREATE signature with parameters converted to positional placeholders
                string sig = BuildSignatureWithNewName(parser.result.FunctionSignature, functionNameForDb);

                // One syntax row per database type: SyntaxTemplate turns each ':name' token of the
                // signature into a numbered slot, so 'dbo.fnRate(:Amount, :Currency)' becomes
                // 'dbo.fnRate({0}, {1})'. FunctionContent holds the cleaned script, renamed when
                // it was executed.
                function.tQQSQLFunctionSyntaxs.Add(new tQQSQLFunctionSyntax
                {
                    DatabaseType = "SQLServer",
                    SyntaxTemplate = ConvertParamsToPlaceholders(sig),
                    FunctionContent = cleanedScript
                });

                // The parsed argument list is the source of the parameter rows.
                var listArgument = parser.result.FunctionArguments;
                foreach (var argument in listArgument)
                {
                    // Every argument is stored as a required Column parameter; ParameterOrder
                    // comes from the parser, not from the loop position.
                    function.tQQSQLFunctionParameters.Add(new tQQSQLFunctionParameter
                    {
                        ParameterName = argument.ParameterName,
                        ParameterType = "Column",
                        DataType = argument.DataType,
                        IsRequired = true,
                        ParameterOrder = argument.ParameterOrder
                    });
                }

                // Each id in FunctionCategoryIds becomes one tag row saved together with the
                // function.
                foreach (var item in model.FunctionCategoryIds)
                {
                    function.tQQSQLFunctionCatTags.Add(new tQQSQLFunctionCatTag
                    {
                        FunctionCategoryId = item
                    });
                }

                context.tQQSQLFunctions.Add(function);
                // Function, syntax, parameter and tag rows are inserted in one SaveChanges, after
                // which Entity Framework has filled the generated FunctionId returned below.
                context.SaveChanges();

                // Save SQL file
                var savedSQLObjectsFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                // The file is written only when a folder is configured and the original upload was
                // not empty; the folder is created on demand.
                if (!string.IsNullOrEmpty(savedSQLObjectsFolderPath) && !string.IsNullOrEmpty(script))
                {
                    if (!System.IO.Directory.Exists(savedSQLObjectsFolderPath))
                    {
                        System.IO.Directory.CreateDirectory(savedSQLObjectsFolderPath);
                    }

                    // The name is the final function name plus a local timestamp in yyyy-MM-dd
                    // HH-mm-ss form, with hyphens instead of colons because Windows file names
                    // cannot contain colons.
                    var fileName = System.IO.Path.Combine(savedSQLObjectsFolderPath,
                        function.FunctionName + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".sql");
                    using (System.IO.FileStream fs = System.IO.File.Create(fileName))
                    {
                        // Clean script for storage before writing to file (sanitize and remove executed/data statements)
                        var cleanedForFile = MSSQLFunctionParser.CleanScriptForStorage(cleanedScript);
                        cleanedForFile = RemoveDropFunctionStatements(cleanedForFile);
                        cleanedForFile = FormatSqlScript(cleanedForFile);

                        // GetBytes returns only the UTF-8 encoded text, without a byte order mark.
                        byte[] data = new System.Text.UTF8Encoding(true).GetBytes(cleanedForFile);
                        fs.Write(data, 0, data.Length);
                    }
                }

                // Only the new id is returned; the caller loads details separately.
                result.FunctionId = function.FunctionId;
                return result;
            }
        }

        /// <summary>
        /// Loads one function with its syntax, parameters and tags, enforces scope, re-parses the
        /// stored SQL Server script to rebuild the argument list, overlays stored parameter
        /// settings, and adds category names plus the views and queries that reference the
        /// function.
        /// </summary>
        private GetImportedFunctionDetailModel GetDetailImportedFunctionMSSQL(
            int id,
            CommonPELRIMEXRequestModel model,
            string userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                var user = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (user == null) throw new Exception("User Id is not found or inactive.");

                // A positive DatabaseId narrows the scope and must resolve; zero or less means all
                // authorized databases.
                var authorizedDatabases = ResolveFunctionScope(
                    userId,
                    model.DatabaseId > 0 ? model.DatabaseId : (int?)null,
                    requireRequestedDatabase: model.DatabaseId > 0);

                var function = context.tQQSQLFunctions
                    .Include(f => f.tQQSQLFunctionSyntaxs)
                    .Include(f => f.tQQSQLFunctionParameters)
                    .Include(f => f.tQQSQLFunctionCatTags)
                    .FirstOrDefault(s => s.FunctionId == id);

                // Checked before the scope test so a missing id reports the same message as an
                // out-of-scope one.
                if (function == null) throw new Exception(string.Format("{0} is not found.", "Function"));
                EnsureFunctionInScope(function, authorizedDatabases);

                // Null for global functions or when no authorized entry matches the function's
                // catalog and schema.
                var resolvedDatabaseScope = ResolveFunctionDatabaseScope(function, authorizedDatabases);

                // The SQLServer syntax row holds the stored script; both the returned content and
                // the argument list come from it.
                var queryFunction = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "SQLServer");

                // Parse function info
                var parser = new MSSQLFunctionParser(queryFunction.FunctionContent);
                parser.ParseFromScript();

                // Update parameter types from DB
                var functionArguments = parser.result.FunctionArguments;
                // Arguments are rebuilt from the script, but ParameterType and IsRequired come
                // from the stored rows matched by name; an argument without a stored row keeps the
                // parser's values.
                foreach (var arg in functionArguments)
                {
                    var dbParam = function.tQQSQLFunctionParameters.FirstOrDefault(p => p.ParameterName == arg.ParameterName);
                    if (dbParam != null)
                    {
                        arg.ParameterType = dbParam.ParameterType;
                        arg.IsRequired = dbParam.IsRequired;
                    }
                }

                // Category names are read in a second query by id, since only the tags were
                // included with the function.
                var functionCategoryIds = function.tQQSQLFunctionCatTags.Select(c => c.FunctionCategoryId);
                var categories = context.tQQSQLFunctionCategorys
                    .Where(c => functionCategoryIds.Contains(c.FunctionCategoryId))
                    .Select(c => new GetFunctionCategoryModel
                    {
                        FunctionCategoryId = c.FunctionCategoryId,
                        FunctionCategory = c.FunctionCategory
                    })
                    .ToList();

                // Get function usage in views
                var usedInViews = context.tQQSQLFunctionRelations
                    .Where(fr => fr.FunctionId == id && fr.SQLViewId.HasValue)
                    .Join(context.tQQSQLViews, fr => fr.SQLViewId, v => v.SQLViewId, (fr, v) => new FunctionUsageModel
                    {
                        Id = v.SQLViewId,
                        Name = v.ViewName,
                        UsageType = "View",
                        CreatedDate = v.DateCreated,
                        CreatedBy = v.CreatedBy
                    })
                    .Distinct()
                    .ToList();

                // Get function usage in queries
                var usedInQueries = context.tQQSQLFunctionRelations
                    .Where(fr => fr.FunctionId == id && fr.SQLExecId.HasValue)
                    .Join(context.tQQSQLExecs, fr => fr.SQLExecId, q => q.SQLExecId, (fr, q) => new FunctionUsageModel
                    {
                        Id = q.SQLExecId,
                        Name = q.SQLName,
                        UsageType = "Query",
                        CreatedDate = q.DateCreated,
                        CreatedBy = q.CreatedBy
                    })
                    .Distinct()
                    .ToList();

                // FunctionName gets a 'dbo.' prefix for display; the stored name has none.
                var result = new GetImportedFunctionDetailModel
                {
                    FunctionId = function.FunctionId,
                    FunctionName = $"dbo.{function.FunctionName}", // Already includes database suffix from import
                    Categories = categories,
                    IsActive = function.IsActive,
                    FunctionContent = queryFunction.FunctionContent,
                    FunctionDescr = function.Description,
                    CreatedBy = function.CreatedBy,
                    ModifiedBy = function.ModifiedBy,
                    DateCreated = function.CreatedDate,
                    ModifiedDate = function.ModifiedDate,
                    FunctionArguments = functionArguments,
                    UsedInViews = usedInViews,
                    UsedInQueries = usedInQueries,
                    DatabaseId = resolvedDatabaseScope?.DatabaseId,
                    DatabaseName = resolvedDatabaseScope?.DatabaseName,
                    IsGlobalFunction = IsGlobalFunction(function),
                    SQLCatalog = function.SQLCatalog,
                    SQLSchema = function.SQLSchema
                };

                return result;
            }
        }

        /// <summary>
        /// Updates an existing function in two modes. With a script it validates, renames for the
        /// target scope, drops and recreates the server function (restoring the previous definition
        /// if the new one fails), re-signs database-scoped functions and replaces stored syntax and
        /// parameters. Without a script it updates description and active flag, and if the global
        /// flag flips it recreates the stored script under the re-scoped name. Categories are
        /// synchronized in both modes.
        /// </summary>
        private UpdateImportedFunctionModel UpdateImportedFunctionMSSQL(ImportFunctionBindingModel model, string userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                var user = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                // The user must exist and have LockoutEnabled false; the name feeds ModifiedBy.
                if (user == null) throw new Exception("User Id is not found or inactive.");

                // Unfiltered authorized list, used only to confirm that the existing function lies
                // in the user's scope.
                var authorizedDatabases = ResolveFunctionScope(userId);
                // The target database is resolved separately; it is required and must contain the
                // exact id unless the update targets global scope.
                var selectedDatabase = model.IsGlobalFunction ? null : ResolveFunctionScope(userId, model.UsingDatabaseId, true).FirstOrDefault(s => s.DatabaseId == model.UsingDatabaseId);
                if (!model.IsGlobalFunction && selectedDatabase == null)
                    throw new Exception("Database Id is not found or inactive.");

                var function = context.tQQSQLFunctions
                    .Include(f => f.tQQSQLFunctionSyntaxs)
                    .Include(f => f.tQQSQLFunctionParameters)
                    .Include(f => f.tQQSQLFunctionCatTags)
                    .FirstOrDefault(a => a.FunctionId == model.FunctionId);

                if (function == null) throw new Exception(string.Format("{0} is not found.", "Function"));
                // Scope is checked on the function as stored, before any change is applied.
                EnsureFunctionInScope(function, authorizedDatabases);

                // Check if function is in use and scope is being changed (global vs database-specific)
                var currentIsGlobal = IsGlobalFunction(function);
                // Target catalog and schema come from the selected database, or null for global
                // scope.
                var targetSQLCatalog = model.IsGlobalFunction ? null : selectedDatabase.DatabaseName;
                var targetSQLSchema = model.IsGlobalFunction ? null : selectedDatabase.Schema;
                // Only a flip between global and database-scoped counts as a scope change; moving
                // from one database to another does not.
                var scopeChanged = currentIsGlobal != model.IsGlobalFunction;

                // A referenced function may still receive a new description, status and
                // categories, but not a scope flip; script changes are blocked separately below.
                var isInUse = context.tQQSQLFunctionRelations.Any(r => r.FunctionId == model.FunctionId);
                if (isInUse && scopeChanged)
                    throw new Exception("Function is currently in use. Cannot change scope (global/database-specific) while function is in use.");

                // Read text from upload file
                string script = model.Data != null ? Utility.ReadTextFromBinary(model.Data) : string.Empty;
                // Sanitize incoming script before parsing (remove DROP/data statements)
                string cleanedScript = MSSQLFunctionParser.CleanScriptForStorage(script);
                // DROP FUNCTION statements are stripped before parsing, as in creation.
                cleanedScript = RemoveDropFunctionStatements(cleanedScript);
                // Format SQL script for proper display
                cleanedScript = FormatSqlScript(cleanedScript);

                // Log form data for debugging
                _log.Info($"Cleaned script for update (sanitized): {cleanedScript}");

                // Filled in one of the two branches below; IsSuccess is set only there.
                var result = new UpdateImportedFunctionModel();

                // Track categories for later use
                var categoriesBeforeUpdate = function.tQQSQLFunctionCatTags.Select(c => c.FunctionCategoryId).ToList();
                // A null category list is treated as empty, which removes every existing tag.
                var newCategoryIds = model.FunctionCategoryIds ?? new List<int>();
                // Set difference on ids: before [1, 2] and new [2, 3] give toAdd [3] and toRemove
                // [1]; tag 2 is left alone.
                var toAdd = newCategoryIds.Except(categoriesBeforeUpdate).ToList();
                var toRemove = categoriesBeforeUpdate.Except(newCategoryIds).ToList();

                // Materialized as a list before the loops so the navigation collection is not
                // enumerated while tags are added or removed.
                var functionCatsToRemove = function.tQQSQLFunctionCatTags.Where(c => toRemove.Contains(c.FunctionCategoryId)).ToList();
                foreach (var item in toAdd)
                {
                    function.tQQSQLFunctionCatTags.Add(new tQQSQLFunctionCatTag
                    {
                        FunctionId = function.FunctionId,
                        FunctionCategoryId = item
                    });
                }

                foreach (var item in functionCatsToRemove)
                {
                    // Removing through the context deletes the tag row when SaveChanges runs.
                    context.tQQSQLFunctionCatTags.Remove(item);
                }

                // Update basic properties (always, even when no DDL script provided)
                function.Description = model.FunctionDescr;

                // If script provided, update function definition in DB and related parameter/template
                if (!string.IsNullOrEmpty(cleanedScript))
                {
                    // Check IN-USE and parse
                    var isInUse2 = context.tQQSQLFunctionRelations.Any(r => r.FunctionId == model.FunctionId);
                    // Rechecked inside the script branch: any relation blocks replacing the
                    // definition, even when the scope stays the same.
                    if (isInUse2) throw new Exception("Function is currently in use and cannot be updated");

                    // Check data is valid
                    if (!IsScalarFunctionMSSQL(cleanedScript))
                        throw new Exception("Only support for scalar functions");

                    // The parser runs on the cleaned script; its signature and arguments drive the
                    // stored template and parameter rows below.
                    MSSQLFunctionParser parser = new MSSQLFunctionParser(cleanedScript);
                    parser.ParseFromScript();
                    if (parser.result.ErrorMsgs != null && parser.result.ErrorMsgs.Any())
                        throw new Exception(string.Join(";", parser.result.ErrorMsgs));

                    var functionName = !string.IsNullOrWhiteSpace(model.FunctionName) ? model.FunctionName : parser.result.TechnicalImportedFunctionName;
                    // As in creation, the limit is applied before the schema prefix is stripped.
                    if (functionName.Length > 64)
                        throw new Exception(
                            $"Technical name of this function exceeds limit length {64}. Please shorten your function name.");

                    // Strip 'dbo.' prefix only - function name already contains database suffix from import
                    var clearFunctionName = System.Text.RegularExpressions.Regex.Replace(functionName, @"^\w+\.", "");

                    // Handle database-specific suffixing
                    // Function name needs suffix if scope is database-specific
                    // Scope is defined by isGlobalFunction and UsingDatabaseId
                    var finalFunctionName = clearFunctionName;
                    // Database scope: the sanitized target database name is appended unless the
                    // name already ends with it, compared case-insensitively, so on database
                    // 'Sales' 'fnRate' becomes 'fnRate_Sales' and 'fnRate_sales' stays as it is.
                    if (!model.IsGlobalFunction)
                    {
                        // Database-specific scope: append database name as suffix
                        var sanitizedDbName = System.Text.RegularExpressions.Regex.Replace(selectedDatabase.DatabaseName, @"[^\w]", "_");
                        var dbSuffix = $"_{sanitizedDbName}";

                        // Only add suffix if clearFunctionName doesn't already end with it
                        if (!clearFunctionName.EndsWith(dbSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            finalFunctionName = $"{clearFunctionName}{dbSuffix}";
                        }
                        else
                        {
                            finalFunctionName = clearFunctionName;
                        }
                    }
                    else
                    {
                        // Global scope: remove suffix if exists
                        var sanitizedCatalog = System.Text.RegularExpressions.Regex.Replace(function.SQLCatalog ?? string.Empty, @"[^\w]", "_");
                        // Global scope: the suffix of the function's current catalog is removed,
                        // so with catalog 'Sales' 'fnRate_Sales' becomes 'fnRate'.
                        var suffix = $"_{sanitizedCatalog}";
                        if (clearFunctionName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Substring keeps everything before the suffix length, e.g. 12
                            // characters minus 6 for '_Sales' leaves 'fnRate'.
                            finalFunctionName = clearFunctionName.Substring(0, clearFunctionName.Length - suffix.Length);
                        }
                    }

                    // Check duplicate on new name (excluding current function ID)
                    if (!string.Equals(function.FunctionName, finalFunctionName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Checked only when the name actually changes (case-insensitive), since an
                        // unchanged name matches this function's own row.
                        var isDuplicate = context.tQQSQLFunctions.Any(a => a.FunctionName.Equals(finalFunctionName) && a.FunctionId != model.FunctionId);
                        if (isDuplicate)
                            throw new Exception("This technical name already exists on either database or function management table.");
                    }

                    // Re-create and execute script for the given functionName
                    // First, drop the old function
                    _executor.ExecuteNonQuery($"DROP FUNCTION IF EXISTS dbo.{QuoteSqlIdentifier(function.FunctionName)}");

                    // The server object under the stored name has been dropped at this point; the
                    // new script is renamed, then cleaned, stripped of DROP statements and
                    // formatted once more before it runs.
                    if (!string.IsNullOrWhiteSpace(cleanedScript))
                    {
                        // Replace the CREATE FUNCTION statement with the corrected function name in the script
                        cleanedScript = ReplaceFunctionNameInScript(cleanedScript, finalFunctionName);
                        cleanedScript = MSSQLFunctionParser.CleanScriptForStorage(cleanedScript);
                        // DROP removal is repeated on the renamed text so the executed script
                        // contains only the CREATE batch.
                        cleanedScript = RemoveDropFunctionStatements(cleanedScript);
                        // Format SQL script for proper display
                        cleanedScript = FormatSqlScript(cleanedScript);

                        // The logged script is the exact text about to be executed.
                        _log.Info($"Executing updated function script for FunctionId {function.FunctionId} with name {finalFunctionName}. Script (sanitized): {cleanedScript}");
                        try
                        {
                            // If the new definition fails, the stored script is renamed to the
                            // stored name and run again so the registered name still exists on the
                            // server. No metadata has been saved yet at this point.
                            _executor.ExecuteNonQuery(cleanedScript);
                        }
                        catch
                        {
                            // Re-create the previous definition so the stored record still points to an existing function
                            var previousSyntax = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "SQLServer");
                            // A restore is attempted only when a stored SQLServer script exists.
                            if (previousSyntax != null && !string.IsNullOrWhiteSpace(previousSyntax.FunctionContent))
                            {
                                try
                                {
                                    // The previous content is renamed to the current stored name
                                    // before it runs, so the restored object matches the unchanged
                                    // record.
                                    _executor.ExecuteNonQuery(ReplaceFunctionNameInScript(previousSyntax.FunctionContent, function.FunctionName));
                                }
                                catch (Exception restoreEx)
                                {
                                    // A failed restore is only logged; the exception from the new
                                    // script is what the caller sees.
                                    _log.Error($"Failed to re-create previous function dbo.{function.FunctionName}. Exception: {restoreEx}");
                                }
                            }
                            // Bare throw rethrows the exception from the new script, not the
                            // restore error.
                            throw;
                        }

                        // Re-apply signature with certificate after DROP/CREATE (signature is lost on DROP)
                        if (!string.IsNullOrEmpty(targetSQLCatalog))
                        {
                            try
                            {
                                var signingPassword = AppSettingsHelper.GetSetting(AppSettingKey.Cert_SigningPassword, null) ?? "CHANGE_ME_SIGNING_PASSWORD";
                                // Unlike creation, the signing batch begins with USE on the target
                                // catalog, quoted as an identifier; it runs only for
                                // database-scoped targets, and failure is only logged.
                                var addSignatureSql = $"USE {QuoteSqlIdentifier(targetSQLCatalog)}; " +
                                    $"\r\nADD SIGNATURE TO [dbo].{QuoteSqlIdentifier(finalFunctionName)} BY CERTIFICATE QQCrossDbCertificate \r\nWITH PASSWORD = N'{signingPassword.Replace("'", "''")}'";
                                _executor.ExecuteNonQuery(addSignatureSql);
                                _log.Info($"Signed function dbo.{finalFunctionName} with certificate QQCrossDbCertificate in database {targetSQLCatalog}.");
                            }
                            catch (Exception signEx)
                            {
                                _log.Warn($"Failed to add signature to function dbo.{finalFunctionName} with certificate QQCrossDbCertificate. Exception: {signEx}");
                            }
                        }
                    }

                    // Metadata changes begin only after the server object exists under
                    // finalFunctionName.
                    function.FunctionName = finalFunctionName;

                    // Update SQL scope based on database-specific suffix
                    function.SQLCatalog = targetSQLCatalog;
                    // Catalog and schema follow the target scope, which keeps IsGlobalFunction and
                    // the listing's scope clause consistent with the new name.
                    function.SQLSchema = targetSQLSchema;

                    // The wrapper template is the parsed signature under the new 'dbo.'-prefixed
                    // name.
                    var sig = BuildSignatureWithNewName(parser.result.FunctionSignature, finalFunctionName);
                    function.WrapperTemplate = sig;
                    function.IsScalar = true;
                    function.Description = model.FunctionDescr;
                    function.DatabaseTypes = "SQLServer";
                    // IsActive is taken from the model on every update.
                    function.IsActive = model.IsActive;
                    function.ModifiedDate = DateTime.Now;
                    function.ModifiedBy = user.UserName;

                    // replace parameters
                    var queryFunction = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "SQLServer");
                    queryFunction.DatabaseType = "SQLServer";
                    // The existing SQLServer syntax row is updated in place; its template and
                    // content now reflect the new name and script.
                    queryFunction.SyntaxTemplate = ConvertParamsToPlaceholders(sig);
                    queryFunction.FunctionContent = cleanedScript;

                    // All stored parameters are deleted and rebuilt from the new script, so edited
                    // ParameterType or IsRequired values reset to Column and true.
                    var functionParameters = context.tQQSQLFunctionParameters.Where(p => p.FunctionId == function.FunctionId);

                    context.tQQSQLFunctionParameters.RemoveRange(functionParameters);

                    // Convert FunctionArgument to tQQSQLFunctionParameter format
                    var parametersToAdd = parser.result.FunctionArguments.Select((f, index) =>
                        new tQQSQLFunctionParameter
                        {
                            FunctionId = function.FunctionId,
                            ParameterName = f.ParameterName,
                            ParameterType = "Column",
                            DataType = f.DataType,
                            IsRequired = true,
                            ParameterOrder = f.ParameterOrder
                        }).ToList();

                    context.tQQSQLFunctionParameters.AddRange(parametersToAdd);
                    // A single SaveChanges commits tags, function fields, syntax row and
                    // parameters together.
                    context.SaveChanges();

                    // Save SQL file
                    var savedSQLObjectsFolderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                    // Unlike creation, the file is written whenever a folder is configured, since
                    // this branch always has a script.
                    if (!string.IsNullOrEmpty(savedSQLObjectsFolderPath))
                    {
                        if (!System.IO.Directory.Exists(savedSQLObjectsFolderPath))
                        {
                            System.IO.Directory.CreateDirectory(savedSQLObjectsFolderPath);
                        }

                        // Same naming as in creation: final function name plus a local timestamp
                        // without colons.
                        var fileName = System.IO.Path.Combine(savedSQLObjectsFolderPath,
                            function.FunctionName + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".sql");
                        using (System.IO.FileStream fs = System.IO.File.Create(fileName))
                        {
                            // Clean script for storage before writing to file (sanitize and ensure data statements are removed)
                            var cleanedForFile = MSSQLFunctionParser.CleanScriptForStorage(cleanedScript);
                            cleanedForFile = RemoveDropFunctionStatements(cleanedForFile);
                            // Format SQL script for proper display
                            cleanedForFile = FormatSqlScript(cleanedForFile);

                            // Bytes are the UTF-8 text only, without a byte order mark.
                            byte[] data = new System.Text.UTF8Encoding(true).GetBytes(cleanedForFile);
                            fs.Write(data, 0, data.Length);
                        }
                    }

                    // Prepare result with all necessary data
                    var functionCategories = context.tQQSQLFunctionCategorys
                        .Where(c => newCategoryIds.Contains(c.FunctionCategoryId))
                        .Select(c => new GetFunctionCategoryModel
                        {
                            FunctionCategoryId = c.FunctionCategoryId,
                            FunctionCategory = c.FunctionCategory
                        })
                        .ToList();

                    // Usage is read after saving; in this branch any usage would already have
                    // stopped the update above.
                    var usedInViews = context.tQQSQLFunctionRelations
                        .Where(fr => fr.FunctionId == function.FunctionId && fr.SQLViewId.HasValue)
                        .Join(context.tQQSQLViews, fr => fr.SQLViewId, v => v.SQLViewId, (fr, v) => new FunctionUsageModel
                        {
                            Id = v.SQLViewId,
                            Name = v.ViewName,
                            UsageType = "View",
                            CreatedDate = v.DateCreated,
                            CreatedBy = v.CreatedBy
                        })
                        .Distinct()
                        .ToList();

                    var usedInQueries = context.tQQSQLFunctionRelations
                        .Where(fr => fr.FunctionId == function.FunctionId && fr.SQLExecId.HasValue)
                        .Join(context.tQQSQLExecs, fr => fr.SQLExecId, q => q.SQLExecId, (fr, q) => new FunctionUsageModel
                        {
                            Id = q.SQLExecId,
                            Name = q.SQLName,
                            UsageType = "Query",
                            CreatedDate = q.DateCreated,
                            CreatedBy = q.CreatedBy
                        })
                        .Distinct()
                        .ToList();

                    result.IsSuccess = true;
                    // FunctionContent returns the executed, formatted script.
                    result.FunctionContent = cleanedScript;
                    result.FunctionId = function.FunctionId;
                    result.FunctionName = $"dbo.{function.FunctionName}"; // Already includes database suffix from DB
                    result.Categories = functionCategories;
                    result.IsActive = function.IsActive;
                    result.FunctionDescr = function.Description;
                    result.CreatedBy = function.CreatedBy;
                    result.ModifiedBy = function.ModifiedBy;
                    result.DateCreated = function.CreatedDate;
                    result.ModifiedDate = function.ModifiedDate;
                    // Arguments come straight from the parser here, so they carry the parser's
                    // parameter settings.
                    result.FunctionArguments = parser.result.FunctionArguments;
                    result.UsedInViews = usedInViews;
                    result.UsedInQueries = usedInQueries;
                }
                else
                {
                    // No DDL script provided, we have already updated basic properties above

                    function.Description = model.FunctionDescr;
                    // Without a script, the description and active flag from the model are applied
                    // and DatabaseTypes is reset to SQLServer.
                    function.DatabaseTypes = "SQLServer";
                    function.IsActive = model.IsActive;
                    function.ModifiedDate = DateTime.Now;
                    function.ModifiedBy = user.UserName;

                    // Update signature/parameters if function scope changed (even without script)
                    if (scopeChanged)
                    {
                        // Re-scoping without a script re-parses the stored script; if parsing
                        // reports errors, name, catalog and schema all stay as they were.
                        var queryFunction = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "SQLServer");
                        if (queryFunction != null && !string.IsNullOrEmpty(queryFunction.FunctionContent))
                        {
                            // Parse existing function to get signature
                            var existingParser = new MSSQLFunctionParser(queryFunction.FunctionContent);
                            existingParser.ParseFromScript();
                            if (existingParser.result.ErrorMsgs == null || !existingParser.result.ErrorMsgs.Any())
                            {
                                // Starts from the name in the stored CREATE statement with its
                                // schema prefix stripped, not from the stored FunctionName.
                                var newFunctionName = System.Text.RegularExpressions.Regex.Replace(existingParser.result.TechnicalImportedFunctionName, @"^\w+\.", "");

                                var functionNameWithSuffix = newFunctionName;
                                // Suffix rules match the script branch: add the target database
                                // suffix unless present, or strip the current catalog's suffix
                                // when going global.
                                if (!model.IsGlobalFunction)
                                {
                                    var sanitizedDbName = System.Text.RegularExpressions.Regex.Replace(selectedDatabase.DatabaseName, @"[^\w]", "_");
                                    var dbSuffix = $"_{sanitizedDbName}";

                                    if (newFunctionName.EndsWith(dbSuffix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        functionNameWithSuffix = newFunctionName;
                                    }
                                    else
                                    {
                                        functionNameWithSuffix = $"{newFunctionName}{dbSuffix}";
                                    }
                                }
                                else
                                {
                                    var sanitizedCatalog = System.Text.RegularExpressions.Regex.Replace(function.SQLCatalog ?? string.Empty, @"[^\w]", "_");
                                    var suffix = $"_{sanitizedCatalog}";
                                    if (newFunctionName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        functionNameWithSuffix = newFunctionName.Substring(0, newFunctionName.Length - suffix.Length);
                                    }
                                }

                                // Check duplicate on the re-scoped name (excluding current function ID)
                                var isDuplicate = context.tQQSQLFunctions.Any(a => a.FunctionName.Equals(functionNameWithSuffix) && a.FunctionId != model.FunctionId);
                                if (isDuplicate)
                                    throw new Exception("This technical name already exists on either database or function management table.");

                                // Re-create the function on the server under the re-scoped name
                                _executor.ExecuteNonQuery($"DROP FUNCTION IF EXISTS dbo.{QuoteSqlIdentifier(function.FunctionName)}");
                                // The stored name is dropped first; the stored script is then
                                // renamed and passed through the same cleaning, DROP removal and
                                // formatting before it runs.
                                var rescopedScript = ReplaceFunctionNameInScript(queryFunction.FunctionContent, functionNameWithSuffix);
                                rescopedScript = MSSQLFunctionParser.CleanScriptForStorage(rescopedScript);
                                rescopedScript = RemoveDropFunctionStatements(rescopedScript);
                                rescopedScript = FormatSqlScript(rescopedScript);
                                // The re-scoped function is created without the certificate
                                // signing done in the script branch.
                                _executor.ExecuteNonQuery(rescopedScript);

                                // Update function name in DB
                                function.FunctionName = functionNameWithSuffix;
                                function.SQLCatalog = targetSQLCatalog;
                                function.SQLSchema = targetSQLSchema;
                                // Template and syntax row are rebuilt from the existing signature
                                // under the re-scoped name.
                                var sig = BuildSignatureWithNewName(existingParser.result.FunctionSignature, functionNameWithSuffix);
                                function.WrapperTemplate = sig;
                                queryFunction.SyntaxTemplate = ConvertParamsToPlaceholders(sig);
                                queryFunction.FunctionContent = rescopedScript;
                            }
                        }
                    }
                    else
                    {
                        // With the same global flag, catalog and schema follow the selected
                        // database, but the name and the server object stay unchanged.
                        function.SQLCatalog = targetSQLCatalog;
                        function.SQLSchema = targetSQLSchema;
                    }

                    // Parse updated function to get parameters
                    var queryFunctionForParams = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "SQLServer");
                    if (queryFunctionForParams != null && !string.IsNullOrEmpty(queryFunctionForParams.FunctionContent))
                    {
                        // Parameters are rebuilt from whichever script is now stored, so stored
                        // ParameterType and IsRequired values reset to Column and true; on parse
                        // errors the existing rows are kept.
                        var parser = new MSSQLFunctionParser(queryFunctionForParams.FunctionContent);
                        parser.ParseFromScript();
                        if (parser.result.ErrorMsgs == null || !parser.result.ErrorMsgs.Any())
                        {
                            var functionParameters = context.tQQSQLFunctionParameters.Where(p => p.FunctionId == function.FunctionId);
                            context.tQQSQLFunctionParameters.RemoveRange(functionParameters);

                            // Convert FunctionArgument to tQQSQLFunctionParameter format
                            var parametersToAdd = parser.result.FunctionArguments.Select((f, index) =>
                                new tQQSQLFunctionParameter
                                {
                                    FunctionId = function.FunctionId,
                                    ParameterName = f.ParameterName,
                                    ParameterType = "Column",
                                    DataType = f.DataType,
                                    IsRequired = true,
                                    ParameterOrder = f.ParameterOrder
                                }).ToList();

                            context.tQQSQLFunctionParameters.AddRange(parametersToAdd);
                        }
                    }
                    // One save commits tags, function fields, any re-scoped syntax row and rebuilt
                    // parameters.
                    context.SaveChanges();

                    // Prepare result with all necessary data
                    var functionCategories = context.tQQSQLFunctionCategorys
                        .Where(c => newCategoryIds.Contains(c.FunctionCategoryId))
                        .Select(c => new GetFunctionCategoryModel
                        {
                            FunctionCategoryId = c.FunctionCategoryId,
                            FunctionCategory = c.FunctionCategory
                        })
                        .ToList();

                    // The response arguments are parsed once more and overlaid with the parameter
                    // rows by name, as in the detail view.
                    var functionSyntax = function.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == "SQLServer");
                    var functionArguments = new List<FunctionArgument>();
                    if (functionSyntax != null && !string.IsNullOrEmpty(functionSyntax.FunctionContent))
                    {
                        var parser = new MSSQLFunctionParser(functionSyntax.FunctionContent);
                        parser.ParseFromScript();
                        functionArguments = parser.result.FunctionArguments;

                        // Update parameter types from DB
                        foreach (var arg in functionArguments)
                        {
                            var dbParam = function.tQQSQLFunctionParameters.FirstOrDefault(p => p.ParameterName == arg.ParameterName);
                            if (dbParam != null)
                            {
                                arg.ParameterType = dbParam.ParameterType;
                                arg.IsRequired = dbParam.IsRequired;
                            }
                        }
                    }

                    var usedInViews = context.tQQSQLFunctionRelations
                        .Where(fr => fr.FunctionId == function.FunctionId && fr.SQLViewId.HasValue)
                        .Join(context.tQQSQLViews, fr => fr.SQLViewId, v => v.SQLViewId, (fr, v) => new FunctionUsageModel
                        {
                            Id = v.SQLViewId,
                            Name = v.ViewName,
                            UsageType = "View",
                            CreatedDate = v.DateCreated,
                            CreatedBy = v.CreatedBy
                        })
                        .Distinct()
                        .ToList();

                    var usedInQueries = context.tQQSQLFunctionRelations
                        .Where(fr => fr.FunctionId == function.FunctionId && fr.SQLExecId.HasValue)
                        .Join(context.tQQSQLExecs, fr => fr.SQLExecId, q => q.SQLExecId, (fr, q) => new FunctionUsageModel
                        {
                            Id = q.SQLExecId,
                            Name = q.SQLName,
                            UsageType = "Query",
                            CreatedDate = q.DateCreated,
                            CreatedBy = q.CreatedBy
                        })
                        .Distinct()
                        .ToList();

                    result.IsSuccess = true;
                    // Null when the function has no SQLServer syntax row.
                    result.FunctionContent = functionSyntax?.FunctionContent;
                    result.FunctionId = function.FunctionId;
                    result.FunctionName = $"dbo.{function.FunctionName}"; // Already includes database suffix from DB
                    result.Categories = functionCategories;
                    result.IsActive = function.IsActive;
                    result.FunctionDescr = function.Description;
                    result.CreatedBy = function.CreatedBy;
                    result.ModifiedBy = function.ModifiedBy;
                    result.DateCreated = function.CreatedDate;
                    result.ModifiedDate = function.ModifiedDate;
                    result.FunctionArguments = functionArguments;
                    result.UsedInViews = usedInViews;
                    result.UsedInQueries = usedInQueries;
                }

                return result;
            }
        }

        /// <summary>
        /// Get-or-create by category name: a row with the same name is returned instead of
        /// inserting a duplicate, and a new row's id is read after SaveChanges. Bulk import relies
        /// on this to reuse one 'General' category.
        /// </summary>
        private CreateFunctionCategoryResponse AddFunctionCategoryMSSQL(CreateFunctionCategoryRequest model)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                // Null requests and blank names are rejected before any query runs.
                if (model == null || string.IsNullOrWhiteSpace(model.FunctionCategory))
                    throw new InvalidOperationException("Category name is required");

                // The equality is translated to SQL, so whether 'math' matches 'Math' depends on
                // the database collation.
                var exists = context.tQQSQLFunctionCategorys.FirstOrDefault(c => c.FunctionCategory == model.FunctionCategory);
                if (exists != null) return new CreateFunctionCategoryResponse { FunctionCategoryId = exists.FunctionCategoryId, FunctionCategory = exists.FunctionCategory };

                var entity = new tQQSQLFunctionCategory
                {
                    FunctionCategory = model.FunctionCategory,
                    CreatedDate = DateTime.Now
                };

                context.tQQSQLFunctionCategorys.Add(entity);
                context.SaveChanges();

                return new CreateFunctionCategoryResponse
                {
                    FunctionCategoryId = entity.FunctionCategoryId,
                    FunctionCategory = entity.FunctionCategory
                };
            }
        }

        private bool IsScalarFunctionMSSQL(string script)
        {
            if (string.IsNullOrWhiteSpace(script)) return false;
            string lowerCaseScript = script.ToLower();
            return System.Text.RegularExpressions.Regex.IsMatch(lowerCaseScript, @"returns\s+((int|bigint|smallint|tinyint|decimal|numeric|money|float|real|bit|char|nchar|varchar|nvarchar|text|ntext|date|datetime|smalldatetime|datetime2|time|uniqueidentifier|xml))");
        }

        /// <summary>
        /// Replace function name in CREATE FUNCTION statement to support database-specific naming
        /// </summary>
        private string ReplaceFunctionNameInScript(string script, string newFunctionName)
        {
            // Blank script or name leaves the script unchanged.
            if (string.IsNullOrWhiteSpace(script) || string.IsNullOrWhiteSpace(newFunctionName)) return script;

            // Pattern: CREATE FUNCTION optionally with dbo. prefix and [ ] brackets followed by function name
            // Matches CREATE FUNCTION or CREATE OR ALTER FUNCTION variants. Capture the CREATE ... keywords and the name token separately
            var createPattern = new System.Text.RegularExpressions.Regex(@"(?is)\b(CREATE\s+(?:OR\s+ALTER\s+)?FUNCTION)\s+([\[\]A-Za-z0-9_\.]+)");
            var result = createPattern.Replace(script, m =>
            {
                var prefix = m.Groups[1].Value;
                // Keep the CREATE [OR ALTER] FUNCTION keywords and replace the name with a dbo. prefixed one
                return $"{prefix} dbo.{newFunctionName}";
            }, 1);

            // Try ALTER FUNCTION as well
            var alterPattern = new System.Text.RegularExpressions.Regex(@"(?is)\b(ALTER\s+FUNCTION)\s+([\[\]A-Za-z0-9_\.]+)");
            // A second pass handles ALTER FUNCTION. For a CREATE OR ALTER script the first pass
            // already renamed the statement, and this pass matches its inner 'ALTER FUNCTION' and
            // writes the same name again, so the result is unchanged.
            result = alterPattern.Replace(result, m =>
            {
                var prefix = m.Groups[1].Value;
                return $"{prefix} dbo.{newFunctionName}";
            }, 1);

            return result;
        }

        /// <summary>
        /// Remove any DROP FUNCTION statements from a script to avoid destructive operations when updating
        /// </summary>
        private string RemoveDropFunctionStatements(string script)
        {
            // Blank input is returned as is.
            if (string.IsNullOrWhiteSpace(script)) return script;
            
            // Remove DROP FUNCTION ... ; statements (handles optional schema, brackets, and IF EXISTS).
            // Use a safer pattern that avoids catastrophic backtracking: match DROP ... through the next semicolon.
            var dropPattern = @"(?im)^\s*DROP\s+FUNCTION\b[\s\S]*?;\s*\r?\n?";
            return System.Text.RegularExpressions.Regex.Replace(script, dropPattern, string.Empty);
        }

        /// <summary>
        /// Format SQL script for proper display with consistent indentation and structure
        /// </summary>
        private string FormatSqlScript(string script)
        {
            // Formats line by line: each line is trimmed (text inside multi-line literals is
            // kept), blank lines are dropped, a fixed keyword list is uppercased outside literals,
            // and lines are indented four spaces per open BEGIN. AppendLine ends lines with the
            // environment newline, and trailing whitespace is trimmed at the end.
            if (string.IsNullOrWhiteSpace(script)) return script;

            // Convert multiple consecutive newlines to single newline, then split
            script = System.Text.RegularExpressions.Regex.Replace(script, @"(\r?\n){3,}", "\r\n\r\n"); // Max 2 newlines
            
            // Split into lines for processing
            var lines = script.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            // Rebuilt output; the input lines are never changed in place.
            var formattedLines = new System.Text.StringBuilder();
            
            // Indent depth rises after a line containing BEGIN and falls before a line starting
            // with END, never below zero.
            int indentLevel = 0;
            
            // True while the previous line ended inside an open single-quoted literal.
            bool inLiteral = false;
            foreach (var originalLine in lines)
            {
                // Lines that continue a multi-line string literal are kept exactly as written
                if (inLiteral)
                {
                    // Continuation lines are appended untouched, without trimming, uppercasing or
                    // indenting, because their spaces belong to the string value; the state is
                    // updated from this line.
                    inLiteral = EndsInsideLiteral(originalLine, true);
                    formattedLines.AppendLine(originalLine);
                    continue;
                }

                inLiteral = EndsInsideLiteral(originalLine, false);
                // A line that opens a literal without closing it keeps its trailing whitespace,
                // which belongs to the literal; other lines are trimmed on both sides.
                var line = inLiteral ? originalLine.TrimStart() : originalLine.Trim();
                
                // Skip completely empty lines
                if (string.IsNullOrWhiteSpace(line))
                {
                    // Blank lines are dropped, so the output has no empty lines between
                    // statements.
                    continue;
                }
                
                // Skip comment-only lines from keyword uppercasing
                bool isCommentLine = line.StartsWith("--") || line.StartsWith("/*");
                
                // Capitalize SQL keywords (simple approach)
                if (!isCommentLine)
                {
                    // The lookbehind requires an even number of single quotes before the word, so
                    // keywords inside literals keep their case: in SET @s = 'select x' FROM t only
                    // FROM is uppercased. \b stops partial matches such as the 'and' inside
                    // 'band'.
                    line = System.Text.RegularExpressions.Regex.Replace(line, 
                        @"(?<=^[^']*(?:'[^']*'[^']*)*)\b(CREATE|FUNCTION|RETURNS|AS|BEGIN|END|RETURN|DECLARE|SET|IF|ELSE|WHILE|SELECT|FROM|WHERE|AND|OR|JOIN|LEFT|RIGHT|INNER|OUTER|ON|GROUP|ORDER|BY|HAVING|CASE|WHEN|THEN|VARCHAR|INT|DECIMAL|DATETIME|BIT|NVARCHAR|CHAR|BIGINT|SMALLINT|TINYINT|FLOAT|REAL|MONEY|NUMERIC|DATE|TIME|UNIQUEIDENTIFIER|XML|TEXT|NTEXT)\b",
                        m => m.Value.ToUpper(), 
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
                
                // Adjust indent for END statements (before adding the line)
                if (!isCommentLine && System.Text.RegularExpressions.Regex.IsMatch(line, @"^\s*\bEND\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // END is matched at the start of the line, so the closing line is written at
                    // the level of its BEGIN.
                    indentLevel = Math.Max(0, indentLevel - 1);
                }
                
                // Add the line with proper indentation
                var indentedLine = new string(' ', indentLevel * 4) + line;
                // Four spaces per level: inside one BEGIN block a RETURN line gets four spaces.
                formattedLines.AppendLine(indentedLine);
                
                // Adjust indent for BEGIN statements (after adding the line)
                if (!isCommentLine && System.Text.RegularExpressions.Regex.IsMatch(line, @"\bBEGIN\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // Any line containing BEGIN opens a level, so 'BEGIN' at level 0 is written
                    // unindented and the lines after it get four spaces until an END line.
                    indentLevel++;
                }
            }
            
            // TrimEnd removes the newline left by the last AppendLine.
            return formattedLines.ToString().TrimEnd();
        }

        /// <summary>
        /// Determine whether a line ends inside a string literal, given the state at its start
        /// </summary>
        private static bool EndsInsideLiteral(string line, bool inLiteral)
        {
            // Toggles the state at each single quote, so a doubled quote, the T-SQL escape,
            // toggles twice and leaves it unchanged: "SET @s = 'it''s'" returns false while "SET
            // @s = 'abc" returns true. Outside a literal '--' ends the scan because the rest is a
            // comment; inside one it is plain text.
            for (int i = 0; i < line.Length; i++)
            {
                if (!inLiteral && line[i] == '-' && i + 1 < line.Length && line[i + 1] == '-') break;
                if (line[i] == '\'') inLiteral = !inLiteral;
            }
            return inLiteral;
        }

        /// <summary>
        /// Extract description and metadata from comment block at the top of script
        /// </summary>
        private string ExtractDescriptionFromScript(string script)
        {
            // Returns null for blank scripts and when no description, author or date line is
            // found.
            if (string.IsNullOrWhiteSpace(script)) return null;

            var lines = script.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var descriptionParts = new System.Text.StringBuilder();
            string author = null;
            string createDate = null;

            // Only the header before the first CREATE [OR ALTER] FUNCTION line is examined.
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();

                // Stop at CREATE FUNCTION statement
                if (System.Text.RegularExpressions.Regex.IsMatch(trimmedLine, @"^\s*CREATE\s+(OR\s+ALTER\s+)?FUNCTION", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    break;
                }

                // Skip separator lines
                if (System.Text.RegularExpressions.Regex.IsMatch(trimmedLine, @"^--\s*=+\s*$"))
                {
                    // Lines made of '--' and equals signs are separators and carry no text.
                    continue;
                }

                // Extract author
                var authorMatch = System.Text.RegularExpressions.Regex.Match(trimmedLine, @"^--\s*Author\s*:\s*(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (authorMatch.Success)
                {
                    // A later Author line overwrites an earlier one; only the last value is kept.
                    author = authorMatch.Groups[1].Value.Trim();
                    continue;
                }

                // Extract create date
                var dateMatch = System.Text.RegularExpressions.Regex.Match(trimmedLine, @"^--\s*Create\s+date\s*:\s*(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (dateMatch.Success)
                {
                    // Create date is kept as the raw captured text, and a later line overwrites an
                    // earlier one.
                    createDate = dateMatch.Groups[1].Value.Trim();
                    continue;
                }

                // Extract description line
                var descMatch = System.Text.RegularExpressions.Regex.Match(trimmedLine, @"^--\s*Description\s*:\s*(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (descMatch.Success)
                {
                    // Description lines may repeat; each adds one line to the text.
                    descriptionParts.AppendLine(descMatch.Groups[1].Value.Trim());
                    continue;
                }

                // Collect other comment lines as description
                if (descriptionParts.Length > 0 && trimmedLine.StartsWith("--"))
                {
                    // Plain '--' comments count only once a Description line has started the text,
                    // so comments above it are ignored; Substring(2) drops the dashes.
                    var content = trimmedLine.Substring(2).Trim();
                    if (!string.IsNullOrEmpty(content))
                    {
                        descriptionParts.AppendLine(content);
                    }
                }
            }

            // Combine all parts
            var result = new System.Text.StringBuilder();
            
            // The parts are joined with ' | ' in a fixed order: description, 'Author: ...',
            // 'Created: ...'.
            if (descriptionParts.Length > 0)
            {
                result.Append(descriptionParts.ToString().Trim());
            }

            if (!string.IsNullOrEmpty(author))
            {
                // Description 'Converts amounts' with Author 'Team A' gives 'Converts amounts |
                // Author: Team A'; the separator appears only between present parts.
                if (result.Length > 0) result.Append(" | ");
                result.Append($"Author: {author}");
            }

            if (!string.IsNullOrEmpty(createDate))
            {
                if (result.Length > 0) result.Append(" | ");
                result.Append($"Created: {createDate}");
            }

            // An empty result becomes null, so FunctionDescr stays unset when the header has
            // nothing usable.
            return result.Length > 0 ? result.ToString() : null;
        }

        private string BuildSignatureWithNewName(string originalSignature, string newFunctionName)
        {
            // Blank inputs return the original signature unchanged.
            if (string.IsNullOrWhiteSpace(originalSignature) || string.IsNullOrWhiteSpace(newFunctionName)) return originalSignature;
            
            // Extract params from original signature (e.g., "(@amount decimal(18,6), @fromCurrency nvarchar(255), ...)")
            var start = originalSignature.IndexOf('(');
            // No parenthesis (-1) or one at position 0 leaves no name to swap, and the result is
            // just the prefixed name without parameters.
            if (start <= 0)
            {
                return $"dbo.{newFunctionName}";
            }

            // Everything from the first '(' is kept: 'dbo.fnRate(@amount decimal(18,6))' with new
            // name 'fnRate_Sales' becomes 'dbo.fnRate_Sales(@amount decimal(18,6))'.
            var paramsPart = originalSignature.Substring(start);
            // Always add dbo. prefix with the new function name
            return $"dbo.{newFunctionName}{paramsPart}";
        }

        private string ConvertParamsToPlaceholders(string sql)
        {
            // Blank input is returned unchanged.
            if (string.IsNullOrWhiteSpace(sql)) return sql;
            // The lambda captures index and increments it per match, so slots are numbered left to
            // right; the tripled braces in the format string yield literal braces around the
            // number. Text without ':name' tokens, such as '@amount', is returned unchanged.
            int index = 0;
            // Replace any parameter placeholders like ":Amount" with "{0}", ":Currency" with "{1}", etc.
            return Regex.Replace(sql, @":\w+", m => string.Format("{{{0}}}", index++));
        }

        /// <summary>
        /// Quote a name as a bracketed SQL Server identifier
        /// </summary>
        private string QuoteSqlIdentifier(string name)
        {
            // Closing brackets are doubled inside the brackets, so 'fn]x' becomes '[fn]]x]' and
            // null becomes '[]'.
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Changes only the active flag of a function that is in scope and not referenced by any
        /// view or query. Returns whether SaveChanges wrote a row; setting IsActive to its current
        /// value leaves the entity unmodified, so the result is false.
        /// </summary>
        private bool UpdateFunctionStatusMSSQL(ImportFunctionBindingModel model, string userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                var function = context.tQQSQLFunctions.FirstOrDefault(f => f.FunctionId == model.FunctionId);
                if (function == null) throw new Exception(string.Format("{0} is not found.", "Function"));

                var authorizedDatabases = ResolveFunctionScope(userId);
                // The unfiltered authorized list decides scope, so a database-scoped function
                // outside it is reported as not found.
                EnsureFunctionInScope(function, authorizedDatabases);

                // Prevent changing the status of functions that are in use
                var isInUse = context.tQQSQLFunctionRelations.Any(r => r.FunctionId == model.FunctionId);
                // Any relation, view or query, blocks activating or deactivating the function.
                if (isInUse) throw new Exception("Function is currently in use and cannot be updated");

                function.IsActive = model.IsActive;
                return context.SaveChanges() > 0;
            }
        }

        /// <summary>
        /// Delete imported function by id.
        /// </summary>
        /// <param name="functionId">Function id</param>
        /// <param name="userId">User id</param>
        /// <returns>DeleteFunctionResponseModel object</returns>
        public override DeleteFunctionResponseModel DeleteImportedFunction(int functionId, string userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                // Permission is checked after the context is created but before anything is read.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);

                var function = context.tQQSQLFunctions.FirstOrDefault(f => f.FunctionId == functionId);
                if (function == null)
                {
                    // A missing function is reported in the response rather than thrown, while an
                    // out-of-scope one still throws from EnsureFunctionInScope below.
                    return new DeleteFunctionResponseModel
                    {
                        IsSuccess = false,
                        Message = "Function not found",
                        CanDelete = false,
                        UsageCount = 0
                    };
                }

                var authorizedDatabases = ResolveFunctionScope(userId);
                // Scope is enforced before usage is counted, so counts are never reported for
                // functions outside the user's scope.
                EnsureFunctionInScope(function, authorizedDatabases);

                // Check if function is in use (has relations)
                var usageCount = context.tQQSQLFunctionRelations.Count(fr => fr.FunctionId == functionId);
                // Any relation blocks deletion, and the count is returned so the caller can show
                // why.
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

                // The server object is dropped first; then tags, parameters and the function row
                // are removed in one SaveChanges.
                try
                {
                    // Drop the function from the database
                    _executor.ExecuteNonQuery($"DROP FUNCTION IF EXISTS dbo.{QuoteSqlIdentifier(function.FunctionName)}");

                    // Remove function category tags
                    var functionTags = context.tQQSQLFunctionCatTags.Where(fc => fc.FunctionId == functionId);
                    context.tQQSQLFunctionCatTags.RemoveRange(functionTags);

                    // Remove function parameters
                    var functionParams = context.tQQSQLFunctionParameters.Where(fa => fa.FunctionId == functionId);
                    context.tQQSQLFunctionParameters.RemoveRange(functionParams);

                    // Remove function record
                    context.tQQSQLFunctions.Remove(function);

                    // IsSuccess is true when SaveChanges reports at least one affected row.
                    var result = context.SaveChanges();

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
                    // Errors from the drop or the save become a failed response with CanDelete
                    // true, rather than an exception.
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
        /// Get function usage information (which views and queries are using this function).
        /// </summary>
        /// <param name="functionId">Function id</param>
        /// <param name="userId">User id</param>
        /// <returns>FunctionUsageResponseModel object</returns>
        public override FunctionUsageResponseModel GetFunctionUsage(int functionId, string userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                // View level is enough to read usage.
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.View, userId);

                var function = context.tQQSQLFunctions.FirstOrDefault(f => f.FunctionId == functionId);
                if (function == null)
                    throw new Exception(string.Format("{0} is not found.", "Function"));

                var authorizedDatabases = ResolveFunctionScope(userId);
                EnsureFunctionInScope(function, authorizedDatabases);
                // DatabaseId and DatabaseName stay null for global functions or when no authorized
                // database matches.
                var resolvedDatabaseScope = ResolveFunctionDatabaseScope(function, authorizedDatabases);

                // Get usage in Views
                var usageInViews = context.tQQSQLFunctionRelations
                    .Where(fr => fr.FunctionId == functionId && fr.SQLViewId.HasValue)
                    .Join(context.tQQSQLViews, fr => fr.SQLViewId, v => v.SQLViewId, (fr, v) => new FunctionUsageModel
                    {
                        Id = v.SQLViewId,
                        Name = v.ViewName,
                        UsageType = "View",
                        CreatedDate = v.DateCreated,
                        CreatedBy = v.CreatedBy
                    })
                    .Distinct()
                    .ToList();

                // Get usage in Queries
                var usageInQueries = context.tQQSQLFunctionRelations
                    .Where(fr => fr.FunctionId == functionId && fr.SQLExecId.HasValue)
                    .Join(context.tQQSQLExecs, fr => fr.SQLExecId, q => q.SQLExecId, (fr, q) => new FunctionUsageModel
                    {
                        Id = q.SQLExecId,
                        Name = q.SQLName,
                        UsageType = "Query",
                        CreatedDate = q.DateCreated,
                        CreatedBy = q.CreatedBy
                    })
                    .Distinct()
                    .ToList();

                // TotalUsageCount adds the distinct view rows and the distinct query rows.
                return new FunctionUsageResponseModel
                {
                    FunctionId = functionId,
                    FunctionName = $"dbo.{function.FunctionName}", // Already includes database suffix from DB
                    DatabaseId = resolvedDatabaseScope?.DatabaseId,
                    DatabaseName = resolvedDatabaseScope?.DatabaseName,
                    UsedInViews = usageInViews,
                    UsedInQueries = usageInQueries,
                    TotalUsageCount = usageInViews.Count + usageInQueries.Count
                };
            }
        }

        /// <summary>
        /// Scan existing functions from the current database that can be imported
        /// </summary>
        public override ScanExistingFunctionsResponseModel ScanExistingFunctions(
            CommonPELRIMEXRequestModel model,
            string userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                EnsureManageFunctionPermission(PELRIMEXPermissionLevel.View, userId);
                // A positive DatabaseId must resolve to an authorized database or
                // ResolveFunctionScope throws; the catalog query itself reads the database of the
                // context's connection.
                if (model != null && model.DatabaseId > 0)
                {
                    ResolveFunctionScope(userId, model.DatabaseId, requireRequestedDatabase: true);
                }

                // Query to get user-defined functions in the dbo schema (not system functions)
                // Non-scalar functions and already imported ones are filtered out below
                var query = @"
                    SELECT 
                        OBJECT_SCHEMA_NAME(o.object_id) AS [Schema],
                        o.name AS FunctionName,
                        DB_NAME() AS Catalog,
                        (SELECT COUNT(*) FROM sys.parameters WHERE object_id = o.object_id) AS ParameterCount,
                        TYPE_NAME(r.user_type_id) AS ReturnType,
                        OBJECT_DEFINITION(o.object_id) AS Definition
                    FROM sys.objects o
                    LEFT JOIN sys.parameters r ON o.object_id = r.object_id AND r.parameter_id = 0
                    WHERE o.type IN ('FN', 'IF', 'TF') -- Scalar, Inline Table, Table-valued functions
                    AND o.is_ms_shipped = 0
                    AND OBJECT_SCHEMA_NAME(o.object_id) = 'dbo'
                    ORDER BY o.name";

                var scannedFunctions = new List<ScannedFunctionModel>();
                // Registered names are loaded once and lowercased for the in-memory filter after
                // the scan.
                var alreadyImportedNames = context.tQQSQLFunctions
                    .Select(f => f.FunctionName.ToLower())
                    .ToList();

                using (var commandExecute = context.Database.Connection)
                {
                    // The connection is opened only if it was closed, and the finally block closes
                    // it only in that case, leaving an already open connection as it was found.
                    var isOpen = commandExecute.State == System.Data.ConnectionState.Open;
                    if (!isOpen)
                        commandExecute.Open();

                    try
                    {
                        using (var command = commandExecute.CreateCommand())
                        {
                            command.CommandText = query;
                            // Rows arrive ordered by name and are processed one at a time while
                            // the reader stays open.
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var functionName = reader["FunctionName"].ToString();
                                    // ToString on a DBNull definition yields an empty string,
                                    // which fails the scalar check below and skips the row.
                                    var definition = reader["Definition"].ToString();
                                    
                                    // Skip if not a scalar function (has RETURNS with scalar type)
                                    if (!IsScalarFunctionMSSQL(definition))
                                        continue;

                                    // ReturnType falls back to 'unknown' when the LEFT JOIN found
                                    // no return row; every scanned function is preselected and
                                    // marked global.
                                    var discoveredFunction = new ScannedFunctionModel
                                    {
                                        FunctionName = functionName,
                                        Schema = reader["Schema"].ToString(),
                                        Catalog = reader["Catalog"].ToString(),
                                        ParameterCount = Convert.ToInt32(reader["ParameterCount"]),
                                        ReturnType = reader["ReturnType"] != DBNull.Value ? reader["ReturnType"].ToString() : "unknown",
                                        Definition = definition,
                                        Parameters = new List<FunctionArgument>(),
                                        IsSelected = true,
                                        IsGlobalScope = true // Bulk import defaults to global scope
                                    };

                                    // Get parameters
                                    var getParamsQuery = @"
                                        SELECT 
                                            name AS ParameterName,
                                            TYPE_NAME(user_type_id) AS DataType,
                                            max_length AS MaxLength,
                                            precision AS Precision,
                                            scale AS Scale
                                        FROM sys.parameters
                                        WHERE object_id = OBJECT_ID(@FunctionName)
                                        AND parameter_id > 0
                                        ORDER BY parameter_id";

                                    // Parameters come from a second command on the same connection
                                    // while the outer reader is open, looked up by 'schema.name'
                                    // through OBJECT_ID; parameter_id > 0 excludes the return
                                    // value and the rows are ordered by position.
                                    using (var paramCommand = commandExecute.CreateCommand())
                                    {
                                        paramCommand.CommandText = getParamsQuery;
                                        var param = paramCommand.CreateParameter();
                                        param.ParameterName = "@FunctionName";
                                        // The value is 'schema.name', e.g. 'dbo.fnRate', which
                                        // OBJECT_ID resolves in the current database.
                                        param.Value = $"{discoveredFunction.Schema}.{functionName}";
                                        paramCommand.Parameters.Add(param);

                                        using (var paramReader = paramCommand.ExecuteReader())
                                        {
                                            while (paramReader.Read())
                                            {
                                                // The leading '@' is trimmed, so '@amount' is
                                                // reported as 'amount'.
                                                discoveredFunction.Parameters.Add(new FunctionArgument
                                                {
                                                    ParameterName = paramReader["ParameterName"].ToString().TrimStart('@'),
                                                    DataType = paramReader["DataType"].ToString()
                                                });
                                            }
                                        }
                                    }
                                    // Only functions that passed the scalar check are added, so
                                    // counts below cover scalar functions only.
                                    scannedFunctions.Add(discoveredFunction);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Closes only a connection this method opened.
                        if (!isOpen)
                            commandExecute.Close();
                    }
                }

                // Filter out already imported functions (by name)
                var unimportedFunctions = scannedFunctions
                    .Where(f => !alreadyImportedNames.Contains(f.FunctionName.ToLower()))
                    .ToList();

                // Counts scalar functions already registered: 10 scanned with 3 matching
                // registered names (case-insensitive) gives 7 discovered and AlreadyImported 3.
                int alreadyImportedCount = scannedFunctions.Count - unimportedFunctions.Count;

                return new ScanExistingFunctionsResponseModel
                {
                    DiscoveredFunctions = unimportedFunctions,
                    TotalDiscovered = scannedFunctions.Count,
                    AlreadyImported = alreadyImportedCount
                };
            }
        }

        /// <summary>
        /// Bulk import selected existing functions
        /// </summary>
        public override BulkImportFunctionsResponseModel BulkImportExistingFunctions(
            BulkImportFunctionsRequest request,
            string userId)
        {
            // Use level is checked once for the whole batch; each item then goes straight to
            // CreateImportedFunctionMSSQL.
            EnsureManageFunctionPermission(PELRIMEXPermissionLevel.Use, userId);

            var response = new BulkImportFunctionsResponseModel
            {
                SuccessCount = 0,
                FailedCount = 0,
                FailedFunctions = new List<string>(),
                ErrorMessages = new List<string>()
            };

            // An empty or missing list returns zero counts with one error message and creates
            // nothing, not even the category.
            if (request?.Functions == null || !request.Functions.Any())
            {
                response.ErrorMessages.Add("No functions provided for import");
                return response;
            }

            // Create "General" category once for all functions
            var generalCategoryRequest = new CreateFunctionCategoryRequest
            {
                FunctionCategory = "General"
            };
            // Reuses an existing 'General' category or creates it, once per batch; every imported
            // function is tagged with it.
            var generalCategory = AddFunctionCategoryMSSQL(generalCategoryRequest);
            var generalCategoryId = generalCategory.FunctionCategoryId;

            foreach (var functionItem in request.Functions)
            {
                try
                {
                    // Content becomes UTF-8 bytes that the create method reads back as the upload;
                    // empty content gives null Data and therefore an empty script.
                    byte[] scriptData = string.IsNullOrWhiteSpace(functionItem.FunctionContent) 
                        ? null 
                        : System.Text.Encoding.UTF8.GetBytes(functionItem.FunctionContent);

                    // A missing UsingDatabaseId becomes 0, and a database-scoped item must still
                    // resolve that id; the description defaults to a fixed text when absent.
                    var functionModel = new ImportFunctionBindingModel
                    {
                        FunctionName = functionItem.FunctionName,
                        FunctionDescr = functionItem.FunctionDescr ?? "Imported from database scan",
                        IsGlobalFunction = functionItem.IsGlobalFunction,
                        UsingDatabaseId = functionItem.UsingDatabaseId ?? 0,
                        Data = scriptData,
                        FunctionParamInfos = functionItem.FunctionArguments?.Select(arg => new FunctionParamImportedBindingModel
                        {
                            ParamName = arg.ParameterName,
                            ParameterType = arg.DataType,
                            IsRequired = arg.IsRequired
                        }).ToList(),
                        FunctionCategoryIds = new List<int> { generalCategoryId }
                    };

                    // For existing functions, don't execute the script - just register metadata
                    var result = CreateImportedFunctionMSSQL(functionModel, userId, executeScript: false);
                    
                    // Each item uses its own context and SaveChanges, so earlier successes stay
                    // saved when a later item fails; database-scoped items are still executed on
                    // the server despite executeScript false.
                    if (result != null && result.FunctionId > 0)
                    {
                        response.SuccessCount++;
                    }
                    else
                    {
                        response.FailedCount++;
                        response.FailedFunctions.Add(functionItem.FunctionName);
                        response.ErrorMessages.Add($"{functionItem.FunctionName}: Failed to create function");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from an item is recorded with the function name and message,
                    // and the loop continues with the next item.
                    response.FailedCount++;
                    response.FailedFunctions.Add(functionItem.FunctionName);
                    response.ErrorMessages.Add($"{functionItem.FunctionName}: {ex.Message}");
                }
            }

            // SuccessCount plus FailedCount equals the number of functions requested.
            return response;
        }

        #endregion
    }
}
