// Replaces Microsoft.Owin.Security.OAuth.OAuthAuthorizationServerProvider and the contexts its
// hooks receive (Microsoft.Owin.Security.OAuth package, not served). The default hooks validate
// nothing, so a request is refused unless the application's provider validates it.
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// These hooks do nothing unless a subclass overrides them. Katana's provider also exposes
    /// OnValidateClientAuthentication and similar delegate properties that its default hooks call,
    /// and this stub has none of them.
    /// </summary>
    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            return Task.FromResult<object>(null);
        }

        public virtual Task ValidateClientRedirectUri(OAuthValidateClientRedirectUriContext context)
        {
            return Task.FromResult<object>(null);
        }

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            return Task.FromResult<object>(null);
        }

        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            return Task.FromResult<object>(null);
        }
    }

    /// <summary>A hook's context: it ends validated, with an error, or neither (refused).</summary>
    public abstract class BaseValidatingContext
    {
        protected BaseValidatingContext(IOwinContext context, OAuthAuthorizationServerOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public IOwinContext OwinContext { get; }
        public IOwinRequest Request => OwinContext.Request;
        public IOwinResponse Response => OwinContext.Response;
        public OAuthAuthorizationServerOptions Options { get; }

        public bool IsValidated { get; private set; }
        public bool HasError { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        public virtual bool Validated()
        {
            IsValidated = true;
            HasError = false;
            return true;
        }

        public virtual void Rejected()
        {
            IsValidated = false;
            HasError = false;
        }

        public void SetError(string error)
        {
            SetError(error, null);
        }

        public void SetError(string error, string errorDescription)
        {
            Error = error;
            ErrorDescription = errorDescription;
            IsValidated = false;
            HasError = true;
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options,
            IFormCollection parameters, string clientId)
            : base(context, options)
        {
            Parameters = parameters;
            ClientId = clientId;
        }

        public IFormCollection Parameters { get; }

        /// <summary>From the form's client_id or the Basic Authorization header; null when the request names no client.</summary>
        public string ClientId { get; }
    }

    public class OAuthValidateClientRedirectUriContext : BaseValidatingContext
    {
        public OAuthValidateClientRedirectUriContext(IOwinContext context, OAuthAuthorizationServerOptions options,
            string clientId, string redirectUri)
            : base(context, options)
        {
            ClientId = clientId;
            RedirectUri = redirectUri;
        }

        public string ClientId { get; }
        public string RedirectUri { get; }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options,
            string clientId, string userName, string password, IList<string> scope)
            : base(context, options)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
            Scope = scope;
        }

        public string ClientId { get; }
        public string UserName { get; }
        public string Password { get; }
        public IList<string> Scope { get; }

        /// <summary>The ticket the token is issued for, once validated.</summary>
        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }

        public bool Validated(ClaimsIdentity identity)
        {
            return Validated(new AuthenticationTicket(identity, new AuthenticationProperties()));
        }
    }

    public class OAuthTokenEndpointContext
    {
        public OAuthTokenEndpointContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket)
        {
            OwinContext = context;
            Options = options;
            Identity = ticket.Identity;
            Properties = ticket.Properties;
            AdditionalResponseParameters = new Dictionary<string, object>();
        }

        public IOwinContext OwinContext { get; }
        public IOwinRequest Request => OwinContext.Request;
        public OAuthAuthorizationServerOptions Options { get; }
        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }

        /// <summary>Written into the token response after access_token, token_type and expires_in.</summary>
        public IDictionary<string, object> AdditionalResponseParameters { get; }
    }
}
