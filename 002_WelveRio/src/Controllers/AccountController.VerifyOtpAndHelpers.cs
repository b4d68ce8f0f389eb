/*
 * Implements anonymous account endpoints that check one-time codes and return a user's password
 * rules, plus helpers shared by the rest of the controller. Each endpoint branches on
 * ConnectionSQLModel.DBSystem: MSSQL and MySQL run inline Entity Framework queries on their own
 * contexts, PostgreSQL is handed to AccountPostgreSQL, and any other value gets a 404 response.
 * Every endpoint catches all exceptions and turns them into a 404 carrying the nested messages.
 * The helpers turn IdentityResult failures into BadRequest results, work out days left before a
 * password expires, make random passwords from a user's rules, build a PasswordValidator, and
 * check a protected device cookie.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.ModelBinding;
using System.Web.Security;
using AutoMapper;
using static WelveRio.Helpers.Constants;
using WelveRio.Models;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using WelveRio.Results;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using IdentityHelper = WelveRio.Models.IdentityHelper;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        /// <summary>
        /// Returns true only when the submitted code matches the stored one and is younger than
        /// OTPGenerator.TimeStep seconds. A wrong or expired code returns false and leaves the
        /// stored OTP fields in place, so the same code can be tried again while it is still fresh.
        /// </summary>
        [Route("VerifyOTP")]
        [AllowAnonymous]
        [HttpPost]
        [ResponseType(typeof(bool))]
        public IHttpActionResult VerifyOTP(VerifyOTPBindingModel model)
        {
            try
            {
                // Binding failures short-circuit with a 400 before any database work.
                if (!ModelState.IsValid) return BadRequest(ModelState);

                var result = false;
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (var context = new SQLServerEQQueryEntities())
                    {
                        var user = context.tQQAspNetUsers.Where(a => a.Email == model.Email).FirstOrDefault();
                        // These throws land in the catch below and reach the client as a 404 with
                        // this text.
                        if (user == null) throw new Exception("No user has this email");
                        if (String.IsNullOrEmpty(user.OTPCode) || !user.OTPCreatedDate.HasValue) throw new Exception("No OTP found for this email. Please request a new OTP code.");

                        var now = DateTime.Now;
                        // Elapsed seconds since the code was issued. OTPCreatedDate was just
                        // checked for a value, so GetValueOrDefault never supplies 0 here. For
                        // example, if TimeStep were 300 and the code was stored 310 seconds ago,
                        // 310 < 300 fails and the result stays false.
                        var spanSecond = ((now - user.OTPCreatedDate)?.TotalSeconds).GetValueOrDefault();

                        // The checks are joined by &&, so ValidateOTP is only called for a code
                        // that is still inside the time window.
                        if (spanSecond < OTPGenerator.TimeStep && !String.IsNullOrEmpty(user.OTPCode) &&
                            OTPGenerator.ValidateOTP(user.OTPSecretKey, model.Otp, 0, user.OTPCode))
                        {
                            result = true;

                            // Clearing code, timestamp and secret makes the OTP single-use: a
                            // second call then hits the "No OTP found" throw above.
                            user.OTPCode = null;
                            user.OTPCreatedDate = null;
                            user.OTPSecretKey = null;

                            context.tQQAspNetUsers.Attach(user);
                            // Marking the entity Modified makes SaveChanges write all of its
                            // columns, including the three nulls set above.
                            context.Entry(user).State = EntityState.Modified;
                            context.SaveChanges();
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    using (var context = new MySQLEQQueryEntities())
                    {
                        var user = context.tqqaspnetusers.Where(a => a.Email == model.Email).FirstOrDefault();
                        if (user == null) throw new Exception("No user has this email");
                        if (String.IsNullOrEmpty(user.OTPCode) || !user.OTPCreatedDate.HasValue) throw new Exception("No OTP found for this email. Please request a new OTP code.");

                        var now = DateTime.Now;
                        var spanSecond = ((now - user.OTPCreatedDate)?.TotalSeconds).GetValueOrDefault();

                        if (spanSecond < OTPGenerator.TimeStep && !String.IsNullOrEmpty(user.OTPCode) &&
                            OTPGenerator.ValidateOTP(user.OTPSecretKey, model.Otp, 0, user.OTPCode))
                        {
                            result = true;

                            user.OTPCode = null;
                            user.OTPCreatedDate = null;
                            user.OTPSecretKey = null;

                            context.tqqaspnetusers.Attach(user);
                            context.Entry(user).State = EntityState.Modified;
                            context.SaveChanges();
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    // The PostgreSQL path does its own lookup and returns the bool directly.
                    result = AccountPostgreSQL.VerifyOTPPostgreSQL(model);
                }
                else return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Flattens the exception and its inner exceptions into one string, with
                // "\r\nInnerException:" between messages, for the error body.
                var errorMessage = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage, ex));
            }
        }

        /// <summary>
        /// Same OTP check as VerifyOTP, but the user row must match both email and user name. On
        /// success under MSSQL it also writes an audit row and a pending email notification. MySQL
        /// and PostgreSQL return from inside the first dispatch, so only MSSQL reaches the logging
        /// block.
        /// </summary>
        [Route("VerifyOTPForgotUsername")]
        [AllowAnonymous]
        [HttpPost]
        [ResponseType(typeof(bool))]
        public async Task<IHttpActionResult> VerifyOTPForgotUsername(VerifyOTPBindingModel model)
        {
            try
            {
                if (!ModelState.IsValid) return BadRequest(ModelState);

                var result = false;
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (var context = new SQLServerEQQueryEntities())
                    {
                        var user = context.tQQAspNetUsers.Where(a => a.Email == model.Email && a.UserName == model.UserName).FirstOrDefault();
                        // The email-plus-name filter gives no hint about which of the two did not
                        // match.
                        if (user == null) throw new Exception("Invalid Username and/or Password");
                        if (String.IsNullOrEmpty(user.OTPCode) || !user.OTPCreatedDate.HasValue) throw new Exception("No OTP found for this email. Please request a new OTP code.");

                        var now = DateTime.Now;
                        var spanSecond = ((now - user.OTPCreatedDate)?.TotalSeconds).GetValueOrDefault();

                        if (spanSecond < OTPGenerator.TimeStep && !String.IsNullOrEmpty(user.OTPCode) &&
                            OTPGenerator.ValidateOTP(user.OTPSecretKey, model.Otp, 0, user.OTPCode))
                        {
                            result = true;

                            user.OTPCode = null;
                            user.OTPCreatedDate = null;
                            user.OTPSecretKey = null;

                            context.tQQAspNetUsers.Attach(user);
                            context.Entry(user).State = EntityState.Modified;
                            context.SaveChanges();
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    // The MySQL schema keeps no user audit or notification log: verified, the user name is mailed.
                    return await VerifyOTPForgotUsernameAsync(model);
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    // PostgreSQL does its own verification and follows-up and returns its bool
                    // here.
                    return Ok(await AccountPostgreSQL.VerifyOTPForgotUsernamePostgreSQL(model));
                }
                else return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));

                // A failed or expired code returns false without any audit or notification record.
                if (!result) return Ok(result);

                // Second dispatch on the database type: by this point only the MSSQL case can
                // still be running.
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (var context = new SQLServerEQQueryEntities())
                    {
                        // Inside this branch the type is MSSQL, so "other" is what gets passed.
                        // Element 0 of the returned array goes into AccessFrom and element 1 into
                        // Audit_UserName.
                        string[] userAgentAndIP = AuditHelper.GetUserAgentAndTOP(ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL ? "postgresql" : "other");

                        tQQAspNetUsersAudit aspNetUsersAudit = new tQQAspNetUsersAudit()
                        {
                            Audit_Action = PELRIMEXActionAudit.EMAILSEND.ToString(),
                            Audit_UserName = userAgentAndIP[1],
                            Audit_DateTime = DateTime.Now,
                            AccessFrom = userAgentAndIP[0]
                        };
                        // The audit row is saved on its own before being linked to the user in a
                        // second SaveChanges.
                        context.tQQAspNetUsersAudits.Add(aspNetUsersAudit);
                        context.SaveChanges();

                        // The user is fetched again by email alone in this new context; the
                        // earlier entity belonged to the disposed context above.
                        tQQAspNetUser tQQAspNetUser = context.tQQAspNetUsers.Where(a => a.Email == model.Email).FirstOrDefault();
                        tQQAspNetUser.AspNetUsersAudit = aspNetUsersAudit;
                        context.SaveChanges();

                        // The notification is recorded as NotSent on the EMAIL channel, addressed
                        // to the user's full name and email.
                        var mailLog3 =
                            new WelveRio.Models.ModelContexts.SQLServerContext.tQQNotificationLog
                            {
                                RecipientName = tQQAspNetUser.FirstName + " " + tQQAspNetUser.LastName,
                                RecipientEmail = tQQAspNetUser.Email,
                                Subject = "Ixnonix - Username",
                                SentStatus = Status.NotSent,
                                CommChannel = CommChannelType.EMAIL,
                                MessageType = MessageType.EMPTY
                            };

                        // CreateNotificationLog is handed this context, and the SaveChanges that
                        // follows commits whatever it added.
                        await mailLog3.CreateNotificationLog(context);
                        context.SaveChanges();
                    }
                }
                else return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                return Ok(result);
            }
            catch (Exception ex)
            {
                var errorMessage = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage, ex));
            }
        }

        /// <summary>
        /// Returns the password rules for the account being activated, identified by an encrypted
        /// user id. An account with no security-option row gets default rules instead of an error.
        /// </summary>
        [Route("GetPasswordRulesForActivation")]
        [AllowAnonymous]
        [HttpPost]
        [ResponseType(typeof(GetSecurityOptionViewModel))]
        public IHttpActionResult GetPasswordRulesForActivation(GetPasswordRulesBindingModel model)
        {
            try
            {
                if (!ModelState.IsValid) return BadRequest(ModelState);

                // Decrypts the client-supplied id before any lookup; all three database branches
                // use the decrypted value.
                string decryptedUserId = WelveRio.Helpers.SecureData.Decrypt(model.UserId,
                    "EMAIL_ENCRYPTION_KEY_PLACEHOLDER");

                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (var context = new SQLServerEQQueryEntities())
                    {
                        tQQSecurityOption tQQSecurityOption =
                            context.tQQSecurityOptions.Where(
                                e => e.AspNetUserId == decryptedUserId).FirstOrDefault();
                        // Defaults when the user has no row: length 6 with digit, lower, upper and
                        // non-alphanumeric all required. These match the fallback in
                        // SetNewPasswordValidator.
                        if (tQQSecurityOption == null)
                            return Ok(new GetSecurityOptionViewModel()
                            {
                                RequiredLength = 6,
                                RequireDigit = true,
                                RequireLowerCase = true,
                                RequireUpperCase = true,
                                RequireNonLetterOrDigit = true
                            });

                        // AutoMapper copies the entity's matching properties onto the view model.
                        GetSecurityOptionViewModel securityOptionViewModel =
                            AutoMapper.Mapper.Map<GetSecurityOptionViewModel>(tQQSecurityOption);

                        return Ok(securityOptionViewModel);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    using (var context = new MySQLEQQueryEntities())
                    {
                        tqqsecurityoption tQQSecurityOption =
                            context.tqqsecurityoptions.Where(
                                e => e.AspNetUserId == decryptedUserId).FirstOrDefault();
                        if (tQQSecurityOption == null)
                            return Ok(new GetSecurityOptionViewModel()
                            {
                                RequiredLength = 6,
                                RequireDigit = true,
                                RequireLowerCase = true,
                                RequireUpperCase = true,
                                RequireNonLetterOrDigit = true
                            });

                        GetSecurityOptionViewModel securityOptionViewModel =
                            AutoMapper.Mapper.Map<GetSecurityOptionViewModel>(tQQSecurityOption);

                        return Ok(securityOptionViewModel);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    // PostgreSQL gets the already decrypted id, as the other branches do.
                    return Ok(AccountPostgreSQL.GetPasswordRulesForActivationPostgreSQL(decryptedUserId));
                }
                else return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
            }
            catch (Exception ex)
            {
                var errorMessage = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage, ex));
            }
        }

        /// <summary>
        /// Looks up the user by email, then that user's security options. Unlike the activation
        /// endpoint, a missing options row is an error here, not a reason to use defaults.
        /// </summary>
        [Route("GetSecurityPasswordByEmail")]
        [AllowAnonymous]
        [HttpPost]
        [ResponseType(typeof(GetSecurityOptionViewModel))]
        public IHttpActionResult GetSecurityPasswordByEmail(GetSecurityOptionsByEmailBindingModel model)
        {
            try
            {
                if (!ModelState.IsValid) return BadRequest(ModelState);

                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (var context = new SQLServerEQQueryEntities())
                    {
                        var user = context.tQQAspNetUsers.Where(a => a.Email == model.Email).FirstOrDefault();
                        // Both the missing user and the missing options row turn into a 404
                        // through the catch below.
                        if (user == null) throw new Exception("No user has this email");

                        tQQSecurityOption tQQSecurityOption =
                            context.tQQSecurityOptions.Where(
                                e => e.AspNetUserId == user.Id).FirstOrDefault();
                        if (tQQSecurityOption == null)
                            throw new Exception($"{"User Security Option"} is not found.");

                        GetSecurityOptionViewModel securityOptionViewModel =
                            AutoMapper.Mapper.Map<GetSecurityOptionViewModel>(tQQSecurityOption);

                        return Ok(securityOptionViewModel);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    using (var context = new MySQLEQQueryEntities())
                    {
                        var user = context.tqqaspnetusers.Where(a => a.Email == model.Email).FirstOrDefault();
                        if (user == null) throw new Exception("No user has this email");

                        tqqsecurityoption tQQSecurityOption =
                            context.tqqsecurityoptions.Where(
                                e => e.AspNetUserId == user.Id).FirstOrDefault();

                        if (tQQSecurityOption == null)
                            throw new Exception($"{"User Security Option"} is not found.");

                        GetSecurityOptionViewModel securityOptionViewModel =
                            AutoMapper.Mapper.Map<GetSecurityOptionViewModel>(tQQSecurityOption);

                        return Ok(securityOptionViewModel);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    // PostgreSQL receives the whole binding model and does the email lookup
                    // itself.
                    return Ok(AccountPostgreSQL.GetSecurityPasswordByEmailPostgreSQL(model));
                }
                else return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
            }
            catch (Exception ex)
            {
                var errorMessage = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage, ex));
            }
        }

        /// <summary>
        /// Reads the OWIN authentication manager from the current request each time it is used.
        /// </summary>
        private IAuthenticationManager Authentication => Request.GetOwinContext().Authentication;

        #region Helpers

        /// <summary>
        /// Returns null when the IdentityResult succeeded, so a caller can go on when the result is
        /// null and return it otherwise. A null result becomes a 500, and a failure becomes a 400
        /// carrying every Identity error as a model-level error.
        /// </summary>
        private IHttpActionResult GetErrorResult(IdentityResult result)
        {
            if (result == null)
                return InternalServerError();

            // The ModelState check below only passes when no errors were added, such as when
            // Errors is null or empty and nothing was recorded earlier.
            if (!result.Succeeded)
            {
                if (result.Errors != null)
                    foreach (var error in result.Errors) ModelState.AddModelError("", error);

                if (ModelState.IsValid)
                    // No ModelState errors are available to send, so just return an empty BadRequest.
                    return BadRequest();

                return BadRequest(ModelState);
            }

            return null;
        }

        /// <summary>
        /// Same contract as GetErrorResult, but Identity's password messages are reworded before
        /// being added to ModelState.
        /// </summary>
        private IHttpActionResult GetErrorValidatePasswordResult(IdentityResult result)
        {
            if (result == null)
                return InternalServerError();

            if (!result.Succeeded)
            {
                if (result.Errors != null)
                    foreach (var error in result.Errors)
                    {
                        // The two replacements merge sentences. For example, "Passwords must have
                        // at least one non letter or digit character. Passwords must have at least
                        // one digit." becomes "Passwords must have at least one special character,
                        // one digit."
                        var reformattedError = error.Replace("non letter or digit character", "special character")
                                                    .Replace(". Passwords must have at least", ",");
                        ModelState.AddModelError("", reformattedError);
                    }

                if (ModelState.IsValid)
                    // No ModelState errors are available to send, so just return an empty BadRequest.
                    return BadRequest();

                return BadRequest(ModelState);
            }

            return null;
        }

        /// <summary>
        /// Same contract as GetErrorResult, except that a failure sends back a single plain message
        /// rather than the whole ModelState.
        /// </summary>
        private IHttpActionResult ShowErrorResult(IdentityResult result)
        {
            if (result == null)
                return InternalServerError();

            if (!result.Succeeded)
            {
                if (result.Errors != null)
                    foreach (var error in result.Errors)
                        ModelState.AddModelError("", error);

                if (ModelState.IsValid)
                    // No ModelState errors are available to send, so just return an empty BadRequest.
                    return BadRequest();

                // Returns only the first error of the first ModelState entry, so any other
                // Identity errors are dropped from the response.
                return BadRequest(ModelState.Values.ToList()[0].Errors.ToList()[0].ErrorMessage);
            }

            return null;
        }

        /// <summary>
        /// Days left before the password expires, counted from PasswordCreatedDate or, when that is
        /// null, from LastModifiedDate. A null or -1 effective-days value returns -1 unchanged, and
        /// the result is floored at 0. For example, 90 effective days with a password set 100 days
        /// ago gives 90 - 100 = -10, returned as 0, while one set 30 days ago gives 60.
        /// </summary>
        private int CalculatorExpirePasswordDay(int? PasswordEffectiveDays, DateTime? PasswordCreatedDate, DateTime LastModifiedDate)
        {
            int ret = -1;

            if (PasswordEffectiveDays.HasValue)
            {
                ret = PasswordEffectiveDays.Value;

                if (ret != -1)
                {
                    TimeSpan dateDiff = new TimeSpan();
                    if (PasswordCreatedDate.HasValue)
                    {
                        dateDiff = DateTime.Now.Subtract(PasswordCreatedDate.Value);
                    }
                    else
                    {
                        dateDiff = DateTime.Now.Subtract(LastModifiedDate);
                    }

                    // TimeSpan.Days counts only whole days, so 29.9 days elapsed subtracts 29.
                    ret = ret - dateDiff.Days;

                    ret = ret < 0 ? 0 : ret;
                }
            }

            return ret;
        }

        /// <summary>
        /// A Random subclass whose Sample draws from the system cryptographic generator instead of
        /// Random's own pseudo-random sequence.
        /// </summary>
        private sealed class CryptoRandom : Random
        {
            /// <summary>
            /// One static generator instance is shared by every CryptoRandom object.
            /// </summary>
            private static readonly RandomNumberGenerator Generator = RandomNumberGenerator.Create();

            protected override double Sample()
            {
                byte[] buffer = new byte[8];
                Generator.GetBytes(buffer);
                // Keeps the top 53 bits of 64 random bits and divides by 2^53. This gives a double
                // in [0, 1) that fills the full precision of the mantissa.
                return (BitConverter.ToUInt64(buffer, 0) >> 11) / (double)(1UL << 53);
            }
        }

        /// <summary>
        /// Builds a password that first gets one character from each required class, then fills up
        /// to RequiredLength from randomly chosen classes. With no options it uses length 8 and
        /// requires all four classes: 4 required characters plus 4 filler characters give 8.
        /// </summary>
        public static string GenerateRandomPassword(GetSecurityOptionViewModel opts = null)
        {
            if (opts == null)
                opts = new GetSecurityOptionViewModel()
                {
                    RequiredLength = 8,
                    RequireDigit = true,
                    RequireLowerCase = true,
                    RequireNonLetterOrDigit = true,
                    RequireUpperCase = true
                };

            // The uppercase set leaves out 'I' and the lowercase set leaves out 'l'. Any change
            // here changes what a generated password can contain.
            string[] randomChars = new[] {
                "ABCDEFGHJKLMNOPQRSTUVWXYZ",    // uppercase 
                "abcdefghijkmnopqrstuvwxyz",    // lowercase
                "0123456789",                   // digits
                "!@$?_-"                        // not alphanumeric
            };

            Random rand = new CryptoRandom();
            List<char> chars = new List<char>();

            // Each character is inserted at a random index below the current count. Next(0, 0)
            // returns 0, so the first character goes in at index 0.
            if (opts.RequireUpperCase)
                chars.Insert(rand.Next(0, chars.Count),
                    randomChars[0][rand.Next(0, randomChars[0].Length)]);

            if (opts.RequireLowerCase)
                chars.Insert(rand.Next(0, chars.Count),
                    randomChars[1][rand.Next(0, randomChars[1].Length)]);

            if (opts.RequireDigit)
                chars.Insert(rand.Next(0, chars.Count),
                    randomChars[2][rand.Next(0, randomChars[2].Length)]);

            if (opts.RequireNonLetterOrDigit)
                chars.Insert(rand.Next(0, chars.Count),
                    randomChars[3][rand.Next(0, randomChars[3].Length)]);

            // Filling starts from the count of required characters already placed. If
            // RequiredLength is smaller than that count, nothing is added and the password is
            // longer than RequiredLength.
            for (int i = chars.Count; i < opts.RequiredLength; i++)
            {
                // A class is picked uniformly first and then a character within it, so each digit
                // and each symbol is more likely than any single letter.
                string rcs = randomChars[rand.Next(0, randomChars.Length)];
                chars.Insert(rand.Next(0, chars.Count),
                    rcs[rand.Next(0, rcs.Length)]);
            }

            return new string(chars.ToArray());
        }

        /// <summary>
        /// Builds a PasswordValidator from the user's stored security options, found by user id for
        /// the active database. Defaults apply when nothing is found.
        /// </summary>
        private PasswordValidator SetNewPasswordValidator(string userId)
        {
            GetSecurityOptionViewModel securityOptionViewModel = null;

            if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
            {
                using (var context = new SQLServerEQQueryEntities())
                {
                    tQQSecurityOption tQQSecurityOption =
                        context.tQQSecurityOptions.Where(
                            e => e.AspNetUserId == userId).FirstOrDefault();
                    // Without the user's own row the default rules below apply, as on activation.
                    if (tQQSecurityOption != null)
                        securityOptionViewModel =
                            AutoMapper.Mapper.Map<GetSecurityOptionViewModel>(tQQSecurityOption);
                }
            }
            else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
            {
                using (var context = new MySQLEQQueryEntities())
                {
                    tqqsecurityoption tQQSecurityOption =
                        context.tqqsecurityoptions.Where(
                            e => e.AspNetUserId == userId).FirstOrDefault();
                    // Without the user's own row the default rules below apply, as on activation.
                    if (tQQSecurityOption != null)
                        securityOptionViewModel =
                            AutoMapper.Mapper.Map<GetSecurityOptionViewModel>(tQQSecurityOption);
                }
            }
            else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
            {
                // PostgreSQL uses the same rule lookup as the activation endpoint, given the plain
                // user id.
                securityOptionViewModel = AccountPostgreSQL.GetPasswordRulesForActivationPostgreSQL(userId);
            }

            // With no options, the defaults are length 6 and all four classes required. With
            // options, a null flag counts as false because of the == true test, and a null
            // RequiredLength becomes 0.
            PasswordValidator passwordValidator = new PasswordValidator()
            {
                RequiredLength = securityOptionViewModel == null ? 6 : securityOptionViewModel.RequiredLength.GetValueOrDefault(),
                RequireNonLetterOrDigit = securityOptionViewModel == null || securityOptionViewModel.RequireNonLetterOrDigit == true,
                RequireDigit = securityOptionViewModel == null || securityOptionViewModel.RequireDigit == true,
                RequireLowercase = securityOptionViewModel == null || securityOptionViewModel.RequireLowerCase == true,
                RequireUppercase = securityOptionViewModel == null || securityOptionViewModel.RequireUpperCase == true
            };

            return passwordValidator;
        }

        /// <summary>
        /// True only when the request carries a device cookie that MachineKey can unprotect, that
        /// holds exactly "email|expiry", that has not expired in UTC, and whose email matches
        /// userEmail without regard to case. Any failure along the way, including a thrown
        /// exception, gives false.
        /// </summary>
        private bool IsDeviceVerified(string userEmail)
        {
            if (string.IsNullOrEmpty(userEmail))
                return false;

            try
            {
                HttpCookie cookie = HttpContext.Current.Request.Cookies["PELRIMEXVerifiedDevice"];
                if (cookie == null || string.IsNullOrEmpty(cookie.Value))
                    return false;

                // A cookie value that is not valid Base64 throws here and ends in the catch as
                // false.
                byte[] protectedCookieBytes = Convert.FromBase64String(cookie.Value);
                if (protectedCookieBytes == null || protectedCookieBytes.Length == 0)
                    return false;

                // The purpose string must match the one used when the cookie was protected, or
                // unprotection fails. A failed or tampered payload throws and is caught below.
                byte[] unprotectedBytes = MachineKey.Unprotect(
                    protectedCookieBytes,
                    "PELRIMEXVerifiedDevice");

                if (unprotectedBytes == null || unprotectedBytes.Length == 0)
                    return false;

                string unprotectedData = Encoding.UTF8.GetString(unprotectedBytes);

                // The payload must split into exactly two parts, so an email that itself contains
                // '|' never verifies.
                var parts = unprotectedData.Split('|');
                if (parts.Length != 2)
                    return false;

                // RoundtripKind keeps the time kind written in the timestamp, so a UTC value stays
                // UTC for the comparison below.
                if (!DateTime.TryParse(parts[1], CultureInfo.InvariantCulture,
                       DateTimeStyles.RoundtripKind, out DateTime storedExpiry))
                    return false;

                if (DateTime.UtcNow > storedExpiry)
                    return false;

                var storedEmail = parts[0];

                // Checking the email stops a cookie issued for one account from verifying the
                // device for another.
                if (!string.Equals(storedEmail, userEmail, StringComparison.OrdinalIgnoreCase))
                    return false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
