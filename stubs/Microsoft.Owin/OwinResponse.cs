// Replaces Microsoft.Owin.IOwinResponse / OwinResponse (Microsoft.Owin package, not served): the
// response as the middleware writes it. OwinResponse keeps everything in memory; a host supplies
// its own IOwinResponse that writes through.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinResponse
    {
        IOwinContext Context { get; }
        int StatusCode { get; set; }
        string ContentType { get; set; }
        IHeaderDictionary Headers { get; }
        ResponseCookieCollection Cookies { get; }
        Stream Body { get; }
        /// <summary>Runs callback(state) once, just before the headers go out.</summary>
        void OnSendingHeaders(Action<object> callback, object state);
        Task WriteAsync(string text);
    }

    public class OwinResponse : IOwinResponse
    {
        private readonly List<KeyValuePair<Action<object>, object>> _sendingHeaders =
            new List<KeyValuePair<Action<object>, object>>();

        public OwinResponse(IOwinContext context)
        {
            Context = context;
            StatusCode = 200;
            Headers = new HeaderDictionary();
            Cookies = new ResponseCookieCollection(Headers);
            Body = new MemoryStream();
        }

        public IOwinContext Context { get; }
        public int StatusCode { get; set; }
        public IHeaderDictionary Headers { get; }
        public ResponseCookieCollection Cookies { get; }
        public Stream Body { get; set; }

        public string ContentType
        {
            get => Headers.Get("Content-Type");
            set => Headers.Set("Content-Type", value);
        }

        public void OnSendingHeaders(Action<object> callback, object state)
        {
            _sendingHeaders.Add(new KeyValuePair<Action<object>, object>(callback, state));
        }

        /// <summary>Runs the OnSendingHeaders callbacks, last registered first, once.</summary>
        public void SendHeaders()
        {
            for (int i = _sendingHeaders.Count - 1; i >= 0; i--)
            {
                _sendingHeaders[i].Key(_sendingHeaders[i].Value);
            }
            _sendingHeaders.Clear();
        }

        public Task WriteAsync(string text)
        {
            // Callbacks run on the first write and the list is then emptied, so later writes run
            // none; in Katana the host server raises them when it sends the headers, and it has no
            // SendHeaders method.
            SendHeaders();
            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            return Body.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
