/*
 * Holds one installation's saved settings and keeps each password in a plain and an encrypted form
 * that change together. Each password setter runs Encrypt or Decrypt on the new value and writes
 * the partner field, so either side can be assigned and both read back consistently. The cipher is
 * AES, with key and IV both derived by PBKDF2 from a constant passphrase and a salt built from the
 * registry app name and version; the encrypted text is Base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ValraRia.Model
{
    /// <summary>
    /// What one installation left behind, as saved under HKLM\Software\ValraRia\InstalledProfile_xxxxx.
    /// Passwords are kept in pairs: setting the plain one fills the encrypted one (AES with a key
    /// derived from Constants.EncryptionKeyStrong) and setting the encrypted one, as the registry
    /// reader does, fills the plain one. Only the encrypted values are written to the registry.
    /// </summary>
    public class InstalledProfile
    {
        /// <summary>
        /// Backing fields for the two password pairs; only the property setters write them, which
        /// keeps each pair in step.
        /// </summary>
        private string _serverAdminUserPwd;
        private string _serverAdminUserPwdEncrypted;
        private string _pelrimexLoginPwd;
        private string _pelrimexLoginPwdEncrypted;

        public string UniqueProfileName { get; set; }

        public Constants.DBSystemName SystemDatabaseType { get; set; }

        public string ServerHostName { get; set; }

        public int Port { get; set; }

        public string ServerAdminUser { get; set; }

        public string ServerAdminUserPwd
        {
            get { return _serverAdminUserPwd; }
            // Encrypt(null) is null, so clearing the plain value also clears the encrypted one.
            set { _serverAdminUserPwd = value; _serverAdminUserPwdEncrypted = Encrypt(value); }
        }

        public string ServerAdminUserPwdEncrypted
        {
            get { return _serverAdminUserPwdEncrypted; }
            // Assigning null or empty here yields an empty plain password, not null.
            set { _serverAdminUserPwdEncrypted = value; _serverAdminUserPwd = Decrypt(value); }
        }

        public string DatabaseName { get; set; }

        public bool DemoOnly { get; set; }

        public string LocationPELRIMEXControlFolder { get; set; }

        public string SiteName { get; set; }

        public string InstalledDate { get; set; }

        public string AppVersion { get; set; }

        public bool IsSetupDBStandard { get; set; }

        public string PELRIMEXLoginPwd
        {
            get { return _pelrimexLoginPwd; }
            set { _pelrimexLoginPwd = value; _pelrimexLoginPwdEncrypted = Encrypt(value); }
        }

        public string PELRIMEXLoginPwdEncrypted
        {
            get { return _pelrimexLoginPwdEncrypted; }
            set { _pelrimexLoginPwdEncrypted = value; _pelrimexLoginPwd = Decrypt(value); }
        }

        public bool SeparateDbServer { get; set; }

        public string SeparateDbServerLocation { get; set; }

        /// <summary>
        /// The salt includes the registry app version, so text encrypted under a different
        /// AppVersionReg derives another key and does not decrypt to its original value.
        /// </summary>
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes(Constants.AppNameReg + Constants.AppVersionReg);

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            // Uses 1000 PBKDF2 iterations; the first 32 derived bytes become the 256-bit key and
            // the next 16 the IV, so the same key and IV come out on every call.
            using (var keyBytes = new Rfc2898DeriveBytes(Constants.EncryptionKeyStrong, Salt, 1000))
            {
                aes.Key = keyBytes.GetBytes(32);
                aes.IV = keyBytes.GetBytes(16);
            }
            return aes;
        }

        private static string Encrypt(string plain)
        {
            if (plain == null)
                return null;
            using (var aes = CreateAes())
            using (var output = new MemoryStream())
            {
                // The CryptoStream is disposed before output.ToArray so that its final padded
                // block is flushed into the buffer.
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(plain);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>An empty or unreadable value gives an empty password.</summary>
        private static string Decrypt(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
                return string.Empty;
            try
            {
                using (var aes = CreateAes())
                using (var input = new MemoryStream(Convert.FromBase64String(encrypted)))
                using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                // Bad Base64 and a padding failure from a wrong key both land here and give an
                // empty password.
                return string.Empty;
            }
        }
    }
}
