// Replaces Microsoft.Owin.Security.DataProtection.IDataProtector / IDataProtectionProvider /
// DpapiDataProtectionProvider (Microsoft.Owin.Security package, not served). The DPAPI provider
// protects with System.Security.Cryptography.ProtectedData (Mono keeps its keys in the user's
// profile), with the application name and purposes as entropy.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);

        /// <summary>Throws CryptographicException when the data was not protected by this protector.</summary>
        byte[] Unprotect(byte[] protectedData);
    }

    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }

    public class DpapiDataProtectionProvider : IDataProtectionProvider
    {
        private readonly string _appName;

        public DpapiDataProtectionProvider()
            : this(AppDomain.CurrentDomain.FriendlyName)
        {
        }

        public DpapiDataProtectionProvider(string appName)
        {
            _appName = appName ?? throw new ArgumentNullException(nameof(appName));
        }

        public IDataProtector Create(params string[] purposes)
        {
            return new DpapiDataProtector(Encoding.UTF8.GetBytes(_appName + "." + string.Join(".", purposes ?? new string[0])));
        }

        private sealed class DpapiDataProtector : IDataProtector
        {
            private readonly byte[] _entropy;

            public DpapiDataProtector(byte[] entropy)
            {
                _entropy = entropy;
            }

            public byte[] Protect(byte[] userData)
            {
                return ProtectedData.Protect(userData, _entropy, DataProtectionScope.CurrentUser);
            }

            public byte[] Unprotect(byte[] protectedData)
            {
                return ProtectedData.Unprotect(protectedData, _entropy, DataProtectionScope.CurrentUser);
            }
        }
    }
}
