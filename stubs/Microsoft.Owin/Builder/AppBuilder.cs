// Replaces Microsoft.Owin.Builder.AppBuilder (Microsoft.Owin package, not served): the
// IAppBuilder a host hands to the Startup, and the chain it builds from the added middleware.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Builder
{
    public class AppBuilder : IAppBuilder
    {
        private readonly List<Tuple<object, object[]>> _middleware = new List<Tuple<object, object[]>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>
        /// middleware is a type deriving from OwinMiddleware (built with the next middleware and
        /// args) or a Func&lt;OwinMiddleware, OwinMiddleware&gt;.
        /// </summary>
        public IAppBuilder Use(object middleware, params object[] args)
        {
            if (middleware == null)
            {
                throw new ArgumentNullException(nameof(middleware));
            }
            bool known = middleware is Func<OwinMiddleware, OwinMiddleware> ||
                         (middleware is Type type && typeof(OwinMiddleware).IsAssignableFrom(type));
            if (!known)
            {
                throw new ArgumentException("Unsupported middleware: " + middleware, nameof(middleware));
            }
            _middleware.Add(Tuple.Create(middleware, args ?? new object[0]));
            return this;
        }

        /// <summary>Chains the middleware in the order added, ending in last.</summary>
        public OwinMiddleware Build(OwinMiddleware last)
        {
            OwinMiddleware next = last;
            foreach (var entry in Enumerable.Reverse(_middleware))
            {
                if (entry.Item1 is Func<OwinMiddleware, OwinMiddleware> factory)
                {
                    next = factory(next);
                }
                else
                {
                    next = (OwinMiddleware)Activator.CreateInstance((Type)entry.Item1,
                        new object[] { next }.Concat(entry.Item2).ToArray());
                }
            }
            return next;
        }
    }

    /// <summary>The end of a chain: it does nothing, so the request goes on to the host's own handler.</summary>
    public class PassThroughMiddleware : OwinMiddleware
    {
        public const string ReachedKey = "host.PassedThrough";

        public PassThroughMiddleware()
            : base(null)
        {
        }

        public override Task Invoke(IOwinContext context)
        {
            context.Set(ReachedKey, true);
            return Task.FromResult(0);
        }
    }
}
