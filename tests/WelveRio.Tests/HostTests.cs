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
        private const string BaseUrl = "http://127.0.0.1:8081/";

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
            var info = new ProcessStartInfo("sh", $"\"{Path.Combine(RepositoryRoot(), "scripts", "start-backend.sh")}\" {argument}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The schema anew from the install scripts, whatever an earlier run left.
            info.EnvironmentVariables["PELRIMEX_NEW_SCHEMA"] = "1";
            using (var process = Process.Start(info))
            {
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
            RunStartScript(database);
            try
            {
                using (var client = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(2) })
                {
                    // The login screen's database list: anonymous, no licence needed, the rows of tQQDatabase.
                    HttpResponseMessage databases = client.GetAsync("api/v1/Database/GetDatabases").Result;
                    string databasesBody = databases.Content.ReadAsStringAsync().Result;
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
                    string accessToken = (string)JObject.Parse(tokenBody)["access_token"];
                    Assert.False(string.IsNullOrEmpty(accessToken));

                    // A wrong password gets no token.
                    HttpResponseMessage refused = client.PostAsync("Token", new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "grant_type", "password" },
                        { "username", "admin" },
                        { "password", "not-the-password" }
                    })).Result;
                    Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

                    // The sign-in of the login screen (Account/Login) issues a token too.
                    HttpResponseMessage login = client.PostAsync("api/v1/Account/Login", new StringContent(
                        "{\"UserName\":\"admin\",\"Password\":\"QuickQuery@123\",\"DatabaseId\":1}", System.Text.Encoding.UTF8, "application/json")).Result;
                    string loginBody = login.Content.ReadAsStringAsync().Result;
                    Assert.True(login.StatusCode == HttpStatusCode.OK, loginBody);
                    Assert.False(string.IsNullOrEmpty((string)JObject.Parse(loginBody)["Token"]));

                    // Not signed in: 401 before the licence is looked at.
                    Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("api/v1/Database/GetSettingDatabases").Result.StatusCode);

                    // A licensed action, signed in, with no licence installed: 403 and X-License-Invalid.
                    var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/Database/GetSettingDatabases");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    HttpResponseMessage licensed = client.SendAsync(request).Result;
                    Assert.Equal(HttpStatusCode.Forbidden, licensed.StatusCode);
                    Assert.True(licensed.Headers.TryGetValues("X-License-Invalid", out IEnumerable<string> values));
                    Assert.Equal("true", values.Single(), ignoreCase: true);
                }
            }
            finally
            {
                RunStartScript("stop");
            }
        }
    }
}
