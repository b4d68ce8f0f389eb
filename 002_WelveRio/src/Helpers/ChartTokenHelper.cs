using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Newtonsoft.Json;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Helper class for encoding and decoding chart configuration tokens
    /// </summary>
    public static class ChartTokenHelper
    {
        // Using a fixed key for encryption - in production, consider using a configuration value
        private static readonly string EncryptionKey = "CHART_TOKEN_ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Encodes chart configuration into a URL-safe string
        /// </summary>
        /// <param name="config">Chart configuration object</param>
        /// <returns>URL-safe base64 encoded string</returns>
        public static string EncodeChartConfig(ChartConfig config)
        {
            try
            {
                string json = JsonConvert.SerializeObject(config);
                // Encode and decode both go through SecureData with the same key string. Changing
                // that key breaks every token issued before.
                string encrypted = SecureData.Encrypt(json, EncryptionKey);
                // Make it URL safe
                return encrypted.Replace('+', '-').Replace('/', '_').Replace("=", "");
            }
            catch (Exception ex)
            {
                // Only the message is kept, and the original exception is not attached as
                // InnerException. A null token on decode surfaces the same way.
                throw new Exception("Error encoding chart configuration: " + ex.Message);
            }
        }

        /// <summary>
        /// Decodes chart configuration from URL-safe string
        /// </summary>
        /// <param name="token">URL-safe base64 encoded string</param>
        /// <returns>Chart configuration object</returns>
        public static ChartConfig DecodeChartConfig(string token)
        {
            try
            {
                // Restore base64 padding and URL-safe characters
                string base64 = token.Replace('-', '+').Replace('_', '/');
                // Padded base64 length is a multiple of 4. After stripping, a remainder of 2 needs
                // "==" and a remainder of 3 needs "=", e.g. "ab-_cd" (6 chars) becomes "ab+/cd==".
                // A remainder of 1 cannot come from valid base64 and is left for Decrypt to
                // reject.
                switch (base64.Length % 4)
                {
                    case 2: base64 += "=="; break;
                    case 3: base64 += "="; break;
                }

                string decrypted = SecureData.Decrypt(base64, EncryptionKey);
                // Properties absent from the JSON keep the ChartConfig initializer values. That
                // includes CreatedDate and ExpirationDate, which then reflect the decode time.
                return JsonConvert.DeserializeObject<ChartConfig>(decrypted);
            }
            catch (Exception ex)
            {
                throw new Exception("Error decoding chart token: " + ex.Message);
            }
        }

        /// <summary>
        /// Encrypts text using AES encryption
        /// </summary>
        /// <param name="plainText">Text to encrypt</param>
        /// <param name="key">Encryption key</param>
        /// <returns>Encrypted base64 string</returns>
        private static string Encrypt(string plainText, string key)
        {
            byte[] iv = new byte[16]; // Initialize with default values
            byte[] array;

            using (Aes aes = Aes.Create())
            {
                // The key bytes are the UTF-8 encoding of key. AES accepts only 16, 24 or 32
                // bytes, and any other length throws when Key is set.
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = iv;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream())
                using (CryptoStream cryptoStream = new CryptoStream((Stream)memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter streamWriter = new StreamWriter((Stream)cryptoStream))
                    {
                        streamWriter.Write(plainText);
                    }
                    // ToArray runs after the writer is disposed. Disposing the writer disposes the
                    // CryptoStream, which writes the final padded block first.
                    array = memoryStream.ToArray();
                }
            }

            return Convert.ToBase64String(array);
        }

        /// <summary>
        /// Decrypts text using AES decryption
        /// </summary>
        /// <param name="cipherText">Encrypted base64 string</param>
        /// <param name="key">Decryption key</param>
        /// <returns>Decrypted text</returns>
        private static string Decrypt(string cipherText, string key)
        {
            byte[] iv = new byte[16]; // Initialize with default values
            byte[] buffer = Convert.FromBase64String(cipherText);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = iv;

                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream(buffer))
                using (CryptoStream cryptoStream = new CryptoStream((Stream)memoryStream, decryptor, CryptoStreamMode.Read))
                using (StreamReader streamReader = new StreamReader((Stream)cryptoStream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }
    }

    /// <summary>
    /// Chart configuration model
    /// </summary>
    public class ChartConfig
    {
        // Basic Configuration
        public string QueryName { get; set; }
        public string Parameters { get; set; }
        public string ChartType { get; set; }
        public string LabelColumn { get; set; }
        public string DataColumn { get; set; }
        public string Title { get; set; }

        // Colors
        public string chartColors { get; set; }
        public bool customizeColor { get; set; }

        // Display Options
        public int chartHeight { get; set; } = 400; // Default height
        public bool showToolbar { get; set; } = true;
        public bool showDataLabels { get; set; } = false;
        public bool showGrid { get; set; } = true;
        public string barOrientation { get; set; } = "vertical"; // Default orientation

        // Advanced Options
        public int strokeWidth { get; set; } = 2; // Default width
        public string strokeCurve { get; set; } = "smooth"; // Default curve
        public bool showLegend { get; set; } = true;
        public string legendPosition { get; set; } = "top"; // Default position
        public bool enableZoom { get; set; } = true;
        public bool enableAnimations { get; set; } = true;
        public int animationSpeed { get; set; } = 800; // Default speed
        public int barColumnWidth { get; set; } = 55; // Default width

        // Security
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Both defaults are evaluated per instance at construction in UTC, so ExpirationDate
        /// starts 30 days after CreatedDate.
        /// </summary>
        public DateTime ExpirationDate { get; set; } = DateTime.UtcNow.AddDays(30);
        public string CreatedBy { get; set; }

    }
}
