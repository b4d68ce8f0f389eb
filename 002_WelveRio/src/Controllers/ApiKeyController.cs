/*
 * Lets the signed-in user list, create, revoke and rotate API keys. Each action passes the
 * caller's user id, taken from the request identity, to the injected IApiKeyService. Service
 * results and the exception types each action catches are mapped to HTTP responses, and any other
 * exception propagates to the framework.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Services.IServices;
using Microsoft.AspNet.Identity;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace WelveRio.Controllers
{
    [Authorize]
    [RoutePrefix("api/v1/ApiKey")]
    public class ApiKeyController : ApiController
    {
        /// <summary>
        /// Set once in the constructor and shared by all four actions.
        /// </summary>
        private readonly IApiKeyService _apiKeyService;

        public ApiKeyController(IApiKeyService apiKeyService)
        {
            _apiKeyService = apiKeyService;
        }

        [HttpGet]
        [Route("GetApiKeys")]
        [ResponseType(typeof(System.Collections.Generic.List<ApiKeyViewModel>))]
        public async Task<IHttpActionResult> GetApiKeys()
        {
            // The keys listed are those for the caller's own user id, and no other id can be
            // supplied through this endpoint.
            var userId = User.Identity.GetUserId();
            var keys = await _apiKeyService.GetKeysAsync(userId);
            return Ok(keys);
        }

        [HttpPost]
        [Route("CreateApiKey")]
        [ResponseType(typeof(CreateApiKeyResultViewModel))]
        public async Task<IHttpActionResult> CreateApiKey(CreateApiKeyBindingModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var userId = User.Identity.GetUserId();
            try
            {
                // The null-conditional access passes null for both the display name and the expiry
                // when the request has no body, leaving the service to reject or default them.
                var result = await _apiKeyService.CreateKeyAsync(userId, model?.DisplayName, model?.ExpiresAt);
                return Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        [Route("RevokeApiKey")]
        [ResponseType(typeof(bool))]
        public async Task<IHttpActionResult> RevokeApiKey(RevokeApiKeyBindingModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var userId = User.Identity.GetUserId();
            var revoked = await _apiKeyService.RevokeKeyAsync(model.ApiKeyId.Value, userId);
            // A false result from the service is reported as 404 rather than as an error message.
            if (!revoked)
                return NotFound();

            return Ok(true);
        }

        [HttpPost]
        [Route("RotateApiKey")]
        [ResponseType(typeof(RotateApiKeyResultViewModel))]
        public async Task<IHttpActionResult> RotateApiKey(RotateApiKeyBindingModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var userId = User.Identity.GetUserId();
            try
            {
                var result = await _apiKeyService.RotateKeyAsync(model.ApiKeyId.Value, userId);
                return Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
