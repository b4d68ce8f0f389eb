/*
 * Handles account and user administration against the PostgreSQL entity context. It covers login
 * with an optional e-mail OTP challenge, bearer token issuing, role-level aggregation, filtered
 * and paged listings of users, roles and user-role links, creating, updating and deleting users,
 * and password reset and OTP flows. Most public methods open their own PostgreSQLEQQueryEntities
 * context, queue changes and commit them with SaveChanges before the context is disposed. Where a
 * method writes an audit entry, it does so only after SaveChanges reports changed rows. Shared
 * private helpers supply remaining password days (-1 meaning no expiry, 0 meaning expired),
 * rule-conforming random passwords and per-user password validators.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using AutoMapper;
using WelveRio.Models;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Models.Repository;
using WelveRio.Properties;
using WelveRio.Providers;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using QRCoder;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Keeps no per-call data in fields besides the two optional services; each method receives the
    /// user manager or authentication manager it needs from the caller, or reads the current HTTP
    /// context.
    /// </summary>
    public class AccountPostgreSQLHelper
    {
        /// <summary>
        /// While this stays null, the AuditLoggerService getter returns a newly built service on
        /// every read.
        /// </summary>
        private AuditLoggerService _auditLoggerService;
        private LicenseHelperWrapper _licenseHelperWrapper;

        public AuditLoggerService AuditLoggerService
        {
            // Returns the stored service, or a new one wired to fresh SQL Server, MySQL and
            // PostgreSQL contexts. The new instance is not stored in the field, so every read made
            // while the field is null builds another service with new contexts.
            get { return _auditLoggerService ?? new AuditLoggerService(new AuditLoggerStrategyFactory(new SQLServerPELRIMEXDbContext(), new MySQLEQQDbContext(), new PostgreSQLEQQDbContext())); }
            private set { _auditLoggerService = value; }
        }

        public LicenseHelperWrapper LicenseHelperWrapper
        {
            // Same fallback pattern as AuditLoggerService: the stored wrapper if one was set,
            // otherwise a new wrapper on each read.
            get { return _licenseHelperWrapper ?? new LicenseHelperWrapper(); }
            private set { _licenseHelperWrapper = value; }
        }

        #region PostgreSQL Methods
        /// <summary>
        /// Login runs in a fixed order. It looks the user up by name, refuses deactivated users,
        /// requires an active database link for the selected DatabaseId, and then verifies the
        /// password. After that it either starts an e-mail OTP challenge and returns an
        /// MfaRequiredViewModel, or signs the user in and returns a LoginResultViewModel with a
        /// protected bearer token, aggregated permissions, display name, database details, password
        /// status and a new login-history row. Every refusal is an InvalidOperationException
        /// carrying a user-facing message.
        /// </summary>
        public async Task<object> LoginPostgreSQL(LoginBindingModel model, ApplicationUserManager UserManager, IAuthenticationManager authentication)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {                
                // The user is found through the Identity user manager rather than the context,
                // because the AspNetUser it returns carries the password hash and the
                // GenerateUserIdentityAsync helper used further down.
                AspNetUser user = await UserManager.FindByNameAsync(model.UserName);
                if (user == null)
                {
                    // Don't reveal if user exists for security
                    throw new InvalidOperationException("Username or password is not correct");
                }

                // LockoutEnabled works as an inactive flag throughout this class. A true value
                // blocks login before the password is checked, and CreateSecurityUserPostgreSQL
                // sets it true on new users.
                if (user.LockoutEnabled)
                {
                    throw new InvalidOperationException("User is not active and not allow to login. Please ask your administrator.");
                }

                // Check if user has permission to login to this database
                var userDatabase = context.tQQUserDatabases
                    .Include("tQQDatabase")
                    .Where(s => s.UserId == user.Id && s.DatabaseId == model.DatabaseId)
                    .FirstOrDefault();
                
                // The permission row is loaded with its tQQDatabase included, so the IsActive
                // check and the ServerInstance read later need no extra query. A link to an
                // inactive database is refused the same way as no link at all.
                if (userDatabase == null || !userDatabase.tQQDatabase.IsActive)
                {
                    throw new InvalidOperationException("You don't have permission to log in on the database you selected.");
                }

                // Verify password
                var passwordVerificationResult = UserManager.PasswordHasher.VerifyHashedPassword(user.PasswordHash, model.Password);
                // SuccessRehashNeeded counts as a correct password, but the stored hash is not
                // rewritten here. Any other result reaches the final else and throws the same
                // message as an unknown user name.
                if (passwordVerificationResult == PasswordVerificationResult.Success || passwordVerificationResult == PasswordVerificationResult.SuccessRehashNeeded)
                {
                    // Check if MFA is required and the device is not yet verified
                    if (user.TwoFactorEnabled && MfaConfigurationHelper.OtpEnabled && !IsDeviceVerified(user.Email))
                    {
                        // User has MFA enabled, require OTP verification
                        var userEntity = context.tQQAspNetUsers.Find(user.Id);
                        // This branch runs only when the user has TwoFactorEnabled, OTP is
                        // switched on in MfaConfigurationHelper and IsDeviceVerified finds no
                        // valid cookie for this e-mail. If Find returns no row, no code is stored
                        // or sent, but the MFA session row and the challenge response are still
                        // produced.
                        if (userEntity != null)
                        {
                            // This replaces the secret, code and timestamp that
                            // VerifyOTPPostgreSQL later reads for this user, so each login attempt
                            // that reaches this point issues a fresh code.
                            userEntity.OTPSecretKey = OTPGenerator.GenerateSecretKey();
                            var totp = OTPGenerator.CreateOTP(userEntity.OTPSecretKey);

                            userEntity.OTPCode = totp;
                            // Local DateTime.Now is stored here, which matches
                            // VerifyOTPPostgreSQL, where the code's age is measured against
                            // DateTime.Now. The MFA session below uses UTC times instead.
                            userEntity.OTPCreatedDate = DateTime.Now;
                            context.tQQAspNetUsers.Attach(userEntity);
                            // Setting the entry to Modified makes SaveChanges write every mapped
                            // column of the user row, not only the three OTP fields.
                            context.Entry(userEntity).State = System.Data.Entity.EntityState.Modified;
                            // The code is committed before the e-mail is sent, so it is stored
                            // even when sending fails. SendOtpEmailAsync swallows send errors, so
                            // such a failure does not stop the login response either.
                            context.SaveChanges();

                            // Send Email OTP
                            await SendOtpEmailAsync(user.Email, user.OwnName, totp);
                        }

                        // Generate MFA session token
                        var sessionToken = GenerateSecureToken();
                        // The row records when the session expires (UtcNow plus
                        // MfaSessionTimeoutMinutes; for example, a setting of 5 at 10:00 UTC gives
                        // 10:05) and how many attempts are allowed. This method only stores these
                        // values; the step that completes the challenge looks the session up by
                        // the returned SessionToken.
                        var mfaSession = new tQQMfaSession
                        {
                            Id = Guid.NewGuid(),
                            UserId = user.Id,
                            SessionToken = sessionToken,
                            ChallengeType = "Email", // Only Email OTP supported
                            IsCompleted = false,
                            CreatedAt = DateTime.UtcNow,
                            ExpiresAt = DateTime.UtcNow.AddMinutes(MfaConfigurationHelper.MfaSessionTimeoutMinutes),
                            IpAddress = GetUserIpAddress(),
                            UserAgent = HttpContext.Current?.Request.UserAgent?.ToString(),
                            AttemptCount = 0,
                            MaxAttempts = MfaConfigurationHelper.MfaMaxAttempts
                        };

                        context.tQQMfaSessions.Add(mfaSession);
                        // This save is separate from the OTP save above, so if it fails the code
                        // has already been stored and e-mailed while no session exists for it.
                        context.SaveChanges();

                        // Check if user has TOTP device for availability flag
                        bool hasTotp = context.tQQMfaDevices.Any(d => d.UserId == user.Id && d.DeviceType == "TOTP" && d.IsActive && d.IsVerified);

                        // Return MFA required response
                        return new MfaRequiredViewModel
                        {
                            MfaRequired = true,
                            UserEmail = user.Email,
                            RememberDeviceAllowed = MfaConfigurationHelper.MfaRememberDeviceEnabled,
                            AllowEmailOtp = true,
                            AllowTotp = hasTotp,
                            SessionToken = sessionToken
                        };
                    }

                    // From here the password is correct and no OTP challenge applies. Both the
                    // issue and expiry times are taken from this single reading of the clock, so
                    // ExpiresIn below depends only on the configured lifetime.
                    var currentUtc = new SystemClock().UtcNow;
                    double expiredTokenAtSetting;
                    // GetSettingAsInt receives the default, and its result is also coalesced to
                    // the same default, so the lifetime is either the configured minutes or
                    // DefaultExpireTime. For example, a setting of 60 with currentUtc at 10:00
                    // gives an expiry of 11:00 and ExpiresIn 3600.
                    expiredTokenAtSetting = AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_ExpireTime, Settings.Default.DefaultExpireTime) ?? Settings.Default.DefaultExpireTime;

                    DateTimeOffset expiredTokenAt = currentUtc.AddMinutes(expiredTokenAtSetting);

                    // Sign out the external cookie and sign in the user
                    authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);

                    // Call GenerateUserIdentityAsync for SignIn method (AuthenticationType = bearer)
                    ClaimsIdentity oAuthIdentity = await user.GenerateUserIdentityAsync(
                        UserManager, OAuthDefaults.AuthenticationType);
                    // Call GenerateUserIdentityAsync for SignIn method (AuthenticationType = cookies)
                    ClaimsIdentity cookiesIdentity = await user.GenerateUserIdentityAsync(
                        UserManager, CookieAuthenticationDefaults.AuthenticationType);

                    // The ticket is built on this same properties object, so setting IssuedUtc and
                    // ExpiresUtc on ticket.Properties also sets them on what SignIn receives
                    // below.
                    AuthenticationProperties properties = ApplicationOAuthProvider.CreateProperties(user.UserName);

                    AuthenticationTicket ticket = new AuthenticationTicket(oAuthIdentity, properties);
                    ticket.Properties.IssuedUtc = currentUtc;
                    ticket.Properties.ExpiresUtc = expiredTokenAt;
                    // The ticket is turned into the access-token string with the AccessTokenFormat
                    // of the bearer options configured in Startup. That string is what the client
                    // later presents as its bearer token.
                    string accessToken = Startup.OAuthBearerOptions.AccessTokenFormat.Protect(ticket);

                    // Signs in with both identities built above, the bearer identity and the
                    // cookie identity, after the external cookie was cleared earlier.
                    authentication.SignIn(properties, oAuthIdentity, cookiesIdentity);

                    // Create login result
                    var loginResult = new LoginResultViewModel
                    {
                        UserId = user.Id,
                        Email = user.Email,
                        OwnName = user.OwnName,
                        PhoneNumber = user.PhoneNumber,
                        Token = accessToken,
                        TokenType = OAuthDefaults.AuthenticationType,
                        Issued = ticket.Properties.IssuedUtc.Value.DateTime,
                        Username = user.UserName,
                        Expires = ticket.Properties.ExpiresUtc.Value.DateTime,
                        ExpiresIn = (int)(ticket.Properties.ExpiresUtc.Value - ticket.Properties.IssuedUtc.Value).TotalSeconds,
                    };

                    // ExpiresTick is the expiry in milliseconds since the Unix epoch, computed
                    // from raw ticks. For example, an expiry exactly one day after the epoch gives
                    // 86,400,000. ExpiresUtc comes from SystemClock.UtcNow with a zero offset, so
                    // its Ticks already count UTC time.
                    DateTime date1 = new DateTime(1970, 1, 1);
                    TimeSpan span = new TimeSpan(ticket.Properties.ExpiresUtc.Value.Ticks - date1.Ticks);
                    loginResult.ExpiresTick = span.TotalMilliseconds;

                    // Load user's roles
                    var roles = context.tQQAspNetUserRoles
                        .Where(s => s.UserId == user.Id)
                        .ToList();

                    loginResult.Roles = new PELRIMEXUserRoleLevel();
                    // Each permission is the highest value across all of the user's role rows; for
                    // example, ManageQQ values 0 and 2 give 2. Without any rows every permission
                    // is 0, and the Count check also keeps Max from throwing on an empty list.
                    loginResult.Roles.ManageQQ = roles.Count > 0 ? roles.Max(s => s.ManageQQ) : 0;
                    loginResult.Roles.ManageView = roles.Count > 0 ? roles.Max(s => s.ManageView) : 0;
                    loginResult.Roles.SecurityAdmin = roles.Count > 0 ? roles.Max(s => s.SecurityAdmin) : 0;
                    loginResult.Roles.SettingsAdmin = roles.Count > 0 ? roles.Max(s => s.SettingsAdmin) : 0;
                    loginResult.Roles.UseQQ = roles.Count > 0 ? roles.Max(s => s.UseQQ) : 0;
                    loginResult.Roles.UpdateAppData = roles.Count > 0 ? roles.Max(s => s.UpdateAppData) : 0;
                    loginResult.Roles.ManageFunction = roles.Count > 0 ? roles.Max(s => s.ManageFunction) : 0;

                    // Set user's display name
                    var displayName = user.OwnName == null ? "" : user.OwnName;
                    // A missing or blank OwnName falls back to the part of the user name before
                    // the first '@', so a name of the form 'name@domain' shows 'name'. A name
                    // without '@' is used whole, and leading '@' characters are skipped because
                    // empty entries are removed.
                    if (displayName.Trim() == "")
                    {
                        displayName = user.UserName.Split(new string[] { "@" }, StringSplitOptions.RemoveEmptyEntries)[0];
                    }
                    loginResult.DisplayName = displayName;

                    // Set database information
                    loginResult.UsingDatabaseId = userDatabase.DatabaseId;
                    // This relies on tQQDatabase having been included in the permission query at
                    // the top of the method.
                    loginResult.UsingServerInstance = userDatabase.tQQDatabase.ServerInstance;

                    // Check default password status
                    loginResult.IsDefaultPassword = user.DefaultPassword;

                    // Check password expiration
                    var securityOption = context.tQQSecurityOptions.FirstOrDefault(a => a.AspNetUserId.Equals(user.Id));
                    // The days start at 0, so a user without a security option row is reported as
                    // expired. With a row, -1 (no expiry) or any positive remaining days count as
                    // not expired. For example, 90 effective days and a password created 95 days
                    // ago give 0, which counts as expired.
                    var passwordExpirationDays = 0;
                    if (securityOption != null)
                    {
                        passwordExpirationDays = CalculatorExpirePasswordDay(securityOption.PasswordEffectiveDays, securityOption.PasswordCreatedDate, securityOption.LastModifiedDate);
                    }
                    loginResult.IsExpiredPassword = (passwordExpirationDays == 0);

                    // Log login history
                    var loginHistory = new tQQLoginHistory
                    {
                        UserId = user.Id,
                        IPAddress = model.IPAddress,
                        DatabaseId = model.DatabaseId,
                        LoginDate = DateTime.Now
                    };
                    context.tQQLoginHistories.Add(loginHistory);
                    // History is written only for a completed login, never on the MFA branch. It
                    // records the IP address sent in the model, not the one taken from the
                    // request.
                    context.SaveChanges();

                    return loginResult;
                }
                else
                {
                    // A wrong password gets the same message as an unknown user name.
                    throw new InvalidOperationException("Username or password is not correct");
                }
            }
        }

        /// <summary>
        /// Computes the same token lifetime as the login path without signing anyone in. The
        /// configured minutes, or DefaultExpireTime when none are configured, are added to the
        /// caller's currentUtc, and both values are returned through out parameters.
        /// </summary>
        public void RefreshUserTokenPostgreSQL(DateTimeOffset currentUtc, out double expiredTokenAtSetting, out DateTimeOffset expiredTokenAt)
        {
            expiredTokenAtSetting = AppSettingsHelper.GetSettingAsInt(AppSettingKey.Control_ExpireTime, Settings.Default.DefaultExpireTime) ?? Settings.Default.DefaultExpireTime;

            expiredTokenAt = currentUtc.AddMinutes(expiredTokenAtSetting);
        }

        /// <summary>
        /// Uses the same aggregation as login: the highest value per permission over all of the
        /// user's role rows, and all zeros when the user has none.
        /// </summary>
        public PELRIMEXUserRoleLevel GetMyRoleLevelSetPostgreSQL(string userId)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                PELRIMEXUserRoleLevel output = new PELRIMEXUserRoleLevel();
                //Load User Roles
                var roles = context.tQQAspNetUserRoles
                    .Where(s => s.UserId == userId)
                    .ToList();

                output.ManageQQ = roles.Count > 0 ? roles.Max(s => s.ManageQQ) : 0;
                output.ManageView = roles.Count > 0 ? roles.Max(s => s.ManageView) : 0;
                output.SecurityAdmin = roles.Count > 0 ? roles.Max(s => s.SecurityAdmin) : 0;
                output.SettingsAdmin = roles.Count > 0 ? roles.Max(s => s.SettingsAdmin) : 0;
                output.UseQQ = roles.Count > 0 ? roles.Max(s => s.UseQQ) : 0;
                output.UpdateAppData = roles.Count > 0 ? roles.Max(s => s.UpdateAppData) : 0;
                output.ManageFunction = roles.Count > 0 ? roles.Max(s => s.ManageFunction) : 0;

                return output;
            }
        }

        /// <summary>
        /// Records that a password change has completed; it does not set the password itself. It
        /// clears the default-password flag, sets both password dates to today's UTC date and
        /// clears the change request. Both the user row and the security option row must exist,
        /// otherwise it throws before anything is saved.
        /// </summary>
        public bool ChangePasswordPostgreSQL(string userId)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var aspNetUser = context.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                if (aspNetUser == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "User"));
                }

                aspNetUser.DefaultPassword = false;
                context.tQQAspNetUsers.Attach(aspNetUser);
                context.Entry(aspNetUser).State = System.Data.Entity.EntityState.Modified;
                

                var userSecurityOptions = context.tQQSecurityOptions.Where(e => e.AspNetUserId == userId).FirstOrDefault();
                if (userSecurityOptions == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "User Security Option"));
                }

                userSecurityOptions.PasswordCreatedDate = DateTime.UtcNow.Date;
                userSecurityOptions.LastModifiedDate = DateTime.UtcNow.Date;
                userSecurityOptions.RequestChangePassword = false;
                // Only an unset value of 0 becomes the 90-day default; -1, which means the
                // password never expires, is kept.
                if (userSecurityOptions.PasswordEffectiveDays == 0)
                {
                    userSecurityOptions.PasswordEffectiveDays = 90;
                }
                context.tQQSecurityOptions.Attach(userSecurityOptions);
                context.Entry(userSecurityOptions).State = System.Data.Entity.EntityState.Modified;

                // Both entries are marked Modified, so the save issues updates even when no value
                // differs, and true comes back whenever the rows exist.
                return context.SaveChanges() > 0;
            }
        }

        /// <summary>
        /// Filters in the database, then loads every matching user and builds each view model with
        /// separate queries for its security option, databases and roles. Sorting and paging happen
        /// afterwards in memory, over the fully built list.
        /// </summary>
        public GetSecurityUsersViewModel GetUsersPostgreSQL(QueryModel model)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var query = context.tQQAspNetUsers.OrderBy(s => s.UserName).AsQueryable();

                // Only filters that have a value become conditions. Each condition string comes
                // from Utility.GetWhereConditionString for the tQQAspNetUser type and is passed to
                // Dynamic LINQ's string-based Where.
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> filterList = new List<string>();
                    foreach (var filter in model.Filters)
                    {
                        if (!String.IsNullOrEmpty(filter.FilterValue))
                        {
                            string whereConditionString = Utility.GetWhereConditionString(typeof(tQQAspNetUser), filter.FieldName, filter.FilterValue, null);
                            filterList.Add(whereConditionString);
                        }
                    }
                    if (filterList.Count > 0)
                    {
                        // Several conditions are joined with AND into one expression; for example,
                        // two filters give "cond1 AND cond2". A single condition is applied as it
                        // is.
                        if (filterList.Count > 1)
                        {
                            string whereStr = string.Join(" AND ", filterList);
                            query = query.Where(whereStr);
                        }
                        else
                        {
                            query = query.Where(filterList[0]);
                        }

                    }
                }

                // Counted before any paging, so TotalItems is the number of all users that match
                // the filters.
                int totalItems = query.Count();

                List<GetSecurityUserViewModel> glist = new List<GetSecurityUserViewModel>();

                foreach (var userData in query.ToList())
                {
                    glist.Add(Mapper.Map<GetSecurityUserViewModel>(userData));
                }

                foreach (var obj in glist)
                {
                    //select user password expiration
                    var userSecurityOptions = context.tQQSecurityOptions.FirstOrDefault(e => e.AspNetUserId == obj.Id);
                    if (userSecurityOptions != null)
                    {
                        // The mapped view model is expected to already hold a SecurityOptions
                        // entry. Its PasswordEffectiveDays is replaced with the remaining days, or
                        // -1 when no expiry applies.
                        obj.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(userSecurityOptions.PasswordEffectiveDays, userSecurityOptions.PasswordCreatedDate, userSecurityOptions.LastModifiedDate);
                    }

                    var allowedDatabases = context.tQQUserDatabases
                        .Where(s => s.UserId == obj.Id)
                        .ToList();

                    foreach (var allowedDb in allowedDatabases)
                    {
                        // The database entity is read through the link row's navigation property
                        // while the context is still open; the link query itself has no Include.
                        obj.Databases.Add(Mapper.Map<GetDatabaseViewModel>(allowedDb.tQQDatabase));
                    }

                    var userRoles = context.tQQAspNetUserRoles
                        .Where(s => s.UserId == obj.Id)
                        .ToList();

                    foreach (var userRole in userRoles)
                    {
                        // The role's identity fields come from the mapped role, but the permission
                        // flags come from the user-role row, so two users in the same role can
                        // show different flags.
                        var roleData = Mapper.Map<GetSecurityRoleViewModel>(userRole.tQQAspNetRole);
                        roleData.UseQQ = (byte)userRole.UseQQ;
                        roleData.ManageQQ = (byte)userRole.ManageQQ;
                        roleData.ManageView = (byte)userRole.ManageView;
                        roleData.SettingsAdmin = (byte)userRole.SettingsAdmin;
                        roleData.SecurityAdmin = (byte)userRole.SecurityAdmin;
                        roleData.UpdateAppData = (byte)userRole.UpdateAppData;
                        roleData.ManageFunction = (byte)userRole.ManageFunction;
                        obj.SecurityRoles.Add(roleData);
                    }

                    // IsDefault marks user names listed in Constants.DefaultUser.
                    // UpdateUserRolePostgreSQL and DeleteUserPostgreSQL refuse to change those
                    // users.
                    obj.IsDefault = Constants.DefaultUser.Contains(obj.UserName);
                }

                // Sorting
                if (model.Order != null)
                {
                    // The sort field and direction are concatenated into a Dynamic LINQ ordering
                    // over the view models, not the entities; for example, FieldName "Email" with
                    // Type "desc" gives "Email desc". Without an order, the list is sorted by
                    // UserName.
                    glist = glist.AsQueryable().OrderBy(model.Order.FieldName + " " + model.Order.Type).ToList();
                }
                else
                {
                    glist = glist.OrderBy(s => s.UserName).ToList();
                }

                // Paging
                glist = glist.Skip((model.Page - 1) * model.Count).Take(model.Count).ToList();

                // Paging above is 1-based: Page 3 with Count 10 skips 20 items and takes up to 10.
                return new GetSecurityUsersViewModel()
                {
                    Data = glist,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };
            }
        }

        /// <summary>
        /// Loads every user together with security options, databases and roles in one eager query.
        /// Mapping and sorting happen in memory, and the result is returned as a single page that
        /// holds all users.
        /// </summary>
        public GetSecurityUsersViewModel GetAllUsersPostgreSQL()
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var userData = context.tQQAspNetUsers
                .Include(e => e.tQQSecurityOptions)
                .Include(e => e.tQQUserDatabases.Select(udb => udb.tQQDatabase))
                .Include(e => e.tQQAspNetUserRoles.Select(ur => ur.tQQAspNetRole))
                .AsEnumerable()
                .OrderBy(s => s.UserName)
                .Select(f =>
                {
                    GetSecurityUserViewModel userViewData = Mapper.Map<GetSecurityUserViewModel>(f);

                    //select user password expiration
                    if (f.tQQSecurityOptions.FirstOrDefault() != null)
                    {
                        var UserSecurityOptions = f.tQQSecurityOptions.FirstOrDefault();
                        // As in GetUsersPostgreSQL, the mapped SecurityOptions list is expected to
                        // have an entry to receive the remaining days.
                        userViewData.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(UserSecurityOptions.PasswordEffectiveDays, UserSecurityOptions.PasswordCreatedDate, UserSecurityOptions.LastModifiedDate);
                    }

                    // This replaces the mapped Databases list outright, whereas the other user
                    // methods add to the list created by mapping.
                    userViewData.Databases = f.tQQUserDatabases.AsEnumerable().Select(udb => Mapper.Map<GetDatabaseViewModel>(udb.tQQDatabase)).ToList();

                    // Flags are copied from each user-role row onto the mapped role, the same way
                    // as in GetUsersPostgreSQL.
                    userViewData.SecurityRoles = f.tQQAspNetUserRoles.AsEnumerable().Select(ur =>
                    {
                        var roleItem = Mapper.Map<GetSecurityRoleViewModel>(ur.tQQAspNetRole);
                        roleItem.UseQQ = (byte)ur.UseQQ;
                        roleItem.ManageQQ = (byte)ur.ManageQQ;
                        roleItem.ManageView = (byte)ur.ManageView;
                        roleItem.SettingsAdmin = (byte)ur.SettingsAdmin;
                        roleItem.SecurityAdmin = (byte)ur.SecurityAdmin;
                        roleItem.UpdateAppData = (byte)ur.UpdateAppData;
                        roleItem.ManageFunction = (byte)ur.ManageFunction;
                        return roleItem;
                    }).ToList();

                    userViewData.IsDefault = Constants.DefaultUser.Contains(f.UserName);

                    return userViewData;
                })
                .ToList();

                // ItemPerPage and TotalItems both equal the number of users, and CurrentPage is
                // fixed at 1.
                return new GetSecurityUsersViewModel()
                {
                    Data = userData,
                    ItemPerPage = userData.Count,
                    TotalItems = userData.Count,
                    CurrentPage = 1
                };
            }
        }

        /// <summary>
        /// Generates an Identity reset token and consumes it at once to set the user's password to
        /// the configured default. The result reports whether Identity accepted the reset, which
        /// includes the user manager's own password validation.
        /// </summary>
        public async Task<BooleanViewModel> ResetPasswordDefaultPostgreSQL(ApplicationUserManager applicationUser, ResetPasswordDefaultBindingModel model)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {

                string resetToken = await applicationUser.GeneratePasswordResetTokenAsync(model.UserId);
                var defaultPasswordSetting = context.tQQDefaultPasswordSettings.FirstOrDefault();
                // Only the first default-password settings row is read; when none exists, a
                // built-in fallback is used.
                var defaultPwd = defaultPasswordSetting != null ? defaultPasswordSetting.PasswordDefault : "QuickQuery@123";

                var passwordChangeResult = await applicationUser.ResetPasswordAsync(model.UserId, resetToken, defaultPwd);

                return new BooleanViewModel(passwordChangeResult.Succeeded);
            }
        }

        /// <summary>
        /// Throws when the id is unknown. Otherwise it fills the same details as a listing entry
        /// and also sets ApplyPasswordExpiration.
        /// </summary>
        public GetSecurityUserViewModel GetUserPostgreSQL(string key)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var obj = context.tQQAspNetUsers.Where(e => e.Id == key).FirstOrDefault();
                if (obj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "User"));
                }

                var userData = Mapper.Map<GetSecurityUserViewModel>(obj);

                //select user password expiration
                var userSecurityOptions = context.tQQSecurityOptions.Where(e => e.AspNetUserId == obj.Id).FirstOrDefault();
                if (userSecurityOptions != null)
                {
                    userData.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(userSecurityOptions.PasswordEffectiveDays, userSecurityOptions.PasswordCreatedDate, userSecurityOptions.LastModifiedDate);
                }

                var allowedDatabases = context.tQQUserDatabases
                    .Where(s => s.UserId == obj.Id)
                    .ToList();

                foreach (var allowedDb in allowedDatabases)
                {
                    userData.Databases.Add(Mapper.Map<GetDatabaseViewModel>(allowedDb.tQQDatabase));
                }

                var userRoles = context.tQQAspNetUserRoles
                    .Where(s => s.UserId == obj.Id)
                    .ToList();

                foreach (var userRole in userRoles)
                {
                    var roleData = Mapper.Map<GetSecurityRoleViewModel>(userRole.tQQAspNetRole);
                    roleData.UseQQ = (byte)userRole.UseQQ;
                    roleData.ManageQQ = (byte)userRole.ManageQQ;
                    roleData.ManageView = (byte)userRole.ManageView;
                    roleData.SettingsAdmin = (byte)userRole.SettingsAdmin;
                    roleData.SecurityAdmin = (byte)userRole.SecurityAdmin;
                    roleData.UpdateAppData = (byte)userRole.UpdateAppData;
                    roleData.ManageFunction = (byte)userRole.ManageFunction;
                    userData.SecurityRoles.Add(roleData);
                }

                // ApplyPasswordExpiration follows the computed days: -1 means expiry is off, and
                // any other value, including 0 (expired), means it is on. A stored -1 passes
                // through CalculatorExpirePasswordDay unchanged, so it stays off. Without a
                // SecurityOptions entry, the mapped value is kept.
                if (userData.SecurityOptions.FirstOrDefault() != null)
                {
                    if (userData.SecurityOptions.FirstOrDefault()?.PasswordEffectiveDays == -1)
                    {
                        userData.ApplyPasswordExpiration = false;
                    }
                    else
                    {
                        userData.ApplyPasswordExpiration = true;
                    }
                }

                userData.IsDefault = Constants.DefaultUser.Contains(obj.UserName);

                return userData;
            }
        }

        public GetRoleViewModel GetRolePostgreSQL(string role)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                // Resolves the role name to an id first. An unknown name yields a null id, the
                // second query matches nothing, and the method throws "Role is not found."
                var roleId = context.tQQAspNetRoles.Where(x => x.Name.Equals(role.ToString())).FirstOrDefault()?.Id;

                var model = context.tQQAspNetRoles.Where(s => s.Id == roleId).FirstOrDefault();
                if (model == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "Role"));
                }

                return Mapper.Map<GetRoleViewModel>(model);
            }
        }

        public GetUserRoleViewModel GetUserRolePostgreSQL(string userId, string roleId)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                // Loads one user-role link with its user and role included, because the view model
                // reads both; the method throws when the pair does not exist.
                var obj = context.tQQAspNetUserRoles.Include(e => e.tQQAspNetUser).Include(e => e.tQQAspNetRole).Where(e => e.UserId == userId && e.RoleId == roleId).FirstOrDefault();
                if (obj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "UserRole"));
                }

                // The nested user and role carry only their id and name, and the flags are cast to
                // byte for the view model.
                var model = new GetUserRoleViewModel()
                {
                    UseQQ = (byte)obj.UseQQ,
                    ManageQQ = (byte)obj.ManageQQ,
                    ManageView = (byte)obj.ManageView,
                    SettingsAdmin = (byte)obj.SettingsAdmin,
                    SecurityAdmin = (byte)obj.SecurityAdmin,
                    UpdateAppData = (byte)obj.UpdateAppData,
                    ManageFunction = (byte)obj.ManageFunction,
                    tQQAspNetUser = new UserInfoCore()
                    {
                        Id = obj.tQQAspNetUser.Id,
                        UserName = obj.tQQAspNetUser.UserName
                    },
                    tQQAspNetRole = new GetSecurityRoleViewModel()
                    {
                        Id = obj.tQQAspNetRole.Id,
                        Name = obj.tQQAspNetRole.Name
                    },
                    IsDefault = Constants.DefaultUser.Contains(obj.tQQAspNetUser.UserName)
                };

                return model;
            }
        }

        public GetUserRolesViewModel GetUserRolesPostgreSQL(QueryModel model)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                // Ordering comes before filtering. The later Where calls keep the order, and LINQ
                // to Entities needs an ordered query before the Skip used for paging.
                var query = context.tQQAspNetUserRoles.Include(e => e.tQQAspNetUser).Include(e => e.tQQAspNetRole).AsQueryable();

                if (model.Order != null)
                {
                    // The dynamic field names resolve against tQQAspNetUserRole here, because this
                    // sort runs on the entity query, unlike GetUsersPostgreSQL, which sorts view
                    // models.
                    query = query.OrderBy(model.Order.FieldName + " " + model.Order.Type);
                }
                else
                {
                    query = query.OrderBy(s => s.tQQAspNetUser.UserName);

                }

                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> filterList = new List<string>();
                    string userNameWhereStr = string.Empty, roleWhereStr = string.Empty;
                    foreach (var filter in model.Filters)
                    {
                        if (!String.IsNullOrEmpty(filter.FilterValue))
                        {
                            // UserName and RoleName are not columns of the link row. They are set
                            // aside and applied below as substring matches on the included user
                            // and role, while every other field goes through the generic condition
                            // builder.
                            if (filter.FieldName.Equals("UserName"))
                            {
                                userNameWhereStr = filter.FilterValue;
                            }
                            else if (filter.FieldName.Equals("RoleName"))
                            {
                                roleWhereStr = filter.FilterValue;
                            }
                            else
                            {

                                string whereConditionString = Utility.GetWhereConditionString(typeof(tQQAspNetUserRole), filter.FieldName, filter.FilterValue, null);
                                filterList.Add(whereConditionString);
                            }
                        }
                    }
                    if (filterList.Count > 0)
                    {
                        if (filterList.Count > 1)
                        {
                            string whereStr = string.Join(" AND ", filterList);
                            query = query.Where(whereStr);
                        }
                        else
                        {
                            query = query.Where(filterList[0]);
                        }

                    }

                    if (!String.IsNullOrEmpty(userNameWhereStr))
                    {
                        // Contains is translated into a substring match in SQL, so for example
                        // "adm" matches any user name that contains it.
                        query = query.Where(a => a.tQQAspNetUser.UserName.Contains(userNameWhereStr));
                    }
                    if (!String.IsNullOrEmpty(roleWhereStr))
                    {
                        query = query.Where(a => a.tQQAspNetRole.Name.Contains(roleWhereStr));
                    }
                }

                // Counted after filtering and before paging, so TotalItems covers every matching
                // link.
                var totalItems = query.Count();

                // Paging runs in the database; for example, Page 2 with Count 25 skips 25 rows and
                // takes 25.
                query = query.Skip((model.Page - 1) * model.Count).Take(model.Count);

                // The projection is executed by the database after paging, so only the requested
                // page of rows is loaded.
                var data = query.Select(obj => new GetUserRoleViewModel()
                {
                    UseQQ = (byte)obj.UseQQ,
                    ManageQQ = (byte)obj.ManageQQ,
                    ManageView = (byte)obj.ManageView,
                    SettingsAdmin = (byte)obj.SettingsAdmin,
                    SecurityAdmin = (byte)obj.SecurityAdmin,
                    UpdateAppData = (byte)obj.UpdateAppData,
                    ManageFunction = (byte)obj.ManageFunction,
                    tQQAspNetUser = new UserInfoCore()
                    {
                        Id = obj.tQQAspNetUser.Id,
                        UserName = obj.tQQAspNetUser.UserName
                    },
                    tQQAspNetRole = new GetSecurityRoleViewModel()
                    {
                        Id = obj.tQQAspNetRole.Id,
                        Name = obj.tQQAspNetRole.Name
                    },
                    IsDefault = Constants.DefaultUser.Contains(obj.tQQAspNetUser.UserName)
                }).ToList();

                return new GetUserRolesViewModel()
                {
                    Data = data,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };
            }
        }

        /// <summary>
        /// Returns every user-role link as one page. Because Select reads the navigation properties
        /// directly in the projection, the data comes from the joined tables whether or not Include
        /// is present.
        /// </summary>
        public GetUserRolesViewModel GetAllUserRolesPostgreSQL()
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var userData = context.tQQAspNetUserRoles
                .Include(e => e.tQQAspNetUser)
                .Include(e => e.tQQAspNetRole)
                .Select(obj => new GetUserRoleViewModel()
                {
                    UseQQ = (byte)obj.UseQQ,
                    ManageQQ = (byte)obj.ManageQQ,
                    ManageView = (byte)obj.ManageView,
                    SettingsAdmin = (byte)obj.SettingsAdmin,
                    SecurityAdmin = (byte)obj.SecurityAdmin,
                    UpdateAppData = (byte)obj.UpdateAppData,
                    ManageFunction = (byte)obj.ManageFunction,
                    tQQAspNetUser = new UserInfoCore()
                    {
                        Id = obj.tQQAspNetUser.Id,
                        UserName = obj.tQQAspNetUser.UserName
                    },
                    tQQAspNetRole = new GetSecurityRoleViewModel()
                    {
                        Id = obj.tQQAspNetRole.Id,
                        Name = obj.tQQAspNetRole.Name
                    },
                    IsDefault = Constants.DefaultUser.Contains(obj.tQQAspNetUser.UserName)
                })
                .ToList();

                return new GetUserRolesViewModel()
                {
                    Data = userData,
                    ItemPerPage = userData.Count,
                    TotalItems = userData.Count,
                    CurrentPage = 1
                };
            }
        }

        public async Task<BooleanViewModel> UpdateUserRolePostgreSQL(UpdateUserRoleBindingModel model)
        {
            // The acting user's id is read from the current HTTP request and used only for the
            // audit entry, so this method must run inside a request.
            var userId = HttpContext.Current.User.Identity.GetUserId();
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var updateObj = context.tQQAspNetUserRoles
                    .Include(e => e.tQQAspNetUser)
                    .Where(e => e.UserId == model.UserId && e.RoleId == model.RoleId)
                    .FirstOrDefault();

                if (updateObj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "UserRole"));
                }

                // Permissions of users listed in Constants.DefaultUser cannot be changed. This
                // check needs the tQQAspNetUser included in the query above.
                if (Constants.DefaultUser.Contains(updateObj.tQQAspNetUser.UserName))
                {
                    throw new Exception("Default User Permission is not allowed to modify.");
                }

                // Only the seven permission values change. The entity is tracked, so if every
                // value equals the stored one, SaveChanges writes nothing and returns 0; the
                // method then returns false and writes no audit entry.
                updateObj.UseQQ = model.UseQQ;
                updateObj.ManageQQ = model.ManageQQ;
                updateObj.ManageView = model.ManageView;
                updateObj.SettingsAdmin = model.SettingsAdmin;
                updateObj.SecurityAdmin = model.SecurityAdmin;
                updateObj.UpdateAppData = model.UpdateAppData;
                updateObj.ManageFunction = model.ManageFunction;

                bool result = context.SaveChanges() > 0;

                if (result)
                {
                    // The audit payload holds only the role id; the acting user comes from the
                    // request identity read at the start of the method.
                    await AuditLoggerService.LogAdminActionAsync(userId, "UpdateUserRole", Newtonsoft.Json.JsonConvert.SerializeObject(new { RoleId = updateObj.RoleId }), LicenseHelperWrapper.GetClientIPAddress());
                }

                return new BooleanViewModel(result);
            }
        }

        /// <summary>
        /// CreateSecurityUser on PostgreSQL, the steps of the SQL Server branch on this schema: for the
        /// Local provider the identity user (the request's id, else a new one) through the request's
        /// user manager; then the requested role with the request's flags, the default roles (with
        /// their templates' flags) and the default databases read by key, saved together and audited.
        /// The schema has no LDAP settings, e-mail templates or notification settings, so another
        /// provider is refused and no creation e-mail is sent.
        /// </summary>
        public async Task<HttpResponseMessage> CreateSecurityUserPostgreSQL(string userid, CreateSecurityUserBindingModel model)
        {
            // The refusal is an HTTP 404 response rather than an exception, and it happens before
            // the user manager is touched or anything is written.
            if (model.IdentityProvider != "Local")
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new ObjectContent<System.Web.Http.HttpError>(new System.Web.Http.HttpError($"Cannot Create User with Identity Provider: {model.IdentityProvider}.  Make sure to configure LDAP settings and enable LDAP."), new System.Net.Http.Formatting.JsonMediaTypeFormatter())
                };
            }

            // The user manager is taken from the request's OWIN context, so this method only works
            // inside a web request.
            var userManager = Microsoft.AspNet.Identity.Owin.OwinContextExtensions.GetUserManager<ApplicationUserManager>(HttpContext.Current.GetOwinContext());
            // OwnName joins the non-empty first and last names with one space: "A" and null give
            // "A", and two empty names give an empty string. LockoutEnabled starts true, which the
            // login path treats as inactive, so the new account cannot sign in until it is
            // enabled.
            var user = new AspNetUser()
            {
                Id = string.IsNullOrEmpty(model.UserId) ? Guid.NewGuid().ToString() : model.UserId,
                UserName = model.UserName,
                Email = model.Email,
                PhoneNumber = model.PhoneNumber,
                OwnName = string.Join(" ", new[] { model.FirstName, model.LastName }.Where(n => !string.IsNullOrEmpty(n))),
                LockoutEnabled = true,
                EmailConfirmed = false,
                TwoFactorEnabled = false
            };
            // The password is validated and hashed through the user manager. On failure, the
            // Identity errors are joined with "<br />" into a 404 response, and no role or
            // database rows are added.
            IdentityResult created = await userManager.CreateAsync(user, model.Password);
            if (!created.Succeeded)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new ObjectContent<System.Web.Http.HttpError>(new System.Web.Http.HttpError("Create User Failed<br />" + string.Join("<br />", created.Errors)), new System.Net.Http.Formatting.JsonMediaTypeFormatter())
                };
            }

            using (var context = new PostgreSQLEQQueryEntities())
            {
                // The requested role gets the flags sent in the request. Any default role whose
                // template has the same RoleId is skipped below, so the pair is not added twice.
                context.tQQAspNetUserRoles.Add(new tQQAspNetUserRole()
                {
                    UserId = user.Id,
                    RoleId = model.RoleId,
                    UseQQ = model.UseQQ,
                    ManageQQ = model.ManageQQ,
                    ManageView = model.ManageView,
                    SettingsAdmin = model.SettingsAdmin,
                    SecurityAdmin = model.SecurityAdmin,
                    UpdateAppData = model.UpdateAppData,
                    ManageFunction = model.ManageFunction
                });

                // The two creation defaults are read through
                // SQLServer.GetTSecurityOptionsPropValue. The view model built from those values
                // supplies the role-name and database-id lists used below.
                SQLServer.GetTSecurityOptionsPropValue(out List<string> securityOptionsPropValue, new List<SQLServer.tQQSecurityOptionPropKeys>
                {
                    SQLServer.tQQSecurityOptionPropKeys.DefaultRolesOnCreation,
                    SQLServer.tQQSecurityOptionPropKeys.DefaultUserDatabasesOnCreation
                });
                GetSecurityOptionViewModel returnModel = new GetSecurityOptionViewModel(securityOptionsPropValue);

                foreach (var roleName in returnModel.DefaultRolesOnCreation)
                {
                    // A default role is added only when a role with that name exists and has a
                    // template, and its flags are copied from the template.
                    var role = context.tQQAspNetRoles.FirstOrDefault(e => e.Name == roleName);
                    var template = role == null ? null : context.tQQAspNetUserRoleTemplates.FirstOrDefault(e => e.RoleID == role.Id);
                    if (template != null && template.RoleID != model.RoleId)
                    {
                        context.tQQAspNetUserRoles.Add(new tQQAspNetUserRole()
                        {
                            UserId = user.Id,
                            RoleId = template.RoleID,
                            UseQQ = template.UseQQ,
                            ManageQQ = template.ManageQQ,
                            ManageView = template.ManageView,
                            SettingsAdmin = template.SettingsAdmin,
                            SecurityAdmin = template.SecurityAdmin,
                            UpdateAppData = template.UpdateAppData,
                            ManageFunction = template.ManageFunction
                        });
                    }
                }

                foreach (var databaseId in returnModel.DefaultUserDatabasesOnCreation)
                {
                    // Each default database id is linked to the new user exactly as configured.
                    context.tQQUserDatabases.Add(new tQQUserDatabase() { UserId = user.Id, DatabaseId = databaseId });
                }

                // The identity user was already saved by CreateAsync. Whatever this save reports,
                // the method still answers 200, and an audit entry is written only when rows were
                // saved.
                if (context.SaveChanges() > 0)
                {
                    await AuditLoggerService.LogAdminActionAsync(userid, "CreateSecurityUser", Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        UserId = user.Id,
                        UserRole = new { RoleId = model.RoleId, UseQQ = model.UseQQ, ManageQQ = model.ManageQQ, ManageView = model.ManageView, SettingsAdmin = model.SettingsAdmin, SecurityAdmin = model.SecurityAdmin, UpdateAppData = model.UpdateAppData, ManageFunction = model.ManageFunction }
                    }), LicenseHelperWrapper.GetClientIPAddress());
                }

                // Database names are looked up only for the response. assignedRoles lists the
                // configured default role names, not the requested role and not only the roles
                // actually added.
                var databaseNames = context.tQQDatabases.Where(e => returnModel.DefaultUserDatabasesOnCreation.Contains(e.DatabaseId)).Select(e => e.Database).ToList();
                var info = new UserInfoCore()
                {
                    Id = user.Id,
                    UserName = user.UserName,
                    assignedRoles = string.Join(", ", returnModel.DefaultRolesOnCreation),
                    assignedDatabase = string.Join(", ", databaseNames),
                    assignedDatabaseList = string.Join(", ", databaseNames),
                    isLDAPUser = false,
                    isOAuthUser = false
                };
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ObjectContent<UserInfoCore>(info, new System.Net.Http.Formatting.JsonMediaTypeFormatter())
                };
            }
        }

        /// <summary>
        /// Roles are sorted by Id unless an order is given. With GetAll set, every filtered role is
        /// returned and the response reports page 1 with the requested Count as ItemPerPage.
        /// </summary>
        public GetRolesViewModel GetRolesPostgreSQL(QueryModel model)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var query = context.tQQAspNetRoles.AsQueryable();

                if (model.Order != null)
                {
                    query = query.OrderBy(model.Order.FieldName + " " + model.Order.Type);
                }
                else
                {
                    query = query.OrderBy(s => s.Id);
                }

                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> filterList = new List<string>();
                    foreach (var filter in model.Filters)
                    {
                        if (!String.IsNullOrEmpty(filter.FilterValue))
                        {
                            // The role filters are built through the same
                            // Utility.GetWhereConditionString helper as the user filters, passing
                            // the IdentityRole type.
                            string whereConditionString = Utility.GetWhereConditionString(typeof(IdentityRole), filter.FieldName, filter.FilterValue, null);
                            filterList.Add(whereConditionString);
                        }
                    }
                    if (filterList.Count > 0)
                    {
                        if (filterList.Count > 1)
                        {
                            string whereStr = string.Join(" AND ", filterList);
                            query = query.Where(whereStr);
                        }
                        else
                        {
                            query = query.Where(filterList[0]);
                        }

                    }
                }

                // Counted after filtering and before paging.
                var totalItems = query.Count();

                if (model.GetAll)
                {
                    model.Page = 1;
                }
                else
                {
                    query = query.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // The query runs here. Mapping happens in memory because the mapper call cannot be
                // translated to SQL.
                var data = query.AsEnumerable().Select(f => Mapper.Map<GetRoleViewModel>(f)).ToList();

                return new GetRolesViewModel()
                {
                    Data = data,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };
            }
        }

        /// <summary>
        /// Creates a user in two saves. The first writes the bare user row; if it wrote anything,
        /// the second adds template-based role links, a security option row, a hashed random
        /// password and the database links. isExceed becomes LockoutEnabled, so a user created
        /// beyond the licence limit starts inactive and receives no activation e-mail.
        /// </summary>
        public async Task<UserInfoCore> CreateUserPostgreSQL(CreateUserBindingModel model, ApplicationUserManager UserManager, bool isExceed)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var temporaryPassword = String.Empty;

                // The id comes from a new IdentityUser, whose constructor generates a GUID string.
                var newUser = new tQQAspNetUser
                {
                    Id = new IdentityUser().Id,
                    UserName = model.UserName,
                    Email = model.Email,
                    OwnName = model.OwnName,
                    PhoneNumber = model.PhoneNumber,
                    LockoutEnabled = isExceed,
                    DefaultPassword = true // read back through Identity (UpdateSecurityStamp) before the password is set: its flag cannot be null
                };
                context.tQQAspNetUsers.Add(newUser);

                // The row has to exist before UpdateSecurityStamp, because that call reads the
                // user back through the Identity store.
                bool saveUserResult = context.SaveChanges() > 0;

                if (saveUserResult)
                {
                    var updateSecurityStamp = UserManager.UpdateSecurityStamp(newUser.Id);

                    //Set User Roles
                    foreach (string roleId in model.RoleIds)
                    {
                        // Roles that have no template are skipped silently, so the user may end up
                        // with fewer roles than requested.
                        tQQAspNetUserRoleTemplate roleTemplate = context.tQQAspNetUserRoleTemplates.Where(e => e.RoleID == roleId).FirstOrDefault();
                        if (roleTemplate != null)
                        {
                            var userRole = new tQQAspNetUserRole()
                            {
                                RoleId = roleId,
                                UserId = newUser.Id,
                                UseQQ = roleTemplate.UseQQ,
                                ManageQQ = roleTemplate.ManageQQ,
                                ManageView = roleTemplate.ManageView,
                                SettingsAdmin = roleTemplate.SettingsAdmin,
                                SecurityAdmin = roleTemplate.SecurityAdmin,
                                UpdateAppData = roleTemplate.UpdateAppData,
                                ManageFunction = roleTemplate.ManageFunction
                            };
                            context.tQQAspNetUserRoles.Add(userRole);
                        }
                    }

                    var securityOption = new tQQSecurityOption()
                    {
                        AspNetUserId = newUser.Id,
                        IsPasswordExpired = false,
                        RequiredLength = model.RequireLength,
                        RequireDigit = model.RequireDigit,
                        RequireLowerCase = model.RequireLowercase,
                        RequireUpperCase = model.RequireUppercase,
                        RequireNonLetterOrDigit = model.RequireNonLetterOrDigit,
                        RequestChangePassword = true,
                        CreatedDate = DateTime.UtcNow.Date,
                        LastModifiedDate = DateTime.UtcNow.Date,
                        PasswordCreatedDate = DateTime.UtcNow.Date
                    };

                    // -1 stores "never expires". CalculatorExpirePasswordDay and GetUserPostgreSQL
                    // read it back with the same meaning.
                    if (model.ApplyPasswordExpiration)
                    {
                        securityOption.PasswordEffectiveDays = model.PasswordEffectiveDays;
                    }
                    else
                    {
                        securityOption.PasswordEffectiveDays = -1;
                    }
                    context.tQQSecurityOptions.Add(securityOption);

                    // The random password follows the rules just placed on securityOption. Its
                    // hash goes onto the still-tracked user row, so the second save updates it.
                    // The plain value is never stored or e-mailed; the user sets a password
                    // through the link instead.
                    var secureModel = Mapper.Map<GetSecurityOptionViewModel>(securityOption);
                    temporaryPassword = GenerateRandomPassword(secureModel);
                    newUser.PasswordHash = UserManager.PasswordHasher.HashPassword(temporaryPassword);
                    newUser.DefaultPassword = true;

                    //Set User Databases
                    foreach (var databaseId in model.DatabaseIds)
                    {
                        var userDatabase = new tQQUserDatabase()
                        {
                            UserId = newUser.Id,
                            DatabaseId = databaseId
                        };
                        context.tQQUserDatabases.Add(userDatabase);
                    }
                }

                // If the first save wrote nothing, nothing new was queued, this save returns
                // false, and no audit entry or e-mail follows.
                bool result = context.SaveChanges() > 0;

                if (result)
                {
                    // The audit entry records the new user's own id as the acting user.
                    await AuditLoggerService.LogAdminActionAsync(newUser.Id, "CreateUser", Newtonsoft.Json.JsonConvert.SerializeObject(new { UserName = newUser.UserName }), LicenseHelperWrapper.GetClientIPAddress());

                    if (!isExceed)
                    {
                        // Generate a password reset token used as the activation token
                        string resetTokenUser = await UserManager.GeneratePasswordResetTokenAsync(newUser.Id);

                        // Encrypt user ID for the URL
                        var uid = SecureData.Encrypt(newUser.Id, "EMAIL_ENCRYPTION_KEY_PLACEHOLDER");

                        // Build the base URL of the request
                        var requestAuthority = HttpContext.Current.Request.Url.Authority;
                        var proto = (requestAuthority.Contains("localhost") || requestAuthority.StartsWith("192.168.") || !HttpContext.Current.Request.IsSecureConnection) ? "" : "s";
                        var baseUrl = string.Format("http{0}://{1}", proto, requestAuthority);

                        // Build SetPassword URL with encrypted userId and token
                        var setPasswordUrl = $"{baseUrl}/#!/setpassword?userId={HttpUtility.UrlEncode(uid)}&token={HttpUtility.UrlEncode(resetTokenUser)}";

                        EmailService emailService = new EmailService();
                        IdentityMessage message = new IdentityMessage();
                        message.Destination = model.Email;
                        message.Subject = "Welcome to Quick Query Web App - Set Your Password";
                        // The 24-hour lifetime mentioned in the text is not set here; the token
                        // comes from the user manager's reset-token provider.
                        message.Body = $"Dear {model.OwnName},<br /><br />An account has been created for you in {"Quick Query Web App"}.<br />Username: <b>{model.UserName}</b><br /><br />Please click the link below to set your password. The link will expire after 24 hours.<br /><a href='{setPasswordUrl}'>Set Your Password</a><br /><br />If the button does not work, copy and paste the following URL into your browser:<br />{setPasswordUrl}<br /><br />This email is automatically generated by PELRIMEX. Please do not reply to this email.<br /><br />PELRIMEX Support";
                        // The send is started without awaiting, and its task is discarded, so a
                        // delivery failure neither delays nor changes the returned user.
                        var _ = emailService.SendEmailAsync(message);
                    }
                }
                // The mapped user is returned whatever the saves reported.
                return Mapper.Map<UserInfoCore>(newUser);
            }
        }

        /// <summary>
        /// Lets users edit their own name, e-mail, phone and, optionally, the two-factor flag. A
        /// new e-mail must not belong to any other user.
        /// </summary>
        public async Task<BooleanViewModel> UpdateMyUserPostgreSQL(UpdateMyUserBindingModel model, string userId)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var updatedObj = context.tQQAspNetUsers.Where(s => s.Id == userId).FirstOrDefault();
                if (updatedObj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "User"));
                }

                // The uniqueness query runs only when the e-mail actually changes.
                if ((updatedObj.Email != model.Email))
                {
                    var checkExistedUserEmail = context.tQQAspNetUsers.Where(s => s.Email == model.Email && s.Id != userId).FirstOrDefault();
                    if (checkExistedUserEmail != null)
                    {
                        throw new Exception(String.Format("Email '{0}' is already taken.", model.Email));
                    }
                }

                updatedObj.OwnName = model.OwnName;
                updatedObj.Email = model.Email;
                updatedObj.PhoneNumber = model.PhoneNumber;

                // A null TwoFactorEnabled leaves the current setting as it is.
                if (model.TwoFactorEnabled.HasValue)
                {
                    updatedObj.TwoFactorEnabled = model.TwoFactorEnabled.Value;
                }

                context.tQQAspNetUsers.Attach(updatedObj);
                // Marking the row Modified writes every column, so the save reports a change, and
                // the audit entry is written even when no field differs.
                context.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                bool result = context.SaveChanges() > 0;

                if (result)
                {
                    await AuditLoggerService.LogAdminActionAsync(updatedObj.Id, "UpdateMyUser", Newtonsoft.Json.JsonConvert.SerializeObject(new { UserName = updatedObj.UserName }), LicenseHelperWrapper.GetClientIPAddress());
                }

                return new BooleanViewModel(result);
            }
        }

        /// <summary>
        /// Applies an admin's edit of another user in a single final save. A password that fails
        /// validation returns early with PasswordResult set and Result unset; other refusals throw
        /// before anything is saved. The user row is found by targetUserId, while role rows and the
        /// e-mail check use model.Id, so callers pass the same id in both.
        /// </summary>
        public async Task<UpdateUserPostgreSQLResult> UpdateUserPostgreSQL(UpdateSecurityUserBindingModel model, string userId, string targetUserId, ApplicationUserManager UserManager)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var result = new UpdateUserPostgreSQLResult();

                var updatedObj = context.tQQAspNetUsers.Where(s => s.Id == targetUserId).FirstOrDefault();
                if (updatedObj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "User"));
                }

                if ((updatedObj.Email != model.Email))
                {
                    var checkExistedUserEmail = context.tQQAspNetUsers.Where(s => s.Email == model.Email && s.Id != model.Id).FirstOrDefault();
                    if (checkExistedUserEmail != null)
                    {
                        throw new Exception(String.Format("Email '{0}' is already taken.", model.Email));
                    }
                }

                // AdminPassword is applied only to users listed in Constants.DefaultUser; for
                // everyone else it is ignored.
                if (Constants.DefaultUser.Contains(updatedObj.UserName))
                {
                    if (!String.IsNullOrEmpty(model.AdminPassword))
                    {
                        String passwordChange = model.AdminPassword;

                        // The validator is rebuilt from the target user's own rules and assigned
                        // to the shared UserManager, where it stays for later use of that manager.
                        UserManager.PasswordValidator = SetNewPasswordValidator(updatedObj.Id);
                        var passwordResult = await UserManager.PasswordValidator.ValidateAsync(passwordChange);

                        result.PasswordResult = passwordResult;
                        if (!passwordResult.Succeeded)
                        {
                            return result;
                        }

                        // Stored directly as a hash; the security stamp and DefaultPassword are
                        // left as they are.
                        updatedObj.PasswordHash = UserManager.PasswordHasher.HashPassword(model.AdminPassword);
                    }
                }

                // Enabling an inactive user counts toward the licence, so it is refused once the
                // active-user limit is reached. Disabling someone is allowed, except that callers
                // may not disable themselves (userId is the acting user).
                if (updatedObj.LockoutEnabled && !(model.LockoutEnabled))
                {
                    // Check License
                    bool isExceed = LicenseHelper.IsExceedActiveUser();

                    // If exceed, abort
                    if (isExceed)
                    {
                        throw new Exception("Number of users is exceeded license limitation.");
                    }

                    updatedObj.LockoutEnabled = model.LockoutEnabled;
                }
                else
                {
                    // For example, caller X locking X throws, while X unlocking X goes through the
                    // first branch and only faces the licence check.
                    if (updatedObj.Id.Equals(userId) && model.LockoutEnabled)
                    {
                        throw new Exception("You cannot disable your current logged in user.");
                    }
                    updatedObj.LockoutEnabled = model.LockoutEnabled;
                }

                // A null RoleIds leaves roles untouched, while an empty list removes every role
                // the user has.
                if (model.RoleIds != null)
                {
                    var currentRoles = context.tQQAspNetUserRoles.Where(e => e.UserId == updatedObj.Id).Select(e => e.RoleId).ToList();
                    //Update new User Roles
                    foreach (string roleId in model.RoleIds)
                    {
                        // Roles the user already has keep their current flags. Only new roles take
                        // template flags, and new roles without a template are not added.
                        if (!currentRoles.Contains(roleId))
                        {
                            tQQAspNetUserRoleTemplate roleTemplate = context.tQQAspNetUserRoleTemplates.Where(e => e.RoleID == roleId).FirstOrDefault();
                            if (roleTemplate != null)
                            {
                                var userRole = new tQQAspNetUserRole()
                                {
                                    RoleId = roleId,
                                    UserId = model.Id,
                                    UseQQ = roleTemplate.UseQQ,
                                    ManageQQ = roleTemplate.ManageQQ,
                                    ManageView = roleTemplate.ManageView,
                                    SettingsAdmin = roleTemplate.SettingsAdmin,
                                    SecurityAdmin = roleTemplate.SecurityAdmin,
                                    UpdateAppData = roleTemplate.UpdateAppData,
                                    ManageFunction = roleTemplate.ManageFunction
                                };
                                context.tQQAspNetUserRoles.Add(userRole);
                            }
                        }
                    }
                    // Select deletable UserRole
                    var listDeletedRole = context.tQQAspNetUserRoles.Where(e => !model.RoleIds.Contains(e.RoleId) && e.UserId == model.Id).AsEnumerable().ToList();
                    // These are the stored links whose role is not in RoleIds; the deletion
                    // happens in the single save at the end.
                    context.tQQAspNetUserRoles.RemoveRange(listDeletedRole);
                }

                // The database links follow the same rules as roles: null leaves them unchanged,
                // an empty list removes all, missing ids are added and ids not listed are removed.
                if (model.DatabaseIds != null)
                {
                    var currentDatabaseId = context.tQQUserDatabases.Where(e => e.UserId == updatedObj.Id).Select(e => e.DatabaseId).ToList();
                    //Insert new User Database
                    foreach (var databaseId in model.DatabaseIds)
                    {
                        if (!currentDatabaseId.Contains(databaseId))
                        {
                            var newUserDatabase = new tQQUserDatabase()
                            {
                                UserId = updatedObj.Id,
                                DatabaseId = databaseId
                            };
                            // Links are queued here and committed together with every other change
                            // at the end.
                            context.tQQUserDatabases.Add(newUserDatabase);
                        }
                    }
                    // Select deletable UserDatabase
                    var listDeletedUserDatabase = context.tQQUserDatabases.Where(e => !model.DatabaseIds.Contains(e.DatabaseId) && e.UserId == updatedObj.Id).AsEnumerable().ToList();

                    // Delete 
                    context.tQQUserDatabases.RemoveRange(listDeletedUserDatabase);
                }
                

                // A missing option row throws after role and database changes were queued but
                // before any save, so nothing is written.
                var userSecurityOptions = context.tQQSecurityOptions.Where(e => e.AspNetUserId == updatedObj.Id).FirstOrDefault();
                if (userSecurityOptions == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "User Security Option"));
                }

                userSecurityOptions.RequiredLength = model.RequireLength;
                userSecurityOptions.RequireDigit = model.RequireDigit;
                userSecurityOptions.RequireLowerCase = model.RequireLowercase;
                userSecurityOptions.RequireUpperCase = model.RequireUppercase;
                userSecurityOptions.RequireNonLetterOrDigit = model.RequireNonLetterOrDigit;
                // RequestChangePassword follows the reset flag, so it is set when a temporary
                // password is issued and cleared otherwise.
                userSecurityOptions.RequestChangePassword = model.ResetDefaultPassword;

                if (model.ResetDefaultPassword)
                {
                    // Mapping happens after the new rules were copied onto the option row, so the
                    // temporary password follows the updated rules.
                    var secureModel = Mapper.Map<GetSecurityOptionViewModel>(userSecurityOptions);
                    string temporaryPassword = GenerateRandomPassword(secureModel);

                    updatedObj.PasswordHash = UserManager.PasswordHasher.HashPassword(temporaryPassword);
                    updatedObj.DefaultPassword = true;

                    EmailService emailService = new EmailService();
                    IdentityMessage message = new IdentityMessage();
                    message.Destination = model.Email;
                    message.Subject = "Reset Password Confirmation";
                    message.Body = $"Dear {model.OwnName},<br /><br />Below is your log in information:<br />Username: <b>{model.UserName}</b><br />Password: <b>{temporaryPassword}</b><br /><br />This email is automatically generated by PELRIMEX. Please do not reply to this email.<br /><br />PELRIMEX Support";
                    // The e-mail goes out before SaveChanges. If sending fails, the method throws
                    // and the new hash is never saved, so the old password keeps working.
                    if (!await emailService.SendEmailAsync(message))
                    {
                        throw new Exception("The reset password e-mail could not be sent.");
                    }
                }

                // Expiry is stored the same way as in CreateUserPostgreSQL: the given days, or -1
                // for never.
                if (model.ApplyPasswordExpiration)
                {
                    userSecurityOptions.PasswordEffectiveDays = model.PasswordEffectiveDays;
                }
                else
                {
                    userSecurityOptions.PasswordEffectiveDays = -1;
                }
                userSecurityOptions.LastModifiedDate = DateTime.UtcNow.Date;

                updatedObj.OwnName = model.OwnName;
                updatedObj.Email = model.Email;
                updatedObj.PhoneNumber = model.PhoneNumber;
                // Unlike UpdateMyUserPostgreSQL, the two-factor flag is always overwritten here.
                updatedObj.TwoFactorEnabled = model.TwoFactorEnabled;

                context.tQQAspNetUsers.Attach(updatedObj);
                context.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                // One SaveChanges commits roles, databases, options and the user row together.
                bool persistenceResult = context.SaveChanges() > 0;
                result.Result = new BooleanViewModel(persistenceResult);
                return result;
            }
        }

        /// <summary>
        /// The security options of UpdateSecurityUser that this schema keeps. A password that never expires is
        /// stored as PasswordEffectiveDays -1 (the "no expiration" of UpdateUserPostgreSQL); turning it off
        /// again takes the default setting's days. Roles change through UpdateUser and UpdateUserRole: the user
        /// row has no single role, failed-login count or lock-out type column.
        /// </summary>
        public async Task<UpdateUserPostgreSQLResult> UpdateSecurityUserPostgreSQL(tQQAspNetUser updatedObj, UpdateSecurityUserBindingModel model, string targetUserId, bool passwordNeverExpires)
        {
            // updatedObj is only checked for null. The option row is located by targetUserId, and
            // nothing on the user row itself changes.
            if (updatedObj == null)
            {
                throw new Exception(String.Format("{0} is not found.", "User"));
            }

            using (var context = new PostgreSQLEQQueryEntities())
            {
                var userSecurityOptions = context.tQQSecurityOptions.Where(e => e.AspNetUserId == targetUserId).FirstOrDefault();
                if (userSecurityOptions == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "User Security Option"));
                }

                // For example, a stored 90 with passwordNeverExpires false stays 90. A stored -1
                // takes the default settings' days, or the column type's default when that table
                // is empty; a resulting 0 is reported as expired by CalculatorExpirePasswordDay.
                if (passwordNeverExpires)
                {
                    userSecurityOptions.PasswordEffectiveDays = -1;
                }
                else if (userSecurityOptions.PasswordEffectiveDays == -1)
                {
                    userSecurityOptions.PasswordEffectiveDays = context.tQQDefaultPasswordSettings.Select(e => e.PasswordEffectiveDays).FirstOrDefault();
                }
                // The full UTC time is stored here, whereas the other methods store only the UTC
                // date.
                userSecurityOptions.LastModifiedDate = DateTime.UtcNow;

                await context.SaveChangesAsync();
                // Reports success once the save completes, even if nothing changed.
                return new UpdateUserPostgreSQLResult { Result = new BooleanViewModel(true) };
            }
        }

        /// <summary>
        /// Removes the user's role links, database links, security options and login history
        /// together with the user row in one save. Default users throw before anything is queued.
        /// </summary>
        public async Task<BooleanViewModel> DeleteUserPostgreSQL(string id)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {

                var obj = context.tQQAspNetUsers.Where(v => v.Id == id).FirstOrDefault();
                if (obj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "User"));
                }

                if (Constants.DefaultUser.Contains(obj.UserName))
                {
                    throw new Exception("Default User is not allowed to modify.");
                }

                // Prepare delete user role
                var listUserRoleToDelete = context.tQQAspNetUserRoles.Where(e => e.UserId == obj.Id).AsEnumerable().ToList();
                // The dependent rows are queued for removal before the user row, and the single
                // SaveChanges below commits them together with it.
                context.tQQAspNetUserRoles.RemoveRange(listUserRoleToDelete);

                // Prepare delete user database
                var listUserDatabaseToDelete = context.tQQUserDatabases.Where(e => e.UserId == obj.Id).AsEnumerable().ToList();
                context.tQQUserDatabases.RemoveRange(listUserDatabaseToDelete);

                // Prepare delete user security
                var userSecurityOptions = context.tQQSecurityOptions.Where(e => e.AspNetUserId == obj.Id).AsEnumerable().ToList();
                context.tQQSecurityOptions.RemoveRange(userSecurityOptions);

                // Prepare delete user login history
                var userLoginHistories = context.tQQLoginHistories.Where(e => e.UserId == obj.Id).AsEnumerable().ToList();
                context.tQQLoginHistories.RemoveRange(userLoginHistories);

                // The user row is the last removal queued; nothing is deleted until the save runs.
                context.tQQAspNetUsers.Remove(obj);


                bool result = context.SaveChanges() > 0;

                if (result)
                {
                    // After a successful delete, obj's Id and UserName are still readable in
                    // memory and go into the audit entry, with the deleted user's id recorded as
                    // the acting user.
                    await AuditLoggerService.LogAdminActionAsync(obj.Id, "DeleteUser", Newtonsoft.Json.JsonConvert.SerializeObject(new { UserName = obj.UserName }), LicenseHelperWrapper.GetClientIPAddress());
                }

                return new BooleanViewModel(result);
            }
        }

        /// <summary>
        /// Stores a fresh secret, code and local timestamp for the user with that e-mail before
        /// sending the code. It returns the send result, so false means the code is stored but was
        /// not delivered; an unknown e-mail throws.
        /// </summary>
        public async Task<bool> SendOTPPostgreSQL(SendOTPBindingModel model)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var user = context.tQQAspNetUsers.Where(a => a.Email == model.Email).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("No user has this email");
                }

                user.OTPSecretKey = OTPGenerator.GenerateSecretKey();
                // The code is created from the secret just generated, and both are kept on the
                // user row for VerifyOTPPostgreSQL.
                var totp = OTPGenerator.CreateOTP(user.OTPSecretKey);

                user.OTPCode = totp;
                user.OTPCreatedDate = DateTime.Now;
                context.tQQAspNetUsers.Attach(user);
                context.Entry(user).State = System.Data.Entity.EntityState.Modified;
                context.SaveChanges();

                EmailService emailService = new EmailService();
                IdentityMessage message = new IdentityMessage();
                message.Destination = model.Email;
                message.Subject = "PELRIMEX Email OTP Verification";
                message.Body = "Dear " + user.OwnName + ",<br /><br />Your verification code is: <b>" + totp + "</b><br /><br />This email is automatically generated by PELRIMEX. Please do not reply to this email.<br /><br />PELRIMEX Support";
                return await emailService.SendEmailAsync(message);
            }
        }

        /// <summary>
        /// A code is accepted only if fewer than OTPGenerator.TimeStep seconds have passed since it
        /// was stored, a secret exists and ValidateOTP accepts it within the configured window.
        /// With a step of 30, a code stored 25 seconds ago passes the age test, while at 31 seconds
        /// it fails whatever the code.
        /// </summary>
        public bool VerifyOTPPostgreSQL(VerifyOTPBindingModel model)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var user = context.tQQAspNetUsers.Where(a => a.Email == model.Email).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("No user has this email");
                }

                DateTime dateTimeNow = DateTime.Now;
                var timeDiff = dateTimeNow - user.OTPCreatedDate;
                // A null OTPCreatedDate makes the difference null, which GetValueOrDefault turns
                // into 0 seconds. The age test then passes, and the empty-secret check decides the
                // result.
                var diffInSeconds = timeDiff.GetValueOrDefault().TotalSeconds;

                if (diffInSeconds < OTPGenerator.TimeStep && !String.IsNullOrEmpty(user.OTPSecretKey) && OTPGenerator.ValidateOTP(user.OTPSecretKey, model.Otp, MfaConfigurationHelper.OtpTotpWindowSteps, null))
                {
                    // Success clears the secret, code and timestamp, so a second attempt with the
                    // same code fails the secret check.
                    user.OTPCode = null;
                    user.OTPCreatedDate = null;
                    user.OTPSecretKey = null;
                    context.tQQAspNetUsers.Attach(user);
                    context.Entry(user).State = System.Data.Entity.EntityState.Modified;
                    context.SaveChanges();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses the same check and clearing as VerifyOTPPostgreSQL, then e-mails the user name. The
        /// send is not awaited, and its result does not affect the returned value.
        /// </summary>
        public async Task<bool> VerifyOTPForgotUsernamePostgreSQL(VerifyOTPBindingModel model)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                bool bResult = false;
                var user = context.tQQAspNetUsers.Where(a => a.Email == model.Email).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("No user has this email");
                }

                DateTime dateTimeNow = DateTime.Now;
                var timeDiff = dateTimeNow - user.OTPCreatedDate;
                var diffInSeconds = timeDiff.GetValueOrDefault().TotalSeconds;

                if (diffInSeconds < OTPGenerator.TimeStep && !String.IsNullOrEmpty(user.OTPSecretKey) && OTPGenerator.ValidateOTP(user.OTPSecretKey, model.Otp, MfaConfigurationHelper.OtpTotpWindowSteps, null))
                {
                    bResult = true;

                    user.OTPCode = null;
                    user.OTPCreatedDate = null;
                    user.OTPSecretKey = null;
                    context.tQQAspNetUsers.Attach(user);
                    context.Entry(user).State = System.Data.Entity.EntityState.Modified;
                    context.SaveChanges();
                }

                if (bResult)
                {
                    EmailService emailService = new EmailService();
                    IdentityMessage message = new IdentityMessage();
                    message.Destination = model.Email;
                    message.Subject = "PELRIMEX Forgot Username";
                    message.Body = "Dear " + user.OwnName + ",<br /><br />Your username is: <b>" + user.UserName + "</b><br /><br />This email is automatically generated by PELRIMEX. Please do not reply to this email.<br /><br />PELRIMEX Support";
                    // The task is stored but never awaited, so the method returns before the
                    // e-mail has been sent.
                    var _bool = emailService.SendEmailAsync(message);
                }

                return bResult;
            }
        }

        /// <summary>
        /// Validates the new password against the user's own rules before changing anything. A
        /// failing password returns PasswordResult with Result left false.
        /// </summary>
        public async Task<ResetPasswordByEmailPostgreSQLResult> ResetPasswordByEmailPostgreSQL(ResetPasswordByEmailBindingModel model, ApplicationUserManager UserManager)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var result = new ResetPasswordByEmailPostgreSQLResult();

                var user = context.tQQAspNetUsers.Where(a => a.Email == model.Email).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("No user has this email");
                }

                UserManager.PasswordValidator = SetNewPasswordValidator(user.Id);
                var passwordResult = await UserManager.PasswordValidator.ValidateAsync(model.UserPassword);

                result.PasswordResult = passwordResult;
                if (!passwordResult.Succeeded)
                {
                    return result;
                }

                // After the hash is set, the method records the change the same way
                // ChangePasswordPostgreSQL does: the default flag is cleared and the password
                // dates and change request are reset.
                user.PasswordHash = UserManager.PasswordHasher.HashPassword(model.UserPassword);
                user.DefaultPassword = false;
                context.tQQAspNetUsers.Attach(user);
                context.Entry(user).State = System.Data.Entity.EntityState.Modified;

                var securityOption = context.tQQSecurityOptions.Where(e => e.AspNetUserId == user.Id).FirstOrDefault();
                // A missing option row throws after the user entry was marked Modified but before
                // saving, so the password stays unchanged.
                if (securityOption == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "User Security Option"));
                }

                securityOption.PasswordCreatedDate = DateTime.UtcNow.Date;
                securityOption.LastModifiedDate = DateTime.UtcNow.Date;
                securityOption.RequestChangePassword = false;
                // As in ChangePasswordPostgreSQL, only 0 becomes the 90-day default.
                if (securityOption.PasswordEffectiveDays == 0)
                {
                    securityOption.PasswordEffectiveDays = 90;
                }
                context.tQQSecurityOptions.Attach(securityOption);
                context.Entry(securityOption).State = System.Data.Entity.EntityState.Modified;

                result.Result = context.SaveChanges() > 0;
                return result;
            }
        }

        /// <summary>
        /// Returns the stored password rules of the account with that e-mail, and throws when
        /// either the user or its option row is missing.
        /// </summary>
        public GetSecurityOptionViewModel GetSecurityPasswordByEmailPostgreSQL(GetSecurityOptionsByEmailBindingModel model)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var user = context.tQQAspNetUsers.Where(a => a.Email == model.Email).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("No user has this email");
                }

                var securityOption = context.tQQSecurityOptions.Where(e => e.AspNetUserId == user.Id).FirstOrDefault();
                if (securityOption == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "User Security Option"));
                }

                return Mapper.Map<GetSecurityOptionViewModel>(securityOption);
            }
        }

        /// <summary>
        /// Unlike the e-mail lookup, a missing row is not an error here. Fixed rules are returned
        /// instead, the same ones SetNewPasswordValidator falls back to, so the activation page and
        /// the validation agree.
        /// </summary>
        public GetSecurityOptionViewModel GetPasswordRulesForActivationPostgreSQL(string decryptedUserId)
        {
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var securityOption = context.tQQSecurityOptions.Where(e => e.AspNetUserId == decryptedUserId).FirstOrDefault();

                if (securityOption == null)
                {
                    // Return default password rules if option doesn't exist
                    return new GetSecurityOptionViewModel
                    {
                        RequiredLength = 6,
                        RequireDigit = true,
                        RequireLowerCase = true,
                        RequireUpperCase = true,
                        RequireNonLetterOrDigit = true
                    };
                }

                return Mapper.Map<GetSecurityOptionViewModel>(securityOption);
            }
        }

        /// <summary>
        /// Returns -1 when no expiry applies (null or -1 effective days); otherwise it returns the
        /// remaining whole days, clamped at 0. Age counts from PasswordCreatedDate, or from
        /// LastModifiedDate when that is null, up to local DateTime.Now. For example, 90 days with
        /// a password 30.2 days old gives 60, 100 days old gives 0, and 0 effective days always
        /// gives 0.
        /// </summary>
        private int CalculatorExpirePasswordDay(int? PasswordEffectiveDays, DateTime? PasswordCreatedDate, DateTime LastModifiedDate)
        {
            int calculatedPasswordEffectiveDates = -1;

            if (PasswordEffectiveDays != null)
            {
                calculatedPasswordEffectiveDates = (int)PasswordEffectiveDays;
                if (calculatedPasswordEffectiveDates != -1)
                {
                    TimeSpan spanEffective = new TimeSpan();
                    if (PasswordCreatedDate != null)
                    {
                        spanEffective = DateTime.Now.Subtract((DateTime)PasswordCreatedDate);
                    }
                    else
                    {
                        spanEffective = DateTime.Now.Subtract(LastModifiedDate);
                    }

                    // TimeSpan.Days drops partial days, so a password 29 days and 23 hours old
                    // counts as 29 days.
                    calculatedPasswordEffectiveDates = calculatedPasswordEffectiveDates - spanEffective.Days;
                    calculatedPasswordEffectiveDates = calculatedPasswordEffectiveDates < 0 ? 0 : calculatedPasswordEffectiveDates;
                }
            }
            return calculatedPasswordEffectiveDates;
        }

        /// <summary>
        /// Places one character from each required class, then fills up to RequiredLength with
        /// characters from randomly chosen classes. When no options are given, a fixed rule set
        /// applies: length 8 with all four classes.
        /// </summary>
        private string GenerateRandomPassword(GetSecurityOptionViewModel opts = null)
        {
            if (opts == null) opts = new GetSecurityOptionViewModel()
            {
                RequiredLength = 8,
                RequireDigit = true,
                RequireLowerCase = true,
                RequireNonLetterOrDigit = true,
                RequireUpperCase = true
            };

            // The uppercase set leaves out 'I', and the lowercase set leaves out 'l'.
            string[] randomChars = new[] {
        "ABCDEFGHJKLMNOPQRSTUVWXYZ",    // uppercase 
        "abcdefghijkmnopqrstuvwxyz",    // lowercase
        "0123456789",                   // digits
        "!@$?_-"                        // non-alphanumeric
    };
            // Next(min, max) on the base Random draws its values through the overridden Sample, so
            // every choice below uses the cryptographic generator.
            Random rand = new CryptoRandom();
            List<char> chars = new List<char>();

            // Each required class adds one character, in the order upper, lower, digit, symbol,
            // inserted at a random index of the list built so far; with an empty list, Next(0, 0)
            // returns 0.
            if (opts.RequireUpperCase)
                chars.Insert(rand.Next(0, chars.Count),
                    randomChars[0][rand.Next(0, randomChars[0].Length)]);

            if (opts.RequireLowerCase)
                chars.Insert(rand.Next(0, chars.Count),
                    randomChars[1][rand.Next(0, randomChars[1].Length)]);

            if (opts.RequireDigit)
                chars.Insert(rand.Next(0, chars.Count),
                    randomChars[2][rand.Next(0, randomChars[2].Length)]);

            if (opts.RequireNonLetterOrDigit)
                chars.Insert(rand.Next(0, chars.Count),
                    randomChars[3][rand.Next(0, randomChars[3].Length)]);

            // The loop starts from the characters already placed. Length 8 with all four classes
            // required adds 4 more, a length below the required count adds nothing, and a null
            // RequiredLength compares false, so only the required characters remain.
            for (int i = chars.Count; i < opts.RequiredLength; i++)
            {
                // A class is chosen first and then a character within it, so each of the four
                // classes is equally likely for a fill character, whatever its size.
                string rcs = randomChars[rand.Next(0, randomChars.Length)];
                chars.Insert(rand.Next(0, chars.Count), rcs[rand.Next(0, rcs.Length)]);
            }

            return new string(chars.ToArray());
        }

        private PasswordValidator SetNewPasswordValidator(string userId)
        {
            GetSecurityOptionViewModel data = null;
            using (var context = new PostgreSQLEQQueryEntities())
            {
                var securityOption = context.tQQSecurityOptions.Where(e => e.AspNetUserId == userId).FirstOrDefault();
                // Without the user's own row the default rules below apply, as on activation.
                if (securityOption != null)
                {
                    data = Mapper.Map<GetSecurityOptionViewModel>(securityOption);
                }
            }

            // A stored null length becomes 0, which means no minimum length is enforced.
            var manager = new PasswordValidator
            {
                RequiredLength = (data == null) ? 6 : data.RequiredLength ?? 0,
                RequireNonLetterOrDigit = (data == null) ? true : data.RequireNonLetterOrDigit,
                RequireDigit = (data == null) ? true : data.RequireDigit,
                RequireLowercase = (data == null) ? true : data.RequireLowerCase,
                RequireUppercase = (data == null) ? true : data.RequireUpperCase
            };

            return manager;
        }

        /// <summary>
        /// Generates a cryptographically secure random token.
        /// </summary>
        /// <returns>Base64 encoded random token.</returns>
        private string GenerateSecureToken()
        {
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                // 32 random bytes encode to a 44-character Base64 string.
                byte[] tokenData = new byte[32];
                rng.GetBytes(tokenData);
                return Convert.ToBase64String(tokenData);
            }
        }

        /// <summary>
        /// Gets the user's IP address.
        /// </summary>
        /// <returns>User IP address or "Unknown".</returns>
        private string GetUserIpAddress()
        {
            try
            {
                // The first entry of X-Forwarded-For is preferred, without trimming, and
                // REMOTE_ADDR is used otherwise. For example, "a, b" gives "a". Outside a request,
                // or on any exception, the result is "Unknown".
                if (HttpContext.Current?.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] != null)
                {
                    return HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"].Split(',')[0];
                }
                else
                {
                    return HttpContext.Current?.Request.ServerVariables["REMOTE_ADDR"] ?? "Unknown";
                }
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Sends OTP verification email to user.
        /// </summary>
        /// <param name="email">User's email address</param>
        /// <param name="userName">User's display name</param>
        /// <param name="otp">OTP code to send</param>
        private async Task SendOtpEmailAsync(string email, string userName, string otp)
        {
            try
            {
                // The send runs on a thread-pool task that is awaited, so login waits for it.
                // Exceptions inside the task and around it are both swallowed, so the caller
                // cannot tell whether the code arrived.
                await Task.Run(async () =>
                {
                    try
                    {
                        EmailService emailService = new EmailService();
                        IdentityMessage message = new IdentityMessage();
                        message.Destination = email;
                        message.Subject = "PELRIMEX Email OTP Verification";
                        message.Body = "Dear " + userName + ",<br /><br />Your verification code is: <b>" + otp + "</b><br /><br />This email is automatically generated by PELRIMEX. Please do not reply to this email.<br /><br />PELRIMEX Support";
                        await emailService.SendEmailAsync(message);
                    }
                    catch (Exception)
                    {
                        //Nothing to do
                    }
                });
            }
            catch (Exception)
            {
                //Nothing to do
            }
        }

        /// <summary>
        /// Checks if the current device is already verified for MFA.
        /// </summary>
        /// <param name="userEmail">User's email address</param>
        /// <returns>True if device is verified, false otherwise.</returns>
        private bool IsDeviceVerified(string userEmail)
        {
            // Without an e-mail to compare against, no device counts as verified.
            if (string.IsNullOrEmpty(userEmail))
            {
                return false;
            }

            try
            {
                // Get cookie from current HTTP context
                var cookie = HttpContext.Current.Request.Cookies["PELRIMEXVerifiedDevice"];
                // Outside a request HttpContext.Current is null; the resulting exception is caught
                // below and also yields false.
                if (cookie == null || string.IsNullOrEmpty(cookie.Value))
                {
                    return false;
                }

                // Decrypt the cookie value
                byte[] protectedBytes = Convert.FromBase64String(cookie.Value);
                if (protectedBytes == null || protectedBytes.Length == 0)
                {
                    return false;
                }

                // Unprotect succeeds only for data protected with this purpose string under the
                // application's machine key; otherwise it throws, and the catch returns false.
                byte[] unprotectedBytes = System.Web.Security.MachineKey.Unprotect(protectedBytes, "PELRIMEXVerifiedDevice");
                if (unprotectedBytes == null || unprotectedBytes.Length == 0)
                {
                    return false;
                }

                string decryptedValue = System.Text.Encoding.UTF8.GetString(unprotectedBytes);
                // The decrypted text must be exactly "email|expiry". An e-mail containing '|'
                // would produce three parts and fail.
                string[] parts = decryptedValue.Split('|');
                if (parts.Length != 2)
                {
                    return false;
                }

                // Verify the expiry date is present and not yet passed
                if (!DateTime.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime timeStamp))
                {
                    return false;
                }

                // RoundtripKind keeps a "Z" suffix as UTC, so an expiry written in UTC compares
                // correctly with UtcNow. An expiry equal to the current moment still counts as
                // valid.
                if (DateTime.UtcNow > timeStamp)
                {
                    return false;
                }

                // Verify email matches the expected user email
                string cookieEmail = parts[0];
                // The cookie's e-mail must match the user's e-mail ignoring case, so a cookie
                // issued for one account does not skip MFA for another.
                if (!string.Equals(cookieEmail, userEmail, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                // If decryption fails or cookie is malformed, treat as not verified
                return false;
            }
        }

        /// <summary>
        /// Random source backed by a cryptographic generator.
        /// </summary>
        private sealed class CryptoRandom : Random
        {
            /// <summary>
            /// One generator in a static field is shared by every CryptoRandom instance.
            /// </summary>
            private static readonly System.Security.Cryptography.RNGCryptoServiceProvider Generator = new System.Security.Cryptography.RNGCryptoServiceProvider();

            protected override double Sample()
            {
                byte[] buffer = new byte[8];
                Generator.GetBytes(buffer);
                // Keeps the top 53 of 64 random bits and divides by 2^53, giving evenly spaced
                // doubles in [0, 1). All bits set gives (2^53 − 1) / 2^53, just below 1.
                return (BitConverter.ToUInt64(buffer, 0) >> 11) / (double)(1UL << 53);
            }
        }

        #endregion
    }
}
