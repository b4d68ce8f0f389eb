/*
 * Persists changes to a saved SQL view definition in SQL Server through an Entity Framework
 * context. SaveAllViewMSSQL reloads a stored view and sets its status to AllSaved or InProcess
 * depending on whether it already has tables and columns. UpdateConditionListMSSQL writes the
 * submitted view, inserts or updates each condition that passes ValidateConditionList, and deletes
 * stored conditions that were not resubmitted. It then reloads the view and returns its conditions
 * with display labels filled in. Both methods first require an unlocked user and an active
 * database, throwing before anything is written.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {

        private BooleanViewModel SaveAllViewMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            // A fresh context is created per call and disposed at the end, so entities are tracked
            // only within this method.
            using (var db = new SQLServerEQQueryEntities())
            {
                // Users with LockoutEnabled set are treated the same as missing users; a plain
                // Exception is thrown and nothing is saved.
                var userObj = db.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (userObj == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                // The database must exist and be active even though only the view row is changed
                // below.
                var databaseObj = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (databaseObj == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var viewObj = db.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId);
                if (viewObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                // The view is loaded by this context, so its tqQSQLViewTables and
                // tQQSQLViewColumns collections reflect what is stored, not what the caller sent.
                var updatedObj = viewObj.FirstOrDefault();
                if (updatedObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var returnObj = new BooleanViewModel(false);


                updatedObj.DateLastChanged = DateTime.Now;
                // Status is derived from stored relations: for example 2 tables and 0 columns
                // gives InProcess, while 2 tables and 3 columns gives AllSaved. If no status row
                // matches the enum description, StatusId keeps its previous value.
                if (updatedObj.tQQSQLViewTables.Count > 0 && updatedObj.tQQSQLViewColumns.Count > 0)
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var sttObj = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttObj != null)
                    {
                        updatedObj.StatusId = sttObj.StatusId;
                    }
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var sttObj = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttObj != null)
                    {
                        updatedObj.StatusId = sttObj.StatusId;
                    }
                }
                db.tQQSQLViews.Attach(updatedObj);
                db.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;
                // IsSuccess is true when SaveChanges reports at least one written row; returnObj
                // starts as false, so it stays false otherwise.
                returnObj.IsSuccess = db.SaveChanges() > 0;

                return returnObj;
            }
        }

        private UpdateViewConditionsListViewModel UpdateConditionListMSSQL(UpdateCreatedViewBindingModel model, string userId)
        {
            using (var db = new SQLServerEQQueryEntities())
            {
                var userObj = db.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (userObj == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                var databaseObj = db.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (databaseObj == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The view entity is built from the binding model rather than loaded, and marking
                // it Modified below makes every mapped column be written from the model.
                var updatedObj = Mapper.Map<tQQSQLView>(model);

                var viewObj = db.tQQSQLViews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (viewObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                // update view status
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    // Unlike SaveAllViewMSSQL, status here comes from the lists submitted in the
                    // model, not from what is stored.
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var sttObj = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttObj != null)
                    {
                        updatedObj.StatusId = sttObj.StatusId;
                    }
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var sttObj = db.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttObj != null)
                    {
                        updatedObj.StatusId = sttObj.StatusId;
                    }
                }
                // ChangedBy records the user name of the caller checked above.
                updatedObj.ChangedBy = userObj.UserName;
                updatedObj.DateLastChanged = DateTime.Now;
                db.tQQSQLViews.Attach(updatedObj);
                db.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                //update view conditions
                List<int> listUpdatedIDs = new List<int>();
                // This user supplies CreatedBy and ChangedBy for every condition touched in the
                // loop.
                var currentUser = db.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();

                foreach (ViewConditionListBindingModel view in model.ViewConditionsList)
                {
                    // Entries rejected by ValidateConditionList are skipped entirely and never
                    // reach listUpdatedIDs, so a rejected existing condition is removed by the
                    // delete step below.
                    if (ValidateConditionList(view))
                    {
                        var viewObj1 = Mapper.Map<tQQSQLViewCondition>(view);
                        // A SQLViewConditionId of 0 marks a new condition to insert; any other id
                        // is attached and marked Modified as an update of that row.
                        if (viewObj1.SQLViewConditionId == 0)
                        {
                            // Zero foreign keys become null, so a condition not tied to a table or
                            // column stores null instead of pointing at id 0.
                            viewObj1.SQLViewTableId = viewObj1.SQLViewTableId == 0 ? null : viewObj1.SQLViewTableId;
                            viewObj1.TableColumnId = viewObj1.TableColumnId == 0 ? null : viewObj1.TableColumnId;
                            viewObj1.DateLastChanged = DateTime.Now;
                            viewObj1.DateCreated = DateTime.Now;
                            viewObj1.CreatedBy = currentUser.UserName;
                            viewObj1.ChangedBy = currentUser.UserName;
                            db.tQQSQLViewConditions.Add(viewObj1);
                        }
                        else
                        {
                            viewObj1.SQLViewTableId = viewObj1.SQLViewTableId == 0 ? null : viewObj1.SQLViewTableId;
                            viewObj1.TableColumnId = viewObj1.TableColumnId == 0 ? null : viewObj1.TableColumnId;

                            viewObj1.DateLastChanged = DateTime.Now;
                            viewObj1.ChangedBy = currentUser.UserName;

                            // Only ids collected here survive the delete step that follows the
                            // loop.
                            listUpdatedIDs.Add(viewObj1.SQLViewConditionId);
                            db.tQQSQLViewConditions.Attach(viewObj1);
                            db.Entry(viewObj1).State = System.Data.Entity.EntityState.Modified;
                        }
                    }
                }

                //  delete not in list
                var deleteConditions = db.tQQSQLViewConditions.Where(s => s.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(s.SQLViewConditionId)).ToList();
                // The delete query ran before SaveChanges, so conditions added in this call are
                // not in it; with stored ids 5, 6 and 7 and a submission of 5 plus one new
                // condition, 6 and 7 are removed.
                db.tQQSQLViewConditions.RemoveRange(deleteConditions);
                // One SaveChanges commits the view update, inserts, updates and deletes together.
                db.SaveChanges();

                // The view is reloaded with its related collections so the response reflects what
                // was actually saved.
                var updatedViewObj = db.tQQSQLViews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions").Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables").Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();
                if (updatedViewObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                var returnObj = Mapper.Map<GetCreatedViewDetailViewModel>(updatedViewObj);
                // Each condition gets up to three lookups, for column name and data type, table
                // alias and condition type label; a missing reference leaves those fields as
                // mapped, and N conditions cost up to 3N queries.
                for (var i = 0; i < returnObj.ViewConditionsList.Count; i++)
                {
                    var columnId = returnObj.ViewConditionsList[i].TableColumnId;
                    var column = db.tQQTableColumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (column != null)
                    {
                        returnObj.ViewConditionsList[i].ColumnName = column.ColumnName;
                        returnObj.ViewConditionsList[i].IsDataType = column.ISDataType;
                    }
                    var viewTableId = returnObj.ViewConditionsList[i].SQLViewTableId;
                    var viewtable = db.tQQSQLViewTables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewtable != null)
                    {
                        returnObj.ViewConditionsList[i].TableAlias = viewtable.TableAlias;
                    }
                    var conditionId = returnObj.ViewConditionsList[i].ConditionTypeId;
                    var condition = db.tQQConditionTypes.Where(s => s.ConditionTypeId == conditionId).FirstOrDefault();
                    if (condition != null)
                    {
                        returnObj.ViewConditionsList[i].ConditionType = condition.Label;
                    }
                }

                // ViewStatus is read through the reloaded view's tQQStatu navigation, so it shows
                // the status saved above.
                var updatedConditionsListViewModel = new UpdateViewConditionsListViewModel()
                {
                    ViewConditionsList = returnObj.ViewConditionsList,
                    ViewStatus = updatedViewObj.tQQStatu.StatusDescription

                };

                return updatedConditionsListViewModel;
            }
        }

    }
}
