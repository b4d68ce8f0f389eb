// Stand-in for Microsoft.Web.Administration's Binding and BindingCollection (IIS site bindings,
// "ip:port:host" with an optional SSL certificate hash and store).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Web.Administration
{
    public sealed class BindingCollection : IEnumerable<Binding>
    {
        private readonly List<Binding> _bindings = new List<Binding>();

        public int Count => _bindings.Count;

        public Binding this[int index] => _bindings[index];

        public Binding Add(string bindingInformation, string bindingProtocol)
        {
            var binding = new Binding(bindingProtocol, bindingInformation);
            _bindings.Add(binding);
            return binding;
        }

        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            var binding = new Binding("https", bindingInformation)
            {
                CertificateHash = certificateHash,
                CertificateStoreName = certificateStoreName
            };
            _bindings.Add(binding);
            return binding;
        }

        public void Remove(Binding binding) => _bindings.Remove(binding);

        public void Clear() => _bindings.Clear();

        public IEnumerator<Binding> GetEnumerator() => _bindings.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Binding
    {
        internal Binding(string protocol, string bindingInformation)
        {
            Protocol = protocol;
            BindingInformation = bindingInformation;
        }

        public string Protocol { get; set; }

        /// <summary>"ip:port:host"; "*" stands for all unassigned addresses.</summary>
        public string BindingInformation { get; set; }

        public byte[] CertificateHash { get; set; }

        public string CertificateStoreName { get; set; }

        public string Host
        {
            get
            {
                int last = BindingInformation.LastIndexOf(':');
                return last < 0 ? string.Empty : BindingInformation.Substring(last + 1);
            }
        }

        /// <summary>Address and port of the binding; "*" gives 0.0.0.0.</summary>
        public IPEndPoint EndPoint
        {
            get
            {
                int last = BindingInformation.LastIndexOf(':');
                string ipAndPort = last < 0 ? BindingInformation : BindingInformation.Substring(0, last);
                int portSeparator = ipAndPort.LastIndexOf(':');
                string ip = ipAndPort.Substring(0, portSeparator).Trim('[', ']');
                int port = int.Parse(ipAndPort.Substring(portSeparator + 1));
                IPAddress address = ip == "*" || ip.Length == 0 ? IPAddress.Any : IPAddress.Parse(ip);
                return new IPEndPoint(address, port);
            }
        }
    }
}
