// Replaces UserManager<TUser, TKey> / UserManager<TUser> and IUserTokenProvider of
// Microsoft.AspNet.Identity.Core (package not served): user operations over an IUserStore, with
// the password hasher, the password and user validators and the token provider.
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IUserTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user);
        Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user);
    }

    public class UserManager<TUser, TKey> : IDisposable
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        public const string ResetPasswordPurpose = "ResetPassword";
        public const string ConfirmationPurpose = "Confirmation";
        public const string IdentityProviderClaimType = "http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider";
        public const string SecurityStampClaimType = "AspNet.Identity.SecurityStamp";

        /// <summary>
        /// This flag only keeps Dispose from disposing the store twice: unlike the library's
        /// manager, no method checks it, so calls made after Dispose still reach the disposed store
        /// instead of throwing ObjectDisposedException.
        /// </summary>
        private bool _disposed;

        public UserManager(IUserStore<TUser, TKey> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
            PasswordHasher = new PasswordHasher();
            PasswordValidator = new PasswordValidator { RequiredLength = 6 };
            UserValidator = new UserValidator<TUser, TKey>(this);
        }

        protected internal IUserStore<TUser, TKey> Store { get; set; }

        public IPasswordHasher PasswordHasher { get; set; }

        public IIdentityValidator<string> PasswordValidator { get; set; }

        public IIdentityValidator<TUser> UserValidator { get; set; }

        public IUserTokenProvider<TUser, TKey> UserTokenProvider { get; set; }

        /// <summary>New users get lockout enabled when the store keeps that flag.</summary>
        public bool UserLockoutEnabledByDefault { get; set; }

        public virtual Task<TUser> FindByIdAsync(TKey userId) => Store.FindByIdAsync(userId);

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            if (userName == null)
            {
                throw new ArgumentNullException(nameof(userName));
            }
            return Store.FindByNameAsync(userName);
        }

        public virtual Task<TUser> FindByEmailAsync(string email)
        {
            if (email == null)
            {
                throw new ArgumentNullException(nameof(email));
            }
            return EmailStore().FindByEmailAsync(email);
        }

        /// <summary>The user with that name and password, or null.</summary>
        public virtual async Task<TUser> FindAsync(string userName, string password)
        {
            TUser user = await FindByNameAsync(userName).ConfigureAwait(false);
            return user != null && await CheckPasswordAsync(user, password).ConfigureAwait(false) ? user : null;
        }

        /// <summary>True for the right password; a hash in an old format is replaced by a new one.</summary>
        public virtual async Task<bool> CheckPasswordAsync(TUser user, string password)
        {
            if (user == null)
            {
                return false;
            }
            string hash = await PasswordStore().GetPasswordHashAsync(user).ConfigureAwait(false);
            switch (PasswordHasher.VerifyHashedPassword(hash, password))
            {
                case PasswordVerificationResult.Success:
                    return true;
                case PasswordVerificationResult.SuccessRehashNeeded:
                    await PasswordStore().SetPasswordHashAsync(user, PasswordHasher.HashPassword(password)).ConfigureAwait(false);
                    await Store.UpdateAsync(user).ConfigureAwait(false);
                    return true;
                default:
                    return false;
            }
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user)
        {
            IdentityResult valid = await UserValidator.ValidateAsync(user).ConfigureAwait(false);
            if (!valid.Succeeded)
            {
                return valid;
            }
            if (Store is IUserSecurityStampStore<TUser, TKey> stampStore)
            {
                await stampStore.SetSecurityStampAsync(user, NewSecurityStamp()).ConfigureAwait(false);
            }
            if (UserLockoutEnabledByDefault && Store is IUserLockoutStore<TUser, TKey> lockoutStore)
            {
                await lockoutStore.SetLockoutEnabledAsync(user, true).ConfigureAwait(false);
            }
            await Store.CreateAsync(user).ConfigureAwait(false);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            // A null user or password is not rejected here, while the library's manager throws
            // ArgumentNullException for either before any validation.
            IdentityResult valid = await PasswordValidator.ValidateAsync(password).ConfigureAwait(false);
            if (!valid.Succeeded)
            {
                return valid;
            }
            await PasswordStore().SetPasswordHashAsync(user, PasswordHasher.HashPassword(password)).ConfigureAwait(false);
            return await CreateAsync(user).ConfigureAwait(false);
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            IdentityResult valid = await UserValidator.ValidateAsync(user).ConfigureAwait(false);
            if (!valid.Succeeded)
            {
                return valid;
            }
            await Store.UpdateAsync(user).ConfigureAwait(false);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> ChangePasswordAsync(TKey userId, string currentPassword, string newPassword)
        {
            TUser user = await FindUserOrThrow(userId).ConfigureAwait(false);
            if (!await CheckPasswordAsync(user, currentPassword).ConfigureAwait(false))
            {
                return IdentityResult.Failed("Incorrect password.");
            }
            return await SetPasswordAsync(user, newPassword).ConfigureAwait(false);
        }

        public virtual async Task<IdentityResult> AddPasswordAsync(TKey userId, string password)
        {
            TUser user = await FindUserOrThrow(userId).ConfigureAwait(false);
            if (await PasswordStore().GetPasswordHashAsync(user).ConfigureAwait(false) != null)
            {
                return IdentityResult.Failed("User already has a password set.");
            }
            return await SetPasswordAsync(user, password).ConfigureAwait(false);
        }

        public virtual async Task<IdentityResult> RemovePasswordAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId).ConfigureAwait(false);
            await PasswordStore().SetPasswordHashAsync(user, null).ConfigureAwait(false);
            // This throws NotSupportedException when the store keeps no security stamps, whereas
            // the library's manager leaves the stamp alone for such a store and still removes the
            // password.
            await StampStore().SetSecurityStampAsync(user, NewSecurityStamp()).ConfigureAwait(false);
            return await UpdateAsync(user).ConfigureAwait(false);
        }

        public virtual Task<string> GeneratePasswordResetTokenAsync(TKey userId)
        {
            return GenerateUserTokenAsync(ResetPasswordPurpose, userId);
        }

        /// <summary>Sets the new password only for a valid reset token; the security stamp changes, so the token works once.</summary>
        public virtual async Task<IdentityResult> ResetPasswordAsync(TKey userId, string token, string newPassword)
        {
            TUser user = await FindUserOrThrow(userId).ConfigureAwait(false);
            if (!await VerifyUserTokenAsync(userId, ResetPasswordPurpose, token).ConfigureAwait(false))
            {
                return IdentityResult.Failed("Invalid token.");
            }
            return await SetPasswordAsync(user, newPassword).ConfigureAwait(false);
        }

        public virtual async Task<IdentityResult> ConfirmEmailAsync(TKey userId, string token)
        {
            TUser user = await FindUserOrThrow(userId).ConfigureAwait(false);
            if (!await VerifyUserTokenAsync(userId, ConfirmationPurpose, token).ConfigureAwait(false))
            {
                return IdentityResult.Failed("Invalid token.");
            }
            await EmailStore().SetEmailConfirmedAsync(user, true).ConfigureAwait(false);
            return await UpdateAsync(user).ConfigureAwait(false);
        }

        public virtual async Task<string> GenerateUserTokenAsync(string purpose, TKey userId)
        {
            if (UserTokenProvider == null)
            {
                throw new NotSupportedException("No IUserTokenProvider is registered.");
            }
            TUser user = await FindUserOrThrow(userId).ConfigureAwait(false);
            return await UserTokenProvider.GenerateAsync(purpose, this, user).ConfigureAwait(false);
        }

        public virtual async Task<bool> VerifyUserTokenAsync(TKey userId, string purpose, string token)
        {
            if (UserTokenProvider == null)
            {
                throw new NotSupportedException("No IUserTokenProvider is registered.");
            }
            TUser user = await FindUserOrThrow(userId).ConfigureAwait(false);
            return await UserTokenProvider.ValidateAsync(purpose, token, this, user).ConfigureAwait(false);
        }

        public virtual async Task<string> GetSecurityStampAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId).ConfigureAwait(false);
            return await StampStore().GetSecurityStampAsync(user).ConfigureAwait(false);
        }

        public virtual async Task<IdentityResult> UpdateSecurityStampAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId).ConfigureAwait(false);
            await StampStore().SetSecurityStampAsync(user, NewSecurityStamp()).ConfigureAwait(false);
            return await UpdateAsync(user).ConfigureAwait(false);
        }

        public virtual async Task<IList<string>> GetRolesAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId).ConfigureAwait(false);
            if (!(Store is IUserRoleStore<TUser, TKey> roleStore))
            {
                throw new NotSupportedException("The store does not keep roles.");
            }
            return await roleStore.GetRolesAsync(user).ConfigureAwait(false);
        }

        /// <summary>
        /// An identity of the given authentication type carrying the user's id, name, the identity
        /// provider, the security stamp and the roles (when the store keeps them).
        /// </summary>
        public virtual async Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            var identity = new ClaimsIdentity(authenticationType, ClaimTypes.Name, ClaimTypes.Role);
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, Convert.ToString(user.Id), ClaimValueTypes.String));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName ?? string.Empty, ClaimValueTypes.String));
            identity.AddClaim(new Claim(IdentityProviderClaimType, "ASP.NET Identity", ClaimValueTypes.String));
            if (Store is IUserSecurityStampStore<TUser, TKey> stampStore)
            {
                string stamp = await stampStore.GetSecurityStampAsync(user).ConfigureAwait(false);
                identity.AddClaim(new Claim(SecurityStampClaimType, stamp ?? string.Empty, ClaimValueTypes.String));
            }
            // The library builds this identity through a claims identity factory, which also adds
            // the claims the store keeps for the user; no claim store is declared here, so no such
            // claims are added.
            if (Store is IUserRoleStore<TUser, TKey> roleStore)
            {
                foreach (string role in await roleStore.GetRolesAsync(user).ConfigureAwait(false))
                {
                    identity.AddClaim(new Claim(ClaimTypes.Role, role, ClaimValueTypes.String));
                }
            }
            return identity;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                Store.Dispose();
                _disposed = true;
            }
        }

        private async Task<IdentityResult> SetPasswordAsync(TUser user, string password)
        {
            IdentityResult valid = await PasswordValidator.ValidateAsync(password).ConfigureAwait(false);
            if (!valid.Succeeded)
            {
                return valid;
            }
            await PasswordStore().SetPasswordHashAsync(user, PasswordHasher.HashPassword(password)).ConfigureAwait(false);
            if (Store is IUserSecurityStampStore<TUser, TKey> stampStore)
            {
                await stampStore.SetSecurityStampAsync(user, NewSecurityStamp()).ConfigureAwait(false);
            }
            return await UpdateAsync(user).ConfigureAwait(false);
        }

        private async Task<TUser> FindUserOrThrow(TKey userId)
        {
            TUser user = await FindByIdAsync(userId).ConfigureAwait(false);
            if (user == null)
            {
                throw new InvalidOperationException(string.Format("UserId not found: {0}.", userId));
            }
            return user;
        }

        private static string NewSecurityStamp() => Guid.NewGuid().ToString();

        private IUserPasswordStore<TUser, TKey> PasswordStore() =>
            Store as IUserPasswordStore<TUser, TKey> ?? throw new NotSupportedException("The store does not keep passwords.");

        private IUserSecurityStampStore<TUser, TKey> StampStore() =>
            Store as IUserSecurityStampStore<TUser, TKey> ?? throw new NotSupportedException("The store does not keep security stamps.");

        private IUserEmailStore<TUser, TKey> EmailStore() =>
            Store as IUserEmailStore<TUser, TKey> ?? throw new NotSupportedException("The store does not keep e-mail addresses.");
    }

    public class UserManager<TUser> : UserManager<TUser, string> where TUser : class, IUser<string>
    {
        /// <summary>Any store of string-keyed users (IUserStore&lt;TUser&gt; or a generic EF store keyed by string).</summary>
        public UserManager(IUserStore<TUser, string> store)
            : base(store)
        {
        }
    }
}
