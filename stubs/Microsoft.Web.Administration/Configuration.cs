// Stand-in for Microsoft.Web.Administration's Configuration, ConfigurationSection and
// ConfigurationAttribute (IIS applicationHost sections such as
// system.webServer/security/access with its sslFlags attribute, per site location).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class Configuration
    {
        private readonly List<ConfigurationSection> _sections = new List<ConfigurationSection>();

        internal IEnumerable<ConfigurationSection> Sections => _sections;

        public ConfigurationSection GetSection(string sectionPath)
        {
            return GetSection(sectionPath, string.Empty);
        }

        /// <summary>The section at sectionPath for the location (a site name); made empty on first use.</summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            locationPath = locationPath ?? string.Empty;
            // No section path is refused here; IIS throws for a section its configuration schema
            // does not declare.
            var section = _sections.FirstOrDefault(s => s.SectionPath == sectionPath && string.Equals(s.LocationPath, locationPath, StringComparison.OrdinalIgnoreCase));
            if (section == null)
            {
                section = new ConfigurationSection(sectionPath, locationPath);
                _sections.Add(section);
            }
            return section;
        }
    }

    public class ConfigurationElement
    {
        public ConfigurationElement()
        {
            Attributes = new ConfigurationAttributeCollection();
        }

        public ConfigurationAttributeCollection Attributes { get; }

        public object this[string attributeName]
        {
            // A name never set reads as null here; IIS returns the schema default and throws for a
            // name the schema does not know.
            get { return Attributes[attributeName]?.Value; }
            // Values are kept as given, with no conversion to the schema's type.
            set { Attributes.Set(attributeName, value); }
        }
    }

    public sealed class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(string sectionPath, string locationPath)
        {
            SectionPath = sectionPath;
            LocationPath = locationPath;
        }

        public string SectionPath { get; }

        internal string LocationPath { get; }
    }

    public sealed class ConfigurationAttributeCollection : IEnumerable<ConfigurationAttribute>
    {
        private readonly List<ConfigurationAttribute> _attributes = new List<ConfigurationAttribute>();

        /// <summary>The attribute of that name, or null when it was never set.</summary>
        public ConfigurationAttribute this[string name] => _attributes.FirstOrDefault(a => a.Name == name);

        internal void Set(string name, object value)
        {
            var attribute = this[name];
            if (attribute == null)
                _attributes.Add(new ConfigurationAttribute(name) { Value = value });
            else
                attribute.Value = value;
        }

        public IEnumerator<ConfigurationAttribute> GetEnumerator() => _attributes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigurationAttribute
    {
        internal ConfigurationAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public object Value { get; set; }
    }
}
