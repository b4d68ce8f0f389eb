/*
 * Exposes authenticated HTTP endpoints under api/v1/ManageFunction for listing functions and
 * categories, reading and importing uploaded functions, updating, scanning, bulk importing and
 * deleting them. All actions delegate to one repository resolved at construction. Each action
 * reads the caller's user id from the identity, passes it with the request data to the repository
 * and returns the result as 200. The import-info, create, detail, update and bulk-import actions
 * then write an audit entry carrying the client IP. Because auditing runs after the repository
 * call, a failed audit still leaves the repository work done while the client gets an error. Any
 * exception becomes an error response holding the gathered exception messages: 404 for most
 * actions, 500 for delete, scan and bulk import.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.Identity;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System.Threading.Tasks;

namespace WelveRio.Controllers
{
    /// <summary>
    /// Authorize covers every action here, so User.Identity is always an authenticated identity by
    /// the time an action body runs.
    /// </summary>
    [Authorize]
    [RoutePrefix("api/v1/ManageFunction")]
    public class ManageFunctionController : ApiController
    {
        /// <summary>
        /// Resolved once per controller instance and shared by all actions, so every action works
        /// against the same repository object.
        /// </summary>
        private readonly IManageFunctionRepository _repository;
        private readonly IAuditLoggerService _auditService;
        /// <summary>
        /// Used in this controller only to get the client IP address passed to the audit service.
        /// </summary>
        private readonly ILicenseHelperWrapper _licenseHelperWrapper;

        public ManageFunctionController(IRepositoryResolveFactory repository, IAuditLoggerService auditService, ILicenseHelperWrapper licenseHelperWrapper)
        {
            // The factory is called in the constructor, so a resolution failure surfaces when the
            // controller is built, before any action's try block can turn it into an error
            // response.
            _repository = repository.ResolveManageFunctionRepository();
            _auditService = auditService;
            _licenseHelperWrapper = licenseHelperWrapper;
        }

        /// <summary>
        /// The route name GetBuiltInFunctions differs from the method name; clients reach this
        /// action by the route, and it calls the repository's GetBuiltInFunctions.
        /// </summary>
        [Route("GetBuiltInFunctions")]
        [HttpGet]
        [ResponseType(typeof(GetFunctionsModel))]
        public IHttpActionResult GetImportedFunctions()
        {
            try
            {
                // Reads the request through System.Web.HttpContext.Current rather than the Web API
                // Request, so this needs hosting under the System.Web pipeline where that context
                // is set.
                var model = Utility.GetQueryModel(System.Web.HttpContext.Current.Request);
                var userId = User.Identity.GetUserId();
                var response = _repository.GetBuiltInFunctions(model, userId);

                return Ok(response);
            }
            catch (Exception e)
            {
                // The text built by Utility.GetAllMessages with the inner-exception separator
                // becomes the error body sent to the client, together with the exception object.
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                // Every failure here, whatever its cause, is reported as 404 Not Found.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, erorMessage, e));
            }
        }

        [Route("GetFunctionCategories")]
        [HttpGet]
        [ResponseType(typeof(GetFunctionCategoriesModel))]
        public IHttpActionResult GetFunctionCategories()
        {
            try
            {
                var model = Utility.GetQueryModel(System.Web.HttpContext.Current.Request);
                var userId = User.Identity.GetUserId();
                var response = _repository.GetFunctionCategories(model, userId);

                return Ok(response);
            }
            catch (Exception e)
            {
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, erorMessage, e));
            }
        }

        [Route("GetImportFunctionInfoFromUploadFile")]
        [HttpPost]
        [ResponseType(typeof(ImportedFunctionInfoModel))]
        public async Task<IHttpActionResult> GetImportFunctionInfoFromUploadFile(ImportFunctionBindingModel model)
        {
            try
            {
                // An invalid model returns 400 before the repository or audit is touched; this
                // return is not an exception, so the catch block does not apply.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                var userId = User.Identity.GetUserId();
                var response = _repository.GetImportFunctionInfoFromUploadFile(model, userId);

                // Logged as a view access keyed on model.FunctionId; if the repository returns
                // null, reading FunctionName throws and the client gets 404.
                await _auditService.LogViewAccessAsync(userId, model.FunctionId, response.FunctionName, _licenseHelperWrapper.GetClientIPAddress());

                return Ok(response);
            }
            catch (Exception e)
            {
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, erorMessage, e));
            }
        }

        [Route("CreateImportedFunction")]
        [HttpPost]
        [ResponseType(typeof(CreateImportedFunctionModel))]
        public async Task<IHttpActionResult> CreateImportedFunction(ImportFunctionBindingModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                var userId = User.Identity.GetUserId();
                // The new function's id comes back in the response, which is why the audit below
                // uses response.FunctionId rather than the model's.
                var response = _repository.CreateImportedFunction(model, userId, true);

                // Recorded as ViewCreated on entity "Function" with the function name as extra
                // data.
                await _auditService.LogAsync(
                    userId, Constants.AuditAction.ViewCreated, "Function", response.FunctionId.ToString(),
                    new { functionName = model.FunctionName }, _licenseHelperWrapper.GetClientIPAddress());

                return Ok(response);
            }
            catch (Exception e)
            {
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, erorMessage, e));
            }
        }

        [Route("GetDetailImportedFunction/{key}")]
        [HttpGet]
        [ResponseType(typeof(GetImportedFunctionDetailModel))]
        public async Task<IHttpActionResult> GetDetailImportedView(int key)
        {
            try
            {
                var userId = User.Identity.GetUserId();
                // Unlike the list actions, this builds the common model from the current request
                // instead of a query model before fetching the detail.
                var commonModel = Utility.GetCommonPELRIMEXModel(System.Web.HttpContext.Current.Request);
                var response = _repository.GetDetailImportedFunction(key, commonModel, userId);

                // The route key is the audited id, and the name comes from the fetched detail.
                await _auditService.LogViewAccessAsync(userId, key, response.FunctionName, _licenseHelperWrapper.GetClientIPAddress());

                return Ok(response);
            }
            catch (Exception e)
            {
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, erorMessage, e));
            }
        }

        [Route("UpdateImportedFunction")]
        [HttpPost]
        [ResponseType(typeof(UpdateImportedFunctionModel))]
        public async Task<IHttpActionResult> UpdateImportedView(ImportFunctionBindingModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                var userId = User.Identity.GetUserId();
                var response = _repository.UpdateImportedFunction(model, userId);

                // Update audits with the incoming model.FunctionId, since the function already
                // exists, and records the change as QueryModified.
                await _auditService.LogAsync(
                    userId, Constants.AuditAction.QueryModified, "Function", model.FunctionId.ToString(),
                    new { functionName = model.FunctionName }, _licenseHelperWrapper.GetClientIPAddress());

                return Ok(response);
            }
            catch (Exception e)
            {
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, erorMessage, e));
            }
        }

        /// <summary>
        /// Unlike the import actions, this passes the model straight to the repository without
        /// checking ModelState and writes no audit entry.
        /// </summary>
        [Route("AddFunctionCategory")]
        [HttpPost]
        [ResponseType(typeof(GetFunctionsModel))]
        public IHttpActionResult AddFunctionCategory(CreateFunctionCategoryRequest model)
        {
            try
            {
                var userId = User.Identity.GetUserId();
                var response = _repository.AddFunctionCategory(model, userId);

                return Ok(response);
            }
            catch (Exception e)
            {
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, erorMessage, e));
            }
        }

        /// <summary>
        /// functionId is bound from the route segment; a non-integer segment does not match this
        /// route.
        /// </summary>
        [Route("GetFunctionUsage/{functionId}")]
        [HttpGet]
        [ResponseType(typeof(FunctionUsageResponseModel))]
        public IHttpActionResult GetFunctionUsage(int functionId)
        {
            try
            {
                var userId = User.Identity.GetUserId();
                var response = _repository.GetFunctionUsage(functionId, userId);

                return Ok(response);
            }
            catch (Exception e)
            {
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, erorMessage, e));
            }
        }

        /// <summary>
        /// The declared response type is bool; the model goes to the repository unchecked and no
        /// audit is written.
        /// </summary>
        [Route("UpdateFunctionStatus")]
        [HttpPost]
        [ResponseType(typeof(bool))]
        public IHttpActionResult UpdateFunctionStatus(ImportFunctionBindingModel model)
        {
            try
            {
                var userId = User.Identity.GetUserId();
                var response = _repository.UpdateFunctionStatus(model, userId);

                return Ok(response);
            }
            catch (Exception e)
            {
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, erorMessage, e));
            }
        }

        /// <summary>
        /// Mapped to HTTP DELETE with the id taken from the route; there is no audit entry for the
        /// deletion.
        /// </summary>
        [Route("DeleteImportedFunction/{functionId}")]
        [HttpDelete]
        [ResponseType(typeof(DeleteFunctionResponseModel))]
        public IHttpActionResult DeleteImportedFunction(int functionId)
        {
            try
            {
                var userId = User.Identity.GetUserId();
                var response = _repository.DeleteImportedFunction(functionId, userId);

                return Ok(response);
            }
            catch (Exception e)
            {
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                // Delete, scan and bulk import report failures as 500 rather than the 404 used by
                // the other actions.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, erorMessage, e));
            }
        }

        [Route("ScanExistingFunctions")]
        [HttpGet]
        [ResponseType(typeof(ScanExistingFunctionsResponseModel))]
        public IHttpActionResult ScanExistingFunctions()
        {
            try
            {
                // Builds the same common model used by the detail action, then asks the repository
                // to scan for existing functions for this user.
                var commonModel = Utility.GetCommonPELRIMEXModel(System.Web.HttpContext.Current.Request);
                var userId = User.Identity.GetUserId();
                var response = _repository.ScanExistingFunctions(commonModel, userId);

                return Ok(response);
            }
            catch (Exception e)
            {
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, erorMessage, e));
            }
        }

        [Route("BulkImportExistingFunctions")]
        [HttpPost]
        [ResponseType(typeof(BulkImportFunctionsResponseModel))]
        public async Task<IHttpActionResult> BulkImportExistingFunctions([FromBody] BulkImportFunctionsRequest request)
        {
            try
            {
                var userId = User.Identity.GetUserId();
                var response = _repository.BulkImportExistingFunctions(request, userId);

                // The audit entity id is the success count as text, so importing 3 functions logs
                // id "3" and the message "Bulk imported 3 existing functions from database"; an
                // entry is written even when the count is 0.
                await _auditService.LogAsync(
                    userId, Constants.AuditAction.AdminAction, "Function", response.SuccessCount.ToString(),
                    $"Bulk imported {response.SuccessCount} existing functions from database", 
                    _licenseHelperWrapper.GetClientIPAddress());

                return Ok(response);
            }
            catch (Exception e)
            {
                var erorMessage = Utility.GetAllMessages(e, "\r\nInnerException:");
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, erorMessage, e));
            }
        }
    }
}
