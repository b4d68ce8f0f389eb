/*
 * Replaces the filter conditions of one saved SQL view and returns the refreshed condition list
 * along with the view's status text. UpdateConditionListMSSQL does all its work in one context. It
 * first checks the user, the database and every referenced SQL function, then rewrites the view
 * row with a recalculated status, upserts each valid condition and deletes the view's other stored
 * conditions before a first save. A second pass uses the ids from that save to create, update or
 * delete the function-call relations tied to conditions, and saves again. Finally it reloads the
 * view and fills display fields on each condition from column, view-table and condition-type rows.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;
using log4net;
using Newtonsoft.Json.Linq;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Web;
using static WelveRio.Helpers.Constants;
using System.Text;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMSSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Throws a plain Exception when the user, database, a function, the view or a condition
        /// cannot be matched. Every check runs before the first SaveChanges, so a failed check
        /// leaves the stored view untouched.
        /// </summary>
        private UpdateViewConditionsListViewModel UpdateConditionListMSSQL(UpdateCreatedViewBindingModel model, string userId)
        {
            // Every query, attach and save below goes through this one context, so both
            // SaveChanges calls see the same tracked entities. The context is disposed when the
            // method returns.
            using (var connection = _sQLServerPELRIMEXDbContext.Create())
            {
                // Only a user whose LockoutEnabled flag is false passes this check.
                var user = connection.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                //Ensure that the database id is accessible
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                // The database row's Database and Schema values are used further down to confirm
                // that the view lives in this catalog and schema.
                var database = connection.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                #region Validate FunctionIds
                // Collects each distinct positive FunctionId from conditions flagged HasFunction.
                // For example, ids 5, 5, 0 and 7 give [5, 7].
                var functionIds = model.ViewConditionsList
                    .Where(s => s.HasFunction && s.FunctionId.HasValue && s.FunctionId > 0)
                    .Select(s => s.FunctionId.Value)
                    .Distinct()
                    .ToList();

                if (functionIds.Any())
                {
                    var activeFunctionIds = connection.tQQSQLFunctions
                        .Where(f => f.IsActive && functionIds.Contains(f.FunctionId))
                        .Select(f => f.FunctionId)
                        .ToHashSet();

                    // All collected ids are greater than zero, so the default 0 returned by
                    // FirstOrDefault means every id is active. With [5, 7] and only 5 active,
                    // missingId is 7 and the method throws.
                    var missingId = functionIds.FirstOrDefault(id => !activeFunctionIds.Contains(id));
                    if (missingId > 0)
                    {
                        throw new Exception(string.Format("{0} is not found.", "Function"));
                    }
                }
                #endregion

                // Because the entity is attached as Modified further down, every property written
                // on save comes from this mapped model rather than from existingObj.
                tQQSQLView updatedObj = Mapper.Map<tQQSQLView>(model);


                // Loaded without tracking so that attaching updatedObj, which has the same key,
                // does not clash with a tracked instance. The catalog and schema filters reject a
                // view id that belongs to another database.
                var existingObj = connection.tQQSQLViews.AsNoTracking()
                    .Where(s => s.SQLViewId == updatedObj.SQLViewId && s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database && s.SQLSchema == database.Schema)
                    .FirstOrDefault();

                if (existingObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // The status becomes AllSaved only when both the controlling-table list and the
                // selected-column list are non-empty; otherwise it becomes InProcess.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    var allSaved = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var status = connection.tQQStatus.Where(a => a.StatusDescription == allSaved).FirstOrDefault();
                    // When no status row has the matching description, StatusId keeps whatever
                    // value the mapping produced.
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }
                else
                {
                    var allSaved = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var status = connection.tQQStatus.Where(a => a.StatusDescription == allSaved).FirstOrDefault();
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }

                updatedObj.ChangedBy = user.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                // Attaching the entity and setting its state to Modified makes SaveChanges update
                // all of the view's columns without reading the row first.
                connection.tQQSQLViews.Attach(updatedObj);
                connection.Entry(updatedObj).State = EntityState.Modified;

                // listUpdatedIDs holds the ids of existing conditions that are kept;
                // listUpdatedFuncRelIDs holds the ids of function relations that are kept.
                // Anything else for this view is deleted further down.
                var listUpdatedIDs = new List<int>();
                var listUpdatedFuncRelIDs = new List<int>();
                var aspnetUser = connection.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                var listCondition = new List<ViewConditionListBindingModel>();
                // Each tuple pairs a condition entity with the same view-model instance that is
                // stored in listCondition. Writing ids through the tuple therefore also updates
                // listCondition.
                var updatedObjLst = new List<Tuple<tQQSQLViewCondition, ViewConditionListBindingModel>>();

                foreach (var item in model.ViewConditionsList)
                {
                    // An item that fails ValidateConditionList is skipped completely. If it was an
                    // existing condition, its id never reaches listUpdatedIDs, so the stored row
                    // is deleted below.
                    if (ValidateConditionList(item))
                    {
                        var condition = Mapper.Map<tQQSQLViewCondition>(item);
                        // The entity is mapped back to a view model, and the function fields are
                        // copied from the request item onto it.
                        var viewCondition = Mapper.Map<ViewConditionListBindingModel>(condition);
                        viewCondition.FunctionCategoryIds = item.FunctionCategoryIds;
                        viewCondition.FunctionParamInfos = item.FunctionParamInfos;
                        listCondition.Add(viewCondition);

                        // A SQLViewConditionId of 0 marks a new condition to insert. Any other
                        // value is treated as an update to an existing row.
                        if (condition.SQLViewConditionId == 0)
                        {
                            if (condition.SQLViewId != model.SQLViewId)
                            {
                                throw new Exception(string.Format("{0} is not found.", "View"));
                            }

                            // A zero foreign key becomes null. For example, a TableColumnId of 0
                            // is stored as null, while 12 stays 12.
                            condition.SQLViewTableId = condition.SQLViewTableId == 0 ? (int?)null : condition.SQLViewTableId;
                            condition.TableColumnId = condition.TableColumnId == 0 ? (int?)null : condition.TableColumnId;
                            condition.FunctionId = condition.FunctionId == 0 ? (int?)null : condition.FunctionId;
                            // HasFunction is recomputed from the normalized FunctionId, so a
                            // request that claims a function but sends FunctionId 0 is stored
                            // without one.
                            condition.HasFunction = condition.FunctionId.HasValue;
                            condition.DateLastChanged = DateTime.Now;
                            condition.DateCreated = DateTime.Now;
                            condition.CreatedBy = aspnetUser.UserName;
                            condition.ChangedBy = aspnetUser.UserName;

                            connection.tQQSQLViewConditions.Add(condition);
                        }
                        else
                        {
                            condition.SQLViewTableId = condition.SQLViewTableId == 0 ? (int?)null : condition.SQLViewTableId;
                            condition.TableColumnId = condition.TableColumnId == 0 ? (int?)null : condition.TableColumnId;
                            condition.FunctionId = condition.FunctionId == 0 ? (int?)null : condition.FunctionId;
                            condition.HasFunction = condition.FunctionId.HasValue;
                            condition.DateLastChanged = DateTime.Now;
                            condition.ChangedBy = aspnetUser.UserName;

                            var conditionId = condition.SQLViewConditionId;
                            // The ownership check runs without tracking so that it does not load a
                            // tracked copy that would conflict with the Attach of the same key
                            // below.
                            var belongsToView = connection.tQQSQLViewConditions.AsNoTracking()
                                .Any(s => s.SQLViewConditionId == conditionId && s.SQLViewId == model.SQLViewId);
                            // Both the stored row and the incoming item must point at the view
                            // being edited.
                            if (!belongsToView || condition.SQLViewId != model.SQLViewId)
                            {
                                throw new Exception(string.Format("{0} is not found.", "Condition"));
                            }

                            listUpdatedIDs.Add(condition.SQLViewConditionId);
                            connection.tQQSQLViewConditions.Attach(condition);
                            connection.Entry(condition).State = EntityState.Modified;
                            // CreatedBy and DateCreated are excluded from the update so that the
                            // original creation audit values survive.
                            connection.Entry(condition).Property(p => p.CreatedBy).IsModified = false;
                            connection.Entry(condition).Property(p => p.DateCreated).IsModified = false;
                        }

                        // Track the mapping between condition and its view model for FunctionRelation processing
                        updatedObjLst.Add(Tuple.Create(condition, viewCondition));
                    }
                }

                // If the view holds conditions 10, 11 and 12 and the request updates 10 and 12 and
                // adds a new one, condition 11 is removed. New conditions are not in the database
                // yet, so this query cannot match them.
                var oldCondition = connection.tQQSQLViewConditions.Where(s => s.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(s.SQLViewConditionId)).ToList();
                connection.tQQSQLViewConditions.RemoveRange(oldCondition);
                // This first save must happen before relations are built, because new conditions
                // only receive their real ids here.
                connection.SaveChanges();

                // Update ViewConditionListBindingModel with actual database IDs
                foreach (var tuple in updatedObjLst)
                {
                    var conditionEntity = tuple.Item1;
                    var viewConditionModel = tuple.Item2;
                    // Copies each entity's id, including the ids just assigned to inserted rows,
                    // onto the shared view model used by the relation pass.
                    viewConditionModel.SQLViewConditionId = conditionEntity.SQLViewConditionId;
                }

                foreach (var item in listCondition)
                {
                    // This branch handles a function condition whose SQLViewConditionId is still 0
                    // at this point. It always adds a new relation, taking the condition id from
                    // conditionItem.
                    if (item.HasFunction && item.SQLViewConditionId == 0)
                    {
                        var conditionItem = listCondition.FirstOrDefault(c => c.SQLViewId == item.SQLViewId && item.SQLViewConditionId == c.SQLViewConditionId);

                        #region Create args for function relation
                        var tempViewFunctionArgModel = new SQLViewFunctionArgBindingModel()
                        {
                            FunctionId = item.FunctionId,
                            FunctionParamInfos = item.FunctionParamInfos
                        };
                        // The argument model is built from the condition's FunctionId and
                        // FunctionParamInfos. When it is null, ArgsJson is stored as null.
                        var argsModel = CreateSQLFunctionArg(tempViewFunctionArgModel);
                        
                        // Debug: Log what we're actually saving
                        if (_log.IsDebugEnabled)
                        {
                            // The debug text, including a JSON copy of the arguments, is built
                            // only when debug logging is enabled.
                            var debugLog = new StringBuilder();
                            debugLog.AppendLine($"=== New Function Relation Debug - {DateTime.Now} ===");
                            debugLog.AppendLine($"FunctionId: {item.FunctionId}");
                            if (argsModel?.Args != null)
                            {
                                foreach(var arg in argsModel.Args)
                                {
                                    debugLog.AppendLine($"  New Arg: {arg.ParameterName}, DataType: '{arg.DataType}', Value: {arg.ConstantValue}");
                                }
                            }
                            debugLog.AppendLine($"ArgsJson to save: {Newtonsoft.Json.JsonConvert.SerializeObject(argsModel)}");
                            _log.Debug(debugLog.ToString());
                        }
                        #endregion

                        // Every relation written here uses RelationType "CALLS" and OrderIndex 1.
                        var relation = new tQQSQLFunctionRelation
                        {
                            FunctionId = item.FunctionId.Value,
                            SQLViewId = item.SQLViewId,
                            SQLViewConditionId = conditionItem?.SQLViewConditionId,
                            RelationType = "CALLS",
                            ArgsJson = argsModel != null ? Newtonsoft.Json.JsonConvert.SerializeObject(argsModel) : null,
                            OrderIndex = 1,
                            CreatedDate = DateTime.Now
                        };

                        connection.tQQSQLFunctionRelations.Add(relation);
                    }
                    else
                    {
                        // Looks up the relation that matches this function, view and condition.
                        // Its id is recorded whether or not arguments are produced, so it escapes
                        // the cleanup below.
                        var existRel = connection.tQQSQLFunctionRelations.FirstOrDefault(s => s.FunctionId == item.FunctionId && s.SQLViewId == item.SQLViewId && s.SQLViewConditionId == item.SQLViewConditionId);
                        if (existRel != null)
                            listUpdatedFuncRelIDs.Add(existRel.RelationId);

                        #region Update existing or create new relation
                        var tempViewFunctionArgModel = new SQLViewFunctionArgBindingModel()
                        {
                            FunctionId = item.FunctionId,
                            FunctionParamInfos = item.FunctionParamInfos
                        };
                        var argsModel = CreateSQLFunctionArg(tempViewFunctionArgModel);

                        // Debug: Log what we're updating
                        if (_log.IsDebugEnabled)
                        {
                            var debugLog = new StringBuilder();
                            debugLog.AppendLine($"=== Update Function Relation Debug - {DateTime.Now} ===");
                            debugLog.AppendLine($"FunctionId: {item.FunctionId}");
                            if (argsModel?.Args != null)
                            {
                                foreach(var arg in argsModel.Args)
                                {
                                    debugLog.AppendLine($"  Update Arg: {arg.ParameterName}, DataType: '{arg.DataType}', Value: {arg.ConstantValue}");
                                }
                            }
                            debugLog.AppendLine($"ArgsJson to update: {Newtonsoft.Json.JsonConvert.SerializeObject(argsModel)}");
                            _log.Debug(debugLog.ToString());
                        }
                        
                        // When no argument model is produced, nothing is written, and an existing
                        // relation keeps its old values.
                        if (argsModel != null)
                        {
                            if (existRel != null)
                            {
                                // existRel came from a tracked query, so setting its properties is
                                // enough for the next SaveChanges to update it.
                                existRel.FunctionId = item.FunctionId.Value;
                                existRel.SQLViewId = item.SQLViewId;
                                existRel.SQLViewConditionId = item.SQLViewConditionId;
                                existRel.RelationType = "CALLS";
                                existRel.ArgsJson = argsModel != null ? Newtonsoft.Json.JsonConvert.SerializeObject(argsModel) : null;
                                existRel.OrderIndex = 1;
                            }
                            else
                            {
                                // Adds a relation for a condition that did not have one yet.
                                var relationToAdd = new tQQSQLFunctionRelation
                                {
                                    FunctionId = item.FunctionId.Value,
                                    SQLViewId = item.SQLViewId,
                                    SQLViewConditionId = item.SQLViewConditionId,
                                    RelationType = "CALLS",
                                    ArgsJson = argsModel != null ? Newtonsoft.Json.JsonConvert.SerializeObject(argsModel) : null,
                                    OrderIndex = 1,
                                    CreatedDate = DateTime.Now
                                };
                                connection.tQQSQLFunctionRelations.Add(relationToAdd);
                            }
                        }
                        #endregion
                    }
                }

                // Deletes this view's condition-level relations that were not matched above.
                // Relations with a null SQLViewConditionId are left alone, and relations added in
                // this pass are not yet in the database, so this query cannot match them.
                var oldFuncRels = connection.tQQSQLFunctionRelations
                    .Where(s => s.SQLViewId == model.SQLViewId && s.SQLViewConditionId != null && !listUpdatedFuncRelIDs.Contains(s.RelationId))
                    .ToList();
                connection.tQQSQLFunctionRelations.RemoveRange(oldFuncRels);
                // The second save commits the relation inserts, updates and deletes.
                connection.SaveChanges();

                // Reloads the saved view together with its columns, conditions, join columns and
                // tables, so the result reflects what is now stored.
                var lstView = connection.tQQSQLViews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions")
                    .Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables")
                    .Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();

                if(lstView == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                var viewConditionInfo = Mapper.Map<GetCreatedViewDetailViewModel>(lstView);

                // Each condition costs up to three extra lookups: its column, its view table and
                // its condition type. When a lookup finds no row, the matching display fields keep
                // their mapped values.
                for (int index = 0; index < viewConditionInfo.ViewConditionsList.Count; index++)
                {
                    int columnId = viewConditionInfo.ViewConditionsList[index].TableColumnId;
                    var conditionColumn = connection.tQQTableColumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (conditionColumn != null)
                    {
                        viewConditionInfo.ViewConditionsList[index].ColumnName = conditionColumn.ColumnName;
                        viewConditionInfo.ViewConditionsList[index].IsDataType = conditionColumn.ISDataType;
                    }

                    int viewTableId = viewConditionInfo.ViewConditionsList[index].SQLViewTableId;
                    var conditionTable = connection.tQQSQLViewTables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if(conditionTable != null)
                    {
                        viewConditionInfo.ViewConditionsList[index].TableAlias = conditionTable.TableAlias;
                    }

                    int conditionTypeId = viewConditionInfo.ViewConditionsList[index].ConditionTypeId;
                    var conditionType = connection.tQQConditionTypes.Where(s => s.ConditionTypeId == conditionTypeId).FirstOrDefault();
                    if (conditionType != null)
                    {
                        viewConditionInfo.ViewConditionsList[index].ConditionType = conditionType.Label;
                    }
                }

                Tuple<tQQSQLViewCondition, ViewConditionListBindingModel> tupleSQLObj;
                GetViewConditionListViewModel viewConditionInfoModel;
                // Puts the request's function details back onto the reloaded rows, matching them
                // by condition id.
                foreach (var item in listCondition.Where(c => c.HasFunction))
                {
                    tupleSQLObj = updatedObjLst.FirstOrDefault(t => t.Item1.SQLViewConditionId == item.SQLViewConditionId);
                    viewConditionInfoModel = viewConditionInfo.ViewConditionsList.FirstOrDefault(c => c.SQLViewConditionId == item.SQLViewConditionId);
                    // tupleSQLObj.Item2 is the same instance as item, so both fields here come
                    // from the request item.
                    viewConditionInfoModel.FunctionCategoryIds = tupleSQLObj.Item2.FunctionCategoryIds;
                    viewConditionInfoModel.FunctionParamInfos = item.FunctionParamInfos;
                }

                var detail = new UpdateViewConditionsListViewModel();
                detail.ViewConditionsList = viewConditionInfo.ViewConditionsList;
                // The status text is read from the view's related status row, which reflects the
                // AllSaved or InProcess choice saved above.
                detail.ViewStatus = lstView.tQQStatu.StatusDescription;

                return detail;
            }
        }
    }
}
