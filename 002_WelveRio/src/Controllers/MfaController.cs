/*
 * Exposes the signed-in user's multi-factor authentication operations as thin wrappers over an MFA
 * repository. These cover authenticator setup and verification, device listing, update and
 * removal, enabling, disabling, status and expired-record cleanup. Each action reads the user ID
 * from the current HTTP context, answers 401 when it is empty, makes one repository call and
 * returns its result with 200. An exception in any action becomes HTTP 404 whose body joins the
 * exception message chain, so a 404 here can mean a server-side failure as well as a missing
 * record.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using log4net;
using Microsoft.AspNet.Identity;
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace WelveRio.Controllers
{
    [RoutePrefix("api/v1/Mfa")]
    [Authorize]
    public class MfaController : ApiController
    {
        /// <summary>
        /// Static log4net logger; among the shown actions only the cleanup failure path writes to
        /// it.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(MfaController));
        /// <summary>
        /// Resolved from the factory in the constructor and kept for the controller's lifetime; Web
        /// API creates a controller per request, so that is one resolution per request.
        /// </summary>
        private readonly IMfaRepository _repository;
        private readonly IAuditLoggerService _auditService;
        private readonly ILicenseHelperWrapper _licenseHelperWrapper;

        public MfaController() { }

        public MfaController(
            IRepositoryResolveFactory repository
            , IAuditLoggerService auditService
            , ILicenseHelperWrapper licenseHelperWrapper)
        {
            _repository = repository.ResolveMfaRepository();
            _auditService = auditService;
            _licenseHelperWrapper = licenseHelperWrapper;
        }

        /// <summary>
        /// Resumes setup of a pending device by device ID.
        /// Returns the QR code and related details for the specified pending device.
        /// </summary>
        [Route("ResumePendingDevice/{deviceId}")]
        [HttpGet]
        [ResponseType(typeof(SetupAuthenticatorResponse))]
        public IHttpActionResult ResumePendingDevice(Guid deviceId)
        {
            try
            {
                // The user comes from HttpContext.Current rather than the controller's User
                // property. [Authorize] already rejects anonymous calls, so this check covers an
                // authenticated identity that carries no user ID claim.
                var userId = HttpContext.Current.User.Identity.GetUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized();
                }

                // The result is returned unchanged; if the repository returns null instead of
                // throwing, the client gets 200 with a null body rather than 404.
                var model = _repository.GetPendingDevice(deviceId, userId);
                return Ok(model);
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }
        }

        /// <summary>
        /// Sets up or resumes setup for a new authenticator.
        /// Returns the QR code and related details for the pending device.
        /// </summary>
        [Route("SetupAuthenticator")]
        [HttpPost]
        [ResponseType(typeof(SetupAuthenticatorResponse))]
        public IHttpActionResult SetupAuthenticator()
        {
            try
            {
                var userId = HttpContext.Current.User.Identity.GetUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized();
                }

                // No request body is read; the user ID is the only input to setup.
                var model = _repository.SetupAuthenticator(userId);
                return Ok(model);
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }
        }

        /// <summary>
        /// Verifies the authenticator code and completes registration.
        /// Returns true if the code is valid and MFA is enabled, false otherwise.
        /// </summary>
        [Route("VerifyAuthenticator")]
        [HttpPost]
        [ResponseType(typeof(BooleanViewModel))]
        public IHttpActionResult VerifyAuthenticator(VerifyAuthenticatorRequest model)
        {
            try
            {
                var userId = HttpContext.Current.User.Identity.GetUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized();
                }

                // A missing DeviceId is sent as Guid.Empty, so the repository always receives a
                // Guid. With no request body, model is null, reading model.Code throws, and the
                // catch turns that into 404.
                var response = _repository.VerifyAuthenticator(userId, model.Code, model.DeviceId ?? Guid.Empty);
                return Ok(response);
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }
        }

        /// <summary>
        /// Gets all registered devices for the current user.
        /// </summary>
        [Route("Devices")]
        [HttpGet]
        [ResponseType(typeof(GetDevicesResponse))]
        public IHttpActionResult GetDevices()
        {
            try
            {
                var userId = HttpContext.Current.User.Identity.GetUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized();
                }

                var devices = _repository.GetDevices(userId);
                // The device collection is wrapped in GetDevicesResponse, so the JSON has a
                // Devices property rather than a bare array.
                return Ok(new GetDevicesResponse { Devices = devices });
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }
        }

        /// <summary>
        /// Removes a device registration.
        /// </summary>
        [Route("RemoveDevice/{deviceId}")]
        [HttpPost]
        [ResponseType(typeof(BooleanViewModel))]
        public IHttpActionResult RemoveDevice(Guid deviceId)
        {
            try
            {
                var userId = HttpContext.Current.User.Identity.GetUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized();
                }

                // The argument order differs from ResumePendingDevice: here the user ID comes
                // first, then the device ID.
                var response = _repository.RemoveDevice(userId, deviceId);
                return Ok(response);
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }
        }

        /// <summary>
        /// Updates a device registration.
        /// </summary>
        [Route("UpdateDevice/{deviceId}")]
        [HttpPost]
        [ResponseType(typeof(BooleanViewModel))]
        public IHttpActionResult UpdateDevice(Guid deviceId, [FromBody] UpdateDeviceRequest model)
        {
            try
            {
                var userId = HttpContext.Current.User.Identity.GetUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized();
                }

                // model is passed unchanged along with the route deviceId, so a request without a
                // body reaches the repository as null.
                var response = _repository.UpdateDevice(userId, deviceId, model);
                return Ok(response);
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }
        }

        /// <summary>
        /// Disables MFA for the current user and removes all their device registrations.
        /// </summary>
        [Route("DisableMfa")]
        [HttpPost]
        [ResponseType(typeof(BooleanViewModel))]
        public IHttpActionResult DisableMfa()
        {
            try
            {
                var userId = HttpContext.Current.User.Identity.GetUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized();
                }

                // Only the caller's own user ID is passed, so this action cannot target another
                // account.
                var response = _repository.DisableMfa(userId);
                return Ok(response);
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }
        }

        /// <summary>
        /// Re-enables MFA for the current user by clearing their per-account MFA disabled flag.
        /// The server-wide MFA setting must be enabled for the user to then be prompted on login.
        /// </summary>
        [Route("EnableMfa")]
        [HttpPost]
        [ResponseType(typeof(BooleanViewModel))]
        public IHttpActionResult EnableMfa()
        {
            try
            {
                var userId = HttpContext.Current.User.Identity.GetUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized();
                }

                // Same shape as DisableMfa: one user-ID argument, with the repository result
                // returned unchanged.
                var response = _repository.EnableMfa(userId);
                return Ok(response);
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }
        }

        /// <summary>
        /// Gets MFA status information for the current user.
        /// </summary>
        [Route("Status")]
        [HttpGet]
        [ResponseType(typeof(MfaStatusResponse))]
        public IHttpActionResult GetMfaStatus()
        {
            try
            {
                var userId = HttpContext.Current.User.Identity.GetUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized();
                }

                // The status is built by the repository for this user and passed through; the
                // action itself changes nothing.
                var status = _repository.GetMfaStatus(userId);
                return Ok(status);
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }
        }

        /// <summary>
        /// Cleanup expired MFA trusted browsers and remember codes.
        /// </summary>
        [Route("CleanupExpiredRecords")]
        [HttpPost]
        [ResponseType(typeof(CleanupResponse))]
        public IHttpActionResult CleanupExpiredRecords()
        {
            try
            {
                var userId = HttpContext.Current.User.Identity.GetUserId();
                // Here the user ID only requires a signed-in caller. CleanupExpiredRecords takes
                // no arguments, so nothing from the caller narrows what it cleans up.
                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized();
                }

                var response = _repository.CleanupExpiredRecords();
                return Ok(response);
            }
            catch (Exception ex)
            {
                // The exception is logged before it is converted, the only action here that does
                // so, so cleanup failures are recorded server-side even though the client sees
                // 404.
                Log.Error($"Error cleaning up expired MFA records", ex);
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, ex));
            }
        }
    }
}
