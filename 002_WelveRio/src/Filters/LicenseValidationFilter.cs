/*
 * Web API action filter that answers a request with 403 Forbidden unless the machine's license
 * checks out. Actions or controllers marked AllowAnonymous or SkipLicenseCheck pass straight
 * through. The license status is kept in a cache under "LicenseValidation" and reloaded from
 * LicenseHelper when the License.lic file's presence or write time no longer matches it. A null
 * status, an invalid or missing license, and any exception all lead to the same JSON forbidden
 * response.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http.Filters;

namespace WelveRio.Filters
{
    public class LicenseValidationFilter : ActionFilterAttribute
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(LicenseValidationFilter));

        public override void OnActionExecuting(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            // Skipped requests go on to the action without reading the license or touching the
            // cache.
            if (ShouldSkip(actionContext))
            {
                base.OnActionExecuting(actionContext);
                return;
            }

            try
            {
                var licenseStatus = GetLicenseStatus();
                if (licenseStatus == null)
                {
                    _log.Error("License validation failed: null status returned.");
                    SetForbiddenResponse(actionContext, "License is invalid or not found. Please contact your administrator.");
                    return;
                }

                // Both flags must be true; LicenseError may be null here, and SetForbiddenResponse
                // then puts in the default message.
                if (!licenseStatus.IsValid || !licenseStatus.IsExisted)
                {
                    _log.Warn(string.Format("License validation failed: {0}", licenseStatus.LicenseError ?? "License invalid or not found"));
                    SetForbiddenResponse(actionContext, licenseStatus.LicenseError);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Failures from the cache, the file checks or LicenseHelper deny the request
                // instead of letting it through.
                _log.Error("License validation failed with exception.", ex);
                SetForbiddenResponse(actionContext, "License is invalid or not found. Please contact your administrator.");
                return;
            }

            base.OnActionExecuting(actionContext);
        }

        private static bool ShouldSkip(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            // Either level counts, so marking a controller covers all of its actions.
            var actionAllowAnonymous = actionContext.ActionDescriptor.GetCustomAttributes<System.Web.Http.AllowAnonymousAttribute>().Any();
            var controllerAllowAnonymous = actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<System.Web.Http.AllowAnonymousAttribute>().Any();
            if (actionAllowAnonymous || controllerAllowAnonymous)
            {
                return true;
            }

            var actionSkip = actionContext.ActionDescriptor.GetCustomAttributes<SkipLicenseCheckAttribute>().Any();
            var controllerSkip = actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<SkipLicenseCheckAttribute>().Any();
            return actionSkip || controllerSkip;
        }

        /// <summary>
        /// Treats the cache as stale when it disagrees with the license file on disk.
        /// </summary>
        private static bool IsLicenseCacheStale(LicenseStatus cached)
        {
            if (cached == null)
            {
                return true;
            }

            var licenseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License", "License.lic");
            if (!File.Exists(licenseFilePath))
            {
                // A missing file is stale only if the cache still says a license existed, so a
                // cached "not found" stays in use.
                return cached.IsExisted;
            }

            var lastWriteTimeUtc = File.GetLastWriteTime(licenseFilePath);
            // Any difference from the cached ModifyDate, or no ModifyDate at all, forces a reload.
            return !cached.ModifyDate.HasValue || lastWriteTimeUtc != cached.ModifyDate.Value;
        }

        private static LicenseStatus GetLicenseStatus()
        {
            var cached = Utility.GetCache("LicenseValidation") as LicenseStatus;
            if (cached != null)
            {
                // A stale entry is cleared before the reload so that the fresh status replaces it.
                if (IsLicenseCacheStale(cached))
                {
                    Utility.ClearCache("LicenseValidation");
                }
                else
                {
                    return cached;
                }
            }

            var status = LicenseHelper.GetLicenseStatusFromMachine();
            // Later requests reuse this status until IsLicenseCacheStale reports a change.
            Utility.AddCache("LicenseValidation", status);
            return status;
        }

        private static void SetForbiddenResponse(System.Web.Http.Controllers.HttpActionContext actionContext, string error)
        {
            var message = string.IsNullOrWhiteSpace(error)
                ? "License is invalid or not found. Please contact your administrator."
                : error;

            var payload = JsonConvert.SerializeObject(new bb<string>(message));
            var response = actionContext.Request.CreateResponse(HttpStatusCode.Forbidden);
            // The header lets clients tell a license denial apart from other 403 responses.
            response.Headers.Add("X-License-Invalid", "true");
            response.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            // Setting Response here stops the action from running and returns this reply instead.
            actionContext.Response = response;
        }
    }
}
