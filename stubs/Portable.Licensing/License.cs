// Replaces Portable.Licensing's License and LicenseType (package not served): reads a licence file
// (XML, root <License>) and hands its fields to the callers. The signature is checked by
// Validation.LicenseValidationExtensions.Signature through Security.Cryptography.LicenseSignature.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Portable.Licensing.Exceptions;
using Portable.Licensing.Model;

namespace Portable.Licensing
{
    /// <summary>
    /// Kind of licence: a trial or a standard (bought) one.
    /// </summary>
    public enum LicenseType
    {
        Trial = 1,
        Standard = 2
    }

    /// <summary>
    /// A licence as read from its XML text. Nothing here says whether it is genuine: validate it
    /// (license.Validate()...AssertValidLicense()) before trusting any field.
    /// </summary>
    public class License
    {
        internal const string SignatureElementName = "Signature";

        private readonly XElement xmlData;

        private License(XElement xmlData)
        {
            this.xmlData = xmlData;
        }

        /// <summary>
        /// Parses a licence from its XML text.
        /// </summary>
        /// <exception cref="System.Xml.XmlException">the text is not XML</exception>
        /// <exception cref="LicenseFormatException">the XML is not a licence</exception>
        public static License Load(string xmlString)
        {
            if (xmlString == null)
                throw new ArgumentNullException(nameof(xmlString));
            return Load(XElement.Parse(xmlString, LoadOptions.None));
        }

        public static License Load(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            return Load(XElement.Load(stream, LoadOptions.None));
        }

        private static License Load(XElement element)
        {
            if (element.Name.LocalName != "License")
                throw new LicenseFormatException($"The root element is <{element.Name.LocalName}>, not <License>.");
            return new License(element);
        }

        public Guid Id
        {
            get
            {
                Guid id;
                return Guid.TryParse(GetText("Id"), out id) ? id : Guid.Empty;
            }
        }

        public LicenseType Type
        {
            get
            {
                LicenseType type;
                return Enum.TryParse(GetText("Type"), true, out type) ? type : LicenseType.Trial;
            }
        }

        public int Quantity
        {
            get
            {
                int quantity;
                return int.TryParse(GetText("Quantity"), NumberStyles.Integer, CultureInfo.InvariantCulture, out quantity) ? quantity : 0;
            }
        }

        /// <summary>
        /// The expiry moment in UTC. A licence without an Expiration element never expires.
        /// </summary>
        public DateTime Expiration
        {
            get
            {
                var text = GetText("Expiration");
                if (string.IsNullOrWhiteSpace(text))
                    return DateTime.MaxValue;
                DateTime value;
                if (DateTime.TryParseExact(text, "r", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value)
                    || DateTime.TryParse(text, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value))
                    return value;
                throw new LicenseFormatException($"The expiration '{text}' is not a date.");
            }
        }

        public Customer Customer
        {
            get { return new Customer(xmlData.Element("Customer")); }
        }

        public LicenseAttributes ProductFeatures
        {
            get { return new LicenseAttributes(xmlData.Element("ProductFeatures"), "Feature"); }
        }

        public LicenseAttributes AdditionalAttributes
        {
            get { return new LicenseAttributes(xmlData.Element("LicenseAttributes"), "Attribute"); }
        }

        /// <summary>
        /// The base64 signature, or null when the licence carries none.
        /// </summary>
        public string Signature
        {
            get { return GetText(SignatureElementName); }
        }

        /// <summary>
        /// The bytes the signature covers: the licence XML without its Signature element,
        /// serialized without formatting, in UTF-8.
        /// </summary>
        internal byte[] GetSignedData()
        {
            var unsigned = new XElement(xmlData);
            unsigned.Elements(SignatureElementName).Remove();
            return System.Text.Encoding.UTF8.GetBytes(unsigned.ToString(SaveOptions.DisableFormatting));
        }

        public override string ToString()
        {
            return xmlData.ToString();
        }

        private string GetText(string elementName)
        {
            var element = xmlData.Elements(elementName).FirstOrDefault();
            return element == null ? null : element.Value;
        }
    }
}
