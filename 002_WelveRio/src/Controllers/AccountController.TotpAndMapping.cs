/*
 * Backs the account controller's TOTP login step and its user mapping. VerifyLoginTotp finds the
 * user by email in the SQL Server, MySQL or PostgreSQL context chosen by
 * ConnectionSQLModel.DBSystem. It checks the code against that user's active, verified TOTP device
 * and stamps the device's last use. When the request and configuration both allow it,
 * SetDeviceVerifiedCookie then writes a protected trust cookie. Nested helpers read an external
 * login from a claims identity and make random OAuth state strings, and the mapping methods turn a
 * SQL Server or MySQL user entity into GetSecurityUserViewModel, patching fields after AutoMapper
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using AutoMapper;
using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Services;
using WelveRio.Providers;
using WelveRio.Results;
using WelveRio.Helpers;
using SqlServerModels = WelveRio.Models.ModelContexts.SQLServerContext;
using PostgreSqlModels = WelveRio.Models.ModelContexts.PostgreSQLContext;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        #region ExternalLoginData
        /// <summary>
        /// Holds the provider name, the provider's user key and an optional display name taken from
        /// an external sign-in identity.
        /// </summary>
        private class ExternalLoginData
        {
            public string LoginProvider { get; set; }
            public string ProviderKey { get; set; }
            public string UserName { get; set; }

            /// <summary>
            /// Rebuilds the claims with LoginProvider as the issuer, so each claim keeps a record
            /// of which provider vouched for it; the name claim is added only when a user name was
            /// captured.
            /// </summary>
            public IList<Claim> GetClaims()
            {
                IList<Claim> claims = new List<Claim>();
                claims.Add(new Claim(ClaimTypes.NameIdentifier, ProviderKey, null, LoginProvider));

                if (UserName != null)
                {
                    claims.Add(new Claim(ClaimTypes.Name, UserName, null, LoginProvider));
                }

                return claims;
            }

            /// <summary>
            /// Returns null rather than throwing whenever the identity cannot describe an external
            /// login, so callers only need a null check.
            /// </summary>
            public static ExternalLoginData FromIdentity(ClaimsIdentity identity)
            {
                if (identity == null)
                {
                    return null;
                }

                Claim providerKeyClaim = identity.FindFirst(ClaimTypes.NameIdentifier);

                // The issuer names the provider and the value is the provider's key, so a claim
                // missing either cannot identify an external account.
                if (providerKeyClaim == null || String.IsNullOrEmpty(providerKeyClaim.Issuer)
                    || String.IsNullOrEmpty(providerKeyClaim.Value))
                {
                    return null;
                }

                // A claim issued by the default (local) issuer was produced by this application,
                // not by an external provider, so it is not treated as an external login.
                if (providerKeyClaim.Issuer == ClaimsIdentity.DefaultIssuer)
                {
                    return null;
                }

                return new ExternalLoginData
                {
                    LoginProvider = providerKeyClaim.Issuer,
                    ProviderKey = providerKeyClaim.Value,
                    UserName = identity.FindFirstValue(ClaimTypes.Name)
                };
            }
        }

        /// <summary>
        /// Makes unguessable state strings from one static generator instance shared by every call.
        /// </summary>
        private static class RandomOAuthStateGenerator
        {
            private static RandomNumberGenerator _random = new RNGCryptoServiceProvider();

            public static string Generate(int strengthInBits)
            {
                // Only whole bytes can be drawn, so the bit strength must map to an exact byte
                // count.
                if (strengthInBits % 8 != 0)
                {
                    throw new ArgumentException("strengthInBits must be evenly divisible by 8.", "strengthInBits");
                }

                int strengthInBytes = strengthInBits / 8;

                byte[] data = new byte[strengthInBytes];
                _random.GetBytes(data);
                // UrlTokenEncode yields URL-safe base64 with the padding replaced by a count
                // digit; 256 bits gives 32 bytes, 44 base64 characters with one '=', which becomes
                // 43 characters plus "1".
                return System.Web.HttpServerUtility.UrlTokenEncode(data);
            }
        }
        #endregion

        /// <summary>
        /// Marks this browser as having passed TOTP for rememberDeviceDays days by writing an
        /// encrypted cookie that holds the email and the expiry time.
        /// </summary>
        private void SetDeviceVerifiedCookie(string userEmail, int rememberDeviceDays)
        {
            // 把 userEmail 和到期時間做成純文字，並用 MachineKey.Protect() 加密
            DateTime expires = DateTime.UtcNow.AddDays(rememberDeviceDays);
            // The "O" round-trip format keeps the UTC marker, so the expiry can be parsed back
            // exactly; the pipe separates it from the email.
            string plain = userEmail + "|" + expires.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            // The purpose string binds the ciphertext to this use, and the same string must be
            // passed to MachineKey.Unprotect to read the cookie back.
            byte[] protectedBytes = System.Web.Security.MachineKey.Protect(
                System.Text.Encoding.UTF8.GetBytes(plain),
                "PELRIMEXVerifiedDevice"
            );

            // 經過加密的結果再進行base64編碼後才能放在 Cookie Value 中
            if (protectedBytes == null || protectedBytes.Length == 0)
                return;

            // The binary output cannot go into a cookie value as is, so it is carried as base64.
            string base64 = Convert.ToBase64String(protectedBytes);

            // Set-Cookie 直接寫出（HttpOnly、Secure、Path、Expires、SameSite=Lax）：Mono 的 System.Web 沒有 HttpCookie.SameSite
            System.Web.HttpContext.Current.Response.AppendHeader("Set-Cookie", "PELRIMEXVerifiedDevice=" + base64
                + "; expires=" + expires.ToString("R", CultureInfo.InvariantCulture) + "; path=/"
                + (System.Web.HttpContext.Current.Request.IsSecureConnection ? "; secure" : "") + "; HttpOnly; SameSite=Lax");
        }

        // Post api/v1/Account/VerifyLoginTotp
        [AllowAnonymous]
        [Route("VerifyLoginTotp")]
        [HttpPost]
        [ResponseType(typeof(BooleanViewModel))]
        public IHttpActionResult VerifyLoginTotp(VerifyLoginOtpModel model)
        {
            // Rejects requests whose model binding or validation attributes failed before any
            // database work begins.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // Both values are required even after validation, because the lookup and the code
                // check cannot run on an empty email or code.
                if (string.IsNullOrEmpty(model.UserEmail) || string.IsNullOrEmpty(model.Otp))
                {
                    return BadRequest("Email and OTP code are required.");
                }

                // Stays false unless a matching device accepts the code, so an unknown email, a
                // missing device and a wrong code all return the same false result.
                bool isValid = false;

                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    using (var dbContext = new SQLServerEQQueryEntities())
                    {
                        var user = dbContext.tQQAspNetUsers.FirstOrDefault(u => u.Email == model.UserEmail);
                        if (user != null)
                        {
                            // Only a TOTP device that is both active and verified can satisfy the
                            // login; if several match, the first one returned is used.
                            var device = dbContext.tQQMfaDevices.FirstOrDefault(d => d.UserId == user.Id && d.DeviceType == "TOTP" && d.IsActive && d.IsVerified);
                            if (device != null)
                            {
                                // The window setting lets codes from neighbouring time steps pass,
                                // covering clock drift between the server and the authenticator
                                // app.
                                isValid = OTPGenerator.ValidateOTP(device.SecretKey, model.Otp, MfaConfigurationHelper.OtpTotpWindowSteps);
                                if (isValid)
                                {
                                    // The last-use time is saved before the cookie is written, so
                                    // a successful check is recorded even if cookie writing later
                                    // fails.
                                    device.LastUsedAt = DateTime.UtcNow;
                                    dbContext.SaveChanges();
                                    
                                    // Handle Device Trust token
                                    if (model.RememberDevice && MfaConfigurationHelper.MfaRememberDeviceEnabled)
                                    {
                                        SetDeviceVerifiedCookie(user.Email, MfaConfigurationHelper.MfaRememberDeviceDays);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    using (var dbContext = new MySQLEQQueryEntities())
                    {
                        // Same steps as the SQL Server branch, against the MySQL entity set names.
                        var user = dbContext.tqqaspnetusers.FirstOrDefault(u => u.Email == model.UserEmail);
                        if (user != null)
                        {
                            var device = dbContext.tqqmfadevices.FirstOrDefault(d => d.UserId == user.Id && d.DeviceType == "TOTP" && d.IsActive && d.IsVerified);
                            if (device != null)
                            {
                                isValid = OTPGenerator.ValidateOTP(device.SecretKey, model.Otp, MfaConfigurationHelper.OtpTotpWindowSteps);
                                if (isValid)
                                {
                                    device.LastUsedAt = DateTime.UtcNow;
                                    dbContext.SaveChanges();
                                    
                                    if (model.RememberDevice && MfaConfigurationHelper.MfaRememberDeviceEnabled)
                                    {
                                        SetDeviceVerifiedCookie(user.Email, MfaConfigurationHelper.MfaRememberDeviceDays);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    using (var dbContext = new PostgreSQLEQQueryEntities())
                    {
                        // Same steps as the SQL Server branch, against the PostgreSQL context.
                        var user = dbContext.tQQAspNetUsers.FirstOrDefault(u => u.Email == model.UserEmail);
                        if (user != null)
                        {
                            var device = dbContext.tQQMfaDevices.FirstOrDefault(d => d.UserId == user.Id && d.DeviceType == "TOTP" && d.IsActive && d.IsVerified);
                            if (device != null)
                            {
                                isValid = OTPGenerator.ValidateOTP(device.SecretKey, model.Otp, MfaConfigurationHelper.OtpTotpWindowSteps);
                                if (isValid)
                                {
                                    device.LastUsedAt = DateTime.UtcNow;
                                    dbContext.SaveChanges();
                                    
                                    if (model.RememberDevice && MfaConfigurationHelper.MfaRememberDeviceEnabled)
                                    {
                                        SetDeviceVerifiedCookie(user.Email, MfaConfigurationHelper.MfaRememberDeviceDays);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // An unrecognised database setting ends the request with 404 before any user
                    // lookup.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }

                return Ok(new BooleanViewModel(isValid));
            }
            catch (Exception ex)
            {
                // Flattens the exception and its inner exceptions into one message so the 400
                // response shows the whole chain.
                string ErrorMessages = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(this.Request.CreateErrorResponse(HttpStatusCode.BadRequest, ErrorMessages, ex));
            }
        }


        /// <summary>
        /// Draws 32 random bytes, so the result is always 44 base64 characters ending in one '=';
        /// it may contain '+' and '/', which are not URL-safe.
        /// </summary>
        private string GenerateSecureToken()
        {
            // A new generator is created and disposed on each call, so nothing is shared between
            // calls.
            using (var rng = new RNGCryptoServiceProvider())
            {
                byte[] randomBytes = new byte[32];
                rng.GetBytes(randomBytes);
                return Convert.ToBase64String(randomBytes);
            }
        }

        /// <summary>
        /// Returns the client address, falling back to "Unknown" when there is no current HTTP
        /// context or reading the server variables throws.
        /// </summary>
        private string GetUserIpAddress()
        {
            try
            {
                // Behind a proxy the forwarded header lists addresses as "client, proxy1, ...";
                // the first entry is taken as is, without trimming spaces.
                if (System.Web.HttpContext.Current?.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] != null)
                    return System.Web.HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"].Split(',')[0];
                return System.Web.HttpContext.Current?.Request.ServerVariables["REMOTE_ADDR"] ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Builds the view model for a SQL Server user: AutoMapper copies the plain fields, then
        /// password expiry, databases, roles and the default flag are filled in by hand.
        /// </summary>
        private GetSecurityUserViewModel MapToGetSecurityUserViewModel(SqlServerModels.tQQAspNetUser f)
        {
            GetSecurityUserViewModel User = Mapper.Map<GetSecurityUserViewModel>(f);
            if (f.tQQSecurityOptions.FirstOrDefault() != null)
            {
                SqlServerModels.tQQSecurityOption SecurityOption = f.tQQSecurityOptions.FirstOrDefault();
                // Replaces the mapped PasswordEffectiveDays with the value
                // CalculatorExpirePasswordDay derives from the stored days, creation date and last
                // change, using only the first security option.
                User.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(SecurityOption.PasswordEffectiveDays, SecurityOption.PasswordCreatedDate, SecurityOption.LastModifiedDate);
            }
            // Each user-database link is mapped to its database, so the list has one entry per
            // link row.
            User.Databases = f.tQQUserDatabases.AsEnumerable().Select(udb => Mapper.Map<GetDatabaseViewModel>(udb.tQQDatabase)).ToList();
            // Per-assignment permission flags live on the user-role link rather than the role, so
            // they are copied onto each mapped role.
            User.SecurityRoles = f.tQQAspNetUserRoles.AsEnumerable().Select(ur =>
            {
                var roleModel = Mapper.Map<GetSecurityRoleViewModel>(ur.tQQAspNetRole);
                roleModel.UseQQ = ur.UseQQ;
                roleModel.ManageQQ = ur.ManageQQ;
                roleModel.ManageView = ur.ManageView;
                roleModel.SettingsAdmin = ur.SettingsAdmin;
                roleModel.SecurityAdmin = ur.SecurityAdmin;
                roleModel.UpdateAppData = ur.UpdateAppData;
                roleModel.ManageFunction = ur.ManageFunction;
                return roleModel;
            }).ToList();
            // Users whose name is listed in Constants.DefaultUser are flagged as default accounts.
            User.IsDefault = Constants.DefaultUser.Contains(f.UserName);
            return User;
        }

        /// <summary>
        /// Produces the same view model by the same steps as the SQL Server overload above.
        /// </summary>
        private GetSecurityUserViewModel MapToSecurityUserViewModel(SqlServerModels.tQQAspNetUser f)
        {
            GetSecurityUserViewModel User = Mapper.Map<GetSecurityUserViewModel>(f);
            if (f.tQQSecurityOptions.FirstOrDefault() != null)
            {
                SqlServerModels.tQQSecurityOption SecurityOption = f.tQQSecurityOptions.FirstOrDefault();
                User.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(SecurityOption.PasswordEffectiveDays, SecurityOption.PasswordCreatedDate, SecurityOption.LastModifiedDate);
            }
            User.Databases = f.tQQUserDatabases.AsEnumerable().Select(udb => Mapper.Map<GetDatabaseViewModel>(udb.tQQDatabase)).ToList();
            User.SecurityRoles = f.tQQAspNetUserRoles.AsEnumerable().Select(ur =>
            {
                var roleModel = Mapper.Map<GetSecurityRoleViewModel>(ur.tQQAspNetRole);
                roleModel.UseQQ = ur.UseQQ;
                roleModel.ManageQQ = ur.ManageQQ;
                roleModel.ManageView = ur.ManageView;
                roleModel.SettingsAdmin = ur.SettingsAdmin;
                roleModel.SecurityAdmin = ur.SecurityAdmin;
                roleModel.UpdateAppData = ur.UpdateAppData;
                roleModel.ManageFunction = ur.ManageFunction;
                return roleModel;
            }).ToList();
            User.IsDefault = Constants.DefaultUser.Contains(f.UserName);
            return User;
        }

        /// <summary>
        /// MySQL overload: same mapping steps over the lower-case MySQL entity and navigation
        /// names.
        /// </summary>
        private GetSecurityUserViewModel MapToGetSecurityUserViewModel(tqqaspnetuser f)
        {
            GetSecurityUserViewModel User = Mapper.Map<GetSecurityUserViewModel>(f);
            if (f.tqqsecurityoptions.FirstOrDefault() != null)
            {
                tqqsecurityoption SecurityOption = f.tqqsecurityoptions.FirstOrDefault();
                // Password expiry again comes from the first security option only; users without
                // one keep the value AutoMapper produced.
                User.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(SecurityOption.PasswordEffectiveDays, SecurityOption.PasswordCreatedDate, SecurityOption.LastModifiedDate);
            }
            User.Databases = f.tqquserdatabases.AsEnumerable().Select(udb => Mapper.Map<GetDatabaseViewModel>(udb.tqqdatabase)).ToList();
            User.SecurityRoles = f.tqqaspnetuserroles.AsEnumerable().Select(ur =>
            {
                var roleModel = Mapper.Map<GetSecurityRoleViewModel>(ur.tqqaspnetrole);
                roleModel.UseQQ = ur.UseQQ;
                roleModel.ManageQQ = ur.ManageQQ;
                roleModel.ManageView = ur.ManageView;
                roleModel.SettingsAdmin = ur.SettingsAdmin;
                roleModel.SecurityAdmin = ur.SecurityAdmin;
                roleModel.UpdateAppData = ur.UpdateAppData;
                roleModel.ManageFunction = ur.ManageFunction;
                return roleModel;
            }).ToList();
            User.IsDefault = Constants.DefaultUser.Contains(f.UserName);
            return User;
        }
    }
}
