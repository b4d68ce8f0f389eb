/*
 * Handles two account endpoints: an authenticated password reset that finds a user by email,
 * validates and hashes the new password, and updates that user's security options; and an
 * anonymous login OTP check that can also set a remembered-device cookie. The reset chooses one of
 * three storage paths from ConnectionSQLModel.DBSystem. The SQL Server and MySQL paths repeat the
 * same Entity Framework steps on their own contexts, while PostgreSQL is handed to
 * AccountPostgreSQL. Exceptions raised inside either action are turned into HTTP error responses
 * built from the exception's messages.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using WelveRio.Models;
using WelveRio.Models.ModelContexts.Identity;
using System.Web.Http.Cors;
using WelveRio.Helpers;
using WelveRio.Models.Repository;
using AutoMapper;
using WelveRio.Models.ModelContexts.SQLServerContext;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using Microsoft.Owin.Security.Cookies;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        [Authorize]
        [Route("ResetPasswordByEmail")]
        [HttpPost]
        public async Task<IHttpActionResult> ResetPasswordByEmail(ResetPasswordByEmailBindingModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // A mismatch throws rather than returning, so the catch block below turns it into
                // a 404 response carrying this message.
                if (!model.UserPassword.Equals(model.ConfirmUserPassword))
                {
                    throw (new Exception("Your New Password and Confirmed Password don't match. Please try again."));
                }

                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    using (var db = new WelveRio.Models.ModelContexts.SQLServerContext.SQLServerEQQueryEntities())
                    {
                        // The account changed is the first user whose Email equals model.Email;
                        // the caller's own identity plays no part in choosing it.
                        var user = db.tQQAspNetUsers.Where(a => a.Email == model.Email).FirstOrDefault();
                        if (user == null)
                        {
                            throw (new Exception("No user has this email"));
                        }

                        // Replaces the validator on this controller's UserManager with one built
                        // for this user id, so the ValidateAsync call below, and any later use of
                        // the same manager, goes through it.
                        UserManager.PasswordValidator = this.SetNewPasswordValidator(user.Id);

                        var validatePasswordResult = await this.UserManager.PasswordValidator.ValidateAsync(model.UserPassword);
                        if (!validatePasswordResult.Succeeded)
                        {
                            // The validation failure is returned directly instead of thrown, so it
                            // skips the catch block, and nothing has been saved at this point.
                            return GetErrorValidatePasswordResult(validatePasswordResult);
                        }

                        user.PasswordHash = this.UserManager.PasswordHasher.HashPassword(model.UserPassword);
                        user.DefaultPassword = false;

                        // Setting the state to Modified makes SaveChanges write every column of
                        // the row, not only the hash and DefaultPassword.
                        db.tQQAspNetUsers.Attach(user);
                        db.Entry(user).State = EntityState.Modified;                        

                        var userSecOption = db.tQQSecurityOptions.Where(e => e.AspNetUserId == user.Id).FirstOrDefault();
                        // A missing security option row throws before SaveChanges, so the new
                        // password hash set above is never stored either.
                        if (userSecOption == null)
                        {
                            throw (new Exception(string.Format("{0} is not found.", "User Security Option")));
                        }

                        // Both dates hold only the UTC calendar date, with the time of day set to
                        // midnight.
                        userSecOption.PasswordCreatedDate = DateTime.UtcNow.Date;
                        userSecOption.LastModifiedDate = DateTime.UtcNow.Date;
                        userSecOption.RequestChangePassword = false;

                        var passwordEffectiveDays = userSecOption.PasswordEffectiveDays;
                        // Only an exact 0 is replaced with 90; any other stored value is kept as
                        // it is.
                        if (passwordEffectiveDays == 0)
                        {
                            userSecOption.PasswordEffectiveDays = 90;
                        }

                        db.tQQSecurityOptions.Attach(userSecOption);
                        db.Entry(userSecOption).State = EntityState.Modified;                        

                        // Both entities are written in one SaveChanges call; the endpoint returns
                        // true when at least one row was affected and false when none were.
                        var result = db.SaveChanges() > 0;

                        return Ok(result);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    // Repeats the SQL Server steps against the MySQL context, so a change to
                    // either branch has to be made in both to keep them in step.
                    using (var db = new WelveRio.Models.ModelContexts.MySQLContext.MySQLEQQueryEntities())
                    {
                        var user = db.tqqaspnetusers.Where(a => a.Email == model.Email).FirstOrDefault();
                        if (user == null)
                        {
                            throw (new Exception("No user has this email"));
                        }

                        UserManager.PasswordValidator = this.SetNewPasswordValidator(user.Id);

                        var validatePasswordResult = await this.UserManager.PasswordValidator.ValidateAsync(model.UserPassword);
                        if (!validatePasswordResult.Succeeded)
                        {
                            return GetErrorValidatePasswordResult(validatePasswordResult);
                        }

                        user.PasswordHash = this.UserManager.PasswordHasher.HashPassword(model.UserPassword);
                        user.DefaultPassword = false;

                        db.tqqaspnetusers.Attach(user);
                        db.Entry(user).State = EntityState.Modified;

                        var userSecOption = db.tqqsecurityoptions.Where(e => e.AspNetUserId == user.Id).FirstOrDefault();
                        if (userSecOption == null)
                        {
                            throw (new Exception(string.Format("{0} is not found.", "User Security Option")));
                        }

                        userSecOption.PasswordCreatedDate = DateTime.UtcNow.Date;
                        userSecOption.LastModifiedDate = DateTime.UtcNow.Date;
                        userSecOption.RequestChangePassword = false;

                        var passwordEffectiveDays = userSecOption.PasswordEffectiveDays;
                        if (passwordEffectiveDays == 0)
                        {
                            userSecOption.PasswordEffectiveDays = 90;
                        }

                        db.tqqsecurityoptions.Attach(userSecOption);
                        db.Entry(userSecOption).State = EntityState.Modified;

                        var result = db.SaveChanges() > 0;

                        return Ok(result);
                    }
                }                
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    // The PostgreSQL path returns both a validation result and the save outcome; a
                    // null PasswordResult is treated as passing validation.
                    var resultDataLoad = await this.AccountPostgreSQL.ResetPasswordByEmailPostgreSQL(model, this.UserManager);
                    if (resultDataLoad.PasswordResult != null && !resultDataLoad.PasswordResult.Succeeded)
                    {
                        return GetErrorValidatePasswordResult(resultDataLoad.PasswordResult);
                    }

                    return Ok<bool>(resultDataLoad.Result);
                }
                else
                {
                    // An unrecognised DBSystem value is answered with a 404 and a fixed message
                    // rather than an exception.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }                
            }
            catch (Exception e)
            {
                // Every exception from the try block, including the mismatch and not-found
                // messages above, becomes a 404 whose text is built by Utility.GetAllMessages with
                // the given inner-exception separator.
                var errorMsg = Utility.GetAllMessages(e, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMsg, e));
            }
        }

        // Authentication Flow: Verify OTP at login (receive verification code)
        [AllowAnonymous]
        [Route("VerifyLoginOtp")]
        [HttpPost]
        public async Task<IHttpActionResult> VerifyLoginOtp(VerifyLoginOtpModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // A null or empty email or OTP is rejected with 400 before any verification is
                // attempted.
                if (string.IsNullOrEmpty(model.UserEmail) || string.IsNullOrEmpty(model.Otp))
                {
                    return BadRequest("Email and OTP code are required.");
                }

                var verifyModel = new VerifyOTPBindingModel
                {
                    Email = model.UserEmail,
                    Otp = model.Otp
                };

                // VerifyOTP is called synchronously and its result is judged by type: only an
                // OkNegotiatedContentResult<bool> whose Content is true counts as success, and any
                // other result type casts to null and is reported as false.
                var result = this.VerifyOTP(verifyModel) as OkNegotiatedContentResult<bool>;
                if (result == null || !result.Content)
                {
                    // A wrong code still gets a 200 response with false in the body, so clients
                    // must read the value rather than the status.
                    return Ok(new BooleanViewModel(false));
                }

                // If RememberDevice is checked and config enabled, set cookie
                if (model.RememberDevice && Helpers.MfaConfigurationHelper.MfaRememberDeviceEnabled)
                {
                    // The cookie lifetime in days comes from configuration, not from the request.
                    int rememberDeviceDays = Helpers.MfaConfigurationHelper.MfaRememberDeviceDays;
                    this.SetDeviceVerifiedCookie(model.UserEmail, rememberDeviceDays);
                }

                return Ok(new BooleanViewModel(true));
            }
            catch (Exception e)
            {
                var errorMsg = Utility.GetAllMessages(e, "\r\nInnerException:");
                // Unlike ResetPasswordByEmail, failures here are reported as 400 rather than 404.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, errorMsg, e));
            }
        }
    }
}
