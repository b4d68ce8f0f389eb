/*
 * Runs the product's LicenseValidationFilter directly on action contexts built for two of the back
 * end's controllers, and resolves types from the Unity container of the shared job fixture's
 * server for PostgreSQL and MySQL. The filter test expects a refusal with no licence file, then a
 * refusal for a written licence whose signature does not verify, and a pass for an anonymous
 * action, and it removes what it wrote. The container test pauses the scheduler and waits for
 * running jobs before switching the global database system, then restores both in finally. It
 * collects every resolution failure and reports them all in one assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;
using Quartz;
using Quartz.Impl;
using Unity;
using WelveRio.App_Start;
using WelveRio.Controllers;
using WelveRio.Filters;
using WelveRio.Helpers;
using Xunit;

namespace WelveRio.Tests
{
    /// <summary>
    /// The licence filter the product registers, run on actions of the back end's own controllers
    /// (the job fixture leaves it out of its configuration), and the container WebApiConfig.Register
    /// builds. No licence passes: the product's public key is empty, and none is made here.
    /// </summary>
    [Collection("Databases")]
    public class LicenceAndContainerTests : IClassFixture<JobFixture>
    {
        /// <summary>
        /// The shared fixture supplies the configured server whose configuration and container both
        /// tests use.
        /// </summary>
        private readonly JobFixture fixture;

        public LicenceAndContainerTests(JobFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Builds the minimum context the filter needs: a controller descriptor, a GET request
        /// bound to the server's configuration, and a reflected descriptor for the named action. It
        /// calls only OnActionExecuting, so the returned context's Response is null when the filter
        /// lets the action through.
        /// </summary>
        private HttpActionContext RunFilter(Type controller, string action)
        {
            HttpConfiguration config = fixture.Server.Configuration;
            // The controller name is the type name without "Controller", e.g. ApiKeyController
            // becomes "ApiKey".
            var controllerDescriptor = new HttpControllerDescriptor(config, controller.Name.Replace("Controller", ""), controller);
            var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/");
            request.SetConfiguration(config);
            var context = new HttpActionContext(
                new HttpControllerContext(config, new HttpRouteData(new HttpRoute()), request) { ControllerDescriptor = controllerDescriptor },
                new ReflectedHttpActionDescriptor(controllerDescriptor, controller.GetMethod(action)));
            new LicenseValidationFilter().OnActionExecuting(context);
            return context;
        }

        /// <summary>
        /// A refusal must be a 403 response carrying a single X-License-Invalid header of "true"
        /// and a body that contains the given message.
        /// </summary>
        private static void AssertRefused(HttpActionContext context, string message)
        {
            Assert.NotNull(context.Response);
            Assert.Equal(HttpStatusCode.Forbidden, context.Response.StatusCode);
            Assert.Equal("true", context.Response.Headers.GetValues("X-License-Invalid").Single());
            Assert.Contains(message, context.Response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Licensed_action_is_refused_without_a_licence_and_with_a_made_up_one_while_anonymous_passes()
        {
            // This is the folder and file the filter reads, as the changed refusal message after
            // the file is written shows.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License");
            string file = Path.Combine(folder, "License.lic");
            bool folderExisted = Directory.Exists(folder);
            // No licence may exist beforehand, or the first refusal would not test the
            // missing-file case.
            Assert.False(File.Exists(file));
            try
            {
                AssertRefused(RunFilter(typeof(ApiKeyController), "GetApiKeys"), "License is not found.");

                Directory.CreateDirectory(folder);
                // The file is well formed and expires a year ahead, so the signature is the only
                // thing left to fail.
                File.WriteAllText(file, "<License><Id>" + Guid.NewGuid() + "</Id><Type>Standard</Type>" +
                    "<Expiration>" + DateTime.UtcNow.AddYears(1).ToString("r") + "</Expiration>" +
                    "<LicenseAttributes><Attribute name=\"mac\">00:11:22:33:44:55</Attribute></LicenseAttributes>" +
                    "<Signature>" + Convert.ToBase64String(new byte[64]) + "</Signature></License>");
                AssertRefused(RunFilter(typeof(ApiKeyController), "GetApiKeys"), "The license signature is not valid.");

                // An action that needs no licence gets no response from the filter and would run.
                Assert.Null(RunFilter(typeof(McpController), "DownloadExtension").Response);
            }
            finally
            {
                // Deletes the written file, and the folder only if the test created it.
                File.Delete(file);
                if (!folderExisted && Directory.Exists(folder)) Directory.Delete(folder);
            }
        }

        [Theory]
        [InlineData(Constants.DBSystemName.PostgreSQL)]
        [InlineData(Constants.DBSystemName.MySQL)]
        public void Container_resolves_every_controller_and_registered_type(Constants.DBSystemName system)
        {
            // The container is taken from the resolver's private "container" field, since the
            // resolver does not expose it.
            var container = (IUnityContainer)typeof(UnityHelper.UnityResolver)
                .GetField("container", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(fixture.Server.Configuration.DependencyResolver);
            // As MariaDbFixture: no scheduled job runs while the system database is switched.
            IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().Result;
            scheduler.PauseAll().Wait();
            // The global database system is saved so finally can restore it for the tests that
            // follow.
            Constants.DBSystemName previous = ConnectionSQLModel.DBSystem;
            var failures = new List<string>();
            try
            {
                while (scheduler.GetCurrentlyExecutingJobs().Result.Count > 0) Thread.Sleep(100);
                ConnectionSQLModel.DBSystem = system;
                // Resolving in a child container keeps the objects built here out of the fixture's
                // container, and they go away when the scope is disposed.
                using (IUnityContainer scope = container.CreateChildContainer())
                {
                    // Every concrete ApiController in the back end's assembly must resolve,
                    // whether or not it is registered.
                    var controllers = typeof(WebApiConfig).Assembly.GetTypes().Where(t => typeof(ApiController).IsAssignableFrom(t) && !t.IsAbstract);
                    // Open generic registrations are skipped because they cannot be resolved
                    // without type arguments.
                    var registered = container.Registrations.Where(r => !r.RegisteredType.IsGenericTypeDefinition).Select(r => (r.RegisteredType, r.Name));
                    // Controllers are resolved without a name, and registrations with the name
                    // they were registered under.
                    foreach (var (type, name) in controllers.Select(t => (t, (string)null)).Concat(registered))
                    {
                        try
                        {
                            Assert.NotNull(scope.Resolve(type, name));
                        }
                        catch (Exception ex)
                        {
                            // Failures are recorded instead of thrown so one run lists every type
                            // that fails to resolve.
                            failures.Add(type.FullName + ": " + ex.GetBaseException().Message);
                        }
                    }
                }
            }
            finally
            {
                ConnectionSQLModel.DBSystem = previous;
                scheduler.ResumeAll().Wait();
            }
            // All failures are reported in one message, one type per line.
            Assert.True(failures.Count == 0, string.Join("\n", failures));
        }
    }
}
