/*
 * Issues OAuth bearer tokens for the password grant using ASP.NET Identity users, and limits which
 * clients and redirect URIs the OWIN authorization server accepts. A password grant checks the
 * credentials and builds two identities: a bearer one for the ticket and a cookie one for a
 * parallel sign-in. It also stores the user name in the ticket properties, and the token endpoint
 * step then copies it into the JSON response.
 */
using WelveRio.Models.ModelContexts.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace WelveRio.Providers
{
    public class ApplicationOAuthProvider : OAuthAuthorizationServerProvider
    {
        private readonly string _publicClientId;

        public ApplicationOAuthProvider(string publicClientId)
        {
            // Checked up front because redirect validation compares client ids against this value.
            if (publicClientId == null)
            {
                throw new System.ArgumentNullException("publicClientId");
            }

            _publicClientId = publicClientId;
        }

        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // The user manager comes from the OWIN context, so it must be registered there for
            // each request.
            var userManager = context.OwinContext.GetUserManager<ApplicationUserManager>();

            AspNetUser user = await userManager.FindAsync(context.UserName, context.Password);

            if (user == null)
            {
                // Returning without calling Validated leaves the grant rejected with this error.
                context.SetError("invalid_grant", "The user name or password is incorrect.");
                return;
            }

            ClaimsIdentity oAuthIdentity = await user.GenerateUserIdentityAsync(userManager,
               OAuthDefaults.AuthenticationType);
            // A second identity with the "Cookies" authentication type lets the same login also
            // sign the user in through cookie authentication.
            ClaimsIdentity cookiesIdentity = await user.GenerateUserIdentityAsync(userManager,
                "Cookies");

            AuthenticationProperties properties = CreateProperties(user.UserName);
            AuthenticationTicket ticket = new AuthenticationTicket(oAuthIdentity, properties);
            context.Validated(ticket);
            context.Request.Context.Authentication.SignIn(cookiesIdentity);
        }

        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            foreach (KeyValuePair<string, string> property in context.Properties.Dictionary)
            {
                // Each ticket property, such as the userName set by CreateProperties, becomes an
                // extra field in the token response.
                context.AdditionalResponseParameters.Add(property.Key, property.Value);
            }

            return Task.FromResult<object>(null);
        }

        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            // Only requests without a client id are validated; a request naming a client stays
            // unvalidated and is refused.
            if (context.ClientId == null)
            {
                context.Validated();
            }

            return Task.FromResult<object>(null);
        }

        public override Task ValidateClientRedirectUri(OAuthValidateClientRedirectUriContext context)
        {
            if (context.ClientId == _publicClientId)
            {
                System.Uri expectedRootUri = new System.Uri(context.Request.Uri, "/");

                if (expectedRootUri.AbsoluteUri == context.RedirectUri)
                {
                    context.Validated();
                }
            }

            return Task.FromResult<object>(null);
        }

        public static AuthenticationProperties CreateProperties(string userName)
        {
            IDictionary<string, string> data = new Dictionary<string, string>
            {
                { "userName", userName }
            };
            return new AuthenticationProperties(data);
        }
    }
}
