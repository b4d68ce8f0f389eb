/*
 * Exposes read, list, create, update and delete for setting controls as authorized Web API
 * endpoints under api/v1/SettingControl, each a thin wrapper over an injected
 * ISettingControlRepository. Every action takes the caller's Identity user id and passes it, with
 * the request data, to the matching repository method, then returns the result with status 200.
 * Update and delete booleans are wrapped in BooleanViewModel. Any exception from the repository or
 * helpers becomes a 404 error response carrying the exception text, so a missing row and any other
 * failure share one status code.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using Microsoft.AspNet.Identity;
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace WelveRio.Controllers
{
    [RoutePrefix("api/v1/SettingControl")]
    [Authorize]
    public class SettingControlController : ApiController
    {
        /// <summary>
        /// Set once by the constructor from dependency injection; every action calls through it,
        /// and a null here would show up as a 404 from the catch blocks.
        /// </summary>
        private ISettingControlRepository _repository = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public SettingControlController(ISettingControlRepository repository)
        {
            _repository = repository;
        }


        #region Get setting detail

        /// <summary>
        /// Get setting detail
        /// </summary>
        /// <param name="Id">Id of item</param>
        [Route("GetSettingControl/{Id}")]
        [HttpGet]
        [ResponseType(typeof(GetSettingControlViewModel))]
        public IHttpActionResult GetSettingControl(Int32 Id)
        {
            try
            {
                // GetUserId reads the id of the authenticated caller; the class-level Authorize
                // attribute stops anonymous requests before this point.
                var userId = User.Identity.GetUserId();

                //Call repository
                var model = _repository.GetSettingControl(Id, userId);

                return Ok(model);
            }
            catch (Exception ex)
            {
                // Builds one text from the exception using the separator shown; the 404 status is
                // used for every failure, not only for a missing item.
                var message = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound,
                                                                             message, ex));
            }
        }
        #endregion

        #region Get setting list 


        [Route("GetSettingControls")]
        [HttpGet]
        [ResponseType(typeof(GetSettingControlsViewModel))]
        public IHttpActionResult GetSettingControls()
        {
            try
            {
                var userId = User.Identity.GetUserId();

                // Paging and filter values are built from the current HttpRequest through
                // HttpContext.Current, not from action parameters, so this action needs a live
                // ASP.NET request context; outside one, HttpContext.Current is null.
                var model = Utility.GetQueryModel(HttpContext.Current.Request);

                //Call repository
                var lst = _repository.GetSettingControls(model, userId);
               
                return Ok(lst);
            }
            catch (Exception ex)
            {
                var message = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound,
                                                                             message, ex));
            }
        }


        #endregion


        #region Create item

        [Route("CreateSettingControl")]
        [HttpPost]
        [ResponseType(typeof(CreateSettingControlViewModel))]
        public IHttpActionResult CreateSettingControl(CreateSettingControlBindingModel model)
        {
            try
            {
                //incomming request model validate
                if (!ModelState.IsValid)
                {
                    // An invalid model returns 400 with the validation errors; because this is a
                    // normal return inside the try, it never reaches the 404 catch.
                    return BadRequest(ModelState);
                }

                //Prepare data
                var userId = User.Identity.GetUserId();

                //Call repository
                var result = _repository.CreateSettingControl(model, userId);

                return Ok(result);
            }
            catch (Exception ex)
            {
                var message = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound,
                                                                             message, ex));
            }
        }
        #endregion


        #region Update item

        [Route("UpdateSettingControl")]
        [HttpPut]
        [ResponseType(typeof(BooleanViewModel))]
        public IHttpActionResult UpdateSettingControl(UpdateSettingControlBindingModel model)
        {
            try
            {
                //incomming request model validate
                if (!ModelState.IsValid)
                {
                    // For updates, this is where a missing, empty or whitespace-only SQLServerUser
                    // or SQLServerPassword is turned away, because of their Required attributes.
                    return BadRequest(ModelState);
                }

                var userId = User.Identity.GetUserId();
                var result = _repository.UpdateSettingControl(model, userId);
                // The repository's bool is wrapped in BooleanViewModel for the response body.
                return Ok(new BooleanViewModel(result));
            }
            catch (Exception ex)
            {
                var message = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound,
                                                                             message, ex));
            }
        }


        #endregion


        #region Delete item

        [Route("DeleteSettingControl/{Id}")]
        [HttpDelete]
        [ResponseType(typeof(BooleanViewModel))]
        public IHttpActionResult DeleteSettingControl(int Id)
        {
            try
            {
                var userId = User.Identity.GetUserId();

                //Call repository
                var result = _repository.DeleteSettingControl(Id, userId);
                return Ok(new BooleanViewModel(result));
            }
            catch (Exception ex)
            {
                var message = Utility.GetAllMessages(ex, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound,
                                                                             message, ex));
            }

        }
        #endregion

    }
}
