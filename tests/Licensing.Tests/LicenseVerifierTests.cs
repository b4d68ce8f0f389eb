/*
 * Tests the licence checks of the Portable.Licensing library against licences the tests sign
 * themselves. SignedLicenseText builds and signs a licence with a fresh P-256 key from NewKeyPair.
 * Validate then runs the signature check and the expiration check on that text with a base64
 * public key from PublicKeyOf. It returns the failures as an array, so an empty array means the
 * licence passed. Each test changes one input (the content, the key or the expiry date) and
 * expects exactly the one matching failure.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Portable.Licensing;
using Portable.Licensing.Validation;
using Xunit;

namespace Licensing.Tests
{
    /// <summary>
    /// The rules of the licence verifier: every key pair here is made by the test at run time and
    /// thrown away; none is stored.
    /// </summary>
    public class LicenseVerifierTests
    {
        /// <summary>
        /// Every call makes a new key pair on the named curve secp256r1 (P-256) with fresh
        /// randomness, so two calls never share a key.
        /// </summary>
        private static AsymmetricCipherKeyPair NewKeyPair()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(ECNamedCurveTable.GetOid("secp256r1"), new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// The public key as base64 of its DER-encoded SubjectPublicKeyInfo, which is the form
        /// Validate passes to the signature check.
        /// </summary>
        private static string PublicKeyOf(AsymmetricCipherKeyPair pair)
        {
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded());
        }

        /// <summary>
        /// A licence file as a licensor would write it: signed over its unformatted XML, saved indented.
        /// </summary>
        private static string SignedLicenseText(AsymmetricCipherKeyPair pair, DateTime expiration, Action<XElement> afterSigning = null)
        {
            // The expiry is written in RFC 1123 form ("r") after converting to UTC, and
            // ProductFeatures carries one feature whose value the tests read back or tamper with.
            var xml = new XElement("License",
                new XElement("Id", Guid.NewGuid()),
                new XElement("Type", "Standard"),
                new XElement("Expiration", expiration.ToUniversalTime().ToString("r")),
                new XElement("Quantity", 5),
                new XElement("Customer", new XElement("Name", "Test Customer")),
                new XElement("ProductFeatures", new XElement("Feature", new XAttribute("name", "pelrimex-active-query"), "10")));
            // The bytes are signed before the Signature element is added, over the XML with no
            // indentation, so the signature covers the licence content but not itself or any
            // whitespace.
            var data = Encoding.UTF8.GetBytes(xml.ToString(SaveOptions.DisableFormatting));
            var signer = SignerUtilities.GetSigner("SHA256withECDSA");
            signer.Init(true, pair.Private);
            signer.BlockUpdate(data, 0, data.Length);
            xml.Add(new XElement("Signature", Convert.ToBase64String(signer.GenerateSignature())));
            // Runs after signing, so any change it makes to the XML is outside what the signature
            // vouches for.
            afterSigning?.Invoke(xml);
            // Returned indented, so the check must accept a signature made over the unformatted
            // text.
            return xml.ToString();
        }

        /// <summary>
        /// Chains the signature check and the expiration check; the tests expect no failures for a
        /// good licence and a single failure when one rule is broken.
        /// </summary>
        private static IValidationFailure[] Validate(string licenseText, string publicKey)
        {
            return License.Load(licenseText).Validate().Signature(publicKey).And().ExpirationDate().AssertValidLicense().ToArray();
        }

        [Fact]
        public void LicenseSignedWithTheKey_Verifies()
        {
            var pair = NewKeyPair();
            var text = SignedLicenseText(pair, DateTime.UtcNow.AddDays(30));

            Assert.Empty(Validate(text, PublicKeyOf(pair)));
            // Loading the same text again shows that the signed feature value comes through
            // intact.
            Assert.Equal("10", License.Load(text).ProductFeatures.Get("pelrimex-active-query"));
        }

        [Fact]
        public void TamperedLicense_FailsSignature()
        {
            var pair = NewKeyPair();
            // Changes the feature value from "10" to "1000" after signing, so the content no
            // longer matches its signature.
            var text = SignedLicenseText(pair, DateTime.UtcNow.AddDays(30),
                xml => xml.Element("ProductFeatures").Element("Feature").Value = "1000");

            // Assert.Single also proves that the future expiry date raised no second failure.
            Assert.IsType<InvalidSignatureValidationFailure>(Assert.Single(Validate(text, PublicKeyOf(pair))));
        }

        [Fact]
        public void LicenseSignedWithAnotherKey_FailsSignature()
        {
            var text = SignedLicenseText(NewKeyPair(), DateTime.UtcNow.AddDays(30));

            // The licence is signed with one new pair and checked against the public key of a
            // different new pair.
            Assert.IsType<InvalidSignatureValidationFailure>(Assert.Single(Validate(text, PublicKeyOf(NewKeyPair()))));
        }

        [Fact]
        public void NoPublicKey_FailsSignature()
        {
            var text = SignedLicenseText(NewKeyPair(), DateTime.UtcNow.AddDays(30));

            Assert.IsType<InvalidSignatureValidationFailure>(Assert.Single(Validate(text, "")));
        }

        [Fact]
        public void ExpiredLicense_FailsExpiration()
        {
            var pair = NewKeyPair();
            // Expired one day ago but correctly signed, so the one failure must come from the
            // expiration check.
            var text = SignedLicenseText(pair, DateTime.UtcNow.AddDays(-1));

            Assert.IsType<LicenseExpiredValidationFailure>(Assert.Single(Validate(text, PublicKeyOf(pair))));
        }
    }
}
