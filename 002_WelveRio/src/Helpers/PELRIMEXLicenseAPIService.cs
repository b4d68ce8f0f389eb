/*
 * Builds an HttpClient for the license API that already carries a bearer token. It decrypts the
 * stored username and password with EncryptionHelper and posts them as JSON to the LoginBasic
 * endpoint through a separate short-lived client. It then sets the returned Token as the
 * Authorization header before handing the client back.
 */
using WelveRio.Properties;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Web;
using Microsoft.AspNet.Identity;
using System.Net;

namespace WelveRio.Helpers
{
    public static class PELRIMEXLicenseAPIService
    {
        public static async Task<HttpClient>GetAuthenticatedHttpClientForPELRIMEXLicenseAPIService()
        {
            // Set your API base URL (adjust as needed)
            HttpClient client = new HttpClient
            {
                BaseAddress = new Uri($"{Settings.Default.PELRIMEXLicenseAPIUrl}")
            };
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // --- Get API access token ---
            using (HttpClient tokenAccessClient = new HttpClient())
            {
                var data = new
                {
                    username = EncryptionHelper.Decrypt(Settings.Default.PELRIMEXLicenseCredUserName),
                    password = EncryptionHelper.Decrypt(Settings.Default.PELRIMEXLicenseCredPwd)
                };
                string json = JsonConvert.SerializeObject(data);
                var contentLogin = new StringContent(json, Encoding.UTF8, "application/json");

                HttpResponseMessage response = await tokenAccessClient.PostAsync($"{Settings.Default.PELRIMEXLicenseAPIUrl}/api/Account/LoginBasic", contentLogin);
                var result = await response.Content.ReadAsAsync<PELRIMEXLicenseAPIRequestTokenAccessResponse>().ConfigureAwait(false);
                // The token sits in the returned client's default headers, so every later request
                // through that client sends it. The caller owns the returned client.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.Token);

            }

            return client;

        }
    }

    /// <summary>
    /// Only Token is read from the login response JSON; any other fields in the body are ignored
    /// when it is deserialized.
    /// </summary>
    public class PELRIMEXLicenseAPIRequestTokenAccessResponse
    {
        public string Token { get; set; }
    }
}
