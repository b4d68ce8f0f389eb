/*
 * Serves the GetUserRole and GetUserRoles Web API actions, which return user-to-role assignments
 * with their seven permission flags and the linked user and role. Each action first checks that
 * the calling user holds SecurityAdmin at View level. It then branches on
 * ConnectionSQLModel.DBSystem: SQL Server and MySQL are queried here through their Entity
 * Framework contexts, and PostgreSQL is handed to AccountPostgreSQL. GetUserRoles adds sorting,
 * filtering and paging. BuildOrderExpression checks the requested sort path before it reaches the
 * dynamic LINQ OrderBy. Exceptions thrown inside either action are turned into a 404 response
 * whose body carries the collected exception messages.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.AspNet.Identity;
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        /// <summary>
        /// Returns the single assignment that matches both userId and roleId. A missing row throws,
        /// so the client receives a 404 carrying "UserRole is not found.".
        /// </summary>
        [Route("GetUserRole")]
        [HttpGet]
        [ResponseType(typeof(GetUserRoleViewModel))]
        public IHttpActionResult GetUserRole(string userId, string roleId)
        {
            try
            {
                // The caller's own id comes from the current HTTP context's identity. It is used
                // only for the permission check, not for the lookup, which uses the userId
                // parameter.
                string id = System.Web.HttpContext.Current.User.Identity.GetUserId();
                Constants.PELRIMEXRole role = Constants.PELRIMEXRole.SecurityAdmin;
                Constants.PELRIMEXPermissionLevel permissionLevel = Constants.PELRIMEXPermissionLevel.View;

                // When the check fails, the exception's text names the role description and the
                // level. The catch below turns it into a 404 response with that text.
                bool verifyResult = Utility.VerifyUserRole(id, role, permissionLevel);
                if (!verifyResult)
                {
                    string excStr = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(role), permissionLevel.ToString());
                    throw new Exception(excStr);
                }

                // The provider is chosen from a static setting. Each provider's entity classes
                // have their own names, PascalCase for SQL Server and lower-case for MySQL, so
                // each branch repeats the query against its own context.
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
                    {
                        // The two Includes load the user and role rows in the same query, so the
                        // mapping below can read their Id, UserName and Name. FirstOrDefault gives
                        // null when no row has both ids.
                        tQQAspNetUserRole tQQAspNetUserRole = db.tQQAspNetUserRoles
                       .Include(e => e.tQQAspNetUser)
                       .Include(e => e.tQQAspNetRole)
                       .Where(e => e.UserId == userId && e.RoleId == roleId).FirstOrDefault();

                        if (tQQAspNetUserRole == null)
                            throw new Exception(string.Format("{0} is not found.", "UserRole"));

                        // Copies the permission flags and reduces the user and role to id and
                        // name. IsDefault is true when the user name is found in
                        // Constants.DefaultUser.
                        GetUserRoleViewModel dataResult = new GetUserRoleViewModel()
                        {
                            UseQQ = tQQAspNetUserRole.UseQQ,
                            ManageQQ = tQQAspNetUserRole.ManageQQ,
                            ManageView = tQQAspNetUserRole.ManageView,
                            SettingsAdmin = tQQAspNetUserRole.SettingsAdmin,
                            SecurityAdmin = tQQAspNetUserRole.SecurityAdmin,
                            UpdateAppData = tQQAspNetUserRole.UpdateAppData,
                            ManageFunction = tQQAspNetUserRole.ManageFunction,
                            tQQAspNetUser = new UserInfoCore()
                            {
                                Id = tQQAspNetUserRole.tQQAspNetUser.Id,
                                UserName = tQQAspNetUserRole.tQQAspNetUser.UserName
                            },
                            tQQAspNetRole = new GetSecurityRoleViewModel()
                            {
                                Id = tQQAspNetUserRole.tQQAspNetRole.Id,
                                Name = tQQAspNetUserRole.tQQAspNetRole.Name
                            },
                            IsDefault = Constants.DefaultUser.Contains(tQQAspNetUserRole.tQQAspNetUser.UserName)
                        };

                        // The view model is fully built before the using block disposes the
                        // context, so nothing is loaded after disposal.
                        return Ok(dataResult);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    // Same lookup and mapping as the SQL Server branch, using the MySQL context's
                    // lower-case entity and navigation names.
                    using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                    {
                        tqqaspnetuserrole MySQLtQQAspNetUserRole = context.tqqaspnetuserroles
                       .Include(e => e.tqqaspnetuser)
                       .Include(e => e.tqqaspnetrole)
                       .Where(e => e.UserId == userId && e.RoleId == roleId).FirstOrDefault();

                        if (MySQLtQQAspNetUserRole == null)
                            throw new Exception(string.Format("{0} is not found.", "UserRole"));

                        GetUserRoleViewModel dataResult = new GetUserRoleViewModel()
                        {
                            UseQQ = MySQLtQQAspNetUserRole.UseQQ,
                            ManageQQ = MySQLtQQAspNetUserRole.ManageQQ,
                            ManageView = MySQLtQQAspNetUserRole.ManageView,
                            SettingsAdmin = MySQLtQQAspNetUserRole.SettingsAdmin,
                            SecurityAdmin = MySQLtQQAspNetUserRole.SecurityAdmin,
                            UpdateAppData = MySQLtQQAspNetUserRole.UpdateAppData,
                            ManageFunction = MySQLtQQAspNetUserRole.ManageFunction,
                            tQQAspNetUser = new UserInfoCore()
                            {
                                Id = MySQLtQQAspNetUserRole.tqqaspnetuser.Id,
                                UserName = MySQLtQQAspNetUserRole.tqqaspnetuser.UserName
                            },
                            tQQAspNetRole = new GetSecurityRoleViewModel()
                            {
                                Id = MySQLtQQAspNetUserRole.tqqaspnetrole.Id,
                                Name = MySQLtQQAspNetUserRole.tqqaspnetrole.Name
                            },
                            IsDefault = Constants.DefaultUser.Contains(MySQLtQQAspNetUserRole.tqqaspnetuser.UserName)
                        };

                        return Ok(dataResult);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    // For PostgreSQL, the helper receives the same two ids and its result is
                    // returned unchanged.
                    return Ok(AccountPostgreSQL.GetUserRolePostgreSQL(userId, roleId));
                }
                else
                {
                    // An unrecognised database type returns the 404 directly instead of throwing,
                    // so it does not pass through the catch below.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception ex)
            {
                // Builds the error text from the exception and its inner exceptions, using
                // "\r\nInnerException:" as the separator.
                string errMsg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                // Throwing HttpResponseException makes Web API send this 404 response, with the
                // message and exception attached, as the action's result.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errMsg, ex));
            }
        }

        /// <summary>
        /// Returns either every assignment or one sorted, filtered page of them. Page data and
        /// paging figures are taken from the request's query model.
        /// </summary>
        [Route("GetUserRoles")]
        [HttpGet]
        [ResponseType(typeof(GetUserRolesViewModel))]
        public IHttpActionResult GetUserRoles()
        {
            try
            {
                string id = System.Web.HttpContext.Current.User.Identity.GetUserId();
                Constants.PELRIMEXRole role = Constants.PELRIMEXRole.SecurityAdmin;
                Constants.PELRIMEXPermissionLevel permissionLevel = Constants.PELRIMEXPermissionLevel.View;


                bool verifyResult = Utility.VerifyUserRole(id, role, permissionLevel);
                if (!verifyResult)
                {
                    string excStr = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(role), permissionLevel.ToString());
                    throw new Exception(excStr);
                }

                // Reads the paging, sort, filter and get-all settings from the current request.
                var qModel = Utility.GetQueryModel(HttpContext.Current.Request);

                if (qModel.GetAll)
                {
                    // When GetAll is set, sorting, filtering and paging are all skipped and
                    // GetAllUserRoles supplies the whole result.
                    return Ok(GetAllUserRoles());
                }
                else
                {
                    if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                    {
                        using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                        {
                            // AsQueryable keeps the variable an IQueryable, so each later OrderBy
                            // and Where is reassigned to it. The query only runs at Count and
                            // ToList.
                            var tQQAspNetUserRoles = context.tQQAspNetUserRoles
                             .Include(e => e.tQQAspNetUser)
                             .Include(e => e.tQQAspNetRole).AsQueryable();
                            // An order is always applied because Entity Framework requires an
                            // ordered query before Skip. Without a requested sort, rows are
                            // ordered by user name. A requested sort becomes a string such as
                            // "tQQAspNetUser.UserName desc" for the dynamic LINQ OrderBy.
                            if (qModel.Order != null)
                                tQQAspNetUserRoles = tQQAspNetUserRoles.OrderBy(BuildOrderExpression(typeof(tQQAspNetUserRole), qModel.Order.FieldName, qModel.Order.Type));
                            else
                                tQQAspNetUserRoles = tQQAspNetUserRoles.OrderBy(s => s.tQQAspNetUser.UserName);

                            // Ordering comes before filtering here; Where on an ordered query
                            // keeps that order for the paging step.
                            if (qModel.Filters != null && qModel.Filters.Count > 0)
                            {
                                var whereStrAry = new System.Collections.Generic.List<string>();
                                string userNameWhereStr = string.Empty;
                                string roleWhereStr = string.Empty;
                                foreach (var filter in qModel.Filters)
                                {
                                    // Filters with an empty or null value are ignored, so blank
                                    // filter inputs do not restrict the result.
                                    if (!string.IsNullOrEmpty(filter.FilterValue))
                                    {
                                        // UserName and RoleName live on the related user and role
                                        // entities, so they are applied below as typed Contains
                                        // lambdas instead of condition strings. When one of them
                                        // appears more than once, the last value wins. FieldName
                                        // is compared case-sensitively.
                                        if (filter.FieldName.Equals("UserName"))
                                        {
                                            userNameWhereStr = filter.FilterValue;
                                        }
                                        else if (filter.FieldName.Equals("RoleName"))
                                        {
                                            roleWhereStr = filter.FilterValue;
                                        }
                                        else
                                        {
                                            // Any other field becomes a dynamic LINQ condition
                                            // string built by the helper for this entity type.
                                            var whereStr = Utility.GetWhereConditionString(typeof(tQQAspNetUserRole), filter.FieldName, filter.FilterValue, null);
                                            whereStrAry.Add(whereStr);
                                        }
                                    }
                                }

                                // Conditions are combined with AND, so two conditions A and B
                                // become "A AND B". A single condition is applied as it is, which
                                // is the same string the join would give.
                                if (whereStrAry.Count > 0)
                                {
                                    if (whereStrAry.Count > 1)
                                    {
                                        String whereStr = string.Join(" AND ", whereStrAry);
                                        tQQAspNetUserRoles = tQQAspNetUserRoles.Where(whereStr);
                                    }
                                    else
                                    {
                                        tQQAspNetUserRoles = tQQAspNetUserRoles.Where(whereStrAry[0]);
                                    }
                                }

                                if (!string.IsNullOrEmpty(userNameWhereStr))
                                {
                                    // Entity Framework translates string Contains into a LIKE
                                    // match anywhere in the user name.
                                    tQQAspNetUserRoles = tQQAspNetUserRoles.Where(a => a.tQQAspNetUser.UserName.Contains(userNameWhereStr));
                                }

                                if (!string.IsNullOrEmpty(roleWhereStr))
                                {
                                    tQQAspNetUserRoles = tQQAspNetUserRoles.Where(a => a.tQQAspNetRole.Name.Contains(roleWhereStr));
                                }
                            }

                            // The total is counted after filtering but before paging, so
                            // TotalItems covers every match. Page is 1-based: Page 3 with Count 10
                            // skips 20 rows and takes rows 21 to 30.
                            var totalRecord = tQQAspNetUserRoles.Count();
                            tQQAspNetUserRoles = tQQAspNetUserRoles.Skip((qModel.Page - 1) * qModel.Count).Take(qModel.Count);
                            // The projection and ToList run the paged query and materialise only
                            // the current page, while the context is still open.
                            var dataResult = tQQAspNetUserRoles.Select(obj => new GetUserRoleViewModel
                            {
                                UseQQ = obj.UseQQ,
                                ManageQQ = obj.ManageQQ,
                                ManageView = obj.ManageView,
                                SettingsAdmin = obj.SettingsAdmin,
                                SecurityAdmin = obj.SecurityAdmin,
                                UpdateAppData = obj.UpdateAppData,
                                ManageFunction = obj.ManageFunction,
                                tQQAspNetUser = new UserInfoCore()
                                {
                                    Id = obj.tQQAspNetUser.Id,
                                    UserName = obj.tQQAspNetUser.UserName
                                },
                                tQQAspNetRole = new GetSecurityRoleViewModel()
                                {
                                    Id = obj.tQQAspNetRole.Id,
                                    Name = obj.tQQAspNetRole.Name
                                },
                                IsDefault = Constants.DefaultUser.Contains(obj.tQQAspNetUser.UserName)
                            }).ToList();

                            // The current page is returned along with the page size, the total
                            // match count and the page number, which the client can use to work
                            // out the number of pages.
                            var result = new GetUserRolesViewModel();
                            result.Data = dataResult;
                            result.ItemPerPage = qModel.Count;
                            result.TotalItems = totalRecord;
                            result.CurrentPage = qModel.Page;

                            return Ok(result);
                        }
                    }
                    else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                    {
                        // Same pipeline as the SQL Server branch, using the MySQL context's
                        // lower-case entity and navigation names.
                        using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                        {
                            var tQQAspNetUserRoles = context.tqqaspnetuserroles
                             .Include(e => e.tqqaspnetuser)
                             .Include(e => e.tqqaspnetrole).AsQueryable();
                            // The sort path is checked against the MySQL entity type, so it must
                            // use that type's property names. Matching ignores case.
                            if (qModel.Order != null)
                                tQQAspNetUserRoles = tQQAspNetUserRoles.OrderBy(BuildOrderExpression(typeof(tqqaspnetuserrole), qModel.Order.FieldName, qModel.Order.Type));
                            else
                                tQQAspNetUserRoles = tQQAspNetUserRoles.OrderBy(s => s.tqqaspnetuser.UserName);

                            if (qModel.Filters != null && qModel.Filters.Count > 0)
                            {
                                var whereStrAry = new System.Collections.Generic.List<string>();
                                string userNameWhereStr = string.Empty;
                                string roleWhereStr = string.Empty;
                                foreach (var filter in qModel.Filters)
                                {
                                    if (!string.IsNullOrEmpty(filter.FilterValue))
                                    {
                                        if (filter.FieldName.Equals("UserName"))
                                        {
                                            userNameWhereStr = filter.FilterValue;
                                        }
                                        else if (filter.FieldName.Equals("RoleName"))
                                        {
                                            roleWhereStr = filter.FilterValue;
                                        }
                                        else
                                        {
                                            var whereStr = Utility.GetWhereConditionString(typeof(tqqaspnetuserrole), filter.FieldName, filter.FilterValue, null);
                                            whereStrAry.Add(whereStr);
                                        }
                                    }
                                }

                                if (whereStrAry.Count > 0)
                                {
                                    if (whereStrAry.Count > 1)
                                    {
                                        String whereStr = string.Join(" AND ", whereStrAry);
                                        tQQAspNetUserRoles = tQQAspNetUserRoles.Where(whereStr);
                                    }
                                    else
                                    {
                                        tQQAspNetUserRoles = tQQAspNetUserRoles.Where(whereStrAry[0]);
                                    }
                                }

                                if (!string.IsNullOrEmpty(userNameWhereStr))
                                {
                                    tQQAspNetUserRoles = tQQAspNetUserRoles.Where(a => a.tqqaspnetuser.UserName.Contains(userNameWhereStr));
                                }

                                if (!string.IsNullOrEmpty(roleWhereStr))
                                {
                                    tQQAspNetUserRoles = tQQAspNetUserRoles.Where(a => a.tqqaspnetrole.Name.Contains(roleWhereStr));
                                }
                            }

                            // As above, counting comes before Skip and Take so the total ignores
                            // paging.
                            var totalRecord = tQQAspNetUserRoles.Count();
                            tQQAspNetUserRoles = tQQAspNetUserRoles.Skip((qModel.Page - 1) * qModel.Count).Take(qModel.Count);

                            var dataResult = tQQAspNetUserRoles.Select(obj => new GetUserRoleViewModel
                            {
                                UseQQ = obj.UseQQ,
                                ManageQQ = obj.ManageQQ,
                                ManageView = obj.ManageView,
                                SettingsAdmin = obj.SettingsAdmin,
                                SecurityAdmin = obj.SecurityAdmin,
                                UpdateAppData = obj.UpdateAppData,
                                ManageFunction = obj.ManageFunction,
                                tQQAspNetUser = new UserInfoCore()
                                {
                                    Id = obj.tqqaspnetuser.Id,
                                    UserName = obj.tqqaspnetuser.UserName
                                },
                                tQQAspNetRole = new GetSecurityRoleViewModel()
                                {
                                    Id = obj.tqqaspnetrole.Id,
                                    Name = obj.tqqaspnetrole.Name
                                },
                                IsDefault = Constants.DefaultUser.Contains(obj.tqqaspnetuser.UserName)
                            }).ToList();

                            var result = new GetUserRolesViewModel();
                            result.Data = dataResult;
                            result.ItemPerPage = qModel.Count;
                            result.TotalItems = totalRecord;
                            result.CurrentPage = qModel.Page;

                            return Ok(result);
                        }
                    }
                    else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                    {
                        // The PostgreSQL helper receives the whole query model, so it applies
                        // sorting, filters and paging itself.
                        return Ok(AccountPostgreSQL.GetUserRolesPostgreSQL(qModel));
                    }
                    else
                    {
                        // An unknown database type returns 404 directly without passing through
                        // the catch below.
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure above, including a failed permission check or an invalid sort field,
                // ends up here and is sent as a 404 carrying the collected messages.
                string errMsg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errMsg, ex));
            }
        }

        /// <summary>
        /// Builds a dynamic LINQ sort string and rejects anything that does not name a real
        /// property path. Example: fieldName " tQQAspNetUser.UserName " with direction "DESC"
        /// passes both checks and returns "tQQAspNetUser.UserName DESC". It throws
        /// ArgumentException for a blank field, an unknown segment or a direction outside the four
        /// allowed words.
        /// </summary>
        private static string BuildOrderExpression(Type entityType, string fieldName, object direction)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
                throw new ArgumentException("Invalid sort field.");

            // Trimming lets padded input pass the check. The trimmed text, in the caller's casing,
            // is what goes into the returned string.
            string path = fieldName.Trim();
            Type current = entityType;
            // Each dot-separated segment must be a public instance property of the type reached so
            // far, so "a.b" needs property a on the entity and property b on a's type.
            foreach (string segment in path.Split('.'))
            {
                PropertyInfo property = current.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(p => string.Equals(p.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                    throw new ArgumentException(string.Format("Invalid sort field '{0}'.", fieldName));
                // Moving to the property's type lets the next segment be checked against the
                // related entity rather than the root type.
                current = property.PropertyType;
            }

            // direction is an object, so strings and enum values are both accepted through their
            // text form. A null direction becomes an empty string.
            string dir = (Convert.ToString(direction) ?? string.Empty).Trim();
            string[] allowedDirections = { "asc", "ascending", "desc", "descending" };
            // An empty direction is allowed and skips the check. The result then ends in a space
            // with no keyword, leaving the order to the parser's default.
            if (dir.Length > 0 && !allowedDirections.Contains(dir, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException(string.Format("Invalid sort direction '{0}'.", dir));

            return path + " " + dir;
        }
    }
}
