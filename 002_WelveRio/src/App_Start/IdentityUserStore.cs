/*
 * The user manager reads a user through FindByIdAsync or FindByNameAsync and gets a detached
 * IdentityUser. Password and stamp setters change only that object in memory. Nothing reaches the
 * database until CreateAsync or UpdateAsync copies the Identity columns onto a row and saves. All
 * calls share one context for the store's lifetime.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using WelveRio.Models.ModelContexts.Identity;

namespace WelveRio
{
    /// <summary>
    /// A store of plain IdentityUser objects (UserManager&lt;IdentityUser&gt;, as the e-mail password
    /// reset builds it) over the user rows of an ApplicationDbContext: a found row is copied into
    /// an IdentityUser, an update copies the Identity columns back. AddCollectionsFunction, when
    /// set, is applied to every user the store hands out. The store owns and disposes the context.
    /// </summary>
    public class IdentityUserStore : IUserStore<IdentityUser>,
        IUserPasswordStore<IdentityUser, string>,
        IUserSecurityStampStore<IdentityUser, string>
    {
        private readonly ApplicationDbContext _context;

        public IdentityUserStore(ApplicationDbContext context)
        {
            // A null context fails here, at construction, not on the first query.
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public Action<IdentityUser> AddCollectionsFunction { get; set; }

        public async Task CreateAsync(IdentityUser user)
        {
            // The row's key comes from the caller's user, so Id must be set before CreateAsync;
            // CopyTo fills every other column.
            var row = new AspNetUser { Id = user.Id };
            CopyTo(user, row);
            _context.Users.Add(row);
            await _context.SaveChangesAsync();
        }

        public async Task UpdateAsync(IdentityUser user)
        {
            // The row is looked up again by key, so changes made to the detached user are written
            // onto the stored row; a missing row throws instead of inserting.
            AspNetUser row = await _context.Users.FindAsync(user.Id);
            if (row == null)
            {
                throw new InvalidOperationException(string.Format("UserId not found: {0}.", user.Id));
            }
            CopyTo(user, row);
            await _context.SaveChangesAsync();
        }

        public async Task<IdentityUser> FindByIdAsync(string userId)
        {
            return ToIdentityUser(await _context.Users.FindAsync(userId));
        }

        public async Task<IdentityUser> FindByNameAsync(string userName)
        {
            // Both sides are upper-cased, so "alice" finds "ALICE"; a null name becomes empty and
            // matches only a user whose name is empty.
            string upper = (userName ?? string.Empty).ToUpper();
            return ToIdentityUser(await _context.Users.FirstOrDefaultAsync(u => u.UserName.ToUpper() == upper));
        }

        /// <summary>
        /// Only the in-memory user changes here; the hash is stored when the manager then calls
        /// UpdateAsync or CreateAsync.
        /// </summary>
        public Task SetPasswordHashAsync(IdentityUser user, string passwordHash)
        {
            user.PasswordHash = passwordHash;
            return Task.FromResult(0);
        }

        public Task<string> GetPasswordHashAsync(IdentityUser user)
        {
            return Task.FromResult(user.PasswordHash);
        }

        public Task SetSecurityStampAsync(IdentityUser user, string stamp)
        {
            user.SecurityStamp = stamp;
            return Task.FromResult(0);
        }

        public Task<string> GetSecurityStampAsync(IdentityUser user)
        {
            return Task.FromResult(user.SecurityStamp);
        }

        public void Dispose()
        {
            // Disposing the store disposes the context it was given, so the caller must not use
            // that context afterwards.
            _context.Dispose();
        }

        private IdentityUser ToIdentityUser(AspNetUser row)
        {
            if (row == null)
            {
                return null;
            }
            var user = new IdentityUser
            {
                Id = row.Id,
                UserName = row.UserName,
                Email = row.Email,
                EmailConfirmed = row.EmailConfirmed,
                PasswordHash = row.PasswordHash,
                SecurityStamp = row.SecurityStamp,
                PhoneNumber = row.PhoneNumber,
                PhoneNumberConfirmed = row.PhoneNumberConfirmed,
                TwoFactorEnabled = row.TwoFactorEnabled,
                LockoutEndDateUtc = row.LockoutEndDateUtc,
                LockoutEnabled = row.LockoutEnabled,
                AccessFailedCount = row.AccessFailedCount
            };
            // The callback runs after every column has been copied, so it sees a complete user.
            AddCollectionsFunction?.Invoke(user);
            return user;
        }

        private static void CopyTo(IdentityUser user, AspNetUser row)
        {
            // Id is never copied, so an update cannot change a row's key.
            row.UserName = user.UserName;
            row.Email = user.Email;
            row.EmailConfirmed = user.EmailConfirmed;
            row.PasswordHash = user.PasswordHash;
            row.SecurityStamp = user.SecurityStamp;
            row.PhoneNumber = user.PhoneNumber;
            row.PhoneNumberConfirmed = user.PhoneNumberConfirmed;
            row.TwoFactorEnabled = user.TwoFactorEnabled;
            row.LockoutEndDateUtc = user.LockoutEndDateUtc;
            row.LockoutEnabled = user.LockoutEnabled;
            row.AccessFailedCount = user.AccessFailedCount;
        }
    }
}
