using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Encrypt and Decrypt are inverses only while EncryptionKey and the IV stay the same. Values
    /// stored encrypted, such as the license API credentials, must be re-encrypted if either
    /// changes.
    /// </summary>
    public static class EncryptionHelper
    {
        // Use a server-side constant key.
        // In production, consider pulling this from Web.config or a secure vault.
        private static readonly string EncryptionKey = "REPLACE_WITH_32_CHAR_SECRET_KEY!";

        /// <summary>
        /// Encrypts the given plain text using AES.
        /// </summary>
        /// <param name="plainText">The text to encrypt.</param>
        /// <returns>A Base64-encoded string containing the encrypted data.</returns>
        public static string Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                // EncryptionKey's UTF-8 byte length must be 16, 24 or 32, or setting Key throws.
                aes.Key = Encoding.UTF8.GetBytes(EncryptionKey);
                // Using a static IV for simplicity; for higher security, generate a random IV for each encryption.
                aes.IV = new byte[16];
                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter sw = new StreamWriter(cs))
                    {
                        sw.Write(plainText);
                    }
                    // Disposing the writer and the CryptoStream first flushes the final padded
                    // block. MemoryStream.ToArray still works after the stream is closed.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Decrypts the given Base64-encoded cipher text using AES.
        /// </summary>
        /// <param name="cipherText">The encrypted text encoded in Base64.</param>
        /// <returns>The decrypted plain text.</returns>
        public static string Decrypt(string cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(EncryptionKey);
                aes.IV = new byte[16]; // Must match the IV used during encryption.
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                // Input must be standard base64 with '+', '/' and '=' padding. Anything else makes
                // Convert.FromBase64String throw FormatException.
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(cipherText)))
                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
