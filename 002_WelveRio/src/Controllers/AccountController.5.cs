using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.MessagingModels;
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
using System.Linq.Dynamic;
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
        private GetUserRolesViewModel GetAllUserRoles()
        {
            try
            {
                #region Get data from server
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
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
                    return AccountPostgreSQL.GetAllUserRolesPostgreSQL();
                }
                else
                {
                    return null;
                }
                #endregion
            }
            catch (Exception) { throw; }
        }

        // PUT api/v1/Account/UpdateUserRole
        [Route("UpdateUserRole")]
        [HttpPut]
        [ResponseType(typeof(BooleanViewModel))]
        public async Task<IHttpActionResult> UpdateUserRole(UpdateUserRoleBindingModel model)
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        if (User.Identity.GetUserId() != model.UserId && model.SecurityAdmin == false && model.UseQQ == false && model.SettingsAdmin == false && model.ManageView == false && model.UpdateAppData == false && model.ManageQQ == false)
                        {
                            return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, "You do not have the permission to remove all roles."));
                        }

                        var data = context.tQQAspNetUserRoles.FirstOrDefault(obj => obj.tQQAspNetUser.Id == model.UserId);

                        if (data != null)
                        {
                            data.UseQQ = model.UseQQ;
                            data.ManageQQ = model.ManageQQ;
                            data.ManageView = model.ManageView;
                            data.SettingsAdmin = model.SettingsAdmin;
                            data.SecurityAdmin = model.SecurityAdmin;
                            data.UpdateAppData = model.UpdateAppData;
                            data.ManageFunction = model.ManageFunction;
                            context.SaveChanges();

                            var result = await this.UserManager.UpdateSecurityStampAsync(data.tQQAspNetUser.Id);

                            if (!result.Succeeded) { throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, string.Join("\r\n", result.Errors))); }
                            return Ok(new BooleanViewModel { Result = true });
                        }
                        else
                        {
                            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Helpers.Constants.Error.CannotFindUserID));
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                    {
                        if (User.Identity.GetUserId() != model.UserId && model.SecurityAdmin == false && model.UseQQ == false && model.SettingsAdmin == false && model.ManageView == false && model.UpdateAppData == false && model.ManageQQ == false)
                        {
                            return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, "You do not have the permission to remove all roles."));
                        }

                        var data = context.tqqaspnetuserroles.FirstOrDefault(obj => obj.tqqaspnetuser.Id == model.UserId);

                        if (data != null)
                        {
                            data.UseQQ = model.UseQQ;
                            data.ManageQQ = model.ManageQQ;
                            data.ManageView = model.ManageView;
                            data.SettingsAdmin = model.SettingsAdmin;
                            data.SecurityAdmin = model.SecurityAdmin;
                            data.UpdateAppData = model.UpdateAppData;
                            data.ManageFunction = model.ManageFunction;
                            context.SaveChanges();

                            var result = await this.UserManager.UpdateSecurityStampAsync(data.tqqaspnetuser.Id);

                            if (!result.Succeeded) { throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, string.Join("\r\n", result.Errors))); }
                            return Ok(new BooleanViewModel { Result = true });
                        }
                        else
                        {
                            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Helpers.Constants.Error.CannotFindUserID));
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    return await AccountPostgreSQL.UpdateUserRolePostgreSQL(model, this.UserManager, User, Request);
                }
                else
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot connect to database."));
                }
            }
            catch (Exception ex)
            {
                string Message = Utility.GetAllMessages(ex);
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Message, ex));
            }
        }

        // GET api/v1/Account/GetRoles
        [Route("GetRoles")]
        [HttpGet]
        [ResponseType(typeof(GetRolesViewModel))]
        public IHttpActionResult GetRoles()
        {
            try
            {
                var query = Utility.GetQueryModel(HttpContext.Current.Request);
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        var roles = context.tQQAspNetRoles.AsQueryable();
                        
                        if (query.Order is null) { roles = roles.OrderBy(s => s.Id); }
                        else {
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
                            if (filterStrings.Count>0)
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
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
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
                    return Ok(AccountPostgreSQL.GetRolesPostgreSQL(query));
                }
                else
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception ex)
            {
                string Message = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Message, ex));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _userManager != null)
            {
                _userManager.Dispose();
                _userManager = null;
            }

            base.Dispose(disposing);
        }

        // POST api/v1/Account/CreateUser
        [Route("CreateUser")]
        [HttpPost]
        [ResponseType(typeof(UserInfoCore))]
        public async Task<IHttpActionResult> CreateUser(CreateSecurityUserBindingModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                var user = new AspNetUser
                {
                    UserName = model.UserName,
                    Email = model.UserName + "@" + model.EmailDomain,
                    PhoneNumber = model.PhoneNumber,
                    FirstName = model.FirstName,
                    LastName = model.LastName,
                    JobTitle = model.JobTitle,
                    IsGlobalAdmin = model.IsGlobalAdmin,
                    IsContractor = model.IsContractor
                };

                var result = await UserManager.CreateAsync(user, Constants.TempPassword);

                if (!result.Succeeded)
                {
                    throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, string.Join(";", result.Errors)));
                }

                //Assign the role to user
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        foreach (var role in model.RoleId)
                        {
                            var aspNetUserRole = new tQQAspNetUserRole
                            {
                                UseQQ = model.UseQQ,
                                ManageQQ = model.ManageQQ,
                                ManageView = model.ManageView,
                                SettingsAdmin = model.SettingsAdmin,
                                SecurityAdmin = model.SecurityAdmin,
                                UpdateAppData = model.UpdateAppData,
                                RoleId = role,
                                UserId = user.Id,
                                ManageFunction = model.ManageFunction,
                            };

                            var invite = JsonConvert.SerializeObject(new
                            {
                                UserName = model.UserName,
                                Email = user.Email,
                                TempPassword = Constants.TempPassword,
                                InviteKey = Utility.UnicodeToKoDTSConverter(CryptographyHelper.Encrypt(model.UserName + ";" + user.Email + ";" + Constants.TempPassword, "KeyCode")),
                                invitedBy = "",
                                link = CryptographyHelper.Encrypt(ConfigSettings.ReadSetting("DomainName"), "KeyCode")
                            });

                            var invitationEmail = await new SendGrid().SendDefaultEmailAsync(new List<string> { user.Email },
                                                           Constants.InvitationEmailSubject,
                                                           invite,
                                                           400);

                            context.tQQAspNetUserRoles.Add(aspNetUserRole);
                        }
                        context.SaveChanges();
                        return Ok(Mapper.Map<UserInfoCore>(user));
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                    {
                        foreach (var role in model.RoleId)
                        {
                            var aspNetUserRole = new tqqaspnetuserrole
                            {
                                UseQQ = model.UseQQ,
                                ManageQQ = model.ManageQQ,
                                ManageView = model.ManageView,
                                SettingsAdmin = model.SettingsAdmin,
                                SecurityAdmin = model.SecurityAdmin,
                                UpdateAppData = model.UpdateAppData,
                                RoleId = role,
                                UserId = user.Id,
                                ManageFunction = model.ManageFunction
                            };

                            var invite = JsonConvert.SerializeObject(new
                            {
                                UserName = model.UserName,
                                Email = user.Email,
                                TempPassword = Constants.TempPassword,
                                InviteKey = System.Text.RegularExpressions.Regex.Replace(Utility.UnicodeToKoDTSConverter(CryptographyHelper.Encrypt(model.UserName + ";" + user.Email + ";" + Constants.TempPassword, "KeyCode")), @"\t|\n|\r", ""),
                                invitedBy = "",
                                link = CryptographyHelper.Encrypt(ConfigSettings.ReadSetting("DomainName"), "KeyCode")
                            });

                            var invitationEmail = await new SendGrid().SendDefaultEmailAsync(new List<string> { user.Email },
                                                           Constants.InvitationEmailSubject,
                                                           invite,
                                                           400);

                            context.tqqaspnetuserroles.Add(aspNetUserRole);
                        }
                        context.SaveChanges();
                        return Ok(Mapper.Map<UserInfoCore>(user));
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    return await AccountPostgreSQL.CreateUserPostgreSQL(model, user);
                }
                else
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot connect to database."));
                }
            }
            catch (Exception ex) { throw ex; }
        }

        // PUT api/v1/Account/UpdateMyUser
        [Route("UpdateMyUser")]
        [HttpPut]
        [ResponseType(typeof(BooleanViewModel))]
        public async Task<IHttpActionResult> UpdateMyUser(UpdateMyUserBindingModel model)
        {
            try
            {
                var userId = User.Identity.GetUserId();
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        var data = context.tQQAspNetUserRoles.FirstOrDefault(obj => obj.tQQAspNetUser.Id == userId);
                        if (data != null)
                        {
                            if (!model.Email.Contains("@"))
                            {
                                return BadRequest("Update User Error. Bad request. Email format is not correct.");
                            }

                            //Model User
                            var user = await UserManager.FindByIdAsync(userId);
                            if (user is null)
                            {
                                return BadRequest("Update User Error. Cannot find user with User ID:" + userId);
                            }
                            user.UserName = model.UserName;
                            user.Email = model.Email;
                            user.PhoneNumber = model.PhoneNumber;
                            user.FirstName = model.FirstName;
                            user.LastName = model.LastName;
                            user.JobTitle = model.JobTitle;
                            var result = await UserManager.UpdateAsync(user);

                            if (!result.Succeeded)
                            {
                                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ModelState));
                            }

                            return Ok(new BooleanViewModel { Result = true });
                        }
                        else
                        {
                            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Helpers.Constants.Error.CannotFindUserID));
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                    {
                        var data = context.tqqaspnetuserroles.FirstOrDefault(obj => obj.tqqaspnetuser.Id == userId);
                        if (data != null)
                        {
                            if (!model.Email.Contains("@"))
                            {
                                return BadRequest("Update User Error. Bad request. Email format is not correct.");
                            }

                            //Model User
                            var user = await UserManager.FindByIdAsync(userId);
                            if (user is null)
                            {
                                return BadRequest("Update User Error. Cannot find user with User ID:" + userId);
                            }
                            user.UserName = model.UserName;
                            user.Email = model.Email;
                            user.PhoneNumber = model.PhoneNumber;
                            user.FirstName = model.FirstName;
                            user.LastName = model.LastName;
                            user.JobTitle = model.JobTitle;
                            var result = await UserManager.UpdateAsync(user);

                            if (!result.Succeeded)
                            {
                                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ModelState));
                            }

                            return Ok(new BooleanViewModel { Result = true });
                        }
                        else
                        {
                            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Helpers.Constants.Error.CannotFindUserID));
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    return await AccountPostgreSQL.UpdateMyUserPostgreSQL(model, this.UserManager, User, Request);
                }
                else
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot connect to database."));
                }
            }
            catch (Exception ex)
            {
                string Message = Utility.GetAllMessages(ex);
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Message, ex));
            }
        }

        // PUT api/v1/Account/UpdateUser
        [Route("UpdateUser")]
        [HttpPut]
        [ResponseType(typeof(BooleanViewModel))]
        public async Task<IHttpActionResult> UpdateUser(UpdateSecurityUserBindingModel model)
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        var data = context.tQQAspNetUserRoles.FirstOrDefault(obj => obj.tQQAspNetUser.Id == model.UserId);
                        if (data != null)
                        {
                            if (!model.Email.Contains("@"))
                            {
                                return BadRequest("Update User Error. Bad request. Email format is not correct.");
                            }

                            //Model User
                            var user = await UserManager.FindByIdAsync(model.UserId);
                            if (user is null)
                            {
                                return BadRequest("Update User Error. Cannot find user with User ID:" + model.UserId);
                            }
                            user.UserName = model.UserName;
                            user.Email = model.Email;
                            user.PhoneNumber = model.PhoneNumber;
                            user.FirstName = model.FirstName;
                            user.LastName = model.LastName;
                            user.JobTitle = model.JobTitle;
                            user.IsGlobalAdmin = model.IsGlobalAdmin;
                            user.IsContractor = model.IsContractor;
                            var result = await UserManager.UpdateAsync(user);

                            if (!result.Succeeded)
                            {
                                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ModelState));
                            }

                            return Ok(new BooleanViewModel { Result = true });
                        }
                        else
                        {
                            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Helpers.Constants.Error.CannotFindUserID));
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                    {
                        var data = context.tqqaspnetuserroles.FirstOrDefault(obj => obj.tqqaspnetuser.Id == model.UserId);
                        if (data != null)
                        {
                            if (!model.Email.Contains("@"))
                            {
                                return BadRequest("Update User Error. Bad request. Email format is not correct.");
                            }

                            //Model User
                            var user = await UserManager.FindByIdAsync(model.UserId);
                            if (user is null)
                            {
                                return BadRequest("Update User Error. Cannot find user with User ID:" + model.UserId);
                            }
                            user.UserName = model.UserName;
                            user.Email = model.Email;
                            user.PhoneNumber = model.PhoneNumber;
                            user.FirstName = model.FirstName;
                            user.LastName = model.LastName;
                            user.JobTitle = model.JobTitle;
                            user.IsGlobalAdmin = model.IsGlobalAdmin;
                            user.IsContractor = model.IsContractor;
                            var result = await UserManager.UpdateAsync(user);

                            if (!result.Succeeded)
                            {
                                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ModelState));
                            }

                            return Ok(new BooleanViewModel { Result = true });
                        }
                        else
                        {
                            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Helpers.Constants.Error.CannotFindUserID));
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    return await AccountPostgreSQL.UpdateUserPostgreSQL(model, this.UserManager, User, Request);
                }
                else
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot connect to database."));
                }
            }
            catch (Exception ex)
            {
                string Message = Utility.GetAllMessages(ex);
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Message, ex));
            }
        }

        // POST api/v1/Account/ResendInvitation
        [Route("ResendInvitation/{id}")]
        [HttpPost]
        [ResponseType(typeof(ResendInvitationViewModel))]
        public async Task<IHttpActionResult> ResendInvitation(string id)
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        var foundUser = await UserManager.FindByIdAsync(id);
                        if (foundUser is null)
                        {
                            var invitation = context.tQQPendingInvitations.Where(countEff => countEff.email == id).ToList();
                            if (invitation.Count != 0)
                            {
                                if (invitation.Count > 1) { invitation.RemoveAt(0); }

                                var temp = new ResendInvitationViewModel();
                                var invite = JsonConvert.SerializeObject(new
                                {
                                    UserName = invitation[0].UserName,
                                    Email = invitation[0].email,
                                    TempPassword = invitation[0].tempPassword,
                                    InviteKey = Utility.UnicodeToKoDTSConverter(CryptographyHelper.Encrypt(invitation[0].UserName + ";" + invitation[0].email + ";" + invitation[0].tempPassword, "KeyCode")),
                                    invitedBy = invitation[0].inviteBy,
                                    link = CryptographyHelper.Encrypt(System.Configuration.ConfigurationManager.AppSettings["DomainName"], "KeyCode")
                                });

                                var invitationEmail = await new SendGrid().SendDefaultEmailAsync(new List<string> { invitation[0].email },
                                                            Constants.InvitationEmailSubject + " [Replacement Inivite]",
                                                            invite,
                                                            400);

                                temp.result = invitationEmail;
                                return Ok(temp);
                            }
                        }

                        if (foundUser == null)
                        {
                            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Constants.Error.CannotFindUserID));
                        }

                        string tempPassword = Constants.TempPassword;
                        await UserManager.RemovePasswordAsync(id);
                        await UserManager.AddPasswordAsync(id, tempPassword);

                        var invite = JsonConvert.SerializeObject(new
                        {
                            UserName = foundUser.UserName,
                            Email = foundUser.Email,
                            TempPassword = tempPassword,
                            InviteKey = Utility.UnicodeToKoDTSConverter(CryptographyHelper.Encrypt(foundUser.UserName + ";" + foundUser.Email + ";" + tempPassword, "KeyCode")),
                            invitedBy = "",
                            link = CryptographyHelper.Encrypt(System.Configuration.ConfigurationManager.AppSettings["DomainName"], "KeyCode")
                        });

                        var invitationEmail = await new SendGrid().SendDefaultEmailAsync(new List<string> { foundUser.Email },
                                                       Constants.InvitationEmailSubject + " [Replacement Inivite]",
                                                       invite,
                                                       400);

                        return Ok(new ResendInvitationViewModel { result = invitationEmail });
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                    {
                        var foundUser = await UserManager.FindByIdAsync(id);
                        if (foundUser is null)
                        {
                            var invitation = context.tqqpendinginvitations.Where(countEff => countEff.email == id).ToList();
                            if (invitation.Count != 0)
                            {
                                if (invitation.Count > 1) { invitation.RemoveAt(0); }

                                var temp = new ResendInvitationViewModel();
                                var invite = JsonConvert.SerializeObject(new
                                {
                                    UserName = invitation[0].UserName,
                                    Email = invitation[0].email,
                                    TempPassword = invitation[0].tempPassword,
                                    InviteKey = System.Text.RegularExpressions.Regex.Replace(Utility.UnicodeToKoDTSConverter(CryptographyHelper.Encrypt(invitation[0].UserName + ";" + invitation[0].email + ";" + invitation[0].tempPassword, "KeyCode")), @"\t|\n|\r", ""),
                                    invitedBy = invitation[0].inviteBy,
                                    link = CryptographyHelper.Encrypt(System.Configuration.ConfigurationManager.AppSettings["DomainName"], "KeyCode")
                                });

                                var invitationEmail = await new SendGrid().SendDefaultEmailAsync(new List<string> { invitation[0].email },
                                                            Constants.InvitationEmailSubject + " [Replacement Inivite]",
                                                            invite,
                                                            400);

                                temp.result = invitationEmail;
                                return Ok(temp);
                            }
                        }

                        if (foundUser == null)
                        {
                            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Constants.Error.CannotFindUserID));
                        }

                        string tempPassword = Constants.TempPassword;
                        await UserManager.RemovePasswordAsync(id);
                        await UserManager.AddPasswordAsync(id, tempPassword);

                        var invite = JsonConvert.SerializeObject(new
                        {
                            UserName = foundUser.UserName,
                            Email = foundUser.Email,
                            TempPassword = tempPassword,
                            InviteKey = System.Text.RegularExpressions.Regex.Replace(Utility.UnicodeToKoDTSConverter(CryptographyHelper.Encrypt(foundUser.UserName + ";" + foundUser.Email + ";" + tempPassword, "KeyCode")), @"\t|\n|\r", ""),
                            invitedBy = "",
                            link = CryptographyHelper.Encrypt(System.Configuration.ConfigurationManager.AppSettings["DomainName"], "KeyCode")
                        });

                        var invitationEmail = await new SendGrid().SendDefaultEmailAsync(new List<string> { foundUser.Email },
                                                       Constants.InvitationEmailSubject + " [Replacement Inivite]",
                                                       invite,
                                                       400);

                        return Ok(new ResendInvitationViewModel { result = invitationEmail });
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    return await AccountPostgreSQL.ResendInvitationPostgreSQL(id, UserManager);
                }
                else
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot connect to database."));
                }
            }
            catch (Exception ex)
            {
                string Message = Utility.GetAllMessages(ex);
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Message, ex));
            }
        }

        // DELETE api/v1/Account/DeleteUser
        [Route("DeleteUser/{id}")]
        [HttpDelete]
        [ResponseType(typeof(BooleanViewModel))]
        public async Task<IHttpActionResult> DeleteUser(string id)
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        var foundUser = await UserManager.FindByIdAsync(id);
                        if (foundUser is null)
                        {
                            var invitation = context.tQQPendingInvitations.Where(countEff => countEff.email == id).ToList();
                            foreach (var inv in invitation)
                            {
                                context.Entry(inv).State = EntityState.Deleted;
                                context.SaveChanges();
                                context.Entry(inv).State = EntityState.Detached;
                            }
                            BooleanViewModel IvitationResult = new BooleanViewModel { Result = invitation.Count>0 };
                            return Ok(IvitationResult);
                        }
                        foundUser.LockoutEnabled = true;
                        await UserManager.UpdateAsync(foundUser);
                        var tableRow = context.tQQAspNetUserRoles.Where(u => u.UserId == id).FirstOrDefault();
                        if (tableRow != null)
                        {
                            context.Entry(tableRow).State = EntityState.Deleted;
                            context.SaveChanges();
                            context.Entry(tableRow).State = EntityState.Detached;
                        }

                        BooleanViewModel result = new BooleanViewModel { Result = true };
                        return Ok(result);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                    {
                        var foundUser = await UserManager.FindByIdAsync(id);
                        if (foundUser is null)
                        {
                            var invitation = context.tqqpendinginvitations.Where(countEff => countEff.email == id).ToList();
                            foreach (var inv in invitation)
                            {
                                context.Entry(inv).State = EntityState.Deleted;
                                context.SaveChanges();
                                context.Entry(inv).State = EntityState.Detached;
                            }
                            BooleanViewModel IvitationResult = new BooleanViewModel { Result = invitation.Count > 0 };
                            return Ok(IvitationResult);
                        }
                        foundUser.LockoutEnabled = true;
                        await UserManager.UpdateAsync(foundUser);
                        var tableRow = context.tqqaspnetuserroles.Where(u => u.UserId == id).FirstOrDefault();
                        if (tableRow != null)
                        {
                            context.Entry(tableRow).State = EntityState.Deleted;
                            context.SaveChanges();
                            context.Entry(tableRow).State = EntityState.Detached;
                        }

                        BooleanViewModel result = new BooleanViewModel { Result = true };
                        return Ok(result);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    return await AccountPostgreSQL.DeleteUserPostgreSQL(id, UserManager);
                }
                else
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot connect to database."));
                }
            }
            catch (Exception ex)
            {
                string Message = Utility.GetAllMessages(ex);
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Message, ex));
            }
        }

        // POST api/v1/Account/SendOTP
        [Route("SendOTP")]
        [HttpPost]
        [AllowAnonymous]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> SendOTP(SendOTPBindingModel model)
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
                    {
                        var userOTPs = db.tAppUserOTPs.Where(obj => obj.email == model.Email).OrderByDescending(obj => obj.CreatedAt).ToList();

                        if (userOTPs.Count > 0)
                        {
                            var latestOTP = userOTPs[0];
                            if (DateTime.UtcNow.Subtract(latestOTP.CreatedAt).TotalSeconds < 180)
                            {
                                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, Error.RequestOTPTooFrequent));
                            }
                        }
                        var findUser = db.tQQAspNetUsers.FirstOrDefault(e => e.Email == model.Email);
                        if (findUser == null)
                        {
                            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Error.CannotFindUserEmail));
                        }

                        var otpGeneration = new OTPHandler();
                        string generatedOTP = otpGeneration.GenerateOTP();
                        var otpEmailBody =
                            $"<p>For BIM 360 PELRIMEX security purposes we need to verify that's really you. Your One-time Pin (OTP) is <b>{generatedOTP}</b>. Use this to verify your login.</p>";

                        var sendgrid = new SendGrid();
                        var response = await sendgrid.SendDefaultEmailAsync(new List<string> { model.Email }, "BIM 360 PELRIMEX OTP", otpEmailBody);

                        db.tAppUserOTPs.Add(new tAppUserOTP()
                        {
                            email = model.Email,
                            OTP = generatedOTP,
                            CreatedAt = DateTime.UtcNow,
                            ExpireAt = DateTime.UtcNow.AddSeconds(30),
                            result = response
                        });
                        await db.SaveChangesAsync();
                        return Ok();
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    using (MySQLEQQueryEntities db = new MySQLEQQueryEntities())
                    {
                        var userOTPs = db.tqqappuserotps.Where(obj => obj.email == model.Email).OrderByDescending(obj => obj.CreatedAt).ToList();

                        if (userOTPs.Count > 0)
                        {
                            var latestOTP = userOTPs[0];
                            if (DateTime.UtcNow.Subtract(latestOTP.CreatedAt).TotalSeconds < 180)
                            {
                                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, Error.RequestOTPTooFrequent));
                            }
                        }
                        var findUser = db.tqqaspnetusers.FirstOrDefault(e => e.Email == model.Email);
                        if (findUser == null)
                        {
                            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, Error.CannotFindUserEmail));
                        }

                        var otpGeneration = new OTPHandler();
                        string generatedOTP = otpGeneration.GenerateOTP();
                        var otpEmailBody =
                            $"<p>For BIM 360 PELRIMEX security purposes we need to verify that's really you. Your One-time Pin (OTP) is <b>{generatedOTP}</b>. Use this to verify your login.</p>";

                        var sendgrid = new SendGrid();
                        var response = await sendgrid.SendDefaultEmailAsync(new List<string> { model.Email }, "BIM 360 PELRIMEX OTP", otpEmailBody);

                        db.tqqappuserotps.Add(new tqqappuserotp()
                        {
                            email = model.Email,
                            OTP = generatedOTP,
                            CreatedAt = DateTime.UtcNow,
                            ExpireAt = DateTime.UtcNow.AddSeconds(30),
                            result = response
                        });
                        await db.SaveChangesAsync();
                        return Ok();
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    return await AccountPostgreSQL.SendOTPPostgreSQL(model);
                }
                else
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot connect to database."));
                }
            }
            catch(HttpResponseException ex)
            {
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
