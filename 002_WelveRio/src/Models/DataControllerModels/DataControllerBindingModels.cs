/*
 * Request and response shapes for login OTP checks, user and security-user management, user info
 * and token refresh, all plain properties with no logic. Incoming models rely on DataAnnotations:
 * Required fails null, empty and whitespace-only strings, MaxLength(256) fails longer strings but
 * lets null through, and EmailAddress checks format. The paged results for users, roles and
 * security users share one TotalItems, ItemPerPage, CurrentPage and Data shape. Only
 * GetSecurityUserViewModel has a constructor, and it starts its three lists empty.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using WelveRio.Helpers;
using Newtonsoft.Json;
using System.Web.Http;

namespace WelveRio.Models.DataControllerModels
{
    public class VerifyLoginOtpModel
    {
        /// <summary>
        /// EmailAddress alone accepts null, so Required is what makes a missing UserEmail fail
        /// validation.
        /// </summary>
        [Required]
        [EmailAddress]
        public string UserEmail { get; set; }

        [Required]
        public string Otp { get; set; }

        public bool RememberDevice { get; set; }
    }

    #region User Management

    /// <summary>
    /// Id, UserName and Email are required, and UserName, OwnName and Email are capped at 256
    /// characters. PhoneNumber and RoleIds carry no annotation and may arrive null.
    /// </summary>
    public class UpdateUserBindingModel
    {
        [Required]
        public string Id { get; set; }

        [Required]
        [MaxLength(256)]
        public string UserName { get; set; }

        [MaxLength(256)]
        public string OwnName { get; set; }

        /// <summary>
        /// Email is only required and length-checked here. Unlike UserEmail in VerifyLoginOtpModel
        /// it has no EmailAddress attribute, so the annotations don't test its format.
        /// </summary>
        [Required]
        [MaxLength(256)]
        public string Email { get; set; }

        public string PhoneNumber { get; set; }

        public List<string> RoleIds { get; set; }
    }

    /// <summary>
    /// Only UserName and Email are required. PasswordHash has no annotation, so a request without
    /// it still passes the annotation checks.
    /// </summary>
    public class RegisterUserBindingModel
    {
        [Required]
        [MaxLength(256)]
        public string UserName { get; set; }

        public string PasswordHash { get; set; }

        [MaxLength(256)]
        public string FirstName { get; set; }

        [MaxLength(256)]
        public string LastName { get; set; }

        [Required]
        [MaxLength(256)]
        public string Email { get; set; }

        public string PhoneNumber { get; set; }
    }

    public class ResetPasswordDefaultBindingModel
    {
        [Required]
        public string UserId { get; set; }
    }

    /// <summary>
    /// Carries roles both as a list (RoleIds) and as a single value (RoleId), and carries both
    /// PasswordDefault and Password along with password-rule settings. Only UserName and Email are
    /// annotated as required.
    /// </summary>
    public class CreateSecurityUserBindingModel
    {
        [Required]
        [MaxLength(256)]
        public string UserName { get; set; }

        [MaxLength(256)]
        public string OwnName { get; set; }

        [Required]
        [MaxLength(256)]
        public string Email { get; set; }

        public string PhoneNumber { get; set; }

        public List<string> RoleIds { get; set; }

        public List<int> DatabaseIds { get; set; }

        public string PasswordDefault { get; set; }

        public bool ApplyPasswordExpiration { get; set; }

        /// <summary>
        /// PasswordEffectiveDays and RequireLength are ints, so an omitted value binds as 0 rather
        /// than null.
        /// </summary>
        public int PasswordEffectiveDays { get; set; }

        public int RequireLength { get; set; }

        public bool RequireDigit { get; set; }

        public bool RequireNonLetterOrDigit { get; set; }

        public bool RequireLowercase { get; set; }

        public bool RequireUppercase { get; set; }

        public string UserId { get; set; }

        public string Password { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string JobTitle { get; set; }

        public bool IsGlobalAdmin { get; set; }

        public bool IsContractor { get; set; }

        /// <summary>
        /// The user's e-mail is UserName@EmailDomain where the account code builds it.
        /// </summary>
        public string EmailDomain { get; set; }

        public string UserDomain { get; set; }

        public string IdentityProvider { get; set; }

        public string RoleId { get; set; }

        /// <summary>
        /// These seven byte flags share their names with the int fields of PELRIMEXUserRoleLevel. A
        /// byte holds 0 to 255, so moving a value from that class into these needs an explicit
        /// cast, and in an unchecked context an int of 256 wraps to 0.
        /// </summary>
        public byte UseQQ { get; set; }

        public byte ManageQQ { get; set; }

        public byte ManageView { get; set; }

        public byte SettingsAdmin { get; set; }

        public byte SecurityAdmin { get; set; }

        public byte UpdateAppData { get; set; }

        public byte ManageFunction { get; set; }
    }

    /// <summary>
    /// Keeps the same required and 256-character rules as UpdateUserBindingModel for Id, UserName
    /// and Email. It adds lockout, two-factor, database, password-rule, template and module-rights
    /// settings.
    /// </summary>
    public class UpdateSecurityUserBindingModel
    {
        [Required]
        public string Id { get; set; }

        [Required]
        [MaxLength(256)]
        public string UserName { get; set; }

        [MaxLength(256)]
        public string OwnName { get; set; }

        [Required]
        [MaxLength(256)]
        public string Email { get; set; }

        public string PhoneNumber { get; set; }

        /// <summary>
        /// These are plain bools, so when the request omits LockoutEnabled, TwoFactorEnabled or
        /// ResetDefaultPassword they bind as false, the same as an explicit false.
        /// </summary>
        public bool LockoutEnabled { get; set; }

        public bool TwoFactorEnabled { get; set; }

        public bool ResetDefaultPassword { get; set; }

        public List<string> RoleIds { get; set; }

        public List<int> DatabaseIds { get; set; }

        #region Password Option Settings

        public bool ApplyPasswordExpiration { get; set; }

        public int PasswordEffectiveDays { get; set; }

        public int RequireLength { get; set; }

        public bool RequireDigit { get; set; }

        public bool RequireNonLetterOrDigit { get; set; }

        public bool RequireLowercase { get; set; }

        public bool RequireUppercase { get; set; }

        #endregion Password Option Settings

        public string AdminPassword { get; set; }

        public string RoleId { get; set; }

        public int MaxFailedLoginCount { get; set; }

        public int LockOutType { get; set; }

        public bool PasswordNeverExpires { get; set; }

        /// <summary>
        /// Like DatabaseIds, this is an unannotated int list that may arrive null.
        /// </summary>
        public List<int> SelectedDBNumbers { get; set; }

        /// <summary>
        /// TemplateName has no Required annotation, so ShouldSaveTemplate set to true with no
        /// TemplateName still passes the annotation checks.
        /// </summary>
        public bool ShouldSaveTemplate { get; set; }

        public string TemplateName { get; set; }

        public List<PELRIMEXMenuCaptionInfo> ModuleRightsItem { get; set; }
    }

    /// <summary>
    /// Has no Id field, unlike UpdateUserBindingModel, and only Email is required.
    /// </summary>
    public class UpdateMyUserBindingModel
    {
        [MaxLength(256)]
        public string OwnName { get; set; }

        [Required]
        [MaxLength(256)]
        public string Email { get; set; }

        public string PhoneNumber { get; set; }

        /// <summary>
        /// Nullable, so a request can leave two-factor unset (null) instead of sending true or
        /// false, unlike the plain bool in UpdateSecurityUserBindingModel.
        /// </summary>
        public Nullable<bool> TwoFactorEnabled { get; set; }
    }

    public class SendOTPBindingModel
    {
        [Required]
        public string Email { get; set; }
    }

    public class VerifyOTPBindingModel
    {
        [Required]
        public string Otp { get; set; }

        [Required]
        public string Email { get; set; }

        public string UserName { get; set; }
    }

    public class GetSecurityOptionsByEmailBindingModel
    {
        [Required]
        public string Email { get; set; }
    }

    public class GetPasswordRulesBindingModel
    {
        [Required]
        public string UserId { get; set; }
    }


    #endregion User Management


    #region Data Core
    /// <summary>
    /// Logins and ExternalLoginProviders are IEnumerable, so any sequence can be assigned. That
    /// includes a lazily evaluated query, which then runs when the model is serialized.
    /// </summary>
    public class ManageInfoViewModel
    {
        public string LocalLoginProvider { get; set; }

        public string Email { get; set; }

        public IEnumerable<UserLoginInfoViewModel> Logins { get; set; }

        public IEnumerable<ExternalLoginViewModel> ExternalLoginProviders { get; set; }
    }

    /// <summary>
    /// Mixes PascalCase and camelCase property names. Newtonsoft writes them as declared unless a
    /// contract resolver changes their casing, so clients may see both styles.
    /// </summary>
    public class UserInfoCore
    {
        public string Id { get; set; }

        public string UserName { get; set; }

        public string OwnName { get; set; }

        public string Email { get; set; }

        public string PhoneNumber { get; set; }

        /// <summary>
        /// DefaultValue(false) marks false as this property's default, and
        /// DefaultValueHandling.Include on the property overrides any serializer setting that drops
        /// default values. False is therefore still written, e.g. "TwoFactorEnabled":false rather
        /// than the key being left out.
        /// </summary>
        [DefaultValue(false)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool TwoFactorEnabled { get; set; }

        public string assignedRoles { get; set; }

        public string assignedDatabase { get; set; }

        public string assignedDatabaseList { get; set; }

        public string latestRoles { get; set; }

        public string latestDatabase { get; set; }

        public string accountMax { get; set; }

        public string authorizedDomains { get; set; }

        public string defaultDomain { get; set; }

        /// <summary>
        /// A string, unlike the int trialExpirationDays, so any numeric use needs parsing.
        /// </summary>
        public string daysLeftToChangePassword { get; set; }

        public string fullPermissions { get; set; }

        public string isAccountList { get; set; }

        public string machineLicenses { get; set; }

        public string printGroup { get; set; }

        public bool isDeviceOrIPBinded { get; set; }

        public bool isLDAPUser { get; set; }

        public bool isOAuthUser { get; set; }

        public bool isTrialAccount { get; set; }

        public bool shouldChangePassword { get; set; }

        public int trialExpirationDays { get; set; }
    }

    /// <summary>
    /// Adds registration, login-provider and role-list fields on top of UserInfoCore, so it also
    /// serializes every UserInfoCore property.
    /// </summary>
    public class UserInfoViewModel : UserInfoCore
    {
        public bool HasRegistered { get; set; }

        public string LoginProvider { get; set; }

        public List<string> UserRoles { get; set; }
    }

    public class UserLoginInfoViewModel
    {
        public string LoginProvider { get; set; }

        public string ProviderKey { get; set; }
    }

    public class PELRIMEXUserRoleLevel
    {
        public int UseQQ { get; set; }

        public int ManageQQ { get; set; }

        public int ManageView { get; set; }

        public int SettingsAdmin { get; set; }

        public int SecurityAdmin { get; set; }

        public int UpdateAppData { get; set; }

        public int ManageFunction { get; set; }
    }

    /// <summary>
    /// The paging fields and Data are set independently; nothing here ties Data.Count to
    /// ItemPerPage or TotalItems.
    /// </summary>
    public class GetUsersViewModel
    {
        public int TotalItems { get; set; }

        public int ItemPerPage { get; set; }

        public int CurrentPage { get; set; }

        public List<UserInfoCore> Data { get; set; }
    }
    public class GetRoleViewModel
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
    public class GetRolesViewModel
    {
        public int TotalItems { get; set; }

        public int ItemPerPage { get; set; }

        public int CurrentPage { get; set; }

        public List<GetRoleViewModel> Data { get; set; }
    }
     
    public class RegisterViewModel
    {

        public string Id { get; set; }
    }

    public class GetSecurityUserViewModel
    {
        /// <summary>
        /// Starts the three lists empty so callers can Add to them at once. Input that explicitly
        /// sets a list to null still replaces it.
        /// </summary>
        public GetSecurityUserViewModel()
        {
            SecurityOptions = new List<GetSecurityOptionViewModel>();
            Databases = new List<GetDatabaseViewModel>();
            SecurityRoles = new List<GetSecurityRoleViewModel>();
        }

        public string Id { get; set; }

        public string UserName { get; set; }

        public string OwnName { get; set; }

        public string Email { get; set; }

        public string PhoneNumber { get; set; }

        public bool ApplyPasswordExpiration { get; set; }

        public bool LockoutEnabled { get; set; }

        public bool TwoFactorEnabled { get; set; }

        public List<GetSecurityOptionViewModel> SecurityOptions { get; set; }

        public List<GetDatabaseViewModel> Databases { get; set; }

        public List<GetSecurityRoleViewModel> SecurityRoles { get; set; }

        public bool IsDefault { get; set; }

        public bool IsActivated { get; set; }

        public bool EmailConfirmed { get; set; }

        public bool ProjectNumberEnabled { get; set; }

        public bool ProjectNameEnabled { get; set; }

        public bool JobNumberEnabled { get; set; }

        public bool UserGroupEnabled { get; set; }

        public bool SalesNumberEnabled { get; set; }

        public bool CommentsEnabled { get; set; }

        public bool CanHidePassword { get; set; }

        public bool WeeklyReportSettingEnabled { get; set; }

        public bool GeneralReportSettingEnabled { get; set; }

        public bool AccessByDatabase { get; set; }
    }
    public class GetSecurityUsersViewModel
    {
        public int TotalItems { get; set; }

        public int ItemPerPage { get; set; }

        public int CurrentPage { get; set; }

        public List<GetSecurityUserViewModel> Data { get; set; }
    }
    /// <summary>
    /// ExpiresIn, ExpiresTick, Issued and Expires are independent properties; nothing here derives
    /// one from another or checks that they agree.
    /// </summary>
    public class RefreshUserTokenViewModel
    {
        public string Token { get; set; }

        public string TokenType { get; set; }

        public int ExpiresIn { get; set; }

        public double ExpiresTick { get; set; }

        public DateTime Issued { get; set; }

        public DateTime Expires { get; set; }
    }

    #endregion
}
