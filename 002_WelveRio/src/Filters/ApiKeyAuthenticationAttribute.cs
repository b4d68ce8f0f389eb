/*
 * Authenticates Web API requests that carry an X-API-Key header. AuthenticateAsync reads the
 * header and asks IApiKeyService to validate it. On success it sets a claims principal on the
 * authentication context, the current thread and HttpContext. An unknown key produces
 * ApiKeyUnauthorizedResult, a 401 with an ApiKey challenge. A missing key leaves the request
 * untouched for other filters.
 */
using WelveRio.Services.IServices;
using System;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Filters;

namespace WelveRio.Filters
{
    /// <summary>
    /// Authenticates requests that supply an X-API-Key header by resolving the
    /// key against the API key service. On success it populates
    /// HttpContext.User with the acting user.
    /// </summary>
    public class ApiKeyAuthenticationAttribute : Attribute, IAuthenticationFilter
    {
        private const string ApiKeyHeaderName = "X-API-Key";
        private readonly IApiKeyService _apiKeyService;

        /// <summary>
        /// Because the constructor takes a service, this attribute cannot be applied with attribute
        /// syntax and must be constructed in code with its dependency.
        /// </summary>
        public ApiKeyAuthenticationAttribute(IApiKeyService apiKeyService)
        {
            _apiKeyService = apiKeyService;
        }

        public bool AllowMultiple => false;

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            // If a prior filter already authenticated, leave it.
            if (context.Principal != null && context.Principal.Identity != null && context.Principal.Identity.IsAuthenticated)
                return;

            var request = context.Request;
            string apiKey = null;
            System.Collections.Generic.IEnumerable<string> values;
            // Repeated headers are joined, so two X-API-Key headers "a" and "b" are validated as
            // the single key "a,b".
            if (request.Headers.TryGetValues(ApiKeyHeaderName, out values))
                apiKey = string.Join(",", values).Trim();

            if (string.IsNullOrEmpty(apiKey))
                return; // no api key header: let other filters handle auth

            var validated = await _apiKeyService.ValidateKeyAsync(apiKey);
            // Setting ErrorResult instead of throwing makes Web API skip the action and return the
            // 401 response.
            if (validated == null)
            {
                context.ErrorResult = new ApiKeyUnauthorizedResult(request);
                return;
            }

            var identity = new ClaimsIdentity("ApiKey");
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, validated.UserId));
            // The name claim falls back to the user id when there is no display name.
            identity.AddClaim(new Claim(ClaimTypes.Name, validated.DisplayName ?? validated.UserId));
            context.Principal = new ClaimsPrincipal(identity);
            Thread.CurrentPrincipal = context.Principal;
            if (HttpContext.Current != null)
                HttpContext.Current.User = context.Principal;
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            // No challenge is added here; the WWW-Authenticate header comes only from
            // ApiKeyUnauthorizedResult.
            return Task.FromResult(0);
        }
    }

    internal class ApiKeyUnauthorizedResult : System.Web.Http.IHttpActionResult
    {
        private readonly HttpRequestMessage _request;
        public ApiKeyUnauthorizedResult(HttpRequestMessage request) { _request = request; }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            var response = _request.CreateResponse(HttpStatusCode.Unauthorized);
            response.Headers.Add("WWW-Authenticate", "ApiKey realm=\"PELRIMEX\"");
            return Task.FromResult(response);
        }
    }
}
