/*
 * Serves role listings and one-time-code sending for the account API, choosing a data path by
 * ConnectionSQLModel.DBSystem. SQL Server and MySQL each get their own Entity Framework context
 * running the same logic, PostgreSQL calls are handed to AccountPostgreSQL, and any other value
 * yields null or a 404 response. GetRoles reads sort, filter and page settings from the current
 * request, applies them as dynamic LINQ, counts the matches, then pages and maps them with
 * AutoMapper. GetAllUserRoles returns every user-role link as a single page, and Dispose releases
 * the controller's user manager.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        /// <summary>
        /// Builds one unpaged result holding every user-role row, so ItemPerPage and TotalItems
        /// both equal the row count and CurrentPage is fixed at 1; with 7 rows the result reports
        /// 7, 7 and page 1.
        /// </summary>
        private GetUserRolesViewModel GetAllUserRoles()
        {
            try
            {
                #region Get data from server
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        // The Select projects each row into a view model inside the query, copying
                        // the permission flags and reducing the linked user and role to their Id
                        // and name pair.
                        var userRoleInfo = context.tQQAspNetUserRoles.Include(e => e.tQQAspNetUser).Include(e => e.tQQAspNetRole).Select(obj =>
                                           new GetUserRoleViewModel
                                           {
                                               UseQQ = obj.UseQQ,
                                               ManageQQ = obj.ManageQQ,
                                               ManageView = obj.ManageView,
                                               SettingsAdmin = obj.SettingsAdmin,
                                               SecurityAdmin = obj.SecurityAdmin,
                                               UpdateAppData = obj.UpdateAppData,
                                               ManageFunction = obj.ManageFunction,
                                               tQQAspNetUser = new UserInfoCore() { Id = obj.tQQAspNetUser.Id, UserName = obj.tQQAspNetUser.UserName },
                                               tQQAspNetRole = new GetSecurityRoleViewModel() { Id = obj.tQQAspNetRole.Id, Name = obj.tQQAspNetRole.Name },
                                               IsDefault = DefaultUser.Contains(obj.tQQAspNetUser.UserName)
                                           }).ToList();

                        return new GetUserRolesViewModel
                        {
                            Data = userRoleInfo,
                            ItemPerPage = userRoleInfo.Count,
                            TotalItems = userRoleInfo.Count,
                            CurrentPage = 1
                        };
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    // Same projection as the SQL Server branch, but the MySQL context exposes
                    // lowercase set and navigation names.
                    using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                    {
                        var userRoleInfo = context.tqqaspnetuserroles.Include(e => e.tqqaspnetuser).Include(e => e.tqqaspnetrole).Select(obj =>
                                   new GetUserRoleViewModel
                                   {
                                       UseQQ = obj.UseQQ,
                                       ManageQQ = obj.ManageQQ,
                                       ManageView = obj.ManageView,
                                       SettingsAdmin = obj.SettingsAdmin,
                                       SecurityAdmin = obj.SecurityAdmin,
                                       UpdateAppData = obj.UpdateAppData,
                                       ManageFunction = obj.ManageFunction,
                                       tQQAspNetUser = new UserInfoCore() { Id = obj.tqqaspnetuser.Id, UserName = obj.tqqaspnetuser.UserName },
                                       tQQAspNetRole = new GetSecurityRoleViewModel() { Id = obj.tqqaspnetrole.Id, Name = obj.tqqaspnetrole.Name },
                                       IsDefault = DefaultUser.Contains(obj.tqqaspnetuser.UserName)
                                   }).ToList();

                        return new GetUserRolesViewModel
                        {
                            Data = userRoleInfo,
                            ItemPerPage = userRoleInfo.Count,
                            TotalItems = userRoleInfo.Count,
                            CurrentPage = 1
                        };
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    // PostgreSQL builds its own result, which is returned as is.
                    return AccountPostgreSQL.GetAllUserRolesPostgreSQL();
                }
                else
                {
                    // An unrecognised database system gives null rather than an exception, so
                    // callers must handle a null result.
                    return null;
                }
                #endregion
            }
            catch (Exception) { throw; }
        }

        // GET api/v1/Account/GetRoles
        [Route("GetRoles")]
        [HttpGet]
        [ResponseType(typeof(GetRolesViewModel))]
        public IHttpActionResult GetRoles()
        {
            try
            {
                // The query model carries the optional Order, the Filters list, Page, Count and
                // GetAll, all taken from the current HTTP request.
                var query = Utility.GetQueryModel(HttpContext.Current.Request);
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        var roles = context.tQQAspNetRoles.AsQueryable();
                        
                        // A default order by Id is applied because Entity Framework only supports
                        // Skip on sorted input, and paging follows below.
                        if (query.Order is null) { roles = roles.OrderBy(s => s.Id); }
                        else {
                            // Dynamic LINQ parses the field name and direction as one string, for
                            // example "Name desc".
                            roles = roles.OrderBy(query.Order.FieldName + " " + query.Order.Type);
                        }

                        if (!(query.Filters is null) && query.Filters.Count > 0)
                        {
                            List<string> filterStrings = new List<string>();
                            foreach (var item in query.Filters)
                            {
                                // Filters with an empty or null value are skipped, so a request
                                // whose filters are all empty returns every role.
                                if (!String.IsNullOrEmpty(item.FilterValue))
                                {
                                    // Each condition string is built against IdentityRole's
                                    // properties, whatever the entity type of the context.
                                    string fieldName = Utility.GetWhereConditionString(typeof(IdentityRole), item.FieldName, item.FilterValue);
                                    filterStrings.Add(fieldName);
                                }
                            }
                            if (filterStrings.Count>0)
                            {
                                if (filterStrings.Count > 1)
                                {
                                    // Conditions are combined with AND, so a role must match every
                                    // non-empty filter; for example two filters on Name and Id
                                    // both have to hold.
                                    string filterResult = String.Join(" AND ", filterStrings);
                                    roles = roles.Where(filterResult);
                                }
                                else
                                {
                                    roles = roles.Where(filterStrings[0]);
                                }
                            }
                        }
                        // The total is counted after filtering but before paging, so TotalItems
                        // reflects all matching roles, not just the current page.
                        var totalCount = roles.Count();

                        //Pagination
                        if (query.GetAll)
                        {
                            // GetAll returns every matching role and reports page 1, while
                            // ItemPerPage still echoes query.Count rather than the number of rows
                            // returned.
                            query.Page = 1;
                        }
                        else
                        {
                            // Pages are 1-based: Page 3 with Count 10 skips 20 rows and takes the
                            // next 10; Page 1 skips none.
                            roles = roles.Skip((query.Page - 1) * query.Count).Take(query.Count);
                        }

                        // AsEnumerable runs the query first so that AutoMapper maps the loaded
                        // entities in memory instead of inside the database query.
                        var result = roles.AsEnumerable().Select(f => Mapper.Map<GetRoleViewModel>(f)).ToList();
                        var data = new GetRolesViewModel
                        {
                            Data = result,
                            ItemPerPage = query.Count,
                            TotalItems = totalCount,
                            CurrentPage = query.Page
                        };
                        return Ok(data);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    // Mirrors the SQL Server branch step for step against the MySQL context.
                    using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                    {
                        var roles = context.tqqaspnetroles.AsQueryable();

                        if (query.Order is null) { roles = roles.OrderBy(s => s.Id); }
                        else
                        {
                            roles = roles.OrderBy(query.Order.FieldName + " " + query.Order.Type);
                        }

                        if (!(query.Filters is null) && query.Filters.Count > 0)
                        {
                            List<string> filterStrings = new List<string>();
                            foreach (var item in query.Filters)
                            {
                                if (!String.IsNullOrEmpty(item.FilterValue))
                                {
                                    string fieldName = Utility.GetWhereConditionString(typeof(IdentityRole), item.FieldName, item.FilterValue);
                                    filterStrings.Add(fieldName);
                                }
                            }
                            if (filterStrings.Count > 0)
                            {
                                if (filterStrings.Count > 1)
                                {
                                    string filterResult = String.Join(" AND ", filterStrings);
                                    roles = roles.Where(filterResult);
                                }
                                else
                                {
                                    roles = roles.Where(filterStrings[0]);
                                }
                            }
                        }
                        var totalCount = roles.Count();

                        //Pagination
                        if (query.GetAll)
                        {
                            query.Page = 1;
                        }
                        else
                        {
                            roles = roles.Skip((query.Page - 1) * query.Count).Take(query.Count);
                        }

                        var result = roles.AsEnumerable().Select(f => Mapper.Map<GetRoleViewModel>(f)).ToList();
                        var data = new GetRolesViewModel
                        {
                            Data = result,
                            ItemPerPage = query.Count,
                            TotalItems = totalCount,
                            CurrentPage = query.Page
                        };
                        return Ok(data);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    // The PostgreSQL helper receives the same parsed query model and applies its
                    // own paging.
                    return Ok(AccountPostgreSQL.GetRolesPostgreSQL(query));
                }
                else
                {
                    // An unknown database type is answered with a 404 and a fixed message instead
                    // of an exception.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception ex)
            {
                // Every failure, including bad order or filter strings, becomes a 404 whose body
                // is the text from Utility.GetAllMessages, given the exception and the
                // "\r\nInnerException:" separator.
                string Message = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Message, ex));
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The user manager is released only on an explicit dispose and only once; clearing the
            // field makes any later call skip it.
            if (disposing && _userManager != null)
            {
                _userManager.Dispose();
                _userManager = null;
            }

            // The base class is disposed last, after the controller's own resources.
            base.Dispose(disposing);
        }

        // POST api/v1/Account/SendOTP
        [Route("SendOTP")]
        [HttpPost]
        [AllowAnonymous]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> SendOTP(SendOTPBindingModel model)
        {
            // The endpoint allows anonymous callers, so it runs before any sign-in.
            try
            {
                // SQL Server and MySQL share one implementation because SendOTPAsync handles both
                // context types itself.
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL || ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    // VerifyOTP checks the user's own code (OTPCode), which SendOTPAsync sets and mails.
                    return await SendOTPAsync(model);
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    // The PostgreSQL result is wrapped in a 200 response, unlike SendOTPAsync,
                    // whose action result is returned directly.
                    return Ok(await AccountPostgreSQL.SendOTPPostgreSQL(model));
                }
                else
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot connect to database."));
                }
            }
            catch(HttpResponseException ex)
            {
                // An HttpResponseException from the send path is wrapped again, so the client
                // always gets a 404 carrying the collected messages, even when the inner response
                // had another status.
                string Message = Utility.GetAllMessages(ex);
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Message, ex));
            }
            catch (Exception ex)
            {
                string Message = Utility.GetAllMessages(ex);
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Message, ex));
            }
        }
    }
}
