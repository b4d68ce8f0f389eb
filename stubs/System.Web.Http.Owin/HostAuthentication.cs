// Replaces System.Web.Http.HostAuthenticationFilter and
// System.Web.Http.OwinHttpConfigurationExtensions.SuppressDefaultHostAuthentication
// (Microsoft.AspNet.WebApi.Owin package, not served). Suppress clears whatever user the host set
// before Web API runs; the filter then sets the action's principal only from the OWIN
// authentication middleware of the named type (for example "Bearer").
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;
using Microsoft.Owin.Security;

namespace System.Web.Http
{
    public class HostAuthenticationFilter : IAuthenticationFilter
    {
        public HostAuthenticationFilter(string authenticationType)
        {
            AuthenticationType = authenticationType ?? throw new ArgumentNullException(nameof(authenticationType));
        }

        public string AuthenticationType { get; }

        public bool AllowMultiple => true;

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            AuthenticateResult result = await context.Request.GetOwinContext().Authentication
                .AuthenticateAsync(AuthenticationType).ConfigureAwait(false);
            if (result?.Identity != null)
            {
                context.Principal = new ClaimsPrincipal(result.Identity);
            }
        }

        /// <summary>
        /// This stub's ChallengeAsync completes without doing anything, whereas the Web API filter
        /// adds its authentication type to the OWIN response challenge so that middleware can
        /// answer a 401.
        /// </summary>
        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            return Task.FromResult(0);
        }
    }

    public static class OwinHttpConfigurationExtensions
    {
        public static void SuppressDefaultHostAuthentication(this HttpConfiguration configuration)
        {
            configuration.MessageHandlers.Insert(0, new PassiveAuthenticationMessageHandler());
        }

        private sealed class PassiveAuthenticationMessageHandler : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var anonymous = new ClaimsPrincipal(new ClaimsIdentity());
                var requestContext = request.GetRequestContext();
                if (requestContext != null)
                {
                    requestContext.Principal = anonymous;
                }
                Thread.CurrentPrincipal = anonymous;
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
