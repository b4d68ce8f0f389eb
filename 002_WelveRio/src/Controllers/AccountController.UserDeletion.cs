/*
 * Deletes a user account through a POST endpoint, after checking that the caller holds the
 * SecurityAdmin role at Use permission level. The configured database system picks the path. For
 * SQL Server and MySQL, the user's roles, database assignments, security options and login history
 * are loaded and marked for removal with the user row, then committed in one SaveChanges call. A
 * successful delete is then written to the audit log. PostgreSQL is handed to a separate helper,
 * and any exception becomes a NotFound error response carrying the collected exception messages.
 */
#region ================== Namespace
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Routing;
using System.Xml.Linq;
using System.Xml.Serialization;
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Results;
using log4net;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security.Cookies;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Portable.Licensing.Validation;
#endregion
namespace WelveRio.Controllers
{
    public partial class AccountController : ApiController
    {
        #region ================== DELETE

        [HttpPost]
        [Route("DeleteUser")]
        public async Task<IHttpActionResult> DeleteUser(string id)
        {
            try
            {
                // The caller's ID comes from the current HTTP context, not from the id argument,
                // which names the user to delete. This caller ID is later recorded as the actor in
                // the audit log.
                string userID = System.Web.HttpContext.Current.User.Identity.GetUserId();
                Constants.PELRIMEXRole verifyRole = Constants.PELRIMEXRole.SecurityAdmin;
                Constants.PELRIMEXPermissionLevel verifyPermission = Constants.PELRIMEXPermissionLevel.Use;

                bool verifyAdmin = Utility.VerifyUserRole(userID, verifyRole, verifyPermission);
                // A failed role check throws instead of returning, so the catch block turns it
                // into the same NotFound response as a missing user.
                if (!verifyAdmin) { throw new Exception(string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(verifyRole), verifyPermission.ToString())); }

                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    // SQL Server version
                    using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
                    {
                        // The id is matched exactly against the user key. No match throws and ends
                        // in the catch block.
                        var user = db.tQQAspNetUsers.Where(v => v.Id == id).FirstOrDefault();
                        if (user == null) { throw new Exception(string.Format("{0} is not found.", "User")); }
                        // Names listed in Constants.DefaultUser can't be deleted. The check uses
                        // the stored UserName, not the id argument.
                        if (Constants.DefaultUser.Contains(user.UserName)) { throw new Exception("Default User is not allowed to modify."); }

                        // Dependent rows are collected first so they are deleted in the same unit
                        // of work as the user row.
                        var assignedRoles = db.tQQAspNetUserRoles.Where(e => e.UserId == user.Id).AsEnumerable().ToList();
                        var assignedProducts = db.tQQUserDatabases.Where(e => e.UserId == user.Id).AsEnumerable().ToList();
                        var assignedOption = db.tQQSecurityOptions.Where(e => e.AspNetUserId == user.Id).AsEnumerable().ToList();
                        var userLoginHistory = db.tQQLoginHistories.Where(e => e.UserId == user.Id).AsEnumerable().ToList();

                        // These calls only mark entities as deleted in the context. Nothing
                        // reaches the database until SaveChanges.
                        db.tQQAspNetUserRoles.RemoveRange(assignedRoles);
                        db.tQQUserDatabases.RemoveRange(assignedProducts);
                        db.tQQSecurityOptions.RemoveRange(assignedOption);
                        db.tQQLoginHistories.RemoveRange(userLoginHistory);
                        db.tQQAspNetUsers.Remove(user);

                        // SaveChanges returns the count of affected rows. For example, a user with
                        // two roles and three login history rows gives 6 and so true, while 0
                        // gives false.
                        bool isSuccess = db.SaveChanges() > 0 ? true : false;

                        if (isSuccess)
                        {
                            // The audit entry is written only after a successful save. It records
                            // the acting user ID, the deleted user's name as JSON, and the client
                            // IP address.
                            await this.AuditLoggerService.LogAdminActionAsync(userID, "DeleteUser", JsonConvert.SerializeObject(new { UserName = user.UserName }), this.LicenseHelperWrapper.GetClientIPAddress());
                        }

                        return Ok(new BooleanViewModel(isSuccess));
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    // Same steps as the SQL Server branch, against the MySQL context's lowercase
                    // entity sets.
                    using (MySQLEQQueryEntities db = new MySQLEQQueryEntities())
                    {
                        var user = db.tqqaspnetusers.Where(v => v.Id == id).FirstOrDefault();
                        if (user == null) { throw new Exception(string.Format("{0} is not found.", "User")); }
                        if (Constants.DefaultUser.Contains(user.UserName)) { throw new Exception("Default User is not allowed to modify."); }

                        var assignedRoles = db.tqqaspnetuserroles.Where(e => e.UserId == user.Id).AsEnumerable().ToList();
                        var assignedProducts = db.tqquserdatabases.Where(e => e.UserId == user.Id).AsEnumerable().ToList();
                        var assignedOption = db.tqqsecurityoptions.Where(e => e.AspNetUserId == user.Id).AsEnumerable().ToList();
                        var userLoginHistory = db.tqqloginhistories.Where(e => e.UserId == user.Id).AsEnumerable().ToList();

                        db.tqqaspnetuserroles.RemoveRange(assignedRoles);
                        db.tqquserdatabases.RemoveRange(assignedProducts);
                        db.tqqsecurityoptions.RemoveRange(assignedOption);
                        db.tqqloginhistories.RemoveRange(userLoginHistory);
                        db.tqqaspnetusers.Remove(user);

                        bool isSuccess = db.SaveChanges() > 0;

                        if (isSuccess)
                        {
                            await this.AuditLoggerService.LogAdminActionAsync(userID, "DeleteUser", JsonConvert.SerializeObject(new { UserName = user.UserName }), this.LicenseHelperWrapper.GetClientIPAddress());
                        }

                        return Ok(new BooleanViewModel(isSuccess));
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    // The helper returns the view model itself, and it is passed through unchanged
                    // to the response.
                    BooleanViewModel isSuccess = await this.AccountPostgreSQL.DeleteUserPostgreSQL(id);

                    return Ok(isSuccess);
                }
                else
                {
                    // An unrecognised database type is returned as a NotFound response directly
                    // rather than thrown.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception e)
            {
                // The message text is built by Utility.GetAllMessages using an InnerException
                // separator string.
                var msg = Utility.GetAllMessages(e, "\r\nInnerException:");
                // Every failure, including permission, lookup and default-user errors, reaches the
                // client as NotFound with the message and the exception attached.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, msg, e));
            }
        }
        #endregion
    }
}
