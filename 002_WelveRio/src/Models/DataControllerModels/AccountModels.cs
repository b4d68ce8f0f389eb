/*
 * Request and response shapes for account work: binding models carry what a client sends for
 * sign-in, registration, user creation, role changes and password changes, and view models carry
 * what goes back, such as the sign-in result, security options and paged user-role lists. Almost
 * every type is a plain property bag, except GetSecurityOptionViewModel, whose constructors fill
 * it from a security option row or from a two-item list of stored strings. Both of those
 * constructors chain to the parameterless one first, so the two default lists are never null
 * afterwards, even when they return early on null input. The paged list types share the
 * TotalItems, ItemPerPage, CurrentPage and Data shape used by the other list models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.Models.DataControllerModels
{
    #region Binding Model
    public class LoginBindingModel
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public int DatabaseId { get; set; }
        public string IPAddress { get; set; }
    }

    public class RegisterBindingModel
    {
        public string Email { get; set; }
        public string OwnName { get; set; }
        public string PhoneNumber { get; set; }
        public string Password { get; set; }
        public string ConfirmPassword { get; set; }
    }

    /// <summary>
    /// The Require* rules and RequireLength are nullable, so a request can leave any of them unset,
    /// while ApplyPasswordExpiration is a plain bool and reads as false whenever it is absent.
    /// </summary>
    public class CreateUserBindingModel
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string OwnName { get; set; }
        public string PhoneNumber { get; set; }
        public List<string> RoleIds { get; set; }
        public List<int> DatabaseIds { get; set; }
        public int? RequireLength { get; set; }
        public bool? RequireDigit { get; set; }
        public bool? RequireLowercase { get; set; }
        public bool? RequireUppercase { get; set; }
        public bool? RequireNonLetterOrDigit { get; set; }
        public bool ApplyPasswordExpiration { get; set; }
        public int? PasswordEffectiveDays { get; set; }
    }

    /// <summary>
    /// The seven byte switches match, name for name, those on GetSecurityRoleViewModel and
    /// GetUserRoleViewModel, so values can be copied between these types field by field.
    /// </summary>
    public class UpdateUserRoleBindingModel
    {
        public string UserId { get; set; }
        public string RoleId { get; set; }
        public byte UseQQ { get; set; }
        public byte ManageQQ { get; set; }
        public byte ManageView { get; set; }
        public byte SettingsAdmin { get; set; }
        public byte SecurityAdmin { get; set; }
        public byte UpdateAppData { get; set; }
        public byte ManageFunction { get; set; }
    }

    public class ChangePasswordBindingModel
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }

    public class ActivateAccountBindingModel
    {
        public string UserId { get; set; }
        public string Token { get; set; }
        public string Code { get; set; }
        public string NewPassword { get; set; }
    }

    public class ResetPasswordByEmailBindingModel
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string UserPassword { get; set; }
        public string ConfirmUserPassword { get; set; }
        public string NewPassword { get; set; }
    }

    /// <summary>
    /// What the reset-password e-mail needs of the user it goes to.
    /// </summary>
    public class EmailResetPasswordBindingModel
    {
        public string Id { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
    }
    #endregion

    #region View Model
    public class LoginResultViewModel
    {
        /// <summary>
        /// Roles starts as an empty PELRIMEXUserRoleLevel, so a new result never carries a null
        /// Roles unless a caller sets one.
        /// </summary>
        public LoginResultViewModel()
        {
            Roles = new PELRIMEXUserRoleLevel();
        }

        public string UserId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string OwnName { get; set; }
        public string DisplayName { get; set; }
        public string PhoneNumber { get; set; }
        public string Token { get; set; }
        public string TokenType { get; set; }
        public DateTime Issued { get; set; }
        public DateTime Expires { get; set; }
        public int ExpiresIn { get; set; }
        /// <summary>
        /// Milliseconds from 1970-01-01 to Expires.
        /// </summary>
        public double ExpiresTick { get; set; }
        public int UsingDatabaseId { get; set; }
        public string UsingServerInstance { get; set; }
        public bool IsDefaultPassword { get; set; }
        public bool IsExpiredPassword { get; set; }
        public PELRIMEXUserRoleLevel Roles { get; set; }
    }

    public class GetSecurityOptionViewModel
    {
        /// <summary>
        /// The lists start empty here. Both other constructors chain to this one, so an early
        /// return on null input still leaves DefaultRolesOnCreation and
        /// DefaultUserDatabasesOnCreation non-null.
        /// </summary>
        public GetSecurityOptionViewModel()
        {
            DefaultRolesOnCreation = new List<string>();
            DefaultUserDatabasesOnCreation = new List<int>();
        }

        /// <summary>
        /// The password rules of a security option row; the defaults for new users stay empty.
        /// </summary>
        public GetSecurityOptionViewModel(tQQSecurityOption securityOption) : this()
        {
            // With no row, every rule keeps its type default and RequiredLength stays null. A row
            // whose length is null gives 0 instead, so null only means that no row was read.
            if (securityOption == null) return;
            // Each nullable column of the row falls back to 0 or false. For example, a row with
            // RequireDigit null and RequiredLength 8 gives RequireDigit false and RequiredLength
            // 8.
            PasswordEffectiveDays = securityOption.PasswordEffectiveDays ?? 0;
            RequiredLength = securityOption.RequiredLength ?? 0;
            RequireDigit = securityOption.RequireDigit ?? false;
            RequireLowerCase = securityOption.RequireLowerCase ?? false;
            RequireUpperCase = securityOption.RequireUpperCase ?? false;
            RequireNonLetterOrDigit = securityOption.RequireNonLetterOrDigit ?? false;
        }

        /// <summary>
        /// The defaults for new users, read by key: values[0] holds the comma-separated role names,
        /// values[1] the comma-separated database ids.
        /// </summary>
        public GetSecurityOptionViewModel(List<string> values) : this()
        {
            if (values == null) return;
            // A blank or missing first item leaves the empty role list from the chained
            // constructor, with no split done.
            if (values.Count > 0 && !string.IsNullOrWhiteSpace(values[0]))
                DefaultRolesOnCreation = values[0].Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (values.Count > 1 && !string.IsNullOrWhiteSpace(values[1]))
                DefaultUserDatabasesOnCreation = values[1].Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(int.Parse).ToList();
        }

        public int PasswordEffectiveDays { get; set; }
        /// <summary>
        /// Nullable, unlike the other rules: it is null only when no security option row was given.
        /// </summary>
        public int? RequiredLength { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireLowerCase { get; set; }
        public bool RequireUpperCase { get; set; }
        public bool RequireNonLetterOrDigit { get; set; }
        public List<string> DefaultRolesOnCreation { get; set; }
        public List<int> DefaultUserDatabasesOnCreation { get; set; }
    }

    public class GetSecurityRoleViewModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public byte UseQQ { get; set; }
        public byte ManageQQ { get; set; }
        public byte ManageView { get; set; }
        public byte SettingsAdmin { get; set; }
        public byte SecurityAdmin { get; set; }
        public byte UpdateAppData { get; set; }
        public byte ManageFunction { get; set; }
    }

    /// <summary>
    /// One page of user-role rows, together with the paging figures that place it in the full list.
    /// </summary>
    public class GetUserRolesViewModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        public List<GetUserRoleViewModel> Data { get; set; }
    }

    public class GetUserRoleViewModel
    {
        /// <summary>
        /// Each row pairs the user and the role with its own copy of the seven switches, which can
        /// differ from those in tQQAspNetRole.
        /// </summary>
        public UserInfoCore tQQAspNetUser { get; set; }
        public GetSecurityRoleViewModel tQQAspNetRole { get; set; }
        public byte UseQQ { get; set; }
        public byte ManageQQ { get; set; }
        public byte ManageView { get; set; }
        public byte SettingsAdmin { get; set; }
        public byte SecurityAdmin { get; set; }
        public byte UpdateAppData { get; set; }
        public byte ManageFunction { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// A password set by an administrator: the plain text for the e-mail to the user and the
    /// encrypted text that is stored.
    /// </summary>
    public class UserEmailPassword
    {
        public string UserEmailPWD { get; set; }
        public string EncyptedUserEmailPassword { get; set; }
    }

    public class ExternalLoginViewModel
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string State { get; set; }
    }

    /// <summary>
    /// A menu caption as customised for the product.
    /// </summary>
    public class PELRIMEXMenuCaptionInfo
    {
        public string MenuName { get; set; }
        public string Caption { get; set; }
    }
    #endregion
}
