using Portable.Licensing;
using Portable.Licensing.Validation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace PELRIMEXUtility.Helpers
{
    /// <summary>
    /// A PELRIMEX licence read from its text, checked the way the web site checks it: the vendor's
    /// signature, the expiry date and, when asked, the MAC address of this machine.
    /// </summary>
    public class PortableLicense
    {
        /// <summary>
        /// The licensor's public key (base64 of a DER SubjectPublicKeyInfo, ECDSA) that licence
        /// signatures are checked with. The vendor's key is not in this source, so it stays empty
        /// and no licence file validates.
        /// </summary>
        private const string PublicKey = "";

        private readonly List<string> errors = new List<string>();

        /// <summary>
        /// Reads the licence; text that is not a licence throws (XmlException or LicenseFormatException).
        /// </summary>
        public PortableLicense(string licenseText)
        {
            PELRIMEXLicense = License.Load(licenseText.Trim().TrimStart('\uFEFF'));
        }

        public License PELRIMEXLicense { get; private set; }

        /// <summary>
        /// True when the signature holds, the licence has not expired and (with isCheckMacAddress)
        /// it names a MAC address of this machine. The reasons of a refusal are kept for OutputError.
        /// </summary>
        public bool IsValidLicense(bool isCheckMacAddress)
        {
            errors.Clear();
            foreach (IValidationFailure failure in PELRIMEXLicense.Validate()
                .Signature(PublicKey)
                .And()
                .ExpirationDate()
                .AssertValidLicense())
            {
                errors.Add($"{failure.Message} {failure.HowToResolve}");
            }
            if (errors.Count == 0 && isCheckMacAddress)
            {
                string licenseMac = NormalizeMacAddress(PELRIMEXLicense.AdditionalAttributes.Get(LicenseMessage.MacAddress));
                if (string.IsNullOrEmpty(licenseMac))
                {
                    errors.Add(LicenseMessage.MacAddressNotFound);
                }
                else if (!NetworkInterface.GetAllNetworkInterfaces().Any(n => NormalizeMacAddress(n.GetPhysicalAddress().ToString()) == licenseMac))
                {
                    errors.Add(LicenseMessage.MacAddressNotMatched);
                }
            }
            return errors.Count == 0;
        }

        /// <summary>
        /// The reasons the last IsValidLicense refused the licence, one after the other.
        /// </summary>
        public string OutputError()
        {
            return string.Join(" ", errors);
        }

        /// <summary>
        /// Whole days from now until the licence expires.
        /// </summary>
        public int GetDaysBeforeExpired()
        {
            return (int)(PELRIMEXLicense.Expiration - DateTime.UtcNow).TotalDays;
        }

        private static string NormalizeMacAddress(string macAddress)
        {
            return string.IsNullOrWhiteSpace(macAddress) ? null : new string(macAddress.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        }
    }
}
