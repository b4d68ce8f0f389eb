/*
 * Handles a security administrator's request to edit another user's account. It checks the
 * caller's role, loads the target user, and rewrites its profile fields, lockout flag, role and
 * database links, and per-user password policy. It can also reset the password and email a
 * temporary one. The engine named by ConnectionSQLModel.DBSystem picks the path: the SQL Server
 * and MySQL branches run the same steps against their own Entity Framework context, and PostgreSQL
 * is handed to AccountPostgreSQL. In the first two branches, all edits are staged in one context
 * and written by a single SaveChanges at the end, so an exception thrown earlier leaves the stored
 * rows as they were.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using log4net;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        // POST api/v1/Account/UpdateUser
        [Route("UpdateUser")]
        [HttpPost]
        public async Task<IHttpActionResult> UpdateUser(UpdateSecurityUserBindingModel model)
        {
            // Role, lookup, duplicate, license and email failures are thrown as plain exceptions.
            // They all end in the catch at the bottom and reach the client as a 404 response
            // carrying their messages.
            try
            {
                if (!ModelState.IsValid)
                {
                    // Binding failures answer 400 here, before any role check or database work.
                    return BadRequest(ModelState);
                }

                // The authenticated caller's id is used three times: for the role check, for the
                // self-lockout rule, and as the actor in the audit entry.
                var currentUser = HttpContext.Current.User.Identity.GetUserId();
                var currentRoleCode = Constants.PELRIMEXRole.SecurityAdmin;
                var currentPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                // The caller must hold the SecurityAdmin role at the Use permission level.
                // Utility.VerifyUserRole decides this from the caller's id, and a false answer
                // becomes an exception whose message gives the role's description and the level
                // name.
                var verifyRoleResult = Utility.VerifyUserRole(currentUser, currentRoleCode, currentPermissionLevel);
                if (!verifyRoleResult)
                {
                    var error = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(currentRoleCode), currentPermissionLevel.ToString());
                    throw new Exception(error);
                }

                // The lookups use this copy, while some later lines read model.Id directly; both
                // hold the same value.
                var targetUserId = model.Id;

                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    using (var dbContext = new SQLServerEQQueryEntities())
                    {
                        // FirstOrDefault yields null when no row has this id, and the next check
                        // turns that into the "User is not found." error.
                        var updatedObj = dbContext.tQQAspNetUsers.Where(s => s.Id == targetUserId).FirstOrDefault<tQQAspNetUser>();
                        if (updatedObj == null)
                        {
                            throw new Exception(string.Format("{0} is not found.", "User"));
                        }
                        // The duplicate search runs only when the address changes, and it excludes
                        // the target's own row. Resubmitting an unchanged email therefore never
                        // trips it.
                        if (updatedObj.Email != model.Email)
                        {
                            var duplEmail = dbContext.tQQAspNetUsers.Where(s => s.Email == model.Email && s.Id != model.Id).FirstOrDefault<tQQAspNetUser>();
                            if (duplEmail != null)
                            {
                                throw new Exception(string.Format("Email '{0}' is already taken.", model.Email));
                            }
                            duplEmail = null;
                        }

                        // Only accounts whose user name is listed in Constants.DefaultUser accept
                        // AdminPassword. For any other user the field is ignored, and a null or
                        // empty value leaves the hash alone even for these accounts.
                        if (Constants.DefaultUser.Contains(updatedObj.UserName))
                        {
                            if (!string.IsNullOrEmpty(model.AdminPassword))
                            {
                                //set new password to default user
                                var adminPassword = model.AdminPassword;
                                // The shared UserManager gets a validator built for this user's id
                                // before the check. The new password is judged by the rules from
                                // SetNewPasswordValidator rather than whatever validator the
                                // manager held before.
                                UserManager.PasswordValidator = SetNewPasswordValidator(updatedObj.Id);
                                IdentityResult result = await UserManager.PasswordValidator.ValidateAsync(adminPassword);
                                if (!result.Succeeded)
                                {
                                    // Returning here leaves the using block without SaveChanges,
                                    // so none of the edits staged so far are stored. The response
                                    // comes from GetErrorValidatePasswordResult, not from the
                                    // catch.
                                    return GetErrorValidatePasswordResult(result);
                                }
                                updatedObj.PasswordHash = UserManager.PasswordHasher.HashPassword(model.AdminPassword);
                                adminPassword = null;
                                result = null;
                            }
                        }

                        // The messages show this code treats LockoutEnabled true as an inactive
                        // account. Going from true to false reactivates the user, and that is
                        // refused when LicenseHelper.IsExceedActiveUser returns true.
                        if (updatedObj.LockoutEnabled == true && model.LockoutEnabled == false)
                        {
                            var cansetactive = LicenseHelper.IsExceedActiveUser();
                            if (cansetactive)
                            {
                                throw new Exception("Number of users is exceeded license limitation.");
                            }
                            updatedObj.LockoutEnabled = model.LockoutEnabled;
                        }
                        else
                        {
                            // Every other combination lands here, including true to true. A caller
                            // who sends LockoutEnabled true for their own id is refused even if
                            // their row already has it set; sending true for anyone else is
                            // allowed.
                            if (updatedObj.Id.Equals(currentUser) && model.LockoutEnabled == true)
                            {
                                throw new Exception("You cannot disable your current logged in user.");
                            }
                            updatedObj.LockoutEnabled = model.LockoutEnabled;
                        }

                        // A null RoleIds leaves role links untouched. An empty list keeps nothing,
                        // so the removal step below deletes every role of the user.
                        if (model.RoleIds != null)
                        {
                            //Remove role not found
                            var existingRole = dbContext.tQQAspNetUserRoles.Where(e => e.UserId == updatedObj.Id).Select(e => e.RoleId).ToList<string>();

                            // The existing role ids are read once before this loop, so each
                            // requested id is compared against what was stored when the request
                            // began.
                            foreach (var roleId in model.RoleIds)
                            {
                                if (!existingRole.Contains(roleId))
                                {
                                    // A requested role is added only when a template row exists
                                    // for its id; ids without a template are skipped with no
                                    // error. The seven permission flags are copied from the
                                    // template, so a template with SecurityAdmin true and ManageQQ
                                    // false gives a user role with those same values.
                                    var roleTemplate = dbContext.tQQAspNetUserRoleTemplates.Where(e => e.RoleID == roleId).FirstOrDefault<tQQAspNetUserRoleTemplate>();
                                    if (roleTemplate != null)
                                    {
                                        var newrole = new tQQAspNetUserRole();
                                        newrole.RoleId = roleId;
                                        newrole.UserId = model.Id;

                                        newrole.UseQQ = roleTemplate.UseQQ;
                                        newrole.ManageQQ = roleTemplate.ManageQQ;
                                        newrole.ManageView = roleTemplate.ManageView;
                                        newrole.SettingsAdmin = roleTemplate.SettingsAdmin;
                                        newrole.SecurityAdmin = roleTemplate.SecurityAdmin;
                                        newrole.UpdateAppData = roleTemplate.UpdateAppData;
                                        newrole.ManageFunction = roleTemplate.ManageFunction;

                                        dbContext.tQQAspNetUserRoles.Add(newrole);
                                        newrole = null;
                                    }
                                    roleTemplate = null;
                                }
                            }

                            // This query reads stored rows only, not the ones just added, and any
                            // added id is in RoleIds anyway. Example: stored roles A and B, with
                            // RoleIds [B, C] and a template for C, keeps B, adds C and removes A.
                            var removerole = dbContext.tQQAspNetUserRoles.Where(e => e.UserId == updatedObj.Id && !model.RoleIds.Contains(e.RoleId)).ToList();
                            dbContext.tQQAspNetUserRoles.RemoveRange(removerole);
                            existingRole = null;
                            removerole = null;
                        }

                        // The null-versus-empty rule for roles applies to database ids as well.
                        if (model.DatabaseIds != null)
                        {
                            //Remove database not found
                            var existingDB = dbContext.tQQUserDatabases.Where(e => e.UserId == updatedObj.Id).Select(e => e.DatabaseId).ToList<int>();

                            foreach (var dbId in model.DatabaseIds)
                            {
                                // Unlike roles, database ids need no template. Any id not already
                                // linked gets a new row holding just the user id and database id.
                                if (!existingDB.Contains(dbId))
                                {
                                    var newdb = new tQQUserDatabase();
                                    newdb.UserId = updatedObj.Id;
                                    newdb.DatabaseId = dbId;

                                    dbContext.tQQUserDatabases.Add(newdb);
                                    newdb = null;
                                }
                            }

                            // Example: stored databases 1 and 2 with DatabaseIds [2, 5] keeps 2,
                            // adds 5 and removes 1.
                            var removedb = dbContext.tQQUserDatabases.Where(e => e.UserId == updatedObj.Id && !model.DatabaseIds.Contains(e.DatabaseId)).ToList();
                            dbContext.tQQUserDatabases.RemoveRange(removedb);
                            existingDB = null;
                            removedb = null;
                        }

                        // A missing policy row aborts the whole update, including the role and
                        // database changes staged above, because SaveChanges is never reached.
                        var securityOption = dbContext.tQQSecurityOptions.Where(e => e.AspNetUserId == updatedObj.Id).FirstOrDefault<tQQSecurityOption>();

                        if (securityOption == null)
                        {
                            throw new Exception(string.Format("{0} is not found.", "User Security Option"));
                        }

                        // The policy values are assigned before the reset block, so the temporary
                        // password below is generated under the rules sent in this same request.
                        securityOption.RequiredLength = model.RequireLength;
                        securityOption.RequireDigit = model.RequireDigit;
                        securityOption.RequireLowerCase = model.RequireLowercase;
                        securityOption.RequireUpperCase = model.RequireUppercase;
                        securityOption.RequireNonLetterOrDigit = model.RequireNonLetterOrDigit;

                        // RequestChangePassword copies ResetDefaultPassword whether it is true or
                        // false. Sending false clears a change request that was pending.
                        securityOption.RequestChangePassword = model.ResetDefaultPassword;
                        if (model.ResetDefaultPassword == true)
                        {
                            // AutoMapper converts the policy entity into the
                            // GetSecurityOptionViewModel that GenerateRandomPassword takes. The
                            // result is hashed into the user row, and DefaultPassword is set to
                            // true.
                            var getSecurityOptionModel = AutoMapper.Mapper.Map<GetSecurityOptionViewModel>(securityOption);
                            var tempPassword = GenerateRandomPassword(getSecurityOptionModel);
                            updatedObj.PasswordHash = UserManager.PasswordHasher.HashPassword(tempPassword);
                            updatedObj.DefaultPassword = true;

                            var emailService = new EmailService();
                            var emailMsg = new Microsoft.AspNet.Identity.IdentityMessage();
                            // The message goes to model.Email, the address about to be saved, not
                            // the stored one. It uses OwnName and UserName from the request, each
                            // HTML-encoded because the body is HTML.
                            emailMsg.Destination = model.Email;
                            emailMsg.Subject = "Reset Password Confirmation";
                            emailMsg.Body = string.Format("Dear {0},<br /><br />Below is your log in information:<br />Username: <b>{1}</b><br />Password: <b>{2}</b><br /><br />This email is automatically generated by PELRIMEX. Please do not reply to this email.<br /><br />PELRIMEX Support", HttpUtility.HtmlEncode(model.OwnName), HttpUtility.HtmlEncode(model.UserName), HttpUtility.HtmlEncode(tempPassword));
                            // A sending failure reaches the catch below and stops the save.
                            if (!await emailService.SendEmailAsync(emailMsg))
                            {
                                throw new Exception("The reset password e-mail could not be sent.");
                            }
                            
                            getSecurityOptionModel = null;
                            tempPassword = null;
                            emailService = null;
                            emailMsg = null;
                        }

                        if (model.ApplyPasswordExpiration == true)
                        {
                            // True copies the requested PasswordEffectiveDays, and false stores
                            // -1, the value this code writes when expiration is turned off.
                            securityOption.PasswordEffectiveDays = model.PasswordEffectiveDays;
                        }
                        else if (model.ApplyPasswordExpiration == false)
                        {
                            securityOption.PasswordEffectiveDays = -1;
                        }

                        // Only the UTC calendar date is kept; DateTime.Date cuts the time to
                        // midnight.
                        securityOption.LastModifiedDate = DateTime.UtcNow.Date;

                        // These four fields are overwritten on every call, so a client must send
                        // their current values to keep them.
                        updatedObj.OwnName = model.OwnName;
                        updatedObj.Email = model.Email;
                        updatedObj.PhoneNumber = model.PhoneNumber;
                        updatedObj.TwoFactorEnabled = model.TwoFactorEnabled;

                        // This context loaded the user row, so it is already tracked. Marking it
                        // Modified makes SaveChanges write every column of the row, not only the
                        // ones changed here.
                        dbContext.tQQAspNetUsers.Attach(updatedObj);
                        dbContext.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                        // One SaveChanges stores the user, policy, role and database changes
                        // together and returns the count of affected rows. A count of zero answers
                        // false and writes no audit entry.
                        bool isSuccess = dbContext.SaveChanges() > 0;
                        if (isSuccess)
                        {
                            // The audit entry records the caller's id, the action name, a JSON
                            // object holding only UserName (shaped like {"UserName":"..."}) and
                            // the client's IP address.
                            await AuditLoggerService.LogAdminActionAsync(currentUser, "UpdateUser", JsonConvert.SerializeObject(new { model.UserName }), LicenseHelperWrapper.GetClientIPAddress());
                        }

                        return Ok<BooleanViewModel>(new BooleanViewModel(isSuccess));
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    // The MySQL branch repeats the SQL Server steps one for one against lowercase
                    // entity sets, so a change to one branch needs the same change in the other.
                    using (var dbContext = new MySQLEQQueryEntities())
                    {
                        var updatedObj = dbContext.tqqaspnetusers.Where(s => s.Id == targetUserId).FirstOrDefault<tqqaspnetuser>();
                        if (updatedObj == null)
                        {
                            throw new Exception(string.Format("{0} is not found.", "User"));
                        }
                        if (updatedObj.Email != model.Email)
                        {
                            var duplEmail = dbContext.tqqaspnetusers.Where(s => s.Email == model.Email && s.Id != model.Id).FirstOrDefault<tqqaspnetuser>();
                            if (duplEmail != null)
                            {
                                throw new Exception(string.Format("Email '{0}' is already taken.", model.Email));
                            }
                            duplEmail = null;
                        }

                        if (Constants.DefaultUser.Contains(updatedObj.UserName))
                        {
                            if (!string.IsNullOrEmpty(model.AdminPassword))
                            {
                                //set new password to default user
                                var adminPassword = model.AdminPassword;
                                // As in the SQL Server branch, the shared UserManager's validator
                                // is replaced for this user before AdminPassword is checked.
                                UserManager.PasswordValidator = SetNewPasswordValidator(updatedObj.Id);
                                IdentityResult result = await UserManager.PasswordValidator.ValidateAsync(adminPassword);
                                if (!result.Succeeded)
                                {
                                    return GetErrorValidatePasswordResult(result);
                                }
                                updatedObj.PasswordHash = UserManager.PasswordHasher.HashPassword(model.AdminPassword);
                                adminPassword = null;
                                result = null;
                            }
                        }

                        // This is the same lockout rule: clearing the flag is checked against the
                        // license's active-user limit.
                        if (updatedObj.LockoutEnabled == true && model.LockoutEnabled == false)
                        {
                            var cansetactive = LicenseHelper.IsExceedActiveUser();
                            if (cansetactive)
                            {
                                throw new Exception("Number of users is exceeded license limitation.");
                            }
                            updatedObj.LockoutEnabled = model.LockoutEnabled;
                        }
                        else
                        {
                            if (updatedObj.Id.Equals(currentUser) && model.LockoutEnabled == true)
                            {
                                throw new Exception("You cannot disable your current logged in user.");
                            }
                            updatedObj.LockoutEnabled = model.LockoutEnabled;
                        }

                        // A null list skips role changes, and an empty list removes every role,
                        // exactly as above.
                        if (model.RoleIds != null)
                        {
                            //Remove role not found
                            var existingRole = dbContext.tqqaspnetuserroles.Where(e => e.UserId == updatedObj.Id).Select(e => e.RoleId).ToList<string>();

                            foreach (var roleId in model.RoleIds)
                            {
                                if (!existingRole.Contains(roleId))
                                {
                                    // Ids with no template row are skipped silently, and the flags
                                    // of added roles come from the template.
                                    var roleTemplate = dbContext.tqqaspnetuserroletemplates.Where(e => e.RoleID == roleId).FirstOrDefault<tqqaspnetuserroletemplate>();
                                    if (roleTemplate != null)
                                    {
                                        var newrole = new tqqaspnetuserrole();
                                        newrole.RoleId = roleId;
                                        newrole.UserId = model.Id;

                                        newrole.UseQQ = roleTemplate.UseQQ;
                                        newrole.ManageQQ = roleTemplate.ManageQQ;
                                        newrole.ManageView = roleTemplate.ManageView;
                                        newrole.SettingsAdmin = roleTemplate.SettingsAdmin;
                                        newrole.SecurityAdmin = roleTemplate.SecurityAdmin;
                                        newrole.UpdateAppData = roleTemplate.UpdateAppData;
                                        newrole.ManageFunction = roleTemplate.ManageFunction;

                                        dbContext.tqqaspnetuserroles.Add(newrole);
                                        newrole = null;
                                    }
                                    roleTemplate = null;
                                }
                            }

                            var removerole = dbContext.tqqaspnetuserroles.Where(e => e.UserId == updatedObj.Id && !model.RoleIds.Contains(e.RoleId)).ToList();
                            dbContext.tqqaspnetuserroles.RemoveRange(removerole);
                            existingRole = null;
                            removerole = null;
                        }

                        if (model.DatabaseIds != null)
                        {
                            //Remove database not found
                            var existingDB = dbContext.tqquserdatabases.Where(e => e.UserId == updatedObj.Id).Select(e => e.DatabaseId).ToList<int>();

                            foreach (var dbId in model.DatabaseIds)
                            {
                                if (!existingDB.Contains(dbId))
                                {
                                    var newdb = new tqquserdatabase();
                                    newdb.UserId = updatedObj.Id;
                                    newdb.DatabaseId = dbId;

                                    dbContext.tqquserdatabases.Add(newdb);
                                    newdb = null;
                                }
                            }

                            // Removal again reads only stored rows and keeps every id present in
                            // DatabaseIds.
                            var removedb = dbContext.tqquserdatabases.Where(e => e.UserId == updatedObj.Id && !model.DatabaseIds.Contains(e.DatabaseId)).ToList();
                            dbContext.tqquserdatabases.RemoveRange(removedb);
                            existingDB = null;
                            removedb = null;
                        }

                        var securityOption = dbContext.tqqsecurityoptions.Where(e => e.AspNetUserId == updatedObj.Id).FirstOrDefault<tqqsecurityoption>();

                        if (securityOption == null)
                        {
                            throw new Exception(string.Format("{0} is not found.", "User Security Option"));
                        }

                        securityOption.RequiredLength = model.RequireLength;
                        securityOption.RequireDigit = model.RequireDigit;
                        securityOption.RequireLowerCase = model.RequireLowercase;
                        securityOption.RequireUpperCase = model.RequireUppercase;
                        securityOption.RequireNonLetterOrDigit = model.RequireNonLetterOrDigit;

                        securityOption.RequestChangePassword = model.ResetDefaultPassword;
                        if (model.ResetDefaultPassword == true)
                        {
                            var getSecurityOptionModel = AutoMapper.Mapper.Map<GetSecurityOptionViewModel>(securityOption);
                            // The temporary password follows the policy values assigned a few
                            // lines earlier in this request.
                            var tempPassword = GenerateRandomPassword(getSecurityOptionModel); ;
                            updatedObj.PasswordHash = UserManager.PasswordHasher.HashPassword(tempPassword);
                            updatedObj.DefaultPassword = true;

                            var emailService = new EmailService();
                            var emailMsg = new Microsoft.AspNet.Identity.IdentityMessage();
                            emailMsg.Destination = model.Email;
                            emailMsg.Subject = "Reset Password Confirmation";
                            emailMsg.Body = string.Format("Dear {0},<br /><br />Below is your log in information:<br />Username: <b>{1}</b><br />Password: <b>{2}</b><br /><br />This email is automatically generated by PELRIMEX. Please do not reply to this email.<br /><br />PELRIMEX Support", HttpUtility.HtmlEncode(model.OwnName), HttpUtility.HtmlEncode(model.UserName), HttpUtility.HtmlEncode(tempPassword));
                            if (!await emailService.SendEmailAsync(emailMsg))
                            {
                                throw new Exception("The reset password e-mail could not be sent.");
                            }
                            
                            getSecurityOptionModel = null;
                            tempPassword = null;
                            emailService = null;
                            emailMsg = null;
                        }

                        if (model.ApplyPasswordExpiration == true)
                        {
                            securityOption.PasswordEffectiveDays = model.PasswordEffectiveDays;
                        }
                        else if (model.ApplyPasswordExpiration == false)
                        {
                            // -1 is stored when expiration is turned off, matching the SQL Server
                            // branch.
                            securityOption.PasswordEffectiveDays = -1;
                        }

                        securityOption.LastModifiedDate = DateTime.UtcNow.Date;

                        updatedObj.OwnName = model.OwnName;
                        updatedObj.Email = model.Email;
                        updatedObj.PhoneNumber = model.PhoneNumber;
                        updatedObj.TwoFactorEnabled = model.TwoFactorEnabled;

                        dbContext.tqqaspnetusers.Attach(updatedObj);
                        dbContext.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                        // A zero count answers false without an audit entry, as in the SQL Server
                        // branch.
                        bool isSuccess = dbContext.SaveChanges() > 0;
                        if (isSuccess)
                        {
                            await AuditLoggerService.LogAdminActionAsync(currentUser, "UpdateUser", JsonConvert.SerializeObject(new { model.UserName }), LicenseHelperWrapper.GetClientIPAddress());
                        }

                        return Ok<BooleanViewModel>(new BooleanViewModel(isSuccess));
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    // PostgreSQL work is delegated, and UserManager is passed along so that method
                    // can validate and hash passwords. The returned object carries a
                    // PasswordResult and the BooleanViewModel to send back.
                    var result = await AccountPostgreSQL.UpdateUserPostgreSQL(model, currentUser, targetUserId, UserManager);
                    // A null PasswordResult means no password was validated. Only a non-null
                    // failed one produces the validation error response.
                    if (result.PasswordResult != null && !result.PasswordResult.Succeeded)
                    {
                        return GetErrorValidatePasswordResult(result.PasswordResult);
                    }

                    // On this path the audit entry is written whenever the call returns, without
                    // looking at result.Result.
                    await AuditLoggerService.LogAdminActionAsync(currentUser, "UpdateUser", JsonConvert.SerializeObject(new { model.UserName }), LicenseHelperWrapper.GetClientIPAddress());

                    return Ok<BooleanViewModel>(result.Result);
                }
                else
                {
                    // An unrecognised engine setting also answers 404, but here it is returned
                    // directly rather than going through the catch.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception ex)
            {
                // Utility.GetAllMessages gathers the exception's messages, with
                // "\r\nInnerException:" between levels, so nested causes appear in one text. The
                // original exception is attached to the 404 response, and HttpResponseException
                // carries that response out of the action.
                var innerException = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, innerException, ex));
            }
        }
    }
}
