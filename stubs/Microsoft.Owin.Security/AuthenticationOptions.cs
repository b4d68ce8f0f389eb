// Replaces Microsoft.Owin.Security.AuthenticationOptions / AuthenticationMode
// (Microsoft.Owin.Security package, not served): the options every authentication middleware has.
namespace Microsoft.Owin.Security
{
    public enum AuthenticationMode
    {
        /// <summary>The middleware sets the request's user from its credential on every request.</summary>
        Active = 0,
        /// <summary>The middleware reads its credential only when asked (AuthenticateAsync).</summary>
        Passive = 1
    }

    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
            AuthenticationType = authenticationType;
            AuthenticationMode = AuthenticationMode.Active;
        }

        public string AuthenticationType { get; set; }

        public AuthenticationMode AuthenticationMode { get; set; }
    }
}
