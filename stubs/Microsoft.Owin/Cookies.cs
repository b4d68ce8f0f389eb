// Replaces Microsoft.Owin.CookieOptions, RequestCookieCollection and ResponseCookieCollection
// (Microsoft.Owin package, not served): reading request cookies and setting or deleting
// response cookies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace Microsoft.Owin
{
    public class CookieOptions
    {
        public CookieOptions()
        {
            Path = "/";
        }

        public string Domain { get; set; }
        public string Path { get; set; }
        public DateTime? Expires { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
    }

    public class RequestCookieCollection
    {
        private readonly IDictionary<string, string> _cookies;

        public RequestCookieCollection(IDictionary<string, string> cookies)
        {
            _cookies = cookies ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>The cookie's value, or null when the request does not carry it.</summary>
        public string this[string key] => key != null && _cookies.TryGetValue(key, out var value) ? value : null;

        /// <summary>Reads a Cookie header ("a=1; b=2").</summary>
        public static RequestCookieCollection Parse(string cookieHeader)
        {
            var cookies = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in (cookieHeader ?? string.Empty).Split(';', ','))
            {
                int equals = part.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                string name = part.Substring(0, equals).Trim();
                if (!cookies.ContainsKey(name))
                {
                    cookies[name] = WebUtility.UrlDecode(part.Substring(equals + 1).Trim());
                }
            }
            return new RequestCookieCollection(cookies);
        }
    }

    /// <summary>Writes Set-Cookie headers into the response's headers.</summary>
    public class ResponseCookieCollection
    {
        private readonly IHeaderDictionary _headers;

        public ResponseCookieCollection(IHeaderDictionary headers)
        {
            _headers = headers;
        }

        public virtual void Append(string key, string value, CookieOptions options)
        {
            options = options ?? new CookieOptions();
            var text = Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? string.Empty);
            if (!string.IsNullOrEmpty(options.Domain))
            {
                text += "; domain=" + options.Domain;
            }
            if (!string.IsNullOrEmpty(options.Path))
            {
                text += "; path=" + options.Path;
            }
            if (options.Expires.HasValue)
            {
                text += "; expires=" + options.Expires.Value.ToUniversalTime()
                    .ToString("ddd, dd-MMM-yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture);
            }
            if (options.Secure)
            {
                text += "; secure";
            }
            if (options.HttpOnly)
            {
                text += "; HttpOnly";
            }
            _headers.Append("Set-Cookie", text);
        }

        /// <summary>Sends the cookie empty and expired, so the client drops it.</summary>
        public virtual void Delete(string key, CookieOptions options)
        {
            // Set-Cookie headers already added for this key stay in the response, so the client
            // gets both. Microsoft.Owin's Delete removes those headers first.
            Append(key, string.Empty, new CookieOptions
            {
                Domain = options?.Domain,
                Path = options?.Path ?? "/",
                Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            });
        }
    }
}
