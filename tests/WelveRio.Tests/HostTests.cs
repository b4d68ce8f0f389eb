/*
 * Starts the real back end with scripts/start-backend.sh for MariaDB and then for PostgreSQL, each
 * time on a freshly installed schema, and talks to it over HTTP. The first test covers the
 * anonymous endpoints, both ways of getting a token, a wrong password, and the order of the 401
 * and 403 checks. The second turns on the second factor for the administrator directly in the
 * database, sends the mailed code, and checks that the returned device cookie lets a later login
 * skip the second factor. Each test stops the back end in finally, and the Databases collection
 * keeps these tests from overlapping the fixtures that rebuild the same databases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WelveRio.Tests
{
    /// <summary>
    /// The back end as the README starts it (scripts/start-backend.sh: the database, its schema from
    /// the install scripts, fastcgi-mono-server4 behind nginx on 127.0.0.1), asked over HTTP.
    /// </summary>
    [Collection("Databases")]
    public class HostTests
    {
        /// <summary>
        /// Every request in this class goes to this address, where the back end started by the
        /// script is expected to answer.
        /// </summary>
        private const string BaseUrl = "http://127.0.0.1:8081/";

        /// <summary>
        /// Walks up from the test output folder until a directory holds scripts/start-backend.sh.
        /// JobFixture also uses it to find the scripts, and it throws if it reaches the file system
        /// root without finding one.
        /// </summary>
        internal static string RepositoryRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "scripts", "start-backend.sh")))
            {
                dir = dir.Parent;
            }
            return dir?.FullName ?? throw new InvalidOperationException("scripts/start-backend.sh not found above the test folder");
        }

        private static void RunStartScript(string argument)
        {
            // The script path is quoted so spaces in the repository path survive, and the argument
            // (an engine name or "stop") follows unquoted.
            var info = new ProcessStartInfo("sh", $"\"{Path.Combine(RepositoryRoot(), "scripts", "start-backend.sh")}\" {argument}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The schema anew from the install scripts, whatever an earlier run left.
            info.EnvironmentVariables["PELRIMEX_NEW_SCHEMA"] = "1";
            // The script must exit 0; the assertion below carries its combined output so a failed
            // start shows why.
            using (var process = Process.Start(info))
            {
                // Standard output is drained asynchronously while standard error is read to the
                // end. This keeps the child from blocking on one full pipe while the test waits on
                // the other.
                string output = process.StandardOutput.ReadToEndAsync().Result + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, $"start-backend.sh {argument} failed:\n{output}");
            }
        }

        [Theory]
        [InlineData("mariadb")]
        [InlineData("postgres")]
        public void BackEndStartsListsDatabasesIssuesTokenAndRefusesWithoutLicence(string database)
        {
            // The start runs before try, so a start that fails has no stop run after it.
            RunStartScript(database);
            try
            {
                // The two-minute timeout leaves room for the first requests, which may be slow
                // while the freshly started host warms up.
                using (var client = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(2) })
                {
                    // The login screen's database list: anonymous, no licence needed, the rows of tQQDatabase.
                    HttpResponseMessage databases = client.GetAsync("api/v1/Database/GetDatabases").Result;
                    string databasesBody = databases.Content.ReadAsStringAsync().Result;
                    // The body is passed as the message so a failure shows the server's error
                    // text.
                    Assert.True(databases.StatusCode == HttpStatusCode.OK, databasesBody);
                    Assert.Contains("PELRIMEXDemo", databasesBody, StringComparison.OrdinalIgnoreCase);

                    // The MCP desktop extension (Mcp:Enabled): anonymous, a zip.
                    HttpResponseMessage extension = client.GetAsync("api/v1/Mcp/DownloadExtension").Result;
                    Assert.Equal(HttpStatusCode.OK, extension.StatusCode);
                    Assert.Equal("application/zip", extension.Content.Headers.ContentType.MediaType);

                    // The token endpoint, for the administrator the install scripts seed.
                    HttpResponseMessage token = client.PostAsync("Token", new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "grant_type", "password" },
                        { "username", "admin" },
                        { "password", "QuickQuery@123" }
                    })).Result;
                    string tokenBody = token.Content.ReadAsStringAsync().Result;
                    Assert.True(token.StatusCode == HttpStatusCode.OK, tokenBody);
                    // The password grant answers with JSON whose access_token is reused below as
                    // the bearer token.
                    string accessToken = (string)JObject.Parse(tokenBody)["access_token"];
                    Assert.False(string.IsNullOrEmpty(accessToken));

                    // A wrong password gets no token.
                    HttpResponseMessage refused = client.PostAsync("Token", new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "grant_type", "password" },
                        { "username", "admin" },
                        { "password", "not-the-password" }
                    })).Result;
                    // A rejected password grant comes back as 400 Bad Request, not 401.
                    Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

                    // The sign-in of the login screen (Account/Login) issues a token too.
                    HttpResponseMessage login = client.PostAsync("api/v1/Account/Login", new StringContent(
                        "{\"UserName\":\"admin\",\"Password\":\"QuickQuery@123\",\"DatabaseId\":1}", System.Text.Encoding.UTF8, "application/json")).Result;
                    string loginBody = login.Content.ReadAsStringAsync().Result;
                    Assert.True(login.StatusCode == HttpStatusCode.OK, loginBody);
                    // Account/Login returns its token under "Token", not "access_token".
                    Assert.False(string.IsNullOrEmpty((string)JObject.Parse(loginBody)["Token"]));

                    // Not signed in: 401 before the licence is looked at.
                    Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("api/v1/Database/GetSettingDatabases").Result.StatusCode);

                    // A licensed action, signed in, with no licence installed: 403 and X-License-Invalid.
                    var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/Database/GetSettingDatabases");
                    // The token from the password grant is what makes this request authenticated,
                    // so the refusal below comes from the licence check.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    HttpResponseMessage licensed = client.SendAsync(request).Result;
                    Assert.Equal(HttpStatusCode.Forbidden, licensed.StatusCode);
                    Assert.True(licensed.Headers.TryGetValues("X-License-Invalid", out IEnumerable<string> values));
                    // The header value must be exactly one entry equal to "true", in any case.
                    Assert.Equal("true", values.Single(), ignoreCase: true);

                    // The setting keys hold ':' (AppSettingKeys): the path reaches the action, whose licence is refused.
                    request = new HttpRequestMessage(HttpMethod.Get, "api/v1/AppSettings/GetAppSetting/Control:ExpireTime");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    licensed = client.SendAsync(request).Result;
                    // The body is shown on failure because a routing error on the ':' in the path
                    // would also give a non-403 status here.
                    Assert.True(licensed.StatusCode == HttpStatusCode.Forbidden, licensed.Content.ReadAsStringAsync().Result);
                    Assert.True(licensed.Headers.Contains("X-License-Invalid"));
                }
            }
            finally
            {
                // Stops the back end even when an assertion above failed, so the next test starts
                // from a stopped host.
                RunStartScript("stop");
            }
        }

        [Theory]
        [InlineData("mariadb")]
        [InlineData("postgres")]
        public void SecondFactorRemembersTheDeviceByItsCookie(string database)
        {
            RunStartScript(database);
            try
            {
                // What Mfa/EnableMfa (licensed) does for a user with no device, and the e-mail the installer sets.
                string name = database == "postgres" ? "PostgreSQLEQQueryEntities" : "MySQLEQQueryEntities";
                // The connection string is read from the back end's own Web.config by the entry
                // name that matches the engine, so the test writes to the same database the host
                // uses.
                string connectionString = System.Xml.Linq.XDocument.Load(Path.Combine(RepositoryRoot(), "002_WelveRio", "Web.config"))
                    .Descendants("add").Single(a => (string)a.Attribute("name") == name).Attribute("connectionString").Value;
                // Both providers are handled through DbConnection and DbCommand, so one parameter
                // setup serves both engines.
                using (System.Data.Common.DbConnection connection = database == "postgres"
                    ? (System.Data.Common.DbConnection)new Npgsql.NpgsqlConnection(connectionString)
                    : new MySql.Data.MySqlClient.MySqlConnection(connectionString))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    // The two schemas differ in table name and quoting: PostgreSQL uses the quoted
                    // singular table, MySQL the unquoted plural one.
                    command.CommandText = database == "postgres"
                        ? "UPDATE \"tQQAspNetUser\" SET \"Email\" = @email, \"TwoFactorEnabled\" = TRUE WHERE \"UserName\" = 'admin'"
                        : "UPDATE tQQAspNetUsers SET Email = @email, TwoFactorEnabled = TRUE WHERE UserName = 'admin'";
                    var email = command.CreateParameter();
                    email.ParameterName = "@email";
                    email.Value = "admin@pelrimex.test";
                    command.Parameters.Add(email);
                    // Exactly one row must change; anything else means the seeded administrator is
                    // missing or duplicated.
                    Assert.Equal(1, command.ExecuteNonQuery());
                }

                // The listener receives the mail the back end sends, and its Code() value is
                // posted as the one-time code below.
                using (var mail = new LoginPasswordJobTests.MailListener())
                using (var client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(2) })
                {
                    Func<string, HttpResponseMessage> login = cookie =>
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/Account/Login")
                        {
                            Content = new StringContent("{\"UserName\":\"admin\",\"Password\":\"QuickQuery@123\",\"DatabaseId\":1}", System.Text.Encoding.UTF8, "application/json")
                        };
                        // A null cookie sends no Cookie header at all, which is how a device that
                        // was never remembered looks.
                        if (cookie != null) request.Headers.Add("Cookie", cookie);
                        return client.SendAsync(request).Result;
                    };
                    HttpResponseMessage first = login(null);
                    // 202 Accepted means the password was right but a second factor is still
                    // needed, which triggers the code mail.
                    Assert.True(first.StatusCode == HttpStatusCode.Accepted, first.Content.ReadAsStringAsync().Result);

                    HttpResponseMessage verified = client.PostAsync("api/v1/Account/VerifyLoginOtp", new StringContent(
                        "{\"UserEmail\":\"admin@pelrimex.test\",\"Otp\":\"" + mail.Code() + "\",\"RememberDevice\":true}", System.Text.Encoding.UTF8, "application/json")).Result;
                    string verifiedBody = verified.Content.ReadAsStringAsync().Result;
                    Assert.True(verified.StatusCode == HttpStatusCode.OK && (bool)JObject.Parse(verifiedBody)["IsSuccess"], verifiedBody);
                    // The device cookie must be HttpOnly and SameSite=Lax; Single also fails if
                    // the response sets it more than once.
                    string setCookie = verified.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("PELRIMEXVerifiedDevice=", StringComparison.Ordinal));
                    Assert.Contains("; HttpOnly", setCookie);
                    Assert.Contains("; SameSite=Lax", setCookie);

                    // The remembered device signs in with no second factor; without the cookie it is asked again.
                    HttpResponseMessage remembered = login(setCookie.Split(';')[0]);
                    string rememberedBody = remembered.Content.ReadAsStringAsync().Result;
                    Assert.True(remembered.StatusCode == HttpStatusCode.OK, rememberedBody);
                    Assert.False(string.IsNullOrEmpty((string)JObject.Parse(rememberedBody)["Token"]));
                    // A login without the cookie is again asked for a second factor, so the skip
                    // depends on the cookie rather than on the account.
                    Assert.Equal(HttpStatusCode.Accepted, login(null).StatusCode);
                }
            }
            finally
            {
                // Stops the back end whether or not the test passed.
                RunStartScript("stop");
            }
        }
    }
}
