// Replaces IIdentityValidator<T>, PasswordValidator and UserValidator of
// Microsoft.AspNet.Identity.Core (package not served). The password rule messages are the ones
// the account code rewrites ("non letter or digit character", ". Passwords must have at least"):
// the length rule is one error, the character rules are joined into a second one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IIdentityValidator<in T>
    {
        Task<IdentityResult> ValidateAsync(T item);
    }

    public class PasswordValidator : IIdentityValidator<string>
    {
        public int RequiredLength { get; set; }
        public bool RequireNonLetterOrDigit { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireUppercase { get; set; }

        public virtual Task<IdentityResult> ValidateAsync(string item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(item) || item.Length < RequiredLength)
            {
                errors.Add(string.Format("Passwords must be at least {0} characters.", RequiredLength));
            }
            var missing = new List<string>();
            // char.IsLetterOrDigit counts non-ASCII letters such as 'é' as letters, but the
            // library's own test counts only ASCII letters and digits. So such characters meet
            // this rule there, but not in this stub.
            if (RequireNonLetterOrDigit && item.All(char.IsLetterOrDigit))
            {
                missing.Add("Passwords must have at least one non letter or digit character.");
            }
            if (RequireDigit && !item.Any(c => c >= '0' && c <= '9'))
            {
                missing.Add("Passwords must have at least one digit ('0'-'9').");
            }
            if (RequireLowercase && !item.Any(c => c >= 'a' && c <= 'z'))
            {
                missing.Add("Passwords must have at least one lowercase ('a'-'z').");
            }
            if (RequireUppercase && !item.Any(c => c >= 'A' && c <= 'Z'))
            {
                missing.Add("Passwords must have at least one uppercase ('A'-'Z').");
            }
            if (missing.Count > 0)
            {
                errors.Add(string.Join(" ", missing));
            }
            return Task.FromResult(errors.Count == 0 ? IdentityResult.Success : IdentityResult.Failed(errors.ToArray()));
        }
    }

    /// <summary>A user needs a user name that no other user has.</summary>
    public class UserValidator<TUser, TKey> : IIdentityValidator<TUser>
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        private readonly UserManager<TUser, TKey> _manager;

        public UserValidator(UserManager<TUser, TKey> manager)
        {
            _manager = manager;
        }

        public virtual async Task<IdentityResult> ValidateAsync(TUser item)
        {
            // A null user throws NullReferenceException here, where the library throws
            // ArgumentNullException. User names also aren't checked for allowed characters, and
            // e-mails aren't checked for uniqueness as the library's validator can do.
            if (string.IsNullOrWhiteSpace(item.UserName))
            {
                return IdentityResult.Failed("Name cannot be null or empty.");
            }
            TUser owner = await _manager.FindByNameAsync(item.UserName).ConfigureAwait(false);
            if (owner != null && (item.Id == null || !owner.Id.Equals(item.Id)))
            {
                return IdentityResult.Failed(string.Format("Name {0} is already taken.", item.UserName));
            }
            return IdentityResult.Success;
        }
    }
}
