/*
 * Exposes authenticated endpoints that read and update application settings through a repository
 * resolved from the injected factory in each action. Both read actions use the same UI-visible
 * list, so the single-key lookup can only find keys that list contains. The update records the
 * caller's user ID with the new value. An exception in any action becomes HTTP 500 whose body
 * joins the messages of the exception and its inner exceptions.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.Identity;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Helpers;

namespace WelveRio.Controllers
{
    [RoutePrefix("api/v1/AppSettings")]
    [Authorize]
    public class AppSettingsController : ApiController
    {
        /// <summary>
        /// The factory is held rather than a repository, so each action resolves its repository
        /// when it runs.
        /// </summary>
        private readonly IRepositoryResolveFactory _repositoryFactory;

        public AppSettingsController(IRepositoryResolveFactory repositoryFactory)
        {
            _repositoryFactory = repositoryFactory;
        }

        /// <summary>
        /// Gets all app settings visible in the UI.
        /// </summary>
        [Route("GetAppSettings")]
        [HttpGet]
        public IHttpActionResult GetAppSettings()
        {
            try
            {
                var repo = _repositoryFactory.ResolveAppSettingsRepository();
                var settings = repo.GetAllSettingsForUI();
                return Ok(settings);
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                // Throwing HttpResponseException sends the built 500 response as is, instead of
                // letting the framework format an unhandled exception.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, msg, ex));
            }
        }

        /// <summary>
        /// Gets a single app setting by key.
        /// </summary>
        [Route("GetAppSetting/{key}")]
        [HttpGet]
        [ResponseType(typeof(AppSettingItem))]
        public IHttpActionResult GetAppSetting(string key)
        {
            try
            {
                var repo = _repositoryFactory.ResolveAppSettingsRepository();
                // The whole UI list is loaded and searched in memory with an exact, case-sensitive
                // key match, so "timeout" does not find "Timeout".
                var settings = repo.GetAllSettingsForUI();
                var setting = settings.Find(s => s.SettingKey == key);
                // A missing key gives 404, distinct from the 500 raised in the catch.
                if (setting == null) return NotFound();
                return Ok(setting);
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, msg, ex));
            }
        }

        /// <summary>
        /// Updates the value of an app setting.
        /// </summary>
        [Route("UpdateAppSetting")]
        [HttpPut]
        public IHttpActionResult UpdateAppSetting([FromBody] UpdateAppSettingBindingModel model)
        {
            // A body that fails binding-model validation gets 400 before any repository work.
            if (!ModelState.IsValid) return BadRequest(ModelState);

            try
            {
                var userId = User.Identity.GetUserId();
                var repo = _repositoryFactory.ResolveAppSettingsRepository();
                // The two null arguments and the fixed "string" type are passed on every update,
                // whatever the key.
                var result = repo.SaveSetting(model.SettingKey, model.SettingValue, null, null, "string", userId);
                // A false result still returns HTTP 200, with the failure carried in the
                // OperationResult body, so clients must check that flag rather than the status
                // code.
                if (result) return Ok(new OperationResult<bool>(true));
                return Ok(new OperationResult<bool, string>(false, "Update failed"));
            }
            catch (Exception ex)
            {
                var msg = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, msg, ex));
            }
        }
    }
}
