using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MSSQLContext.MSSQLRepositories;
using WelveRio.Models.ModelContexts.MySQLContext.MySQLRepositories;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.ModelContexts.SQLServerContext.SQLServerRepositories;
using WelveRio.Providers;
using WelveRio.Results;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using Npgsql;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace WelveRio.Controllers
{
    [System.Web.Http.Authorize]
    [RoutePrefix("api/v1/Account")]
    public partial class AccountController : ApiController
    {
        private IHttpActionResult GetAllUsers()
        {
            List<GetSecurityUserViewModel> model;
            GetSecurityUsersViewModel user;
            try
            {

                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                      using (var context = new SQLServerEQQueryEntities())
                    {
                        model = context.tQQAspNetUsers.AsEnumerable().OrderBy(s => s.UserName).Select(f =>
                        {
                            var ret = Mapper.Map<GetSecurityUserViewModel>(f);

                            if (f.tQQSecurityOptions.FirstOrDefault() != null)
                            {
                                var secOption = f.tQQSecurityOptions.FirstOrDefault();
                                ret.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(secOption.PasswordEffectiveDays, secOption.PasswordCreatedDate, secOption.LastModifiedDate);

                            }

                            ret.Databases = f.tQQUserDatabases.AsEnumerable().Select(udb => Mapper.Map<GetDatabaseViewModel>(udb.tQQDatabase)).ToList();
                            ret.SecurityRoles = f.tQQAspNetUserRoles.AsEnumerable().Select(ur =>
                            {
                                var srole = Mapper.Map<GetSecurityRoleViewModel>(ur.tQQAspNetRole);

                                srole.UseQQ = ur.UseQQ;
                                srole.ManageQQ = ur.ManageQQ;
                                srole.ManageView = ur.ManageView;
                                srole.SettingsAdmin = ur.SettingsAdmin;
                                srole.SecurityAdmin = ur.SecurityAdmin;
                                srole.UpdateAppData = ur.UpdateAppData;
                                srole.ManageFunction = ur.ManageFunction;

                                return srole;
                            }).ToList();

                            ret.IsDefault = Constants.DefaultUser.Contains(f.UserName);

                            return ret;
                        }).ToList();

                        user = new GetSecurityUsersViewModel();
                        user.Data = model;
                        user.ItemPerPage = model.Count;
                        user.TotalItems = model.Count;
                        user.CurrentPage = 1;
                        return Ok(user);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    using (var context = new Models.ModelContexts.MySQLContext.MySQLEQQueryEntities())
                    {
                        var model2 = context.tqqaspnetusers.AsEnumerable().OrderBy(s => s.UserName).Select(f =>
                        {
                            var ret = Mapper.Map<GetSecurityUserViewModel>(f);

                            if (f.tqqsecurityoptions.FirstOrDefault() != null)
                            {
                                var secOption = f.tqqsecurityoptions.FirstOrDefault();
                                ret.SecurityOptions.FirstOrDefault().PasswordEffectiveDays = CalculatorExpirePasswordDay(secOption.PasswordEffectiveDays, secOption.PasswordCreatedDate, secOption.LastModifiedDate);

                            }

                            ret.Databases = f.tqquserdatabases.AsEnumerable().Select(udb => Mapper.Map<GetDatabaseViewModel>(udb.tqqdatabase)).ToList();
                            ret.SecurityRoles = f.tqqaspnetuserroles.AsEnumerable().Select(ur =>
                            {
                                var srole = Mapper.Map<GetSecurityRoleViewModel>(ur.tqqaspnetrole);

                                srole.UseQQ = ur.UseQQ;
                                srole.ManageQQ = ur.ManageQQ;
                                srole.ManageView = ur.ManageView;
                                srole.SettingsAdmin = ur.SettingsAdmin;
                                srole.SecurityAdmin = ur.SecurityAdmin;
                                srole.UpdateAppData = ur.UpdateAppData;
                                srole.ManageFunction = ur.ManageFunction;

                                return srole;
                            }).ToList();

                            ret.IsDefault = Constants.DefaultUser.Contains(f.UserName);

                            return ret;
                        }).ToList();

                        user = new GetSecurityUsersViewModel();
                        user.Data = model2;
                        user.ItemPerPage = model2.Count;
                        user.TotalItems = model2.Count;
                        user.CurrentPage = 1;
                        return Ok(user);
                    }
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
                {
                    return Ok(AccountPostgreSQL.GetAllUsersPostgreSQL());
                }
                else
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, "Cannot identify system database type."));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #region Reset Password Default "Super User" "Administrator"
        // POST api/v1/Account/ResetPasswordDefault
        [Route("ResetPasswordDefault")]
        [HttpPost]
        [ResponseType(typeof(BooleanViewModel))]
        public async Task<IHttpActionResult> ResetPasswordDefault(ResetPasswordDefaultBindingModel model)
        {
            tQQAspNetUser tQQAspNetUser;
            BooleanViewModel response = null;
            try
            {
                tQQAspNetUser = await AccountRepositories.FindAspNetUser(model.UserName);
                if (tQQAspNetUser != null)
                {

                    if (model.DBSystem == Constants.DBSystemName.MSSQL)
                    {
                        using (var SQLServerEQQuery = new SQLServerEQQueryEntities())
                        {
                            var dbTransaction = SQLServerEQQuery.Database.BeginTransaction(IsolationLevel.Serializable);

                            try //try ของ DBTransaction
                            {
                                SQLServerEQQuery.Database.ExecuteSqlCommand("UPDATE [tQQSecurityOption] SET [PasswordHASH] = @pass WHERE [UserName] = @user"
                                                                        , new SqlParameter("@pass", Helpers.CommonHelper.HashPassword("Super!user")), new SqlParameter("@user", tQQAspNetUser.UserName));

                                dbTransaction.Commit();
                                response = new BooleanViewModel { status = true, message = "Reset Password Default User Complete." };
                            }
                            catch (Exception e) //catch ของ DBTransaction
                            {
                                //อ่าน https://msdn.microsoft.com/en-us/library/chsa9zs8(v=vs.110).aspx
                                //Exceptions are caught when the exceptions are from attempts to Commit or Rollback the transaction on the server. 
                                //In this situation, the transaction is rolled back to a pending state, and you should attempt to Commit or Rollback the transaction after fixing the cause of the exceptions.

                                Debug.WriteLine(e.Message);
                                dbTransaction.Rollback();
                                response = new BooleanViewModel { status = false, message = "Reset Password Default User not Complete. [DB System." + model.DBSystem + "]", exception = e.Message };
                            }

                            return Ok(response);
                        }
                    }
                    else if (model.DBSystem == Constants.DBSystemName.MySQL)
                    {
                        using (var MySQLEQQuery = new Models.ModelContexts.MySQLContext.MySQLEQQueryEntities())
                        {
                            System.Data.Entity.Core.Objects.ObjectContext _objectContext = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)MySQLEQQuery).ObjectContext;
                            _objectContext.ExecuteStoreCommand("UPDATE `tqqsecurityoption` SET `PasswordHASH` = ?pass WHERE `UserName` = ?user"
                                                                        , new MySql.Data.MySqlClient.MySqlParameter("?pass", Helpers.CommonHelper.HashPassword("Super!user")), new MySql.Data.MySqlClient.MySqlParameter("?user", tQQAspNetUser.UserName));
                            response = new BooleanViewModel { status = true, message = "Reset Password Default User Success." };
                        }
                    }
                    else if (model.DBSystem == Constants.DBSystemName.PostgreSQL)
                    {
                        NpgsqlConnection DBConnection = new NpgsqlConnection();
                        DBConnection.ConnectionString = ConnectionSQLModel.PostgreSQLSystem;
                        DBConnection.Open();
                        NpgsqlCommand dbCmd = new NpgsqlCommand();
                        dbCmd.Connection = DBConnection;
                        dbCmd.CommandText = "UPDATE tqqsecurityoption SET passwordhash=@pass, modified=NOW() where username=@user";
                        dbCmd.Parameters.AddWithValue("@pass", Helpers.CommonHelper.HashPassword("Super!user"));
                        dbCmd.Parameters.AddWithValue("@user", tQQAspNetUser.UserName);
                        dbCmd.CommandType = System.Data.CommandType.Text;
                        dbCmd.ExecuteNonQuery();
                        DBConnection.Close();
                        response = new BooleanViewModel { status = true, message = "Reset Password Default User Success." };
                    }
                    else
                    {
                        // Server(Windows Error) is not acceptable
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.ServiceUnavailable, "Cannot identify system database type."));
                    }
                }
                return Ok(response);
            }
            catch (Exception e)
            {
                // Error.
                return InternalServerError(e);
            }
        }
        #endregion
    }
}
