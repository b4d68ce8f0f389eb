/*
 * Updates a stored SQL view definition in the MySQL store by replacing either its filter
 * conditions or its selected columns with the list in the request, then returns the refreshed list
 * with display details filled in. Both methods run the same steps in order: check that the user is
 * not locked out and the database is active, map the request onto the view entity and choose its
 * status, and attach the view as modified. They then add or update child rows, delete the view's
 * child rows that the request left out, save, reload the view, and copy column names, table
 * aliases and labels from lookup tables into the result. Each call uses its own context, so all
 * pending changes are written by a single SaveChanges.
 */
namespace WelveRio.Models.Repository
{
    using Helpers;
    using IRepository;
    using Models.ModelContexts.MySQLContext;
    using Models.DataControllerModels;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Data;
    using System.Data.Entity;
    using AutoMapper;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Newtonsoft.Json;
    using System.Web.Http;

    public partial class ManageViewRepository : IManageViewRepository
    {
        #region UpdateTable
        /// <summary>
        /// Syncs the view's condition rows with model.ViewConditionsList and returns the saved
        /// conditions plus the view's status text; userId must belong to a user whose
        /// LockoutEnabled is false.
        /// </summary>
        internal UpdateViewConditionsListViewModel UpdateConditionListMySQL(UpdateCreatedViewBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
            {
                // A locked-out user counts as missing, so the whole update is refused before
                // anything is attached or written.
                var existingUser = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled)
                    .FirstOrDefault();
                if (existingUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var existingDatabase = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive)
                    .FirstOrDefault();
                if (existingDatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The view row is rebuilt from the request, not loaded, so every mapped column of
                // tqqsqlview is overwritten with the request's values when saved.
                var updatedObj = Mapper.Map<tqqsqlview>(model);

                var existingObject = context.tqqsqlviews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (existingObject == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }

                // Status depends only on the request: both controlling tables and selected columns
                // non-empty gives AllSaved, otherwise InProcess; if no tqqstatus row matches the
                // description, StatusId keeps whatever the mapping produced.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var sttByDescription = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttByDescription != null)
                    {
                        updatedObj.StatusId = sttByDescription.StatusId;
                    }
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var sttByDescription = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttByDescription != null)
                    {
                        updatedObj.StatusId = sttByDescription.StatusId;
                    }
                }

                updatedObj.ChangedBy = existingUser.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                // Attaching and marking Modified issues an UPDATE of all columns by key without a
                // prior read of the row.
                context.tqqsqlviews.Attach(updatedObj);
                context.Entry(updatedObj).State = EntityState.Modified;

                List<int> listUpdatedIDs = new List<int>();
                // Same Id as existingUser, which was already found, so user is not null here.
                var user = context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                foreach (var item in model.ViewConditionsList)
                {
                    // Items that fail validation are neither added nor listed as updated, so an
                    // existing condition that fails here is deleted by the cleanup below.
                    if (ValidateConditionList(item))
                    {
                        var obj = Mapper.Map<tqqsqlviewcondition>(item);

                        // Id 0 marks a new condition; any other Id is treated as an existing row
                        // to update.
                        if (obj.SQLViewConditionId == 0)
                        {
                            // A new condition must point at the view being edited, so a request
                            // cannot add conditions to a different view.
                            if (obj.SQLViewId != model.SQLViewId)
                            {
                                throw new Exception(string.Format("{0} is not found.", "View"));
                            }

                            // Zero means no table or column chosen and is stored as a null foreign
                            // key, e.g. TableColumnId 0 becomes null while 15 stays 15.
                            obj.SQLViewTableId = obj.SQLViewTableId == 0 ? null : obj.SQLViewTableId;
                            obj.TableColumnId = obj.TableColumnId == 0 ? null : obj.TableColumnId;
                            obj.DateLastChanged = DateTime.Now;
                            obj.DateCreated = DateTime.Now;
                            obj.CreatedBy = user.UserName;
                            obj.ChangedBy = user.UserName;
                            context.tqqsqlviewconditions.Add(obj);
                        }
                        else
                        {
                            obj.SQLViewTableId = obj.SQLViewTableId == 0 ? null : obj.SQLViewTableId;
                            obj.TableColumnId = obj.TableColumnId == 0 ? null : obj.TableColumnId;
                            obj.DateLastChanged = DateTime.Now;
                            obj.ChangedBy = user.UserName;
                            listUpdatedIDs.Add(obj.SQLViewConditionId);
                            context.tqqsqlviewconditions.Attach(obj);
                            context.Entry(obj).State = EntityState.Modified;
                            // The mapped object carries no creation data, so these two columns are
                            // left out of the UPDATE to keep the values first stored.
                            context.Entry(obj).Property(p => p.CreatedBy).IsModified = false;
                            context.Entry(obj).Property(p => p.DateCreated).IsModified = false;
                        }
                    }
                }

                // Only kept Ids count as present; new conditions are still pending inserts and not
                // in the database yet, so this query cannot pick them up for removal.
                var conditionsNotIncludedInTheRequest = context.tqqsqlviewconditions.Where(s => s.SQLViewId == model.SQLViewId 
                    && !listUpdatedIDs.Contains(s.SQLViewConditionId)).ToList();
                context.tqqsqlviewconditions.RemoveRange(conditionsNotIncludedInTheRequest);

                // Commits the view update, inserts, updates and deletes together.
                context.SaveChanges();

                // Reloads the view with its child collections so the result reflects what was just
                // saved, including any database-generated Ids.
                var returnObj = context.tqqsqlviews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions")
                        .Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables").Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();
                if (returnObj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }

                var result = Mapper.Map<GetCreatedViewDetailViewModel>(returnObj);

                // Each condition triggers three lookups; a missing lookup row leaves that display
                // field at its mapped value instead of failing.
                for (int i = 0; i < result.ViewConditionsList.Count; i++)
                {
                    //get colums info
                    int columnId = result.ViewConditionsList[i].TableColumnId;
                    // A condition stored with a null column maps to an Id that matches no
                    // tqqtablecolumns row here, so ColumnName stays unset.
                    var tableColumn = context.tqqtablecolumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (tableColumn != null)
                    {
                        result.ViewConditionsList[i].ColumnName = tableColumn.ColumnName;
                        result.ViewConditionsList[i].IsDataType = tableColumn.ISDataType;
                    }

                    //get view table info
                    int viewTableId = result.ViewConditionsList[i].SQLViewTableId;
                    var viewTable = context.tqqsqlviewtables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTable != null)
                    {
                        result.ViewConditionsList[i].TableAlias = viewTable.TableAlias;
                    }

                    //get condition type info
                    int conditionTypeId = result.ViewConditionsList[i].ConditionTypeId;
                    // ConditionType receives the Label of the condition type, the text shown for
                    // the operator.
                    var condType = context.tqqconditiontypes.Where(s => s.ConditionTypeId == conditionTypeId).FirstOrDefault();
                    if (condType != null)
                    {
                        result.ViewConditionsList[i].ConditionType = condType.Label;
                    }
                }

                var prePopulateResult = new UpdateViewConditionsListViewModel();
                prePopulateResult.ViewConditionsList = result.ViewConditionsList;
                // The status text comes from the reloaded view, so it shows the AllSaved or
                // InProcess choice made above when that status row exists.
                prePopulateResult.ViewStatus = returnObj.tqqstatu.StatusDescription;

                return prePopulateResult;
            }
        }

        /// <summary>
        /// Syncs the view's selected column rows with model.ViewSelectedColumnsList and returns the
        /// saved columns plus the view's status text, using the same checks and status rule as the
        /// condition update.
        /// </summary>
        internal UpdateViewColumnsListViewModel UpdateColumnListMySQL(UpdateCreatedViewBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
            {
                var existingUser = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled)
                    .FirstOrDefault();
                if (existingUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var existingDatabase = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive)
                    .FirstOrDefault();
                if (existingDatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var updatedObj = Mapper.Map<tqqsqlview>(model);

                var existingObject = context.tqqsqlviews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (existingObject == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }

                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var sttByDescription = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttByDescription != null)
                    {
                        updatedObj.StatusId = sttByDescription.StatusId;
                    }
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var sttByDescription = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttByDescription != null)
                    {
                        updatedObj.StatusId = sttByDescription.StatusId;
                    }
                }

                updatedObj.ChangedBy = existingUser.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                context.tqqsqlviews.Attach(updatedObj);
                context.Entry(updatedObj).State = EntityState.Modified;

                List<int> listUpdatedIDs = new List<int>();
                var user = context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                // The whole list is validated at once; SaveChanges sits inside this branch, so
                // when validation fails nothing is written, including the view's status change,
                // and the result shows the columns already stored.
                if (ValidateColumnList(model.ViewSelectedColumnsList))
                {
                    foreach (var item in model.ViewSelectedColumnsList)
                    {
                        var obj = Mapper.Map<tqqsqlviewcolumn>(item);

                        // Id 0 marks a new column row; unlike the conditions path, its SQLViewId
                        // is not compared with the request's view.
                        if (obj.SQLViewColumnId == 0)
                        {
                            // Zero Ids become null foreign keys, e.g. SQLViewTableId 0 is stored
                            // as null.
                            obj.SQLViewTableId = obj.SQLViewTableId == 0 ? null : obj.SQLViewTableId;
                            obj.TableColumnId = obj.TableColumnId == 0 ? null : obj.TableColumnId;
                            obj.DateLastChanged = DateTime.Now;
                            obj.DateCreated = DateTime.Now;
                            obj.CreatedBy = user.UserName;
                            obj.ChangedBy = user.UserName;
                            context.tqqsqlviewcolumns.Add(obj);
                        }
                        else
                        {
                            obj.SQLViewTableId = obj.SQLViewTableId == 0 ? null : obj.SQLViewTableId;
                            obj.TableColumnId = obj.TableColumnId == 0 ? null : obj.TableColumnId;
                            obj.DateLastChanged = DateTime.Now;
                            obj.ChangedBy = user.UserName;
                            listUpdatedIDs.Add(obj.SQLViewColumnId);
                            context.tqqsqlviewcolumns.Attach(obj);
                            context.Entry(obj).State = EntityState.Modified;
                            // Creation fields are excluded from the UPDATE so the original creator
                            // and date survive.
                            context.Entry(obj).Property(p => p.CreatedBy).IsModified = false;
                            context.Entry(obj).Property(p => p.DateCreated).IsModified = false;
                        }
                    }

                    // Any stored column of this view whose Id was not sent for update is deleted;
                    // pending new rows are not in the database yet, so this query does not return
                    // them.
                    var columnNotIncludedInRequest = context.tqqsqlviewcolumns.Where(s => s.SQLViewId == model.SQLViewId
                        && !listUpdatedIDs.Contains(s.SQLViewColumnId)).ToList();
                    context.tqqsqlviewcolumns.RemoveRange(columnNotIncludedInRequest);

                    context.SaveChanges();
                }

                // Reloads the saved view with its child collections to build the response.
                var returnObj = context.tqqsqlviews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions")
                        .Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables").Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();
                if (returnObj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }

                var result = Mapper.Map<GetCreatedViewDetailViewModel>(returnObj);

                // Fills TableAlias and column details per selected column with one query each;
                // unmatched Ids leave those fields unchanged.
                for (int i = 0; i < result.ViewSelectedColumnsList.Count; i++)
                {
                    //get viewTable info
                    int viewTableId = result.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTable = context.tqqsqlviewtables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTable != null)
                    {
                        result.ViewSelectedColumnsList[i].TableAlias = viewTable.TableAlias;
                    }

                    //get colums info
                    int columnId = result.ViewSelectedColumnsList[i].TableColumnId;
                    var tableColumn = context.tqqtablecolumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (tableColumn != null)
                    {
                        result.ViewSelectedColumnsList[i].ColumnName = tableColumn.ColumnName;
                        result.ViewSelectedColumnsList[i].IsDataType = tableColumn.ISDataType;
                    }
                }

                var prePopulateResult = new UpdateViewColumnsListViewModel();
                prePopulateResult.ViewSelectedColumnsList = result.ViewSelectedColumnsList;
                // Reports the status stored on the reloaded view, which also reflects whether the
                // save above ran.
                prePopulateResult.ViewStatus = returnObj.tqqstatu.StatusDescription;

                return prePopulateResult;
            }
        }
        #endregion
    }
}
