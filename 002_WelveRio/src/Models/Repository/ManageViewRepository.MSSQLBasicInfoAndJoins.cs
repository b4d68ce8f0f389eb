/*
 * Saves and reads view definitions held in a SQL Server metadata database: it creates or updates a
 * view's basic information, suggests columns and join ON clauses through stored procedures, and
 * loads an imported view together with the queries that read from it. Each method opens its own
 * SQLServerEQQueryEntities context and disposes it before returning. Each method first requires
 * the user to exist with LockoutEnabled false and the DatabaseId to match an active tQQDatabases
 * row, and throws a plain Exception otherwise. The methods are private, so only other members of
 * this partial class can call them.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;
using RestSharp;
using System;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using static WelveRio.Helpers.Constants;
namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        /// <summary>
        /// Builds a fresh tQQSQLView from the binding model instead of loading the stored row, then
        /// sets audit and status fields and saves it over the existing row with the same SQLViewId.
        /// </summary>
        private UpdateBasicInformationViewModel UpdateBasicInformationMSSQL(UpdateCreatedViewBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities dbContext = new SQLServerEQQueryEntities())
            {
                // A user whose LockoutEnabled flag is true counts as inactive here, even if the
                // account is not currently locked.
                var userData = dbContext.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userData == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var dbSetting = dbContext.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (dbSetting == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var updatedObj = Mapper.Map<tQQSQLView>(model);
                var obj = dbContext.tQQSQLViews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (obj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                // The view's own id is excluded so saving under its current name passes. For
                // example, view 5 named "Sales" may keep "Sales", but the save fails if view 7 is
                // already called "Sales".
                var isExistedView = dbContext.tQQSQLViews.Where(a => a.SQLName == updatedObj.SQLName && a.SQLViewId != updatedObj.SQLViewId).FirstOrDefault();
                if (isExistedView != null)
                {
                    throw new Exception("View name is in used.");
                }
                // ChangedBy is set only when the user row is found. Otherwise it keeps whatever
                // the mapper put there.
                var user = dbContext.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                if (user != null)
                {
                    updatedObj.ChangedBy = user.UserName;
                }

                updatedObj.DateLastChanged = DateTime.Now;

                // AllSaved is chosen only when both lists have at least one entry. Two controlling
                // tables with zero selected columns still gives InProcess.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    // The status row is matched by the enum's description text. If no row carries
                    // that text, StatusId keeps the value mapped from the model.
                    var str = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var sa = dbContext.tQQStatus.Where(a => a.StatusDescription == str).FirstOrDefault();
                    if (sa != null)
                    {
                        updatedObj.StatusId = sa.StatusId;
                    }
                }
                else
                {
                    var str = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var sa = dbContext.tQQStatus.Where(a => a.StatusDescription == str).FirstOrDefault();
                    if (sa != null)
                    {
                        updatedObj.StatusId = sa.StatusId;
                    }
                }
                
                // Attaching the detached object and marking it Modified makes Entity Framework
                // issue an UPDATE of every mapped column keyed on SQLViewId. Any property the
                // mapper left at its default is written as that default.
                dbContext.tQQSQLViews.Attach(updatedObj);
                dbContext.Entry(updatedObj).State = EntityState.Modified;
                var rs = new UpdateBasicInformationViewModel();
                // SaveChanges returns the number of affected rows, so IsSuccess is true when the
                // UPDATE touched at least one row.
                rs.IsSuccess = dbContext.SaveChanges() > 0;
                rs.ViewStatus = updatedObj.tQQStatu.StatusDescription;
                return rs;
            }
        }
        /// <summary>
        /// Inserts a new view row flagged IsCreatedView with status InProcess and creator and
        /// changer audit fields. It copies server instance, catalog and schema from the chosen
        /// database row, and returns the new SQLViewId.
        /// </summary>
        private AddCreatedViewViewModel CreateBasicInformationMSSQL(AddCreatedViewBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities dbContext = new SQLServerEQQueryEntities())
            {
                var userData = dbContext.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userData == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var dbSetting = dbContext.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (dbSetting == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                
                var newObj = Mapper.Map<tQQSQLView>(model);
                // The name is checked against every stored view, whatever database it belongs to.
                var isExistedView = dbContext.tQQSQLViews.Where(a => a.SQLName == model.SQLName).FirstOrDefault();
                if (isExistedView != null)
                {
                    throw new Exception("View name is in used.");
                }
                var str = Utility.GetEnumDescription(Constants.Status.InProcess);
                var sa = dbContext.tQQStatus.Where(a => a.StatusDescription == str).FirstOrDefault();
                if (sa != null)
                {
                    newObj.StatusId = sa.StatusId;
                }
                var user = dbContext.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                if (user != null)
                {
                    newObj.CreatedBy = user.UserName;
                    newObj.ChangedBy = user.UserName;
                }
                newObj.DateCreated = DateTime.Now;
                newObj.DateLastChanged = DateTime.Now;
                newObj.IsCreatedView = true;
                // The active check above already found a row with this DatabaseId, so this lookup
                // returns that same row and supplies the view's location fields.
                var dbDataDefine = dbContext.tQQDatabases.Where(a => a.DatabaseId == model.DatabaseId).FirstOrDefault();
                if (dbDataDefine != null)
                {
                    newObj.SourceServerName = dbDataDefine.ServerInstance;
                    newObj.SQLCatalog = dbDataDefine.Database;
                    newObj.SQLSchema = dbDataDefine.Schema;
                }
                dbContext.tQQSQLViews.Add(newObj);
                // SQLViewId is read only after SaveChanges, when Entity Framework has written any
                // store-generated key back onto newObj.
                dbContext.SaveChanges();
                var rs = new AddCreatedViewViewModel();
                rs.SQLViewId = newObj.SQLViewId;
                return rs;
            }
        }

        /// <summary>
        /// Asks the stored procedure pQQGetTableInformation for the columns of one table in the
        /// configured catalog. The table name, catalog, user id and IsRightTable flag are passed as
        /// typed parameters. ItemIndex is copied back unchanged from the request.
        /// </summary>
        private GetColumnsForTableDefineOnClauseViewModel GetColumnsForTableDefineClauseMSSQL(GetColumnForTableDefineOnClauseBindingModel model, string userId)
        {
            var rs = new GetColumnsForTableDefineOnClauseViewModel();
            using (SQLServerEQQueryEntities dbContext = new SQLServerEQQueryEntities())
            {
                var userData = dbContext.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userData == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var dbSetting = dbContext.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (dbSetting == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // This repeats the DatabaseId lookup without the IsActive filter. After the check
                // above it finds the same row, so the null branch leaves Columns unset and
                // ItemIndex zero.
                var dbDataDefine = dbContext.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                if (dbDataDefine != null)
                {
                    // SqlQuery fills GetColumnForTableDefineOnClauseViewModel properties by
                    // matching result column names. A renamed procedure column would leave that
                    // property at its default.
                    var strQuery = "pQQGetTableInformation @TableName, @database, @UserId, @IsRightTable";
                    
                    SqlParameter[] sqlParamater =
                    {
                        new SqlParameter
                        {
                            ParameterName = "@TableName",
                            Value = model.TableName,
                            Direction = ParameterDirection.Input
                        },new SqlParameter
                        {
                            ParameterName = "@database",
                            Value = dbDataDefine.Database,
                            Direction = ParameterDirection.Input
                        },new SqlParameter
                        {
                            ParameterName = "@UserId",
                            Value = userId,
                            Direction = ParameterDirection.Input
                        }, new SqlParameter
                        {
                            ParameterName = "@IsRightTable",
                            Value = model.IsRightTable,
                            Direction = ParameterDirection.Input
                        }
                    };
                    // ToList runs the query immediately, while the context is still open inside
                    // the using block.
                    var columns = dbContext.Database.SqlQuery<GetColumnForTableDefineOnClauseViewModel>(strQuery, sqlParamater).ToList();
                    rs.Columns = columns;
                    rs.ItemIndex = model.ItemIndex;
                }
                return rs;
            }
        }
        /// <summary>
        /// Asks pQQSearchingFKRelationShip for foreign-key based ON clauses between a target table
        /// and the tables already in the join, each with its alias. TableIndex is echoed back from
        /// the request.
        /// </summary>
        private GetOnClauseRelationshipsViewModel GetOnClausesForTableMSSQL(GetOnClauseBindingModel model, string userId)
        {
            var rs = new GetOnClauseRelationshipsViewModel();
            using (SQLServerEQQueryEntities dbContext = new SQLServerEQQueryEntities())
            {
                var userData = dbContext.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userData == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var dbSetting = dbContext.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (dbSetting == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var dbDataDefine = dbContext.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                if (dbDataDefine != null)
                {
                    // With no relating tables, for example the first table of a join, no procedure
                    // call is made. OnClauses stays unset, but TableIndex is still returned.
                    if (!string.IsNullOrEmpty(model.RelatingTables))
                    {
                        // The relating tables and aliases travel as single string parameters, so
                        // their format is whatever the procedure expects. This method passes them
                        // through untouched.
                        var strQuery = "pQQSearchingFKRelationShip @Database, @targetTable, @targetAlias, @relatingTables, @relatingAliases";

                        SqlParameter[] sqlParamater =
                        {
                            new SqlParameter
                            {
                                ParameterName = "@Database",
                                Value = dbDataDefine.Database,
                                Direction = ParameterDirection.Input
                            },new SqlParameter
                            {
                                ParameterName = "@targetTable",
                                Value = model.TargetTable,
                                Direction = ParameterDirection.Input
                            }, new SqlParameter
                            {
                                ParameterName = "@targetAlias",
                                Value = model.TargetAlias,
                                Direction = ParameterDirection.Input
                            }, new SqlParameter
                            {
                                ParameterName = "@relatingTables",
                                Value = model.RelatingTables,
                                Direction = ParameterDirection.Input
                            },new SqlParameter
                            {
                                ParameterName = "@relatingAliases",
                                Value = model.RelatingAliases,
                                Direction = ParameterDirection.Input
                            }
                        };
                        var onClauses = dbContext.Database.SqlQuery<GetOnClauseRelationshipViewModel>(strQuery, sqlParamater).ToList();
                        rs.OnClauses = onClauses;
                    }
                    rs.TableIndex = model.TableIndex;
                }
                return rs;
            }
        }


        /// <summary>
        /// Loads a view by id and maps it to a detail model, resolving its status text. It then
        /// lists every tQQSQLExecs row whose FromObjectName equals the view's SQLName. The request
        /// model only supplies the DatabaseId for the active check.
        /// </summary>
        private GetImportedViewDetailViewModel GetDetailImportedViewMSSQL(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            using (SQLServerEQQueryEntities dbContext = new SQLServerEQQueryEntities())
            {
                var userData = dbContext.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userData == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var dbSetting = dbContext.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (dbSetting == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var data = dbContext.tQQSQLViews.Where(s => s.SQLViewId == id).FirstOrDefault();
                if (data == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var rs = Mapper.Map<GetImportedViewDetailViewModel>(data);
                // If no status row has this StatusId, Status is null rather than an error.
                rs.Status = dbContext.tQQStatus.Where(a => a.StatusId == rs.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                // The Where filter runs in SQL. AsEnumerable moves the following Select into
                // memory, because Mapper.Map cannot be translated into a database query.
                var sqlExec = dbContext.tQQSQLExecs.Where(a => a.FromObjectName.Equals(rs.SQLName)).AsEnumerable();
                rs.QueryUsingViewList = sqlExec.Select(f => Mapper.Map<GetQueryUsingViewViewModel>(f)).ToList();

                // Each listed query costs one extra tQQStatus lookup, so a view used by ten
                // queries makes ten more round trips.
                foreach(var item in rs.QueryUsingViewList)
                {
                    item.Status = dbContext.tQQStatus.Where(a => a.StatusId == item.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                }

                return rs;
            }
        }
    }
}
