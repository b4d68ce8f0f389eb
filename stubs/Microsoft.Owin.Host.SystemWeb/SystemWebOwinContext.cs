// Replaces the System.Web request/response adapters of Microsoft.Owin.Host.SystemWeb (package not
// served): the OWIN context of one System.Web request. Reads come from HttpRequest, writes go
// straight to HttpResponse, and the request's user is HttpContext.User.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.Owin.Host.SystemWeb
{
    public class SystemWebOwinContext : OwinContext
    {
        public SystemWebOwinContext(HttpContextBase httpContext)
            : base(c => new SystemWebRequest(c, httpContext), c => new SystemWebResponse(c, httpContext))
        {
            HttpContext = httpContext;
            Environment["System.Web.HttpContextBase"] = httpContext;
        }

        public HttpContextBase HttpContext { get; }

        /// <summary>Runs the response's OnSendingHeaders callbacks (once).</summary>
        public void SendHeaders()
        {
            ((SystemWebResponse)Response).SendHeaders();
        }
    }

    internal sealed class SystemWebRequest : IOwinRequest
    {
        private readonly HttpContextBase _http;

        public SystemWebRequest(IOwinContext context, HttpContextBase http)
        {
            Context = context;
            _http = http;
            Headers = new SystemWebRequestHeaders(http.Request);
        }

        public IOwinContext Context { get; }
        public string Method => _http.Request.HttpMethod;
        public string Scheme => _http.Request.Url.Scheme;
        public bool IsSecure => _http.Request.IsSecureConnection;
        public string Host => _http.Request.Url.Authority;
        public Uri Uri => _http.Request.Url;
        public string QueryString => _http.Request.Url.Query.TrimStart('?');
        public string ContentType => _http.Request.ContentType;
        public IHeaderDictionary Headers { get; }
        public Stream Body => _http.Request.InputStream;
        public RequestCookieCollection Cookies => RequestCookieCollection.Parse(_http.Request.Headers["Cookie"]);

        public PathString PathBase
        {
            get
            {
                string applicationPath = (_http.Request.ApplicationPath ?? string.Empty).TrimEnd('/');
                return new PathString(applicationPath);
            }
        }

        /// <summary>The request path below the application's path ("/Token").</summary>
        public PathString Path
        {
            get
            {
                string path = _http.Request.Path ?? "/";
                string applicationPath = PathBase.Value;
                if (applicationPath.Length > 0 && path.StartsWith(applicationPath, StringComparison.OrdinalIgnoreCase))
                {
                    path = path.Substring(applicationPath.Length);
                }
                return new PathString(path.Length == 0 ? "/" : path);
            }
        }

        public IPrincipal User
        {
            get => _http.User;
            set
            {
                _http.User = value;
                Thread.CurrentPrincipal = value;
            }
        }

        public Task<IFormCollection> ReadFormAsync()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            var form = _http.Request.Form;
            foreach (string key in form.AllKeys)
            {
                if (key != null)
                {
                    // Only the first value of a repeated form field is kept, while Katana's form
                    // collection keeps every value and returns them all from GetValues.
                    values[key] = form.GetValues(key)?[0];
                }
            }
            return Task.FromResult<IFormCollection>(new FormCollection(values));
        }
    }

    internal sealed class SystemWebRequestHeaders : IHeaderDictionary
    {
        private readonly HttpRequestBase _request;

        public SystemWebRequestHeaders(HttpRequestBase request)
        {
            _request = request;
        }

        public IEnumerable<string> Keys => _request.Headers.AllKeys;

        public string Get(string key) => _request.Headers[key];

        /// <summary>
        /// Writing a request header throws here, while Katana's request header dictionary lets
        /// middleware set and append request headers.
        /// </summary>
        public void Set(string key, string value) => throw new NotSupportedException("Request headers are read-only here.");

        public void Append(string key, string value) => throw new NotSupportedException("Request headers are read-only here.");
    }

    internal sealed class SystemWebResponse : IOwinResponse
    {
        private readonly HttpContextBase _http;
        private readonly List<KeyValuePair<Action<object>, object>> _sendingHeaders = new List<KeyValuePair<Action<object>, object>>();

        public SystemWebResponse(IOwinContext context, HttpContextBase http)
        {
            Context = context;
            _http = http;
            Headers = new SystemWebResponseHeaders(this, http.Response);
            Cookies = new SystemWebResponseCookies(http.Response, Headers);
        }

        public IOwinContext Context { get; }
        public IHeaderDictionary Headers { get; }
        public ResponseCookieCollection Cookies { get; }
        public Stream Body => _http.Response.OutputStream;

        public int StatusCode
        {
            get => _http.Response.StatusCode;
            set => _http.Response.StatusCode = value;
        }

        /// <summary>A ";charset=" part goes to HttpResponse.Charset, the rest to ContentType.</summary>
        public string ContentType
        {
            get => _http.Response.ContentType;
            set
            {
                string[] parts = (value ?? string.Empty).Split(';');
                _http.Response.ContentType = parts[0].Trim();
                foreach (string part in parts)
                {
                    string trimmed = part.Trim();
                    if (trimmed.StartsWith("charset=", StringComparison.OrdinalIgnoreCase))
                    {
                        _http.Response.Charset = trimmed.Substring("charset=".Length);
                    }
                }
            }
        }

        public void OnSendingHeaders(Action<object> callback, object state)
        {
            lock (_sendingHeaders)
            {
                _sendingHeaders.Add(new KeyValuePair<Action<object>, object>(callback, state));
            }
        }

        /// <summary>Runs the callbacks, last registered first, once; a callback that fails after the headers went out is skipped.</summary>
        public void SendHeaders()
        {
            KeyValuePair<Action<object>, object>[] callbacks;
            lock (_sendingHeaders)
            {
                callbacks = _sendingHeaders.ToArray();
                _sendingHeaders.Clear();
            }
            for (int i = callbacks.Length - 1; i >= 0; i--)
            {
                try
                {
                    callbacks[i].Key(callbacks[i].Value);
                }
                catch (HttpException)
                {
                }
            }
        }

        public Task WriteAsync(string text)
        {
            SendHeaders();
            _http.Response.Write(text);
            return Task.FromResult(0);
        }
    }

    internal sealed class SystemWebResponseHeaders : IHeaderDictionary
    {
        private readonly SystemWebResponse _owner;
        private readonly HttpResponseBase _response;
        private readonly HeaderDictionary _written = new HeaderDictionary();

        public SystemWebResponseHeaders(SystemWebResponse owner, HttpResponseBase response)
        {
            _owner = owner;
            _response = response;
        }

        /// <summary>
        /// Keys and Get see only headers set through this dictionary, not ones already on the
        /// HttpResponse, unlike Katana, whose response headers reflect the System.Web response.
        /// </summary>
        public IEnumerable<string> Keys => _written.Keys;

        public string Get(string key) => _written.Get(key);

        public void Set(string key, string value)
        {
            if (string.Equals(key, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                _owner.ContentType = value;
                return;
            }
            if (string.Equals(key, "Cache-Control", StringComparison.OrdinalIgnoreCase))
            {
                _response.CacheControl = value;
                _written.Set(key, value);
                return;
            }
            _written.Set(key, value);
            _response.AppendHeader(key, value);
        }

        public void Append(string key, string value)
        {
            _written.Append(key, value);
            _response.AppendHeader(key, value);
        }
    }

    internal sealed class SystemWebResponseCookies : ResponseCookieCollection
    {
        private readonly HttpResponseBase _response;

        public SystemWebResponseCookies(HttpResponseBase response, IHeaderDictionary headers)
            : base(headers)
        {
            _response = response;
        }

        public override void Append(string key, string value, CookieOptions options)
        {
            options = options ?? new CookieOptions();
            var cookie = new HttpCookie(key, value)
            {
                Path = options.Path ?? "/",
                HttpOnly = options.HttpOnly,
                Secure = options.Secure
            };
            if (!string.IsNullOrEmpty(options.Domain))
            {
                cookie.Domain = options.Domain;
            }
            if (options.Expires.HasValue)
            {
                cookie.Expires = options.Expires.Value;
            }
            _response.Cookies.Add(cookie);
        }
    }
}
