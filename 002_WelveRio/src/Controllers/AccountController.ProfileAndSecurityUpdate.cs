/*
 * Lets a signed-in user edit their own profile, and lets a SecurityAdmin change another account's
 * security settings. Those settings cover role, lockout, password expiry, role templates, database
 * access and the user-detail row. Both actions branch on ConnectionSQLModel.DBSystem: SQL Server
 * and MySQL are handled here with near-identical Entity Framework code, while PostgreSQL work goes
 * to AccountPostgreSQL. Successful changes are recorded through AuditLoggerService with the client
 * IP from LicenseHelperWrapper. Once the Identity update succeeds, UpdateSecurityUser runs a fixed
 * series of steps, each with its own SaveChanges. An exception midway therefore leaves the earlier
 * steps committed.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Data.Entity.Infrastructure;
using System.Management;
using System.Web;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using WelveRio.Providers;
using WelveRio.Results;
using WelveRio.Models;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Helpers;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        /// <summary>
        /// Update the current user's profile information.
        /// </summary>
        /// <despription>Endpoint path: "/Account/UpdateMyUser"</despription>
        /// <returns>boolean. is success.</returns>
        [HttpPost]
        [Route("UpdateMyUser")]
        public async Task<IHttpActionResult> UpdateMyUser(UpdateMyUserBindingModel model)
        {
            // Binding errors return 400 before any database work.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The row to edit is chosen by the caller's own identity, never by a value in the
            // request body.
            var userId = HttpContext.Current.User.Identity.GetUserId();
            if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
            {
                using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
                {
                    // A missing user throws. This action has no try/catch, so the exception leaves
                    // the action unchanged.
                    var updatedObj = db.tQQAspNetUsers.Where(s => s.Id == userId).FirstOrDefault();
                    if (updatedObj == null)
                    {
                        throw new Exception(string.Format("{0} is not found.", "User"));
                    }

                    // uniqueness failed.
                    if (updatedObj.Email != model.Email &&
                        db.tQQAspNetUsers.Where(s => s.Email == model.Email && s.Id != userId).FirstOrDefault() != null)
                    {
                        // The uniqueness query runs only when the e-mail actually changes, and it
                        // excludes this user. Keeping the same e-mail skips the query. Choosing
                        // another account's e-mail throws here before any field is written.
                        throw new Exception(string.Format("Email '{0}' is already taken.", model.Email));
                    }

                    updatedObj.OwnName = model.OwnName;
                    updatedObj.Email = model.Email;
                    updatedObj.PhoneNumber = model.PhoneNumber;
                    // A null TwoFactorEnabled leaves the current setting alone, so a client can
                    // omit it to keep it as is.
                    if (model.TwoFactorEnabled != null)
                    {
                        updatedObj.TwoFactorEnabled = (bool)model.TwoFactorEnabled;
                    }

                    db.tQQAspNetUsers.Attach(updatedObj);
                    db.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;
                    // In Modified state EF sends an UPDATE for every column. The result is true
                    // when the database reports at least one affected row.
                    var result = db.SaveChanges() > 0;

                    // The audit entry is written only after a successful save. It logs UserName,
                    // which this action never changes, so after an e-mail edit the log still shows
                    // the old user name.
                    if (result)
                    {
                        // Log the action.
                        await AuditLoggerService.LogAdminActionAsync(updatedObj.Id, "UpdateMyUser",
                            JsonConvert.SerializeObject(new
                            {
                                UserName = updatedObj.UserName
                            }),
                            LicenseHelperWrapper.GetClientIPAddress());
                    }

                    // The response wraps the save result.
                    return Ok(new BooleanViewModel(result));
                }
            }
            else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
            {
                using (MySQLEQQueryEntities db = new MySQLEQQueryEntities())
                {
                    // MySQL mirror of the SQL Server profile update above. It has the same
                    // uniqueness rule and null handling for two-factor.
                    var updatedObj = db.tqqaspnetusers.Where(s => s.Id == userId).FirstOrDefault();
                    if (updatedObj == null)
                    {
                        throw new Exception(string.Format("{0} is not found.", "User"));
                    }

                    // uniqueness failed.
                    if (updatedObj.Email != model.Email &&
                        db.tqqaspnetusers.Where(s => s.Email == model.Email && s.Id != userId).FirstOrDefault() != null)
                    {
                        throw new Exception(string.Format("Email '{0}' is already taken.", model.Email));
                    }

                    updatedObj.OwnName = model.OwnName;
                    updatedObj.Email = model.Email;
                    updatedObj.PhoneNumber = model.PhoneNumber;
                    if (model.TwoFactorEnabled != null)
                    {
                        updatedObj.TwoFactorEnabled = (bool)model.TwoFactorEnabled;
                    }

                    db.tqqaspnetusers.Attach(updatedObj);
                    db.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;
                    // The same row-count rule decides success here.
                    var result = db.SaveChanges() > 0;

                    if (result)
                    {
                        // Log the action.
                        await AuditLoggerService.LogAdminActionAsync(updatedObj.Id, "UpdateMyUser",
                            JsonConvert.SerializeObject(new
                            {
                                UserName = updatedObj.UserName
                            }),
                            LicenseHelperWrapper.GetClientIPAddress());
                    }

                    return Ok(new BooleanViewModel(result));
                }
            }
            else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
            {
                // PostgreSQL does the whole update in AccountPostgreSQL. Its result is returned
                // without audit logging in this method.
                var rslt = await AccountPostgreSQL.UpdateMyUserPostgreSQL(model, userId);
                return Ok(rslt);
            }
            else
            {
                // Unknown engine: 404 with a fixed message.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
            }
        }

        /// <summary>
        /// Update the specified user's security options.
        /// </summary>
        /// <despription>Endpoint path: "/Account/UpdateSecurityUser"</despription>
        /// <returns>boolean. is success.</returns>
        [HttpPost]
        [Route("UpdateSecurityUser")]
        public async Task<IHttpActionResult> UpdateSecurityUser(UpdateSecurityUserBindingModel model)
        {
            // Binding errors return 400 before the role check.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Only callers holding SecurityAdmin at Use level may change an account's security options.
            var currentRoleCode = Constants.PELRIMEXRole.SecurityAdmin;
            var currentPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
            // Unlike ResetPasswordDefault, a missing role returns a 404 response directly rather
            // than throwing.
            if (!Utility.VerifyUserRole(this.User.Identity.GetUserId(), currentRoleCode, currentPermissionLevel))
            {
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(currentRoleCode), currentPermissionLevel.ToString())));
            }

            // The target account comes from model.Id, not from the caller. The role check above is
            // the only gate on which account may be changed.
            string targetUserId = model.Id;
            if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
            {
                using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
                {
                    // A missing target throws. No try/catch surrounds the SQL Server and MySQL
                    // branches.
                    var updatedObj = db.tQQAspNetUsers.Where(s => s.Id == targetUserId).FirstOrDefault();
                    if (updatedObj == null)
                    {
                        throw new Exception(string.Format("{0} is not found.", Constants.tableCaption.USER));
                    }

                    // The previous RoleId is kept so that the template row for the old role can be
                    // deleted after the role changes.
                    string oldRoleId = updatedObj.RoleId;
                    // These edits go onto the row tracked by this context. The Identity update
                    // below does not write them. The next db.SaveChanges does, and at least the
                    // user-detail save always runs when the update succeeds. If it fails, the
                    // context is disposed and the edits are lost.
                    updatedObj.RoleId = model.RoleId;
                    updatedObj.MaxFailedLoginCount = model.MaxFailedLoginCount;
                    updatedObj.LockOutType = model.LockOutType;
                    updatedObj.PasswordNeverExpires = model.PasswordNeverExpires;
                    // The user passed to Update is loaded again through the Identity manager, not
                    // through this context. Only its Succeeded flag gates every step that follows.
                    var result = UserManager.Update(UserManager.FindById(updatedObj.Id));
                    if (result.Succeeded)
                    {
                        // RoleId is a numeric string converted to the role enum. TranslateHelper
                        // then maps the role to its permission level, which drives both template
                        // handling and the database-list branch.
                        PELRIMEXRole role = (PELRIMEXRole)ConvertType.ToNumber(model.RoleId);
                        PELRIMEXPermissionLevel permission = TranslateHelper.GetRolePermission(role);

                        //save template.
                        if (model.ShouldSaveTemplate)
                        {
                            string templateName = model.TemplateName;
                            // A template is saved only if its name is unused in both template
                            // types.
                            bool nameCheck =
                                    TemplateHelper.GetTemplateByName(
                                        Constants.UserRoleTemplateType.APP_USER_ROLE_ENTRYMVC, templateName) == null &&
                                    TemplateHelper.GetTemplateByName(
                                        Constants.UserRoleTemplateType.APP_USER_ROLE_ACCESS_DATABASE, templateName) ==
                                    null;
                            // QUERYANDADMIN with CUSTOM permission skips role syncing here. That
                            // combination gets the per-database access list further down instead.
                            if (nameCheck && !(role == PELRIMEXRole.QUERYANDADMIN && permission == PELRIMEXPermissionLevel.CUSTOM))
                            {
                                //update role
                                var oldUserRoleList =
                                        db.tQQAspNetUserRoles.Where(s => s.UserId == targetUserId).ToList() ??
                                        new List<tQQAspNetUserRole>();
                                // The target set is every role template whose RolePermission text
                                // equals the permission's number. For example, a permission of 3
                                // selects every RoleId stored with RolePermission "3".
                                List<string> allRoleIdsNeedMatch = ModelEntities.RoleTemplates
                                    .Where(s => s.RolePermission == ((int)permission).ToString()).Select(s => s.RoleId).ToList();
                                foreach (string roleId in allRoleIdsNeedMatch)
                                {
                                    //role template
                                    tQQAspNetUserRoleTemplate currentTemp =
                                            db.tQQAspNetUserRoleTemplates.FirstOrDefault(s => s.RoleID == roleId);
                                    // add new template
                                    var newUserRoleTemplate = templateName;
                                    //if custom then save custom template else use default template
                                    if (permission == PELRIMEXPermissionLevel.CUSTOM)
                                    {
                                        // The menu captions are read from the database on each
                                        // loop pass and feed the default rights built below.
                                        List<PELRIMEXMenuCaptionInfo> mi = CustomizeMenuCaptionService.GetInstance().GetMenuCaptionInfosFromDB();
                                        // For CUSTOM, the template is one of three things. If
                                        // ModuleRightsItem is supplied, it is the JSON of that
                                        // list. Otherwise a roleId equal to the VIEWER,
                                        // CONTRIBUTOR, ADMINISTRATOR or SUPERADMIN number maps to
                                        // levels 1, 2, 3 or 4, so CONTRIBUTOR's number gives level
                                        // 2. Any other roleId stores the literal "custom".
                                        newUserRoleTemplate = model.ModuleRightsItem != null && model.ModuleRightsItem.Count != 0
                                            ? JsonConvert.SerializeObject(model.ModuleRightsItem)
                                            : (roleId == ((int)PELRIMEXPermissionLevel.VIEWER).ToString() || roleId == ((int)PELRIMEXPermissionLevel.CONTRIBUTOR).ToString() ||
                                               roleId == ((int)PELRIMEXPermissionLevel.ADMINISTRATOR).ToString() ||
                                               roleId == ((int)PELRIMEXPermissionLevel.SUPERADMIN).ToString())
                                                ? TemplateHelper.GetEQQueryWebPELRIMEXUserRight(mi,
                                                    roleId == ((int)PELRIMEXPermissionLevel.VIEWER).ToString()
                                                        ? 1
                                                        : roleId == ((int)PELRIMEXPermissionLevel.CONTRIBUTOR).ToString()
                                                            ? 2
                                                            : roleId == ((int)PELRIMEXPermissionLevel.ADMINISTRATOR).ToString()
                                                                ? 3
                                                                : 4)
                                                : "custom";
                                    }

                                    //save custom role
                                    if (currentTemp == null)
                                    {
                                        // No template row was found for this role, so a new one is
                                        // added for the target user carrying the chosen template
                                        // text.
                                        db.tQQAspNetUserRoleTemplates.Add(
                                            new tQQAspNetUserRoleTemplate
                                            {
                                                RoleId = roleId,
                                                UserId = targetUserId,
                                                Templates = newUserRoleTemplate
                                            });
                                    }
                                    else
                                    {
                                        // An existing template row has its text overwritten.
                                        // Marking it Modified writes every column.
                                        currentTemp.Templates = newUserRoleTemplate;
                                        db.tQQAspNetUserRoleTemplates.Attach(currentTemp);
                                        db.Entry(currentTemp).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    // A user-role link is added only when the user lacks it, so
                                    // repeated calls do not duplicate links.
                                    var oldUserRole = oldUserRoleList.FirstOrDefault(s => s.RoleId == roleId);
                                    if (oldUserRole == null)
                                    {
                                        db.tQQAspNetUserRoles.Add(
                                            new tQQAspNetUserRole { RoleId = roleId, UserId = targetUserId });
                                    }
                                }

                                // Inserts are saved before removals. This keeps additions even if
                                // a later delete fails.
                                db.SaveChanges();
                                // delete extra.
                                foreach (var oldUserRole in oldUserRoleList)
                                {
                                    // Links whose role is outside the target set are removed. With
                                    // old roles {A,B} and target {B,C}: C was added above, A is
                                    // deleted here, and B is kept.
                                    if (!allRoleIdsNeedMatch.Contains(oldUserRole.RoleId))
                                    {
                                        db.tQQAspNetUserRoles.Attach(oldUserRole);
                                        db.Entry(oldUserRole).State = System.Data.Entity.EntityState.Deleted;
                                    }
                                }

                                db.SaveChanges();
                            }
                        }

                        // when user role is changed then delete old template record.
                        if (oldRoleId != model.RoleId)
                        {
                            // The old RoleId is copied into a local for the filter below.
                            string oldRoleIdtmp = oldRoleId;
                            // AsEnumerable loads every template row and filters in memory. It
                            // deletes the row for this user and the previous role.
                            var temp = db.tQQAspNetUserRoleTemplates.AsEnumerable()
                                .Where(s => s.UserId == targetUserId && s.RoleId == oldRoleIdtmp).FirstOrDefault();
                            if (temp != null)
                            {
                                db.tQQAspNetUserRoleTemplates.Attach(temp);
                                db.Entry(temp).State = System.Data.Entity.EntityState.Deleted;
                                // The delete is saved at once, only when a matching row existed.
                                db.SaveChanges();
                            }
                        }
                        // Password and security-stamp handling happens only when e-mail
                        // verification is on in ConnectionSQLModel.
                        if (ConnectionSQLModel.UserEmailVirification)
                        {
                            // With never-expiring passwords, a generated password replaces the
                            // user's current one and is e-mailed. Otherwise only the security
                            // stamp is renewed.
                            if (updatedObj.PasswordNeverExpires == true)
                            {
                                // UserEmailPassword supplies two values. EncyptedUserEmailPassword
                                // is stored in the row, and UserEmailPWD becomes the login
                                // password and goes in the e-mail.
                                UserEmailPassword userEmailPassword = new UserEmailPassword();

                                db.tQQUserEmailPasswords.Add(new tQQUserEmailPassword
                                {
                                    UserId = targetUserId,
                                    Email = updatedObj.Email,
                                    xPassword = userEmailPassword.EncyptedUserEmailPassword,
                                });
                                // This row is committed before the password changes. It stays even
                                // if the Identity calls below do not succeed.
                                db.SaveChanges();

                                // The old password must be removed first, because Identity's
                                // AddPasswordAsync fails for a user who still has one.
                                await UserManager.RemovePasswordAsync(targetUserId);
                                await UserManager.AddPasswordAsync(targetUserId, userEmailPassword.UserEmailPWD);
                                // A new security stamp makes Identity treat cookies and tokens
                                // issued before this change as stale wherever stamp validation
                                // runs.
                                await this.UserManager.UpdateSecurityStampAsync(targetUserId);

                                EmailService EmailUtility = new EmailService();
                                IdentityMessage imsg = new IdentityMessage();

                                // The body holds the e-mail and the new password in plain text,
                                // and it goes to the user's own address.
                                imsg.Body = $@"Dear Colleague, Your e-mail is {updatedObj.Email} and your e-query password is {userEmailPassword.UserEmailPWD}";
                                imsg.Destination = updatedObj.Email;
                                imsg.Subject = "Your e-request account info.";
                                await EmailUtility.SendAsync(imsg);
                            }
                            else
                            {
                                // Without a generated password, only the stamp changes. The user
                                // keeps their password but is made to sign in again where stamps
                                // are checked.
                                await this.UserManager.UpdateSecurityStampAsync(targetUserId);
                            }
                        }
                        //update selected db.
                        if (role == PELRIMEXRole.QUERYANDADMIN && permission == PELRIMEXPermissionLevel.CUSTOM)
                        {
                            // The database access list is synced in two passes. Missing DB numbers
                            // are added, then rows not selected are deleted. With old {1,2} and
                            // selected {2,5}: 5 is added, 1 is deleted, 2 stays.
                            var oldList = db.tQQUserDatabases.Where(s => s.UserId == targetUserId).ToList();
                            foreach (int dbNum in model.SelectedDBNumbers)
                            {
                                var oldQueryOption = oldList.FirstOrDefault(s => s.DBNumber == dbNum);
                                if (oldQueryOption == null)
                                {
                                    db.tQQUserDatabases.Add(new tQQUserDatabase
                                    {
                                        DBNumber = dbNum,
                                        UserId = targetUserId
                                    });
                                }
                            }

                            // Additions are saved before the delete pass.
                            db.SaveChanges();
                            // delete extra.
                            foreach (var opt in oldList)
                            {
                                // Each existing row is checked against the submitted list. Any
                                // number not in it is removed.
                                if (!model.SelectedDBNumbers.Contains(opt.DBNumber))
                                {
                                    db.tQQUserDatabases.Attach(opt);
                                    db.Entry(opt).State = System.Data.Entity.EntityState.Deleted;
                                }
                            }

                            db.SaveChanges();
                        }

                        //add details into the UserDetail table form the user registrtion
                        tQQRoleTemplate tQQRoleTemplate =
                            TemplateHelper.GetRoleTemplateByRoleId(model.RoleId) ?? new tQQRoleTemplate();

                        // The detail flags copy the new role's template. With no template, a new
                        // entity gives each flag its default, and CommentsEnabled is always false.
                        WelveRio.Models.DataControllerModels.GetSecurityUserViewModel securityData = new WelveRio.Models.DataControllerModels.GetSecurityUserViewModel
                        {
                            ProjectNumberEnabled = tQQRoleTemplate.ProjectNumberEnabled,
                            ProjectNameEnabled = tQQRoleTemplate.ProjectNameEnabled,
                            JobNumberEnabled = tQQRoleTemplate.JobNumberEnabled,
                            UserGroupEnabled = tQQRoleTemplate.UserGroupEnabled,
                            SalesNumberEnabled = tQQRoleTemplate.SalesNumberEnabled,
                            CommentsEnabled = false,
                            CanHidePassword = tQQRoleTemplate.CanHidePassword,
                            WeeklyReportSettingEnabled = tQQRoleTemplate.WeeklyReportSettingEnabled,
                            GeneralReportSettingEnabled = tQQRoleTemplate.GeneralReportSettingEnabled,
                            AccessByDatabase = tQQRoleTemplate.AccessByDatabase
                        };
                        tQQUserDetail tQQUserDetail = new tQQUserDetail
                        {
                            UserId = updatedObj.Id,
                            ProjectNumberEnabled = securityData.ProjectNumberEnabled,
                            ProjectNameEnabled = securityData.ProjectNameEnabled,
                            JobNumberEnabled = securityData.JobNumberEnabled,
                            UserGroupEnabled = securityData.UserGroupEnabled,
                            SalesNumberEnabled = securityData.SalesNumberEnabled,
                            CommentsEnabled = securityData.CommentsEnabled,
                            CanHidePassword = securityData.CanHidePassword,
                            OwnName = updatedObj.OwnName,
                            WeeklyReportSettingEnabled = securityData.WeeklyReportSettingEnabled,
                            GeneralReportSettingEnabled = securityData.GeneralReportSettingEnabled,
                            AccessByDatabase = securityData.AccessByDatabase? true: false,
                            Disabled = false
                        };
                        if (db.tQQUserDetails.Find(tQQUserDetail.UserId) == null) db.tQQUserDetails.Add(tQQUserDetail); //add (once: the row is keyed by the user)

                        // This save writes the user-detail insert and any user-row edits from
                        // above that are not yet saved.
                        db.SaveChanges();

                        // The client IP is read once and attached to the audit record.
                        string ipAddress = LicenseHelperWrapper.GetClientIPAddress();
                        // The audit entry names the target by Id and UserName. The acting
                        // administrator is not passed here.
                        if (result.Succeeded)
                        {
                            // Log the action.
                            await AuditLoggerService.LogAdminActionAsync(updatedObj.Id, AuditLogConstants.AdminAction.UPDATE_SECURITY_USER,
                                JsonConvert.SerializeObject(new
                                {
                                    UserName = updatedObj.UserName
                                }),
                                ipAddress);
                        }
                    }

                    // When the Identity update failed, this answers false and none of the edits
                    // above are saved.
                    return Ok(new BooleanViewModel(result.Succeeded));
                }
            }
            else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
            {
                // MySQL mirror of the SQL Server branch. It differs in its lower-case table sets,
                // its e-mail password table, its e-mail body, and the extra template fields copied
                // into the user detail.
                using (MySQLEQQueryEntities db = new MySQLEQQueryEntities())
                {
                    var updatedObj = db.tqqaspnetusers.Where(s => s.Id == targetUserId).FirstOrDefault();
                    if (updatedObj == null)
                    {
                        throw new Exception(string.Format("{0} is not found.", Constants.tableCaption.USER));
                    }

                    string oldRoleId = updatedObj.RoleId;
                    updatedObj.RoleId = model.RoleId;
                    updatedObj.MaxFailedLoginCount = model.MaxFailedLoginCount;
                    updatedObj.LockOutType = model.LockOutType;
                    updatedObj.PasswordNeverExpires = model.PasswordNeverExpires;
                    // As in the SQL Server branch, only this result gates the steps below. The
                    // edits above reach the database with the next SaveChanges.
                    var result = UserManager.Update(UserManager.FindById(updatedObj.Id));
                    if (result.Succeeded)
                    {
                        PELRIMEXRole role = (PELRIMEXRole)ConvertType.ToNumber(model.RoleId);
                        PELRIMEXPermissionLevel permission = TranslateHelper.GetRolePermission(role);

                        //save template.
                        if (model.ShouldSaveTemplate)
                        {
                            string templateName = model.TemplateName;
                            bool nameCheck =
                                    TemplateHelper.GetTemplateByName(
                                        Constants.UserRoleTemplateType.APP_USER_ROLE_ENTRYMVC, templateName) == null &&
                                    TemplateHelper.GetTemplateByName(
                                        Constants.UserRoleTemplateType.APP_USER_ROLE_ACCESS_DATABASE, templateName) ==
                                    null;
                            if (nameCheck && !(role == PELRIMEXRole.QUERYANDADMIN && permission == PELRIMEXPermissionLevel.CUSTOM))
                            {
                                //update role
                                var oldUserRoleList =
                                        db.tqqaspnetuserroles.Where(s => s.UserId == targetUserId).ToList() ??
                                        new List<tqqaspnetuserrole>();
                                // The target role set is chosen by permission number, the same as
                                // in the SQL Server branch.
                                List<string> allRoleIdsNeedMatch = ModelEntities.RoleTemplates
                                    .Where(s => s.RolePermission == ((int)permission).ToString()).Select(s => s.RoleId).ToList();
                                foreach (string roleId in allRoleIdsNeedMatch)
                                {
                                    //role template
                                    tqqaspnetuserroletemplate currentTemp =
                                            db.tqqaspnetuserroletemplates.FirstOrDefault(s => s.RoleID == roleId);
                                    // add new template
                                    var newUserRoleTemplate = templateName;
                                    //if custom then save custom template else use default template
                                    if (permission == PELRIMEXPermissionLevel.CUSTOM)
                                    {
                                        List<PELRIMEXMenuCaptionInfo> mi = CustomizeMenuCaptionService.GetInstance().GetMenuCaptionInfosFromDB();
                                        // The template text is chosen the same way as in the SQL
                                        // Server branch: JSON of ModuleRightsItem, level 1 to 4
                                        // rights, or "custom".
                                        newUserRoleTemplate = model.ModuleRightsItem != null && model.ModuleRightsItem.Count != 0
                                            ? JsonConvert.SerializeObject(model.ModuleRightsItem)
                                            : (roleId == ((int)PELRIMEXPermissionLevel.VIEWER).ToString() || roleId == ((int)PELRIMEXPermissionLevel.CONTRIBUTOR).ToString() ||
                                               roleId == ((int)PELRIMEXPermissionLevel.ADMINISTRATOR).ToString() ||
                                               roleId == ((int)PELRIMEXPermissionLevel.SUPERADMIN).ToString())
                                                ? TemplateHelper.GetEQQueryWebPELRIMEXUserRight(mi,
                                                    roleId == ((int)PELRIMEXPermissionLevel.VIEWER).ToString()
                                                        ? 1
                                                        : roleId == ((int)PELRIMEXPermissionLevel.CONTRIBUTOR).ToString()
                                                            ? 2
                                                            : roleId == ((int)PELRIMEXPermissionLevel.ADMINISTRATOR).ToString()
                                                                ? 3
                                                                : 4)
                                                : "custom";
                                    }

                                    //save custom role
                                    if (currentTemp == null)
                                    {
                                        db.tqqaspnetuserroletemplates.Add(
                                            new tqqaspnetuserroletemplate
                                            {
                                                RoleId = roleId,
                                                UserId = targetUserId,
                                                Templates = newUserRoleTemplate
                                            });
                                    }
                                    else
                                    {
                                        currentTemp.Templates = newUserRoleTemplate;
                                        db.tqqaspnetuserroletemplates.Attach(currentTemp);
                                        db.Entry(currentTemp).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    var oldUserRole = oldUserRoleList.FirstOrDefault(s => s.RoleId == roleId);
                                    if (oldUserRole == null)
                                    {
                                        db.tqqaspnetuserroles.Add(
                                            new tqqaspnetuserrole { RoleId = roleId, UserId = targetUserId });
                                    }
                                }

                                // Additions are saved before the delete pass, as above.
                                db.SaveChanges();
                                // delete extra.
                                foreach (var oldUserRole in oldUserRoleList)
                                {
                                    if (!allRoleIdsNeedMatch.Contains(oldUserRole.RoleId))
                                    {
                                        db.tqqaspnetuserroles.Attach(oldUserRole);
                                        db.Entry(oldUserRole).State = System.Data.Entity.EntityState.Deleted;
                                    }
                                }

                                db.SaveChanges();
                            }
                        }

                        // when user role is changed then delete old template record.
                        if (oldRoleId != model.RoleId)
                        {
                            string oldRoleIdtmp = oldRoleId;
                            var temp = db.tqqaspnetuserroletemplates.AsEnumerable()
                                .Where(s => s.UserId == targetUserId && s.RoleId == oldRoleIdtmp).FirstOrDefault();
                            if (temp != null)
                            {
                                db.tqqaspnetuserroletemplates.Attach(temp);
                                db.Entry(temp).State = System.Data.Entity.EntityState.Deleted;
                                db.SaveChanges();
                            }
                        }
                        if (ConnectionSQLModel.UserEmailVirification)
                        {
                            if (updatedObj.PasswordNeverExpires == true)
                            {
                                UserEmailPassword userEmailPassword = new UserEmailPassword();

                                db.tqqaspnetuserroleemailpasswords.Add(new tqqaspnetuserroleemailpassword
                                {
                                    UserId = targetUserId,
                                    Email = updatedObj.Email,
                                    xPassword = userEmailPassword.EncyptedUserEmailPassword
                                });
                                // The row is committed before the password is replaced.
                                db.SaveChanges();

                                await UserManager.RemovePasswordAsync(targetUserId);
                                await UserManager.AddPasswordAsync(targetUserId, userEmailPassword.UserEmailPWD);
                                await this.UserManager.UpdateSecurityStampAsync(targetUserId);

                                EmailService EmailUtility = new EmailService();
                                IdentityMessage imsg = new IdentityMessage();
                                // The body is built by concatenation, and no spaces are added
                                // around the e-mail, so the words run together.
                                imsg.Body = "Your e-query email is" + updatedObj.Email +
                                            "and your e-query password is: " + userEmailPassword.UserEmailPWD;
                                imsg.Destination = updatedObj.Email;
                                imsg.Subject = "Your e-request account info.";
                                await EmailUtility.SendAsync(imsg);
                            }
                            else
                            {
                                await this.UserManager.UpdateSecurityStampAsync(targetUserId);
                            }
                        }

                        //update selected db.
                        if (role == PELRIMEXRole.QUERYANDADMIN && permission == PELRIMEXPermissionLevel.CUSTOM)
                        {
                            // Database access sync: add the missing numbers, then delete the ones
                            // not selected.
                            var oldList = db.tqquserdatabases.Where(s => s.UserId == targetUserId).ToList();
                            foreach (int dbNum in model.SelectedDBNumbers)
                            {
                                var oldQueryOption = oldList.FirstOrDefault(s => s.DBNumber == dbNum);
                                if (oldQueryOption == null)
                                {
                                    db.tqquserdatabases.Add(new tqquserdatabase
                                    {
                                        DBNumber = dbNum,
                                        UserId = targetUserId
                                    });
                                }
                            }

                            db.SaveChanges();
                            // delete extra.
                            foreach (var opt in oldList)
                            {
                                if (!model.SelectedDBNumbers.Contains(opt.DBNumber))
                                {
                                    db.tqquserdatabases.Attach(opt);
                                    db.Entry(opt).State = System.Data.Entity.EntityState.Deleted;
                                }
                            }

                            db.SaveChanges();
                        }

                        //add details into the UserDetail table form the user registrtion
                        tqqroletemplate tQQRoleTemplate =
                            TemplateHelper.GetRoleTemplateByRoleId(model.RoleId) ?? new tqqroletemplate();

                        WelveRio.Models.DataControllerModels.GetSecurityUserViewModel securityData = new WelveRio.Models.DataControllerModels.GetSecurityUserViewModel
                        {
                            ProjectNumberEnabled = tQQRoleTemplate.ProjectNumberEnabled,
                            ProjectNameEnabled = tQQRoleTemplate.ProjectNameEnabled,
                            JobNumberEnabled = tQQRoleTemplate.JobNumberEnabled,
                            UserGroupEnabled = tQQRoleTemplate.UserGroupEnabled,
                            SalesNumberEnabled = tQQRoleTemplate.SalesNumberEnabled,
                            CommentsEnabled = false,
                            CanHidePassword = tQQRoleTemplate.CanHidePassword,
                            WeeklyReportSettingEnabled = tQQRoleTemplate.WeeklyReportSettingEnabled,
                            GeneralReportSettingEnabled = tQQRoleTemplate.GeneralReportSettingEnabled,
                            AccessByDatabase = tQQRoleTemplate.AccessByDatabase
                        };
                        // Here the detail also copies DisabledReason and ListCaptionRightItem from
                        // the template. Disabled is true only when the template's value is true,
                        // so null or false gives false.
                        tqquserdetail tQQUserDetail = new tqquserdetail
                        {
                            UserId = updatedObj.Id,
                            ProjectNumberEnabled = securityData.ProjectNumberEnabled,
                            ProjectNameEnabled = securityData.ProjectNameEnabled,
                            JobNumberEnabled = securityData.JobNumberEnabled,
                            UserGroupEnabled = securityData.UserGroupEnabled,
                            SalesNumberEnabled = securityData.SalesNumberEnabled,
                            CommentsEnabled = securityData.CommentsEnabled,
                            CanHidePassword = securityData.CanHidePassword,
                            OwnName = updatedObj.OwnName,
                            WeeklyReportSettingEnabled = securityData.WeeklyReportSettingEnabled,
                            GeneralReportSettingEnabled = securityData.GeneralReportSettingEnabled,
                            AccessByDatabase = securityData.AccessByDatabase,
                            Disabled = tQQRoleTemplate.Disabled == true ? true : false,
                            DisabledReason = tQQRoleTemplate.DisabledReason,
                            ListCaptionRightItem = tQQRoleTemplate.ListCaptionRightItem
                        };
                        if (db.tqquserdetails.Find(tQQUserDetail.UserId) == null) db.tqquserdetails.Add(tQQUserDetail); //add (once: the row is keyed by the user)

                        // This save also writes any user-row edits not yet saved.
                        db.SaveChanges();

                        string ipAddress = LicenseHelperWrapper.GetClientIPAddress();
                        if (result.Succeeded)
                        {
                            // Log the action.
                            await AuditLoggerService.LogAdminActionAsync(updatedObj.Id, AuditLogConstants.AdminAction.UPDATE_SECURITY_USER,
                                JsonConvert.SerializeObject(new
                                {
                                    UserName = updatedObj.UserName
                                }),
                                ipAddress);
                        }
                    }

                    // When the Identity update failed, this answers false and none of the edits
                    // are saved.
                    return Ok(new BooleanViewModel(result.Succeeded));
                }
            }
            else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
            {
                // Result, exception and log name are declared outside the try, so the response can
                // be built after the catch in either case.
                WelveRio.Helpers.UpdateUserPostgreSQLResult result = null;
                Exception exception = null;
                string logUserName = "";
                try
                {
                    WelveRio.Models.ModelContexts.PostgreSQLContext.tQQAspNetUser updatedObj = null;
                    List<string> userRoleIds = null;
                    // The reads run inside the scope that DoInScope provides. The context is
                    // disposed before the update call, so updatedObj is passed on detached.
                    PostgreConnectionScope.DoInScope(() =>
                    {
                        using (var db = new WelveRio.Models.ModelContexts.PostgreSQLContext.PostgreSQLEQQueryEntities())
                        {
                            updatedObj = db.tQQAspNetUsers.Where(s => s.Id == targetUserId).FirstOrDefault();
                            userRoleIds = db.tQQAspNetUserRoles.Where(s => s.UserId == targetUserId).Select(s => s.RoleId).ToList();
                        }
                    });

                    bool paramPasswordNeverExpires = model.PasswordNeverExpires;

                    // This is the highest RolePermission among the user's current roles. Max
                    // compares strings, and it returns null when the user has no roles.
                    string rolePermission = ModelEntities.RoleTemplates.Where(s => userRoleIds.Contains(s.RoleId))
                        .Select(s => s.RolePermission).Max();
                    if (paramPasswordNeverExpires == true)
                    {
                        // Administrators and superadmins cannot get never-expiring passwords, so a
                        // requested true becomes false. The non-short-circuit | gives the same
                        // result as || here.
                        if (rolePermission == ((int)PELRIMEXPermissionLevel.SUPERADMIN).ToString() |
                            rolePermission == ((int)PELRIMEXPermissionLevel.ADMINISTRATOR).ToString())
                        {
                            paramPasswordNeverExpires = false;
                        }
                    }

                    // The helper does the actual update with the adjusted expiry flag and reports
                    // success and a message.
                    result =
                        await AccountPostgreSQL.UpdateSecurityUserPostgreSQL(updatedObj, model, targetUserId,
                            paramPasswordNeverExpires);
                    // OwnName is used as the audit name. It also serves as the subject argument,
                    // where the other branches pass the user Id.
                    logUserName = updatedObj.OwnName;
                }
                catch (Exception e)
                {
                    // Every failure in this block, including a missing user, is logged and kept so
                    // it can be reported below as a 404.
                    Log4NetLogger.Error(e.Message, e);
                    exception = e;
                }

                // Success needs three things: no exception, a result, and IsSuccess true.
                if (exception == null && result != null && result.IsSuccess)
                {
                    // Log the action.
                    await AuditLoggerService.LogAdminActionAsync(logUserName, AuditLogConstants.AdminAction.UPDATE_SECURITY_USER,
                        JsonConvert.SerializeObject(new
                        {
                            UserName = logUserName
                        }),
                        LicenseHelperWrapper.GetClientIPAddress());
                    return Ok(new BooleanViewModel(true));
                }
                else
                {
                    // The error text is the exception message if there is one, otherwise the
                    // helper's message, otherwise null.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound,
                        exception != null ? exception.Message : result != null ? result.Message : null));
                }
            }
            else
            {
                // Unknown engine: 404 after the role check has passed, with nothing changed.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
            }
        }
    }
}
