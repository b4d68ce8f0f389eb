// Replaces Microsoft.Owin.Security.Cookies (CookieAuthenticationDefaults, CookieAuthenticationOptions,
// CookieAuthenticationMiddleware) and Owin.CookieAuthenticationExtensions (Microsoft.Owin.Security.Cookies
// package, not served). A sign-in of an identity of the middleware's type writes a protected
// ticket cookie; a sign-out of that type deletes it; a request carrying a valid, unexpired cookie
// is authenticated as that identity.
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.Cookies
{
    public static class CookieAuthenticationDefaults
    {
        public const string AuthenticationType = "Cookies";
        public const string CookiePrefix = ".AspNet.";
    }

    public class CookieAuthenticationOptions : AuthenticationOptions
    {
        public CookieAuthenticationOptions()
            : base(CookieAuthenticationDefaults.AuthenticationType)
        {
            ExpireTimeSpan = TimeSpan.FromDays(14);
            CookiePath = "/";
            CookieHttpOnly = true;
        }

        /// <summary>Defaults to ".AspNet." followed by the authentication type.</summary>
        public string CookieName { get; set; }
        public string CookiePath { get; set; }
        public bool CookieHttpOnly { get; set; }
        public TimeSpan ExpireTimeSpan { get; set; }
        public ISecureDataFormat<AuthenticationTicket> TicketDataFormat { get; set; }
    }

    public class CookieAuthenticationMiddleware : AuthenticationMiddleware<CookieAuthenticationOptions>
    {
        public CookieAuthenticationMiddleware(OwinMiddleware next, global::Owin.IAppBuilder app, CookieAuthenticationOptions options)
            : base(next, options)
        {
            if (string.IsNullOrEmpty(Options.CookieName))
            {
                Options.CookieName = CookieAuthenticationDefaults.CookiePrefix + Options.AuthenticationType;
            }
            if (Options.TicketDataFormat == null)
            {
                Options.TicketDataFormat = new TicketDataFormat(global::Owin.AppBuilderExtensions.CreateDataProtector(app,
                    typeof(CookieAuthenticationMiddleware).FullName, Options.AuthenticationType, "v1"));
            }
        }

        /// <summary>
        /// A missing, unreadable or expired ticket yields no identity. Katana's default sliding
        /// expiration reissues the cookie once half its lifetime has passed, but this stub never
        /// renews it.
        /// </summary>
        protected override Task<AuthenticateResult> AuthenticateCoreAsync(IOwinContext context)
        {
            AuthenticationTicket ticket = Options.TicketDataFormat.Unprotect(context.Request.Cookies[Options.CookieName]);
            if (ticket?.Identity == null ||
                (ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value < DateTimeOffset.UtcNow))
            {
                return Task.FromResult<AuthenticateResult>(null);
            }
            return Task.FromResult(new AuthenticateResult(ticket.Identity, ticket.Properties));
        }

        protected override void ApplyResponse(IOwinContext context)
        {
            var cookieOptions = new CookieOptions { Path = Options.CookiePath, HttpOnly = Options.CookieHttpOnly, Secure = context.Request.IsSecure };

            AuthenticationResponseGrant grant = context.Authentication.AuthenticationResponseGrant;
            ClaimsIdentity identity = grant?.Principal.Identities.FirstOrDefault(i => i.AuthenticationType == Options.AuthenticationType);
            if (identity != null)
            {
                var properties = new AuthenticationProperties(grant.Properties.Dictionary.ToDictionary(p => p.Key, p => p.Value));
                DateTimeOffset now = DateTimeOffset.UtcNow;
                properties.IssuedUtc = now;
                properties.ExpiresUtc = now.Add(Options.ExpireTimeSpan);
                if (properties.IsPersistent)
                {
                    cookieOptions.Expires = properties.ExpiresUtc.Value.UtcDateTime;
                }
                context.Response.Cookies.Append(Options.CookieName,
                    Options.TicketDataFormat.Protect(new AuthenticationTicket(identity, properties)), cookieOptions);
                return;
            }

            AuthenticationResponseRevoke revoke = context.Authentication.AuthenticationResponseRevoke;
            if (revoke != null && (revoke.AuthenticationTypes.Length == 0 || revoke.AuthenticationTypes.Contains(Options.AuthenticationType)) &&
                context.Request.Cookies[Options.CookieName] != null)
            {
                context.Response.Cookies.Delete(Options.CookieName, cookieOptions);
            }
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            return app.Use(typeof(CookieAuthenticationMiddleware), app, options);
        }
    }
}
