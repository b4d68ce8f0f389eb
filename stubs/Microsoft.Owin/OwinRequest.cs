// Replaces Microsoft.Owin.IOwinRequest / OwinRequest (Microsoft.Owin package, not served): the
// request as the middleware sees it. OwinRequest keeps everything in memory; a host fills it or
// supplies its own IOwinRequest.
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        IOwinContext Context { get; }
        string Method { get; }
        string Scheme { get; }
        bool IsSecure { get; }
        /// <summary>Host name with the port when one was given ("localhost:8081").</summary>
        string Host { get; }
        PathString PathBase { get; }
        PathString Path { get; }
        /// <summary>Query without the leading '?'.</summary>
        string QueryString { get; }
        Uri Uri { get; }
        string ContentType { get; }
        IHeaderDictionary Headers { get; }
        RequestCookieCollection Cookies { get; }
        Stream Body { get; }
        IPrincipal User { get; set; }
        Task<IFormCollection> ReadFormAsync();
    }

    public class OwinRequest : IOwinRequest
    {
        private IFormCollection _form;

        public OwinRequest(IOwinContext context)
        {
            Context = context;
            Method = "GET";
            Scheme = "http";
            Host = "localhost";
            PathBase = PathString.Empty;
            Path = new PathString("/");
            QueryString = string.Empty;
            Headers = new HeaderDictionary();
            Body = Stream.Null;
        }

        public IOwinContext Context { get; }
        public string Method { get; set; }
        public string Scheme { get; set; }
        public bool IsSecure => string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase);
        public string Host { get; set; }
        public PathString PathBase { get; set; }
        public PathString Path { get; set; }
        public string QueryString { get; set; }
        public IHeaderDictionary Headers { get; }
        public Stream Body { get; set; }
        public IPrincipal User { get; set; }

        public string ContentType => Headers.Get("Content-Type");

        public RequestCookieCollection Cookies => RequestCookieCollection.Parse(Headers.Get("Cookie"));

        public Uri Uri => new Uri(Scheme + "://" + Host + PathBase.Value + Path.Value +
                                  (string.IsNullOrEmpty(QueryString) ? string.Empty : "?" + QueryString));

        /// <summary>Reads the body once as a url-encoded form; later calls return the same fields.</summary>
        public async Task<IFormCollection> ReadFormAsync()
        {
            if (_form == null)
            {
                using (var reader = new StreamReader(Body, Encoding.UTF8, false, 4096, true))
                {
                    _form = FormCollection.Parse(await reader.ReadToEndAsync().ConfigureAwait(false));
                }
            }
            return _form;
        }
    }
}
