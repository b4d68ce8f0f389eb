// Replaces Owin.OAuthAuthorizationServerExtensions and Owin.OAuthBearerAuthenticationExtensions
// (Microsoft.Owin.Security.OAuth package, not served).
using Microsoft.Owin.Security.OAuth;

namespace Owin
{
    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            // A null app fails here with NullReferenceException, whereas Katana's extension throws
            // ArgumentNullException first.
            return app.Use(typeof(OAuthAuthorizationServerMiddleware), app, options);
        }
    }

    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            return app.Use(typeof(OAuthBearerAuthenticationMiddleware), app, options);
        }
    }
}
