/*
 * Encrypt and Decrypt share DeriveKeys, which splits one SHA-512 digest of the pass phrase into
 * the AES key and the HMAC key, so the same phrase gives both sides the same pair. Encrypt writes
 * the IV and then the cipher text into one buffer, computes the MAC over that buffer and appends
 * it; Decrypt reads the same layout back. Decrypt checks the MAC over everything before the last
 * 32 bytes before it decrypts anything, so a wrong phrase or a changed byte fails with the MAC
 * error rather than a padding error or garbled text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Encrypts short texts (user ids in e-mailed links, chart tokens) with a pass phrase, so that
    /// Decrypt with the same pass phrase gives the text back and any other pass phrase, or an
    /// altered text, is refused. AES-256-CBC with a random IV, then HMAC-SHA256 over IV and cipher
    /// text; both keys come from the SHA-512 of the pass phrase. The result is Base64 of
    /// IV + cipher text + MAC.
    /// </summary>
    public static class SecureData
    {
        /// <summary>
        /// HMAC-SHA256 yields 32 bytes, which form the tail of every encrypted value.
        /// </summary>
        private const int MacLength = 32;

        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] encryptionKey, macKey;
            DeriveKeys(passPhrase, out encryptionKey, out macKey);
            using (Aes aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                // A fresh IV on each call means encrypting the same text twice gives different
                // output.
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    // The CryptoStream must be disposed before ms.ToArray, since disposing writes
                    // the final padded block; reading the buffer inside this using would miss it.
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                        cs.Write(data, 0, data.Length);
                    }
                    // Example: 5 bytes of text pad to one 16-byte block, so the body is 32 bytes,
                    // the output 64 bytes and the Base64 text 88 characters.
                    byte[] body = ms.ToArray();
                    byte[] mac;
                    using (var hmac = new HMACSHA256(macKey))
                    {
                        mac = hmac.ComputeHash(body);
                    }
                    byte[] output = new byte[body.Length + mac.Length];
                    Buffer.BlockCopy(body, 0, output, 0, body.Length);
                    Buffer.BlockCopy(mac, 0, output, body.Length, mac.Length);
                    return Convert.ToBase64String(output);
                }
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            // Text that is not valid Base64 throws FormatException here, before any key work.
            byte[] buffer = Convert.FromBase64String(cipherText);
            byte[] encryptionKey, macKey;
            DeriveKeys(passPhrase, out encryptionKey, out macKey);
            using (Aes aes = Aes.Create())
            {
                int ivLength = aes.BlockSize / 8;
                // At least the IV, one cipher block and the MAC are needed: 16 + 16 + 32 = 64
                // bytes.
                if (buffer.Length < ivLength + MacLength + ivLength)
                {
                    throw new CryptographicException("The encrypted text is too short.");
                }
                int bodyLength = buffer.Length - MacLength;
                byte[] expected;
                using (var hmac = new HMACSHA256(macKey))
                {
                    expected = hmac.ComputeHash(buffer, 0, bodyLength);
                }
                // Every MAC byte is compared with no early exit, so the time taken does not depend
                // on how many leading bytes match.
                int difference = 0;
                for (int i = 0; i < MacLength; i++)
                {
                    difference |= expected[i] ^ buffer[bodyLength + i];
                }
                if (difference != 0)
                {
                    throw new CryptographicException("The encrypted text was not made with this pass phrase or was altered.");
                }

                byte[] iv = new byte[ivLength];
                Buffer.BlockCopy(buffer, 0, iv, 0, ivLength);
                aes.Key = encryptionKey;
                aes.IV = iv;
                // The decryptor reads only the cipher text between the IV and the MAC.
                using (MemoryStream ms = new MemoryStream(buffer, ivLength, bodyLength - ivLength))
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        private static void DeriveKeys(string passPhrase, out byte[] encryptionKey, out byte[] macKey)
        {
            byte[] hash;
            using (SHA512 sha = SHA512.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(passPhrase ?? string.Empty));
            }
            // The 64-byte digest is split into halves: bytes 0–31 become the AES-256 key and bytes
            // 32–63 the MAC key.
            encryptionKey = new byte[32];
            macKey = new byte[32];
            Buffer.BlockCopy(hash, 0, encryptionKey, 0, 32);
            Buffer.BlockCopy(hash, 32, macKey, 0, 32);
        }
    }
}
