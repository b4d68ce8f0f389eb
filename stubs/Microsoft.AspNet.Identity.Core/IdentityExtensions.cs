// Replaces DefaultAuthenticationTypes and IdentityExtensions (GetUserId, FindFirstValue) of
// Microsoft.AspNet.Identity.Core (package not served).
using System;
using System.Security.Claims;
using System.Security.Principal;

namespace Microsoft.AspNet.Identity
{
    public static class DefaultAuthenticationTypes
    {
        public const string ApplicationCookie = "ApplicationCookie";
        public const string ExternalCookie = "ExternalCookie";
    }

    public static class IdentityExtensions
    {
        /// <summary>The NameIdentifier claim's value, or null for an identity without claims or that claim.</summary>
        public static string GetUserId(this IIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }
            return (identity as ClaimsIdentity)?.FindFirstValue(ClaimTypes.NameIdentifier);
        }

        public static string FindFirstValue(this ClaimsIdentity identity, string claimType)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }
            return identity.FindFirst(claimType)?.Value;
        }
    }
}
