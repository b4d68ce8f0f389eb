// Replaces the machineKey data protection of Microsoft.Owin.Host.SystemWeb (package not served):
// data is encrypted with AES-256-CBC and signed with HMAC-SHA256, the keys derived per purpose
// from Web.config's <machineKey decryptionKey validationKey>. With no fixed keys in Web.config
// (AutoGenerate) the keys are random for the life of the process.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Configuration;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Host.SystemWeb
{
    public class MachineKeyDataProtectionProvider : IDataProtectionProvider
    {
        private static readonly Lazy<MachineKeyDataProtectionProvider> Configured =
            new Lazy<MachineKeyDataProtectionProvider>(ReadConfiguration);

        private readonly byte[] _validationKey;
        private readonly byte[] _decryptionKey;

        public MachineKeyDataProtectionProvider(byte[] validationKey, byte[] decryptionKey)
        {
            _validationKey = validationKey ?? throw new ArgumentNullException(nameof(validationKey));
            _decryptionKey = decryptionKey ?? throw new ArgumentNullException(nameof(decryptionKey));
        }

        /// <summary>The provider keyed by the application's machineKey section.</summary>
        public static MachineKeyDataProtectionProvider FromConfiguration()
        {
            return Configured.Value;
        }

        public IDataProtector Create(params string[] purposes)
        {
            string purpose = string.Join("|", purposes ?? new string[0]);
            return new MachineKeyDataProtector(Derive(_decryptionKey, "encryption|" + purpose),
                                               Derive(_validationKey, "validation|" + purpose));
        }

        /// <summary>
        /// Keys come from one HMAC-SHA256 of the purpose label, not ASP.NET's own machineKey key
        /// derivation. So data protected by the host's real machineKey and by this class can't be
        /// read by the other.
        /// </summary>
        private static byte[] Derive(byte[] key, string label)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(label));
            }
        }

        private static MachineKeyDataProtectionProvider ReadConfiguration()
        {
            var section = WebConfigurationManager.GetSection("system.web/machineKey") as MachineKeySection;
            // The section's validation and decryption algorithm settings are ignored. Encryption
            // is always AES with a 32-byte derived key, and signing is always HMAC-SHA256,
            // whatever the config names.
            return new MachineKeyDataProtectionProvider(KeyBytes(section?.ValidationKey), KeyBytes(section?.DecryptionKey));
        }

        /// <summary>A hex key as bytes; anything else (AutoGenerate...) gives a random key.</summary>
        private static byte[] KeyBytes(string text)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length >= 32 && text.Length % 2 == 0 && text.All(Uri.IsHexDigit))
            {
                var bytes = new byte[text.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
                }
                return bytes;
            }
            // ASP.NET stores AutoGenerate keys and reuses them after a restart. Here each new
            // process gets new keys, so data protected before a restart no longer unprotects. Text
            // such as "AutoGenerate,IsolateApps", or a hex key under 32 characters, also lands
            // here.
            var random = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            return random;
        }

        private sealed class MachineKeyDataProtector : IDataProtector
        {
            private const int IvSize = 16;
            private const int MacSize = 32;
            private readonly byte[] _encryptionKey;
            private readonly byte[] _validationKey;

            public MachineKeyDataProtector(byte[] encryptionKey, byte[] validationKey)
            {
                _encryptionKey = encryptionKey;
                _validationKey = validationKey;
            }

            /// <summary>IV | ciphertext | HMAC(IV | ciphertext).</summary>
            public byte[] Protect(byte[] userData)
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = _encryptionKey;
                    aes.GenerateIV();
                    byte[] cipher;
                    using (var encryptor = aes.CreateEncryptor())
                    {
                        cipher = encryptor.TransformFinalBlock(userData, 0, userData.Length);
                    }
                    byte[] signed = aes.IV.Concat(cipher).ToArray();
                    return signed.Concat(Mac(signed, signed.Length)).ToArray();
                }
            }

            public byte[] Unprotect(byte[] protectedData)
            {
                if (protectedData == null || protectedData.Length < IvSize + 16 + MacSize)
                {
                    throw new CryptographicException("The protected data is too short.");
                }
                int signedLength = protectedData.Length - MacSize;
                byte[] expected = Mac(protectedData, signedLength);
                int difference = 0;
                for (int i = 0; i < MacSize; i++)
                {
                    difference |= expected[i] ^ protectedData[signedLength + i];
                }
                if (difference != 0)
                {
                    throw new CryptographicException("The protected data's signature does not match.");
                }
                using (var aes = Aes.Create())
                {
                    aes.Key = _encryptionKey;
                    aes.IV = protectedData.Take(IvSize).ToArray();
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        return decryptor.TransformFinalBlock(protectedData, IvSize, signedLength - IvSize);
                    }
                }
            }

            private byte[] Mac(byte[] data, int length)
            {
                using (var hmac = new HMACSHA256(_validationKey))
                {
                    return hmac.ComputeHash(data, 0, length);
                }
            }
        }
    }
}
