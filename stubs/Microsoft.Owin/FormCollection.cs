// Replaces Microsoft.Owin.IFormCollection / FormCollection (Microsoft.Owin package, not served):
// the fields of an application/x-www-form-urlencoded body.
using System;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Owin
{
    public interface IFormCollection
    {
        /// <summary>The first value of the field, or null.</summary>
        string Get(string key);

        IEnumerable<string> Keys { get; }
    }

    public class FormCollection : IFormCollection
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        public FormCollection(IDictionary<string, string> values)
        {
            foreach (var pair in values)
            {
                _values[pair.Key] = pair.Value;
            }
        }

        public IEnumerable<string> Keys => _values.Keys;

        public string Get(string key)
        {
            return key != null && _values.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>Reads "a=1&amp;b=2" with '+' as space and %XX escapes; the first value of a name wins.</summary>
        public static FormCollection Parse(string text)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in (text ?? string.Empty).Split('&'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                int equals = part.IndexOf('=');
                string name = Decode(equals < 0 ? part : part.Substring(0, equals));
                string value = equals < 0 ? string.Empty : Decode(part.Substring(equals + 1));
                // Later values of a repeated name are dropped here. Microsoft.Owin keeps all of
                // them, and its Get joins them with commas.
                if (!values.ContainsKey(name))
                {
                    values[name] = value;
                }
            }
            return new FormCollection(values);
        }

        private static string Decode(string text)
        {
            return WebUtility.UrlDecode(text.Replace('+', ' '));
        }
    }
}
