// Replaces Microsoft.Owin.Security.OAuth.OAuthBearerAuthenticationMiddleware (Microsoft.Owin.Security.OAuth
// package, not served): reads "Authorization: Bearer <token>", unprotects the ticket with
// AccessTokenFormat and refuses it once ExpiresUtc has passed; on a 401 it adds the Bearer challenge.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.Infrastructure;
using Owin;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthBearerAuthenticationMiddleware : AuthenticationMiddleware<OAuthBearerAuthenticationOptions>
    {
        public OAuthBearerAuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, OAuthBearerAuthenticationOptions options)
            : base(next, options)
        {
            if (Options.AccessTokenFormat == null)
            {
                // The same purposes as the authorization server, so tokens it issues are read here.
                Options.AccessTokenFormat = new TicketDataFormat(app.CreateDataProtector(
                    "Microsoft.Owin.Security.OAuth", "Access_Token", "v1"));
            }
        }

        protected override Task<AuthenticateResult> AuthenticateCoreAsync(IOwinContext context)
        {
            string authorization = context.Request.Headers.Get("Authorization");
            if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult<AuthenticateResult>(null);
            }

            // Unlike Katana's bearer handler, no provider RequestToken or ValidateIdentity event
            // runs here, so the token comes only from this header and the ticket is used as
            // unprotected.
            AuthenticationTicket ticket = Options.AccessTokenFormat.Unprotect(authorization.Substring("Bearer ".Length).Trim());
            if (ticket?.Identity == null)
            {
                return Task.FromResult<AuthenticateResult>(null);
            }

            DateTimeOffset? expires = ticket.Properties.ExpiresUtc;
            if (expires.HasValue && expires.Value < Options.SystemClock.UtcNow)
            {
                return Task.FromResult<AuthenticateResult>(null);
            }

            return Task.FromResult(new AuthenticateResult(ticket.Identity, ticket.Properties));
        }

        protected override void ApplyResponse(IOwinContext context)
        {
            if (context.Response.StatusCode != 401)
            {
                return;
            }
            var challenge = context.Authentication.AuthenticationResponseChallenge;
            bool challenged = challenge == null
                ? Options.AuthenticationMode == AuthenticationMode.Active
                : challenge.AuthenticationTypes.Contains(Options.AuthenticationType);
            if (challenged)
            {
                // The challenge is the bare word Bearer here, whereas Katana's handler also adds a
                // configured realm and lets the provider's ApplyChallenge change it.
                context.Response.Headers.Append("WWW-Authenticate", "Bearer");
            }
        }
    }
}
