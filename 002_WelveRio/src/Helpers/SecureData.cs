using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Encrypts short texts (user ids in e-mailed links, chart tokens) with a pass phrase, so that
    /// Decrypt with the same pass phrase gives the text back. AES-256 in CBC mode; the key is the
    /// SHA-256 of the pass phrase and a random IV is written in front of the cipher text. The
    /// result is Base64.
    /// </summary>
    public static class SecureData
    {
        public static string Encrypt(string plainText, string passPhrase)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = DeriveKey(passPhrase);
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                        cs.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] buffer = Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                int ivLength = aes.BlockSize / 8;
                if (buffer.Length <= ivLength)
                {
                    throw new CryptographicException("The encrypted text is too short.");
                }
                byte[] iv = new byte[ivLength];
                Buffer.BlockCopy(buffer, 0, iv, 0, ivLength);
                aes.Key = DeriveKey(passPhrase);
                aes.IV = iv;
                using (MemoryStream ms = new MemoryStream(buffer, ivLength, buffer.Length - ivLength))
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        private static byte[] DeriveKey(string passPhrase)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(passPhrase ?? string.Empty));
            }
        }
    }
}
