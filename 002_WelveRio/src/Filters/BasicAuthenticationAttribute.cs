/*
 * Runs Basic authentication as a Web API authorization filter. OnAuthorizationAsync decodes the
 * Authorization header into a username and password. LogInUserAsync checks them with the OWIN
 * ApplicationUserManager and signs the user in through the OWIN authentication manager. On
 * success, a name-only principal is set on the thread and HttpContext. Every failure sets a 401
 * response, which stops the action from running, and only the missing-header case adds a Basic
 * challenge.
 */
using WelveRio.Helpers;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Properties;
using WelveRio.Providers;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using System;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace WelveRio.Filters
{
    public class BasicAuthenticationAttribute : AuthorizationFilterAttribute
    {
        private const string pelrimexRealm = "PELRIMEX Realm";
        public override async Task OnAuthorizationAsync(HttpActionContext context, System.Threading.CancellationToken cancellation)
        {
            // A missing header is the only case that sends WWW-Authenticate, which prompts clients
            // for Basic credentials.
            if (context.Request.Headers.Authorization == null)
            {
                context.Response = context.Request.CreateResponse(HttpStatusCode.Unauthorized);
                if (context.Response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    context.Response.Headers.Add("WWW-Authenticate", string.Format("Basic realm=\"{0}\"", pelrimexRealm));
                }
            }
            else
            {
                try
                {
                    // The header's scheme is not checked; only its parameter is base64-decoded,
                    // and a null or malformed parameter throws and becomes a 401 in the catch
                    // below.
                    var authenticationToken = context.Request.Headers.Authorization.Parameter;
                    string decodedAuthenticationToken = Encoding.UTF8.GetString(Convert.FromBase64String(authenticationToken));
                    // Credentials must split into exactly two parts: "user:pw" passes, while a
                    // password containing a colon, such as "user:a:b", gives three parts and is
                    // refused.
                    string[] credentials = decodedAuthenticationToken.Split(':');
                    if (credentials.Length != 2)
                    {
                        context.Response = context.Request.CreateResponse(HttpStatusCode.Unauthorized);
                    }
                    else
                    {
                        string username = credentials[0];
                        string password = credentials[1];

                        var loggedInResult = await LogInUserAsync(username, password, context, cancellation);
                        if (!loggedInResult)
                        {
                            context.Response = context.Request.CreateResponse(HttpStatusCode.Unauthorized); // Bad login
                        }
                        else
                        {
                            // The principal carries only the submitted username and no roles, so
                            // IsInRole is false for every role; the claims identities built in
                            // LogInUserAsync are not used here.
                            var identity = new GenericIdentity(username);
                            IPrincipal principal = new GenericPrincipal(identity, null);

                            Thread.CurrentPrincipal = principal;
                            if (HttpContext.Current != null)
                            {
                                HttpContext.Current.User = principal;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    context.Response = context.Request.CreateResponse(HttpStatusCode.Unauthorized);
                }
            }

            // The base call runs on every path, including after a 401 response has been set.
            await base.OnAuthorizationAsync(context, cancellation);
        }

        /// <summary>
        /// Returns true only when the user exists, LockoutEnabled is off and the stored hash
        /// matches; an unknown user, a lockout-enabled user or a wrong password all return false.
        /// </summary>
        private async Task<bool> LogInUserAsync(string username, string password, HttpActionContext context, CancellationToken cancellation)
        {
            ApplicationUserManager userManager = context.Request
                                .GetOwinContext()
                                .GetUserManager<ApplicationUserManager>();
            IAuthenticationManager authentication = context.Request.GetOwinContext().Authentication;

            AspNetUser user = await userManager.FindByNameAsync(username);
            if (user != null)
            {
                if (user.LockoutEnabled)
                {
                    return false;
                }
                // Verifies against the stored hash directly, and SuccessRehashNeeded counts as a
                // match; the hash is not rewritten here.
                PasswordVerificationResult checkPasswordResult =
                            userManager.PasswordHasher.VerifyHashedPassword(user.PasswordHash, password);
                if (checkPasswordResult == PasswordVerificationResult.Success ||
                    checkPasswordResult == PasswordVerificationResult.SuccessRehashNeeded)
                {
                    DateTimeOffset currentUtc = new SystemClock().UtcNow;
                    var expiredTokenAtSetting = AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_ExpireTime, Settings.Default.DefaultExpireTime);
                    DateTimeOffset expiredTokenAt = currentUtc.AddMinutes(expiredTokenAtSetting.GetValueOrDefault());

                    // Clears any external sign-in cookie, then signs in with both an OAuth-typed
                    // and a cookie-typed identity under the same properties built from the
                    // username.
                    authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);
                    ClaimsIdentity oAuthIdentity = await user.GenerateUserIdentityAsync(userManager, OAuthDefaults.AuthenticationType);
                    ClaimsIdentity cookieIdentity = await user.GenerateUserIdentityAsync(userManager, CookieAuthenticationDefaults.AuthenticationType);
                    AuthenticationProperties properties = ApplicationOAuthProvider.CreateProperties(user.UserName);

                    authentication.SignIn(properties, oAuthIdentity, cookieIdentity);
                    return true;
                }
            }

            return false;
        }
    }
}
