/*
 * Activates an account from an e-mailed link, creates a user, and resets another user's password
 * to a stored default. All three actions use ASP.NET Identity's UserManager to create users and
 * change passwords. ActivateAccount and ResetPasswordDefault then pick an Entity Framework context
 * by ConnectionSQLModel.DBSystem: SQL Server, MySQL or PostgreSQL. The SQL Server and MySQL
 * branches run the same steps on differently cased table sets. ResetPasswordDefault hands its
 * PostgreSQL case to AccountPostgreSQL. Exceptions are caught at the end of each action and
 * rethrown as HttpResponseException with status 404.
 */
using WelveRio.Helpers;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        // POST api/v1/Account/ActivateAccount
        [AllowAnonymous]
        [Route("ActivateAccount")]
        public async Task<IHttpActionResult> ActivateAccount(ActivateAccountBindingModel model)
        {
            // Everything below runs inside this try, including decryption, the Identity calls and
            // the database writes. Any exception becomes a 404 whose text holds every nested
            // message.
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The user id comes encrypted from the activation link and is decrypted with a
                // fixed key. An id that fails to decrypt throws into the catch below. One that
                // decrypts to an unknown user gets the 400 just after.
                var decryptedUserId = SecureData.Decrypt(model.UserId, "EMAIL_ENCRYPTION_KEY_PLACEHOLDER");
                var user = await this.UserManager.FindByIdAsync(decryptedUserId);
                if (user == null)
                {
                    return BadRequest("Invalid activation link.");
                }

                // This validator replaces the manager's password rules for the rest of this
                // UserManager's use, and it must be set before the reset so the new password is
                // checked against it.
                this.UserManager.PasswordValidator = this.SetNewPasswordValidator(decryptedUserId);
                // ResetPasswordAsync checks the reset token and sets the new password in one call.
                // If it fails, the method returns before any flag below changes, so a failed
                // activation leaves the account as it was.
                var passwordChangeResult = await this.UserManager.ResetPasswordAsync(decryptedUserId, model.Token, model.NewPassword);
                if (!passwordChangeResult.Succeeded)
                {
                    // Identity errors are joined with a comma. For example, errors "A" and "B"
                    // give "Reset password failed. A, B".
                    return BadRequest(string.Format("Reset password failed. {0}", string.Join(", ", passwordChangeResult.Errors)));
                }

                // Each branch makes the same changes and differs only in context type and table
                // property names. The password has already changed at this point, so a later
                // failure does not undo it.
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        // Activation clears the default-password flag and marks the e-mail
                        // confirmed in one step. A missing row is skipped silently.
                        var accountUser = context.tQQAspNetUsers.Where(a => a.Id == decryptedUserId).FirstOrDefault();
                        if (accountUser != null)
                        {
                            accountUser.DefaultPassword = false;
                            accountUser.EmailConfirmed = true;
                            // The row is already tracked by this query, so Attach does nothing
                            // more here. Setting Modified makes EF write every column.
                            context.tQQAspNetUsers.Attach(accountUser);
                            context.Entry(accountUser).State = EntityState.Modified;
                        }

                        var accountSecurity = context.tQQSecurityOptions.Where(e => e.AspNetUserId == decryptedUserId).FirstOrDefault();
                        if (accountSecurity != null)
                        {
                            // Only the UTC date is stored. An activation at 23:30 UTC records that
                            // day, and password age counts from it.
                            accountSecurity.PasswordCreatedDate = DateTime.UtcNow.Date;
                            accountSecurity.LastModifiedDate = DateTime.UtcNow.Date;
                            accountSecurity.RequestChangePassword = false;

                            var passwordEffectiveDays = accountSecurity.PasswordEffectiveDays;
                            // A stored lifetime of zero counts as unset and is replaced by the
                            // default below. Any nonzero value is kept.
                            if (passwordEffectiveDays == 0)
                                accountSecurity.PasswordEffectiveDays = 90; //ตั้งค่าให้ default 90 วัน

                            context.tQQSecurityOptions.Attach(accountSecurity);
                            context.Entry(accountSecurity).State = EntityState.Modified;
                        }

                        // One SaveChanges writes both rows together. If either row was missing,
                        // only the other is saved, and the action still returns true.
                        context.SaveChanges();
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                    {
                        // MySQL mirror of the SQL Server steps above, using lower-case table sets.
                        var accountUser = context.tqqaspnetusers.Where(a => a.Id == decryptedUserId).FirstOrDefault();
                        if (accountUser != null)
                        {
                            accountUser.DefaultPassword = false;
                            accountUser.EmailConfirmed = true;
                            context.tqqaspnetusers.Attach(accountUser);
                            context.Entry(accountUser).State = EntityState.Modified;
                        }

                        var accountSecurity = context.tqqsecurityoptions.Where(e => e.AspNetUserId == decryptedUserId).FirstOrDefault();
                        if (accountSecurity != null)
                        {
                            accountSecurity.PasswordCreatedDate = DateTime.UtcNow.Date;
                            accountSecurity.LastModifiedDate = DateTime.UtcNow.Date;
                            accountSecurity.RequestChangePassword = false;

                            var passwordEffectiveDays = accountSecurity.PasswordEffectiveDays;
                            if (passwordEffectiveDays == 0)
                                accountSecurity.PasswordEffectiveDays = 90; //ตั้งค่าให้ default 90 วัน

                            context.tqqsecurityoptions.Attach(accountSecurity);
                            context.Entry(accountSecurity).State = EntityState.Modified;
                        }

                        // As in the SQL Server branch, both edits are written in one call.
                        context.SaveChanges();
                    }
                    
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    // This context tracks what it loads, so setting Modified is enough without
                    // Attach.
                    using (var context = new WelveRio.Models.ModelContexts.PostgreSQLContext.PostgreSQLEQQueryEntities())
                    {
                        var accountUser = context.tQQAspNetUsers.Where(a => a.Id == decryptedUserId).FirstOrDefault();
                        if (accountUser != null)
                        {
                            accountUser.DefaultPassword = false;
                            accountUser.EmailConfirmed = true;
                            context.Entry(accountUser).State = EntityState.Modified;
                        }

                        var accountSecurity = context.tQQSecurityOptions.Where(e => e.AspNetUserId == decryptedUserId).FirstOrDefault();
                        if (accountSecurity != null)
                        {
                            accountSecurity.PasswordCreatedDate = DateTime.UtcNow.Date;
                            accountSecurity.LastModifiedDate = DateTime.UtcNow.Date;
                            accountSecurity.RequestChangePassword = false;
                            if (accountSecurity.PasswordEffectiveDays == 0)
                                accountSecurity.PasswordEffectiveDays = 90;
                            context.Entry(accountSecurity).State = EntityState.Modified;
                        }

                        context.SaveChanges();
                    }
                }
                else
                {
                    // An unknown engine gets a 404 even though the password reset above has
                    // already succeeded.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }

                // The body is a BooleanViewModel wrapping true. A 200 response here means both the
                // password and the flags were handled.
                return Ok(new BooleanViewModel(true));
            }
            catch (Exception e)
            {
                // GetAllMessages walks the inner exceptions and separates them with a newline plus
                // "InnerException:".
                string errorMsg = Utility.GetAllMessages(e, System.Environment.NewLine + "InnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMsg, e));
            }
        }

        // POST api/v1/Account/CreateFactoryUser
        [System.Web.Http.Authorize]
        [System.Web.Http.HttpPost]
        [Route("CreateFactoryUser")]
        public async Task<IHttpActionResult> CreateFactoryUser(RegisterBindingModel model)
        {
            try
            {
                // The two passwords are compared here by hand because this action never checks
                // ModelState. A mismatch returns 400 before any user is created.
                if (model.Password != model.ConfirmPassword)
                {
                    return BadRequest("The new password and confirmation password do not match.");
                }

                var currentUserId = HttpContext.Current.User.Identity.GetUserId();

                //สร้าง AspNetUser
                #region ##AspNetUsers.Create##
                //RegisterBindingModel → AspNetUser
                var user = new AspNetUser()
                {
                    UserName = model.Email,
                    Email = model.Email,
                    OwnName = model.OwnName,
                    PhoneNumber = model.PhoneNumber
                };

                // CreateAsync runs the manager's user and password validators and stores the
                // hashed password. On success user.Id is filled in on this object, and the
                // response returns it.
                var result = await UserManager.CreateAsync(user, model.Password);
                if (result.Succeeded)
                {
                    var data = new RegisterViewModel()
                    { Id = user.Id };
                    return Ok(data);
                }
                else
                {
                    // Failed Identity results, such as a taken user name or a weak password, go to
                    // ShowErrorResult to build the response.
                    return ShowErrorResult(result);
                }

                #endregion
            }
            catch (Exception e)
            {
                // Only the top-level message is returned here. The other actions join inner
                // exception messages as well.
                string errorMsg = e.Message;
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMsg, e));
            }
        }

        // POST api/v1/Account/ResetPasswordDefault
        [System.Web.Http.Authorize]
        [System.Web.Http.HttpPost]
        [Route("ResetPasswordDefault")]
        public async Task<IHttpActionResult> ResetPasswordDefault(ResetPasswordDefaultBindingModel model)
        {
            try
            {
                //ถ้า error จะ response กลับเป็น Status 400
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Only callers holding SecurityAdmin at Use level may reset another account's password.
                var currentRoleCode = Constants.PELRIMEXRole.SecurityAdmin;
                // This check throws instead of returning. A caller without the role therefore gets
                // a 404 through the catch, carrying the "Requires role level" text.
                var currentPermissionLevel = Constants.PELRIMEXPermissionLevel.Use;
                if (!Utility.VerifyUserRole(HttpContext.Current.User.Identity.GetUserId(), currentRoleCode, currentPermissionLevel))
                {
                    throw new Exception(string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(currentRoleCode), currentPermissionLevel.ToString()));
                }

                // An unknown UserId throws. The catch turns that into a 404 with the "User is not
                // found." message.
                var user = UserManager.FindById(model.UserId);
                if (user == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "User"));
                }
                // The token is made on the server for the target user, so an administrator can
                // reset the password without any link from that user.
                string token = await UserManager.GeneratePasswordResetTokenAsync(model.UserId);

                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        // The default comes from the first row of the settings table. If the table
                        // is empty, the built-in literal is used instead.
                        var defaultPasswordSettingVm = context.tQQDefaultPasswordSettings.FirstOrDefault();
                        var defaultPassword = defaultPasswordSettingVm != null ? defaultPasswordSettingVm.PasswordDefault : "QuickQuery@123";

                        // Revert to Default Password
                        var passwordChangeResult = await UserManager.ResetPasswordAsync(model.UserId, token, defaultPassword);

                        // A rejected reset, for example a default that fails the password
                        // validator, still answers 200 with false rather than an error status.
                        return Ok(new BooleanViewModel(passwordChangeResult.Succeeded));
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
                    {
                        var defaultPasswordSettingVm = context.tqqdefaultpasswordsettings.FirstOrDefault();
                        var defaultPassword = defaultPasswordSettingVm != null ? defaultPasswordSettingVm.PasswordDefault : "QuickQuery@123";

                        // Revert to Default Password
                        var passwordChangeResult = await UserManager.ResetPasswordAsync(model.UserId, token, defaultPassword);

                        return Ok(new BooleanViewModel(passwordChangeResult.Succeeded));
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    // For PostgreSQL, default lookup and reset are both done by AccountPostgreSQL
                    // with this manager and model. Its result is returned unchanged.
                    return Ok(await AccountPostgreSQL.ResetPasswordDefaultPostgreSQL(UserManager, model));
                }
                else
                {
                    // Unknown engine: 404, and no token is used.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception e)
            {
                string errorMsg = Utility.GetAllMessages(e, System.Environment.NewLine + "InnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMsg, e));
            }
        }
    }
}
