/*
 * Handles two security-admin endpoints on the account API. The first overwrites the seven
 * permission flags of one existing user-role row. The second creates a user, either locally
 * through the ASP.NET Identity UserManager or as an LDAP user once LDAP is enabled, and gives it
 * the requested role plus the default roles and databases named in the security options. Both
 * methods first check that the caller holds SecurityAdmin at Use level, then branch on the shared
 * ConnectionSQLModel.DBSystem setting: SQL Server and MySQL are handled inline through their
 * Entity Framework contexts, and PostgreSQL is handed to AccountPostgreSQL. Successful writes are
 * recorded through AuditLoggerService with the caller's id and client IP. Any exception, including
 * the permission and validation errors thrown here, is flattened into one message and returned as
 * a 404 error response.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Web;
using System.Web.Http;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.DataControllerModels;
using WelveRio.Helpers;
using System.Data.Entity;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        /// <summary>
        /// Replaces the permission flags on the role row keyed by the pair (model.UserId,
        /// model.RoleId) and answers with a BooleanViewModel. That result is true only when
        /// SaveChanges reported at least one affected row, and only then is an audit entry written.
        /// </summary>
        [HttpPost]
        [Route("UpdateUserRole")]
        public async Task<IHttpActionResult> UpdateUserRole(UpdateUserRoleBindingModel model)
        {
            // Every failure below ends in the catch at the bottom, whether it is an exception
            // thrown on purpose or a database error. That catch turns it into a 404 response
            // carrying the full message chain.
            try
            {
                // The caller's id comes from the current HTTP context identity. It serves both the
                // permission check and, later, as the actor recorded in the audit log.
                var userid = HttpContext.Current.User.Identity.GetUserId();
                PELRIMEXRole roleRequired = PELRIMEXRole.SecurityAdmin;
                PELRIMEXPermissionLevel levelRequired = PELRIMEXPermissionLevel.Use;
                // VerifyUserRole decides whether this caller holds SecurityAdmin at Use level. A
                // false result is turned into an exception rather than a direct response, so it
                // takes the same 404 path as every other failure.
                bool allow = Utility.VerifyUserRole(userid, roleRequired, levelRequired);
                if (!allow)
                {
                    // The role is shown by its enum description and the level by its enum name.
                    // Renaming either enum member therefore changes the text the client receives.
                    string errMsg = $"Requires role level '{Utility.GetEnumDescription(roleRequired)} - {levelRequired.ToString()}' for this action.";
                    throw new Exception(errMsg);
                }

                // The database system is read from shared static configuration, not from the
                // request, so every request handled by this process takes the same branch.
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    using (var _context = new SQLServerEQQueryEntities())
                    {
                        // Include loads the related user in the same query so its UserName can be
                        // checked below without a second lookup. Matching on both ids means a user
                        // with several roles has only the named one changed.
                        var userRole = _context.tQQAspNetUserRoles.Include(e => e.tQQAspNetUser).Where(e => e.UserId == model.UserId && e.RoleId == model.RoleId).FirstOrDefault();
                        if (userRole == null)
                        {
                            // A missing pair is reported as an error; this method never creates
                            // role rows, which are added in CreateSecurityUser.
                            throw new Exception(string.Format("{0} is not found.", "UserRole"));
                        }

                        // Users whose names appear in Constants.DefaultUser keep their
                        // permissions. The check runs after the lookup, so for a default user
                        // whose pair does not exist, the not-found message is returned instead.
                        if (Constants.DefaultUser.Contains(userRole.tQQAspNetUser.UserName))
                        {
                            throw new Exception("Default User Permission is not allowed to modify.");
                        }

                        // All seven flags are copied from the model as a full replacement. A
                        // client that wants to change one flag must send the current values of the
                        // other six, or they are overwritten with whatever the model holds.
                        userRole.UseQQ = model.UseQQ;
                        userRole.ManageQQ = model.ManageQQ;
                        userRole.ManageView = model.ManageView;
                        userRole.SettingsAdmin = model.SettingsAdmin;
                        userRole.SecurityAdmin = model.SecurityAdmin;
                        userRole.UpdateAppData = model.UpdateAppData;
                        userRole.ManageFunction = model.ManageFunction;
                        // SaveChanges returns the number of affected rows. Comparing it with zero
                        // gives the success flag that is both returned to the client and used to
                        // decide whether to write the audit entry.
                        var ret = _context.SaveChanges() > 0;

                        // Log to audit table
                        if (ret == true)
                            await AuditLoggerService.LogAdminActionAsync(userid, "UpdateUserRole", JsonConvert.SerializeObject(new { RoleId = userRole.RoleId }), LicenseHelperWrapper.GetClientIPAddress());

                        // The audit payload holds just the RoleId, not the UserId or the new flag
                        // values. The response is sent whether or not anything was saved.
                        return Ok(new BooleanViewModel(ret));
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    using (var _context = new MySQLEQQueryEntities())
                    {
                        // Same steps as the SQL Server branch, run against the MySQL context's
                        // lowercase entity sets and navigation property.
                        var userRole = _context.tqqaspnetuserroles.Include(e => e.tqqaspnetuser).Where(e => e.UserId == model.UserId && e.RoleId == model.RoleId).FirstOrDefault();
                        if (userRole == null)
                        {
                            throw new Exception(string.Format("{0} is not found.", "UserRole"));
                        }

                        if (Constants.DefaultUser.Contains(userRole.tqqaspnetuser.UserName))
                        {
                            throw new Exception("Default User Permission is not allowed to modify.");
                        }

                        userRole.UseQQ = model.UseQQ;
                        userRole.ManageQQ = model.ManageQQ;
                        userRole.ManageView = model.ManageView;
                        userRole.SettingsAdmin = model.SettingsAdmin;
                        userRole.SecurityAdmin = model.SecurityAdmin;
                        userRole.UpdateAppData = model.UpdateAppData;
                        userRole.ManageFunction = model.ManageFunction;
                        var ret = _context.SaveChanges() > 0;

                        // Log to audit table
                        if (ret == true)
                            await AuditLoggerService.LogAdminActionAsync(userid, "UpdateUserRole", JsonConvert.SerializeObject(new { RoleId = userRole.RoleId }), LicenseHelperWrapper.GetClientIPAddress());

                        return Ok(new BooleanViewModel(ret));
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {
                    // PostgreSQL is handled by AccountPostgreSQL with only the model passed in.
                    // The caller's id is not forwarded, and this method makes no audit call of its
                    // own on this path.
                    BooleanViewModel returnTask = await AccountPostgreSQL.UpdateUserRolePostgreSQL(model);

                    return Ok(returnTask);
                }
                else
                {
                    // An unrecognised DBSystem value yields a 404 with a fixed message. The
                    // response is returned directly and does not pass through the catch.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception ex)
            {
                // The message is built by Utility.GetAllMessages with a line break and an
                // InnerException label as its separator argument. The original exception is still
                // attached to the error response below.
                string message = Utility.GetAllMessages(ex, "\r\nInnerException:");

                // Throwing HttpResponseException makes Web API send this error response as is.
                // Permission, validation and database failures all get the same 404 status.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, message, ex));
            }
        }

        /// <summary>
        /// Creates a user and its requested role, default-role and default-database rows, and
        /// optionally a notification-setting row. For local users it also tries a welcome email,
        /// then answers with a UserInfoCore summary. Local users are created through UserManager
        /// with the supplied password. Any other IdentityProvider value is accepted only when some
        /// security-option row has EnableLDAP set; no identity account is created for it here, only
        /// the role and database rows keyed by model.UserId.
        /// </summary>
        [HttpPost]
        [Route("CreateSecurityUser")]
        public async Task<IHttpActionResult> CreateSecurityUser(CreateSecurityUserBindingModel model)
        {
            try
            {
                var userid = HttpContext.Current.User.Identity.GetUserId();
                PELRIMEXRole roleRequired = PELRIMEXRole.SecurityAdmin;
                PELRIMEXPermissionLevel levelRequired = PELRIMEXPermissionLevel.Use;
                bool allow = Utility.VerifyUserRole(userid, roleRequired, levelRequired);
                if (!allow)
                {
                    string errMsg = $"Requires role level '{Utility.GetEnumDescription(roleRequired)} - {levelRequired.ToString()}' for this action.";
                    throw new Exception(errMsg);
                }

                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {   // SQL Server
                    // These flags carry decisions from the template and activation checks below
                    // into the response stage: whether a NewUserNotification template exists,
                    // whether a notification-setting row should be added, and whether this is the
                    // LDAP path. guidGenerated stays empty unless one of those checks asks for a
                    // fresh GUID.
                    bool defaultEmailTemplateFound = false, checkLicenseTemplate = false, ldapSecurityOptionEnabled = false;
                    string guidGenerated = string.Empty;
                    using (var _context = new SQLServerEQQueryEntities())
                    {
                        // Only the exact string Local takes the UserManager path. C# string
                        // equality is case-sensitive, so local or LOCAL fall into the LDAP branch.
                        if (model.IdentityProvider == "Local")
                        {
                            // The account starts with lockout enabled, email unconfirmed and
                            // two-factor off. PasswordChangedDate is set 90 days ahead of now, and
                            // DateCreated is server local time.
                            var user = new ApplicationUser()
                            {
                                Id = model.UserId,
                                UserName = model.UserName,
                                Email = model.Email,
                                PhoneNumber = model.PhoneNumber,
                                LockoutEnabled = true,
                                EmailConfirmed = false,
                                SendTowFactorMessage = true,
                                TwoFactorEnabled = false,
                                DateCreated = DateTime.Now,
                                IdentityProvider = model.IdentityProvider,
                                UserDomain = model.UserDomain,
                                IsLDAPUser = false,
                                PasswordChangedDate = DateTime.Now.AddDays(90),
                                FirstName = model.FirstName,
                                LastName = model.LastName
                            };

                            // The identity user is saved here, on its own, before anything goes
                            // through _context. A later failure (such as the missing Security
                            // Setting exception) leaves this user in place without the role rows.
                            // Those rows are keyed by model.UserId, which is also the id given to
                            // user.
                            IdentityResult adminuser = await ApplicationManager.UserManager.CreateAsync(user, model.Password);

                            // A failed identity create returns at once, before any role or
                            // database rows are staged. Each Identity error is joined with an HTML
                            // line break.
                            if (adminuser.Succeeded == false)
                            {
                                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Create User Failed<br />" + string.Join("<br />", adminuser.Errors)));
                            }
                        }
                        else
                        {
                            // One security-option row with EnableLDAP set is enough to accept a
                            // non-local provider. Without one the request ends here and nothing
                            // has been written.
                            if (!(_context.tQQSecurityOptions.Any(e => e.EnableLDAP == true)))
                            {
                                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, $"Cannot Create User with Identity Provider: {model.IdentityProvider}.  Make sure to configure LDAP settings and enable LDAP."));
                            }
                            else
                            {
                                ldapSecurityOptionEnabled = true;
                            }
                        }

                        // Fetches the GUIDPattern of the first NewUserNotification template, or
                        // null if none exists. This null check chooses between the two blocks
                        // below and later decides whether a welcome email is sent.
                        var guidTemp = _context.tQQEmailTemplates.Where(e => e.TemplateUsage == "NewUserNotification").Select(e => e.GUIDPattern).FirstOrDefault();
                        if (guidTemp != null)
                        {
                            defaultEmailTemplateFound = true;

                            // checkLicenseTemplate is set when no option row requires activation.
                            // Otherwise only the first option row is examined, because the loop
                            // breaks after one pass. If that row has RequireActivation false and
                            // no notification setting has CheckConcurrent or CheckExpiration set,
                            // the flag is also set. With two option rows where the first requires
                            // activation, the flag stays false whatever the second holds.
                            if (!(_context.tQQSecurityOptions.Any(e => e.RequireActivation == true)))
                            {
                                checkLicenseTemplate = true;
                            }
                            else
                            {
                                foreach (var option in _context.tQQSecurityOptions)
                                {
                                    if (option.RequireActivation == false)
                                    {
                                        if (!(_context.tQQUserNotificationSettings.Any(e => e.CheckConcurrent == true || e.CheckExpiration == true)))
                                        {
                                            checkLicenseTemplate = true;
                                        }
                                    }

                                    break;
                                }
                            }

                            if (checkLicenseTemplate == true)
                            {
                                // A GUID is generated only when no campaign-enabled setting with a
                                // concurrency or expiration check already points at this
                                // template's GUIDPattern. If guidGenerated stays empty, the
                                // notification row built later falls back to Guid.NewGuid, so in
                                // both cases it gets a newly generated GUID.
                                if (!(_context.tQQUserNotificationSettings.Where(e => (e.CheckConcurrent == true || e.CheckExpiration == true) && e.AddedToEmailCampaign == true).Select(e => e.EmailNotificationGUID).Any(e => e == guidTemp)))
                                {
                                    guidGenerated = Guid.NewGuid().ToString();
                                }
                            }
                        }
                        else
                        {
                            // Without a template the same activation test runs, and passing it
                            // always fills guidGenerated. The notification row itself is still not
                            // added later, because that step also requires a template.
                            if (!(_context.tQQSecurityOptions.Any(e => e.RequireActivation == true)))
                            {
                                checkLicenseTemplate = true;
                            }
                            else
                            {
                                foreach (var option in _context.tQQSecurityOptions)
                                {
                                    if (option.RequireActivation == false)
                                    {
                                        if (!(_context.tQQUserNotificationSettings.Any(e => e.CheckConcurrent == true || e.CheckExpiration == true)))
                                        {
                                            checkLicenseTemplate = true;
                                        }
                                    }

                                    break;
                                }
                            }

                            if (checkLicenseTemplate == true)
                            {
                                guidGenerated = Guid.NewGuid().ToString();
                            }
                        }

                        // The requested role row gets its own GUID, kept as a string so the audit
                        // entry can record the same value.
                        var guid = Guid.NewGuid().ToString();
                        var data = new tQQAspNetUserRole()
                        {
                            UserId = model.UserId,
                            RoleId = model.RoleId,
                            UseQQ = model.UseQQ,
                            ManageQQ = model.ManageQQ,
                            ManageView = model.ManageView,
                            SettingsAdmin = model.SettingsAdmin,
                            SecurityAdmin = model.SecurityAdmin,
                            UpdateAppData = model.UpdateAppData,
                            ManageFunction = model.ManageFunction,
                            GUID = new Guid(guid)
                        };
                        // Add only stages the row. Nothing reaches the database until the single
                        // SaveChanges further down, so the default-role and default-database rows
                        // are committed together with it.
                        _context.tQQAspNetUserRoles.Add(data);

                        // The defaults come from the first security-option row.
                        // GetSecurityOptionViewModel exposes them as DefaultRolesOnCreation (role
                        // names) and DefaultUserDatabasesOnCreation (database ids).
                        var securityOption = _context.tQQSecurityOptions.FirstOrDefault();
                        if (securityOption == null)
                        {
                            // Thrown before SaveChanges, so the staged role row is discarded along
                            // with the context.
                            throw new Exception("Unable to find Security Setting record.");
                        }

                        GetSecurityOptionViewModel returnModel = new GetSecurityOptionViewModel(securityOption);

                        foreach (var role in returnModel.DefaultRolesOnCreation)
                        {
                            // Each default role name is looked up among the role templates, and
                            // the template's seven flags are copied into a new row for this user.
                            var latestRoleTemplate = _context.tQQAspNetUserRoleTemplates.Where(e => e.RoleName == role).FirstOrDefault();
                            // Roles already stored for this user are skipped. Rerunning for an
                            // existing UserId therefore adds only the default roles it lacks.
                            if (_context.tQQAspNetUserRoles.Any(e => e.UserId == model.UserId && e.RoleId == latestRoleTemplate.RoleId) == false)
                            {
                                var latestData = new tQQAspNetUserRole()
                                {
                                    UserId = model.UserId,
                                    RoleId = latestRoleTemplate.RoleId,
                                    UseQQ = latestRoleTemplate.UseQQ,
                                    ManageQQ = latestRoleTemplate.ManageQQ,
                                    ManageView = latestRoleTemplate.ManageView,
                                    SettingsAdmin = latestRoleTemplate.SettingsAdmin,
                                    SecurityAdmin = latestRoleTemplate.SecurityAdmin,
                                    UpdateAppData = latestRoleTemplate.UpdateAppData,
                                    ManageFunction = latestRoleTemplate.ManageFunction
                                };

                                _context.tQQAspNetUserRoles.Add(latestData);
                            }
                        }

                        // Default databases are linked the same way, skipping user and database
                        // pairs that are already stored.
                        foreach (var userDB in returnModel.DefaultUserDatabasesOnCreation)
                        {
                            if (_context.tQQUserDatabases.Any(e => e.UserId == model.UserId && e.DatabaseId == userDB) == false)
                            {
                                var latestUserDatabase = new tQQUserDatabase()
                                {
                                    UserId = model.UserId,
                                    DatabaseId = userDB
                                };

                                _context.tQQUserDatabases.Add(latestUserDatabase);
                            }
                        }

                        // One SaveChanges commits the requested role plus every staged default
                        // role and database link. changes is the total row count and is only used
                        // to decide on the audit and notification steps below.
                        int changes = _context.SaveChanges();

                        // LDAP users get neither a notification-setting row nor a welcome email.
                        // Only the audit entry is written, and the response is a mostly empty
                        // summary with isLDAPUser true.
                        if (ldapSecurityOptionEnabled == true)
                        {
                            // Log to audit table
                            if (changes > 0)
                            {
                                // The audit payload repeats the requested role's flags and GUID
                                // but lists neither the default roles nor the databases.
                                await AuditLoggerService.LogAdminActionAsync(userid, "CreateSecurityUser", JsonConvert.SerializeObject(new
                                {
                                    UserId = model.UserId,
                                    UserRole = new { RoleId = model.RoleId, UseQQ = model.UseQQ, ManageQQ = model.ManageQQ, ManageView = model.ManageView, SettingsAdmin = model.SettingsAdmin, SecurityAdmin = model.SecurityAdmin, UpdateAppData = model.UpdateAppData, ManageFunction = model.ManageFunction, GUID = guid }
                                }), LicenseHelperWrapper.GetClientIPAddress());
                            }

                            // Every string field is empty, so callers cannot learn an LDAP user's
                            // assigned defaults from this response.
                            return Ok(new UserInfoCore()
                            {
                                assignedRoles = "",
                                latestRoles = "",
                                assignedDatabase = "",
                                latestDatabase = "",
                                fullPermissions = "",
                                printGroup = "",
                                isDeviceOrIPBinded = false,
                                shouldChangePassword = false,
                                daysLeftToChangePassword = "",
                                isTrialAccount = false,
                                trialExpirationDays = 0,
                                isLDAPUser = true,
                                isOAuthUser = false,
                                defaultDomain = "",
                                authorizedDomains = "",
                                machineLicenses = "",
                                isAccountList = "",
                                accountMax = ""
                            });
                        }
                        else
                        {
                            // For local users, the notification row and the audit entry both
                            // depend on the first save having written at least one row.
                            if (changes > 0)
                            {
                                // Both conditions come from the checks above: a
                                // NewUserNotification template exists and the activation or
                                // notification test passed.
                                if (defaultEmailTemplateFound == true && checkLicenseTemplate == true)
                                {
                                    // The template's GUIDPattern is read again rather than reusing
                                    // guidTemp. The new row links the user to that template with
                                    // every check and trigger off, ExpirationDaysFromList 30,
                                    // ConcurrentNotLessThanValue 10, and LastLoginNotification set
                                    // one day in the past.
                                    var templateGUIDPattern = _context.tQQEmailTemplates.Where(e => e.TemplateUsage == "NewUserNotification").Select(e => e.GUIDPattern).FirstOrDefault();
                                    var guidNew = Guid.NewGuid().ToString();
                                    var newLicenseTemplate = new tQQUserNotificationSetting()
                                    {
                                        UserId = model.UserId,
                                        EmailNotificationGUID = templateGUIDPattern,
                                        EmailNotificationUniqueGUID = guidNew,
                                        CheckExpiration = false,
                                        CheckConcurrent = false,
                                        ExpirationDaysFromList = "30",
                                        ConcurrentNotLessThanValue = 10,
                                        TriggerNotificationLastExpired = false,
                                        TriggerNotificationMaintenanceExpired = false,
                                        TriggerNotificationChangePassword = false,
                                        TriggerNotificationNewUser = false,
                                        TriggerNotificationMaxNotificationReached = false,
                                        TriggerNotificationPersonalDBExceedMax = false,
                                        GUID = string.IsNullOrEmpty(guidGenerated) ? Guid.NewGuid() : new Guid(guidGenerated),
                                        LastLoginNotification = DateTime.Now.AddDays(-1),
                                        ReadOnly = false,
                                        AddedToEmailCampaign = true,
                                        CheckOverrideCheckIfSent = false
                                    };
                                    _context.tQQUserNotificationSettings.Add(newLicenseTemplate);

                                    // This second SaveChanges commits only the notification row.
                                    // It runs after the role rows are already saved, so a failure
                                    // here leaves those rows in place and skips the audit below.
                                    int changesTemplate = _context.SaveChanges();
                                }

                                // Same audit payload as the LDAP path. It is written after the
                                // optional notification row is saved.
                                await AuditLoggerService.LogAdminActionAsync(userid, "CreateSecurityUser", JsonConvert.SerializeObject(new
                                {
                                    UserId = model.UserId,
                                    UserRole = new { RoleId = model.RoleId, UseQQ = model.UseQQ, ManageQQ = model.ManageQQ, ManageView = model.ManageView, SettingsAdmin = model.SettingsAdmin, SecurityAdmin = model.SecurityAdmin, UpdateAppData = model.UpdateAppData, ManageFunction = model.ManageFunction, GUID = guid }
                                }), LicenseHelperWrapper.GetClientIPAddress());
                            }

                            // The welcome email is sent only for local users, only when the
                            // template exists and no option row requires activation. It is
                            // attempted even when changes was zero.
                            if (defaultEmailTemplateFound == true && !(_context.tQQSecurityOptions.Any(e => e.RequireActivation == true)) && model.IdentityProvider == "Local")
                            {
                                // The link targets the connector's SendEmailAfterCreation endpoint
                                // with the new user's id. The base address is read from app
                                // settings; if the key is absent, calling ToString on the null
                                // value throws, which reaches the outer catch after all saves are
                                // done.
                                string url = string.Format("{0}/api/v1/Email/SendEmailAfterCreation?userId={1}", ConfigurationManager.AppSettings["CaltanorConnector/BaseUri"].ToString(), model.UserId);

                                // The subject is fixed text and the message body is left empty.
                                // The url is passed alongside the message to the send call.
                                var subject = "The administrator of your Enterprise Query account has created a default role and database assignment for your user account.";
                                // No email is attempted when the model carries no address.
                                if (model.Email != null)
                                {
                                    var emailService = new EmailService();

                                    var emailMessage = new IdentityMessage
                                    {
                                        Destination = model.Email,
                                        Subject = subject,
                                        Body = ""
                                    };

                                    // Sending failures are caught and their text discarded. A
                                    // failed email never fails the request or undoes the created
                                    // user and rows.
                                    try
                                    {
                                        // Send via Connector
                                        var emailTask = emailService.SendEmailWithConnector(emailMessage, url);
                                        await emailTask;
                                    }
                                    catch (Exception ex)
                                    {
                                        _ = Utility.GetAllMessages(ex);
                                    }
                                }
                            }

                            // assignedRoles lists the default role names only, not model.RoleId.
                            // assignedDatabase maps the default database ids to names with a query
                            // on this still-open context; for example, defaults 3 and 7 give their
                            // two names joined by a comma and space.
                            return Ok(new UserInfoCore()
                            {
                                assignedRoles = string.Join(", ", returnModel.DefaultRolesOnCreation),
                                assignedDatabase = string.Join(", ", _context.tQQDatabases.Where(e => returnModel.DefaultUserDatabasesOnCreation.Contains(e.DatabaseId)).Select(e => e.Database)),
                                fullPermissions = "",
                                printGroup = "",
                                isDeviceOrIPBinded = false,
                                shouldChangePassword = false,
                                daysLeftToChangePassword = "",
                                isTrialAccount = false,
                                trialExpirationDays = 0,
                                isLDAPUser = false,
                                isOAuthUser = false,
                                defaultDomain = "",
                                authorizedDomains = "",
                                machineLicenses = "",
                                isAccountList = "",
                                accountMax = ""
                            });
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {   // MySQL
                    bool defaultEmailTemplateFound = false, checkLicenseTemplate = false, ldapSecurityOptionEnabled = false;
                    string guidGenerated = string.Empty;
                    using (var _context = new MySQLEQQueryEntities())
                    {
                        if (model.IdentityProvider == "Local")
                        {
                            // Before the identity user is created, existing emails and phone
                            // numbers are collected by SQLServer.MySQLToSQLServerRecords. They are
                            // passed with the model to AccountMySQL.CreateApplicationUser, which
                            // produces the ApplicationUser to save.
                            SQLServer.MySQLToSQLServerRecords(out List<string> myEmails, out List<string> myPhoneNumber);
                            AccountMySQL.CreateApplicationUser(model, myEmails, myPhoneNumber, out ApplicationUser user);

                            // As in the SQL Server branch, the identity user is saved on its own,
                            // before anything goes through the MySQL context.
                            IdentityResult adminuser = await ApplicationManager.UserManager.CreateAsync(user, model.Password);

                            if (adminuser.Succeeded == false)
                            {
                                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Create User Failed<br />" + string.Join("<br />", adminuser.Errors)));
                            }
                        }
                        else
                        {
                            // Same LDAP gate as the SQL Server branch, here checking the MySQL
                            // security options.
                            if (!(_context.tqqsecurityoptions.Any(e => e.EnableLDAP == true)))
                            {
                                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, $"Cannot Create User with Identity Provider: {model.IdentityProvider}.  Make sure to configure LDAP settings and enable LDAP."));
                            }
                            else
                            {
                                ldapSecurityOptionEnabled = true;
                            }
                        }

                        // The template lookup and the activation test below match the SQL Server
                        // branch step for step, including examining only the first option row.
                        var guidTemp = _context.tqqemailtemplates.Where(e => e.TemplateUsage == "NewUserNotification").Select(e => e.GUIDPattern).FirstOrDefault();
                        if (guidTemp != null)
                        {
                            defaultEmailTemplateFound = true;

                            if (!(_context.tqqsecurityoptions.Any(e => e.RequireActivation == true)))
                            {
                                checkLicenseTemplate = true;
                            }
                            else
                            {
                                foreach (var option in _context.tqqsecurityoptions)
                                {
                                    if (option.RequireActivation == false)
                                    {
                                        if (!(_context.tqqusernotificationsettings.Any(e => e.CheckConcurrent == true || e.CheckExpiration == true)))
                                        {
                                            checkLicenseTemplate = true;
                                        }
                                    }

                                    break;
                                }
                            }

                            if (checkLicenseTemplate == true)
                            {
                                if (!(_context.tqqusernotificationsettings.Where(e => (e.CheckConcurrent == true || e.CheckExpiration == true) && e.AddedToEmailCampaign == true).Select(e => e.EmailNotificationGUID).Any(e => e == guidTemp)))
                                {
                                    guidGenerated = Guid.NewGuid().ToString();
                                }
                            }
                        }
                        else
                        {
                            if (!(_context.tqqsecurityoptions.Any(e => e.RequireActivation == true)))
                            {
                                checkLicenseTemplate = true;
                            }
                            else
                            {
                                foreach (var option in _context.tqqsecurityoptions)
                                {
                                    if (option.RequireActivation == false)
                                    {
                                        if (!(_context.tqqusernotificationsettings.Any(e => e.CheckConcurrent == true || e.CheckExpiration == true)))
                                        {
                                            checkLicenseTemplate = true;
                                        }
                                    }

                                    break;
                                }
                            }

                            if (checkLicenseTemplate == true)
                            {
                                guidGenerated = Guid.NewGuid().ToString();
                            }
                        }
                        // The two listed keys are read through
                        // SQLServer.GetTSecurityOptionsPropValue, and the view model is built from
                        // the returned string list instead of an entity. This branch raises no
                        // missing-security-setting exception.
                        List<SQLServer.tQQSecurityOptionPropKeys> inputTSecurityOptionsPropKeys = new List<SQLServer.tQQSecurityOptionPropKeys>
                        {
                            SQLServer.tQQSecurityOptionPropKeys.DefaultRolesOnCreation,
                            SQLServer.tQQSecurityOptionPropKeys.DefaultUserDatabasesOnCreation
                        };
                        SQLServer.GetTSecurityOptionsPropValue(out List<string> securityOptionsPropValue, inputTSecurityOptionsPropKeys);
                        GetSecurityOptionViewModel returnModel = new GetSecurityOptionViewModel(securityOptionsPropValue);

                        // Captures the template set as a query. Each FirstOrDefault below runs its
                        // own lookup against it.
                        var roleTemplates = _context.tqqaspnetuserroletemplates;

                        var guid = Guid.NewGuid().ToString();
                        // MySQL rows carry extra bookkeeping columns: created, modified and
                        // deleted dates all set to now, the by-columns set to Blank, and IsDeleted
                        // false. The GUID is stored as a string.
                        var tqqaspnetuserrole = new tqqaspnetuserrole()
                        {
                            UserId = model.UserId,
                            RoleId = model.RoleId,
                            UseQQ = model.UseQQ,
                            ManageQQ = model.ManageQQ,
                            ManageView = model.ManageView,
                            SettingsAdmin = model.SettingsAdmin,
                            SecurityAdmin = model.SecurityAdmin,
                            UpdateAppData = model.UpdateAppData,
                            ManageFunction = model.ManageFunction,
                            guid = guid,
                            created_by = Blank,
                            created_date = DateTime.Now,
                            modified_by = Blank,
                            modified_date = DateTime.Now,
                            deleted_by = Blank,
                            deleted_date = DateTime.Now,
                            IsDeleted = false
                        };
                        _context.tqqaspnetuserroles.Add(tqqaspnetuserrole);

                        foreach (var role in returnModel.DefaultRolesOnCreation)
                        {
                            // Template columns use snake_case names here; they are copied onto the
                            // PascalCase properties of the role row.
                            var latestRoleTemplate = roleTemplates.FirstOrDefault(e => e.rolename == role);
                            if (_context.tqqaspnetuserroles.Any(e => e.UserId == model.UserId && e.RoleId == latestRoleTemplate.roleid) == false)
                            {
                                var latestTqqaspnetuserRole = new tqqaspnetuserrole()
                                {
                                    UserId = model.UserId,
                                    RoleId = latestRoleTemplate.roleid,
                                    UseQQ = latestRoleTemplate.use_qq,
                                    ManageQQ = latestRoleTemplate.manage_qq,
                                    ManageView = latestRoleTemplate.manage_view,
                                    SettingsAdmin = latestRoleTemplate.settings_admin,
                                    SecurityAdmin = latestRoleTemplate.security_admin,
                                    UpdateAppData = latestRoleTemplate.update_app_data,
                                    ManageFunction = latestRoleTemplate.manage_function
                                };

                                _context.tqqaspnetuserroles.Add(latestTqqaspnetuserRole);
                            }
                        }

                        foreach (var userDB in returnModel.DefaultUserDatabasesOnCreation)
                        {
                            // Database links are skipped when the stored pair already exists,
                            // using the lowercase userid and databaseid columns.
                            if (_context.tqquserdatabases.Any(e => e.userid == model.UserId && e.databaseid == userDB) == false)
                            {
                                var latestUserDatabase = new tqquserdatabase()
                                {
                                    userid = model.UserId,
                                    databaseid = userDB
                                };

                                _context.tqquserdatabases.Add(latestUserDatabase);
                            }
                        }

                        // As in the SQL Server branch, one SaveChanges commits everything staged,
                        // and its count decides whether the audit and notification steps run.
                        int changes = _context.SaveChanges();

                        if (ldapSecurityOptionEnabled == true)
                        {
                            // Log to audit table
                            if (changes > 0)
                            {
                                await AuditLoggerService.LogAdminActionAsync(userid, "CreateSecurityUser", JsonConvert.SerializeObject(new
                                {
                                    UserId = model.UserId,
                                    UserRole = new { RoleId = model.RoleId, UseQQ = model.UseQQ, ManageQQ = model.ManageQQ, ManageView = model.ManageView, SettingsAdmin = model.SettingsAdmin, SecurityAdmin = model.SecurityAdmin, UpdateAppData = model.UpdateAppData, ManageFunction = model.ManageFunction, GUID = guid }
                                }), LicenseHelperWrapper.GetClientIPAddress());
                            }

                            return Ok(new UserInfoCore()
                            {
                                assignedRoles = "",
                                latestRoles = "",
                                assignedDatabase = "",
                                latestDatabase = "",
                                fullPermissions = "",
                                printGroup = "",
                                isDeviceOrIPBinded = false,
                                shouldChangePassword = false,
                                daysLeftToChangePassword = "",
                                isTrialAccount = false,
                                trialExpirationDays = 0,
                                isLDAPUser = true,
                                isOAuthUser = false,
                                defaultDomain = "",
                                authorizedDomains = "",
                                machineLicenses = "",
                                isAccountList = "",
                                accountMax = ""
                            });
                        }
                        else
                        {
                            if (changes > 0)
                            {
                                if (defaultEmailTemplateFound == true && checkLicenseTemplate == true)
                                {
                                    var templateGUIDPattern = _context.tqqemailtemplates.Where(e => e.TemplateUsage == "NewUserNotification").Select(e => e.GUIDPattern).FirstOrDefault();
                                    var guidNew = Guid.NewGuid().ToString();
                                    // Same defaults as the SQL Server notification row, plus the
                                    // bookkeeping columns. GUID here is a string: guidGenerated
                                    // when set, otherwise a new GUID.
                                    var newLicenseTemplate = new tqqusernotificationsetting()
                                    {
                                        userid = model.UserId,
                                        EmailNotificationGUID = templateGUIDPattern,
                                        EmailNotificationUniqueGUID = guidNew,
                                        CheckExpiration = false,
                                        CheckConcurrent = false,
                                        ExpirationDaysFromList = "30",
                                        ConcurrentNotLessThanValue = 10,
                                        TriggerNotificationLastExpired = false,
                                        TriggerNotificationMaintenanceExpired = false,
                                        TriggerNotificationChangePassword = false,
                                        TriggerNotificationNewUser = false,
                                        TriggerNotificationMaxNotificationReached = false,
                                        TriggerNotificationPersonalDBExceedMax = false,
                                        GUID = string.IsNullOrEmpty(guidGenerated) ? Guid.NewGuid().ToString() : guidGenerated,
                                        LastLoginNotification = DateTime.Now.AddDays(-1),
                                        ReadOnly = false,
                                        AddedToEmailCampaign = true,
                                        CheckOverrideCheckIfSent = false,
                                        created_by = Blank,
                                        created_date = DateTime.Now,
                                        modified_by = Blank,
                                        modified_date = DateTime.Now,
                                        deleted_by = Blank,
                                        deleted_date = DateTime.Now,
                                        IsDeleted = false
                                    };
                                    _context.tqqusernotificationsettings.Add(newLicenseTemplate);

                                    // Commits only the notification row, after the role rows are
                                    // already saved.
                                    int changesTemplate = _context.SaveChanges();
                                }

                                await AuditLoggerService.LogAdminActionAsync(userid, "CreateSecurityUser", JsonConvert.SerializeObject(new
                                {
                                    UserId = model.UserId,
                                    UserRole = new { RoleId = model.RoleId, UseQQ = model.UseQQ, ManageQQ = model.ManageQQ, ManageView = model.ManageView, SettingsAdmin = model.SettingsAdmin, SecurityAdmin = model.SecurityAdmin, UpdateAppData = model.UpdateAppData, ManageFunction = model.ManageFunction, GUID = guid }
                                }), LicenseHelperWrapper.GetClientIPAddress());
                            }

                            // Same welcome-email rule as the SQL Server branch, but sent through
                            // SendEmailWithConnectorMySQL.
                            if (defaultEmailTemplateFound == true && !(_context.tqqsecurityoptions.Any(e => e.RequireActivation == true)) && model.IdentityProvider == "Local")
                            {
                                string url = string.Format("{0}/api/v1/Email/SendEmailAfterCreation?userId={1}", ConfigurationManager.AppSettings["CaltanorConnector/BaseUri"].ToString(), model.UserId);

                                var subject = "The administrator of your Enterprise Query account has created a default role and database assignment for your user account.";
                                if (model.Email != null)
                                {
                                    var emailService = new EmailService();

                                    var emailMessage = new IdentityMessage
                                    {
                                        Destination = model.Email,
                                        Subject = subject,
                                        Body = string.Empty
                                    };

                                    try
                                    {
                                        // Send via Connector
                                        var emailTask = emailService.SendEmailWithConnectorMySQL(emailMessage, url);
                                        await emailTask;
                                    }
                                    catch (Exception ex)
                                    {
                                        _ = Utility.GetAllMessages(ex);
                                    }
                                }
                            }

                            // Database names for the response come from SQLServer.GetDatabaseName
                            // rather than a query on this context. The same list fills both
                            // assignedDatabase and assignedDatabaseList.
                            SQLServer.GetDatabaseName(out List<string> myDatabaseName, returnModel.DefaultUserDatabasesOnCreation);

                            return Ok(new UserInfoCore()
                            {
                                assignedRoles = string.Join(", ", returnModel.DefaultRolesOnCreation),
                                assignedDatabase = string.Join(", ", myDatabaseName),
                                fullPermissions = "",
                                printGroup = "",
                                isDeviceOrIPBinded = false,
                                shouldChangePassword = false,
                                daysLeftToChangePassword = "",
                                isTrialAccount = false,
                                trialExpirationDays = 0,
                                isLDAPUser = false,
                                isOAuthUser = false,
                                defaultDomain = "",
                                authorizedDomains = "",
                                machineLicenses = "",
                                assignedDatabaseList = string.Join(", ", myDatabaseName.ToArray()),
                                isAccountList = "",
                                accountMax = ""
                            });
                        }
                    }
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.PostgreSQL)
                {   // PostgreSQL
                    // PostgreSQL creation is delegated whole, receiving the caller's id along with
                    // the model. Its HttpResponseMessage is returned unchanged.
                    var returnTask = await AccountPostgreSQL.CreateSecurityUserPostgreSQL(userid, model);

                    return ResponseMessage(returnTask);
                }
                else
                {
                    // Returned directly, so it bypasses the catch; nothing has been written at
                    // this point.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception ex)
            {
                // Same flattening as in UpdateUserRole. Errors raised after a save, such as from
                // the email url or the second SaveChanges, still reach the client as a 404 even
                // though rows were written.
                string message = Utility.GetAllMessages(ex, "\r\nInnerException:");

                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, message, ex));
            }
        }
    }
}
