// Replaces the entity bases of Microsoft.AspNet.Identity.EntityFramework (package not served):
// IdentityUser, IdentityRole, IdentityUserRole, IdentityUserLogin and IdentityUserClaim, the bases
// of Models/ModelContexts/Identity/AspNet*.cs. Their columns are the ones of the tQQAspNet* tables.
using System;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>
    /// Unlike the library's class, this user has no Roles, Claims or Logins collections and doesn't
    /// create them in a constructor.
    /// </summary>
    public class IdentityUser<TKey, TLogin, TRole, TClaim> : IUser<TKey>
        where TLogin : IdentityUserLogin<TKey>
        where TRole : IdentityUserRole<TKey>
        where TClaim : IdentityUserClaim<TKey>
    {
        public virtual TKey Id { get; set; }
        public virtual string Email { get; set; }
        public virtual bool EmailConfirmed { get; set; }
        public virtual string PasswordHash { get; set; }
        public virtual string SecurityStamp { get; set; }
        public virtual string PhoneNumber { get; set; }
        public virtual bool PhoneNumberConfirmed { get; set; }
        public virtual bool TwoFactorEnabled { get; set; }
        public virtual DateTime? LockoutEndDateUtc { get; set; }
        public virtual bool LockoutEnabled { get; set; }
        public virtual int AccessFailedCount { get; set; }
        public virtual string UserName { get; set; }
    }

    /// <summary>A user keyed by a new GUID string.</summary>
    public class IdentityUser : IdentityUser<string, IdentityUserLogin, IdentityUserRole, IdentityUserClaim>, IUser
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid().ToString();
        }

        public IdentityUser(string userName)
            : this()
        {
            UserName = userName;
        }
    }

    /// <summary>
    /// The library's role also carries a Users collection of user-role rows; this one has none.
    /// </summary>
    public class IdentityRole<TKey, TUserRole> where TUserRole : IdentityUserRole<TKey>
    {
        public virtual TKey Id { get; set; }
        public virtual string Name { get; set; }
    }

    /// <summary>A role keyed by a new GUID string.</summary>
    public class IdentityRole : IdentityRole<string, IdentityUserRole>
    {
        public IdentityRole()
        {
            Id = Guid.NewGuid().ToString();
        }

        public IdentityRole(string roleName)
            : this()
        {
            Name = roleName;
        }
    }

    public class IdentityUserRole<TKey>
    {
        public virtual TKey UserId { get; set; }
        public virtual TKey RoleId { get; set; }
    }

    public class IdentityUserRole : IdentityUserRole<string>
    {
    }

    public class IdentityUserLogin<TKey>
    {
        public virtual string LoginProvider { get; set; }
        public virtual string ProviderKey { get; set; }
        public virtual TKey UserId { get; set; }
    }

    public class IdentityUserLogin : IdentityUserLogin<string>
    {
    }

    public class IdentityUserClaim<TKey>
    {
        public virtual int Id { get; set; }
        public virtual TKey UserId { get; set; }
        public virtual string ClaimType { get; set; }
        public virtual string ClaimValue { get; set; }
    }

    public class IdentityUserClaim : IdentityUserClaim<string>
    {
    }
}
