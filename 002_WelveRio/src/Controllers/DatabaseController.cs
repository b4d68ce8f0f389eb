/*
 * Exposes database listings, single-record lookups and administrative changes as a Web API under
 * api/v1/Database, handing each request to a repository that is resolved once when the controller
 * is constructed. Read actions build their input from the request query string or a route id and
 * return the repository's view model unchanged. The create, update, delete and permission actions
 * first call the repository with the caller's user id. They then write an admin audit entry
 * holding that id, the action name, a small JSON excerpt of the request and the client IP address.
 * Every action turns any exception into a 404 response whose body is the collected exception
 * messages.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.Identity;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;

namespace WelveRio.Controllers
{
    /// <summary>
    /// The class-level Authorize applies to every action except the two that carry both
    /// AllowAnonymous and OverrideAuthorization, GetDatabases and GetServerInstances.
    /// </summary>
    [RoutePrefix("api/v1/Database")]
    [Authorize]
    public class DatabaseController : ApiController
    {
        /// <summary>
        /// Taken from the factory in the constructor; the factory itself is not kept, so every
        /// action in this instance works against this one repository.
        /// </summary>
        private readonly IDatabaseRepository _repository;
        /// <summary>
        /// Called only after a repository write has returned, so a write that throws leaves no
        /// audit entry.
        /// </summary>
        private readonly IAuditLoggerService _auditService;
        /// <summary>
        /// Used here solely to read the client IP address recorded with each audit entry.
        /// </summary>
        private readonly ILicenseHelperWrapper _licenseHelperWrapper;

        public DatabaseController(IRepositoryResolveFactory repository, IAuditLoggerService auditService, ILicenseHelperWrapper licenseHelperWrapper)
        {
            _repository = repository.ResolveDatabaseRepository();
            _auditService = auditService;
            _licenseHelperWrapper = licenseHelperWrapper;
        }

        [Route("GetDatabases")]
        [HttpGet]
        [ResponseType(typeof(GetDatabasesViewModel))]
        [AllowAnonymous]
        [OverrideAuthorization]
        public IHttpActionResult GetDatabases()
        {
            try
            {
                // The query model is read from the current HTTP request rather than from a bound
                // parameter, so its values come from whatever the request carries.
                QueryModel model = Utility.GetQueryModel(HttpContext.Current.Request);
                // Passing null as the user id is what separates this anonymous listing from
                // GetSettingDatabases, which calls the same repository method with the caller's
                // id.
                GetDatabasesViewModel data = _repository.GetDatabases(model, null);
                                
                return Ok(data);
            }
            catch (Exception ex)
            {
                // GetAllMessages gathers the exception text into one string that becomes the
                // response body; the same pattern closes every action below.
                string data = ex.GetAllMessages();
                // Whatever the cause, the failure is reported as 404 Not Found with the exception
                // attached, and throwing HttpResponseException lets Web API send that response as
                // is.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, data, ex));
            }
        }

        [Route("GetSettingDatabases")]
        [HttpGet]
        [ResponseType(typeof(GetDatabasesViewModel))]
        public IHttpActionResult GetSettingDatabases()
        {
            try
            {
                // GetUserId reads the user id claim of the authenticated identity, which the
                // class-level Authorize requires before this action runs.
                string userId = User.Identity.GetUserId();
                QueryModel model = Utility.GetQueryModel(HttpContext.Current.Request);
                GetDatabasesViewModel data = _repository.GetDatabases(model, userId);

                return Ok(data);
            }
            catch (Exception ex)
            {
                string data = ex.GetAllMessages();
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, data, ex));
            }
        }

        [Route("GetSettingDatabase/{Id}")]
        [HttpGet]
        [ResponseType(typeof(GetDatabaseViewModel))]
        public IHttpActionResult GetSettingDatabase(int Id)
        {
            try
            {
                string userId = User.Identity.GetUserId();
                // Both the route id and the caller's user id reach the repository, which decides
                // what the caller may see.
                GetDatabaseViewModel data = _repository.GetSettingDatabase(Id, userId);

                return Ok(data);
            }
            catch (Exception ex)
            {
                string data = ex.GetAllMessages();
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, data, ex));
            }
        }

        [Route("GetDatabaseForAnonymous/{Id}")]
        [HttpGet]
        [ResponseType(typeof(GetDatabaseViewModel))]
        public IHttpActionResult GetDatabaseForAnonymous(int Id)
        {
            try
            {
                // Only the route id is passed, with no user id; this action has no AllowAnonymous
                // attribute, so the class-level Authorize still applies to it.
                GetDatabaseViewModel data = _repository.GetDatabaseForAnonymous(Id);

                return Ok(data);
            }
            catch (Exception ex)
            {
                string data = ex.GetAllMessages();
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, data, ex));
            }
        }
                
        [Route("CreateDatabase")]
        [HttpPost]
        [ResponseType(typeof(CreateDatabaseViewModel))]
        public async System.Threading.Tasks.Task<IHttpActionResult> CreateDatabase(CreateDatabaseBindingModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    // Returns 400 with the validation errors before the repository or the audit
                    // service is touched.
                    return BadRequest(ModelState);
                }

                // Get user id from api controller.
                string userId = User.Identity.GetUserId();
                // The write completes before auditing starts; if the audit call then throws, the
                // change stays in place but the client still receives the 404 error response.
                CreateDatabaseViewModel result = _repository.CreateDatabase(model, userId);

                string ipAddress = _licenseHelperWrapper.GetClientIPAddress();
                // An anonymous object limits the audit excerpt to the Database property, so no
                // other field of the binding model is serialized into the log.
                await _auditService.LogAdminActionAsync(userId, nameof(CreateDatabase), 
                    Newtonsoft.Json.JsonConvert.SerializeObject(new { model.Database }), ipAddress);

                return Ok(result);
            }
            catch (Exception ex)
            {
                string data = ex.GetAllMessages();
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, data, ex));
            }
        }

        [Route("UpdateDatabase")]
        [HttpPut]
        [ResponseType(typeof(BooleanViewModel))]
        public async System.Threading.Tasks.Task<IHttpActionResult> UpdateDatabase(UpdateDatabaseBindingModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                string userId = User.Identity.GetUserId();
                // Success or failure of the update is carried in the BooleanViewModel; only a
                // thrown exception leads to the error path.
                BooleanViewModel result = _repository.UpdateDatabase(model, userId);

                string ipAddress = _licenseHelperWrapper.GetClientIPAddress();
                // The excerpt holds just the id and the active flag; for example an update of
                // database 5 to inactive logs {"DatabaseId":5,"IsActive":false}.
                await _auditService.LogAdminActionAsync(userId, nameof(UpdateDatabase),
                    Newtonsoft.Json.JsonConvert.SerializeObject(new { model.DatabaseId, model.IsActive }), ipAddress);

                return Ok(result);
            }
            catch (Exception ex)
            {
                string data = ex.GetAllMessages();
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, data, ex));
            }
        }

        [Route("DeleteDatabase")]
        [HttpPost]
        [ResponseType(typeof(BooleanViewModel))]
        public async System.Threading.Tasks.Task<IHttpActionResult> DeleteDatabase(DeleteDatabaseBindingModel model)
        {
            try
            {
                string userId = User.Identity.GetUserId();
                // The model goes to the repository without a ModelState check, so it arrives
                // exactly as bound from the request body.
                BooleanViewModel result = _repository.DeleteDatabase(model, userId);

                string ipAddress = _licenseHelperWrapper.GetClientIPAddress();
                // Both ids from the request are logged, for example
                // {"DatabaseId":3,"UsingDatabaseId":7}, so the entry shows the deleted database
                // together with the other id the caller supplied.
                await _auditService.LogAdminActionAsync(userId, nameof(DeleteDatabase),
                    Newtonsoft.Json.JsonConvert.SerializeObject(new { model.DatabaseId, model.UsingDatabaseId}), ipAddress);

                return Ok(result);
            }
            catch (Exception ex)
            {
                string data = ex.GetAllMessages();
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, data, ex));
            }
        }

        [Route("GetServerInstances")]
        [HttpGet]
        [ResponseType(typeof(GetServerInstancesViewModel))]
        [AllowAnonymous]
        [OverrideAuthorization]
        public IHttpActionResult GetServerInstances()
        {
            try
            {                
                // Reached without authentication, and the repository call takes no argument, so
                // every caller gets the same result.
                GetServerInstancesViewModel result = _repository.GetServerInstances();

                return Ok(result);
            }
            catch (Exception ex)
            {
                string data = ex.GetAllMessages();
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, data, ex));
            }
        }

        [Route("GetDbSystemType")]
        [HttpGet]
        [ResponseType(typeof(GetDbSystemTypeViewModel))]
        public IHttpActionResult GetDbSystemType()
        {
            try
            {                
                // Nothing is fetched here; the response is whatever a freshly constructed
                // GetDbSystemTypeViewModel holds.
                GetDbSystemTypeViewModel result = new GetDbSystemTypeViewModel();

                return Ok(result);
            }
            catch (Exception ex)
            {
                string data = ex.GetAllMessages();
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, data, ex));
            }
        }

        [Route("GetAvailableDatabases")]
        [HttpPost]
        [ResponseType(typeof(System.Collections.Generic.List<AvailableDatabaseSchema>))]
        public IHttpActionResult GetAvailableDatabases(GetAvailableDatabasesBindingModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The validated model goes straight to the repository with no user id and no audit
                // entry, unlike the other POST actions in this controller.
                System.Collections.Generic.List<AvailableDatabaseSchema> result = _repository.GetAvailableDatabases(model);

                return Ok(result);
            }
            catch (Exception ex)
            {
                string data = ex.GetAllMessages();
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, data, ex));
            }
        }

        [Route("MaintainDbPermissions")]
        [HttpPost]
        [ResponseType(typeof(MaintainDbPermissionsViewModel))]
        public async System.Threading.Tasks.Task<IHttpActionResult> MaintainDbPermissions(MaintainDbPermissionsBindingModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Get user id from api controller.
                string userId = User.Identity.GetUserId();
                MaintainDbPermissionsViewModel result = _repository.MaintainDbPermissions(model, userId);

                string ipAddress = _licenseHelperWrapper.GetClientIPAddress();
                // Only DatabaseId from the model is written to the audit entry; the permission
                // changes themselves appear only in the repository's result.
                await _auditService.LogAdminActionAsync(userId, nameof(MaintainDbPermissions),
                    Newtonsoft.Json.JsonConvert.SerializeObject(new { model.DatabaseId }), ipAddress);

                return Ok(result);
            }
            catch (Exception ex)
            {
                string data = ex.GetAllMessages();
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, data, ex));
            }
        }
    }
}
