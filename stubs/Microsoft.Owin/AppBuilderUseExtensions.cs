// Replaces Owin.AppBuilderUseExtensions (Microsoft.Owin package, not served): app.Use with an
// inline function of (context, next).
using System;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
        {
            // A null handler is accepted here and fails only when a request arrives, whereas
            // Microsoft.Owin's Use throws ArgumentNullException at once.
            Func<OwinMiddleware, OwinMiddleware> factory = next => new InlineMiddleware(next, handler);
            return app.Use(factory);
        }

        private sealed class InlineMiddleware : OwinMiddleware
        {
            private readonly Func<IOwinContext, Func<Task>, Task> _handler;

            public InlineMiddleware(OwinMiddleware next, Func<IOwinContext, Func<Task>, Task> handler)
                : base(next)
            {
                _handler = handler;
            }

            public override Task Invoke(IOwinContext context)
            {
                return _handler(context, () => Next.Invoke(context));
            }
        }
    }
}
