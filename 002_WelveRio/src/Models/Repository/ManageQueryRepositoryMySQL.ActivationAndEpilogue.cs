/*
 * Manages stored queries in the MySQL catalog: activating a query, marking its columns as saved,
 * listing the columns of a source table or view, and updating a query's epilogue and status. Each
 * method opens its own context from _mySQLEQQDbContext and runs the same guards first. The user
 * must exist and not be locked out, _utilityWrapper must confirm the database belongs to the user,
 * and the database row must be active; any failure throws a plain Exception with a message. Status
 * ids are looked up in tqqstatus by the enum's description text. Writes attach the entity, mark it
 * Modified and report success as SaveChanges returning a positive count.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.MySQLContext;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Models.Repository
{
    public partial class ManageQueryRepositoryMySQL : ManageQueryRepositoryBase
    {
        /// <summary>
        /// activates a Query for a user database Id; true if successful
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="userId">The user id.</param>
        /// <returns></returns>
        private BooleanViewModel ActivateQueryMySQL(UpdateQueryStatusBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                // A user whose LockoutEnabled flag is true is treated as inactive and rejected
                // here, just like a missing id.
                tqqaspnetuser userObj = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userObj == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // The ownership check runs before the database row is read, and both checks throw
                // the same message, so a caller cannot tell an unowned database from an inactive
                // one.
                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // dbObj is needed later for its Database name, which the license check uses.
                tqqdatabase dbObj = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (dbObj == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                IQueryable<tqqsqlexec> tqqObj = context.tqqsqlexecs.Where(s => s.SQLExecId == model.SQLExecId);

                if (tqqObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", EntityTypes.Query));
                }

                // FirstOrDefault is what actually hits the table; an unknown SQLExecId ends here
                // with a "not found" exception.
                tqqsqlexec updatedObj = tqqObj.FirstOrDefault();
                if (updatedObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", EntityTypes.Query));
                }

                // The view rule applies only when FromObjectName matches a registered view's
                // SQLName. If no view matches, or no Active status row exists, the check is
                // skipped and activation goes on.
                tqqsqlview tqqview = context.tqqsqlviews.Where(a => a.SQLName.Equals(updatedObj.FromObjectName)).FirstOrDefault();
                if (tqqview != null)
                {
                    string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                    tqqstatu stts = context.tqqstatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                    if (stts != null)
                    {
                        if (tqqview.StatusId != stts.StatusId)
                        {
                            //status not active
                            throw new Exception("View To Use is not active.");
                        }
                    }
                }

                // When a CollectionId is set, it must name one of the query's creator columns. For
                // example, CollectionId "OrderId" with columns {Id, Name} throws, while an empty
                // CollectionId skips the check.
                if (!string.IsNullOrEmpty(updatedObj.CollectionId))
                {
                    var creatorColTemp = updatedObj.tqqsqlcreatorcolumns.Where(s => s.ColumnName == updatedObj.CollectionId).FirstOrDefault();
                    if (creatorColTemp == null)
                    {
                        throw new Exception(string.Format("Collection Id field name '{0}' does not exist in list of columns!", updatedObj.CollectionId));
                    }
                }

                // The result starts as false and becomes true only through the save at the end.
                BooleanViewModel bvm = new BooleanViewModel(false);

                //valid "transition"
                string sttStrGen = Utility.GetEnumDescription(Constants.Status.Generated);
                tqqstatu generatedStatus = context.tqqstatus.Where(a => a.StatusDescription == sttStrGen).FirstOrDefault();
                string sttStrInact = Utility.GetEnumDescription(Constants.Status.Inactive);
                tqqstatu inActiveStatus = context.tqqstatus.Where(a => a.StatusDescription == sttStrInact).FirstOrDefault();

                string sttStrAllSaved = Utility.GetEnumDescription(Constants.Status.AllSaved);
                tqqstatu allSavedStatus = context.tqqstatus.Where(a => a.StatusDescription == sttStrAllSaved).FirstOrDefault();

                // Only a query in Generated or Inactive status may become Active; any other status
                // returns IsSuccess false without saving. If the Generated or Inactive status row
                // is missing from tqqstatus, this whole rule is skipped, and the query is saved
                // with only ChangedBy and DateLastChanged touched.
                if (generatedStatus != null && inActiveStatus != null)
                {
                    if (updatedObj.StatusId == generatedStatus.StatusId || updatedObj.StatusId == inActiveStatus.StatusId)
                    {
                        string sttStr = Utility.GetEnumDescription(Constants.Status.Active);
                        tqqstatu activeStatus = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (activeStatus != null)
                        {
                            // The license limit is checked only when a real transition is about to
                            // happen, keyed by the database name. It covers reactivation from
                            // Inactive as well as first activation.
                            bool existeedLicense = _licenseHelperWrapper.IsExceedActiveQuery(dbObj.Database);
                            if (existeedLicense)
                            {
                                throw new Exception("Number of active queries is exceeded license limitation.");
                            }
                            // If no Active status row exists, StatusId stays as it was, but the
                            // save below still runs.
                            updatedObj.StatusId = activeStatus.StatusId;
                        }
                    }
                    else
                    {
                        bvm.IsSuccess = false;
                        return bvm;
                    }
                }

                // userObj already passed the lockout filter, so the audit name always comes from
                // an unlocked user.
                updatedObj.ChangedBy = userObj.UserName;
                updatedObj.DateLastChanged = System.DateTime.Now;
                // Marking the entity Modified makes the update write every mapped column, not only
                // the ones changed above.
                context.tqqsqlexecs.Attach(updatedObj);
                context.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;
                // SaveChanges returns the number of affected rows, so any positive count counts as
                // success.
                bvm.IsSuccess = context.SaveChanges() > 0;
                return bvm;
            }
        }

        /// <summary>
        /// saves all query for a user database Id; true if successful
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="userId">The user id.</param>
        /// <returns></returns>
        private BooleanViewModel SaveAllQueryMySQL(UpdateQueryStatusBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                tqqaspnetuser userObj = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userObj == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                tqqdatabase dbObj = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (dbObj == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                IQueryable<tqqsqlexec> tqqObj = context.tqqsqlexecs.Where(s => s.SQLExecId == model.SQLExecId);

                if (tqqObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", EntityTypes.Query));
                }

                tqqsqlexec updatedObj = tqqObj.FirstOrDefault();
                if (updatedObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", EntityTypes.Query));
                }
                // This method refreshes DateLastChanged but leaves ChangedBy untouched.
                updatedObj.DateLastChanged = DateTime.Now;
                // The new status follows the stored creator columns: with 3 columns it becomes
                // AllSaved, with 0 it becomes InProcess. If the matching status row is missing,
                // StatusId is left unchanged.
                if (updatedObj.tqqsqlcreatorcolumns.Count > 0)
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    tqqstatu stts = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stts != null)
                    {
                        updatedObj.StatusId = stts.StatusId;
                    }
                }
                else
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    tqqstatu stts = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stts != null)
                    {
                        updatedObj.StatusId = stts.StatusId;
                    }
                }

                context.tqqsqlexecs.Attach(updatedObj);
                context.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                // The result stays false unless the save affects at least one row.
                BooleanViewModel bvm = new BooleanViewModel(false);

                bvm.IsSuccess = context.SaveChanges() > 0;
                return bvm;
            }
        }

        /// <summary>
        /// gets the column data of a specific view for a user database Id
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="userId">The user id.</param>
        /// <returns></returns>
        private QueryViewToUseViewModel GetColumnsOfViewMySQL(QueryViewToUseBindingModel model, string userId)
        {
            // This context serves only the user and database guards; the column lookup itself goes
            // through _executor.
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                tqqaspnetuser userObj = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userObj == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                tqqdatabase dbObj = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (dbObj == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // Reads column metadata for the table or view named by model.FromObjectName. The
                // schema is limited to either the connection's current database or the registered
                // database name. CHARACTER_MAXIMUM_LENGTH is null for non-character columns. Both
                // values are bound as parameters rather than joined into the SQL text.
                string strQuery = @"select COLUMN_NAME as ColumnName,DATA_TYPE as ISDataType,CHARACTER_MAXIMUM_LENGTH as ISMaxChar from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @Table and TABLE_SCHEMA in (DATABASE(), @Schema)";

                MySqlParameter[] param = new MySqlParameter[] { new MySqlParameter() { ParameterName = "@Table", Value = model.FromObjectName, Direction= ParameterDirection.Input }, new MySqlParameter() { ParameterName = "@Schema", Value = dbObj.Database, Direction = ParameterDirection.Input } };
                // If no table in either schema matches the name, viewInfo holds whatever the
                // executor returns for an empty result, and that is passed on as-is.
                List<GetQueryViewColumnViewModel> viewInfo = _executor.ExecuteRawQuery<GetQueryViewColumnViewModel>(strQuery, param);

                QueryViewToUseViewModel qsvm = new QueryViewToUseViewModel()
                {
                    ViewColumnsList = viewInfo,
                };

                return qsvm;
            }
        }

        /// <summary>
        /// updates the query Epilogue with a new value for a user database Id.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="userId">The user id.</param>
        /// <returns></returns>
        private UpdateQueryEpilogueViewModel UpdateEpilogueMySQL(UpdateCreatedQueryBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                tqqaspnetuser userTemp = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userTemp == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                tqqdatabase dbObj = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (dbObj == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The entity is built from the binding model rather than loaded, and it is saved
                // with every column marked Modified. Any column the mapping leaves unset is
                // therefore written back with its default value.
                tqqsqlexec updatedObj = Mapper.Map<tqqsqlexec>(model);

                IQueryable<tqqsqlexec> tqqryQuery = context.tqqsqlexecs.Where(s => s.SQLExecId == updatedObj.SQLExecId);

                if (tqqryQuery == null)
                {
                    throw new Exception(string.Format("{0} is not found.", EntityTypes.Query));
                }

                // Query names must be unique: another row with the same ProcName and a different
                // SQLExecId throws. Renaming a query to its own current name passes.
                tqqsqlexec tqqryNameExist = context.tqqsqlexecs.Where(a => a.ProcName == updatedObj.ProcName && a.SQLExecId != updatedObj.SQLExecId).FirstOrDefault();
                if (tqqryNameExist != null)
                {
                    throw new Exception("Query name is in used.");
                }

                // This is the same view-status rule as in activation: a matching registered view
                // must be Active, and it is skipped when no view or no Active status row is found.
                tqqsqlview tqqview = context.tqqsqlviews.Where(a => a.SQLName.Equals(updatedObj.FromObjectName)).FirstOrDefault();
                if (tqqview != null)
                {
                    string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                    tqqstatu stts = context.tqqstatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                    if (stts != null)
                    {
                        if (tqqview.StatusId != stts.StatusId)
                        {
                            //status not active
                            throw new Exception("View To Use is not active.");
                        }
                    }
                }


                // This lookup has no lockout filter, but userTemp has already passed one for the
                // same id, so it finds that same user.
                tqqaspnetuser user = context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                if (user != null)
                {
                    updatedObj.ChangedBy = user.UserName;
                }
                updatedObj.DateLastChanged = DateTime.Now;
                // A null or empty epilogue is stored as an empty string, so the saved value is
                // never null.
                if (string.IsNullOrEmpty(updatedObj.Epilogue))
                {
                    updatedObj.Epilogue = string.Empty;
                }
                // Here the status is chosen from the model's selected-column list, not from stored
                // creator columns. A non-empty list gives AllSaved and an empty one gives
                // InProcess. A null list would throw before any save.
                if (model.QuerySelectedColumnsList.Count > 0)
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    tqqstatu stts = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stts != null)
                    {
                        updatedObj.StatusId = stts.StatusId;
                    }
                }
                else
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    tqqstatu stts = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stts != null)
                    {
                        updatedObj.StatusId = stts.StatusId;
                    }
                }
                // Attaching the mapped entity makes the context treat it as the existing row with
                // key SQLExecId. The update then overwrites that row with the mapped values.
                context.tqqsqlexecs.Attach(updatedObj);
                context.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                UpdateQueryEpilogueViewModel uqevm = new UpdateQueryEpilogueViewModel();

                uqevm.IsSuccess = context.SaveChanges() > 0;
                // QueryStatus reports the description of the status row that the saved StatusId
                // points to, read through the entity's tqqstatu navigation property.
                uqevm.QueryStatus = updatedObj.tqqstatu.StatusDescription;

                return uqevm;
            }
        }
    }
}
