// Replaces IPasswordHasher / PasswordHasher / PasswordVerificationResult of
// Microsoft.AspNet.Identity.Core (package not served). Hashes are PBKDF2 (HMAC-SHA1, 1000
// iterations) in the layout the PasswordHash columns hold: base64 of a 0x00 format byte, the
// 16-byte salt and the 32-byte derived key.
using System;
using System.Security.Cryptography;

namespace Microsoft.AspNet.Identity
{
    public enum PasswordVerificationResult
    {
        Failed = 0,
        Success = 1,
        SuccessRehashNeeded = 2
    }

    public interface IPasswordHasher
    {
        string HashPassword(string password);
        PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword);
    }

    public class PasswordHasher : IPasswordHasher
    {
        private const byte FormatMarker = 0x00;
        private const int SaltSize = 16;
        private const int KeySize = 32;
        private const int Iterations = 1000;

        public virtual string HashPassword(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, SaltSize, Iterations))
            {
                var result = new byte[1 + SaltSize + KeySize];
                result[0] = FormatMarker;
                Buffer.BlockCopy(pbkdf2.Salt, 0, result, 1, SaltSize);
                Buffer.BlockCopy(pbkdf2.GetBytes(KeySize), 0, result, 1 + SaltSize, KeySize);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>Failed for a null, malformed or non-matching hash; the key is compared in constant time.</summary>
        public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            // A null provided password returns Failed here, where the library's hasher throws
            // ArgumentNullException; a hash that is not valid base64 likewise gives Failed below
            // instead of the library's FormatException.
            if (hashedPassword == null || providedPassword == null)
            {
                return PasswordVerificationResult.Failed;
            }
            byte[] stored;
            try
            {
                stored = Convert.FromBase64String(hashedPassword);
            }
            catch (FormatException)
            {
                return PasswordVerificationResult.Failed;
            }
            if (stored.Length != 1 + SaltSize + KeySize || stored[0] != FormatMarker)
            {
                return PasswordVerificationResult.Failed;
            }
            var salt = new byte[SaltSize];
            Buffer.BlockCopy(stored, 1, salt, 0, SaltSize);
            byte[] key;
            using (var pbkdf2 = new Rfc2898DeriveBytes(providedPassword, salt, Iterations))
            {
                key = pbkdf2.GetBytes(KeySize);
            }
            int difference = 0;
            for (int i = 0; i < KeySize; i++)
            {
                difference |= key[i] ^ stored[1 + SaltSize + i];
            }
            return difference == 0 ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
        }
    }
}
