// Replaces the synchronous UserManagerExtensions of Microsoft.AspNet.Identity.Core (package not
// served): each runs the async operation on the thread pool and waits for it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public static class UserManagerExtensions
    {
        public static TUser FindById<TUser, TKey>(this UserManager<TUser, TKey> manager, TKey userId)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
            => Run(() => manager.FindByIdAsync(userId));

        public static TUser FindByName<TUser, TKey>(this UserManager<TUser, TKey> manager, string userName)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
            => Run(() => manager.FindByNameAsync(userName));

        public static TUser FindByEmail<TUser, TKey>(this UserManager<TUser, TKey> manager, string email)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
            => Run(() => manager.FindByEmailAsync(email));

        public static IdentityResult Update<TUser, TKey>(this UserManager<TUser, TKey> manager, TUser user)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
            => Run(() => manager.UpdateAsync(user));

        public static IList<string> GetRoles<TUser, TKey>(this UserManager<TUser, TKey> manager, TKey userId)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
            => Run(() => manager.GetRolesAsync(userId));

        public static IdentityResult UpdateSecurityStamp<TUser, TKey>(this UserManager<TUser, TKey> manager, TKey userId)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
            => Run(() => manager.UpdateSecurityStampAsync(userId));

        public static string GeneratePasswordResetToken<TUser, TKey>(this UserManager<TUser, TKey> manager, TKey userId)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
            => Run(() => manager.GeneratePasswordResetTokenAsync(userId));

        private static T Run<T>(Func<Task<T>> operation)
        {
            // Unlike the library's helper, which copies the caller's CurrentCulture and
            // CurrentUICulture onto the pool thread before running the operation, this stub runs
            // it with the pool thread's own culture.
            return Task.Run(operation).GetAwaiter().GetResult();
        }
    }
}
