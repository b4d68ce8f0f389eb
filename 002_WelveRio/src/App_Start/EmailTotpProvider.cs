using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using OtpNet;

namespace WelveRio
{
    /// <summary>
    /// Six-digit time-based codes to send by e-mail: keyed by the user's security stamp and the
    /// purpose, each valid for a 3-minute step and the two steps before it. A new security stamp
    /// voids every code issued before.
    /// </summary>
    public class EmailTotpProvider<TUser, TKey> : IUserTokenProvider<TUser, TKey>
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        private const int StepSeconds = 180;

        public async Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            return (await CreateTotpAsync(purpose, manager, user)).ComputeTotp(DateTime.UtcNow);
        }

        public async Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }
            return (await CreateTotpAsync(purpose, manager, user))
                .VerifyTotp(DateTime.UtcNow, token.Trim(), out _, new VerificationWindow(previous: 2, future: 0));
        }

        private static async Task<Totp> CreateTotpAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            string stamp = await manager.GetSecurityStampAsync(user.Id);
            return new Totp(Encoding.UTF8.GetBytes((stamp ?? string.Empty) + "|" + purpose), StepSeconds);
        }
    }
}
