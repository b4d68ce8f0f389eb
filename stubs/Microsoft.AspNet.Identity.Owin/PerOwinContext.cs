// Replaces IdentityFactoryOptions<T>, OwinContextExtensions (Get, GetUserManager) and
// app.CreatePerOwinContext of Microsoft.AspNet.Identity.Owin (package not served): each request
// gets its own instance, made by the given function and kept on the OWIN context. The host
// disposes it when the request ends.
using System;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity.Owin
{
    public class IdentityFactoryOptions<T> where T : IDisposable
    {
        /// <summary>The app's data protection (the host's machineKey one under System.Web).</summary>
        public IDataProtectionProvider DataProtectionProvider { get; set; }
    }

    public static class OwinContextExtensions
    {
        internal static string KeyOf<T>() => "AspNet.Identity.Owin:" + typeof(T).AssemblyQualifiedName;

        public static T Get<T>(this IOwinContext context)
        {
            return context.Get<T>(KeyOf<T>());
        }

        public static IOwinContext Set<T>(this IOwinContext context, T value)
        {
            return context.Set(KeyOf<T>(), value);
        }

        public static TManager GetUserManager<TManager>(this IOwinContext context)
        {
            return context.Get<TManager>();
        }
    }
}

namespace Owin
{
    public static class CreatePerOwinContextExtensions
    {
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<T> createCallback) where T : class, IDisposable
        {
            return app.CreatePerOwinContext<T>((options, context) => createCallback());
        }

        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app,
            Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback) where T : class, IDisposable
        {
            var options = new IdentityFactoryOptions<T> { DataProtectionProvider = app.GetDataProtectionProvider() };
            return app.Use((context, next) =>
            {
                context.Set(createCallback(options, context));
                return next();
            });
        }
    }
}
