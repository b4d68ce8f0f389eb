// Replaces DataProtectorTokenProvider<TUser> of Microsoft.AspNet.Identity.Owin (package not
// served): a token (password reset, e-mail confirmation) is the protected record of its creation
// time, the user's id, the purpose and the user's security stamp. It is valid only within
// TokenLifespan, for that user and purpose, and while the security stamp is unchanged.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity.Owin
{
    public class DataProtectorTokenProvider<TUser> : IUserTokenProvider<TUser, string> where TUser : class, IUser<string>
    {
        public DataProtectorTokenProvider(IDataProtector protector)
        {
            Protector = protector ?? throw new ArgumentNullException(nameof(protector));
            TokenLifespan = TimeSpan.FromDays(1);
        }

        public IDataProtector Protector { get; }

        public TimeSpan TokenLifespan { get; set; }

        public async Task<string> GenerateAsync(string purpose, UserManager<TUser, string> manager, TUser user)
        {
            // A null user throws NullReferenceException here, where the library throws
            // ArgumentNullException before writing anything.
            string stamp = await manager.GetSecurityStampAsync(user.Id).ConfigureAwait(false);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(DateTimeOffset.UtcNow.UtcTicks);
                writer.Write(user.Id ?? string.Empty);
                writer.Write(purpose ?? string.Empty);
                writer.Write(stamp ?? string.Empty);
                writer.Flush();
                return Convert.ToBase64String(Protector.Protect(stream.ToArray()));
            }
        }

        public async Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, string> manager, TUser user)
        {
            try
            {
                byte[] data = Protector.Unprotect(Convert.FromBase64String(token));
                using (var reader = new BinaryReader(new MemoryStream(data)))
                {
                    var created = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
                    if (created + TokenLifespan < DateTimeOffset.UtcNow)
                    {
                        return false;
                    }
                    if (!string.Equals(reader.ReadString(), user.Id, StringComparison.Ordinal) ||
                        !string.Equals(reader.ReadString(), purpose, StringComparison.Ordinal))
                    {
                        return false;
                    }
                    string stamp = await manager.GetSecurityStampAsync(user.Id).ConfigureAwait(false);
                    return string.Equals(reader.ReadString(), stamp ?? string.Empty, StringComparison.Ordinal);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
