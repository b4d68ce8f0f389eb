// Replaces System.Web.HttpContextExtensions / HttpContextBaseExtensions (Microsoft.Owin.Host.SystemWeb
// package, not served): the OWIN context of a System.Web request, made on first use and kept in
// HttpContext.Items for the rest of the request.
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;

namespace System.Web
{
    public static class HttpContextExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContext context)
        {
            return new HttpContextWrapper(context).GetOwinContext();
        }

        public static IOwinContext GetOwinContext(this HttpRequest request)
        {
            HttpContext current = HttpContext.Current;
            if (current != null && ReferenceEquals(current.Request, request))
            {
                return current.GetOwinContext();
            }
            return request.RequestContext.HttpContext.GetOwinContext();
        }
    }

    public static class HttpContextBaseExtensions
    {
        internal const string OwinContextKey = "owin.Context";

        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            // The library throws InvalidOperationException when the OWIN pipeline left no
            // environment in Items. This stub builds a context itself on first call instead.
            if (context.Items[OwinContextKey] is IOwinContext existing)
            {
                return existing;
            }
            var created = new SystemWebOwinContext(context);
            context.Items[OwinContextKey] = created;
            return created;
        }

        public static IOwinContext GetOwinContext(this HttpRequestBase request)
        {
            return request.RequestContext.HttpContext.GetOwinContext();
        }
    }
}
