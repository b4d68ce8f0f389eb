// Replaces Microsoft.Owin.IOwinContext / OwinContext (Microsoft.Owin package, not served): one
// request's context: request, response, authentication and per-request values (Get/Set).
using System;
using System.Collections.Generic;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
        /// <summary>Per-request values by key (middleware state, per-request objects).</summary>
        IDictionary<string, object> Environment { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public class OwinContext : IOwinContext
    {
        /// <summary>A context held wholly in memory (OwinRequest/OwinResponse).</summary>
        public OwinContext()
        {
            Environment = new Dictionary<string, object>(StringComparer.Ordinal);
            Request = new OwinRequest(this);
            Response = new OwinResponse(this);
            Authentication = new AuthenticationManager(this);
        }

        /// <summary>A context over a host's own request and response.</summary>
        protected OwinContext(Func<IOwinContext, IOwinRequest> request, Func<IOwinContext, IOwinResponse> response)
        {
            Environment = new Dictionary<string, object>(StringComparer.Ordinal);
            Request = request(this);
            Response = response(this);
            Authentication = new AuthenticationManager(this);
        }

        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }
        public IAuthenticationManager Authentication { get; }
        public IDictionary<string, object> Environment { get; }

        public T Get<T>(string key)
        {
            return Environment.TryGetValue(key, out var value) && value is T typed ? typed : default(T);
        }

        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }
}
