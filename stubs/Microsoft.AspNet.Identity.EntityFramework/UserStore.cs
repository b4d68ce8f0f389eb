// Replaces UserStore<TUser, TRole, TKey, TUserLogin, TUserRole, TUserClaim> of
// Microsoft.AspNet.Identity.EntityFramework (package not served): the user store UserManager works
// through, over an EF6 DbContext that maps the user, role and user-role entities. User names and
// e-mail addresses are found without regard to case.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class UserStore<TUser, TRole, TKey, TUserLogin, TUserRole, TUserClaim> :
        IUserPasswordStore<TUser, TKey>,
        IUserSecurityStampStore<TUser, TKey>,
        IUserEmailStore<TUser, TKey>,
        IUserRoleStore<TUser, TKey>,
        IUserLockoutStore<TUser, TKey>
        where TUser : IdentityUser<TKey, TUserLogin, TUserRole, TUserClaim>
        where TRole : IdentityRole<TKey, TUserRole>
        where TKey : IEquatable<TKey>
        where TUserLogin : IdentityUserLogin<TKey>, new()
        where TUserRole : IdentityUserRole<TKey>, new()
        where TUserClaim : IdentityUserClaim<TKey>, new()
    {
        private bool _disposed;

        public UserStore(DbContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public DbContext Context { get; }

        /// <summary>When true disposing the store disposes the context too; by default the context's owner disposes it.</summary>
        public bool DisposeContext { get; set; }

        private DbSet<TUser> Users => Context.Set<TUser>();

        /// <summary>A string-keyed user without an id gets a new GUID string.</summary>
        public virtual async Task CreateAsync(TUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            // A null string id is filled in here, unlike the library, which leaves the id to the
            // entity's constructor. A null key of any other type is added as it is.
            if (user.Id == null && typeof(TKey) == typeof(string))
            {
                user.Id = (TKey)(object)Guid.NewGuid().ToString();
            }
            Users.Add(user);
            await Context.SaveChangesAsync().ConfigureAwait(false);
        }

        public virtual async Task UpdateAsync(TUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            var entry = Context.Entry(user);
            // Unlike the library, which sets the user's state to Modified whether or not it is
            // tracked, this stub leaves a tracked user in its current state. Only the changes EF
            // detects for it are saved.
            if (entry.State == EntityState.Detached)
            {
                Users.Attach(user);
                entry.State = EntityState.Modified;
            }
            await Context.SaveChangesAsync().ConfigureAwait(false);
        }

        public virtual Task<TUser> FindByIdAsync(TKey userId)
        {
            return Users.FindAsync(userId);
        }

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            string upper = (userName ?? string.Empty).ToUpper();
            return Users.FirstOrDefaultAsync(u => u.UserName.ToUpper() == upper);
        }

        public virtual Task<TUser> FindByEmailAsync(string email)
        {
            string upper = (email ?? string.Empty).ToUpper();
            return Users.FirstOrDefaultAsync(u => u.Email.ToUpper() == upper);
        }

        /// <summary>
        /// This setter and the getters and setters below don't check for a null user or a disposed
        /// store. The library rejects those with ArgumentNullException or ObjectDisposedException.
        /// </summary>
        public virtual Task SetPasswordHashAsync(TUser user, string passwordHash)
        {
            user.PasswordHash = passwordHash;
            return Task.FromResult(0);
        }

        public virtual Task<string> GetPasswordHashAsync(TUser user)
        {
            return Task.FromResult(user.PasswordHash);
        }

        public virtual Task SetSecurityStampAsync(TUser user, string stamp)
        {
            user.SecurityStamp = stamp;
            return Task.FromResult(0);
        }

        public virtual Task<string> GetSecurityStampAsync(TUser user)
        {
            return Task.FromResult(user.SecurityStamp);
        }

        public virtual Task<string> GetEmailAsync(TUser user)
        {
            return Task.FromResult(user.Email);
        }

        public virtual Task SetEmailConfirmedAsync(TUser user, bool confirmed)
        {
            user.EmailConfirmed = confirmed;
            return Task.FromResult(0);
        }

        public virtual Task SetLockoutEnabledAsync(TUser user, bool enabled)
        {
            user.LockoutEnabled = enabled;
            return Task.FromResult(0);
        }

        /// <summary>The names of the roles the user-role rows link the user to.</summary>
        public virtual async Task<IList<string>> GetRolesAsync(TUser user)
        {
            TKey userId = user.Id;
            var names = from userRole in Context.Set<TUserRole>()
                        where userRole.UserId.Equals(userId)
                        join role in Context.Set<TRole>() on userRole.RoleId equals role.Id
                        select role.Name;
            return await names.ToListAsync().ConfigureAwait(false);
        }

        public void Dispose()
        {
            if (!_disposed && DisposeContext)
            {
                Context.Dispose();
            }
            _disposed = true;
        }
    }
}
