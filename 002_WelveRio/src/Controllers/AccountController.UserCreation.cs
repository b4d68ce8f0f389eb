/*
 * Creates a user account through a POST endpoint, after checking that the caller holds the
 * security-admin role at use level and that the email and user name are free. For SQL Server and
 * MySQL it builds the user row and saves it once so Identity can stamp it. It then queues role
 * rows copied from role templates, a password-rule row, a hashed random password and database
 * assignments, and saves again. After that save it writes an audit entry and, unless the license
 * check flagged too many active users, emails a set-password link. PostgreSQL goes to a separate
 * helper, and every failure becomes a 404 carrying the flattened exception messages.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.Identity;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Providers;
using WelveRio.Models.ModelContexts.MySQLContext;
using System.Data.Entity.Validation;
using Portable.Licensing.Model;
using Quartz;
using Quartz.Impl;
using Quartz.Logging;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin.Security.OAuth;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        #region Public Methods

        // POST api/v1/Account/CreateUser
        [Route("CreateUser")]
        [HttpPost]
        public async Task<IHttpActionResult> CreateUser(CreateUserBindingModel model)
        {
            // Everything runs inside one try, so the deliberate throws below (missing role, taken
            // email or user name) end in the catch and reach the client as 404 responses with
            // their message text, not as 500s.
            try
            {
                // Binding-model validation fails before any role check or database work; the
                // response carries the per-field ModelState errors as a 400.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The caller's id comes from the identity on the current HTTP context, so this
                // needs an authenticated request; the new user's id is created separately further
                // down.
                var userId = HttpContext.Current.User.Identity.GetUserId();
                var roleName = Constants.PELRIMEXRole.SecurityAdmin;
                var permissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                // The action is allowed only when the caller has the security-admin role at use
                // permission level, as decided by Utility.VerifyUserRole.
                var verified = Utility.VerifyUserRole(userId, roleName, permissionLevel);
                if (!verified)
                {
                    // The role is shown through its enum description and the level through its
                    // enum name, so the client sees readable text in the 404 body.
                    var message = $"Requires role level '{Utility.GetEnumDescription(roleName)} - {permissionLevel.ToString()}' for this action.";
                    throw new Exception(message);
                }

                // Read once before any insert and used twice: it becomes the new user's
                // LockoutEnabled value, and when true the welcome email is not sent.
                var isLiceneceExceedActiveUser = LicenseHelper.IsExceedActiveUser();

                // Email is checked before user name, so a request that repeats both reports only
                // the email.
                var isEmailExisted = UserManager.FindByEmail(model.Email) != null;
                if (isEmailExisted)
                {
                    throw new Exception($"Email {model.Email} is already taken.");
                }
                var isUserNameExisted = UserManager.FindByName(model.UserName) != null;
                if (isUserNameExisted)
                {
                    throw new Exception($"Username {model.UserName} is already taken.");
                }

                // The database engine is chosen from a static setting; SQL Server and MySQL run
                // the same steps against differently named entity sets, and any other value ends
                // in the 404 at the bottom.
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    using (var dbContext = new SQLServerEQQueryEntities())
                    {
                        // Only ever holds the generated plain password long enough to hash it; it
                        // is never sent or returned, so the user gets in through the emailed reset
                        // link.
                        var newPassword = string.Empty;
                        // new IdentityUser().Id is used only for its generated GUID string, so the
                        // id format matches what ASP.NET Identity produces.
                        var user = new tQQAspNetUser()
                        {
                            Id = new IdentityUser().Id,
                            UserName = model.UserName,
                            Email = model.Email,
                            OwnName = model.OwnName,
                            PhoneNumber = model.PhoneNumber,
                            LockoutEnabled = isLiceneceExceedActiveUser,
                            DefaultPassword = true // read back through Identity (UpdateSecurityStamp) before the password is set: its flag cannot be null
                        };

                        dbContext.tQQAspNetUsers.Add(user);
                        // The first save is needed so the user row exists before UserManager looks
                        // it up by id to write a security stamp; if it wrote no rows, nothing else
                        // is queued.
                        var status = dbContext.SaveChanges() > 0;
                        if (status)
                        {
                            // Runs through the Identity store, not this dbContext, so it works on
                            // the row just committed above.
                            UserManager.UpdateSecurityStamp(user.Id);

                            // Role ID values will be retrieved from the Management UI
                            foreach (var roleId in model.RoleIds)
                            {
                                // Each requested role id is looked up in the role templates; ids
                                // with no template are skipped silently, and a null RoleIds list
                                // throws and ends as the 404 response.
                                var roleAdmin = dbContext.tQQAspNetUserRoleTemplates
                                                    .Where(e => e.RoleID == roleId)
                                                    .FirstOrDefault();
                                if (roleAdmin != null)
                                {
                                    // The new user-role row copies every permission flag from the
                                    // template, so later template edits do not change users
                                    // already created.
                                    var userRole = new tQQAspNetUserRole();
                                    userRole.RoleId = roleId;
                                    userRole.UserId = user.Id;
                                    userRole.UseQQ = roleAdmin.UseQQ;
                                    userRole.ManageQQ = roleAdmin.ManageQQ;
                                    userRole.ManageView = roleAdmin.ManageView;
                                    userRole.SettingsAdmin = roleAdmin.SettingsAdmin;
                                    userRole.SecurityAdmin = roleAdmin.SecurityAdmin;
                                    userRole.UpdateAppData = roleAdmin.UpdateAppData;
                                    userRole.ManageFunction = roleAdmin.ManageFunction;
                                    dbContext.tQQAspNetUserRoles.Add(userRole);
                                }
                            }
                            var securityOption = new tQQSecurityOption();
                            securityOption.AspNetUserId = user.Id;
                            securityOption.IsPasswordExpired = false;
                            // The password rules sent with the request are stored per user, and
                            // the same row is used right after to generate the initial password.
                            securityOption.RequiredLength = model.RequireLength;
                            securityOption.RequireDigit = model.RequireDigit;
                            securityOption.RequireLowerCase = model.RequireLowercase;
                            securityOption.RequireUpperCase = model.RequireUppercase;
                            securityOption.RequireNonLetterOrDigit = model.RequireNonLetterOrDigit;
                            securityOption.RequestChangePassword = true;
                            // All three dates use the UTC date with the time cut to midnight.
                            securityOption.CreatedDate = DateTime.UtcNow.Date;
                            securityOption.LastModifiedDate = DateTime.UtcNow.Date;
                            securityOption.PasswordCreatedDate = DateTime.UtcNow.Date;
                            if (model.ApplyPasswordExpiration)
                            {
                                securityOption.PasswordEffectiveDays = model.PasswordEffectiveDays;
                            }
                            else
                            {
                                // When expiration is not requested, -1 is stored in place of a day
                                // count and stands for "no expiration" here. For example,
                                // ApplyPasswordExpiration false with PasswordEffectiveDays 90
                                // still stores -1.
                                securityOption.PasswordEffectiveDays = -1;
                            }
                            dbContext.tQQSecurityOptions.Add(securityOption);

                            // The unsaved option row is mapped to the view model that
                            // GenerateRandomPassword takes, so the generated password is built
                            // from this user's own rules.
                            var securityModel = Mapper.Map<GetSecurityOptionViewModel>(securityOption);
                            newPassword = AccountController.GenerateRandomPassword(securityModel);
                            // Only the hash is kept on the tracked user entity; the second
                            // SaveChanges writes it together with the roles, options and database
                            // links.
                            user.PasswordHash = this.UserManager.PasswordHasher.HashPassword(newPassword);
                            user.DefaultPassword = true;

                            // One link row is queued for each database id in the request, in the
                            // order given.
                            foreach (var databaseId in model.DatabaseIds)
                            {
                                var userDb = new tQQUserDatabase();
                                userDb.UserId = user.Id;
                                userDb.DatabaseId = databaseId;
                                dbContext.tQQUserDatabases.Add(userDb);
                            }
                        }
                        // The second save commits every queued row in one call. When the first
                        // save wrote nothing, nothing was queued, so this returns 0: the audit and
                        // email steps are skipped and the mapped user is still returned.
                        bool result = dbContext.SaveChanges() > 0;
                        // Host and port of the current request, together with whether it came over
                        // HTTPS, decide the base address of the emailed link.
                        var authorityUrl = System.Web.HttpContext.Current.Request.Url.Authority;
                        var protocol = System.Web.HttpContext.Current.Request.IsSecureConnection;

                        if (result)
                        {
                            // The audit entry records the new user's id, the action name, a JSON
                            // object holding only the user name, and the client IP address.
                            await this.AuditLoggerService.LogAdminActionAsync(user.Id, "CreateUser", JsonConvert.SerializeObject(new { UserName = user.UserName }), this.LicenseHelperWrapper.GetClientIPAddress()).ConfigureAwait(false);

                            // Accounts created while the license check reported too many active
                            // users are created with lockout enabled and get no welcome email.
                            if (!isLiceneceExceedActiveUser)
                            {
                                // The reset token comes from the same UserManager whose token
                                // provider must later validate it on the set-password page.
                                string token = await this.UserManager.GeneratePasswordResetTokenAsync(user.Id).ConfigureAwait(false);

                                // The link carries the user id encrypted instead of in plain text;
                                // the set-password side must decrypt it with the same key.
                                var encryptedToken = SecureData.Encrypt(user.Id, "EMAIL_ENCRYPTION_KEY_PLACEHOLDER");

                                var apiLogin = protocol == false || authorityUrl.Contains("localhost") || authorityUrl.StartsWith("192.168.") ? "" : "s";

                                string url =
                                    $"http{apiLogin}://{authorityUrl}";

                                // Both query values are URL-encoded because the encrypted id and
                                // the Identity token can contain characters such as "+", "/" or
                                // "=".
                                string link = $"{url}/#!/setpassword?userId={HttpUtility.UrlEncode(encryptedToken)}&token={HttpUtility.UrlEncode(token)}";

                                var emailService = new EmailService();
                                // User-supplied names are HTML-encoded before being placed in the
                                // HTML body; the link itself is inserted as built.
                                var message = new IdentityMessage()
                                {
                                    Destination = model.Email,
                                    Subject = "Welcome to Quick Query Web App - Set Your Password",
                                    Body =
                                    $"Dear {HttpUtility.HtmlEncode(model.OwnName)}," +
                                    $"<br /><br />An account has been created for you in {"Quick Query Web App"}." +
                                    $"<br />Username: <b>{HttpUtility.HtmlEncode(model.UserName)}</b>" +
                                    $"<br /><br />Please click the link below to set your password. The link will expire after 24 hours." +
                                    $"<br /><a href='{link}'>Set Your Password</a>" +
                                    $"<br /><br />If the button does not work, copy and paste the following URL into your browser:" +
                                    $"<br />{link}" +
                                    $"<br /><br />This email is automatically generated by PELRIMEX. Please do not reply to this email." +
                                    $"<br /><br />PELRIMEX Support"

                                };
                                var sendEmailTask = emailService.SendEmailAsync(message);
                            }
                        }
                        // The response is mapped from the local user entity, including when the
                        // second save wrote nothing.
                        var viewModel = Mapper.Map<UserInfoCore>(user);

                        return Ok(viewModel);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    // Same steps as the SQL Server branch, using the MySQL context and its
                    // lowercase entity sets; changes to one branch need to be made to the other.
                    using (var dbContext = new MySQLEQQueryEntities())
                    {
                        var newPassword = string.Empty;
                        var tqqaspnetuser = new tqqaspnetuser()
                        {
                            Id = new IdentityUser().Id,
                            UserName = model.UserName,
                            Email = model.Email,
                            OwnName = model.OwnName,
                            PhoneNumber = model.PhoneNumber,
                            LockoutEnabled = isLiceneceExceedActiveUser,
                            DefaultPassword = true // read back through Identity (UpdateSecurityStamp) before the password is set: its flag cannot be null
                        };

                        dbContext.tqqaspnetusers.Add(tqqaspnetuser);
                        // As above, the first save makes the row visible to
                        // UserManager.UpdateSecurityStamp.
                        var status = dbContext.SaveChanges() > 0;
                        if (status)
                        {
                            UserManager.UpdateSecurityStamp(tqqaspnetuser.Id);

                            // Role ID values will be retrieved from the Management UI
                            foreach (var roleId in model.RoleIds)
                            {
                                // Role ids without a matching template row are skipped, as in the
                                // SQL Server branch.
                                var roleAdmin = dbContext.tqqaspnetuserroletemplates
                                                    .Where(e => e.RoleID == roleId)
                                                    .FirstOrDefault();
                                if (roleAdmin != null)
                                {
                                    var userRole = new tqqaspnetuserrole();
                                    userRole.RoleId = roleId;
                                    userRole.UserId = tqqaspnetuser.Id;
                                    userRole.UseQQ = roleAdmin.UseQQ;
                                    userRole.ManageQQ = roleAdmin.ManageQQ;
                                    userRole.ManageView = roleAdmin.ManageView;
                                    userRole.SettingsAdmin = roleAdmin.SettingsAdmin;
                                    userRole.SecurityAdmin = roleAdmin.SecurityAdmin;
                                    userRole.UpdateAppData = roleAdmin.UpdateAppData;
                                    userRole.ManageFunction = roleAdmin.ManageFunction;
                                    dbContext.tqqaspnetuserroles.Add(userRole);
                                }
                            }
                            var securityOption = new tqqsecurityoption();
                            securityOption.AspNetUserId = tqqaspnetuser.Id;
                            securityOption.IsPasswordExpired = false;
                            securityOption.RequiredLength = model.RequireLength;
                            securityOption.RequireDigit = model.RequireDigit;
                            securityOption.RequireLowerCase = model.RequireLowercase;
                            securityOption.RequireUpperCase = model.RequireUppercase;
                            securityOption.RequireNonLetterOrDigit = model.RequireNonLetterOrDigit;
                            securityOption.RequestChangePassword = true;
                            securityOption.CreatedDate = DateTime.UtcNow.Date;
                            securityOption.LastModifiedDate = DateTime.UtcNow.Date;
                            securityOption.PasswordCreatedDate = DateTime.UtcNow.Date;
                            if (model.ApplyPasswordExpiration)
                            {
                                securityOption.PasswordEffectiveDays = model.PasswordEffectiveDays;
                            }
                            else
                            {
                                // -1 stands for "no expiration" here, as in the SQL Server branch.
                                securityOption.PasswordEffectiveDays = -1;
                            }
                            dbContext.tqqsecurityoptions.Add(securityOption);

                            var securityModel = Mapper.Map<GetSecurityOptionViewModel>(securityOption);
                            newPassword = AccountController.GenerateRandomPassword(securityModel);
                            // The random password meets the stored rules, and only its hash is
                            // saved; the user sets a real password through the emailed link.
                            tqqaspnetuser.PasswordHash = this.UserManager.PasswordHasher.HashPassword(newPassword);
                            tqqaspnetuser.DefaultPassword = true;

                            foreach (var databaseId in model.DatabaseIds)
                            {
                                var userDb = new tqquserdatabase();
                                userDb.UserId = tqqaspnetuser.Id;
                                userDb.DatabaseId = databaseId;
                                dbContext.tqquserdatabases.Add(userDb);
                            }
                        }

                        // Commits roles, options, database links and the password hash together.
                        bool result = dbContext.SaveChanges() > 0;
                        var authorityUrl = System.Web.HttpContext.Current.Request.Url.Authority;
                        var protocol = System.Web.HttpContext.Current.Request.IsSecureConnection;

                        if (result)
                        {
                            await this.AuditLoggerService.LogAdminActionAsync(tqqaspnetuser.Id, "CreateUser", Newtonsoft.Json.JsonConvert.SerializeObject(new { UserName = tqqaspnetuser.UserName }), this.LicenseHelperWrapper.GetClientIPAddress()).ConfigureAwait(false);

                            if (!isLiceneceExceedActiveUser)
                            {
                                string token = await this.UserManager.GeneratePasswordResetTokenAsync(tqqaspnetuser.Id).ConfigureAwait(false);

                                var encryptedToken = SecureData.Encrypt(tqqaspnetuser.Id, "EMAIL_ENCRYPTION_KEY_PLACEHOLDER");

                                // Same scheme rule as above: https only for a secure request whose
                                // host is not localhost and not a 192.168. address.
                                var apiLogin = protocol == false || authorityUrl.Contains("localhost") || authorityUrl.StartsWith("192.168.") ? "" : "s";

                                string url =
                                    $"http{apiLogin}://{authorityUrl}";

                                string link = $"{url}/#!/setpassword?userId={HttpUtility.UrlEncode(encryptedToken)}&token={HttpUtility.UrlEncode(token)}";

                                var emailService = new EmailService();
                                var message = new IdentityMessage()
                                {
                                    Destination = model.Email,
                                    Subject = "Welcome to Quick Query Web App - Set Your Password",
                                    Body =
                                    $"Dear {HttpUtility.HtmlEncode(model.OwnName)}," +
                                    $"<br /><br />An account has been created for you in {"Quick Query Web App"}." +
                                    $"<br />Username: <b>{HttpUtility.HtmlEncode(model.UserName)}</b>" +
                                    $"<br /><br />Please click the link below to set your password. The link will expire after 24 hours." +
                                    $"<br /><a href='{link}'>Set Your Password</a>" +
                                    $"<br /><br />If the button does not work, copy and paste the following URL into your browser:" +
                                    $"<br />{link}" +
                                    $"<br /><br />This email is automatically generated by PELRIMEX. Please do not reply to this email." +
                                    $"<br /><br />PELRIMEX Support"

                                };
                                var sendEmailTask = emailService.SendEmailAsync(message);
                            }
                        }
                        // Returned even when the second save wrote no rows.
                        var viewModel = Mapper.Map<UserInfoCore>(tqqaspnetuser);

                        return Ok(viewModel);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    // PostgreSQL creation is delegated entirely. It gets the request, the
                    // UserManager and the license flag, so any matching behaviour depends on that
                    // helper.
                    UserInfoCore viewModel = await this.AccountPostgreSQL.CreateUserPostgreSQL(model, this.UserManager, isLiceneceExceedActiveUser);

                    return Ok(viewModel);
                }

                // Reached only when the configured database name matches none of the three engines
                // above.
                return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
            }
            catch (Exception ex)
            {
                // Joins the exception message with its inner exceptions' messages, separated by a
                // line break and "InnerException:", so nested database errors reach the client.
                var errorMessage = Utility.GetAllMessages(ex, "\r\nInnerException:");
                // Every failure, including validation of the caller's role and the duplicate
                // checks, is returned as 404 with the joined message and the exception attached.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage, ex));
            }
        }

        #endregion
    }
}
