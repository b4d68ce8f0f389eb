/*
 * Serves permission records from a PostgreSQL context. Both public reads first ask the utility
 * wrapper whether the caller holds SecurityAdmin at View level and throw otherwise; only then do
 * they open a context and query tQQPermissions. The list path either returns every row as one page
 * or builds a sorted, filtered, paged query from dynamic LINQ strings. A single lookup maps the
 * entity to its view model through AutoMapper's static Mapper.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace WelveRio.Models.Repository
{
    public class PermissionRepositoryPostgreSQL : PermissionRepositoryBase
    {
        /// <summary>
        /// Context factory: each query method calls Create inside its own using block, so every
        /// call gets a separate context that is disposed when the call ends.
        /// </summary>
        private readonly IPostgreSQLEQQDbContext _postgreSQLEQQDbContext;
        private readonly IUtilityWrapper _utilityWrapper;

        public PermissionRepositoryPostgreSQL(IPostgreSQLEQQDbContext postgreSQLEQQDbContext, IUtilityWrapper utilityWrapper) : base()
        {
            _postgreSQLEQQDbContext = postgreSQLEQQDbContext;
            _utilityWrapper = utilityWrapper;

        }
        public override GetPermissionViewModel GetPermission(int Id, string userId)
        {
            try
            {

                var roleAreaName = Constants.PELRIMEXRole.SecurityAdmin;
                var permissionLevel = Constants.PELRIMEXPermissionLevel.View;
                // A false result turns into an exception before any database work; the message
                // shows the role's enum description and the level's name.
                var authorize = _utilityWrapper.VerifyUserRole(userId, roleAreaName, permissionLevel);
                if (!authorize)
                {
                    var message = $"Requires role level '{Utility.GetEnumDescription(roleAreaName)} - {permissionLevel.ToString()}' for this action.";
                    throw new Exception(message);
                }
                return GetPermissionPostgreSQL(Id, userId);
            }
            catch (Exception)
            {
                // The bare throw rethrows the same exception with its stack trace intact, so
                // callers see the role failure or the query failure unchanged.
                throw;
            }
        }
        public override GetPermissionsViewModel GetPermissions(QueryModel model, string userId)
        {
            try
            {
                var roleAreaName = Constants.PELRIMEXRole.SecurityAdmin;
                var permissionLevel = Constants.PELRIMEXPermissionLevel.View;
                var authorize = _utilityWrapper.VerifyUserRole(userId, roleAreaName, permissionLevel);
                if (!authorize)
                {
                    var message = $"Requires role level '{Utility.GetEnumDescription(roleAreaName)} - {permissionLevel.ToString()}' for this action.";
                    throw new Exception(message);
                }
                // When GetAll is set, the ordering, filters, page and count on the model are all
                // ignored.
                if (model.GetAll)
                {
                    return GetAllPermissionsPostgreSQL();
                }
                else
                {
                    return GetPermissionsPostgreSQL(model, userId);
                }




            }
            catch (Exception)
            {
                throw;
            }
        }

        #region GetPermissions
        private GetPermissionsViewModel GetAllPermissionsPostgreSQL()
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                // AsEnumerable loads every row and projects it in memory; the result claims one
                // page whose size equals the row count, so an empty table gives ItemPerPage and
                // TotalItems of 0.
                var data = context.tQQPermissions.AsEnumerable().Select(f => new GetPermissionViewModel()
                {
                    PermissionId = f.PermissionId,
                    Permission = f.Permission
                }).ToList();

                return new GetPermissionsViewModel()
                {
                    Data = data,
                    ItemPerPage = data.Count,
                    TotalItems = data.Count,
                    CurrentPage = 1
                };
            }
        }
        private GetPermissionsViewModel GetPermissionsPostgreSQL(QueryModel model, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                var queryable = context.tQQPermissions.AsQueryable();
                if (model.Order != null)
                {
                    // The field and direction are checked against tQQPermission before the string
                    // reaches dynamic LINQ, so an unknown field or direction throws instead of
                    // being parsed.
                    queryable = queryable.OrderBy(GetOrderingString(model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    // Without a requested order the rows are sorted by PermissionId, which gives
                    // Skip and Take a fixed order to page through.
                    queryable = queryable.OrderBy(s => s.PermissionId);
                }
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> queryConditions = new List<string>();
                    foreach (var filter in model.Filters)
                    {
                        // Filters with a null or empty value are dropped; if every filter is
                        // dropped, no Where clause is applied.
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            var queryStr = Utility.GetWhereConditionString(typeof(tQQPermission), filter.FieldName, filter.FilterValue, null);
                            queryConditions.Add(queryStr);
                        }
                    }
                    if (queryConditions.Count > 0)
                    {
                        if (queryConditions.Count > 1)
                        {
                            // Conditions are combined only with AND, so two filters give "first
                            // AND second" and a row must match both.
                            var wherePredicate = string.Join(" AND ", queryConditions);
                            queryable = queryable.Where(wherePredicate);
                        }
                        else
                        {
                            queryable = queryable.Where(queryConditions[0]);
                        }
                    }
                }
                // The total is counted after filtering but before paging, so TotalItems is the
                // number of matching rows, not the size of the page.
                var total = queryable.Count();
                // Page is 1-based: with Page 3 and Count 10 the query skips 20 rows and takes the
                // next 10.
                queryable = queryable.Skip((model.Page - 1) * model.Count).Take(model.Count);
                var data = queryable.AsEnumerable().Select(f => new GetPermissionViewModel()
                {
                    PermissionId = f.PermissionId,
                    Permission = f.Permission
                }).ToList();


                return new GetPermissionsViewModel()
                {
                    Data = data,
                    ItemPerPage = model.Count,
                    TotalItems = total,
                    CurrentPage = model.Page
                };
            }
        }
        /// <summary>
        /// Matches the field against tQQPermission's public instance properties ignoring case, and
        /// returns the property's declared spelling; "permissionid" with "DESC" yields
        /// "PermissionId DESC". A blank direction returns the bare name, which dynamic LINQ sorts
        /// ascending.
        /// </summary>
        private static string GetOrderingString(string fieldName, string direction)
        {
            var name = (fieldName ?? string.Empty).Trim();
            var property = typeof(tQQPermission).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (property == null)
            {
                throw new Exception($"Field '{fieldName}' cannot be used for ordering.");
            }
            var dir = (direction ?? string.Empty).Trim();
            if (dir.Length == 0)
            {
                return property.Name;
            }
            var allowedDirections = new[] { "asc", "ascending", "desc", "descending" };
            if (!allowedDirections.Contains(dir, StringComparer.OrdinalIgnoreCase))
            {
                throw new Exception($"Ordering direction '{direction}' is not supported.");
            }
            return property.Name + " " + dir;
        }
        #endregion
        private GetPermissionViewModel GetPermissionPostgreSQL(int Id, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                // A missing Id throws with the message "Permission is not found." instead of
                // returning null.
                var permission = context.tQQPermissions.FirstOrDefault(s => s.PermissionId == Id);
                if (permission == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Permission"));
                }
                // Uses AutoMapper's static Mapper, so the tQQPermission to GetPermissionViewModel
                // mapping must already be configured globally when this runs.
                return Mapper.Map<GetPermissionViewModel>(permission);
            }
        }
    }
}
