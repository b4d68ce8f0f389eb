// Replaces Microsoft.Owin.Security.OAuth.OAuthAuthorizationServerMiddleware (Microsoft.Owin.Security.OAuth
// package, not served): the token endpoint. A POST with grant_type=password to TokenEndpointPath
// runs the provider's ValidateClientAuthentication, GrantResourceOwnerCredentials and
// TokenEndpoint hooks and answers {access_token, token_type, expires_in, ...}; a refusal answers
// 400 {error, error_description}. Every other request passes on.
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.Security.DataHandler;
using Newtonsoft.Json.Linq;
using Owin;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerMiddleware : OwinMiddleware
    {
        private readonly OAuthAuthorizationServerOptions _options;

        public OAuthAuthorizationServerMiddleware(OwinMiddleware next, IAppBuilder app, OAuthAuthorizationServerOptions options)
            : base(next)
        {
            _options = options;
            if (_options.Provider == null)
            {
                _options.Provider = new OAuthAuthorizationServerProvider();
            }
            if (_options.AccessTokenFormat == null)
            {
                _options.AccessTokenFormat = new TicketDataFormat(app.CreateDataProtector(
                    "Microsoft.Owin.Security.OAuth", "Access_Token", "v1"));
            }
        }

        public override async Task Invoke(IOwinContext context)
        {
            bool forTokenEndpoint = _options.TokenEndpointPath.HasValue && context.Request.Path == _options.TokenEndpointPath;
            if (!forTokenEndpoint || (!_options.AllowInsecureHttp && !context.Request.IsSecure))
            {
                await Next.Invoke(context).ConfigureAwait(false);
                return;
            }
            await InvokeTokenEndpointAsync(context).ConfigureAwait(false);
        }

        private async Task InvokeTokenEndpointAsync(IOwinContext context)
        {
            if (!string.Equals(context.Request.Method, "POST", StringComparison.OrdinalIgnoreCase) ||
                (context.Request.ContentType ?? string.Empty).IndexOf("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) < 0)
            {
                await WriteErrorAsync(context, "invalid_request", null).ConfigureAwait(false);
                return;
            }

            IFormCollection form = await context.Request.ReadFormAsync().ConfigureAwait(false);

            var clientContext = new OAuthValidateClientAuthenticationContext(context, _options, form, ReadClientId(context, form));
            await _options.Provider.ValidateClientAuthentication(clientContext).ConfigureAwait(false);
            if (!clientContext.IsValidated)
            {
                await WriteErrorAsync(context, clientContext.Error ?? "invalid_client", clientContext.ErrorDescription).ConfigureAwait(false);
                return;
            }

            // Katana calls the provider's ValidateTokenRequest between client validation and the
            // grant, but this stub goes straight on to the grant type.
            string grantType = form.Get("grant_type");
            // Only the password grant is served. Katana also handles authorization_code,
            // refresh_token and client_credentials, and it hands other grant types to the
            // provider's GrantCustomExtension.
            if (!string.Equals(grantType, "password", StringComparison.Ordinal))
            {
                await WriteErrorAsync(context, "unsupported_grant_type", null).ConfigureAwait(false);
                return;
            }

            string userName = form.Get("username");
            string password = form.Get("password");
            if (string.IsNullOrEmpty(userName) || password == null)
            {
                await WriteErrorAsync(context, "invalid_request", null).ConfigureAwait(false);
                return;
            }

            var scope = (form.Get("scope") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var grantContext = new OAuthGrantResourceOwnerCredentialsContext(context, _options, clientContext.ClientId, userName, password, scope);
            await _options.Provider.GrantResourceOwnerCredentials(grantContext).ConfigureAwait(false);
            if (!grantContext.IsValidated || grantContext.Ticket == null)
            {
                await WriteErrorAsync(context, grantContext.Error ?? "invalid_grant", grantContext.ErrorDescription).ConfigureAwait(false);
                return;
            }

            AuthenticationTicket ticket = grantContext.Ticket;
            DateTimeOffset now = _options.SystemClock.UtcNow;
            ticket.Properties.IssuedUtc = now;
            ticket.Properties.ExpiresUtc = now.Add(_options.AccessTokenExpireTimeSpan);

            var tokenContext = new OAuthTokenEndpointContext(context, _options, ticket);
            await _options.Provider.TokenEndpoint(tokenContext).ConfigureAwait(false);

            var body = new JObject
            {
                ["access_token"] = _options.AccessTokenFormat.Protect(ticket),
                ["token_type"] = "bearer",
                ["expires_in"] = (long)_options.AccessTokenExpireTimeSpan.TotalSeconds
            };
            foreach (var parameter in tokenContext.AdditionalResponseParameters)
            {
                body[parameter.Key] = parameter.Value == null ? JValue.CreateNull() : JToken.FromObject(parameter.Value);
            }
            await WriteJsonAsync(context, 200, body).ConfigureAwait(false);
        }

        /// <summary>client_id from the form, else the user part of a Basic Authorization header.</summary>
        private static string ReadClientId(IOwinContext context, IFormCollection form)
        {
            string clientId = form.Get("client_id");
            if (clientId != null)
            {
                return clientId;
            }
            string authorization = context.Request.Headers.Get("Authorization");
            if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
                    int colon = decoded.IndexOf(':');
                    return colon < 0 ? decoded : decoded.Substring(0, colon);
                }
                catch (FormatException)
                {
                    return null;
                }
            }
            return null;
        }

        private static Task WriteErrorAsync(IOwinContext context, string error, string description)
        {
            var body = new JObject { ["error"] = error };
            if (!string.IsNullOrEmpty(description))
            {
                body["error_description"] = description;
            }
            return WriteJsonAsync(context, 400, body);
        }

        private static Task WriteJsonAsync(IOwinContext context, int statusCode, JObject body)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Headers.Set("Cache-Control", "no-cache");
            context.Response.Headers.Set("Pragma", "no-cache");
            context.Response.Headers.Set("Expires", "-1");
            return context.Response.WriteAsync(body.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
