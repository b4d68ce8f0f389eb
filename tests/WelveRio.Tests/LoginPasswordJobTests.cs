/*
 * Drives sign-in, token refresh, second factor by mail, password change, account activation and
 * forgotten password or user name through the back end as the host would run them. Each test calls
 * Send, which first runs the shared OWIN pipeline on a fresh OwinContext (token endpoint and
 * bearer middleware) and then hands that context to the fixture's Web API server with the request.
 * Mails the back end sends are caught by the nested MailListener and read back in arrival order
 * with Text or Code. Tests that change the administrator's password or MFA state set it back
 * before they end, because the database and fixture are shared across tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Host.SystemWeb;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Owin;
using Xunit;

namespace WelveRio.Tests
{
    /// <summary>
    /// Sign-in, second factor, own password and forgotten password (jobs B1-B4) on the PostgreSQL
    /// EQQuery of JobFixture. Each request also runs the back end's OWIN Startup (what the OWIN
    /// module runs under the host: the per-request user manager, the token endpoint and the bearer
    /// middleware), so Login issues tokens and a bearer token signs the caller in. The mails go to
    /// the mail settings' 127.0.0.1:25, where the test listens.
    /// </summary>
    [Collection("Databases")]
    public class LoginPasswordJobTests : IClassFixture<JobFixture>, IDisposable
    {
        private const string AdminEmail = "admin@pelrimex.test";
        private const string AdminPassword = "QuickQuery@123";
        /// <summary>
        /// Built once per process and shared by every test instance; the random keys mean tokens
        /// issued here are readable only by this process's pipeline.
        /// </summary>
        private static readonly Lazy<OwinMiddleware> Pipeline = new Lazy<OwinMiddleware>(() =>
        {
            var builder = new AppBuilder();
            // The host's machineKey protection with keys of the process's own (Web.config's AutoGenerate).
            var keys = new byte[2][] { new byte[64], new byte[32] };
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                random.GetBytes(keys[0]);
                random.GetBytes(keys[1]);
            }
            // Must be set before Startup.Configuration runs, since the token endpoint and bearer
            // middleware take their data protection from the builder.
            builder.SetDataProtectionProvider(new MachineKeyDataProtectionProvider(keys[0], keys[1]));
            new Startup().Configuration(builder);
            // PassThroughMiddleware ends the chain, so the pipeline only fills the OWIN context;
            // Send then passes that context to Web API with the request.
            return builder.Build(new PassThroughMiddleware());
        });

        private readonly JobFixture fixture;
        /// <summary>
        /// A new listener per test instance binds port 25 again; Dispose stops it so the next
        /// instance can bind.
        /// </summary>
        private readonly MailListener mail = new MailListener();

        public LoginPasswordJobTests(JobFixture fixture)
        {
            // Runs for every test; the UPDATE sets the same address each time, so repeating it
            // changes nothing.
            this.fixture = fixture;
            // The installer gives the administrator the e-mail address it is asked for.
            Sql("UPDATE \"tQQAspNetUser\" SET \"Email\" = @email WHERE \"Id\" = @id", AdminEmail, JobFixture.AdministratorId);
        }

        public void Dispose()
        {
            mail.Dispose();
        }

        [Fact]
        public void Login_token_is_refreshed_with_the_bearer_token()
        {
            string token = LoginToken("admin", AdminPassword);

            // No body, only the bearer token: Login then answers for the signed-in caller with a
            // new token instead of checking a password.
            HttpResponseMessage refreshed = Send(HttpMethod.Post, "api/v1/Account/Login", bearer: token);
            string body = refreshed.Content.ReadAsStringAsync().Result;
            Assert.True(refreshed.StatusCode == HttpStatusCode.OK, body);
            string newToken = (string)JObject.Parse(body)["Token"];
            Assert.False(string.IsNullOrEmpty(newToken));
            // The refreshed token must itself be accepted, not just be non-empty.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/v1/Account/Login", bearer: newToken).StatusCode);

            // A token that is not the back end's signs nobody in.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "api/v1/Account/Login", bearer: newToken + "x").StatusCode);
        }

        [Fact]
        public void Login_refuses_a_wrong_password_and_an_inactive_user()
        {
            HttpResponseMessage wrong = Send(HttpMethod.Post, "api/v1/Account/Login", new { UserName = "admin", Password = "QuickQuery@124", DatabaseId = 1 });
            string wrongBody = wrong.Content.ReadAsStringAsync().Result;
            // A wrong password comes back as NotFound, and the body must carry no Token.
            Assert.True(wrong.StatusCode == HttpStatusCode.NotFound, wrongBody);
            Assert.Null(JObject.Parse(wrongBody)["Token"]);

            // A security user is created inactive (LockoutEnabled) until an administrator activates it.
            fixture.SendOk(HttpMethod.Post, "api/v1/Account/CreateSecurityUser", new
            {
                UserId = "22222222-2222-2222-2222-222222222222", UserName = "inactive", Email = "inactive@pelrimex.test",
                Password = "Inactive#123", IdentityProvider = "Local", RoleId = "3", UseQQ = 1
            });
            HttpResponseMessage inactive = Send(HttpMethod.Post, "api/v1/Account/Login", new { UserName = "inactive", Password = "Inactive#123", DatabaseId = 1 });
            // Only non-OK is checked, so any refusal status passes as long as no token is issued.
            Assert.NotEqual(HttpStatusCode.OK, inactive.StatusCode);
            Assert.Null(JObject.Parse(inactive.Content.ReadAsStringAsync().Result)["Token"]);
        }

        [Fact]
        public void Second_factor_mailed_at_login_is_verified_once()
        {
            // Enables MFA for the fixture's caller, the administrator; the finally block disables
            // it again so later logins in other tests are not stopped at the second factor.
            fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/EnableMfa");
            try
            {
                HttpResponseMessage login = Send(HttpMethod.Post, "api/v1/Account/Login", new { UserName = "admin", Password = AdminPassword, DatabaseId = 1 });
                string body = login.Content.ReadAsStringAsync().Result;
                // With MFA on, a correct password gives Accepted and MfaRequired instead of a
                // token.
                Assert.True(login.StatusCode == HttpStatusCode.Accepted, body);
                Assert.True((bool)JObject.Parse(body)["MfaRequired"]);
                Assert.Null(JObject.Parse(body)["Token"]);
                // Waits up to about ten seconds for the mailed code.
                string code = mail.Code();

                // Picks a six-digit value that cannot equal the mailed code: "111111" if the code
                // is "000000", else "000000".
                Assert.False(VerifyLoginOtp(code == "000000" ? "111111" : "000000"));
                Assert.True(VerifyLoginOtp(code));
                // The same code a second time is refused, so a code is spent on its first success.
                Assert.False(VerifyLoginOtp(code));

                // With no authenticator registered, a TOTP code is refused.
                Assert.False((bool)Ok(Send(HttpMethod.Post, "api/v1/Account/VerifyLoginTotp", new { UserEmail = AdminEmail, Otp = code }))["IsSuccess"]);
            }
            finally
            {
                fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/DisableMfa");
            }
        }

        [Fact]
        public void Password_changed_under_the_users_rules()
        {
            // Token for the administrator; the rule-breaking attempts below must fail without
            // spending it.
            string token = LoginToken("admin", AdminPassword);
            // The administrator's rule asks for 8 characters.
            HttpResponseMessage shortPassword = Send(HttpMethod.Post, "api/v1/Account/ChangePassword",
                new { OldPassword = AdminPassword, NewPassword = "Ab#4567", ConfirmPassword = "Ab#4567" }, bearer: token);
            Assert.Equal(HttpStatusCode.BadRequest, shortPassword.StatusCode);
            HttpResponseMessage wrongOld = Send(HttpMethod.Post, "api/v1/Account/ChangePassword",
                new { OldPassword = "QuickQuery@124", NewPassword = "Changed#1234", ConfirmPassword = "Changed#1234" }, bearer: token);
            // A wrong old password is refused with the same status as a rule violation.
            Assert.Equal(HttpStatusCode.BadRequest, wrongOld.StatusCode);

            Ok(Send(HttpMethod.Post, "api/v1/Account/ChangePassword",
                new { OldPassword = AdminPassword, NewPassword = "Changed#1234", ConfirmPassword = "Changed#1234" }, bearer: token));
            // Sets the original password back, signing in with the new one, so other tests can
            // still log in as the administrator.
            Ok(Send(HttpMethod.Post, "api/v1/Account/ChangePassword",
                new { OldPassword = "Changed#1234", NewPassword = AdminPassword, ConfirmPassword = AdminPassword }, bearer: LoginToken("admin", "Changed#1234")));
        }

        [Fact]
        public void Account_activated_from_the_invitation_link_once()
        {
            // A fixed id distinct from the one used in the inactive-login test, so both users can
            // exist in the shared database.
            const string userId = "33333333-3333-3333-3333-333333333333";
            fixture.SendOk(HttpMethod.Post, "api/v1/Account/CreateSecurityUser", new
            {
                UserId = userId, UserName = "invited", Email = "invited@pelrimex.test", Password = "Invited#123",
                IdentityProvider = "Local", RoleId = "3", UseQQ = 1
            });
            // What activating the user in the user list does (B5); an invitation goes to active users only.
            Sql("UPDATE \"tQQAspNetUser\" SET \"LockoutEnabled\" = false WHERE \"Id\" = @id", userId);
            // The resend is authorised by the fixture's API key, not a bearer token.
            Ok(Send(HttpMethod.Post, "api/v1/Account/ResendInvitation/" + userId, apiKey: fixture.ApiKey));
            string invitation = mail.Text();
            // Group 1 is the user id and group 2 the token of the set-password link; `&(?:amp;)?`
            // accepts a raw or HTML-escaped ampersand, and the token ends at a quote, apostrophe,
            // '<' or whitespace.
            Match link = Regex.Match(invitation, @"setpassword\?userId=([^&]+)&(?:amp;)?token=([^'""<\s]+)");
            Assert.True(link.Success, invitation);
            // The link carries both values URL-encoded; the API expects them decoded.
            string encryptedId = HttpUtility.UrlDecode(link.Groups[1].Value);
            string resetToken = HttpUtility.UrlDecode(link.Groups[2].Value);

            JToken rules = Ok(Send(HttpMethod.Post, "api/v1/Account/GetPasswordRulesForActivation", new { UserId = encryptedId }));
            // The invited user's rules ask for 6 characters, unlike the administrator's 8 checked
            // in the forgotten-password test.
            Assert.Equal(6, (int)rules["RequiredLength"]);

            // Eight characters meet the length of 6 but the password is still refused by the
            // user's other rules, and the token stays usable.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/v1/Account/ActivateAccount",
                new { UserId = encryptedId, Token = resetToken, NewPassword = "abcdefgh", ConfirmPassword = "abcdefgh" }).StatusCode);
            Assert.True((bool)Ok(Send(HttpMethod.Post, "api/v1/Account/ActivateAccount",
                new { UserId = encryptedId, Token = resetToken, NewPassword = "Activated#1", ConfirmPassword = "Activated#1" }))["IsSuccess"]);
            // Once activated, the user no longer gets an invitation.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Post, "api/v1/Account/ResendInvitation/" + userId, apiKey: fixture.ApiKey).StatusCode);
            // The link's token is spent once the password is set.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/v1/Account/ActivateAccount",
                new { UserId = encryptedId, Token = resetToken, NewPassword = "Activated#2", ConfirmPassword = "Activated#2" }).StatusCode);
        }

        [Fact]
        public void Forgotten_password_and_user_name_by_mailed_code()
        {
            // GetSecurityPasswordByEmail returns the rules of the user the address belongs to; for
            // the administrator RequiredLength is 8.
            Assert.Equal(8, (int)Ok(Send(HttpMethod.Post, "api/v1/Account/GetSecurityPasswordByEmail", new { Email = AdminEmail }))["RequiredLength"]);

            Ok(Send(HttpMethod.Post, "api/v1/Account/SendOTP", new { Email = AdminEmail }));
            string code = mail.Code();
            // VerifyOTP answers with a bare JSON boolean, hence the cast of the whole body.
            Assert.False((bool)Ok(Send(HttpMethod.Post, "api/v1/Account/VerifyOTP", new { Email = AdminEmail, Otp = code == "000000" ? "111111" : "000000" })));
            Assert.True((bool)Ok(Send(HttpMethod.Post, "api/v1/Account/VerifyOTP", new { Email = AdminEmail, Otp = code })));

            // A code past its lifetime (Otp:ExpirationSeconds) is refused.
            Ok(Send(HttpMethod.Post, "api/v1/Account/SendOTP", new { Email = AdminEmail }));
            code = mail.Code();
            // Backdates the code's creation by three hours so it lies beyond its lifetime without
            // waiting.
            Sql("UPDATE \"tQQAspNetUser\" SET \"OTPCreatedDate\" = now() - interval '3 hours' WHERE \"Id\" = @id", JobFixture.AdministratorId);
            Assert.False((bool)Ok(Send(HttpMethod.Post, "api/v1/Account/VerifyOTP", new { Email = AdminEmail, Otp = code })));

            Ok(Send(HttpMethod.Post, "api/v1/Account/SendOTP", new { Email = AdminEmail }));
            // SendOTP is asked for again because the code just refused is not reused; the user
            // name mail follows the code mail, so the next Text reads it.
            Assert.True((bool)Ok(Send(HttpMethod.Post, "api/v1/Account/VerifyOTPForgotUsername", new { Email = AdminEmail, UserName = "admin", Otp = mail.Code() })));
            Assert.Contains("<b>admin</b>", mail.Text());

            // Called with the API key; the password is one short of the 8 characters asked for.
            HttpResponseMessage weak = Send(HttpMethod.Post, "api/v1/Account/ResetPasswordByEmail",
                new { Email = AdminEmail, UserPassword = "Ab#4567", ConfirmUserPassword = "Ab#4567" }, apiKey: fixture.ApiKey);
            Assert.Equal(HttpStatusCode.BadRequest, weak.StatusCode);
            Assert.True((bool)Ok(Send(HttpMethod.Post, "api/v1/Account/ResetPasswordByEmail",
                new { Email = AdminEmail, UserPassword = "Reset#12345", ConfirmUserPassword = "Reset#12345" }, apiKey: fixture.ApiKey)));
            // Sets the original password back with a bearer token from the reset password, so the
            // shared administrator login still works afterwards.
            Assert.True((bool)Ok(Send(HttpMethod.Post, "api/v1/Account/ResetPasswordByEmail",
                new { Email = AdminEmail, UserPassword = AdminPassword, ConfirmUserPassword = AdminPassword }, bearer: LoginToken("admin", "Reset#12345"))));
        }

        private bool VerifyLoginOtp(string code)
        {
            // VerifyLoginOtp answers with an object whose IsSuccess carries the result, unlike
            // VerifyOTP's bare boolean.
            return (bool)Ok(Send(HttpMethod.Post, "api/v1/Account/VerifyLoginOtp", new { UserEmail = AdminEmail, Otp = code }))["IsSuccess"];
        }

        private string LoginToken(string userName, string password)
        {
            JToken login = Ok(Send(HttpMethod.Post, "api/v1/Account/Login", new { UserName = userName, Password = password, DatabaseId = 1 }));
            // Ok has already asserted status 200, so a refused login fails the test here rather
            // than returning null.
            return (string)login["Token"];
        }

        private static JToken Ok(HttpResponseMessage response)
        {
            // Null content reads as null, and both null and empty content are parsed as JSON null
            // below so actions with no body still return a JToken.
            string content = response.Content?.ReadAsStringAsync().Result;
            // The failure message shows URI, numeric status and body, e.g. ".../Login: 404 {...}".
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{response.RequestMessage.RequestUri}: {(int)response.StatusCode} {content}");
            return JToken.Parse(string.IsNullOrEmpty(content) ? "null" : content);
        }

        /// <summary>A request as the host runs it: the OWIN Startup first, then Web API on the same OWIN context.</summary>
        private HttpResponseMessage Send(HttpMethod method, string path, object body = null, string bearer = null, string apiKey = null)
        {
            // Host and path must match the OWIN request below, since the pipeline and Web API see
            // the same request through two objects.
            var request = new HttpRequestMessage(method, "http://127.0.0.1/" + path);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            var owin = new OwinContext();
            var owinRequest = (OwinRequest)owin.Request;
            owinRequest.Method = method.Method;
            owinRequest.Host = "127.0.0.1";
            owinRequest.Path = new PathString("/" + path);
            if (bearer != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                // Set on both objects: the bearer middleware reads the OWIN header, Web API reads
                // the message header.
                owin.Request.Headers.Set("Authorization", "Bearer " + bearer);
            }
            if (apiKey != null)
            {
                request.Headers.Add("X-API-Key", apiKey);
            }
            // SystemWeb's GetOwinContext reads HttpContext.Current, so a fresh HttpContext is
            // installed per request to keep one request's host context out of the next.
            HttpContext.Current = new HttpContext(new HttpRequest("", request.RequestUri.GetLeftPart(UriPartial.Path), ""), new HttpResponse(TextWriter.Null));
            // What the suppression of host authentication gives an anonymous request under the host.
            HttpContext.Current.User = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity());
            IOwinContext hostContext = HttpContext.Current.GetOwinContext();
            // The per-request db context and user manager go into the host context, where the back
            // end's code looks them up.
            hostContext.Set(ApplicationDbContext.Create());
            hostContext.Set(ApplicationUserManager.Create(new IdentityFactoryOptions<ApplicationUserManager>(), hostContext));
            // Blocks until the pipeline finishes, so a valid bearer token has set the user on the
            // OWIN context before Web API runs.
            Pipeline.Value.Invoke(owin).Wait();
            // Web API takes the request's OWIN context from this property, so it sees the user the
            // pipeline signed in.
            request.Properties["MS_OwinContext"] = owin;
            // false keeps the fixture's server alive after the invoker is disposed.
            using (var invoker = new HttpMessageInvoker(fixture.Server, false))
            {
                return invoker.SendAsync(request, default).Result;
            }
        }

        private static void Sql(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["PostgreSQLEQQueryEntities"].ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                // Binds values by first appearance of each @name; a repeated name reuses its
                // parameter, e.g. "@email ... @id" takes values[0] for @email and values[1] for
                // @id.
                foreach (Match name in Regex.Matches(sql, @"@\w+"))
                {
                    if (!command.Parameters.Contains(name.Value))
                    {
                        // Parameters.Count is the index of the next unbound name, so values must
                        // follow the order of first appearance.
                        command.Parameters.AddWithValue(name.Value, values[command.Parameters.Count]);
                    }
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>A mail server on the mail settings' 127.0.0.1:25 that keeps the messages it is given.</summary>
        internal sealed class MailListener : IDisposable
        {
            /// <summary>
            /// Loopback port 25 only; the back end's mail settings point there.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
            /// <summary>
            /// Shared between the accept loop and the test thread, so every access locks it.
            /// </summary>
            private readonly Queue<string> messages = new Queue<string>();

            public MailListener()
            {
                // Lets a new listener bind port 25 right after the previous test's listener
                // stopped.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                // The accept loop runs in the background for the listener's lifetime.
                Task.Run(Accept);
            }

            /// <summary>The next message's text (waits for it).</summary>
            public string Text()
            {
                // Polls every 50 ms up to 200 times, about ten seconds, returning messages first
                // in, first out.
                for (int i = 0; i < 200; i++)
                {
                    lock (messages)
                    {
                        if (messages.Count > 0) return messages.Dequeue();
                    }
                    Thread.Sleep(50);
                }
                throw new TimeoutException("No mail came.");
            }

            /// <summary>The verification code of the next message.</summary>
            public string Code()
            {
                string text = Text();
                // Takes the first six-digit code after "code is: <b>"; a mail without one fails
                // the test and shows its text.
                Match code = Regex.Match(text, @"code is: <b>(\d{6})</b>");
                Assert.True(code.Success, text);
                return code.Groups[1].Value;
            }

            private async Task Accept()
            {
                // Serves one connection at a time; a second sender waits until the first quits.
                while (true)
                {
                    TcpClient client;
                    // Accepting throws once Dispose stops the listener, which ends the loop.
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    using (client)
                    using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                    using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                    {
                        // The 220 greeting has to come first; the client waits for it before its
                        // first command.
                        writer.WriteLine("220 127.0.0.1");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string verb = line.Split(' ')[0].ToUpperInvariant();
                            if (verb == "DATA")
                            {
                                writer.WriteLine("354 go on");
                                var data = new StringBuilder();
                                while ((line = reader.ReadLine()) != null && line != ".") data.Append(line).Append("\r\n");
                                lock (messages) messages.Enqueue(Decode(data.ToString()));
                                writer.WriteLine("250 kept");
                            }
                            else if (verb == "QUIT")
                            {
                                writer.WriteLine("221 bye");
                                break;
                            }
                            else
                            {
                                // Every other command (EHLO, MAIL, RCPT and the like) is simply
                                // accepted, since only the message text matters here.
                                writer.WriteLine("250 ok");
                            }
                        }
                    }
                }
            }

            /// <summary>The body as sent: base64 or quoted-printable undone.</summary>
            private static string Decode(string message)
            {
                // The first blank line separates headers from body.
                int split = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string headers = message.Substring(0, split), body = message.Substring(split + 4);
                // A mention of base64 anywhere in the headers is taken as a base64 body; line
                // breaks are stripped before decoding.
                if (headers.IndexOf("base64", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", "")));
                }
                if (headers.IndexOf("quoted-printable", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Soft line breaks "=\r\n" are removed, then each "=XX" becomes the character
                    // of that hex value, e.g. "=3D" becomes '='.
                    return Regex.Replace(body.Replace("=\r\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                }
                // Bodies in neither encoding come back with their headers, so tests can search the
                // whole message.
                return headers + "\r\n\r\n" + body;
            }

            public void Dispose()
            {
                // Stopping the listener also makes the pending accept throw, ending the background
                // loop.
                listener.Stop();
            }
        }
    }
}
