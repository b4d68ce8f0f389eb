// Replaces Microsoft.Owin.Security.IAuthenticationManager and the sign-in/sign-out/challenge
// records (AuthenticateResult, AuthenticationResponseGrant/Revoke/Challenge) of the
// Microsoft.Owin package (not served).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        /// <summary>The request's user as a ClaimsPrincipal (null when nobody is signed in).</summary>
        ClaimsPrincipal User { get; set; }

        /// <summary>Asks the authentication middleware of that type to read the request.</summary>
        Task<AuthenticateResult> AuthenticateAsync(string authenticationType);

        void SignIn(params ClaimsIdentity[] identities);
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
        void Challenge(params string[] authenticationTypes);

        AuthenticationResponseGrant AuthenticationResponseGrant { get; }
        AuthenticationResponseRevoke AuthenticationResponseRevoke { get; }
        AuthenticationResponseChallenge AuthenticationResponseChallenge { get; }
    }

    public class AuthenticateResult
    {
        public AuthenticateResult(IIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity as ClaimsIdentity ?? (identity == null ? null : new ClaimsIdentity(identity));
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(ClaimsPrincipal principal, AuthenticationProperties properties)
        {
            Principal = principal;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsPrincipal Principal { get; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseRevoke
    {
        public AuthenticationResponseRevoke(string[] authenticationTypes)
        {
            AuthenticationTypes = authenticationTypes ?? new string[0];
        }

        public string[] AuthenticationTypes { get; }
    }

    public class AuthenticationResponseChallenge
    {
        public AuthenticationResponseChallenge(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes ?? new string[0];
            Properties = properties ?? new AuthenticationProperties();
        }

        public string[] AuthenticationTypes { get; }
        public AuthenticationProperties Properties { get; }
    }

    /// <summary>
    /// The context's authentication manager. Authentication middleware registers, per request, a
    /// function that reads its own credential (see RegisterAuthenticationHandler); AuthenticateAsync
    /// runs the one registered for the asked type.
    /// </summary>
    public class AuthenticationManager : IAuthenticationManager
    {
        private const string HandlersKey = "security.Authenticate";
        private readonly IOwinContext _context;

        public AuthenticationManager(IOwinContext context)
        {
            _context = context;
        }

        public ClaimsPrincipal User
        {
            get
            {
                IPrincipal user = _context.Request.User;
                return user as ClaimsPrincipal ?? (user == null ? null : new ClaimsPrincipal(user));
            }
            set => _context.Request.User = value;
        }

        public AuthenticationResponseGrant AuthenticationResponseGrant { get; private set; }
        public AuthenticationResponseRevoke AuthenticationResponseRevoke { get; private set; }
        public AuthenticationResponseChallenge AuthenticationResponseChallenge { get; private set; }

        /// <summary>Called by authentication middleware for each request it sees.</summary>
        public static void RegisterAuthenticationHandler(IOwinContext context, string authenticationType,
            Func<Task<AuthenticateResult>> authenticate)
        {
            // Handlers sit here in a dictionary by type under the environment key Katana uses;
            // Katana instead keeps one delegate there that each authentication middleware wraps
            // around the one before it, and every middleware in that chain is asked in turn.
            var handlers = context.Get<Dictionary<string, Func<Task<AuthenticateResult>>>>(HandlersKey);
            if (handlers == null)
            {
                handlers = new Dictionary<string, Func<Task<AuthenticateResult>>>(StringComparer.Ordinal);
                context.Set(HandlersKey, handlers);
            }
            handlers[authenticationType] = authenticate;
        }

        public Task<AuthenticateResult> AuthenticateAsync(string authenticationType)
        {
            var handlers = _context.Get<Dictionary<string, Func<Task<AuthenticateResult>>>>(HandlersKey);
            if (handlers != null && handlers.TryGetValue(authenticationType, out var authenticate))
            {
                return authenticate();
            }
            return Task.FromResult<AuthenticateResult>(null);
        }

        public void SignIn(params ClaimsIdentity[] identities)
        {
            SignIn(new AuthenticationProperties(), identities);
        }

        /// <summary>
        /// Records the identities to sign in; each cookie middleware writes the one of its type as
        /// the response goes out. A sign-in cancels an earlier sign-out of the same types.
        /// </summary>
        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            var types = identities.Select(i => i.AuthenticationType).ToArray();
            if (AuthenticationResponseRevoke != null)
            {
                var remaining = AuthenticationResponseRevoke.AuthenticationTypes.Except(types, StringComparer.Ordinal).ToArray();
                AuthenticationResponseRevoke = remaining.Length == 0 ? null : new AuthenticationResponseRevoke(remaining);
            }
            var all = new List<ClaimsIdentity>(identities);
            if (AuthenticationResponseGrant != null)
            {
                all.AddRange(AuthenticationResponseGrant.Principal.Identities.Where(i => !types.Contains(i.AuthenticationType)));
            }
            AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal(all), properties);
        }

        /// <summary>Records the types to sign out; a sign-out cancels an earlier sign-in of those types.</summary>
        public void SignOut(params string[] authenticationTypes)
        {
            if (AuthenticationResponseGrant != null)
            {
                var kept = AuthenticationResponseGrant.Principal.Identities
                    .Where(i => !authenticationTypes.Contains(i.AuthenticationType)).ToList();
                AuthenticationResponseGrant = kept.Count == 0 ? null
                    : new AuthenticationResponseGrant(new ClaimsPrincipal(kept), AuthenticationResponseGrant.Properties);
            }
            var revoked = (AuthenticationResponseRevoke?.AuthenticationTypes ?? new string[0])
                .Union(authenticationTypes, StringComparer.Ordinal).ToArray();
            AuthenticationResponseRevoke = new AuthenticationResponseRevoke(revoked);
        }

        /// <summary>Answers 401 and records which middleware should add its challenge.</summary>
        public void Challenge(params string[] authenticationTypes)
        {
            _context.Response.StatusCode = 401;
            AuthenticationResponseChallenge = new AuthenticationResponseChallenge(authenticationTypes, new AuthenticationProperties());
        }
    }
}
