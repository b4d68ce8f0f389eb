/*
 * Four private SQL Server operations on saved query definitions (tQQSQLExec rows): activating a
 * query, marking it saved, listing the columns of a source object, and updating a query from a
 * bound model. Each one opens its own context from the factory field and runs the same checks in
 * order: the user exists and is not lockout-enabled, the utility wrapper accepts the user for the
 * database id, and that database row is active. The first check that fails throws an Exception
 * carrying a Constants.Messages text. Status rows are found by matching tQQStatus descriptions to
 * enum descriptions of Constants.Status, so a missing status row skips that change without an
 * error.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace WelveRio.Models.Repository
{
    public partial class ManageQueryRepositoryMSSQL : ManageQueryRepositoryBase
    {
        /// <summary>
        /// Moves a query from Generated or Inactive to Active, subject to the license limit, after
        /// checking its source object and CollectionId, and stamps who changed it and when.
        /// </summary>
        private BooleanViewModel ActivateQueryMSSQL(UpdateQueryStatusBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities db = _sQLServerPELRIMEXDbContext.Create())
            {
                // Verify if user id are existing and active for the database

                tQQAspNetUser user = db.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception(Constants.Messages.UserIDNotFound);
                }

                // This ownership check goes through the wrapper and is separate from the
                // active-database lookup below, so both must pass before the query is touched.
                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception(Constants.Messages.DatabaseIDNotValid);
                }


                tQQDatabase database = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception(Constants.Messages.DatabaseIDNotValid);
                }

                // Include eager-loads the creator columns so the CollectionId check further down
                // can read them from the entity loaded here.
                IQueryable<tQQSQLExec> squeryChosen = db.tQQSQLExecs.Include("tQQSQLCreatorColumns").Where(s => s.SQLExecId == model.SQLExecId);

                if (squeryChosen == null)
                {
                    throw new Exception(string.Format(Constants.Messages.NotFoundError, Constants.Messages.TableQuery));
                }

                tQQSQLExec updatedObj = squeryChosen.FirstOrDefault();
                if (updatedObj == null)
                {
                    throw new Exception(string.Format(Constants.Messages.NotFoundError, Constants.Messages.TableQuery));
                }

                // When FromObjectName matches a registered view, that view must be Active. A
                // source that is not in tQQSQLViews passes, and so does any view when no Active
                // status row exists.
                tQQSQLView sqlView = db.tQQSQLViews.Where(a => a.SQLName.Equals(updatedObj.FromObjectName)).FirstOrDefault();
                if (sqlView != null)
                {
                    string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                    tQQStatu stt = db.tQQStatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                    if (stt != null)
                    {
                        if (sqlView.StatusId != stt.StatusId)
                        {
                            throw new Exception(Constants.Messages.SelectedFromNotActive);
                        }
                    }
                }




                // A non-empty CollectionId must equal the name of one of the query's own creator
                // columns. For example, CollectionId "OrderId" against columns "Id" and "Total"
                // throws CollectionIdInvalid.
                if (!String.IsNullOrEmpty(updatedObj.CollectionId))
                {
                    var checkID = updatedObj.tQQSQLCreatorColumns.Where(s => s.ColumnName == updatedObj.CollectionId).FirstOrDefault();
                    if (checkID == null)
                    {
                        throw new Exception(string.Format(Constants.Messages.CollectionIdInvalid, updatedObj.CollectionId));
                    }

                }

                BooleanViewModel result = new BooleanViewModel(false);

                string sttStrGen = Utility.GetEnumDescription(Constants.Status.Generated);
                tQQStatu sttGenerated = db.tQQStatus.Where(a => a.StatusDescription == sttStrGen).FirstOrDefault();

                string sttStrInact = Utility.GetEnumDescription(Constants.Status.Inactive);
                tQQStatu sttInactive = db.tQQStatus.Where(a => a.StatusDescription == sttStrInact).FirstOrDefault();


                string sttStrAllSaved = Utility.GetEnumDescription(Constants.Status.AllSaved);
                tQQStatu sttAllSaved = db.tQQStatus.Where(a => a.StatusDescription == sttStrAllSaved).FirstOrDefault();

                // The status gate runs only when both the Generated and Inactive rows exist. If
                // either is missing, the whole block is skipped and the query is saved with only
                // ChangedBy and the timestamp updated.
                if (sttGenerated != null && sttInactive != null)
                {
                    // A query in any other status, such as already Active, returns IsSuccess false
                    // here and nothing is saved.
                    if ((updatedObj.StatusId == sttGenerated.StatusId) || (updatedObj.StatusId == sttInactive.StatusId))
                    {

                        //condition to activate
                        string sttStr = Utility.GetEnumDescription(Constants.Status.Active);
                        tQQStatu stt = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (stt != null)
                        {
                            // The license count is checked only on an actual transition, using the
                            // database row's Database value. Exceeding it throws before StatusId
                            // changes, so nothing is saved.
                            if (_licenseHelperWrapper.IsExceedActiveQuery(database.Database))
                            {
                                throw new Exception(Constants.Messages.QueryLicenseExceeded);
                            }

                            updatedObj.StatusId = stt.StatusId;

                        }

                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }
                }
                // ChangedBy takes the UserName of the user who passed the lockout check above.
                updatedObj.ChangedBy = user.UserName;
                updatedObj.DateLastChanged = DateTime.Now;


                // The entity was loaded by this same context and is already tracked. Setting
                // Modified marks every property for update, not only the changed ones.
                db.tQQSQLExecs.Attach(updatedObj);

                db.Entry(updatedObj).State = EntityState.Modified;

                // SaveChanges returns the number of affected rows, so one updated row gives true.
                result.IsSuccess = db.SaveChanges() > 0;
                return result;
            }

        }


        /// <summary>
        /// Sets the query to AllSaved when it has any stored creator columns and to InProcess when
        /// it has none, then saves it.
        /// </summary>
        private BooleanViewModel SaveAllQueryMSSQL(UpdateQueryStatusBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities db = _sQLServerPELRIMEXDbContext.Create())
            {

                // Verify if user id are existing and active for the database

                tQQAspNetUser user = db.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception(Constants.Messages.UserIDNotFound);
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception(Constants.Messages.DatabaseIDNotValid);
                }

                tQQDatabase database = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception(Constants.Messages.DatabaseIDNotValid);
                }


                // Unlike ActivateQueryMSSQL, this lookup does not Include the creator columns, so
                // the Count below reads whatever the context provides for that navigation.
                IQueryable<tQQSQLExec> squeryChosen = db.tQQSQLExecs.Where(s => s.SQLExecId == model.SQLExecId);
                if (squeryChosen == null)
                {
                    throw new Exception(string.Format(Constants.Messages.NotFoundError, Constants.Messages.TableQuery));
                }



                tQQSQLExec updatedObj = squeryChosen.FirstOrDefault();
                if (updatedObj == null)
                {
                    throw new Exception(string.Format(Constants.Messages.NotFoundError, Constants.Messages.TableQuery));
                }




                // Only the timestamp is refreshed here; ChangedBy keeps its stored value.
                updatedObj.DateLastChanged = DateTime.Now;

                // With 3 creator columns the status becomes AllSaved, and with 0 it becomes
                // InProcess. If the target status row is missing, StatusId stays as it was.
                if (updatedObj.tQQSQLCreatorColumns.Count > 0)
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    tQQStatu stt = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stt != null)
                    {
                        updatedObj.StatusId = stt.StatusId;

                    }
                }
                else
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    tQQStatu stt = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stt != null)
                    {
                        updatedObj.StatusId = stt.StatusId;
                    }
                }

                db.tQQSQLExecs.Attach(updatedObj);
                db.Entry(updatedObj).State = EntityState.Modified;


                BooleanViewModel vm = new BooleanViewModel(false);

                // Success means at least one row was written by SaveChanges.
                vm.IsSuccess = db.SaveChanges() > 0;
                return vm;
            }
        }


        /// <summary>
        /// Returns the column name, data type and maximum character length of the object named in
        /// FromObjectName, read from INFORMATION_SCHEMA.COLUMNS after the usual user and database
        /// checks.
        /// </summary>
        private QueryViewToUseViewModel GetColumnsOfViewMSSQL(QueryViewToUseBindingModel model, string userId)
        {

            using (SQLServerEQQueryEntities db = _sQLServerPELRIMEXDbContext.Create())
            {
                // Verify if user id are existing and active for the database

                tQQAspNetUser user = db.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception(Constants.Messages.UserIDNotFound);
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception(Constants.Messages.DatabaseIDNotValid);
                }

                tQQDatabase database = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception(Constants.Messages.DatabaseIDNotValid);
                }

                // The aliases match the properties of GetQueryViewColumnViewModel. Matching is on
                // TABLE_NAME only, so objects of that name in several schemas all contribute rows.
                // CHARACTER_MAXIMUM_LENGTH is NULL for non-character types and -1 for max-length
                // types.
                string statement = "select COLUMN_NAME as ColumnName,DATA_TYPE as ISDataType,CHARACTER_MAXIMUM_LENGTH as ISMaxChar from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @Table";
                // The object name is passed as a typed input parameter, not spliced into the
                // statement text.
                System.Data.SqlClient.SqlParameter[] parameters =
                                {
                                new System.Data.SqlClient.SqlParameter
                                {
                                    ParameterName = "@Table",
                                    Value = model.FromObjectName,
                                    Direction = ParameterDirection.Input
                                }
                                };




                // The statement runs through _executor rather than the context, which serves here
                // only for the validation lookups. A name with no matching columns yields no rows.
                List<GetQueryViewColumnViewModel> result = _executor.ExecuteRawQuery<GetQueryViewColumnViewModel>(statement, parameters);



                QueryViewToUseViewModel vm = new QueryViewToUseViewModel()
                {
                    ViewColumnsList = result
                };

                return vm;
            }
        }

        /// <summary>
        /// Builds a new tQQSQLExec from the binding model and saves it over the stored row with the
        /// same SQLExecId. It checks name uniqueness and source status first, then returns the
        /// outcome with the resulting status description.
        /// </summary>
        private UpdateQueryEpilogueViewModel UpdateEpilogueMSSQL(UpdateCreatedQueryBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities db = _sQLServerPELRIMEXDbContext.Create())
            {
                tQQAspNetUser user = db.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception(Constants.Messages.UserIDNotFound);
                }

                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception(Constants.Messages.DatabaseIDNotValid);
                }


                tQQDatabase database = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception(Constants.Messages.DatabaseIDNotValid);
                }


                // Mapping creates a new entity that this context does not yet track. Because it is
                // later marked Modified as a whole, every scalar property is written, including
                // any the model leaves at its default.
                var updatedObj = Mapper.Map<tQQSQLExec>(model);

                IQueryable<tQQSQLExec> squeryChosen = db.tQQSQLExecs.Where(s => s.SQLExecId == updatedObj.SQLExecId);
                if (squeryChosen == null)
                {
                    throw new Exception(string.Format(Constants.Messages.NotFoundError, Constants.Messages.TableQuery));
                }

                // ProcName must be unique among the other queries. Renaming query 5 to a name held
                // by query 8 throws QueryNameInUsed, while keeping query 5's own name passes
                // because its own row is excluded.
                var checkName = db.tQQSQLExecs.Where(a => a.ProcName == updatedObj.ProcName && a.SQLExecId != updatedObj.SQLExecId).FirstOrDefault();
                if (checkName != null)
                {
                    throw new Exception(Constants.Messages.QueryNameInUsed);
                }


                // This is the same Active-view rule as in ActivateQueryMSSQL, applied to the
                // FromObjectName that arrived in the model.
                tQQSQLView sqlView = db.tQQSQLViews.Where(a => a.SQLName.Equals(updatedObj.FromObjectName)).FirstOrDefault();
                if (sqlView != null)
                {
                    string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                    tQQStatu stt = db.tQQStatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                    if (stt != null)
                    {

                        if (sqlView.StatusId != stt.StatusId)
                        {
                            throw new Exception(Constants.Messages.SelectedFromNotActive);
                        }
                    }
                }

                // This lookup is keyed only on the user id, which already passed the lockout
                // check, so ChangedBy gets that user's UserName.
                tQQAspNetUser userPelrimex = db.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                if (userPelrimex != null)
                {
                    updatedObj.ChangedBy = userPelrimex.UserName;
                }

                updatedObj.DateLastChanged = DateTime.Now;

                // A null Epilogue is stored as an empty string.
                if (String.IsNullOrEmpty(updatedObj.Epilogue))
                {
                    updatedObj.Epilogue = String.Empty;
                }

                // The status here follows the model's selected column list, unlike
                // SaveAllQueryMSSQL, which counts the stored creator columns. Any selected columns
                // give AllSaved, and none gives InProcess.
                if (model.QuerySelectedColumnsList.Count > 0)
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    tQQStatu stt = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stt != null)
                    {
                        updatedObj.StatusId = stt.StatusId;

                    }
                }
                else
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    tQQStatu stt = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stt != null)
                    {
                        updatedObj.StatusId = stt.StatusId;
                    }
                }



                // Attaching the mapped copy and marking it Modified makes SaveChanges issue an
                // update of all its columns, keyed by SQLExecId.
                db.tQQSQLExecs.Attach(updatedObj);
                db.Entry(updatedObj).State = EntityState.Modified;


                UpdateQueryEpilogueViewModel vm = new UpdateQueryEpilogueViewModel();
                vm.IsSuccess = db.SaveChanges() > 0;
                // QueryStatus reports the description from the entity's status navigation after
                // the save.
                vm.QueryStatus = updatedObj.tQQStatu.StatusDescription;
                return vm;
            }
        }
    }
}
