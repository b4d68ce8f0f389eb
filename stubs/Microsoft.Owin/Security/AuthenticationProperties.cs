// Replaces Microsoft.Owin.Security.AuthenticationProperties (Microsoft.Owin package, not served):
// string values carried with an identity; issue and expiry times live in the same dictionary.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        internal const string IssuedUtcKey = ".issued";
        internal const string ExpiresUtcKey = ".expires";
        internal const string IsPersistentKey = ".persistent";

        public AuthenticationProperties()
            : this(null)
        {
        }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; }

        public DateTimeOffset? IssuedUtc
        {
            get => GetDate(IssuedUtcKey);
            set => SetDate(IssuedUtcKey, value);
        }

        public DateTimeOffset? ExpiresUtc
        {
            get => GetDate(ExpiresUtcKey);
            set => SetDate(ExpiresUtcKey, value);
        }

        public bool IsPersistent
        {
            get => Dictionary.ContainsKey(IsPersistentKey);
            set
            {
                if (value)
                {
                    Dictionary[IsPersistentKey] = string.Empty;
                }
                else
                {
                    Dictionary.Remove(IsPersistentKey);
                }
            }
        }

        private DateTimeOffset? GetDate(string key)
        {
            if (Dictionary.TryGetValue(key, out var text) &&
                DateTimeOffset.TryParseExact(text, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value))
            {
                return value;
            }
            return null;
        }

        private void SetDate(string key, DateTimeOffset? value)
        {
            if (value.HasValue)
            {
                Dictionary[key] = value.Value.ToString("r", CultureInfo.InvariantCulture);
            }
            else
            {
                Dictionary.Remove(key);
            }
        }
    }
}
