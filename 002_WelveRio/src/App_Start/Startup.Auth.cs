using System;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using Owin;
using WelveRio.Properties;
using WelveRio.Providers;

namespace WelveRio
{
    public partial class Startup
    {
        /// <summary>Reads and, in the Login actions, issues bearer tokens (AccessTokenFormat.Protect).</summary>
        public static OAuthBearerAuthenticationOptions OAuthBearerOptions { get; private set; }

        public static OAuthAuthorizationServerOptions OAuthOptions { get; private set; }

        public static string PublicClientId { get; private set; }

        /// <summary>
        /// Per request: the Identity context and the ApplicationUserManager over it. Then the cookie
        /// sign-in, the token endpoint at /Token (grant_type=password through ApplicationOAuthProvider)
        /// and bearer token authentication. The token endpoint and the bearer middleware protect
        /// tickets with the same machineKey-derived keys, so either's tokens are read by the other.
        /// </summary>
        public void ConfigureAuth(IAppBuilder app)
        {
            app.CreatePerOwinContext(ApplicationDbContext.Create);
            app.CreatePerOwinContext<ApplicationUserManager>(ApplicationUserManager.Create);

            app.UseCookieAuthentication(new CookieAuthenticationOptions());

            PublicClientId = "self";
            OAuthOptions = new OAuthAuthorizationServerOptions
            {
                TokenEndpointPath = new PathString("/Token"),
                Provider = new ApplicationOAuthProvider(PublicClientId),
                AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(Settings.Default.DefaultExpireTime),
                // The site is served over plain http behind nginx on 127.0.0.1.
                AllowInsecureHttp = true
            };
            OAuthBearerOptions = new OAuthBearerAuthenticationOptions();

            app.UseOAuthAuthorizationServer(OAuthOptions);
            app.UseOAuthBearerAuthentication(OAuthBearerOptions);
        }
    }
}
