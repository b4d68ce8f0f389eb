// Replaces System.Net.Http.OwinHttpRequestMessageExtensions (Microsoft.AspNet.WebApi.Owin package,
// not served): the OWIN context of a Web API request. Under System.Web it is the context the OWIN
// module made for the request; with no host context (in-memory hosting) one is made and kept in
// the request's properties.
using System.Web;
using Microsoft.Owin;

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        private const string OwinContextKey = "MS_OwinContext";
        private const string HttpContextKey = "MS_HttpContext";

        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            if (request.Properties.TryGetValue(OwinContextKey, out object existing) && existing is IOwinContext context)
            {
                return context;
            }
            if (request.Properties.TryGetValue(HttpContextKey, out object host) && host is HttpContextBase httpContext)
            {
                context = httpContext.GetOwinContext();
            }
            else
            {
                context = new OwinContext();
            }
            request.Properties[OwinContextKey] = context;
            return context;
        }
    }
}
