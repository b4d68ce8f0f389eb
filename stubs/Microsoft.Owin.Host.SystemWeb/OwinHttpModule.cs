// Replaces the start-up of Microsoft.Owin.Host.SystemWeb (package not served): an IHttpModule,
// registered in Web.config, that runs the OWIN Startup once (the class named by the appSetting
// owin:AppStartup, else by [assembly: OwinStartup]) and then, on each request's
// AuthenticateRequest, runs the middleware it built. A request the middleware answers (the token
// endpoint) ends there; every other request goes on to System.Web's handler (Web API) with the
// user the authentication middleware set. Sign-in cookies and challenges are applied as the
// response headers go out, and the per-request objects on the context (the user manager...)
// are disposed when the request ends.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using Microsoft.Owin.Builder;
using Owin;

namespace Microsoft.Owin.Host.SystemWeb
{
    public sealed class OwinHttpModule : IHttpModule
    {
        private static readonly object BuildLock = new object();
        private static OwinMiddleware _pipeline;

        public void Init(HttpApplication application)
        {
            EnsurePipeline();
            application.AuthenticateRequest += AuthenticateRequest;
            application.PreSendRequestHeaders += (sender, e) => SendHeaders(((HttpApplication)sender).Context);
            application.EndRequest += (sender, e) => EndRequest(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }

        private static void EnsurePipeline()
        {
            lock (BuildLock)
            {
                if (_pipeline != null)
                {
                    return;
                }
                var builder = new AppBuilder();
                builder.SetDataProtectionProvider(MachineKeyDataProtectionProvider.FromConfiguration());
                Tuple<Type, string> startup = FindStartup();
                if (startup != null)
                {
                    object instance = startup.Item1.GetMethod(startup.Item2, new[] { typeof(IAppBuilder) }).IsStatic
                        ? null
                        : Activator.CreateInstance(startup.Item1);
                    MethodInfo configuration = startup.Item1.GetMethod(startup.Item2, new[] { typeof(IAppBuilder) });
                    configuration.Invoke(instance, new object[] { builder });
                }
                _pipeline = builder.Build(new PassThroughMiddleware());
            }
        }

        /// <summary>owin:AutomaticAppStartup=false turns start-up off; owin:AppStartup names the class; else the OwinStartup attribute.</summary>
        private static Tuple<Type, string> FindStartup()
        {
            if (string.Equals(ConfigurationManager.AppSettings["owin:AutomaticAppStartup"], "false", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            IEnumerable<Assembly> assemblies = LoadedAssemblies();
            string named = ConfigurationManager.AppSettings["owin:AppStartup"];
            if (!string.IsNullOrEmpty(named))
            {
                Type type = Type.GetType(named, false) ??
                            assemblies.Select(a => a.GetType(named, false)).FirstOrDefault(t => t != null);
                if (type == null)
                {
                    throw new InvalidOperationException("The OWIN startup class '" + named + "' was not found.");
                }
                return Tuple.Create(type, "Configuration");
            }
            OwinStartupAttribute attribute = assemblies
                .SelectMany(a => a.GetCustomAttributes(typeof(OwinStartupAttribute), false).Cast<OwinStartupAttribute>())
                .FirstOrDefault();
            return attribute == null ? null : Tuple.Create(attribute.StartupType, attribute.MethodName);
        }

        private static IEnumerable<Assembly> LoadedAssemblies()
        {
            try
            {
                return BuildManager.GetReferencedAssemblies().Cast<Assembly>().ToList();
            }
            catch (Exception)
            {
                return AppDomain.CurrentDomain.GetAssemblies();
            }
        }

        /// <summary>
        /// Runs the middleware on a pool thread (no request synchronization context to wait on) with
        /// HttpContext.Current set, and waits for it, so System.Web goes on with the same request
        /// thread and context (Mono's pipeline does not carry HttpContext.Current over an async event).
        /// </summary>
        private static void AuthenticateRequest(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            HttpContext httpContext = application.Context;
            IOwinContext owinContext = new HttpContextWrapper(httpContext).GetOwinContext();
            Task.Run(() =>
            {
                HttpContext.Current = httpContext;
                return _pipeline.Invoke(owinContext);
            }).GetAwaiter().GetResult();
            if (!owinContext.Get<bool>(PassThroughMiddleware.ReachedKey))
            {
                ((SystemWebOwinContext)owinContext).SendHeaders();
                application.CompleteRequest();
            }
        }

        private static void SendHeaders(HttpContext context)
        {
            if (context?.Items[HttpContextBaseExtensions.OwinContextKey] is SystemWebOwinContext owinContext)
            {
                owinContext.SendHeaders();
            }
        }

        /// <summary>Applies what is left for the headers, then disposes the per-request objects kept on the context.</summary>
        private static void EndRequest(HttpContext context)
        {
            if (context?.Items[HttpContextBaseExtensions.OwinContextKey] is SystemWebOwinContext owinContext)
            {
                owinContext.SendHeaders();
                foreach (IDisposable disposable in owinContext.Environment.Values.OfType<IDisposable>().ToList())
                {
                    disposable.Dispose();
                }
                owinContext.Environment.Clear();
            }
        }
    }
}
