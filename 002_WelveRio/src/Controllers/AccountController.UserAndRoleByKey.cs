/*
 * Returns one user's profile and one user's first role as view models, choosing the data store
 * from ConnectionSQLModel.DBSystem on every request. For SQL Server and MySQL, GetUser loads the
 * user row, maps it with AutoMapper, then adds the password-expiry days, linked databases,
 * per-role permission flags, an expiration flag and a default-user flag. The PostgreSQL path hands
 * the whole lookup to AccountPostgreSQL. Any exception, including "not found", is caught and
 * turned into a 404 whose body holds the chained exception messages.
 */
using AutoMapper;
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        //GET: api/v1/Account/GetUser/{key}
        [Route("GetUser/{key}")]
        [HttpGet]
        [ResponseType(typeof(GetSecurityUserViewModel))]
        public IHttpActionResult GetUser(String key)
        {
            // The "not found" exceptions thrown inside this block are deliberately caught below,
            // so a missing user reaches the client as a 404 rather than a 500.
            try
            {
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    using (var db = new SQLServerEQQueryEntities())
                    {
                        // The Include calls load the options, database links and role links in
                        // this one query, so the mapping code below needs no further queries. A
                        // key that matches no Id leaves data null.
                        var data = db.tQQAspNetUsers.Include(e => e.tQQSecurityOptions).Include(e => e.tQQUserDatabases.Select(udb => udb.tQQDatabase))
                            .Include(e => e.tQQAspNetUserRoles.Select(ur => ur.tQQAspNetRole)).Where(e => e.Id == key).FirstOrDefault();
                        if (data == null)
                        {
                            throw new Exception(String.Format("{0} is not found.", "User"));
                        }

                        // AutoMapper fills the scalar fields and SecurityOptions. The code below
                        // overwrites or replaces the fields that need computing.
                        var result = Mapper.Map<GetSecurityUserViewModel>(data);

                        var securityOption = data.tQQSecurityOptions.FirstOrDefault();

                        if (securityOption != null)
                        {
                            // The value from CalculatorExpirePasswordDay is written back into the
                            // mapped option. It must be written before the ApplyPasswordExpiration
                            // check, which reads this value and not the stored one.
                            result.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(securityOption.PasswordEffectiveDays, securityOption.PasswordCreatedDate, securityOption.LastModifiedDate);
                        }

                        result.Databases = data.tQQUserDatabases.AsEnumerable().Select(udb => Mapper.Map<GetDatabaseViewModel>(udb.tQQDatabase)).ToList();
                        // Each role is mapped from the role entity, but the permission flags come
                        // from the user-role link row. The same role can therefore carry different
                        // flags for different users.
                        result.SecurityRoles = data.tQQAspNetUserRoles.AsEnumerable().Select(ur =>
                        {
                            var role = Mapper.Map<GetSecurityRoleViewModel>(ur.tQQAspNetRole);
                            role.UseQQ = ur.UseQQ;
                            role.ManageQQ = ur.ManageQQ;
                            role.ManageView = ur.ManageView;
                            role.SettingsAdmin = ur.SettingsAdmin;
                            role.SecurityAdmin = ur.SecurityAdmin;
                            role.UpdateAppData = ur.UpdateAppData;
                            role.ManageFunction = ur.ManageFunction;
                            return role;
                        }).ToList();

                        if(result.SecurityOptions.FirstOrDefault() != null)
                        {
                            var daysCantLogin = result.SecurityOptions.FirstOrDefault().PasswordEffectiveDays;
                            // The flag is set only when the computed day count equals the number
                            // of days in the current month. For example, in a 30-day month a value
                            // of 30 gives true, while 31 or 0 gives false.
                            if (daysCantLogin == DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month) && daysCantLogin != 0 && daysCantLogin != -1)
                            {
                                result.ApplyPasswordExpiration = true;
                            }
                            else
                            {
                                result.ApplyPasswordExpiration = false;
                            }
                        }

                        
                        // The user is marked as default by name membership in
                        // Constants.DefaultUser, not by Id.
                        result.IsDefault = Constants.DefaultUser.Contains(data.UserName);
                        return Ok(result);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    using (var db = new MySQLEQQueryEntities())
                    {
                        
                        // Unlike the SQL Server path, this loads only the user row. Options,
                        // databases and roles are queried separately by user Id below.
                        var data = db.tqqaspnetusers.Where(e => e.Id == key).FirstOrDefault();
                        if (data == null)
                        {
                            throw new Exception(String.Format("{0} is not found.", "User"));
                        }

                        var result = Mapper.Map<GetSecurityUserViewModel>(data);

                        // Only the first options row for this user is used, the same as the SQL
                        // Server path.
                        var securityOption = db.tqqsecurityoptions.FirstOrDefault(e => e.AspNetUserId == data.Id);
                        if (securityOption != null)
                        {
                            result.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(securityOption.PasswordEffectiveDays, securityOption.PasswordCreatedDate, securityOption.LastModifiedDate);
                        }

                        // Items are appended with Add rather than assigned, so this relies on the
                        // mapped result already holding non-null Databases and SecurityRoles
                        // lists.
                        var databaseList = db.tqquserdatabases.Where(s => s.UserId == data.Id).ToList();
                        foreach (var i in databaseList)
                        {
                            result.Databases.Add(Mapper.Map<GetDatabaseViewModel>(i.tqqdatabase));
                        }

                        // The same permission flags are copied from each link row as in the SQL
                        // Server path, so both systems return identically shaped roles.
                        var roleList = db.tqqaspnetuserroles.Where(s => s.UserId == data.Id).ToList();
                        foreach (var i in roleList)
                        {
                            var role = Mapper.Map<GetSecurityRoleViewModel>(i.tqqaspnetrole);
                            role.UseQQ = i.UseQQ;
                            role.ManageQQ = i.ManageQQ;
                            role.ManageView = i.ManageView;
                            role.SettingsAdmin = i.SettingsAdmin;
                            role.SecurityAdmin = i.SecurityAdmin;
                            role.UpdateAppData = i.UpdateAppData;
                            role.ManageFunction = i.ManageFunction;
                            result.SecurityRoles.Add(role);
                        }

                        if (result.SecurityOptions.FirstOrDefault() != null)
                        {
                            var daysCantLogin = result.SecurityOptions.FirstOrDefault().PasswordEffectiveDays;
                            // The rule is the same as the SQL Server path: true only when the day
                            // count equals the current month's length.
                            if (daysCantLogin == DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month) && daysCantLogin != 0 && daysCantLogin != -1)
                            {
                                result.ApplyPasswordExpiration = true;
                            }
                            else
                            {
                                result.ApplyPasswordExpiration = false;
                            }
                        }

                        result.IsDefault = Constants.DefaultUser.Contains(data.UserName);
                        return Ok(result);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    // The PostgreSQL helper does all the work and receives only the key. None of
                    // the post-processing above is applied here.
                    return Ok(AccountPostgreSQL.GetUserPostgreSQL(key));
                }
                else
                {
                    // An unrecognised DBSystem value is reported as 404 rather than a server
                    // error.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception ex)
            {
                // Utility.GetAllMessages is given the "\r\nInnerException:" separator, so the
                // error body carries the inner exception messages after the outer one.
                String errorMessage = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage, ex));
            }
        }

        //GET: api/v1/Account/GetRole/{key}
        [Route("GetRole/{key}")]
        [HttpGet]
        [ResponseType(typeof(GetRoleViewModel))]
        public IHttpActionResult GetRole(String key)
        {
            try
            {
                // The key is treated as a user Id, and the Identity UserManager returns that
                // user's role names. Only the first name is used, so a user in several roles
                // yields whichever comes first.
                var resultList = UserManager.GetRoles(key);
                string role = resultList.FirstOrDefault();
                // A user with no roles gets 200 with an empty body, not a 404.
                if (string.IsNullOrEmpty(role))
                    return Ok();
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    using (var db = new SQLServerEQQueryEntities())
                    {
                        // The role name is resolved to an Id first. If no role has that name,
                        // FirstOrDefault returns null, reading Id throws, and the catch turns that
                        // into a 404.
                        var roleId = db.tQQAspNetRoles.Where(x => x.Name.Equals(role.ToString())).FirstOrDefault().Id;
                        // The role is re-read by the resolved Id, and this row is what gets mapped
                        // to GetRoleViewModel.
                        var data = db.tQQAspNetRoles.Where(s => s.Id == roleId).FirstOrDefault();
                        if (data == null)
                        {
                            throw new Exception(String.Format("{0} is not found.", "Role"));
                        }
                        var result = Mapper.Map<GetRoleViewModel>(data);
                        return Ok(result);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    using (var db = new MySQLEQQueryEntities())
                    {
                        // This follows the same name-to-Id-to-row lookup as the SQL Server path,
                        // against the MySQL context.
                        var roleId = db.tqqaspnetroles.Where(x => x.Name.Equals(role.ToString())).FirstOrDefault().Id;
                        var data = db.tqqaspnetroles.Where(s => s.Id == roleId).FirstOrDefault();
                        if (data == null)
                        {
                            throw new Exception(String.Format("{0} is not found.", "Role"));
                        }
                        var result = Mapper.Map<GetRoleViewModel>(data);
                        return Ok(result);
                    }
                }

                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    // Unlike the other branches, the PostgreSQL helper receives the role name
                    // rather than the user key.
                    return Ok(AccountPostgreSQL.GetRolePostgreSQL(role));
                }
                else
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the null-reference failure when a role name is unknown,
                // is reported as 404 with the full message chain.
                String errorMessage = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage, ex));
            }
        }
    }
}
