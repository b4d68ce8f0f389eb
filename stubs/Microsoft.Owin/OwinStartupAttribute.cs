// Replaces Microsoft.Owin.OwinStartupAttribute (Microsoft.Owin package, not served): names the
// class whose Configuration(IAppBuilder) the host runs once at start.
using System;

namespace Microsoft.Owin
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType)
            : this(startupType, "Configuration")
        {
        }

        public OwinStartupAttribute(Type startupType, string methodName)
        {
            StartupType = startupType ?? throw new ArgumentNullException(nameof(startupType));
            MethodName = methodName ?? "Configuration";
        }

        public Type StartupType { get; }

        public string MethodName { get; }
    }
}
