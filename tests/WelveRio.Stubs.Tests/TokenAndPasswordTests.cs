/*
 * Signs a ticket as the bearer middleware expects and sends it back through a freshly built OWIN
 * pipeline to see whether an identity comes out. ProtectToken and AuthenticateBearerAsync share
 * the data protection purposes, so each test varies only the token text, the key or the expiry.
 * The password test uses ASP.NET Identity's PasswordHasher alone, with no pipeline.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Host.SystemWeb;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.OAuth;
using Owin;
using Xunit;

namespace WelveRio.Stubs.Tests
{
    /// <summary>
    /// The rules the sign-in rests on: a bearer token is readable only unchanged, with the same
    /// machine key and before it expires; a password hash verifies only the password it was made from.
    /// </summary>
    public class TokenAndPasswordTests
    {
        /// <summary>
        /// Passed as both the validation and the decryption key, so any token made with it can be
        /// read by the pipeline below.
        /// </summary>
        private static readonly byte[] Key = Convert.FromBase64String("q83vEjRWeJCrze8SNFZ4kKvN7xI0VniQq83vEjRWeJA=");

        private static string ProtectToken(byte[] key, DateTimeOffset expires)
        {
            // These purposes are the ones the bearer middleware uses for its default ticket
            // format; a token protected under other purposes would be refused even with the right
            // key.
            var format = new TicketDataFormat(new MachineKeyDataProtectionProvider(key, key)
                .Create("Microsoft.Owin.Security.OAuth", "Access_Token", "v1"));
            var identity = new ClaimsIdentity(OAuthDefaults.AuthenticationType, ClaimTypes.Name, ClaimTypes.Role);
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, "user-1"));
            identity.AddClaim(new Claim(ClaimTypes.Name, "admin"));
            // Issued one hour before it expires: for expires = now + 30 minutes the ticket claims
            // it was issued 30 minutes ago.
            var properties = new AuthenticationProperties { IssuedUtc = expires.AddMinutes(-60), ExpiresUtc = expires };
            return format.Protect(new AuthenticationTicket(identity, properties));
        }

        /// <summary>The bearer middleware as Startup adds it, asked for the request's "Bearer" identity.</summary>
        private static async Task<AuthenticateResult> AuthenticateBearerAsync(string token)
        {
            var app = new AppBuilder();
            app.SetDataProtectionProvider(new MachineKeyDataProtectionProvider(Key, Key));
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());
            OwinMiddleware pipeline = app.Build(new PassThroughMiddleware());

            var context = new OwinContext();
            context.Request.Headers.Set("Authorization", "Bearer " + token);
            await pipeline.Invoke(context);
            // Asked after the pipeline has run; a null result is how the tests below see a token
            // refused.
            return await context.Authentication.AuthenticateAsync(OAuthDefaults.AuthenticationType);
        }

        [Fact]
        public async Task BearerTokenIsAcceptedOnlyUnchangedWithTheSameKeyAndBeforeExpiry()
        {
            string token = ProtectToken(Key, DateTimeOffset.UtcNow.AddMinutes(30));
            AuthenticateResult valid = await AuthenticateBearerAsync(token);
            Assert.Equal("admin", valid.Identity.Name);
            Assert.Equal("user-1", valid.Identity.FindFirst(ClaimTypes.NameIdentifier).Value);

            // Replaces the middle character with one it cannot already be: 'A' becomes 'B',
            // anything else becomes 'A'.
            char flipped = token[token.Length / 2] == 'A' ? 'B' : 'A';
            string tampered = token.Substring(0, token.Length / 2) + flipped + token.Substring(token.Length / 2 + 1);
            Assert.Null(await AuthenticateBearerAsync(tampered));

            var otherKey = (byte[])Key.Clone();
            // The same key with the lowest bit of its first byte flipped, so the token is well
            // formed but protected under another key.
            otherKey[0] ^= 1;
            Assert.Null(await AuthenticateBearerAsync(ProtectToken(otherKey, DateTimeOffset.UtcNow.AddMinutes(30))));

            // Otherwise valid, but expired a minute ago.
            Assert.Null(await AuthenticateBearerAsync(ProtectToken(Key, DateTimeOffset.UtcNow.AddMinutes(-1))));
        }

        [Fact]
        public void PasswordHashVerifiesOnlyItsOwnPassword()
        {
            var hasher = new PasswordHasher();
            string first = hasher.HashPassword("Secret1!");
            string second = hasher.HashPassword("Secret1!");

            // Two hashes of the same password differ because each carries its own random salt, yet
            // both verify.
            Assert.NotEqual(first, second);
            Assert.Equal(PasswordVerificationResult.Success, hasher.VerifyHashedPassword(first, "Secret1!"));
            Assert.Equal(PasswordVerificationResult.Success, hasher.VerifyHashedPassword(second, "Secret1!"));
            Assert.Equal(PasswordVerificationResult.Failed, hasher.VerifyHashedPassword(first, "secret1!"));
            // Text that is not a hash yields Failed rather than an exception.
            Assert.Equal(PasswordVerificationResult.Failed, hasher.VerifyHashedPassword("not a hash", "Secret1!"));
        }
    }
}
