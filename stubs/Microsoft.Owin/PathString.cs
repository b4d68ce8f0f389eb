// Replaces Microsoft.Owin.PathString (Microsoft.Owin package, not served): a request path such
// as "/Token", compared without regard to case.
using System;

namespace Microsoft.Owin
{
    public struct PathString : IEquatable<PathString>
    {
        public static readonly PathString Empty = new PathString(string.Empty);

        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/')
            {
                throw new ArgumentException("The path must start with '/'.", nameof(value));
            }
            Value = value ?? string.Empty;
        }

        public string Value { get; }

        public bool HasValue => !string.IsNullOrEmpty(Value);

        public bool Equals(PathString other)
        {
            return string.Equals(Value ?? string.Empty, other.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is PathString other && Equals(other);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? string.Empty);
        }

        public override string ToString()
        {
            // The real ToString escapes the path as ToUriComponent does; this one returns it raw.
            return Value ?? string.Empty;
        }

        public static bool operator ==(PathString left, PathString right) => left.Equals(right);

        public static bool operator !=(PathString left, PathString right) => !left.Equals(right);
    }
}
