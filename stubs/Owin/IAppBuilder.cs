// Replaces Owin.IAppBuilder from the Owin package (not served): the builder an OWIN Startup
// class receives in Configuration(IAppBuilder app).
using System.Collections.Generic;

namespace Owin
{
    /// <summary>
    /// Collects middleware in the order Startup adds it; the host builds the pipeline from it once.
    /// </summary>
    public interface IAppBuilder
    {
        /// <summary>Shared values (for example the data protection provider the host offers).</summary>
        IDictionary<string, object> Properties { get; }

        /// <summary>
        /// Adds a middleware: a type deriving from Microsoft.Owin.OwinMiddleware, built with the next
        /// middleware followed by args, or a delegate the builder knows.
        /// </summary>
        IAppBuilder Use(object middleware, params object[] args);
    }
}
