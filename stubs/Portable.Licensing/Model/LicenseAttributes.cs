// Replaces Portable.Licensing's LicenseAttributes (package not served): the named values of a licence
// file, used for both its product features (<ProductFeatures><Feature name="..">) and its additional
// attributes (<LicenseAttributes><Attribute name="..">).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Portable.Licensing.Model
{
    public class LicenseAttributes
    {
        private readonly XElement xmlData;
        private readonly string childName;

        internal LicenseAttributes(XElement xmlData, string childName)
        {
            this.xmlData = xmlData;
            this.childName = childName;
        }

        /// <summary>
        /// The value stored under this name, or null when there is none.
        /// </summary>
        public string Get(string key)
        {
            var element = Children().FirstOrDefault(e => (string)e.Attribute("name") == key);
            return element == null ? null : element.Value;
        }

        /// <summary>
        /// Every name with its value, in file order (a repeated name keeps its first value).
        /// </summary>
        public IDictionary<string, string> GetAll()
        {
            var all = new Dictionary<string, string>();
            foreach (var element in Children())
            {
                var name = (string)element.Attribute("name");
                if (name != null && !all.ContainsKey(name))
                    all.Add(name, element.Value);
            }
            return all;
        }

        private IEnumerable<XElement> Children()
        {
            return xmlData == null ? Enumerable.Empty<XElement>() : xmlData.Elements(childName);
        }
    }
}
