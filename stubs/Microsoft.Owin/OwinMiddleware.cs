// Replaces Microsoft.Owin.OwinMiddleware (Microsoft.Owin package, not served): the base of every
// middleware in the pipeline the Startup builds.
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        /// <summary>The middleware after this one; not calling it ends the request here.</summary>
        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }
}
