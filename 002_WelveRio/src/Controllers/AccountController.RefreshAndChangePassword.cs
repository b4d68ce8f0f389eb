/*
 * Two authenticated account endpoints. Login takes the user already identified by the request,
 * checks that the account exists and is active, and then issues a fresh bearer token. It also
 * signs in a cookie identity and returns the token with its issue and expiry times. ChangePassword
 * first changes the password through the shared UserManager. It then clears the default-password
 * and change-request flags in the application tables of whichever database system
 * ConnectionSQLModel names. In both methods, any exception is logged and returned as a 404 error
 * response.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Providers;
using WelveRio.Results;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        // POST api/v1/Account/Login
        [Authorize]
        [Filters.BearerTokenRoute("Login", withBearerToken: true)]
        public async Task<IHttpActionResult> Login()
        {
            // Login has no body parameters, so this check only fails if the binding pipeline
            // itself added model errors.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // The id comes from the caller's existing identity, so the new token is always for
                // the user who sent the request.
                string userId = User.Identity.GetUserId();
                AspNetUser user = await UserManager.FindByIdAsync(userId);

                if (user == null)
                {
                    string msg = string.Format("{0} is not found.", "User");
                    // This exception is thrown inside the try, so the catch below also receives it
                    // and rethrows it as a 404 carrying this message.
                    throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, msg));
                }

                // LockoutEnabled marks the account as inactive, as in the sign-in, and such a user
                // gets 400 with no token issued.
                if (user.LockoutEnabled)
                {
                    return BadRequest("User is not active and not allow to login. Please ask your administrator.");
                }

                // ------------- Set the token expiration
                //Set Current Date as UTC
                DateTimeOffset currentUtc = new SystemClock().UtcNow;
                //Set expireTime to config value or default value.
                double expireMinutes = ((double)AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_ExpireTime, Properties.Settings.Default.DefaultExpireTime));
                // With an expire setting of 30, the token expires 30 minutes after currentUtc, and
                // ExpiresIn below comes out as 1800 seconds.
                var expires = currentUtc.AddMinutes(expireMinutes);

                // ------------- Sign out any ExternalCookie
                Request.GetOwinContext().Authentication.SignOut(Microsoft.AspNet.Identity.DefaultAuthenticationTypes.ExternalCookie);

                //------------- Create AccessToken
                var claimIdentity = await user.GenerateUserIdentityAsync(UserManager, OAuthDefaults.AuthenticationType);
                // The same properties object is used for both the ticket and the cookie sign-in,
                // so both carry identical authentication properties.
                var properties = ApplicationOAuthProvider.CreateProperties(user.UserName);

                var ticket = new AuthenticationTicket(claimIdentity, properties);
                // IssuedUtc and ExpiresUtc have to be set before Protect, because Protect
                // serializes the ticket. Values set afterwards would not reach the token string.
                ticket.Properties.IssuedUtc = currentUtc;
                ticket.Properties.ExpiresUtc = expires;
                // Protecting with the AccessTokenFormat held in Startup.OAuthBearerOptions yields
                // a token in the format that those bearer options read back.
                var token = Startup.OAuthBearerOptions.AccessTokenFormat.Protect(ticket);


                //------------- Create Cookie Token
                var cookieIdentity = await user.GenerateUserIdentityAsync(UserManager, DefaultAuthenticationTypes.ApplicationCookie);

                //------------- Sign In with cookie token
                Request.GetOwinContext().Authentication.SignIn(properties, claimIdentity, cookieIdentity);


                // create o calculate existing information 
                RefreshUserTokenViewModel tokenDetail = new RefreshUserTokenViewModel()
                {
                    Token = token,
                    TokenType = OAuthDefaults.AuthenticationType,
                    Issued = ticket.Properties.IssuedUtc.Value.DateTime,
                    Expires = ticket.Properties.ExpiresUtc.Value.DateTime,
                    ExpiresIn = (int)(ticket.Properties.ExpiresUtc.Value - ticket.Properties.IssuedUtc.Value).TotalSeconds, //--Seconds
                };

                // Subtracting raw tick counts gives the distance from the Unix epoch without any
                // time-zone conversion. ExpiresUtc comes from UtcNow, so its offset is zero.
                DateTime unixEpoch = new DateTime(1970, 1, 1);
                TimeSpan javaSpan = new TimeSpan(ticket.Properties.ExpiresUtc.Value.Ticks - unixEpoch.Ticks);
                // For example, an expiry one minute after the epoch gives 600,000,000 ticks, which
                // becomes 60,000 milliseconds.
                tokenDetail.ExpiresTick = javaSpan.TotalMilliseconds;

                return Ok(tokenDetail);
            }
            catch (Exception ex)
            {
                LoggerHelper.Error(ex.Message, ex);
                // Only the top-level message is returned here, unlike ChangePassword, which joins
                // the inner exception messages.
                string msg = ex.Message;
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }
        }

        // POST api/v1/Account/ChangePassword
        [Authorize]
        [Route("ChangePassword")]
        public async Task<IHttpActionResult> ChangePassword(ChangePasswordBindingModel model)
        {
            // An invalid model is rejected before the password validator is replaced or the
            // password is touched.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                //-------------- Change Password on AspNetUsers table

                UserManager.PasswordValidator = SetNewPasswordValidator(User.Identity.GetUserId());

                // ChangePasswordAsync checks the old password and applies the new one under the
                // validator installed just above. Nothing in the application tables changes if it
                // fails.
                IdentityResult result = await UserManager.ChangePasswordAsync(User.Identity.GetUserId(), model.OldPassword, model.NewPassword);
                if (!result.Succeeded)
                {
                    // The failed IdentityResult is turned into the response by
                    // GetErrorValidatePasswordResult, without reaching the database branches.
                    return GetErrorValidatePasswordResult(result);
                }


                // By this point the password change is already saved through UserManager. The
                // writes below use a separate context, so a failure there leaves the new password
                // in place.
                if (ConnectionSQLModel.DBSystem == Helpers.Constants.DBSystemName.MSSQL)
                {
                    using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
                    {
                        var userId = User.Identity.GetUserId();
                        // The row is looked up by the identity's user id. A missing row throws,
                        // and the catch turns that into a 404.
                        tQQAspNetUser userInfo = context.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                        if (userInfo == null)
                        {
                            string msg = string.Format("{0} is not found.", "User");
                            throw new System.Exception(msg);
                        }

                        //Update Table AspNetUsers
                        userInfo.DefaultPassword = false;
                        context.tQQAspNetUsers.Attach(userInfo);
                        // Setting the state to Modified makes SaveChanges write every column of
                        // the row, not just DefaultPassword.
                        context.Entry(userInfo).State = System.Data.Entity.EntityState.Modified;


                        //Update Table User Security Option
                        tQQSecurityOption userOptionalInfo = context.tQQSecurityOptions.Where(e => e.AspNetUserId == userId).FirstOrDefault();
                        if (userOptionalInfo == null)
                        {
                            string msg = string.Format("{0} is not found.", "User Security Option");
                            throw new System.Exception(msg);
                        }

                        // Only the date part is stored. A change made at 14:30 UTC is recorded as
                        // that day at 00:00.
                        userOptionalInfo.PasswordCreatedDate = DateTime.UtcNow.Date; //========= Reseting PasswordCreatedDate
                        userOptionalInfo.LastModifiedDate = DateTime.UtcNow.Date;
                        userOptionalInfo.RequestChangePassword = false; //========= Reseting RequestChangePassword

                        // A stored value of zero is replaced by 90, while any non-zero value such
                        // as 30 is kept.
                        if (userOptionalInfo.PasswordEffectiveDays == 0)
                        {
                            userOptionalInfo.PasswordEffectiveDays = 90;
                        }

                        context.tQQSecurityOptions.Attach(userOptionalInfo);
                        context.Entry(userOptionalInfo).State = System.Data.Entity.EntityState.Modified;

                        //Update Database
                        context.SaveChanges();

                        // The Ok inside the using block returns only after SaveChanges has written
                        // both rows in one call.
                        return Ok();
                    }
                }

                // This branch repeats the SQL Server steps against the MySQL context and its
                // lower-case entity sets.
                if (ConnectionSQLModel.DBSystem == Helpers.Constants.DBSystemName.MySQL)
                {

                    using (Models.ModelContexts.MySQLContext.MySQLEQQueryEntities context = new Models.ModelContexts.MySQLContext.MySQLEQQueryEntities())
                    {
                        var userId = User.Identity.GetUserId();
                        // As in the SQL Server branch, a missing user row throws and becomes a 404
                        // through the catch.
                        Models.ModelContexts.MySQLContext.tqqaspnetuser userInfo = context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                        if (userInfo == null)
                        {
                            string msg = string.Format("{0} is not found.", "User");
                            throw new System.Exception(msg);
                        }

                        //Update Table AspNetUsers
                        userInfo.DefaultPassword = false;
                        context.tqqaspnetusers.Attach(userInfo);
                        // The Modified state again makes SaveChanges write every column of the
                        // user row.
                        context.Entry(userInfo).State = System.Data.Entity.EntityState.Modified;


                        //Update Table User Security Option
                        Models.ModelContexts.MySQLContext.tqqsecurityoption userOptionalInfo = context.tqqsecurityoptions.Where(e => e.AspNetUserId == userId).FirstOrDefault();
                        // Without a security-option row the method throws before SaveChanges, so
                        // nothing in this context is written.
                        if (userOptionalInfo == null)
                        {
                            string msg = string.Format("{0} is not found.", "User Security Option");
                            throw new System.Exception(msg);
                        }

                        // Both dates keep only the day, with the time set to midnight UTC.
                        userOptionalInfo.PasswordCreatedDate = DateTime.UtcNow.Date; //========= Reseting PasswordCreatedDate
                        userOptionalInfo.LastModifiedDate = DateTime.UtcNow.Date;
                        userOptionalInfo.RequestChangePassword = false; //========= Reseting RequestChangePassword

                        // A stored value of zero becomes 90, and any other value is left
                        // unchanged.
                        if (userOptionalInfo.PasswordEffectiveDays == 0)
                        {
                            userOptionalInfo.PasswordEffectiveDays = 90;
                        }

                        context.tqqsecurityoptions.Attach(userOptionalInfo);
                        context.Entry(userOptionalInfo).State = System.Data.Entity.EntityState.Modified;

                        //Update Database
                        context.SaveChanges();

                        // Ok follows a single SaveChanges covering both tables.
                        return Ok();
                    }
                }

                if (ConnectionSQLModel.DBSystem == Helpers.Constants.DBSystemName.PostgreSQL)
                {
                    string userId = User.Identity.GetUserId();
                    // The PostgreSQL updates are delegated to AccountPostgreSQL with the same user
                    // id. Ok is returned whenever that call returns without throwing.
                    var resutl = AccountPostgreSQL.ChangePasswordPostgreSQL(userId);
                    return Ok();
                }

                // This is reached only when the DB system matches none of the three names. It is
                // returned as a response rather than thrown, so the catch block does not see it.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));

            }
            catch (Exception ex)
            {
                LoggerHelper.Error(ex.Message, ex);
                // The response text is built by Utility.GetAllMessages, joining messages with the
                // given separator. The full exception is also attached to the error response.
                string msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }

        }

    }
}
