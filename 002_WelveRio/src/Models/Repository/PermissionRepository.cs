/*
 * Serves permission records, singly or as lists, from either SQL Server or MySQL. The public
 * methods first check that the user holds the SecurityAdmin role at View level, then dispatch on
 * ConnectionSQLModel.DBSystem to a pair of per-database methods with the same logic over different
 * contexts. List requests either return every row unpaged or go through sorting, AND-joined filter
 * strings, a count and a page slice, with GetOrderingString validating the sort column against the
 * entity type.
 */
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace WelveRio.Models.Repository
{
    public class PermissionRepository : IPermissionRepository
    {
        public GetPermissionViewModel GetPermission(int Id, string userId)
        {
            try
            {
                //validate role
                var role = PELRIMEXRole.SecurityAdmin;
                var permissionLevel = PELRIMEXPermissionLevel.View;
                // Both public methods run this check before any database work, so a user lacking
                // the role gets an exception naming the role description and level, and no query
                // runs.
                var vResult = Utility.VerifyUserRole(userId, role, permissionLevel);
                if (!vResult)
                {
                    var err = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(role), permissionLevel.ToString());
                    throw new Exception(err);
                }

                // When DBSystem is neither MSSQL nor MySQL no branch matches and the method
                // returns null instead of throwing.
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return GetPermissionMSSQL(Id, userId);
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GetPermissionMySQL(Id, userId);
                }

                return null;
            }
            catch (Exception)
            {
                // The bare throw rethrows the caught exception, so it and its stack trace reach
                // the caller unchanged.
                throw;
            }
        }

        public GetPermissionsViewModel GetPermissions(QueryModel model, string userId)
        {
            try
            {
                //validate role
                var role = PELRIMEXRole.SecurityAdmin;
                var permissionLevel = PELRIMEXPermissionLevel.View;
                var vResult = Utility.VerifyUserRole(userId, role, permissionLevel);
                if (!vResult)
                {
                    var err = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(role), permissionLevel.ToString());
                    throw new Exception(err);
                }

                // GetAll is checked before the database branch and bypasses Order, Filters, Page
                // and Count entirely.
                if (model.GetAll)
                {
                    return GetAllPermissions();
                }

                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return GetPermissionsMSSQL(model, userId);
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GetPermissionsMySQL(model, userId);
                }

                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private GetPermissionsViewModel GetAllPermissions()
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return GetAllPermissionsMSSQL();
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GetAllPermissionsMySQL();
                }

                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private GetPermissionsViewModel GetAllPermissionsMSSQL()
        {
            using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
            {
                // AsEnumerable loads the whole table and the projection runs in memory; with no
                // paging, ItemPerPage and TotalItems are both the row count, so 12 rows give 12,
                // 12 and page 1.
                var dbpermissions = db.tQQPermissions.AsEnumerable().Select(f => new GetPermissionViewModel()
                {
                    PermissionId = f.PermissionId,
                    Permission = f.Permission,
                }).ToList();

                var permissionData = new GetPermissionsViewModel
                {
                    Data = dbpermissions,
                    ItemPerPage = dbpermissions.Count,
                    TotalItems = dbpermissions.Count,
                    CurrentPage = 1
                };
                return permissionData;
            }
        }

        private GetPermissionsViewModel GetPermissionsMSSQL(QueryModel model, string userId)
        {
            using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
            {
                var queryAble = db.tQQPermissions.AsQueryable();

                #region Order
                if (model.Order != null)
                {
                    // The sort is set first so Skip/Take page over a defined order; a bad column
                    // or direction throws before any query runs.
                    queryAble = queryAble.OrderBy(GetOrderingString(queryAble.ElementType, model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    queryAble = queryAble.OrderBy(s => s.PermissionId);
                }
                #endregion

                #region Filter
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> queryConditions = new List<string>();
                    foreach (var item in model.Filters)
                    {
                        // Filters with a null or empty FilterValue are dropped, so a list of only
                        // empty filters leaves the query unfiltered.
                        if (!string.IsNullOrEmpty(item.FilterValue))
                        {
                            var queryStr = Utility.GetWhereConditionString(typeof(tQQPermission), item.FieldName, item.FilterValue);
                            queryConditions.Add(queryStr);
                        }
                    }

                    if (queryConditions.Count > 0)
                    {
                        if (queryConditions.Count > 1)
                        {
                            var queryCondition = string.Join(" AND ", queryConditions);
                            // Where gets no parameter values here, so each condition string from
                            // Utility has to carry its own values; two conditions A and B become
                            // "A AND B".
                            queryAble = queryAble.Where(queryCondition);
                        }
                        else
                        {
                            queryAble = queryAble.Where(queryConditions.First());
                        }
                    }
                }
                #endregion

                // Counted after filtering and before paging, so TotalItems covers all matching
                // rows, not just this page.
                var totalItems = queryAble.Count();

                #region Paging
                // Page numbering starts at 1: Page 2 with Count 25 skips 25 rows and takes the
                // next 25.
                queryAble = queryAble.Skip((model.Page - 1) * model.Count).Take(model.Count);
                #endregion

                var dbpermissions = queryAble.AsEnumerable().Select(f => new GetPermissionViewModel()
                {
                    PermissionId = f.PermissionId,
                    Permission = f.Permission,
                }).ToList();

                // ItemPerPage echoes the requested Count, so the last page can hold fewer rows
                // than it reports.
                var permissionData = new GetPermissionsViewModel
                {
                    Data = dbpermissions,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };

                return permissionData;
            }
        }

        private GetPermissionViewModel GetPermissionMSSQL(int Id, string userId)
        {
            using (var db = new SQLServerEQQueryEntities())
            {
                // A missing id throws rather than returning null, so callers of GetPermission get
                // either a mapped record or an exception.
                var dbFunction = db.tQQPermissions.Where(s => s.PermissionId == Id).FirstOrDefault();
                if (dbFunction == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Permission"));
                }

                return AutoMapper.Mapper.Map<GetPermissionViewModel>(dbFunction);
            }
        }

        private GetPermissionsViewModel GetAllPermissionsMySQL()
        {
            using (MySQLEQQueryEntities db = new MySQLEQQueryEntities())
            {
                // Like the SQL Server version but over the MySQL context: all rows are projected
                // in memory and reported as one page.
                var dbpermissions = db.tqqpermissions.AsEnumerable().Select(f => new GetPermissionViewModel()
                {
                    PermissionId = f.PermissionId,
                    Permission = f.Permission,
                }).ToList();

                var permissionData = new GetPermissionsViewModel
                {
                    Data = dbpermissions,
                    ItemPerPage = dbpermissions.Count,
                    TotalItems = dbpermissions.Count,
                    CurrentPage = 1
                };
                return permissionData;
            }
        }

        private GetPermissionsViewModel GetPermissionsMySQL(QueryModel model, string userId)
        {
            using (MySQLEQQueryEntities db = new MySQLEQQueryEntities())
            {
                var queryAble = db.tqqpermissions.AsQueryable();

                #region Order
                if (model.Order != null)
                {
                    // As in the SQL Server path, the sort comes first and defaults to
                    // PermissionId, giving stable pages when no order is requested.
                    queryAble = queryAble.OrderBy(GetOrderingString(queryAble.ElementType, model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    queryAble = queryAble.OrderBy(s => s.PermissionId);
                }
                #endregion

                #region Filter
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> queryConditions = new List<string>();
                    foreach (var item in model.Filters)
                    {
                        if (!string.IsNullOrEmpty(item.FilterValue))
                        {
                            // The MySQL entity type tqqpermission is passed here in place of
                            // tQQPermission, and the resulting strings are ANDed and applied
                            // without parameter values.
                            var queryStr = Utility.GetWhereConditionString(typeof(tqqpermission), item.FieldName, item.FilterValue);
                            queryConditions.Add(queryStr);
                        }
                    }

                    if (queryConditions.Count > 0)
                    {
                        if (queryConditions.Count > 1)
                        {
                            var queryCondition = string.Join(" AND ", queryConditions);
                            queryAble = queryAble.Where(queryCondition);
                        }
                        else
                        {
                            queryAble = queryAble.Where(queryConditions.First());
                        }
                    }
                }
                #endregion

                // TotalItems is the filtered count taken before Skip/Take.
                var totalItems = queryAble.Count();

                #region Paging
                // A Page below 1 makes the skip count negative, so Page is expected to start at 1;
                // Page 1 with Count 10 skips 0 rows.
                queryAble = queryAble.Skip((model.Page - 1) * model.Count).Take(model.Count);
                #endregion

                var dbpermissions = queryAble.AsEnumerable().Select(f => new GetPermissionViewModel()
                {
                    PermissionId = f.PermissionId,
                    Permission = f.Permission,
                }).ToList();

                var permissionData = new GetPermissionsViewModel
                {
                    Data = dbpermissions,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };

                return permissionData;
            }
        }

        private GetPermissionViewModel GetPermissionMySQL(int Id, string userId)
        {
            using (var db = new MySQLEQQueryEntities())
            {
                // Lookup is by PermissionId only; no match throws "Permission is not found."
                var dbFunction = db.tqqpermissions.Where(s => s.PermissionId == Id).FirstOrDefault();
                if (dbFunction == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Permission"));
                }

                return AutoMapper.Mapper.Map<GetPermissionViewModel>(dbFunction);
            }
        }

        private static string GetOrderingString(Type entityType, string fieldName, string direction)
        {
            // The column must name a public instance property of entityType, matched ignoring case
            // and surrounding spaces, and the returned string uses the property's declared name,
            // so " permissionid " with "DESC" gives "PermissionId DESC". The direction must be
            // blank or asc, ascending, desc or descending in any case, otherwise it throws, so
            // only a property name and a fixed keyword reach Dynamic LINQ's OrderBy.
            var property = string.IsNullOrWhiteSpace(fieldName) ? null : entityType.GetProperty(fieldName.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            var sortDirection = (direction ?? string.Empty).Trim();
            var validDirections = new[] { "", "asc", "ascending", "desc", "descending" };
            if (property == null || !validDirections.Contains(sortDirection, StringComparer.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid sort order.");
            }

            // A blank direction leaves just the name and a trailing space, which Dynamic LINQ
            // sorts ascending.
            return property.Name + " " + sortDirection;
        }
    }
}
