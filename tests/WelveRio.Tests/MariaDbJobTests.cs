/*
 * Runs the back end's HTTP pipeline against a MariaDB database for one test class, checking login,
 * security users, API keys, settings, MFA and imported SQL functions. The fixture pauses the
 * Quartz scheduler and waits for running jobs to end. It then switches the process-wide
 * ConnectionSQLModel.DBSystem to MySQL and, by reflection, gives the API key filter a key service
 * from a new dependency scope. Dispose undoes these steps in reverse order. Tests share the
 * fixture's ApiKey and call through Send or SendOk, and the function tests delete the functions
 * they create so later tests see the same rows.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web.Http.Dependencies;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using WelveRio.Filters;
using WelveRio.Helpers;
using WelveRio.Services.IServices;
using Xunit;

namespace WelveRio.Tests
{
    /// <summary>
    /// JobFixture's pipeline over the MariaDB EQQuery of install-schema.sh mariadb, for one test class's
    /// run. The one server of the process is built on PostgreSQL (App.config's SystemDatabaseServerType),
    /// so the system database is switched to MySQL here and back at the end. The API key filter, resolved
    /// once when the server was built, checks keys with the MySQL key service meanwhile. The scheduler's
    /// jobs take their services from the root container, where the audit clean-up keeps the database it
    /// was made on: it is made on PostgreSQL first, and no job runs while MariaDB is in use.
    /// </summary>
    public class MariaDbFixture : JobFixture, IDisposable
    {
        /// <summary>
        /// Handle to the filter's private key service field. If the field is renamed, GetField
        /// yields null and the constructor fails at the first GetValue.
        /// </summary>
        private static readonly FieldInfo KeyServiceField = typeof(ApiKeyAuthenticationAttribute).GetField("_apiKeyService", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly Constants.DBSystemName previousSystem = ConnectionSQLModel.DBSystem;
        private readonly ApiKeyAuthenticationAttribute keyFilter;
        private readonly object previousKeyService;
        private readonly IDependencyScope scope;
        /// <summary>
        /// The default scheduler is one instance for the whole process, so pausing it here pauses
        /// every test's jobs; Result blocks until the factory returns it.
        /// </summary>
        private readonly IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().Result;

        public MariaDbFixture() : base("mariadb")
        {
            // Empties the MySQL client's connection pools so this run opens new connections
            // instead of reusing pooled ones.
            MySql.Data.MySqlClient.MySqlConnection.ClearAllPools();
            // Single throws unless exactly one such filter is registered, so the swap below can
            // only touch that one instance.
            keyFilter = Server.Configuration.Filters.Select(f => f.Instance).OfType<ApiKeyAuthenticationAttribute>().Single();
            previousKeyService = KeyServiceField.GetValue(keyFilter);
            Server.Configuration.DependencyResolver.GetService(typeof(IAuditCleanupService));
            // PauseAll stops new firings but not jobs already running, so the loop polls every 100
            // ms until none executes. The loop has no time limit.
            scheduler.PauseAll().Wait();
            while (scheduler.GetCurrentlyExecutingJobs().Result.Count > 0)
            {
                Thread.Sleep(100);
            }
            // A static value, so from here on every part of the process that reads it picks MySQL
            // until Dispose restores it.
            ConnectionSQLModel.DBSystem = Constants.DBSystemName.MySQL;
            // If any step below fails, Dispose reverts what was already changed: scope may still
            // be null, and setting the field back to its captured value is harmless even if it was
            // never replaced.
            try
            {
                // The scope is begun after the switch, so the key service resolved from it is
                // built for MySQL. It stays open until Dispose because the filter keeps using that
                // service.
                scope = Server.Configuration.DependencyResolver.BeginScope();
                var keys = (IApiKeyService)scope.GetService(typeof(IApiKeyService));
                KeyServiceField.SetValue(keyFilter, keys);
                // The composite key of a new administrator key becomes the default credential of
                // every request the tests send.
                ApiKey = keys.CreateKeyAsync(AdministratorId, "tests").Result.CompositeKey;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Because this class lists IDisposable itself, xUnit's IDisposable.Dispose call reaches
        /// this method. It does not call the base class's Dispose.
        /// </summary>
        public new void Dispose()
        {
            KeyServiceField.SetValue(keyFilter, previousKeyService);
            scope?.Dispose();
            ConnectionSQLModel.DBSystem = previousSystem;
            // Jobs resume only after DBSystem is restored, so none of them runs while MySQL is
            // selected.
            scheduler.ResumeAll().Wait();
        }
    }

    /// <summary>One call of each job area through the back end's pipeline on MariaDB.</summary>
    [Collection("Databases")]
    public class MariaDbJobTests : IClassFixture<MariaDbFixture>
    {
        private readonly MariaDbFixture fixture;

        public MariaDbJobTests(MariaDbFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Login_issues_a_token_of_the_administrator()
        {
            // The Login action protects its token with the format of the bearer middleware the OWIN Startup adds.
            if (Startup.OAuthBearerOptions?.AccessTokenFormat == null)
            {
                // A throwaway OWIN pipeline is configured only so ConfigureAuth fills the static
                // bearer options. This happens once per process, when the options are still unset.
                var app = new Microsoft.Owin.Builder.AppBuilder();
                new Startup().ConfigureAuth(app);
                app.Build(null);
            }
            HttpResponseMessage login = fixture.Send(HttpMethod.Post, "api/v1/Account/Login", new { UserName = "admin", Password = "QuickQuery@123", DatabaseId = 1 });
            string body = login.Content.ReadAsStringAsync().Result;
            // Passing the body as the message puts the server's reply into the failure output.
            Assert.True(login.StatusCode == HttpStatusCode.OK, body);
            // Decoding with the same format the Login action used recovers the identity; its user
            // id claim must be the administrator's.
            var ticket = Startup.OAuthBearerOptions.AccessTokenFormat.Unprotect((string)JObject.Parse(body)["Token"]);
            Assert.Equal(JobFixture.AdministratorId, ticket.Identity.GetUserId());
        }

        [Fact]
        public void Security_user_created_is_listed_and_roles_are_read()
        {
            // A fixed id, so the test can find the user in the list and fetch it directly.
            const string userId = "33333333-3333-3333-3333-333333333333";
            fixture.SendOk(HttpMethod.Post, "api/v1/Account/CreateSecurityUser", new
            {
                UserId = userId, UserName = "analyst", Email = "analyst@localhost", Password = "Analyst#123",
                IdentityProvider = "Local", RoleId = "3", UseQQ = 1
            });
            // Checked as a substring of the whole JSON of the first page of ten.
            Assert.Contains(userId, fixture.SendOk(HttpMethod.Get, "api/v1/Account/GetUsers?Page=1&Count=10").ToString());
            // The user's role row is keyed by the user's own id.
            Assert.Equal("Viewer", (string)fixture.SendOk(HttpMethod.Get, "api/v1/Account/GetUser/" + userId)["SecurityRoles"].Single()["Name"]);
            Assert.Contains("SuperAdmin", fixture.SendOk(HttpMethod.Get, "api/v1/Account/GetRoles").ToString());
        }

        [Fact]
        public void Api_key_created_signs_its_caller_in()
        {
            // The recursive descent path finds CompositeKey wherever it sits in the response.
            string key = (string)fixture.SendOk(HttpMethod.Post, "apl/i1/TqcIad/GkkphtVlaFqf", new { DisplayName = "second" }).SelectToken("$..CompositeKey");
            // Sent with the new key instead of the fixture's, so the swapped MySQL key service
            // must accept a key it has just stored.
            HttpResponseMessage keys = fixture.Send(HttpMethod.Get, "apr/a9/XskPcd/PljOghReco", apiKey: key);
            Assert.Equal(HttpStatusCode.OK, keys.StatusCode);
            Assert.Contains("second", keys.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Settings_app_setting_databases_and_a_new_setting_control()
        {
            // Written, then read back, to show the value reached the MySQL settings store.
            fixture.SendOk(HttpMethod.Put, "api/v1/AppSettings/UpdateAppSetting", new { SettingKey = "Control:LimitRowExcelPerSheet", SettingValue = "5000" });
            Assert.Contains("5000", fixture.SendOk(HttpMethod.Get, "api/v1/AppSettings/GetAppSetting/Control:LimitRowExcelPerSheet").ToString());
            Assert.Contains("PELRIMEXDemo", fixture.SendOk(HttpMethod.Get, "api/v1/Database/GetSettingDatabases").ToString());
            // An empty body is enough to create a control, and a new control must not be the
            // default one.
            int id = (int)fixture.SendOk(HttpMethod.Post, "api/v1/SettingControl/CreateSettingControl", new { })["Id"];
            Assert.False((bool)fixture.SendOk(HttpMethod.Get, "api/v1/SettingControl/GetSettingControl/" + id)["IsDefault"]);
        }

        [Fact]
        public void Mfa_authenticator_setup_gives_a_pending_device()
        {
            JToken setup = fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/SetupAuthenticator");
            // Resuming the pending device by the DeviceId from setup must return the same secret
            // key.
            Assert.Equal((string)setup["SecretKey"], (string)fixture.SendOk(HttpMethod.Get, "api/v1/Mfa/ResumePendingDevice/" + (string)setup["DeviceId"])["SecretKey"]);
        }

        [Fact]
        public void Built_in_functions_are_listed()
        {
            // Only the call itself is exercised; the content of the page is not checked.
            fixture.SendOk(HttpMethod.Get, "api/v1/ManageFunction/GetBuiltInFunctions?Page=1&Count=10");
        }

        [Fact]
        public void Function_of_a_database_listed_by_its_category()
        {
            int category = (int)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/AddFunctionCategory", new { FunctionCategory = "mdbtext" })["FunctionCategoryId"];
            byte[] script = System.Text.Encoding.UTF8.GetBytes("CREATE FUNCTION mdb_greet(p_name VARCHAR(50)) RETURNS VARCHAR(100) DETERMINISTIC RETURN CONCAT('Hello ', p_name);");
            int greet = (int)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/CreateImportedFunction",
                new { Data = script, IsGlobalFunction = false, UsingDatabaseId = 1, FunctionDescr = "greets", FunctionCategoryIds = new[] { category } })["FunctionId"];
            // A global function with no category: the category filter below must leave it out,
            // which Single checks.
            int twice = (int)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/CreateImportedFunction", new
            {
                Data = System.Text.Encoding.UTF8.GetBytes("CREATE FUNCTION mdb_twice(p_value INT) RETURNS INT DETERMINISTIC RETURN p_value * 2;"),
                IsGlobalFunction = true, FunctionCategoryIds = new int[0]
            })["FunctionId"];

            // Filters travel as URL-escaped JSON naming a field and a value.
            string filters = Uri.EscapeDataString("{\"FieldName\":\"FunctionCategory\",\"FilterValue\":\"mdbtext\"}");
            JToken listed = fixture.SendOk(HttpMethod.Get, "api/v1/ManageFunction/GetBuiltInFunctions?Filters=" + filters)["Data"].Single();
            // A database-scoped function is stored under its script name plus an underscore and
            // the name of database 1.
            Assert.Equal("mdb_greet_PELRIMEXDemo", (string)listed["FunctionName"]);
            Assert.Equal("Database", (string)listed["Scope"]);
            Assert.Equal(1, (int)listed["DatabaseId"]);
            // The routines go with them (the licence utility's After Restore redefines what EQQuery holds).
            fixture.SendOk(HttpMethod.Delete, $"api/v1/ManageFunction/DeleteImportedFunction/{greet}");
            fixture.SendOk(HttpMethod.Delete, $"api/v1/ManageFunction/DeleteImportedFunction/{twice}");
        }

        [Fact]
        public void Function_of_a_database_updated_with_a_new_script_keeps_the_database_name()
        {
            int id = (int)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/CreateImportedFunction", new
            {
                Data = System.Text.Encoding.UTF8.GetBytes("CREATE FUNCTION mdb_scaled(p_value INT) RETURNS INT DETERMINISTIC RETURN p_value * 2;"),
                IsGlobalFunction = false, UsingDatabaseId = 1, FunctionCategoryIds = new int[0]
            })["FunctionId"];
            JToken updated = fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/UpdateImportedFunction", new
            {
                FunctionId = id, IsGlobalFunction = false, UsingDatabaseId = 1, IsActive = true, FunctionCategoryIds = new int[0],
                Data = System.Text.Encoding.UTF8.GetBytes("CREATE FUNCTION mdb_scaled(p_value INT) RETURNS INT DETERMINISTIC RETURN p_value * 3;")
            });
            Assert.Equal("mdb_scaled_PELRIMEXDemo", (string)updated["FunctionName"]);
            using (var db = new WelveRio.Models.ModelContexts.MySQLContext.MySQLEQQueryEntities())
            {
                // The new body gives 2 × 3 = 6, while the old one would give 4, so the routine
                // really was replaced.
                Assert.Equal(6, db.Database.SqlQuery<int>("SELECT mdb_scaled_PELRIMEXDemo(2)").Single());
            }
            fixture.SendOk(HttpMethod.Delete, $"api/v1/ManageFunction/DeleteImportedFunction/{id}");
        }

        [Fact]
        public void Function_kept_when_its_replacement_script_fails()
        {
            int id = (int)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/CreateImportedFunction", new
            {
                Data = System.Text.Encoding.UTF8.GetBytes("CREATE FUNCTION mdb_kept(p_value INT) RETURNS INT DETERMINISTIC RETURN p_value + 1;"),
                IsGlobalFunction = true, FunctionCategoryIds = new int[0]
            })["FunctionId"];
            // Send rather than SendOk, with the key passed explicitly, so the test can check the
            // failure status; the script's body is cut short at "+;".
            HttpResponseMessage failed = fixture.Send(HttpMethod.Post, "api/v1/ManageFunction/UpdateImportedFunction", new
            {
                FunctionId = id, IsGlobalFunction = true, IsActive = true, FunctionCategoryIds = new int[0],
                Data = System.Text.Encoding.UTF8.GetBytes("CREATE FUNCTION mdb_kept(p_value INT) RETURNS INT DETERMINISTIC RETURN p_value +;")
            }, fixture.ApiKey);
            Assert.NotEqual(HttpStatusCode.OK, failed.StatusCode);
            using (var db = new WelveRio.Models.ModelContexts.MySQLContext.MySQLEQQueryEntities())
            {
                // The original body gives 2 + 1 = 3, so the existing routine survived the failed
                // replacement.
                Assert.Equal(3, db.Database.SqlQuery<int>("SELECT mdb_kept(2)").Single());
            }
            fixture.SendOk(HttpMethod.Delete, $"api/v1/ManageFunction/DeleteImportedFunction/{id}");
        }

        [Fact]
        public void Functions_of_other_database_kinds_are_neither_listed_nor_counted()
        {
            using (var db = new WelveRio.Models.ModelContexts.MySQLContext.MySQLEQQueryEntities())
            {
                // A raw row of another database kind, with a name that the name filter also
                // matches.
                db.Database.ExecuteSqlCommand("INSERT INTO tqqsqlfunction (FunctionName, DatabaseTypes) VALUES ('mdb_paged_pg', 'PostgreSQL')");
                int paged = (int)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/CreateImportedFunction", new
                {
                    Data = System.Text.Encoding.UTF8.GetBytes("CREATE FUNCTION mdb_paged(p_value INT) RETURNS INT DETERMINISTIC RETURN p_value;"),
                    IsGlobalFunction = true, FunctionCategoryIds = new int[0]
                })["FunctionId"];

                // The PostgreSQL row comes first by id: the first page of one still holds the MySQL function.
                string filters = Uri.EscapeDataString("{\"FieldName\":\"FunctionName\",\"FilterValue\":\"mdb_paged\"}");
                JToken page = fixture.SendOk(HttpMethod.Get, "api/v1/ManageFunction/GetBuiltInFunctions?Page=1&Count=1&Filters=" + filters);
                Assert.Equal(paged, (int)page["Data"].Single()["FunctionId"]);
                // A total of 1 shows the PostgreSQL row is left out of the count as well as the
                // page.
                Assert.Equal(1, (int)page["TotalItems"]);
                fixture.SendOk(HttpMethod.Delete, $"api/v1/ManageFunction/DeleteImportedFunction/{paged}");
                // Removes the raw row inside the same context that inserted it.
                db.Database.ExecuteSqlCommand("DELETE FROM tqqsqlfunction WHERE FunctionName = 'mdb_paged_pg'");
            }
        }
    }
}
