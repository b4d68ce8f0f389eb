// Replaces Microsoft.Owin.Security.OAuth.OAuthDefaults (Microsoft.Owin.Security.OAuth package,
// not served).
namespace Microsoft.Owin.Security.OAuth
{
    public static class OAuthDefaults
    {
        /// <summary>The authentication type of bearer identities and tokens, and the token_type the client reads.</summary>
        public const string AuthenticationType = "Bearer";
    }
}
