using System;
using System.Security.Cryptography;
using System.Text;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Hashes API key secrets for storage (tQQApiKeys.SecretHash) and checks a presented secret
    /// against the stored hash. The secret is 32 random bytes, so one SHA-256 is enough; the
    /// comparison takes the same time whatever the first differing byte.
    /// </summary>
    public static class ApiKeyHashHelper
    {
        public static string Hash(string secret)
        {
            if (secret == null) throw new ArgumentNullException(nameof(secret));
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(secret)));
            }
        }

        public static bool Verify(string storedHash, string secret)
        {
            if (string.IsNullOrEmpty(storedHash) || secret == null)
            {
                return false;
            }
            byte[] expected = Convert.FromBase64String(storedHash);
            byte[] actual = Convert.FromBase64String(Hash(secret));
            if (expected.Length != actual.Length)
            {
                return false;
            }
            int difference = 0;
            for (int i = 0; i < expected.Length; i++)
            {
                difference |= expected[i] ^ actual[i];
            }
            return difference == 0;
        }
    }
}
