/*
 * Exercises the Account user and role endpoints end to end, through the HTTP server held by
 * JobFixture. One fixture instance is shared by every test in the class, so users created in one
 * test remain for the others. For that reason each test uses its own user names. CreateUser and
 * KeyOf are the helpers: the first posts a new account and returns its id, and the second mints an
 * API key so a test can call as that user. SendOk is used where success is expected; Send is used
 * where a refused status or an error message is checked.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using WelveRio.Services.IServices;
using Xunit;

namespace WelveRio.Tests
{
    /// <summary>User management (B5) and roles (B6) of Account, through WebApiConfig's pipeline.</summary>
    [Collection("Databases")]
    public class UserRoleJobTests : IClassFixture<JobFixture>
    {
        /// <summary>
        /// Shared by every test in the class, so server state and created users carry over between
        /// tests.
        /// </summary>
        private readonly JobFixture fixture;

        public UserRoleJobTests(JobFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Creates a user with role id "3", which reads back as Viewer, no databases and a 30-day
        /// password expiration, then returns the Id from the response; a name already taken is
        /// refused, so callers need a fresh name each time.
        /// </summary>
        private string CreateUser(string userName)
        {
            JToken created = fixture.SendOk(HttpMethod.Post, "api/v1/Account/CreateUser", new
            {
                UserName = userName, Email = userName + "@localhost", OwnName = userName,
                RoleIds = new[] { "3" }, DatabaseIds = new int[0], ApplyPasswordExpiration = true, PasswordEffectiveDays = 30
            });
            return (string)created["Id"];
        }

        /// <summary>
        /// Resolves IApiKeyService from the server's own dependency resolver and blocks on
        /// CreateKeyAsync; the CompositeKey it returns is what Send accepts as apiKey, so the
        /// request is made as that user.
        /// </summary>
        private string KeyOf(string userId)
        {
            var apiKeys = (IApiKeyService)fixture.Server.Configuration.DependencyResolver.GetService(typeof(IApiKeyService));
            return apiKeys.CreateKeyAsync(userId, "tests").Result.CompositeKey;
        }

        [Fact]
        public void User_created_listed_updated_reset_and_deleted()
        {
            string id = CreateUser("clerk");
            CreateUser("clerk2");

            // Both clerk and clerk2 match the filter, so TotalItems is 2, but with Count=1 and
            // UserName sorted descending the single row on page 1 is clerk2.
            JToken page = fixture.SendOk(HttpMethod.Get,
                "api/v1/Account/GetUsers?Page=1&Count=1&Order={\"FieldName\":\"UserName\",\"Type\":\"DESC\"}&Filters={\"FieldName\":\"UserName\",\"FilterValue\":\"clerk\"}");
            Assert.Equal(2, (int)page["TotalItems"]);
            Assert.Equal("clerk2", (string)page["Data"].Single()["UserName"]);

            JToken user = fixture.SendOk(HttpMethod.Get, "api/v1/Account/GetUser/" + id);
            Assert.Equal("Viewer", (string)user["SecurityRoles"][0]["Name"]);
            Assert.True((bool)user["ApplyPasswordExpiration"]);
            // With no licence installed the active-user limit counts as exceeded: the new user starts locked.
            Assert.True((bool)user["LockoutEnabled"]);

            // The role and database lists are replaced rather than added to: role "4" reads back
            // as Contributor and database 1 as PELRIMEXDemo, and Single() would throw if the
            // original Viewer role were still attached.
            fixture.SendOk(HttpMethod.Post, "api/v1/Account/UpdateUser", new
            {
                Id = id, UserName = "clerk", Email = "clerk@localhost", OwnName = "Clerk Two",
                LockoutEnabled = true, RoleIds = new[] { "4" }, DatabaseIds = new[] { 1 }, RequireLength = 8
            });
            user = fixture.SendOk(HttpMethod.Get, "api/v1/Account/GetUser/" + id);
            Assert.Equal("Clerk Two", (string)user["OwnName"]);
            Assert.Equal("Contributor", (string)user["SecurityRoles"].Single()["Name"]);
            Assert.Equal("PELRIMEXDemo", (string)user["Databases"].Single()["Database"]);
            // A new temporary password whose e-mail cannot be sent (no mail server listens here) is refused.
            Assert.Contains("could not be sent", fixture.Send(HttpMethod.Post, "api/v1/Account/UpdateUser", new
            {
                Id = id, UserName = "clerk", Email = "clerk@localhost", OwnName = "Clerk Two", ResetDefaultPassword = true,
                LockoutEnabled = true, RoleIds = new[] { "4" }, DatabaseIds = new[] { 1 }, RequireLength = 8
            }, apiKey: fixture.ApiKey).Content.ReadAsStringAsync().Result);

            // The key belongs to a new clerk3 user with the Viewer role, so the reset is refused;
            // the same request made through SendOk on the next line succeeds.
            Assert.NotEqual(HttpStatusCode.OK, fixture.Send(HttpMethod.Post, "api/v1/Account/ResetPasswordDefault", new { UserId = id }, KeyOf(CreateUser("clerk3"))).StatusCode);
            Assert.True((bool)fixture.SendOk(HttpMethod.Post, "api/v1/Account/ResetPasswordDefault", new { UserId = id })["IsSuccess"]);
            // The user is still locked from creation, so the invitation is not resent and the
            // refusal text is read from the body.
            Assert.Contains("currently locked", fixture.Send(HttpMethod.Post, "api/v1/Account/ResendInvitation/" + id, apiKey: fixture.ApiKey).Content.ReadAsStringAsync().Result);

            Assert.True((bool)fixture.SendOk(HttpMethod.Post, "api/v1/Account/DeleteUser?id=" + id)["IsSuccess"]);
            // Send is used here because the expected answer after deletion is NotFound, which
            // SendOk would not accept.
            Assert.Equal(HttpStatusCode.NotFound, fixture.Send(HttpMethod.Get, "api/v1/Account/GetUser/" + id, apiKey: fixture.ApiKey).StatusCode);
        }

        [Fact]
        public void Own_profile_and_security_options_are_updated()
        {
            string id = CreateUser("analyst2");
            // Later calls made with this key act as analyst2 itself.
            string key = KeyOf(id);

            // No Id is passed: the account to change is the one the key belongs to.
            Assert.Equal(HttpStatusCode.OK, fixture.Send(HttpMethod.Post, "api/v1/Account/UpdateMyUser",
                new { OwnName = "Analyst Two", Email = "analyst2@localhost", PhoneNumber = "555" }, key).StatusCode);
            // Security options, the role among them, are changed by a security administrator, for the account named.
            Assert.NotEqual(HttpStatusCode.OK, fixture.Send(HttpMethod.Post, "api/v1/Account/UpdateSecurityUser",
                new { Id = id, UserName = "analyst2", Email = "analyst2@localhost", PasswordNeverExpires = true }, key).StatusCode);
            fixture.SendOk(HttpMethod.Post, "api/v1/Account/UpdateSecurityUser",
                new { Id = id, UserName = "analyst2", Email = "analyst2@localhost", PasswordNeverExpires = true });
            JToken user = fixture.SendOk(HttpMethod.Get, "api/v1/Account/GetUser/" + id);
            Assert.Equal("Analyst Two", (string)user["OwnName"]);
            Assert.False((bool)user["ApplyPasswordExpiration"]);

            // An administrator's password never stops expiring.
            fixture.SendOk(HttpMethod.Post, "api/v1/Account/UpdateSecurityUser",
                new { Id = JobFixture.AdministratorId, UserName = "admin", Email = "admin@localhost", PasswordNeverExpires = true });
            // The earlier request still succeeded, yet the administrator reads back with
            // expiration applied.
            Assert.True((bool)fixture.SendOk(HttpMethod.Get, "api/v1/Account/GetUser/" + JobFixture.AdministratorId)["ApplyPasswordExpiration"]);
        }

        [Fact]
        public void Roles_of_a_user_and_all_user_roles()
        {
            // GetRole is addressed by a user id and returns that user's role.
            Assert.Equal("SuperAdmin", (string)fixture.SendOk(HttpMethod.Get, "api/v1/Account/GetRole/" + JobFixture.AdministratorId)["Name"]);
            // Checked as text in the serialized response, so the shape of the returned list does
            // not matter.
            Assert.Contains(JobFixture.AdministratorId, fixture.SendOk(HttpMethod.Get, "api/v1/Account/GetUserRoles").ToString());
        }

        [Fact]
        public void Security_admin_rules_are_kept()
        {
            // A factory user is active and has no SecurityAdmin role: user management refuses it.
            JToken factory = fixture.SendOk(HttpMethod.Post, "api/v1/Account/CreateFactoryUser",
                new { Email = "factory@local.test", OwnName = "Factory", Password = "Factory#123", ConfirmPassword = "Factory#123" });
            // A key for the factory user, so the next request is made as that user rather than as
            // the fixture's default caller.
            string viewerKey = KeyOf((string)factory["Id"]);
            fixture.SendOk(HttpMethod.Post, "api/v1/Account/ResendInvitation/" + (string)factory["Id"]);
            HttpResponseMessage refused = fixture.Send(HttpMethod.Get, "api/v1/Account/GetUsers", apiKey: viewerKey);
            // A missing role level is reported as NotFound, with "Requires role level" in the
            // body.
            Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
            Assert.Contains("Requires role level", refused.Content.ReadAsStringAsync().Result);

            // The default administrator cannot be deleted, and a user name is taken once.
            HttpResponseMessage deleteAdmin = fixture.Send(HttpMethod.Post, "api/v1/Account/DeleteUser?id=" + JobFixture.AdministratorId, apiKey: fixture.ApiKey);
            Assert.Contains("Default User is not allowed", deleteAdmin.Content.ReadAsStringAsync().Result);
            // The factory user's user name is its e-mail, so reusing that e-mail as UserName
            // collides even though Email differs.
            HttpResponseMessage again = fixture.Send(HttpMethod.Post, "api/v1/Account/CreateUser",
                new { UserName = "factory@local.test", Email = "other@localhost", RoleIds = new[] { "3" }, DatabaseIds = new int[0] }, fixture.ApiKey);
            Assert.Contains("Username factory@local.test is already taken", again.Content.ReadAsStringAsync().Result);
        }
    }
}
