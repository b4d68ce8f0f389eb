/*
 * Exercises MFA authenticator devices, setting controls, role checks, the error log and Quartz
 * jobs through the fixture's Web API server on PostgreSQL. Requests go out as the administrator by
 * the fixture's API key; Post leaves the status unchecked for tests that expect a refusal, while
 * fixture.SendOk asserts success. Background work is observed by polling the database or services
 * with WaitFor until a condition holds, and RunScheduled first fires a named job on the default
 * Quartz scheduler. Tests restore the shared state they change, such as MFA being disabled at the
 * end.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using OtpNet;
using Quartz;
using Quartz.Impl;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Services.IServices;
using Xunit;

namespace WelveRio.Tests
{
    /// <summary>
    /// MFA devices, setting controls, error logging and the scheduled work started with the back end,
    /// through the back end's pipeline on PostgreSQL.
    /// </summary>
    [Collection("Databases")]
    public class MfaControlErrorJobTests : IClassFixture<JobFixture>
    {
        private readonly JobFixture fixture;

        public MfaControlErrorJobTests(JobFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Unlike SendOk it does not assert the status, so tests can check error responses.
        /// </summary>
        private HttpResponseMessage Post(string path, object body = null) => fixture.Send(HttpMethod.Post, path, body, fixture.ApiKey);

        private static string Content(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        /// <summary>Runs a job of the scheduler the back end started, now, and waits until done holds.</summary>
        private static void RunScheduled(string jobName, Func<bool> done)
        {
            // Fires the job at once by name in the default group instead of waiting for its
            // trigger; the job then runs on the scheduler's own threads.
            StdSchedulerFactory.GetDefaultScheduler().Result.TriggerJob(new JobKey(jobName)).Wait();
            WaitFor(done);
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls every 300 ms, up to 100 times or about 30 seconds, then asserts the condition
            // one last time.
            for (int i = 0; i < 100 && !done(); i++)
            {
                Thread.Sleep(300);
            }
            Assert.True(done());
        }

        [Fact]
        public void Authenticator_enrolled_with_its_TOTP_code_after_a_wrong_code_is_refused()
        {
            // A setup left unfinished stays pending beside the device enrolled after it.
            string abandoned = (string)fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/SetupAuthenticator")["DeviceId"];
            JToken setup = fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/SetupAuthenticator");
            string deviceId = (string)setup["DeviceId"], secret = (string)setup["SecretKey"];
            Assert.StartsWith("data:image/png;base64,iVBOR", (string)setup["QrCodeDataUri"]);
            // Resuming a pending device gives back the same secret as its setup.
            Assert.Equal(secret, (string)fixture.SendOk(HttpMethod.Get, "api/v1/Mfa/ResumePendingDevice/" + deviceId)["SecretKey"]);

            // The current TOTP code from the Base32 secret, with Otp.NET's defaults for step and
            // digits.
            string code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();
            // Shifts the code by half the range so it always differs, kept six digits, e.g. 123456
            // gives 623456 and 654321 gives 154321.
            string wrong = ((int.Parse(code) + 500000) % 1000000).ToString("D6");
            HttpResponseMessage refused = Post("api/v1/Mfa/VerifyAuthenticator", new { Code = wrong, DeviceId = deviceId });
            // A wrong code answers NotFound and leaves the authenticator unverified.
            Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
            Assert.Contains("Invalid verification code", Content(refused));
            Assert.False((bool)fixture.SendOk(HttpMethod.Get, "api/v1/Mfa/Status")["IsAuthenticatorVerified"]);

            Assert.True((bool)fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/VerifyAuthenticator", new { Code = code, DeviceId = deviceId })["IsSuccess"]);
            JToken status = fixture.SendOk(HttpMethod.Get, "api/v1/Mfa/Status");
            Assert.True((bool)status["IsMfaEnabled"] && (bool)status["IsAuthenticatorVerified"]);
            // Removing the abandoned setup leaves only the verified device, which Single below
            // relies on.
            fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/RemoveDevice/" + abandoned);
            // A verified device is no longer pending.
            Assert.Equal(HttpStatusCode.NotFound, fixture.Send(HttpMethod.Get, "api/v1/Mfa/ResumePendingDevice/" + deviceId, apiKey: fixture.ApiKey).StatusCode);

            fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/UpdateDevice/" + deviceId, new { DeviceName = "Phone" });
            JToken device = fixture.SendOk(HttpMethod.Get, "api/v1/Mfa/Devices")["Devices"].Single();
            Assert.Equal("Phone", (string)device["DeviceName"]);
            // The only verified device is the primary one.
            Assert.True((bool)device["IsPrimary"]);

            // Disabling deactivates the devices, enabling brings the verified ones back.
            fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/DisableMfa");
            Assert.False((bool)fixture.SendOk(HttpMethod.Get, "api/v1/Mfa/Status")["IsMfaEnabled"]);
            // Disabled devices are not listed.
            Assert.Empty(fixture.SendOk(HttpMethod.Get, "api/v1/Mfa/Devices")["Devices"]);
            fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/EnableMfa");
            Assert.Single(fixture.SendOk(HttpMethod.Get, "api/v1/Mfa/Devices")["Devices"]);

            fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/RemoveDevice/" + deviceId);
            Assert.Empty(fixture.SendOk(HttpMethod.Get, "api/v1/Mfa/Devices")["Devices"]);
            fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/DisableMfa");
            // Ends with MFA disabled and no devices, as other tests expect.
            Assert.NotNull(fixture.SendOk(HttpMethod.Post, "api/v1/Mfa/CleanupExpiredRecords")["CleanupTime"]);
        }

        [Fact]
        public void Setting_control_created_read_updated_and_deleted()
        {
            // An empty body is enough to create a control; only its Id is used.
            int id = (int)fixture.SendOk(HttpMethod.Post, "api/v1/SettingControl/CreateSettingControl", new { })["Id"];
            Assert.False((bool)fixture.SendOk(HttpMethod.Get, "api/v1/SettingControl/GetSettingControl/" + id)["IsDefault"]);

            fixture.SendOk(HttpMethod.Put, "api/v1/SettingControl/UpdateSettingControl", new
            {
                ControlId = id, SourceDatabase = "PELRIMEXDemo", ParameterListTypeLimit = 25, SQLServerUser = "-", SQLServerPassword = "-"
            });
            JToken control = fixture.SendOk(HttpMethod.Get, "api/v1/SettingControl/GetSettingControl/" + id);
            Assert.Equal(25, (int)control["ParameterListTypeLimit"]);
            // ChangedBy is the user of the API key, the administrator.
            Assert.Equal(JobFixture.AdministratorId, (string)control["ChangedBy"]);

            fixture.SendOk(HttpMethod.Delete, "api/v1/SettingControl/DeleteSettingControl/" + id);
            HttpResponseMessage gone = fixture.Send(HttpMethod.Get, "api/v1/SettingControl/GetSettingControl/" + id, apiKey: fixture.ApiKey);
            Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
            Assert.Contains("Setting control is not found", Content(gone));
        }

        [Fact]
        public void Setting_controls_refused_without_the_settings_admin_role()
        {
            const string userId = "22222222-2222-2222-2222-222222222222";
            fixture.SendOk(HttpMethod.Post, "api/v1/Account/CreateSecurityUser", new
            {
                UserId = userId, UserName = "reader", Email = "reader@localhost", Password = "Reader#123",
                IdentityProvider = "Local", RoleId = "3", UseQQ = 1
            });
            var apiKeys = (IApiKeyService)fixture.Server.Configuration.DependencyResolver.GetService(typeof(IApiKeyService));
            // A key for the new user, so requests below run as that user rather than the
            // administrator.
            string readerKey = apiKeys.CreateKeyAsync(userId, "reader").Result.CompositeKey;

            // Refused while not activated (locked out), then for want of the Settings Admin role.
            HttpResponseMessage refused = fixture.Send(HttpMethod.Get, "api/v1/SettingControl/GetSettingControls", apiKey: readerKey);
            // The first refusal is for the inactive user, before any role check.
            Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
            Assert.Contains("User Id is not found or inactive", Content(refused));
            using (var context = new PostgreSQLEQQueryEntities())
            {
                // Clearing LockoutEnabled activates the user, so the next refusal comes from the
                // role check.
                context.tQQAspNetUsers.Find(userId).LockoutEnabled = false;
                context.SaveChanges();
            }
            refused = fixture.Send(HttpMethod.Get, "api/v1/SettingControl/GetSettingControls", apiKey: readerKey);
            Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
            Assert.Contains("Requires role level", Content(refused));
        }

        [Fact]
        public void Unhandled_exception_of_an_action_is_logged_in_tQQErrorLog()
        {
            // RevokeApiKey without a body reads the missing model's key.
            Assert.Equal(HttpStatusCode.InternalServerError, Post("aps/c4/JxpKlt/XeoohcDinTyl").StatusCode);

            using (var context = new PostgreSQLEQQueryEntities())
            {
                // Single requires exactly one logged NullReferenceException in the shared
                // database.
                var logged = context.Set<Models.ModelContexts.SQLServerContext.tQQErrorLog>().Single(e => e.Type == "System.NullReferenceException");
                Assert.Equal(500, logged.StatusCode);
                Assert.Contains("RevokeApiKey", logged.AllXml);
            }
        }

        [Fact]
        public void Scheduler_processes_a_queued_background_job()
        {
            var jobs = (IBackgroundJobService)fixture.Server.Configuration.DependencyResolver.GetService(typeof(IBackgroundJobService));
            // The query name does not exist, so the export is expected to fail.
            long jobId = jobs.CreateJob(new CreateBackgroundJobBindingModel
            {
                DatabaseId = 1, JobType = "EXPORT", ObjectId = 1, ObjectName = "missing", CommandName = "fQQMissingQuery", FileType = "CSV",
                PELRIMEXParameters = new System.Collections.Generic.List<PELRIMEXParameter>()
            }, JobFixture.AdministratorId).BackgroundJobId;

            // Picked up by the scheduler's every-5-seconds run: the export of a query that does not exist fails with its reason.
            WaitFor(() => jobs.GetJob(jobId, JobFixture.AdministratorId).Status == "Failed");
            // A failed job keeps the reason in ErrorMessage.
            Assert.NotEmpty(jobs.GetJob(jobId, JobFixture.AdministratorId).ErrorMessage);
        }

        [Fact]
        public void Scheduled_cleanups_remove_expired_jobs_old_audit_rows_and_expired_mfa_sessions()
        {
            // GetTempFileName creates the file, so its deletion by the cleanup can be checked.
            string file = Path.GetTempFileName();
            using (var context = new PostgreSQLEQQueryEntities())
            {
                DateTime now = DateTime.UtcNow;
                // Expired a day ago, so the cleanup job removes both the row and its file.
                context.tQQBackgroundJobs.Add(new tQQBackgroundJob
                {
                    UserId = JobFixture.AdministratorId, DatabaseId = 1, JobType = "EXPORT", Status = "Completed", FilePath = file,
                    CreatedDate = now.AddDays(-2), ExpiresDate = now.AddDays(-1)
                });
                // The entity leaves Timestamp to the database.
                context.Database.ExecuteSqlCommand("INSERT INTO public.\"tQQAuditLog\" (\"Action\", \"EntityType\", \"Timestamp\") VALUES ('old', 'Test', @p0), ('recent', 'Test', @p1)",
                    now.AddDays(-200), now.AddDays(-1));
                // One session expired five minutes ago ("session-5"), one still valid for five
                // minutes ("session5").
                foreach (int minutes in new[] { -5, 5 })
                {
                    context.tQQMfaSessions.Add(new tQQMfaSession
                    {
                        UserId = JobFixture.AdministratorId, SessionToken = "session" + minutes, ChallengeType = "TOTP", ExpiresAt = now.AddMinutes(minutes)
                    });
                }
                context.SaveChanges();
            }

            // Opens a new context for each check so every poll reads the database afresh.
            Func<Func<PostgreSQLEQQueryEntities, bool>, bool> query = q => { using (var c = new PostgreSQLEQQueryEntities()) return q(c); };
            RunScheduled("CleanupExpiredBackgroundJobsJob", () => !query(c => c.tQQBackgroundJobs.Any(j => j.FilePath == file)));
            Assert.False(File.Exists(file));

            // AuditRetentionDays is 90.
            RunScheduled("AuditCleanupJob", () => !query(c => c.tQQAuditLogs.Any(a => a.Action == "old")));
            Assert.True(query(c => c.tQQAuditLogs.Any(a => a.Action == "recent")));

            // Only the expired session goes; the live one must remain.
            RunScheduled("MfaCleanupJob", () => !query(c => c.tQQMfaSessions.Any(s => s.SessionToken == "session-5")));
            Assert.True(query(c => c.tQQMfaSessions.Any(s => s.SessionToken == "session5")));
        }
    }
}
