// Part of the Portable.Licensing replacement (package not served): checks a licence's ECDSA
// signature (SHA-256) against the licensor's public key, on BouncyCastle.Cryptography.
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Portable.Licensing.Security.Cryptography
{
    public static class LicenseSignature
    {
        /// <summary>
        /// The signature algorithm licences are signed with.
        /// </summary>
        public const string Algorithm = "SHA256withECDSA";

        /// <summary>
        /// True only when publicKey (base64 of a DER SubjectPublicKeyInfo holding an EC key) and
        /// signature (base64 of a DER ECDSA signature) are well formed and the signature is the
        /// key owner's over signedData. Any malformed input gives false, never an exception.
        /// </summary>
        public static bool Verify(byte[] signedData, string signature, string publicKey)
        {
            if (signedData == null || string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(publicKey))
                return false;
            try
            {
                var key = PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey.Trim()));
                if (key.IsPrivate || !(key is ECPublicKeyParameters))
                    return false;
                ISigner signer = SignerUtilities.GetSigner(Algorithm);
                signer.Init(false, key);
                signer.BlockUpdate(signedData, 0, signedData.Length);
                return signer.VerifySignature(Convert.FromBase64String(signature.Trim()));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
