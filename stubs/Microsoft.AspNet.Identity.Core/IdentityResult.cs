// Replaces IdentityResult, IdentityMessage and IIdentityMessageService of
// Microsoft.AspNet.Identity.Core (package not served).
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        public IdentityResult(params string[] errors)
            : this((IEnumerable<string>)errors)
        {
        }

        public IdentityResult(IEnumerable<string> errors)
        {
            // A null error list becomes an empty list here, whereas the library's IdentityResult
            // puts in one default error message instead.
            Errors = (errors ?? Enumerable.Empty<string>()).ToList();
            Succeeded = false;
        }

        protected IdentityResult(bool success)
        {
            Succeeded = success;
            Errors = new string[0];
        }

        public bool Succeeded { get; }

        public IEnumerable<string> Errors { get; }

        public static IdentityResult Success { get; } = new IdentityResult(true);

        public static IdentityResult Failed(params string[] errors)
        {
            return new IdentityResult(errors);
        }
    }

    public class IdentityMessage
    {
        public virtual string Destination { get; set; }
        public virtual string Subject { get; set; }
        public virtual string Body { get; set; }
    }

    public interface IIdentityMessageService
    {
        Task SendAsync(IdentityMessage message);
    }
}
