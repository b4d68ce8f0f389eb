// Replaces Portable.Licensing's Customer (package not served): the licensee named in a licence file.
using System.Xml.Linq;

namespace Portable.Licensing.Model
{
    public class Customer
    {
        private readonly XElement xmlData;

        internal Customer(XElement xmlData)
        {
            this.xmlData = xmlData;
        }

        public string Name { get { return GetText("Name"); } }

        public string Company { get { return GetText("Company"); } }

        public string Email { get { return GetText("Email"); } }

        private string GetText(string elementName)
        {
            var element = xmlData == null ? null : xmlData.Element(elementName);
            return element == null ? null : element.Value;
        }
    }
}
