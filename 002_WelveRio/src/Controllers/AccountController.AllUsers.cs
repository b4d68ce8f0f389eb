/*
 * Returns every user account as one page of results, each with its linked databases, per-role
 * permission flags, recalculated password-expiry days and a default-user flag. The static
 * connection setting picks the database engine. For SQL Server and MySQL the user table is read
 * into memory, sorted by user name, and each row is mapped with the AutoMapper static mapper
 * before those fields are set by hand. PostgreSQL is handed to a separate helper, and any other
 * setting yields a 404 response.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Providers;
using WelveRio.Results;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using Npgsql;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        /// <summary>
        /// Each supported engine returns from inside its own branch, so nothing runs after the if
        /// chain.
        /// </summary>
        private IHttpActionResult GetAllUsers()
        {
            List<GetSecurityUserViewModel> model;
            GetSecurityUsersViewModel user;
            try
            {

                // The comparison is made on every call, so changing ConnectionSQLModel.DBSystem at
                // run time redirects the next request.
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                      using (var context = new SQLServerEQQueryEntities())
                    {
                        // AsEnumerable loads the user rows before OrderBy, so the sort and the
                        // Select lambda run in memory, where calls such as
                        // CalculatorExpirePasswordDay and Mapper.Map are allowed.
                        model = context.tQQAspNetUsers.AsEnumerable().OrderBy(s => s.UserName).Select(f =>
                        {
                            var ret = Mapper.Map<GetSecurityUserViewModel>(f);

                            // Only the first security option row of a user is consulted; users
                            // without one keep whatever PasswordEffectiveDays the mapper produced.
                            if (f.tQQSecurityOptions.FirstOrDefault() != null)
                            {
                                var secOption = f.tQQSecurityOptions.FirstOrDefault();
                                // The recalculated value goes into the first entry of the mapped
                                // SecurityOptions list, not into the entity row.
                                ret.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(secOption.PasswordEffectiveDays, secOption.PasswordCreatedDate, secOption.LastModifiedDate);

                            }

                            ret.Databases = f.tQQUserDatabases.AsEnumerable().Select(udb => Mapper.Map<GetDatabaseViewModel>(udb.tQQDatabase)).ToList();
                            ret.SecurityRoles = f.tQQAspNetUserRoles.AsEnumerable().Select(ur =>
                            {
                                // The permission flags are stored on the user-role link row, not
                                // on the role, so they are copied onto the mapped role afterwards;
                                // the same role can show different flags for different users.
                                var srole = Mapper.Map<GetSecurityRoleViewModel>(ur.tQQAspNetRole);

                                srole.UseQQ = ur.UseQQ;
                                srole.ManageQQ = ur.ManageQQ;
                                srole.ManageView = ur.ManageView;
                                srole.SettingsAdmin = ur.SettingsAdmin;
                                srole.SecurityAdmin = ur.SecurityAdmin;
                                srole.UpdateAppData = ur.UpdateAppData;
                                srole.ManageFunction = ur.ManageFunction;

                                return srole;
                            }).ToList();

                            // The flag is true only when the exact user name appears in
                            // Constants.DefaultUser.
                            ret.IsDefault = Constants.DefaultUser.Contains(f.UserName);

                            return ret;
                        }).ToList();

                        // No paging is done: page size and total both equal the row count, so 12
                        // users give ItemPerPage 12, TotalItems 12, CurrentPage 1, and an empty
                        // table gives 0, 0, 1.
                        user = new GetSecurityUsersViewModel();
                        user.Data = model;
                        user.ItemPerPage = model.Count;
                        user.TotalItems = model.Count;
                        user.CurrentPage = 1;
                        return Ok(user);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    // Same steps as the SQL Server branch, against the MySQL context and its
                    // lower-case entity names.
                    using (var context = new Models.ModelContexts.MySQLContext.MySQLEQQueryEntities())
                    {
                        var model2 = context.tqqaspnetusers.AsEnumerable().OrderBy(s => s.UserName).Select(f =>
                        {
                            var ret = Mapper.Map<GetSecurityUserViewModel>(f);

                            if (f.tqqsecurityoptions.FirstOrDefault() != null)
                            {
                                var secOption = f.tqqsecurityoptions.FirstOrDefault();
                                ret.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(secOption.PasswordEffectiveDays, secOption.PasswordCreatedDate, secOption.LastModifiedDate);

                            }

                            ret.Databases = f.tqquserdatabases.AsEnumerable().Select(udb => Mapper.Map<GetDatabaseViewModel>(udb.tqqdatabase)).ToList();
                            ret.SecurityRoles = f.tqqaspnetuserroles.AsEnumerable().Select(ur =>
                            {
                                var srole = Mapper.Map<GetSecurityRoleViewModel>(ur.tqqaspnetrole);

                                srole.UseQQ = ur.UseQQ;
                                srole.ManageQQ = ur.ManageQQ;
                                srole.ManageView = ur.ManageView;
                                srole.SettingsAdmin = ur.SettingsAdmin;
                                srole.SecurityAdmin = ur.SecurityAdmin;
                                srole.UpdateAppData = ur.UpdateAppData;
                                srole.ManageFunction = ur.ManageFunction;

                                return srole;
                            }).ToList();

                            ret.IsDefault = Constants.DefaultUser.Contains(f.UserName);

                            return ret;
                        }).ToList();

                        user = new GetSecurityUsersViewModel();
                        user.Data = model2;
                        user.ItemPerPage = model2.Count;
                        user.TotalItems = model2.Count;
                        user.CurrentPage = 1;
                        return Ok(user);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    // The helper's result is returned unchanged, so its shape and paging are
                    // decided there.
                    return Ok(AccountPostgreSQL.GetAllUsersPostgreSQL());
                }
                else
                {
                    // An unrecognised engine name produces a 404 carrying this message instead of
                    // an exception.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace; the catch adds no handling of its
                // own.
                throw;
            }
        }
        #region Reset Password Default "Super User" "Administrator"
        #endregion
    }
}
