/*
 * Drives the API key and app settings endpoints over HTTP through the shared JobFixture, which
 * sends each request with a chosen method, path, body and X-API-Key and returns either the
 * response or, through SendOk, its JSON. Keys for other users are made directly through
 * IApiKeyService, since the endpoints act for the caller. The fixture and its database are shared
 * by every test in the class, and the "Databases" collection keeps these tests from running
 * alongside the other database classes, so each test uses its own user ids, display names or
 * setting keys.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using WelveRio.Helpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Services.IServices;
using Xunit;

namespace WelveRio.Tests
{
    /// <summary>
    /// API keys (rotation, the X-API-Key refusals, ownership and the per-user cap) and app settings
    /// (unknown keys, encrypted values withheld), through the back end's pipeline on PostgreSQL.
    /// </summary>
    [Collection("Databases")]
    public class ApiKeySettingsJobTests : IClassFixture<JobFixture>
    {
        private readonly JobFixture fixture;

        public ApiKeySettingsJobTests(JobFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Resolved from the server's Web API dependency resolver, so a test can create keys for
        /// any user id without a request.
        /// </summary>
        private IApiKeyService ApiKeyService =>
            (IApiKeyService)fixture.Server.Configuration.DependencyResolver.GetService(typeof(IApiKeyService));

        /// <summary>
        /// Status of a plain listing request made with the given key; used as a probe of whether
        /// the key is accepted.
        /// </summary>
        private HttpStatusCode StatusWithKey(string apiKey) =>
            fixture.Send(HttpMethod.Get, "apr/a9/XskPcd/PljOghReco", apiKey: apiKey).StatusCode;

        [Fact]
        public void Rotated_key_replaces_the_old_one_which_is_refused()
        {
            // The response carries the full key to send as CompositeKey and the stored record
            // under KeyInfo.
            JToken created = fixture.SendOk(HttpMethod.Post, "apl/i1/TqcIad/GkkphtVlaFqf", new { DisplayName = "rotating" });
            string oldKey = (string)created["CompositeKey"];
            int oldId = (int)created["KeyInfo"]["ApiKeyId"];

            JToken rotated = fixture.SendOk(HttpMethod.Post, "apq/e4/SjoVcr/JjcwejDxeAwc", new { ApiKeyId = oldId });
            string newKey = (string)rotated["CompositeKey"];
            // Rotation keeps the display name of the key it replaces.
            Assert.Equal("rotating", (string)rotated["KeyInfo"]["DisplayName"]);

            Assert.Equal(HttpStatusCode.OK, StatusWithKey(newKey));
            HttpResponseMessage refused = fixture.Send(HttpMethod.Get, "apr/a9/XskPcd/PljOghReco", apiKey: oldKey);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            // A refusal comes with a WWW-Authenticate challenge naming the ApiKey scheme.
            Assert.StartsWith("ApiKey", refused.Headers.WwwAuthenticate.ToString());

            // A revoked (rotated-away) key cannot be rotated again.
            Assert.Equal(HttpStatusCode.BadRequest,
                fixture.Send(HttpMethod.Post, "apq/e4/SjoVcr/JjcwejDxeAwc", new { ApiKeyId = oldId }, fixture.ApiKey).StatusCode);
        }

        [Fact]
        public void Unknown_malformed_and_expired_keys_are_refused()
        {
            // Has the id, dot and secret shape of a real key, as the split on '.' below shows, but
            // matches no stored key; "no-separator" then fails before any lookup can use it.
            string unknown = "0a1b2c3d4e5f." + new string('A', 43);
            Assert.Equal(HttpStatusCode.Unauthorized, StatusWithKey(unknown));
            Assert.Equal(HttpStatusCode.Unauthorized, StatusWithKey("no-separator"));
            // A real key id with a wrong secret.
            string keyId = fixture.ApiKey.Substring(0, fixture.ApiKey.IndexOf('.'));
            // Same length of secret as above, so only the wrong secret makes the difference.
            Assert.Equal(HttpStatusCode.Unauthorized, StatusWithKey(keyId + "." + new string('B', 43)));

            // A key that would already be expired is refused when it is created, with 400 rather
            // than 401.
            Assert.Equal(HttpStatusCode.BadRequest, fixture.Send(HttpMethod.Post, "apl/i1/TqcIad/GkkphtVlaFqf",
                new { DisplayName = "past", ExpiresAt = DateTime.UtcNow.AddMinutes(-1) }, fixture.ApiKey).StatusCode);

            JToken shortLived = fixture.SendOk(HttpMethod.Post, "apl/i1/TqcIad/GkkphtVlaFqf",
                new { DisplayName = "short", ExpiresAt = DateTime.UtcNow.AddSeconds(2) });
            string shortKey = (string)shortLived["CompositeKey"];
            // Waits half a second past the two-second expiry so the key is surely expired on the
            // next request.
            Thread.Sleep(2500);
            Assert.Equal(HttpStatusCode.Unauthorized, StatusWithKey(shortKey));
        }

        [Fact]
        public void Key_of_another_user_is_neither_listed_revoked_nor_rotated()
        {
            const string otherUserId = "22222222-2222-2222-2222-222222222222";
            // Created for a user other than the administrator behind fixture.ApiKey.
            var other = ApiKeyService.CreateKeyAsync(otherUserId, "other's").Result;
            int otherId = other.KeyInfo.ApiKeyId;

            Assert.DoesNotContain("other's", fixture.SendOk(HttpMethod.Get, "apr/a9/XskPcd/PljOghReco").ToString());
            // Revoking another user's key answers 404 while rotating it answers 400; both leave
            // the key in place, as the request below shows.
            Assert.Equal(HttpStatusCode.NotFound,
                fixture.Send(HttpMethod.Post, "aps/c4/JxpKlt/XeoohcDinTyl", new { ApiKeyId = otherId }, fixture.ApiKey).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest,
                fixture.Send(HttpMethod.Post, "apq/e4/SjoVcr/JjcwejDxeAwc", new { ApiKeyId = otherId }, fixture.ApiKey).StatusCode);

            // The other user's key still works and lists only that user's key.
            HttpResponseMessage own = fixture.Send(HttpMethod.Get, "apr/a9/XskPcd/PljOghReco", apiKey: other.CompositeKey);
            Assert.Equal(HttpStatusCode.OK, own.StatusCode);
            // That user owns exactly the one key made above.
            Assert.Single(JArray.Parse(own.Content.ReadAsStringAsync().Result));
        }

        [Fact]
        public void Sixth_active_key_of_a_user_is_refused()
        {
            const string userId = "33333333-3333-3333-3333-333333333333";
            // Five keys made directly for one user; the first then signs the sixth request, so the
            // cap is counted against that user.
            string firstKey = Enumerable.Range(1, 5).Select(i => ApiKeyService.CreateKeyAsync(userId, "key " + i).Result.CompositeKey).ToList()[0];

            HttpResponseMessage sixth = fixture.Send(HttpMethod.Post, "apl/i1/TqcIad/GkkphtVlaFqf", new { DisplayName = "key 6" }, firstKey);
            Assert.Equal(HttpStatusCode.BadRequest, sixth.StatusCode);
            // The refusal states the limit in its body.
            Assert.Contains("5 active API keys", sixth.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void New_setting_is_created_by_update_and_an_unknown_key_is_not_found()
        {
            // Updating a key that does not exist creates it.
            fixture.SendOk(HttpMethod.Put, "api/v1/AppSettings/UpdateAppSetting", new { SettingKey = "Tests:NewSetting", SettingValue = "on" });
            JToken setting = fixture.SendOk(HttpMethod.Get, "api/v1/AppSettings/GetAppSetting/Tests:NewSetting");
            Assert.Equal("on", (string)setting["SettingValue"]);
            // ModifiedBy records the user behind the fixture's key.
            Assert.Equal(JobFixture.AdministratorId, (string)setting["ModifiedBy"]);

            Assert.Equal(HttpStatusCode.NotFound,
                fixture.Send(HttpMethod.Get, "api/v1/AppSettings/GetAppSetting/Tests:Missing", apiKey: fixture.ApiKey).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest,
                fixture.Send(HttpMethod.Put, "api/v1/AppSettings/UpdateAppSetting", new { SettingValue = "x" }, fixture.ApiKey).StatusCode);
        }

        [Fact]
        public void Encrypted_setting_is_listed_without_its_value()
        {
            // Written straight through Entity Framework, so the value never passes through the
            // API's own handling.
            using (PostgreSQLEQQueryEntities context = new PostgreSQLEQQDbContext().Create())
            {
                context.tQQAppSettings.Add(new tQQAppSetting
                {
                    SettingKey = "Tests:Secret", SettingValue = "stored-ciphertext", Category = "Tests", DataType = "string", IsEncrypted = true
                });
                context.SaveChanges();
            }

            // The list leaves the stored value out.
            Assert.DoesNotContain("stored-ciphertext", fixture.SendOk(HttpMethod.Get, "api/v1/AppSettings/GetAppSettings").ToString());
            JToken setting = fixture.SendOk(HttpMethod.Get, "api/v1/AppSettings/GetAppSetting/Tests:Secret");
            Assert.True((bool)setting["IsEncrypted"]);
            // The single read keeps the IsEncrypted flag but returns SettingValue as JSON null.
            Assert.Equal(JTokenType.Null, setting["SettingValue"].Type);
        }
    }
}
