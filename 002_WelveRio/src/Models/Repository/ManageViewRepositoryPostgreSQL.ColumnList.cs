/*
 * Updates the selected column list of a stored SQL view definition and returns the refreshed
 * column list. It first checks the user, the database, every referenced function and the view,
 * then sets the view's status from whether tables and columns were both supplied. Next it upserts
 * columns, removes the view's columns the request omitted, and saves. It then upserts or removes
 * function relations and saves a second time. Finally it reloads the view and adds table aliases,
 * column names and request-side function info to the result.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryPostgreSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Any failed check throws a plain Exception before anything is saved; the only SaveChanges
        /// calls sit inside the ValidateColumnList block, so the view row update below is written
        /// only when that block runs.
        /// </summary>
        private UpdateViewColumnsListViewModel UpdateColumnListPostgreSQL(UpdateCreatedViewBindingModel model, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                // The user must exist and have LockoutEnabled false; their UserName becomes
                // ChangedBy on the view row.
                var user = context.tQQAspNetUsers
                    .FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                // check db Id
                var db = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (db == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // Collects the distinct function IDs of columns flagged HasFunction with a
                // positive FunctionId, e.g. columns with FunctionId 3, 3 and 5 give [3, 5].
                var functionIds = model.ViewSelectedColumnsList
                    .Where(s => s.HasFunction == true && s.FunctionId > 0)
                    .Select(s => s.FunctionId.Value)
                    .Distinct()
                    .ToList();

                if (functionIds.Any())
                {
                    var activeFunctionIds = context.tQQSQLFunctions
                        .Where(f => f.IsActive && functionIds.Contains(f.FunctionId))
                        .Select(f => f.FunctionId)
                        .ToHashSet();

                    // FirstOrDefault on an int list yields 0 when nothing is missing, and every
                    // listed ID is positive, so a result above 0 means a missing ID. E.g.
                    // requested [3, 5] with only 3 active gives 5 and throws.
                    var missingFunctionId = functionIds.FirstOrDefault(id => !activeFunctionIds.Contains(id));
                    if (missingFunctionId > 0)
                    {
                        throw new Exception("Function is not found.");
                    }
                }

                // check view Id
                var updatedObj = Mapper.Map<tQQSQLView>(model);
                // AsNoTracking keeps this row out of the context, so attaching updatedObj with the
                // same key below does not clash with an already tracked instance. The view must
                // also belong to the request's database.
                var view = context.tQQSQLViews.AsNoTracking().FirstOrDefault(s => s.SQLViewId == updatedObj.SQLViewId);
                if (view == null || view.DatabaseId != model.DatabaseId)
                {
                    throw new Exception("View is not found.");
                }
                // Status is AllSaved only when both controlling tables and selected columns are
                // non-empty, otherwise InProcess. If no status row has that description, StatusId
                // keeps the value mapped from the request.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var status = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var status = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }
                updatedObj.ChangedBy = user.UserName;
                updatedObj.DateLastChanged = DateTime.Now;
                // Attach plus Modified makes SaveChanges write every scalar column of the view row
                // from updatedObj, not just the changed ones.
                context.tQQSQLViews.Attach(updatedObj);
                context.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                var listUpdatedIDs = new List<int>();
                var listUpdatedFuncRelIDs = new List<int>();
                // Queried again by Id alone, without the lockout filter used for user; its
                // UserName stamps the column rows.
                var createdBy = context.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);

                // update tQQSQLViewColumn
                if (ValidateColumnList(model.ViewSelectedColumnsList))
                {
                    foreach (var item in model.ViewSelectedColumnsList)
                    {
                        #region update tQQSQLViewColumn
                        // The request item and the mapped entity are both checked, so a column can
                        // only be saved under the view being edited.
                        if (item.SQLViewId != model.SQLViewId)
                        {
                            throw new Exception("View is not found.");
                        }
                        var viewColumnObj = Mapper.Map<tQQSQLViewColumn>(item);
                        if (viewColumnObj.SQLViewId != model.SQLViewId)
                        {
                            throw new Exception("View is not found.");
                        }
                        // An ID of 0 marks a new column. Zero foreign keys become null, and
                        // HasFunction is recomputed from FunctionId rather than taken from the
                        // request.
                        if (viewColumnObj.SQLViewColumnId == 0)
                        {
                            viewColumnObj.SQLViewTableId = viewColumnObj.SQLViewTableId == 0 ? null : viewColumnObj.SQLViewTableId;
                            viewColumnObj.TableColumnId = viewColumnObj.TableColumnId == 0 ? null : viewColumnObj.TableColumnId;
                            viewColumnObj.FunctionId = viewColumnObj.FunctionId == 0 ? null : viewColumnObj.FunctionId;
                            viewColumnObj.HasFunction = viewColumnObj.FunctionId != null;
                            viewColumnObj.DateLastChanged = DateTime.Now;
                            viewColumnObj.DateCreated = DateTime.Now;
                            viewColumnObj.CreatedBy = createdBy.UserName;
                            viewColumnObj.ChangedBy = createdBy.UserName;
                            context.tQQSQLViewColumns.Add(viewColumnObj);
                        }
                        else
                        {
                            var existingColumnId = viewColumnObj.SQLViewColumnId;
                            // An existing column ID must already belong to this view, so a request
                            // cannot overwrite another view's column by its ID.
                            var columnBelongsToView = context.tQQSQLViewColumns
                                .Any(c => c.SQLViewColumnId == existingColumnId && c.SQLViewId == model.SQLViewId);
                            if (!columnBelongsToView)
                            {
                                throw new Exception("View column is not found.");
                            }
                            viewColumnObj.SQLViewTableId = viewColumnObj.SQLViewTableId == 0 ? null : viewColumnObj.SQLViewTableId;
                            viewColumnObj.TableColumnId = viewColumnObj.TableColumnId == 0 ? null : viewColumnObj.TableColumnId;
                            viewColumnObj.FunctionId = viewColumnObj.FunctionId == 0 ? null : viewColumnObj.FunctionId;
                            viewColumnObj.HasFunction = viewColumnObj.FunctionId != null;
                            viewColumnObj.DateLastChanged = DateTime.Now;
                            viewColumnObj.ChangedBy = createdBy.UserName;
                            // Only existing IDs are recorded. New columns are pending inserts that
                            // the delete query below does not see, so they survive it.
                            listUpdatedIDs.Add(viewColumnObj.SQLViewColumnId);
                            context.tQQSQLViewColumns.Attach(viewColumnObj);
                            context.Entry(viewColumnObj).State = System.Data.Entity.EntityState.Modified;
                            // Excluding CreatedBy and DateCreated from the UPDATE keeps the
                            // original creation audit values.
                            context.Entry(viewColumnObj).Property(p => p.CreatedBy).IsModified = false;
                            context.Entry(viewColumnObj).Property(p => p.DateCreated).IsModified = false;
                        }
                        #endregion
                    }

                    // delete tQQSQLViewColumn
                    var deleted = context.tQQSQLViewColumns
                        .Where(s => s.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(s.SQLViewColumnId))
                        .ToList();

                    // Removes every stored column of the view whose ID was not sent. E.g. stored
                    // 10, 11, 12 and a request with 10 plus one new column removes 11 and 12.
                    context.tQQSQLViewColumns.RemoveRange(deleted);
                    // This save gives new columns their IDs, which the relation step looks up by
                    // NewColumnName.
                    context.SaveChanges();

                    // update tQQSQLFunctionRelation
                    foreach (var item in model.ViewSelectedColumnsList)
                    {
                        // New function columns are matched to their saved row by view and
                        // NewColumnName. With duplicate names the first match is used, and if none
                        // is found the relation gets a null column ID.
                        if (item.HasFunction == true && item.FunctionId != null && item.SQLViewColumnId == 0)
                        {
                            var lastColumn = context.tQQSQLViewColumns
                                .FirstOrDefault(c => c.SQLViewId == item.SQLViewId && item.NewColumnName == c.NewColumnName);

                            var argBindingModel = new SQLViewFunctionArgBindingModel
                            {
                                FunctionId = item.FunctionId,
                                FunctionParamInfos = item.FunctionParamInfos
                            };
                            var funcArgParse = CreateSQLFunctionArg(argBindingModel);

                            // New relations are not added to listUpdatedFuncRelIDs. Like new
                            // columns, they are pending inserts that the delete query below does
                            // not return.
                            var newRelation = new tQQSQLFunctionRelation
                            {
                                FunctionId = item.FunctionId.Value,
                                SQLViewId = item.SQLViewId,
                                SQLViewColumnId = lastColumn?.SQLViewColumnId,
                                RelationType = "CALLS",
                                ArgsJson = funcArgParse != null ? JsonConvert.SerializeObject(funcArgParse) : null,
                                OrderIndex = 1,
                                CreatedDate = DateTime.Now
                            };
                            context.tQQSQLFunctionRelations.Add(newRelation);
                        }
                        else
                        {
                            // Covers existing columns and columns without a function. A relation
                            // found for the same function, view and column is kept by recording
                            // its RelationId.
                            var updatedFuncRelation = context.tQQSQLFunctionRelations
                                .FirstOrDefault(s => s.FunctionId == item.FunctionId && s.SQLViewId == item.SQLViewId && s.SQLViewColumnId == item.SQLViewColumnId);

                            if (updatedFuncRelation != null) listUpdatedFuncRelIDs.Add(updatedFuncRelation.RelationId);

                            var argBindingModel = new SQLViewFunctionArgBindingModel
                            {
                                FunctionId = item.FunctionId,
                                FunctionParamInfos = item.FunctionParamInfos
                            };
                            var funcArgParse = CreateSQLFunctionArg(argBindingModel);
                            // Writes a relation only when CreateSQLFunctionArg returns arguments.
                            // A matched relation whose arguments parse to null is still kept
                            // unchanged, because its ID was already recorded.
                            if (funcArgParse != null)
                            {
                                if (updatedFuncRelation != null)
                                {
                                    updatedFuncRelation.FunctionId = item.FunctionId.Value;
                                    updatedFuncRelation.SQLViewId = item.SQLViewId;
                                    updatedFuncRelation.SQLViewColumnId = item.SQLViewColumnId;
                                    updatedFuncRelation.RelationType = "CALLS";
                                    updatedFuncRelation.ArgsJson = funcArgParse != null ? JsonConvert.SerializeObject(funcArgParse) : null;
                                    updatedFuncRelation.OrderIndex = 1;
                                }
                                else
                                {
                                    var newRelation = new tQQSQLFunctionRelation
                                    {
                                        FunctionId = item.FunctionId.Value,
                                        SQLViewId = item.SQLViewId,
                                        SQLViewColumnId = item.SQLViewColumnId,
                                        RelationType = "CALLS",
                                        ArgsJson = funcArgParse != null ? JsonConvert.SerializeObject(funcArgParse) : null,
                                        OrderIndex = 1,
                                        CreatedDate = DateTime.Now
                                    };
                                    context.tQQSQLFunctionRelations.Add(newRelation);
                                }
                            }
                        }
                    }

                    // delete tQQSQLFunctionRelation
                    var deleteRelations = context.tQQSQLFunctionRelations
                        .Where(s => s.SQLViewId == model.SQLViewId && s.SQLViewColumnId != null && !listUpdatedFuncRelIDs.Contains(s.RelationId))
                        .ToList();

                    context.tQQSQLFunctionRelations.RemoveRange(deleteRelations);
                    context.SaveChanges();
                }

                // get prepared view columns
                var createdView = context.tQQSQLViews
                    .Include(v => v.tQQSQLViewColumns)
                    .Include(v => v.tQQSQLViewConditions)
                    .Include(v => v.tQQSQLViewJoinColumns)
                    .Include(v => v.tQQSQLViewTables)
                    .Where(s => s.SQLViewId == model.SQLViewId)
                    .FirstOrDefault();
                if (createdView == null)
                {
                    throw new Exception("View is not found.");
                }

                var viewDetail = Mapper.Map<GetCreatedViewDetailViewModel>(createdView);

                // Runs two lookups per column to fill TableAlias from the view table and
                // ColumnName and IsDataType from the table column. A missing row leaves that field
                // as mapped.
                for (var i = 0; i < viewDetail.ViewSelectedColumnsList.Count; i++)
                {
                    var viewTableId = viewDetail.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTable = context.tQQSQLViewTables.FirstOrDefault(s => s.SQLViewTableId == viewTableId);
                    if (viewTable != null)
                    {
                        viewDetail.ViewSelectedColumnsList[i].TableAlias = viewTable.TableAlias;
                    }

                    var columnId = viewDetail.ViewSelectedColumnsList[i].TableColumnId;
                    var tableColumn = context.tQQTableColumns.FirstOrDefault(s => s.TableColumnId == columnId);
                    if (tableColumn != null)
                    {
                        viewDetail.ViewSelectedColumnsList[i].ColumnName = tableColumn.ColumnName;
                        viewDetail.ViewSelectedColumnsList[i].IsDataType = tableColumn.ISDataType;
                    }
                }

                // FunctionCategoryIds and FunctionParamInfos come from the request, matched by
                // NewColumnName. Result columns with no matching name keep their mapped values.
                foreach (var item in model.ViewSelectedColumnsList.Where(c => c.HasFunction == true))
                {
                    var updateCol = viewDetail.ViewSelectedColumnsList.FirstOrDefault(c => c.NewColumnName == item.NewColumnName);
                    if (updateCol == null)
                    {
                        continue;
                    }
                    updateCol.FunctionCategoryIds = item.FunctionCategoryIds;
                    updateCol.FunctionParamInfos = item.FunctionParamInfos;
                }

                var result = new UpdateViewColumnsListViewModel();
                result.ViewSelectedColumnsList = viewDetail.ViewSelectedColumnsList;
                // The status description is read from the reloaded view's tQQStatus navigation,
                // reflecting the status chosen above once it has been saved.
                result.ViewStatus = createdView.tQQStatus.StatusDescription;
                return result;
            }
        }

    }
}
