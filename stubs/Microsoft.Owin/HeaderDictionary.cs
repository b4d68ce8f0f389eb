// Replaces Microsoft.Owin.IHeaderDictionary / HeaderDictionary (Microsoft.Owin package, not
// served): request and response headers by case-insensitive name.
using System;
using System.Collections.Generic;

namespace Microsoft.Owin
{
    public interface IHeaderDictionary
    {
        /// <summary>The values joined with ", ", or null when the header is absent.</summary>
        string Get(string key);

        void Set(string key, string value);

        void Append(string key, string value);

        IEnumerable<string> Keys { get; }
    }

    public class HeaderDictionary : IHeaderDictionary
    {
        private readonly Dictionary<string, List<string>> _values =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<string> Keys => _values.Keys;

        public virtual string Get(string key)
        {
            return _values.TryGetValue(key, out var list) && list.Count > 0 ? string.Join(", ", list) : null;
        }

        public virtual void Set(string key, string value)
        {
            if (value == null)
            {
                _values.Remove(key);
                return;
            }
            _values[key] = new List<string> { value };
        }

        public virtual void Append(string key, string value)
        {
            if (!_values.TryGetValue(key, out var list))
            {
                _values[key] = list = new List<string>();
            }
            list.Add(value);
        }
    }
}
