// Replaces Microsoft.Owin.Security.Infrastructure.AuthenticationMiddleware<TOptions> and its
// handler (Microsoft.Owin.Security package, not served): the common part of the bearer and cookie
// middleware. Per request it offers its AuthenticateAsync to the authentication manager, sets the
// request's user in Active mode, lets an endpoint answer, and applies sign-in/sign-out/challenge
// as the response headers go out.
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.Infrastructure
{
    public abstract class AuthenticationMiddleware<TOptions> : OwinMiddleware
        where TOptions : AuthenticationOptions
    {
        protected AuthenticationMiddleware(OwinMiddleware next, TOptions options)
            : base(next)
        {
            Options = options;
        }

        public TOptions Options { get; }

        public override async Task Invoke(IOwinContext context)
        {
            Task<AuthenticateResult> once = null;
            AuthenticationManager.RegisterAuthenticationHandler(context, Options.AuthenticationType,
                () => once ?? (once = AuthenticateCoreAsync(context)));

            if (Options.AuthenticationMode == AuthenticationMode.Active)
            {
                AuthenticateResult result = await context.Authentication.AuthenticateAsync(Options.AuthenticationType).ConfigureAwait(false);
                if (result?.Identity != null)
                {
                    AddUser(context, result.Identity);
                }
            }

            context.Response.OnSendingHeaders(state => ApplyResponse(context), null);

            if (!await InvokeEndpointAsync(context).ConfigureAwait(false))
            {
                await Next.Invoke(context).ConfigureAwait(false);
            }
        }

        /// <summary>Reads this middleware's credential from the request; null when there is none or it is not valid.</summary>
        protected abstract Task<AuthenticateResult> AuthenticateCoreAsync(IOwinContext context);

        /// <summary>Answers the request itself when it is addressed to this middleware; true when answered.</summary>
        protected virtual Task<bool> InvokeEndpointAsync(IOwinContext context)
        {
            return Task.FromResult(false);
        }

        /// <summary>Runs once just before the response headers go out.</summary>
        protected virtual void ApplyResponse(IOwinContext context)
        {
        }

        /// <summary>The new identity comes first; identities already authenticated stay.</summary>
        private static void AddUser(IOwinContext context, ClaimsIdentity identity)
        {
            var principal = new ClaimsPrincipal(identity);
            if (context.Request.User is ClaimsPrincipal existing)
            {
                principal.AddIdentities(existing.Identities.Where(i => i.IsAuthenticated));
            }
            context.Request.User = principal;
        }
    }
}
