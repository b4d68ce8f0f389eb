// Replaces Microsoft.Owin.Security.OAuth.OAuthAuthorizationServerOptions and
// OAuthBearerAuthenticationOptions (Microsoft.Owin.Security.OAuth package, not served).
using System;
using Microsoft.Owin.Infrastructure;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions : AuthenticationOptions
    {
        public OAuthAuthorizationServerOptions()
            : base(OAuthDefaults.AuthenticationType)
        {
            AuthenticationMode = AuthenticationMode.Passive;
            AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20);
            SystemClock = new SystemClock();
        }

        /// <summary>The path the token endpoint answers on (for example "/Token").</summary>
        public PathString TokenEndpointPath { get; set; }

        public OAuthAuthorizationServerProvider Provider { get; set; }

        public TimeSpan AccessTokenExpireTimeSpan { get; set; }

        /// <summary>Protects issued tokens; when null the middleware makes one from the app's data protection.</summary>
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }

        /// <summary>When false the token endpoint answers only over https.</summary>
        public bool AllowInsecureHttp { get; set; }

        public ISystemClock SystemClock { get; set; }
    }

    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions()
            : base(OAuthDefaults.AuthenticationType)
        {
            SystemClock = new SystemClock();
        }

        /// <summary>Reads bearer tokens; when null the middleware makes the same one the authorization server uses.</summary>
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }

        public ISystemClock SystemClock { get; set; }
    }
}
