/*
 * Audits denied requests at two points. ForbiddenAuditHandler, a message handler, lets the rest of
 * the pipeline produce a response and records a ForbiddenAccess audit entry whenever that response
 * is 403. AuditAuthorizationFilter, an authorization filter, records an Unauthorized entry on a
 * background thread when the request principal is not authenticated, and does not set a response
 * itself. Both collect the user id, client IP, user agent and resource, and log audit-write
 * failures through log4net.
 */
using WelveRio.Helpers;
using WelveRio.Models.IRepository;
using log4net;
using Microsoft.AspNet.Identity;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace WelveRio.Filters
{
    public class ForbiddenAuditHandler : DelegatingHandler
    {
        private readonly IAuditLoggerService _auditService;
        private readonly ILicenseHelperWrapper _licenseHelperWrapper;
        private static readonly ILog _log = LogManager.GetLogger(
            typeof(ForbiddenAuditHandler));

        public ForbiddenAuditHandler(
            IAuditLoggerService auditService,
            ILicenseHelperWrapper licenseHelperWrapper)
        {
            _auditService = auditService;
            _licenseHelperWrapper = licenseHelperWrapper;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The audit check runs after the inner handlers and the controller have finished, so
            // it sees the final status code.
            var response = await base.SendAsync(request, cancellationToken);

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                try
                {
                    // Any exception while collecting these values or writing the entry is caught
                    // and logged, and the response is returned unchanged.
                    var userId = HttpContext.Current?.User?.Identity?.GetUserId();
                    var ip = _licenseHelperWrapper.GetClientIPAddress();
                    var user = HttpContext.Current.Request.UserAgent;
                    var resource = request.RequestUri?.AbsolutePath;

                    await _auditService.LogAsync(userId,
                        Constants.AuditAction.ForbiddenAccess,
                        "Controller", null,
                        new { Attempted = false, UserAgent = user, Resource = resource },
                        ip);
                }
                catch (Exception ex)
                {
                    _log.Error("403 logging failed", ex);
                }
            }

            return response; // always return to caller
        }
    }

    public class AuditAuthorizationFilter : System.Web.Http.Filters.AuthorizationFilterAttribute
    {
        private readonly IAuditLoggerService _auditService;
        private readonly ILicenseHelperWrapper _licenseHelperWrapper;
        private readonly ILog _log;

        public AuditAuthorizationFilter(IAuditLoggerService auditService, ILicenseHelperWrapper licenseHelperWrapper)
        {
            _auditService = auditService;
            _licenseHelperWrapper = licenseHelperWrapper;
            _log = log4net.LogManager.GetLogger(typeof(AuditAuthorizationFilter));
        }

        public override void OnAuthorization(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            // A principal that is missing or not authenticated counts as denied.
            var isAuthenticated = actionContext.RequestContext.Principal?.Identity?.IsAuthenticated == true;

            if (!isAuthenticated) // Access denied
            {
                // All values are read on the request thread before queuing, because
                // HttpContext.Current belongs to the request and is not available on a thread-pool
                // thread.
                var userId = System.Web.HttpContext.Current?.User?.Identity?.GetUserId();
                var controller = actionContext.ControllerContext.ControllerDescriptor.ControllerType.FullName;
                var action = actionContext.ActionDescriptor.ActionName;
                var ip = _licenseHelperWrapper.GetClientIPAddress();
                var user = System.Web.HttpContext.Current.Request.UserAgent;

                // The audit write runs on a thread-pool thread, so the request does not wait for
                // it; its exceptions are caught inside the callback and logged.
                System.Threading.ThreadPool.QueueUserWorkItem(async _ =>
                {
                    try
                    {
                        await _auditService.LogAsync(userId, Constants.AuditAction.Unauthorized,
                            "Controller", null,
                            new { Attempted = false, UserAgent = user, Resource = $"{controller}.{action}" },
                            ip);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed to log unauthorized access", ex);
                    }
                });
            }


            base.OnAuthorization(actionContext);
        }
    }
}
