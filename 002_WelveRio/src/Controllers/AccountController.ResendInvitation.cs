/*
 * Reissues a set-password invitation to a user who has not yet confirmed their email. It checks
 * the caller's role, then reads the user's flags and contact fields from whichever of three
 * database backends is configured. Users who are already confirmed, have lockout enabled, or lack
 * a usable address are rejected. For the rest, a fresh reset token from UserManager and the
 * encrypted user id go into a link, which is mailed through EmailService and recorded in the audit
 * log. Any exception raised along the way is turned into an error response by the catch block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web;
using System.Net.Http;
using System.Net;
using Microsoft.AspNet.Identity;
using WelveRio.Models;
using WelveRio.Models.ModelContexts;
using MySQLContext = WelveRio.Models.ModelContexts.MySQLContext;
using PostgreSQLContext = WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Models.DataControllerModels;
using System.Text.RegularExpressions;
using System.Web.UI;
using Newtonsoft.Json;

namespace WelveRio.Controllers
{
    public partial class AccountController
    {
        /// <summary>
        /// Re-sends the account invitation / set-password email to a user who
        /// hasn't confirmed their email yet (EmailConfirmed == false).
        ///
        /// The endpoint generates a fresh password-reset token, builds the
        /// management URL (`/#!/setpassword?userId=…&token=…`),
        /// and emails it via the configured EmailService.
        ///
        /// Restricted to security admins. No body required — the user is
        /// identified by the {id} route segment.
        /// </summary>
        [Route("ResendInvitation/{id}")]
        [HttpPost]
        public async Task<IHttpActionResult> ResendInvitation(string id)
        {
            // Every exception thrown in this block, whether from the role check, a missing user or
            // a validation rule, ends up in the catch below and reaches the client as a 404
            // carrying the message text.
            try
            {
                // ── Role check: only SecurityAdmin can resend ──────────────
                var currentUserId = HttpContext.Current.User.Identity.GetUserId();
                var requiredRole = Constants.PELRIMEXRole.SecurityAdmin;
                var requiredLevel = Constants.PELRIMEXPermissionLevel.Use;
                // The caller's id from the current identity must hold SecurityAdmin at Use level;
                // a false result stops the request before any database is opened.
                var isRoleValid = Utility.VerifyUserRole(currentUserId, requiredRole, requiredLevel);
                if (!isRoleValid)
                {
                    var exceptionMessage = $"Requires role level '{Utility.GetEnumDescription(requiredRole)} - {requiredLevel.ToString()}' for this action.";
                    throw new Exception(exceptionMessage);
                }

                // These locals are filled by whichever backend branch runs, so the checks after
                // the branches behave the same for all three databases.
                string Email = null;
                string OwnName = null;
                string UserNameToEmail = null;
                bool EmailConfirmed = false;
                bool LockoutEnabled = false;

                // Each branch opens its own context, copies the five needed fields and disposes
                // the context before token generation, so no connection stays open across the
                // later awaits.
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    using (var db = new SQLServerEQQueryEntities())
                    {
                        var user = db.tQQAspNetUsers.Where(u => u.Id == id).FirstOrDefault();
                        // An unknown id produces this exception, which the catch turns into a 404
                        // with the text "User is not found."
                        if (user == null) throw new Exception(string.Format("{0} is not found.", "User"));
                        EmailConfirmed = user.EmailConfirmed;
                        LockoutEnabled = user.LockoutEnabled;
                        Email = user.Email;
                        OwnName = user.OwnName;
                        UserNameToEmail = user.UserName;
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    using (var db = new MySQLContext.MySQLEQQueryEntities())
                    {
                        var user = db.tqqaspnetusers.Where(u => u.Id == id).FirstOrDefault();
                        if (user == null) throw new Exception(string.Format("{0} is not found.", "User"));
                        EmailConfirmed = user.EmailConfirmed;
                        LockoutEnabled = user.LockoutEnabled;
                        Email = user.Email;
                        OwnName = user.OwnName;
                        UserNameToEmail = user.UserName;
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    using (var db = new PostgreSQLContext.PostgreSQLEQQueryEntities())
                    {
                        var user = db.tQQAspNetUsers.Where(u => u.Id == id).FirstOrDefault();
                        if (user == null) throw new Exception(string.Format("{0} is not found.", "User"));
                        EmailConfirmed = user.EmailConfirmed;
                        LockoutEnabled = user.LockoutEnabled;
                        Email = user.Email;
                        OwnName = user.OwnName;
                        UserNameToEmail = user.UserName;
                    }
                }
                else
                {
                    // An unrecognised DBSystem returns its 404 directly, without going through the
                    // catch block.
                    return ResponseMessage(Request.CreateErrorResponse(
                        HttpStatusCode.NotFound,
                        "Cannot identify system database type."));
                }

                // A confirmed user already has a password, so the separate reset-password flow is
                // required instead.
                if (EmailConfirmed)
                {
                    throw new Exception("This user has already activated their account. Use Reset Password instead.");
                }

                // Only the LockoutEnabled flag is tested here; no lockout end date is consulted.
                if (LockoutEnabled)
                {
                    throw new Exception("Cannot resend invitation: the user account is currently locked. Unlock the account first.");
                }

                if (string.IsNullOrWhiteSpace(Email))
                {
                    throw new Exception("Cannot resend invitation: user does not have a valid email address.");
                }

                if (!Regex.IsMatch(Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                {
                    throw new Exception("The user's email address format is invalid. Please update the email before resending the invitation.");
                }

                // ── Build the management URL ───────────────────────────────
                var currentRequest = HttpContext.Current.Request;
                // Uri.Authority holds the host plus any non-default port, for example
                // "example.org:8443", so the link points back to the host and port that received
                // this request.
                var authority = currentRequest.Url.Authority;
                var isSecureConnection = currentRequest.IsSecureConnection;

                // The client IP is captured here only for the audit entry written after the email
                // is queued.
                string clientIPAddress = LicenseHelperWrapper.GetClientIPAddress();

                // ── Generate a fresh password-reset token ──────────────────
                string code = await UserManager.GeneratePasswordResetTokenAsync(id).ConfigureAwait(false);

                string userCode = code;
                string username = UserNameToEmail;
                // The token is generated for the raw id, but the link carries the encrypted form
                // of the id rather than the id itself.
                string userId = SecureData.Encrypt(id, "EMAIL_ENCRYPTION_KEY_PLACEHOLDER");
                string host = authority;

                // Because && binds tighter than ?:, the whole conjunction is the condition. For
                // example, "app.example.org" over TLS gives "https", "localhost:44300" over TLS
                // gives "http", and any non-TLS request gives "http".
                var httpsSuffix = !host.Contains("localhost")
                        && !host.StartsWith("192.168.")
                        && isSecureConnection ? "s" : "";
                string protocol = $"http{httpsSuffix}";
                var baseUrl = $"{protocol}://{host}";
                // Both values are URL-encoded because characters such as '+', '/' or '=' in the
                // token or the encrypted id would otherwise be altered or split when the query
                // string is parsed.
                var setPasswordUrl = $"{baseUrl}/#!/setpassword?userId={HttpUtility.UrlEncode(userId)}&token={HttpUtility.UrlEncode(userCode)}";

                EmailService emailService = new EmailService();
                // In the format string, {0} is the display name, {1} the username, {2} the link
                // (used twice, as the anchor and as plain text) and {3} the application name. The
                // expiry mentioned in the text is not set here; it comes from the token provider
                // configured for UserManager.
                IdentityMessage message = new IdentityMessage()
                {
                    Destination = Email,
                    Subject = "Welcome to Quick Query Web App - Set Your Password",
                    Body = string.Format(
                        "Dear {0},<br /><br />" +
                        "An account has been created for you in {3}.<br />" +
                        "Username: <b>{1}</b><br /><br />" +
                        "Please click the link below to set your password. The link will expire after 24 hours.<br />" +
                        "<a href='{2}'>Set Your Password</a><br /><br />" +
                        "If the button does not work, copy and paste the following URL into your browser:<br />" +
                        "{2}<br /><br />" +
                        "This email is automatically generated by PELRIMEX. Please do not reply to this email.<br /><br />" +
                        "PELRIMEX Support",
                        OwnName,
                        UserNameToEmail,
                        setPasswordUrl,
                        "Quick Query Web App")
                };

                var sendEmailTask = emailService.SendEmailAsync(message);

                // The audit entry records the calling admin, the action name, a JSON object
                // holding the target UserId and UserName, and the client IP captured earlier.
                await AuditLoggerService.LogAdminActionAsync(currentUserId, "ResendInvitation", 
                        JsonConvert.SerializeObject(new { UserId = id, UserName = UserNameToEmail }), clientIPAddress).ConfigureAwait(false);

                return Ok(new ResendInvitationViewModel()
                {
                    Success = true,
                    Message = "Invitation email has been resent successfully."
                });
            }
            catch (Exception ex)
            {
                string allMessages = Utility.GetAllMessages(ex, "\r\nInnerException:");
                // All nested exception messages are joined with "\r\nInnerException:" between
                // them, and the status is NotFound whatever the cause was.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, allMessages, ex));
            }
        }
    }
}
