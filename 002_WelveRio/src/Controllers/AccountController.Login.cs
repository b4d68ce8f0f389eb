/*
 * Handles the login request: it checks the user name and password and the right to use the
 * requested database, then either starts a multi-factor challenge or issues a bearer token with
 * account details. The configured database system picks the branch. SQL Server and MySQL run the
 * same steps inline, each on its own entity context. PostgreSQL checks the user name here and
 * hands the rest to AccountPostgreSQL.LoginPostgreSQL. The inline steps run in this order: find
 * the user, verify the hash, refuse locked users, check the database right, then either create the
 * MFA challenge or issue the token, write login history and record the audit entry. Any exception
 * is traced, audited as a failed login and rethrown as a 404 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Providers;
using WelveRio.Results;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json.Linq;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        /// <summary>
        /// Anonymous access lets callers without a token reach this action; the route attribute is
        /// given withBearerToken set to false.
        /// </summary>
        [AllowAnonymous]
        [Filters.BearerTokenRoute("Login", withBearerToken: false)]
        public async Task<IHttpActionResult> Login(LoginBindingModel model)
        {
            // Every branch runs inside this try, so an exception from a query, SaveChanges, the
            // e-mail send or token creation ends in the catch below and reaches the caller as a
            // 404 with a generic message.
            try
            {
                // Invalid binding returns 400 with the model errors before any database work or
                // audit entry.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // ConnectionSQLModel.DBSystem picks the branch; a value matching none of the three
                // falls through to the 404 near the end.
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    // The context is disposed when the using block ends, early returns included.
                    // The database right, OTP fields, MFA session, roles, security options and
                    // login history all go through it, while the user lookup goes through
                    // UserManager.
                    using (var pelriMex = new WelveRio.Models.ModelContexts.SQLServerContext.SQLServerEQQueryEntities())
                    {
                        // The lookup is by user name; null means no account has that name.
                        var user = await UserManager.FindByNameAsync(model.UserName);

                        if (user == null)
                        {
                            // User is null here, so the failed attempt is audited with a null id.
                            // The reply matches the wrong-password reply, so the caller cannot
                            // tell an unknown name from a bad password.
                            await AuditLoggerService.LogLoginAsync(user?.Id, false, LicenseHelperWrapper.GetClientIPAddress(), System.Web.HttpContext.Current.Request.UserAgent);
                            return BadRequest("Username or password is not correct");
                        }

                        // SuccessRehashNeeded counts as a match just like Success. The stored hash
                        // is not rewritten here.
                        PasswordVerificationResult authenResult = UserManager.PasswordHasher.VerifyHashedPassword(user.PasswordHash, model.Password);
                        if (authenResult != PasswordVerificationResult.Success && authenResult != PasswordVerificationResult.SuccessRehashNeeded)
                        {
                            await AuditLoggerService.LogLoginAsync(user.Id, false, LicenseHelperWrapper.GetClientIPAddress(), System.Web.HttpContext.Current.Request.UserAgent);
                            return BadRequest("Username or password is not correct");
                        }

                        // LockoutEnabled set to true is treated as an inactive account. The check
                        // only runs after the password matched, so only callers with the right
                        // password see this message, and no audit entry is written for it.
                        if (user.LockoutEnabled == true)
                        {
                            return BadRequest("User is not active and not allow to login. Please ask your administrator.");
                        }

                        // Include loads the tQQDatabase navigation with the row, so IsActive and
                        // ServerInstance can be read later without another query. The row must
                        // match both this user and the DatabaseId the client asked for.
                        var userDatabase = pelriMex.tQQUserDatabases.Include("tQQDatabase").Where(s => s.UserId == user.Id && s.DatabaseId == model.DatabaseId).FirstOrDefault();

                        // A missing row and an inactive database are both refused with the same
                        // permission message.
                        if (userDatabase == null || userDatabase.tQQDatabase.IsActive == false)
                        {
                            return BadRequest("You don't have permission to log in on the database you selected.");
                        }

                        if (authenResult == PasswordVerificationResult.Success || authenResult == PasswordVerificationResult.SuccessRehashNeeded)
                        {
                            // Check if 2FA is enabled for this user and OTP is configured, but check device verification first
                            if (user.TwoFactorEnabled && MfaConfigurationHelper.OtpEnabled && !IsDeviceVerified(user.Email))
                            {
                                // Find loads the user row by key so the OTP fields can be changed.
                                // If it returns null, no code is made or mailed, but the MFA
                                // session below is still created and 202 is still returned.
                                var userToUpdate = pelriMex.tQQAspNetUsers.Find(user.Id);
                                if (userToUpdate != null)
                                {
                                    // Generate new OTP code
                                    userToUpdate.OTPSecretKey = OTPGenerator.GenerateSecretKey();
                                    // A new secret is created on every challenge, so the code from
                                    // any earlier login attempt no longer matches the stored
                                    // secret.
                                    var totp = OTPGenerator.CreateOTP(userToUpdate.OTPSecretKey);
                                    userToUpdate.OTPCode = totp;
                                    // OTPCreatedDate uses local time, while the MFA session times
                                    // below use UTC.
                                    userToUpdate.OTPCreatedDate = DateTime.Now;

                                    // Update in database
                                    pelriMex.tQQAspNetUsers.Attach(userToUpdate);
                                    // Marking the entity Modified makes SaveChanges write the row
                                    // even though it was already tracked from Find.
                                    pelriMex.Entry(userToUpdate).State = System.Data.Entity.EntityState.Modified;
                                    // The code is saved before the e-mail goes out. If sending
                                    // throws, the stored code stays, and the exception ends in the
                                    // catch as a 404.
                                    pelriMex.SaveChanges();

                                    // The code goes to the user by e-mail, as on PostgreSQL (VerifyLoginOtp checks it).
                                    await new EmailService().SendEmailAsync(new IdentityMessage
                                    {
                                        Destination = user.Email,
                                        Subject = "PELRIMEX Email OTP Verification",
                                        Body = "Dear " + user.OwnName + ",<br /><br />Your verification code is: <b>" + totp + "</b><br /><br />This email is automatically generated by PELRIMEX. Please do not reply to this email.<br /><br />PELRIMEX Support"
                                    });

                                    // tracking log OTP
                                    Task.Run(async () =>
                                    {
                                        // The task is not awaited, so the response does not wait
                                        // for it; any error is caught and traced inside the task
                                        // and never reaches the request.
                                        try
                                        {
                                            if (!string.IsNullOrEmpty(totp))
                                            {
                                                // Only the user id is traced, never the code itself.
                                                System.Diagnostics.Trace.TraceInformation(string.Format("OTP was generated for user {0}", user.Id));
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            System.Diagnostics.Trace.TraceError("OTP logging error: {0}", ex.Message);
                                        }
                                        await Task.CompletedTask; // Placeholder await
                                    });
                                }

                                // Create MFA session
                                var sessionToken = this.GenerateSecureToken();
                                // The session ties the returned token to this user. It expires
                                // MfaSessionTimeoutMinutes after now in UTC and allows at most
                                // MfaMaxAttempts attempts. For example, a timeout of 5 gives
                                // ExpiresAt five minutes after CreatedAt.
                                var mfaSession = new WelveRio.Models.ModelContexts.SQLServerContext.tQQMfaSession
                                {
                                    Id = Guid.NewGuid(),
                                    UserId = user.Id,
                                    SessionToken = sessionToken,
                                    ChallengeType = "Email", // Default to email for now
                                    IsCompleted = false,
                                    CreatedAt = DateTime.UtcNow,
                                    ExpiresAt = DateTime.UtcNow.AddMinutes(MfaConfigurationHelper.MfaSessionTimeoutMinutes),
                                    IpAddress = GetUserIpAddress(),
                                    UserAgent = Request.Headers.UserAgent?.ToString(),
                                    AttemptCount = 0,
                                    MaxAttempts = MfaConfigurationHelper.MfaMaxAttempts
                                };

                                // The session is saved before the response, so the token handed to
                                // the client already exists in the table.
                                pelriMex.tQQMfaSessions.Add(mfaSession);
                                pelriMex.SaveChanges();

                                // Check if user has active TOTP device
                                bool hasTotp = pelriMex.tQQMfaDevices.Any(d => d.UserId == user.Id &&
                                                                         d.DeviceType == "TOTP" &&
                                                                         d.IsActive == true &&
                                                                         d.IsVerified == true);

                                // Return MFA required response
                                var mfaResponse = new MfaRequiredViewModel
                                {
                                    MfaRequired = true,
                                    UserEmail = user.Email,
                                    RememberDeviceAllowed = MfaConfigurationHelper.MfaRememberDeviceEnabled,
                                    AllowEmailOtp = true, // Always allow email OTP
                                    AllowTotp = hasTotp,  // Only allow TOTP if device is registered and verified
                                    SessionToken = sessionToken
                                };

                                // 202 Accepted carries the challenge instead of a token. No login
                                // history or success audit is written on this path; the client
                                // goes on with the session token.
                                return this.ResponseMessage(Request.CreateResponse(HttpStatusCode.Accepted, mfaResponse));
                            }

                            // IssuedUtc comes from SystemClock.UtcNow, and the expiry adds the
                            // configured minutes to it.
                            var currentUtc = new SystemClock().UtcNow;
                            // The Control_ExpireTime setting is read with DefaultExpireTime as the
                            // fallback. GetValueOrDefault turns a null result into 0, which makes
                            // ExpiresUtc equal to IssuedUtc.
                            int expireTime = AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_ExpireTime, Properties.Settings.Default.DefaultExpireTime).GetValueOrDefault();
                            DateTimeOffset expireDatetimeUtc = currentUtc.AddMinutes(expireTime);
                            // Any external sign-in cookie is cleared before the application
                            // sign-in below.
                            Authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);

                            // Two identities are built from the same user, one for the bearer
                            // token and one for the cookie sign-in.
                            ClaimsIdentity oAuthIdentity = await user.GenerateUserIdentityAsync(UserManager, OAuthDefaults.AuthenticationType);
                            ClaimsIdentity cookiesIdentity = await user.GenerateUserIdentityAsync(UserManager, CookieAuthenticationDefaults.AuthenticationType);

                            AuthenticationProperties properties = ApplicationOAuthProvider.CreateProperties(user.UserName);
                            var ticket = new Microsoft.Owin.Security.AuthenticationTicket(oAuthIdentity, properties);
                            ticket.Properties.IssuedUtc = currentUtc;
                            ticket.Properties.ExpiresUtc = expireDatetimeUtc;
                            // The access token is the ticket protected with the AccessTokenFormat
                            // of Startup.OAuthBearerOptions, carrying the issue and expiry times
                            // set just above.
                            string accessToken = Startup.OAuthBearerOptions.AccessTokenFormat.Protect(ticket);

                            // SignIn gets both identities with the same properties that went into
                            // the token's ticket.
                            Authentication.SignIn(properties, oAuthIdentity, cookiesIdentity);

                            #region Result

                            // ExpiresIn is the gap between expiry and issue in whole seconds; a
                            // 60-minute setting gives 3600.
                            var result = new LoginResultViewModel
                            {
                                UserId = user.Id,
                                Email = user.Email,
                                OwnName = user.OwnName,
                                PhoneNumber = user.PhoneNumber,
                                Token = accessToken,
                                TokenType = OAuthDefaults.AuthenticationType,
                                Issued = ticket.Properties.IssuedUtc.Value.DateTime,
                                Username = user.UserName,
                                Expires = ticket.Properties.ExpiresUtc.Value.DateTime,
                                ExpiresIn = (int)(ticket.Properties.ExpiresUtc.Value - ticket.Properties.IssuedUtc.Value).TotalSeconds
                            };

                            // ExpiresTick counts milliseconds from 1970-01-01 to the ticket
                            // expiry. The ticket times are UTC, so their Ticks share the epoch's
                            // reference; an expiry one minute past that epoch would give 60000.
                            DateTime dtSample = new DateTime(1970, 1, 1);
                            TimeSpan timeSpan = new TimeSpan(ticket.Properties.ExpiresUtc.Value.Ticks - dtSample.Ticks);
                            result.ExpiresTick = timeSpan.TotalMilliseconds;

                            // get roles
                            var tQQRoles = pelriMex.tQQAspNetUserRoles.Where(s => s.UserId == user.Id).ToList();
                            // Each flag is the highest value across all of the user's role rows,
                            // so the role granting the most wins. For example, rows with ManageQQ
                            // 0 and 2 give 2. With no rows every flag is 0, and the Count guard
                            // keeps Max from running on an empty list.
                            result.Roles = new PELRIMEXUserRoleLevel()
                            {
                                ManageQQ = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.ManageQQ),
                                ManageView = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.ManageView),
                                SecurityAdmin = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.SecurityAdmin),
                                SettingsAdmin = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.SettingsAdmin),
                                UseQQ = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.UseQQ),
                                UpdateAppData = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.UpdateAppData),
                                ManageFunction = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.ManageFunction)
                            };

                            // A null OwnName becomes an empty string so Trim can run on it.
                            string ownName = user.OwnName == null ? "" : user.OwnName;
                            if (ownName.Trim() == "")
                            {
                                // A blank own name falls back to the user name up to its first
                                // "@". A name without "@" is used whole, and RemoveEmptyEntries
                                // skips an empty piece in front of a leading "@".
                                ownName = user.UserName.Split(new string[] { "@" }, StringSplitOptions.RemoveEmptyEntries)[0];
                            }

                            result.DisplayName = ownName;
                            // The database id and server instance come from the permission row
                            // checked earlier, not from the request.
                            result.UsingDatabaseId = userDatabase.DatabaseId;
                            result.UsingServerInstance = userDatabase.tQQDatabase.ServerInstance;
                            result.IsDefaultPassword = user.DefaultPassword;

                            // The first security option row for the user, if any, decides password
                            // expiry.
                            var securityOption = pelriMex.tQQSecurityOptions.Where(a => a.AspNetUserId.Equals(user.Id)).FirstOrDefault();
                            int expirePasswordDay = 0;

                            if (securityOption != null)
                            {
                                // The helper receives the effective days, the creation date and
                                // the last modification date; its result goes to the expiry flag
                                // below.
                                expirePasswordDay = this.CalculatorExpirePasswordDay(securityOption.PasswordEffectiveDays, securityOption.PasswordCreatedDate, securityOption.LastModifiedDate);
                            }

                            // Only a result of exactly 0 marks the password expired. A user with
                            // no security option row keeps 0 and so is reported as expired.
                            result.IsExpiredPassword = expirePasswordDay == 0 ? true : false;

                            // Record login history
                            var loginHistory = new WelveRio.Models.ModelContexts.SQLServerContext.tQQLoginHistory
                            {
                                UserId = user.Id,
                                IPAddress = model.IPAddress,
                                DatabaseId = model.DatabaseId,
                                LoginDate = System.DateTime.Now
                            };
                            // The history row stores the IPAddress sent in the request body with a
                            // local-time LoginDate, while the audit entry uses the address from
                            // LicenseHelperWrapper.
                            pelriMex.tQQLoginHistories.Add(loginHistory);
                            // History is saved before the success audit; if the save throws, no
                            // success entry is written and the catch audits a failure instead.
                            pelriMex.SaveChanges();
                            await AuditLoggerService.LogLoginAsync(result.UserId, true, LicenseHelperWrapper.GetClientIPAddress(), System.Web.HttpContext.Current.Request.UserAgent);
                            // 200 returns the token together with the account, roles and password
                            // flags.
                            return Ok(result);

                            #endregion
                        }
                        else
                        {
                            userDatabase = null;
                        }

                        await AuditLoggerService.LogLoginAsync(user?.Id, false, LicenseHelperWrapper.GetClientIPAddress(), System.Web.HttpContext.Current.Request.UserAgent);
                        return BadRequest("Username or password is not correct");
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    // The MySQL branch runs the same steps as the SQL Server branch against the
                    // lowercase entity sets of MySQLEQQueryEntities.
                    using (var pelriMex = new MySQLEQQueryEntities())
                    {
                        var user = await UserManager.FindByNameAsync(model.UserName);

                        if (user == null)
                        {
                            await AuditLoggerService.LogLoginAsync(user?.Id, false, LicenseHelperWrapper.GetClientIPAddress(), System.Web.HttpContext.Current.Request.UserAgent);
                            return BadRequest("Username or password is not correct");
                        }

                        // Success and SuccessRehashNeeded both pass, just as above; any other
                        // result is audited under the user's id and answered with the generic
                        // message.
                        PasswordVerificationResult authenResult = UserManager.PasswordHasher.VerifyHashedPassword(user.PasswordHash, model.Password);
                        if (authenResult != PasswordVerificationResult.Success && authenResult != PasswordVerificationResult.SuccessRehashNeeded)
                        {
                            await AuditLoggerService.LogLoginAsync(user.Id, false, LicenseHelperWrapper.GetClientIPAddress(), System.Web.HttpContext.Current.Request.UserAgent);
                            return BadRequest("Username or password is not correct");
                        }

                        // As above, a locked user is refused after a correct password and without
                        // an audit entry.
                        if (user.LockoutEnabled == true)
                        {
                            return BadRequest("User is not active and not allow to login. Please ask your administrator.");
                        }

                        // Include on the "tqqdatabase" navigation loads the database row that
                        // IsActive and ServerInstance are read from below.
                        var userDatabase = pelriMex.tqquserdatabases.Include("tqqdatabase").Where(s => s.UserId == user.Id && s.DatabaseId == model.DatabaseId).FirstOrDefault();

                        if (userDatabase == null || userDatabase.tqqdatabase.IsActive == false)
                        {
                            return BadRequest("You don't have permission to log in on the database you selected.");
                        }

                        if (authenResult == PasswordVerificationResult.Success || authenResult == PasswordVerificationResult.SuccessRehashNeeded)
                        {
                            // Check if 2FA is enabled for this user and OTP is configured, but check device verification first
                            if (user.TwoFactorEnabled && MfaConfigurationHelper.OtpEnabled && !IsDeviceVerified(user.Email))
                            {
                                // A null row skips the code and the e-mail, but the session and
                                // the 202 still follow.
                                var userToUpdate = pelriMex.tqqaspnetusers.Find(user.Id);
                                if (userToUpdate != null)
                                {
                                    // Generate new OTP code
                                    userToUpdate.OTPSecretKey = OTPGenerator.GenerateSecretKey();
                                    var totp = OTPGenerator.CreateOTP(userToUpdate.OTPSecretKey);
                                    userToUpdate.OTPCode = totp;
                                    userToUpdate.OTPCreatedDate = DateTime.Now;

                                    // Update in database
                                    pelriMex.tqqaspnetusers.Attach(userToUpdate);
                                    pelriMex.Entry(userToUpdate).State = System.Data.Entity.EntityState.Modified;
                                    // The new secret and code are saved before sending, so a
                                    // failed send still leaves them stored.
                                    pelriMex.SaveChanges();

                                    // The code goes to the user by e-mail, as on PostgreSQL (VerifyLoginOtp checks it).
                                    await new EmailService().SendEmailAsync(new IdentityMessage
                                    {
                                        Destination = user.Email,
                                        Subject = "PELRIMEX Email OTP Verification",
                                        Body = "Dear " + user.OwnName + ",<br /><br />Your verification code is: <b>" + totp + "</b><br /><br />This email is automatically generated by PELRIMEX. Please do not reply to this email.<br /><br />PELRIMEX Support"
                                    });

                                    // tracking log OTP
                                    Task.Run(async () =>
                                    {
                                        try
                                        {
                                            if (!string.IsNullOrEmpty(totp))
                                            {
                                                System.Diagnostics.Trace.TraceInformation(string.Format("OTP was generated for user {0}", user.Id));
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            System.Diagnostics.Trace.TraceError("OTP logging error: {0}", ex.Message);
                                        }
                                        await Task.CompletedTask; // Placeholder await
                                    });
                                }

                                // Create MFA session
                                var sessionToken = this.GenerateSecureToken();
                                // The session uses the MySQL entity type with the same fields,
                                // timeout and attempt limit as the SQL Server branch.
                                var mfaSession = new WelveRio.Models.ModelContexts.MySQLContext.tqqmfasession
                                {
                                    Id = Guid.NewGuid(),
                                    UserId = user.Id,
                                    SessionToken = sessionToken,
                                    ChallengeType = "Email", // Default to email for now
                                    IsCompleted = false,
                                    CreatedAt = DateTime.UtcNow,
                                    ExpiresAt = DateTime.UtcNow.AddMinutes(MfaConfigurationHelper.MfaSessionTimeoutMinutes),
                                    IpAddress = GetUserIpAddress(),
                                    UserAgent = Request.Headers.UserAgent?.ToString(),
                                    AttemptCount = 0,
                                    MaxAttempts = MfaConfigurationHelper.MfaMaxAttempts
                                };

                                pelriMex.tqqmfasessions.Add(mfaSession);
                                // It is saved before replying, so the token the client receives
                                // can already be looked up.
                                pelriMex.SaveChanges();

                                // Check if user has active TOTP device
                                bool hasTotp = pelriMex.tqqmfadevices.Any(d => d.UserId == user.Id &&
                                                                         d.DeviceType == "TOTP" &&
                                                                         d.IsActive == true &&
                                                                         d.IsVerified == true);

                                // Return MFA required response
                                var mfaResponse = new MfaRequiredViewModel
                                {
                                    MfaRequired = true,
                                    UserEmail = user.Email,
                                    RememberDeviceAllowed = MfaConfigurationHelper.MfaRememberDeviceEnabled,
                                    AllowEmailOtp = true, // Always allow email OTP
                                    AllowTotp = hasTotp,  // Only allow TOTP if device is registered and verified
                                    SessionToken = sessionToken
                                };

                                // A 202 with the challenge ends this path without login history or
                                // a success audit.
                                return this.ResponseMessage(Request.CreateResponse(HttpStatusCode.Accepted, mfaResponse));
                            }

                            var currentUtc = new SystemClock().UtcNow;
                            // A null setting becomes 0 minutes here as well, giving a token whose
                            // expiry equals its issue time.
                            int expireTime = AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_ExpireTime, Properties.Settings.Default.DefaultExpireTime).GetValueOrDefault();
                            DateTimeOffset expireDatetimeUtc = currentUtc.AddMinutes(expireTime);
                            Authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);

                            ClaimsIdentity oAuthIdentity = await user.GenerateUserIdentityAsync(UserManager, OAuthDefaults.AuthenticationType);
                            ClaimsIdentity cookiesIdentity = await user.GenerateUserIdentityAsync(UserManager, CookieAuthenticationDefaults.AuthenticationType);

                            AuthenticationProperties properties = ApplicationOAuthProvider.CreateProperties(user.UserName);
                            var ticket = new Microsoft.Owin.Security.AuthenticationTicket(oAuthIdentity, properties);
                            ticket.Properties.IssuedUtc = currentUtc;
                            ticket.Properties.ExpiresUtc = expireDatetimeUtc;
                            // The token is built and protected the same way as in the SQL Server
                            // branch.
                            string accessToken = Startup.OAuthBearerOptions.AccessTokenFormat.Protect(ticket);

                            Authentication.SignIn(properties, oAuthIdentity, cookiesIdentity);

                            #region Result

                            var result = new LoginResultViewModel
                            {
                                UserId = user.Id,
                                Email = user.Email,
                                OwnName = user.OwnName,
                                PhoneNumber = user.PhoneNumber,
                                Token = accessToken,
                                TokenType = OAuthDefaults.AuthenticationType,
                                Issued = ticket.Properties.IssuedUtc.Value.DateTime,
                                Username = user.UserName,
                                Expires = ticket.Properties.ExpiresUtc.Value.DateTime,
                                ExpiresIn = (int)(ticket.Properties.ExpiresUtc.Value - ticket.Properties.IssuedUtc.Value).TotalSeconds
                            };

                            DateTime dtSample = new DateTime(1970, 1, 1);
                            TimeSpan timeSpan = new TimeSpan(ticket.Properties.ExpiresUtc.Value.Ticks - dtSample.Ticks);
                            // Milliseconds from 1970-01-01 to expiry, computed as above.
                            result.ExpiresTick = timeSpan.TotalMilliseconds;

                            // get roles
                            var tQQRoles = pelriMex.tqqaspnetuserroles.Where(s => s.UserId == user.Id).ToList();
                            // Each flag is again the highest value across the role rows, and 0
                            // when the user has none.
                            result.Roles = new PELRIMEXUserRoleLevel()
                            {
                                ManageQQ = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.ManageQQ),
                                ManageView = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.ManageView),
                                SecurityAdmin = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.SecurityAdmin),
                                SettingsAdmin = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.SettingsAdmin),
                                UseQQ = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.UseQQ),
                                UpdateAppData = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.UpdateAppData),
                                ManageFunction = tQQRoles.Count <= 0 ? (byte)0 : tQQRoles.Max(s => s.ManageFunction)
                            };

                            string ownName = user.OwnName == null ? "" : user.OwnName;
                            if (ownName.Trim() == "")
                            {
                                // Same fallback to the part of the user name before the first "@".
                                ownName = user.UserName.Split(new string[] { "@" }, StringSplitOptions.RemoveEmptyEntries)[0];
                            }

                            result.DisplayName = ownName;
                            result.UsingDatabaseId = userDatabase.DatabaseId;
                            result.UsingServerInstance = userDatabase.tqqdatabase.ServerInstance;
                            result.IsDefaultPassword = user.DefaultPassword;

                            var securityOption = pelriMex.tqqsecurityoptions.Where(a => a.AspNetUserId.Equals(user.Id)).FirstOrDefault();
                            int expirePasswordDay = 0;

                            if (securityOption != null)
                            {
                                expirePasswordDay = this.CalculatorExpirePasswordDay(securityOption.PasswordEffectiveDays, securityOption.PasswordCreatedDate, securityOption.LastModifiedDate);
                            }

                            // A missing security option row or a calculated 0 both set
                            // IsExpiredPassword to true.
                            result.IsExpiredPassword = expirePasswordDay == 0 ? true : false;

                            // Record login history
                            var loginHistory = new WelveRio.Models.ModelContexts.MySQLContext.tqqloginhistory
                            {
                                UserId = user.Id,
                                IPAddress = model.IPAddress,
                                DatabaseId = model.DatabaseId,
                                LoginDate = System.DateTime.Now
                            };
                            // The login history row goes into the MySQL table with the client-sent
                            // IP and local time, and is saved before the success audit.
                            pelriMex.tqqloginhistories.Add(loginHistory);
                            pelriMex.SaveChanges();
                            await AuditLoggerService.LogLoginAsync(result.UserId, true, LicenseHelperWrapper.GetClientIPAddress(), System.Web.HttpContext.Current.Request.UserAgent);
                            return Ok(result);

                            #endregion
                        }
                        else
                        {
                            userDatabase = null;
                        }

                        await AuditLoggerService.LogLoginAsync(user?.Id, false, LicenseHelperWrapper.GetClientIPAddress(), System.Web.HttpContext.Current.Request.UserAgent);
                        return BadRequest("Username or password is not correct");
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    // Only the existence of the user name is checked here. The password, lock and
                    // database checks are left to LoginPostgreSQL, which receives the same
                    // UserManager and Authentication.
                    var user = await UserManager.FindByNameAsync(model.UserName);
                    if (user == null)
                    {
                        await AuditLoggerService.LogLoginAsync(user?.Id, false, LicenseHelperWrapper.GetClientIPAddress(), System.Web.HttpContext.Current.Request.UserAgent);
                        return BadRequest("Username or password is not correct");
                    }

                    // The helper's result is dynamic: either an MfaRequiredViewModel or a login
                    // result whose UserId is resolved at run time for the audit call.
                    dynamic account = await AccountPostgreSQL.LoginPostgreSQL(model, UserManager, Authentication);

                    // An MFA challenge is sent back as 202, as in the other branches, without a
                    // success audit.
                    if (account is MfaRequiredViewModel)
                    {
                        return this.ResponseMessage(Request.CreateResponse(HttpStatusCode.Accepted, (MfaRequiredViewModel)account));
                    }
                    else
                    {
                        // Only this non-MFA result is audited as a successful login, then returned
                        // with 200.
                        await AuditLoggerService.LogLoginAsync(account.UserId, true, LicenseHelperWrapper.GetClientIPAddress(), System.Web.HttpContext.Current.Request.UserAgent);
                        return Ok(account);
                    }
                }

                // Reached only when DBSystem matches none of the three systems.
                return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
            }
            catch (Exception ex)
            {
                // The trace gets the full message chain, inner exceptions joined by the given
                // separator, while the caller only gets a generic message.
                var fullMessage = Utility.GetAllMessages(ex, "\r\nInnerException:");
                System.Diagnostics.Trace.TraceError("Login error: {0}", fullMessage);
                // The failure is audited with a null user id, because the user found in a branch
                // is out of scope here.
                await AuditLoggerService.LogLoginAsync(null, false, LicenseHelperWrapper.GetClientIPAddress(), System.Web.HttpContext.Current.Request.UserAgent);
                // Every caught error, including a failed save, a failed e-mail send or a failed
                // token creation, reaches the client as a 404 with the same text.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, "An error occurred while processing the login."));
            }
        }
    }
}
