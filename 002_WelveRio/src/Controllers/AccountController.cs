/*
 * Returns a filtered, sorted and paged list of security users, each with its password-expiry days,
 * assigned databases, per-user role flags and a default-user marker. The caller must first pass a
 * SecurityAdmin View role check. The query model read from the request drives filtering, ordering
 * and paging, and the data source is chosen by the configured database system. SQL Server and
 * MySQL are handled inline with different loading strategies, and PostgreSQL is delegated.
 * GetUserSortOrdering checks a requested sort field against the view model's properties and turns
 * it into a Dynamic LINQ ordering string.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Data;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using WelveRio.Providers;
using WelveRio.Results;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.ModelContexts.MySQLContext;
using System.Security.Cryptography;
using Npgsql;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace WelveRio.Controllers
{
    [Authorize]
    [RoutePrefix("api/v1/Account")]
    public partial class AccountController : ApiController
    {
        #region Start User management apis
        /// <summary>
        /// GET api/v1/Account/GetUsers, returning a GetSecurityUsersViewModel page with Data,
        /// ItemPerPage, TotalItems and CurrentPage.
        /// </summary>
        [Route("GetUsers")]
        [HttpGet]
        [ResponseType(typeof(GetSecurityUsersViewModel))]
        public IHttpActionResult GetUsers()
        {
            IHttpActionResult response;
            try
            {
                // The caller's id comes from the current request and is checked for at least View
                // level on the SecurityAdmin role before any data is read.
                string userId = Utility.GetUserIdFromRequest(HttpContext.Current.Request);
                Constants.PELRIMEXRole roleCheck = Constants.PELRIMEXRole.SecurityAdmin;
                Constants.PELRIMEXPermissionLevel permissionLevelCheck = Constants.PELRIMEXPermissionLevel.View;
                bool permisstionsValid = Utility.VerifyUserRole(userId, roleCheck, permissionLevelCheck);
                // A failed check is thrown as a plain Exception, so the catch block below turns it
                // into a 404 response carrying this message.
                if (!permisstionsValid)
                {
                    string error = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(roleCheck), permissionLevelCheck.ToString());
                    throw new Exception(error);
                }

                // Filters, Order, Page, Count and the GetAll flag all come from this
                // request-derived model.
                QueryModel query = Utility.GetQueryModel(HttpContext.Current.Request);

                // With GetAll set, filtering, sorting and paging are skipped and GetAllUsers
                // produces the whole response.
                if (query.GetAll)
                {
                    response = GetAllUsers();
                    return response;
                }

                int totalItem;
                List<GetSecurityUserViewModel> users;
                // DBSystem is a static setting, so every request takes the same branch.
                switch (ConnectionSQLModel.DBSystem)
                {
                    case Constants.DBSystemName.MSSQL:
                        using (SQLServerEQQueryEntities sqlServerEntitties = new SQLServerEQQueryEntities())
                        {
                            // Options, databases and roles are eager-loaded. AsEnumerable then
                            // brings every user into memory, so the string filters below run
                            // through Dynamic LINQ against in-memory objects, not in SQL.
                            var sqlsUsers = (sqlServerEntitties.tQQAspNetUsers.Include(e => e.tQQSecurityOptions).Include(e => e.tQQUserDatabases.Select(udb => udb.tQQDatabase)).Include(e => e.tQQAspNetUserRoles.Select(ur => ur.tQQAspNetRole)).AsEnumerable().OrderBy(s => s.UserName).AsQueryable());

                            // filter area
                            if (query.Filters != null && query.Filters.Count > 0)
                            {
                                List<string> filterStrings = new List<string>();
                                foreach (FilterModel fil in query.Filters)
                                {
                                    if (!string.IsNullOrEmpty(fil.FilterValue))
                                    {
                                        // Filters with an empty value are dropped. Each remaining
                                        // one becomes a condition string built against the entity
                                        // type, so FieldName must name a tQQAspNetUser property.
                                        string filterString = Utility.GetWhereConditionString(typeof(tQQAspNetUser), fil.FieldName, fil.FilterValue, null);
                                        filterStrings.Add(filterString);
                                    }
                                }
                                if (filterStrings.Count > 0)
                                {
                                    if (filterStrings.Count > 1)
                                    {
                                        // Two filters A and B become the single condition "A AND
                                        // B"; there is no OR combination.
                                        string andFilter = string.Join(" AND ", filterStrings);
                                        sqlsUsers = sqlsUsers.Where(andFilter);
                                    }
                                    else
                                    {
                                        sqlsUsers = sqlsUsers.Where(filterStrings[0]);
                                    }
                                }
                            }

                            // The total is counted after filtering and before paging, so it
                            // reflects every matching user, not just the current page.
                            totalItem = sqlsUsers.Count();
                            users = sqlsUsers.AsEnumerable().Select(f =>
                            {
                                // The mapper fills the base fields. The first security option's
                                // PasswordEffectiveDays is then replaced by a value derived from
                                // the stored days, the password creation date and the
                                // last-modified date.
                                GetSecurityUserViewModel user = Mapper.Map<GetSecurityUserViewModel>(f);
                                //format password effective days
                                if (f.tQQSecurityOptions.FirstOrDefault() != null)
                                {
                                    tQQSecurityOption securityOption = f.tQQSecurityOptions.FirstOrDefault();
                                    user.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(securityOption.PasswordEffectiveDays, securityOption.PasswordCreatedDate, securityOption.LastModifiedDate);
                                }

                                //Users databases
                                user.Databases = f.tQQUserDatabases.AsEnumerable().Select(udb => Mapper.Map<GetDatabaseViewModel>(udb.tQQDatabase)).ToList();
                                //Users SecurityRoles
                                user.SecurityRoles = f.tQQAspNetUserRoles.AsEnumerable().Select(ur =>
                                {
                                    // The permission flags are read from the user-role join row,
                                    // not the role, so the same role can carry different levels
                                    // for different users.
                                    GetSecurityRoleViewModel securityRoleViewModel = Mapper.Map<GetSecurityRoleViewModel>(ur.tQQAspNetRole);
                                    securityRoleViewModel.UseQQ = ur.UseQQ;
                                    securityRoleViewModel.ManageQQ = ur.ManageQQ;
                                    securityRoleViewModel.ManageView = ur.ManageView;
                                    securityRoleViewModel.SettingsAdmin = ur.SettingsAdmin;
                                    securityRoleViewModel.SecurityAdmin = ur.SecurityAdmin;
                                    securityRoleViewModel.UpdateAppData = ur.UpdateAppData;
                                    securityRoleViewModel.ManageFunction = ur.ManageFunction;
                                    return securityRoleViewModel;
                                }).ToList();

                                // IsDefault is true only when the user name appears in
                                // Constants.DefaultUser.
                                user.IsDefault = Constants.DefaultUser.Contains(f.UserName);
                                return user;
                            }).ToList();

                            // sort
                            if (query.Order != null)
                            {
                                // Sorting runs on the mapped view models, so the order field is a
                                // GetSecurityUserViewModel property path, unlike the filter fields
                                // above.
                                users = users.AsQueryable().OrderBy(GetUserSortOrdering(query.Order.FieldName, Convert.ToString(query.Order.Type))).ToList();
                            }
                            else
                            {
                                users = users.OrderBy(s => s.UserName).ToList();
                            }

                            // paging
                            users = users.Skip((query.Page - 1) * query.Count).Take(query.Count).ToList();

                            // Paging was applied just above. For example, Page 3 with Count 10
                            // skips 20 users and takes up to 10, while TotalItems keeps the full
                            // filtered count.
                            GetSecurityUsersViewModel usersViewModel = new GetSecurityUsersViewModel() { Data = users, ItemPerPage = query.Count, TotalItems = totalItem, CurrentPage = query.Page };

                            response = Ok(usersViewModel);
                            return response;
                        }
                    case Constants.DBSystemName.MySQL:
                        using (MySQLEQQueryEntities mySQLEntitties = new MySQLEQQueryEntities())
                        {
                            // Here the users stay a database query, so the dynamic filters and the
                            // Count below go into the query rather than being applied in memory.
                            var mySQLUsers = mySQLEntitties.tqqaspnetusers.OrderBy(s => s.UserName).AsQueryable();

                            // filter area
                            if (query.Filters != null && query.Filters.Count > 0)
                            {
                                List<string> filterStrings = new List<string>();
                                foreach (FilterModel fil in query.Filters)
                                {
                                    if (!string.IsNullOrEmpty(fil.FilterValue))
                                    {
                                        string filterString = Utility.GetWhereConditionString(typeof(tqqaspnetuser), fil.FieldName, fil.FilterValue, null);
                                        filterStrings.Add(filterString);
                                    }
                                }
                                if (filterStrings.Count > 0)
                                {
                                    if (filterStrings.Count > 1)
                                    {
                                        string andFilter = string.Join(" AND ", filterStrings);
                                        mySQLUsers = mySQLUsers.Where(andFilter);
                                    }
                                    else
                                    {
                                        mySQLUsers = mySQLUsers.Where(filterStrings[0]);
                                    }
                                }
                            }

                            totalItem = mySQLUsers.Count();
                            users = new List<GetSecurityUserViewModel>();
                            // All filtered users are loaded and mapped before paging, so every
                            // match is fetched even when one page is returned.
                            List<tqqaspnetuser> mySQLUserList = mySQLUsers.ToList();
                            foreach (tqqaspnetuser mySQLUser in mySQLUserList)
                            {
                                users.Add(Mapper.Map<GetSecurityUserViewModel>(mySQLUser));
                            };

                            foreach (GetSecurityUserViewModel user in users)
                            {
                                //format password effective days
                                tqqsecurityoption securityOption = mySQLEntitties.tqqsecurityoptions.FirstOrDefault(e => e.AspNetUserId == user.Id);
                                // Related data is not eager-loaded in this branch. Each user costs
                                // separate queries for its security option, its databases and its
                                // roles.
                                if (securityOption != null)
                                {
                                    user.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(securityOption.PasswordEffectiveDays, securityOption.PasswordCreatedDate, securityOption.LastModifiedDate);
                                }

                                // Each user-database link is mapped through its navigated database
                                // into the user's Databases list.
                                var udbs = mySQLEntitties.tqquserdatabases.Where(s => s.UserId == user.Id).ToList();
                                foreach (tqquserdatabase udb in udbs)
                                {
                                    user.Databases.Add(Mapper.Map<GetDatabaseViewModel>(udb.tqqdatabase));
                                }

                                // Role rows are matched by UserId, and each adds a role view model
                                // carrying the per-user flags, as in the SQL Server branch.
                                var userRoles = mySQLEntitties.tqqaspnetuserroles.Where(s => s.UserId == user.Id).ToList();
      
                                foreach (tqqaspnetuserrole ur in userRoles)
                                {
                                    GetSecurityRoleViewModel securityRoleViewModel = Mapper.Map<GetSecurityRoleViewModel>(ur.tqqaspnetrole);
                                    securityRoleViewModel.UseQQ = ur.UseQQ;
                                    securityRoleViewModel.ManageQQ = ur.ManageQQ;
                                    securityRoleViewModel.ManageView = ur.ManageView;
                                    securityRoleViewModel.SettingsAdmin = ur.SettingsAdmin;
                                    securityRoleViewModel.SecurityAdmin = ur.SecurityAdmin;
                                    securityRoleViewModel.UpdateAppData = ur.UpdateAppData;
                                    securityRoleViewModel.ManageFunction = ur.ManageFunction;
                                    user.SecurityRoles.Add(securityRoleViewModel);
                                }

                                // The default-user flag uses the mapped UserName, checked against
                                // the same Constants.DefaultUser list.
                                user.IsDefault = Constants.DefaultUser.Contains(user.UserName);
                            }

                            // sort
                            if (query.Order != null)
                            {
                                // Sorting and paging follow the same rules as the SQL Server
                                // branch.
                                users = users.AsQueryable().OrderBy(GetUserSortOrdering(query.Order.FieldName, Convert.ToString(query.Order.Type))).ToList();
                            }
                            else
                            {
                                users = users.OrderBy(s => s.UserName).ToList();
                            }

                            // paging
                            users = users.Skip((query.Page - 1) * query.Count).Take(query.Count).ToList();

                            // The response has the same shape as the SQL Server result, so clients
                            // see no difference between the two databases.
                            GetSecurityUsersViewModel usersViewModel = new GetSecurityUsersViewModel() { Data = users, ItemPerPage = query.Count, TotalItems = totalItem, CurrentPage = query.Page };

                            response = Ok(usersViewModel);
                            return response;
                        }
                    // PostgreSQL gets the same query model and its result is returned unchanged.
                    // The role check and GetAll handling above still apply first.
                    case Constants.DBSystemName.PostgreSQL:
                        response = Ok(AccountPostgreSQL.GetUsersPostgreSQL(query));
                        return response;
                    // An unrecognised database system setting is reported as 404 without querying
                    // anything.
                    default:
                        response = ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                        return response;
                }

            }
            catch (Exception ex)
            {
                // Every failure, including the role check, bad sort fields and data errors,
                // becomes a 404 whose text joins the exception's message with its inner
                // exceptions' messages.
                string messageError = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, messageError, ex));
            }
        }

        /// <summary>
        /// Builds a Dynamic LINQ ordering string such as "UserName desc" from a dotted field path
        /// and a direction. It throws when any part of the path or the direction is not recognised.
        /// </summary>
        private static string GetUserSortOrdering(string fieldName, string direction)
        {
            Type type = typeof(GetSecurityUserViewModel);
            List<string> path = new List<string>();
            // Each dot-separated part is looked up case-insensitively on the current type, which
            // then moves to that property's type. A null or blank field name gives one empty part,
            // finds no property, and throws.
            foreach (string part in (fieldName ?? string.Empty).Trim().Split('.'))
            {
                PropertyInfo property = type.GetProperty(part.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null)
                {
                    throw new Exception(string.Format("Cannot sort by field '{0}'.", fieldName));
                }
                // The declared property name is kept, so "username" is written back as "UserName"
                // in the ordering string.
                path.Add(property.Name);
                type = property.PropertyType;
            }

            string dir = (direction ?? string.Empty).Trim();
            // Only asc, ascending, desc and descending are accepted, in any case. An empty or
            // whitespace direction is also accepted.
            if (dir.Length > 0 && !new[] { "asc", "ascending", "desc", "descending" }.Contains(dir, StringComparer.OrdinalIgnoreCase))
            {
                throw new Exception(string.Format("Invalid sort direction '{0}'.", direction));
            }
            // For example, field "userName" with direction "DESC" gives "UserName DESC", while an
            // empty direction gives "UserName " with a trailing space.
            return string.Join(".", path) + " " + dir;
        }
        #endregion
    }
}
