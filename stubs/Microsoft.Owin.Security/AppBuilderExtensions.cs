// Replaces Owin.AppBuilderExtensions' data protection members (Microsoft.Owin.Security package,
// not served): the host may offer a data protection provider in the builder's properties (the
// System.Web host offers one keyed by Web.config's machineKey); otherwise DPAPI is used.
using Microsoft.Owin.Security.DataProtection;

namespace Owin
{
    public static class AppBuilderExtensions
    {
        private const string ProviderKey = "security.DataProtectionProvider";

        public static void SetDataProtectionProvider(this IAppBuilder app, IDataProtectionProvider dataProtectionProvider)
        {
            app.Properties[ProviderKey] = dataProtectionProvider;
        }

        public static IDataProtectionProvider GetDataProtectionProvider(this IAppBuilder app)
        {
            return app.Properties.TryGetValue(ProviderKey, out var value) ? value as IDataProtectionProvider : null;
        }

        public static IDataProtector CreateDataProtector(this IAppBuilder app, params string[] purposes)
        {
            IDataProtectionProvider provider = app.GetDataProtectionProvider() ?? new DpapiDataProtectionProvider("Owin");
            return provider.Create(purposes);
        }
    }
}
