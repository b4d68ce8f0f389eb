using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http.Routing;

namespace WelveRio.Filters
{
    /// <summary>
    /// An attribute route that matches only requests with (or only requests without) a bearer token
    /// in the Authorization header. POST api/v1/Account/Login is both the sign-in with a user name
    /// and password (no token yet) and the token refresh of a signed-in user (bearer token): the two
    /// Login actions share the route and take it by this.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class BearerTokenRouteAttribute : RouteFactoryAttribute
    {
        private readonly bool withBearerToken;

        public BearerTokenRouteAttribute(string template, bool withBearerToken)
            : base(template)
        {
            this.withBearerToken = withBearerToken;
        }

        public override IDictionary<string, object> Constraints
        {
            get
            {
                return new HttpRouteValueDictionary { { "bearerToken", new BearerTokenConstraint(withBearerToken) } };
            }
        }

        private class BearerTokenConstraint : IHttpRouteConstraint
        {
            private readonly bool withBearerToken;

            public BearerTokenConstraint(bool withBearerToken)
            {
                this.withBearerToken = withBearerToken;
            }

            public bool Match(HttpRequestMessage request, IHttpRoute route, string parameterName, IDictionary<string, object> values, HttpRouteDirection routeDirection)
            {
                if (routeDirection == HttpRouteDirection.UriGeneration)
                {
                    return true;
                }
                var authorization = request.Headers.Authorization;
                bool hasBearerToken = authorization != null && string.Equals(authorization.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase);
                return hasBearerToken == withBearerToken;
            }
        }
    }
}
