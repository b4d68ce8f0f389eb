/*
 * Saves the condition list of a SQL view to PostgreSQL and returns the refreshed list with the
 * view's status. The method checks the user, database and referenced functions, and stores the
 * view row with a status derived from the tab counts. It then inserts, updates or deletes
 * condition rows and saves once so new conditions get their keys. With those keys it inserts,
 * updates or deletes the function relations that hold each function condition's serialized
 * arguments. A second save follows, then the view is reloaded and each condition is enriched with
 * column, table alias and condition-type labels.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryPostgreSQL : ManageViewRepositoryBase
    {
        // ==================== PostgreSQL Update ====================

        private UpdateViewConditionsListViewModel UpdateConditionListPostgreSQL(UpdateCreatedViewBindingModel model, string userId)
        {
            // One context serves the whole method, so every tracked entity and both SaveChanges
            // calls share the same change tracker until the using block disposes it.
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                // The caller must exist and have LockoutEnabled false; otherwise nothing is read
                // or written.
                var userAsp = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (userAsp == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                // The target database must exist and be active before any view data is touched.
                var database = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive == true);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                // Collects the distinct positive function ids from conditions flagged as having a
                // function, e.g. ids 3, 3 and 7 give the list [3, 7].
                List<int> functionIds = model.ViewConditionsList
                    .Where(s => s.HasFunction == true && s.FunctionId != null && s.FunctionId > 0)
                    .Select(s => (int)s.FunctionId)
                    .Distinct()
                    .ToList();
                if (functionIds.Any())
                {
                    // Loads, in one query, which of the requested ids belong to active functions.
                    HashSet<int> activeFunctionIds = context.tQQSQLFunctions
                        .Where(f => f.IsActive && functionIds.Contains(f.FunctionId))
                        .Select(f => f.FunctionId)
                        .ToHashSet();
                    // FirstOrDefault returns 0 when every id is active, and all ids here are above
                    // 0, so a positive result marks a missing or inactive one; with [3, 7] and
                    // only 3 active, 7 is returned and the method throws.
                    var missingFunctionId = functionIds.FirstOrDefault(id => !activeFunctionIds.Contains(id));
                    if (missingFunctionId > 0)
                    {
                        throw new Exception(string.Format("{0} is not found.", "Function"));
                    }
                }
                // The view entity is built from the binding model, not loaded; Any below only
                // tests that the id exists, so no tracked copy is loaded before Attach.
                var updatedObj = Mapper.Map<tQQSQLView>(model);
                var viewOrg = context.tQQSQLViews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (!viewOrg.Any())
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // Update View's Status - SaveProgress
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    // If there is at least one Item in Selecting Columns tab and Select Criteria tab so will change to "Status All Saved"
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    // If no status row matches the description, StatusId keeps whatever the
                    // mapping gave it.
                    var statusAll = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (statusAll != null)
                    {
                        updatedObj.StatusId = statusAll.StatusId;
                    }
                }
                else
                {
                    // Else if there is no Item in Selecting Columns tab or Select Criteria tab so will change to "Status In Process"
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var statusFirst = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (statusFirst != null)
                    {
                        updatedObj.StatusId = statusFirst.StatusId;
                    }
                }
                // Update Table - tQQSQLView
                updatedObj.ChangedBy = userAsp.UserName;
                updatedObj.DateLastChanged = DateTime.Now;
                // Attaching and marking the entity Modified writes every mapped column of the
                // view, not only the ones the client changed.
                context.tQQSQLViews.Attach(updatedObj);
                context.Entry(updatedObj).State = EntityState.Modified;

                // Ids of existing conditions that were resent; conditions of this view not listed
                // here are deleted below.
                List<int> listUpdatedIDs = new List<int>();
                // Ids of function relations that are kept; relations tied to a condition but
                // absent here are deleted below.
                List<int> listUpdatedFuncRelIDs = new List<int>();

                var user = context.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);

                // Update Table - tQQSQLViewCondition
                List<ViewConditionListBindingModel> updatedFunctionConditions = new List<ViewConditionListBindingModel>();
                // Pairs each condition entity with its binding copy so keys generated on save can
                // be written back to the copy.
                List<Tuple<tQQSQLViewCondition, ViewConditionListBindingModel>> savedConditionPairs = new List<Tuple<tQQSQLViewCondition, ViewConditionListBindingModel>>();
                foreach (var conditionObj in model.ViewConditionsList)
                {
                    // Items that fail validation are skipped; an existing condition skipped this
                    // way is not added to listUpdatedIDs and so is deleted below.
                    if (ValidateConditionList(conditionObj))
                    {
                        // Mapping to the entity and back gives a binding object with entity-shaped
                        // values; the category ids and parameter infos are then copied by hand
                        // from the incoming item.
                        tQQSQLViewCondition updatedConditionObj = Mapper.Map<tQQSQLViewCondition>(conditionObj);
                        ViewConditionListBindingModel conditionObjForUpdate = Mapper.Map<ViewConditionListBindingModel>(updatedConditionObj);
                        conditionObjForUpdate.FunctionCategoryIds = conditionObj.FunctionCategoryIds;
                        conditionObjForUpdate.FunctionParamInfos = conditionObj.FunctionParamInfos;
                        updatedFunctionConditions.Add(conditionObjForUpdate);
                        // A condition id of 0 marks a new condition, which is inserted; any other
                        // id updates the existing row.
                        if (updatedConditionObj.SQLViewConditionId == 0)
                        {
                            // A new condition must belong to the view being saved.
                            if (updatedConditionObj.SQLViewId != model.SQLViewId)
                            {
                                throw new Exception(string.Format("{0} is not found.", "View"));
                            }

                            // Zero ids become null so the foreign-key columns hold NULL instead of
                            // 0; HasFunction is then recomputed from FunctionId, overriding the
                            // flag sent by the client.
                            updatedConditionObj.SQLViewTableId = updatedConditionObj.SQLViewTableId != 0 ? updatedConditionObj.SQLViewTableId : null;
                            updatedConditionObj.TableColumnId = updatedConditionObj.TableColumnId != 0 ? updatedConditionObj.TableColumnId : null;
                            updatedConditionObj.FunctionId = updatedConditionObj.FunctionId != 0 ? updatedConditionObj.FunctionId : null;
                            updatedConditionObj.HasFunction = updatedConditionObj.FunctionId != null;
                            updatedConditionObj.DateLastChanged = DateTime.Now;
                            updatedConditionObj.DateCreated = DateTime.Now;
                            // Uses the user re-read at the top of the loop, not userAsp.
                            updatedConditionObj.CreatedBy = user.UserName;
                            updatedConditionObj.ChangedBy = user.UserName;
                            context.tQQSQLViewConditions.Add(updatedConditionObj);
                        }
                        else
                        {
                            updatedConditionObj.SQLViewTableId = updatedConditionObj.SQLViewTableId != 0 ? updatedConditionObj.SQLViewTableId : null;
                            updatedConditionObj.TableColumnId = updatedConditionObj.TableColumnId != 0 ? updatedConditionObj.TableColumnId : null;
                            updatedConditionObj.FunctionId = updatedConditionObj.FunctionId != 0 ? updatedConditionObj.FunctionId : null;
                            updatedConditionObj.HasFunction = updatedConditionObj.FunctionId != null;
                            updatedConditionObj.DateLastChanged = DateTime.Now;
                            updatedConditionObj.ChangedBy = user.UserName;
                            // Recording the id keeps this condition out of the delete query below.
                            listUpdatedIDs.Add(updatedConditionObj.SQLViewConditionId);
                            context.tQQSQLViewConditions.Attach(updatedConditionObj);
                            context.Entry(updatedConditionObj).State = EntityState.Modified;
                            // Excluding the creation fields keeps the original creator and
                            // creation date when the row is updated.
                            context.Entry(updatedConditionObj).Property(p => p.CreatedBy).IsModified = false;
                            context.Entry(updatedConditionObj).Property(p => p.DateCreated).IsModified = false;
                        }
                        savedConditionPairs.Add(new Tuple<tQQSQLViewCondition, ViewConditionListBindingModel>(updatedConditionObj, conditionObjForUpdate));
                    }
                }

                // The query runs against the database, so new conditions added to the context
                // above are not returned and are not removed.
                var conditionsDeleteOldData = context.tQQSQLViewConditions.Where(s => s.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(s.SQLViewConditionId)).ToList();
                context.tQQSQLViewConditions.RemoveRange(conditionsDeleteOldData);
                // The first save is needed so new conditions get their generated ids before
                // function relations reference them.
                context.SaveChanges();

                // Update View Condition Id for foreign key
                foreach (var (savedCondition, modelCondition) in savedConditionPairs)
                {
                    // The binding copies in the pairs are the same objects held in
                    // updatedFunctionConditions, so this gives those items their saved condition
                    // ids.
                    modelCondition.SQLViewConditionId = savedCondition.SQLViewConditionId;
                }

                // Update FunctionRelation for function conditions
                foreach (var item in updatedFunctionConditions)
                {
                    // A function condition whose id is still 0 gets a new relation; every other
                    // item goes to the update path.
                    if (item.HasFunction && item.SQLViewConditionId == 0)
                    {
                        // Looks up the matching item in the same list to take its condition id for
                        // the new relation.
                        var conditionId = updatedFunctionConditions.FirstOrDefault(c => c.SQLViewId == item.SQLViewId && item.SQLViewConditionId == c.SQLViewConditionId);
                        var arg = new SQLViewFunctionArgBindingModel
                        {
                            FunctionId = item.FunctionId,
                            FunctionParamInfos = item.FunctionParamInfos
                        };
                        // Builds the argument node from the function id and parameter infos; a
                        // null node stores a null ArgsJson.
                        var argNode = CreateSQLFunctionArg(arg);

                        // Debug logging for args creation
                        if (_log.IsDebugEnabled)
                        {
                            var debugLog = new System.Text.StringBuilder();
                            debugLog.AppendLine($"=== PostgreSQL New Function Relation Debug - {DateTime.Now} ===");
                            debugLog.AppendLine($"FunctionId: {item.FunctionId}");
                            if (argNode?.Args != null)
                            {
                                foreach (var a in argNode.Args)
                                {
                                    debugLog.AppendLine($"  New Arg: {a.ParameterName}, DataType: '{a.DataType}', Value: {a.ConstantValue}");
                                }
                            }
                            debugLog.AppendLine($"ArgsJson to save: {JsonConvert.SerializeObject(argNode)}");
                            _log.Debug(debugLog.ToString());
                        }

                        // Each relation created or updated here is stored with type CALLS and
                        // order index 1.
                        tQQSQLFunctionRelation newFunctionRelation = new tQQSQLFunctionRelation()
                        {
                            FunctionId = (int)item.FunctionId,
                            SQLViewId = item.SQLViewId,
                            SQLViewConditionId = conditionId?.SQLViewConditionId,
                            RelationType = "CALLS",
                            ArgsJson = argNode != null ? JsonConvert.SerializeObject(argNode) : null,
                            OrderIndex = 1,
                            CreatedDate = DateTime.Now
                        };
                        context.tQQSQLFunctionRelations.Add(newFunctionRelation);
                    }
                    else
                    {
                        // An existing relation is matched on function, view and condition
                        // together; changing a condition's function finds none and adds a new one.
                        var oldFuntionConditions = context.tQQSQLFunctionRelations.FirstOrDefault(s => s.FunctionId == item.FunctionId && s.SQLViewId == item.SQLViewId && s.SQLViewConditionId == item.SQLViewConditionId);

                        // A found relation is kept even when no argument node is built, since its
                        // id is recorded before the null check.
                        if (oldFuntionConditions != null)
                            listUpdatedFuncRelIDs.Add(oldFuntionConditions.RelationId);

                        var arg = new SQLViewFunctionArgBindingModel
                        {
                            FunctionId = item.FunctionId,
                            FunctionParamInfos = item.FunctionParamInfos
                        };
                        var argNode = CreateSQLFunctionArg(arg);

                        // Debug logging for args update
                        if (_log.IsDebugEnabled)
                        {
                            var debugLog = new System.Text.StringBuilder();
                            debugLog.AppendLine($"=== PostgreSQL Update Function Relation Debug - {DateTime.Now} ===");
                            debugLog.AppendLine($"FunctionId: {item.FunctionId}");
                            if (argNode?.Args != null)
                            {
                                foreach (var a in argNode.Args)
                                {
                                    debugLog.AppendLine($"  Update Arg: {a.ParameterName}, DataType: '{a.DataType}', Value: {a.ConstantValue}");
                                }
                            }
                            debugLog.AppendLine($"ArgsJson to update: {JsonConvert.SerializeObject(argNode)}");
                            _log.Debug(debugLog.ToString());
                        }

                        // With no argument node, nothing is inserted and an existing relation
                        // keeps its old values.
                        if (argNode != null)
                        {
                            if (oldFuntionConditions != null)
                            {
                                oldFuntionConditions.FunctionId = (int)item.FunctionId;
                                oldFuntionConditions.SQLViewId = item.SQLViewId;
                                oldFuntionConditions.SQLViewConditionId = item.SQLViewConditionId;
                                oldFuntionConditions.RelationType = "CALLS";
                                oldFuntionConditions.ArgsJson = argNode != null ? JsonConvert.SerializeObject(argNode) : null;
                                oldFuntionConditions.OrderIndex = 1;
                            }
                            else
                            {
                                // The condition already has a saved id here, so it is used
                                // directly as the relation's condition id.
                                tQQSQLFunctionRelation newFunctionRelation = new tQQSQLFunctionRelation()
                                {
                                    FunctionId = (int)item.FunctionId,
                                    SQLViewId = item.SQLViewId,
                                    SQLViewConditionId = item.SQLViewConditionId,
                                    RelationType = "CALLS",
                                    ArgsJson = argNode != null ? JsonConvert.SerializeObject(argNode) : null,
                                    OrderIndex = 1,
                                    CreatedDate = DateTime.Now
                                };
                                context.tQQSQLFunctionRelations.Add(newFunctionRelation);
                            }
                        }
                    }
                }
                // Only relations bound to a condition are candidates; view-level relations with a
                // null condition id are left alone, and relations added above are not yet in the
                // database.
                var funcDeleteOldData = context.tQQSQLFunctionRelations.Where(s => s.SQLViewId == model.SQLViewId && s.SQLViewConditionId != null && !listUpdatedFuncRelIDs.Contains(s.RelationId)).ToList();
                context.tQQSQLFunctionRelations.RemoveRange(funcDeleteOldData);

                // The second save writes the relation inserts, updates and deletions.
                context.SaveChanges();
                // Reloads the view with its columns, conditions, join columns and tables so the
                // response shows what was stored.
                var viewResult = context.tQQSQLViews
                    .Include(v => v.tQQSQLViewColumns)
                    .Include(v => v.tQQSQLViewConditions)
                    .Include(v => v.tQQSQLViewJoinColumns)
                    .Include(v => v.tQQSQLViewTables)
                    .Where(s => s.SQLViewId == model.SQLViewId)
                    .FirstOrDefault();
                if (viewResult == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var createdView = Mapper.Map<GetCreatedViewDetailViewModel>(viewResult);
                // Each condition costs up to three more queries to fill in column name and type,
                // table alias and condition-type label; a missing match leaves that field unset.
                for (int i = 0; i < createdView.ViewConditionsList.Count; i++)
                {
                    var columnId = createdView.ViewConditionsList[i].TableColumnId;
                    var column = context.tQQTableColumns.FirstOrDefault(s => s.TableColumnId == columnId);
                    if (column != null)
                    {
                        createdView.ViewConditionsList[i].ColumnName = column.ColumnName;
                        createdView.ViewConditionsList[i].IsDataType = column.ISDataType;
                    }
                    var viewTableId = createdView.ViewConditionsList[i].SQLViewTableId;
                    var viewTable = context.tQQSQLViewTables.FirstOrDefault(s => s.SQLViewTableId == viewTableId);
                    if (viewTable != null)
                    {
                        createdView.ViewConditionsList[i].TableAlias = viewTable.TableAlias;
                    }
                    var conditionTypeId = createdView.ViewConditionsList[i].ConditionTypeId;
                    var conditionType = context.tQQConditionTypes.FirstOrDefault(s => s.ConditionTypeId == conditionTypeId);
                    if (conditionType != null)
                    {
                        createdView.ViewConditionsList[i].ConditionType = conditionType.Label;
                    }
                }
                // Copy function categories and parameter info to the returned conditions
                var conditionEnumerationWithCategorys = updatedFunctionConditions.Where(c => c.HasFunction);
                foreach (var updatedConditionObj in conditionEnumerationWithCategorys)
                {
                    // The pair supplies the category ids, while the parameter infos come from the
                    // updated item itself.
                    var conditionObj = savedConditionPairs.FirstOrDefault(t => t.Item1.SQLViewConditionId == updatedConditionObj.SQLViewConditionId);
                    var cv = createdView.ViewConditionsList.FirstOrDefault(c => c.SQLViewConditionId == updatedConditionObj.SQLViewConditionId);
                    cv.FunctionCategoryIds = conditionObj.Item2.FunctionCategoryIds;
                    cv.FunctionParamInfos = updatedConditionObj.FunctionParamInfos;
                }
                UpdateViewConditionsListViewModel result = new UpdateViewConditionsListViewModel()
                {
                    ViewConditionsList = createdView.ViewConditionsList,
                    ViewStatus = viewResult.tQQStatus.StatusDescription
                };
                return result;
            }
        }
    }
}
