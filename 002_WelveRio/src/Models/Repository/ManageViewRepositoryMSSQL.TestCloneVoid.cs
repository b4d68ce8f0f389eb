/*
 * Runs a saved view through a stored procedure, clones a view together with its function
 * relations, and voids a view, all against the metadata tables of the SQL Server context. Each
 * method opens its own context. Each then checks, in the same order, that the user is not locked
 * out, calls the database-assignment check, confirms the database row is active, and loads the
 * view only if its catalog and schema match that database. Cloning is the only multi-step path: it
 * inserts the copied view graph first, then uses the freshly assigned ids to rebuild function
 * relations in a second save.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.IRepository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data.Common;
using WelveRio.Helpers;
using Newtonsoft.Json;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMSSQL : ManageViewRepositoryBase
    {
        #region Test
        private async Task<ViewResultViewModel> GetTestViewResultMSSQL(TestViewBindingModel model, string userId, CancellationToken cancellationToken, string formatDateTime = null)
        {
            // A new context is created per call and disposed at the end, which also disposes the
            // connection the command below borrows.
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                // A user whose LockoutEnabled flag is set counts as inactive, the same as one with
                // no matching id.
                var checkUser = context.tQQAspNetUsers.Where(s => s.Id.Equals(userId) && !s.LockoutEnabled).FirstOrDefault();
                if (checkUser == null) throw new Exception("User Id is not found or inactive.");

                // The assignment check gets the raw database id from the request, before that
                // database row is confirmed to exist and be active.
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var checkDB = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null) throw new Exception("Database Id is not found or inactive.");
                // Matching on catalog and schema as well as id means a view id that belongs to a
                // different database is reported as not found. Of the loaded data, only ViewName
                // and SQLName are used here.
                var obj = context.tQQSQLViews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions").Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables").Where(s => s.SQLViewId == model.Id && s.SQLCatalog == checkDB.Database && s.SQLSchema == checkDB.Schema).FirstOrDefault();
                if (obj == null) throw new Exception(string.Format("{0} is not found.", "View"));
                using (var cmd = context.Database.Connection.CreateCommand())
                {
                    var result = new ViewResultViewModel();
                    result.ViewName = obj.ViewName;
                    // The command is built from the context's own connection, so that connection
                    // must be opened by hand before the reader runs.
                    context.Database.Connection.Open();
                    cmd.CommandText = "pQQTestView";
                    cmd.CommandType = CommandType.StoredProcedure;
                    // In ADO.NET a timeout of 0 means the command may run without any time limit.
                    cmd.CommandTimeout = 0;
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = "@SQLName";
                    p.Value = obj.SQLName;
                    cmd.Parameters.Add(p);
                    // Each request parameter becomes "@" plus its name, with its value passed
                    // unchanged. The names must therefore match the procedure's parameters. Two
                    // entries with the same name are both added.
                    foreach (PELRIMEXParameter pa in model.PELRIMEXParameters)
                    {
                        DbParameter param = cmd.CreateParameter();
                        param.ParameterName = "@" + pa.ParameterName;
                        param.Value = pa.Value;
                        cmd.Parameters.Add(param);
                    }

                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        // The first result set holds the data rows, and formatDateTime is handed
                        // on to the helper that shapes them.
                        result.Data = ResultHelper.Read(reader, cancellationToken, formatDateTime).ToList();
                        // The procedure returns a second result set holding the total count, so
                        // the reader has to move past the rows before that count can be read.
                        reader.NextResult();
                        result.TotalItems = ResultHelper.ReadTotalItems(reader);
                        return result;
                    }
                }
            }
        }

        #endregion


        #region Clone view

        /// <summary>
        /// Copies a view and its tables, columns, conditions and join columns under a new name,
        /// then recreates its function relations so they point at the copied conditions, columns
        /// and tables. Returns the new view id.
        /// </summary>
        private CloneCreatedViewViewModel CloneViewMSSQL(CloneCreatedViewBindingModel model, string userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                var checkUser = context.tQQAspNetUsers.Where(s => s.Id.Equals(userId) && !s.LockoutEnabled).FirstOrDefault();
                if (checkUser == null) throw new Exception("User Id is not found or inactive.");

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var checkDB = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null) throw new Exception("Database Id is not found or inactive.");
                // AsNoTracking leaves the loaded graph detached. Adding it to the set later marks
                // the view and all four child collections as new rows, while they still hold the
                // original ids until they are saved.
                var obj = context.tQQSQLViews.AsNoTracking().Include("tQQSQLViewColumns").Include("tQQSQLViewConditions").Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables").Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == checkDB.Database && s.SQLSchema == checkDB.Schema).FirstOrDefault();
                if (obj == null) throw new Exception(string.Format("{0} is not found.", "View"));
                // Function relations are read by the original view id before anything is saved,
                // because the new view has no id yet.
                var functionRelations = context.tQQSQLFunctionRelations.Where(fr => fr.SQLViewId == model.SQLViewId).ToList();
                // The display name is replaced first, because the technical name on the next line
                // is derived from the new display name and the catalog.
                obj.ViewName = GetCloneViewName(obj.ViewName, obj.SQLName);
                obj.SQLName = GetTechnicalName(obj.ViewName, obj.SQLCatalog);
                // The clone is given AllSaved only when it has at least one table, one column and
                // one condition. For example, a view with two tables and five columns but no
                // conditions gets InProcess instead. If the status row is missing, the original's
                // StatusId is kept.
                if (obj.tQQSQLViewTables.Count > 0 && obj.tQQSQLViewColumns.Count > 0 && obj.tQQSQLViewConditions.Count > 0)
                {
                    var sttStr = Constants.Status.AllSaved.GetEnumDescription();
                    var stt = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stt != null)
                        obj.StatusId = stt.StatusId;
                }
                else
                {
                    var sttStr = Constants.Status.InProcess.GetEnumDescription();
                    var stt = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stt != null)
                        obj.StatusId = stt.StatusId;
                }

                // The original condition ids are captured, keyed by the entity object itself,
                // because SaveChanges overwrites each entity's id with its new identity value. For
                // example, a condition read as 41 may read 97 after the save, and this dictionary
                // keeps the pair.
                var conditionOriginalIds = obj.tQQSQLViewConditions.ToDictionary(c => c, c => c.SQLViewConditionId);
                context.tQQSQLViews.Add(obj);
                context.SaveChanges();

                // Clone function relations if any
                if (functionRelations.Any())
                {
                    // After the save, obj carries the id assigned to the new view row.
                    int newViewId = obj.SQLViewId;
                    Utility.LogInformation($"CloneView: Starting to clone {functionRelations.Count} function relations for new ViewId: {newViewId} (original ViewId: {model.SQLViewId})");

                    // Create mapping dictionaries for old IDs to new IDs
                    var viewConditionIdMap = new Dictionary<int, int>();
                    var viewColumnIdMap = new Dictionary<int, int>();

                    // Each cloned condition keeps the id it was read with until saved; columns are matched by name
                    foreach (var conditionOriginalId in conditionOriginalIds)
                    {
                        // Turns the captured pairs into a map from each original condition id to
                        // that entity's new id.
                        viewConditionIdMap[conditionOriginalId.Value] = conditionOriginalId.Key.SQLViewConditionId;
                    }

                    // The original columns are reloaded from the database by the old view id. The
                    // cloned list comes from the in-memory graph, which now holds the new ids.
                    var originalColumns = context.tQQSQLViewColumns.Where(c => c.SQLViewId == model.SQLViewId).OrderBy(c => c.SQLViewColumnId).ToList();
                    var clonedColumns = obj.tQQSQLViewColumns.OrderBy(c => c.SQLViewColumnId).ToList();
                    // The loop runs as many times as the shorter list has items. The index only
                    // picks an original column; its clone is found by name, not by position.
                    for (int i = 0; i < originalColumns.Count && i < clonedColumns.Count; i++)
                    {
                        // For function-generated columns, NewColumnName is unique
                        if (originalColumns[i].HasFunction)
                        {
                            // Function-generated columns are paired through NewColumnName. If
                            // several cloned columns share that name, the first one wins.
                            var matchingNew = clonedColumns.FirstOrDefault(n => n.NewColumnName == originalColumns[i].NewColumnName);
                            // An original column with id 0 is left out of the map, so relations
                            // pointing at it end up with no column id.
                            if (originalColumns[i].SQLViewColumnId != 0 && matchingNew != null)
                            {
                                viewColumnIdMap[originalColumns[i].SQLViewColumnId] = matchingNew.SQLViewColumnId;
                            }
                        }
                        else
                        {
                            // All other columns are paired through ExcelColumn, again taking the
                            // first cloned match.
                            var matchingNew = clonedColumns.FirstOrDefault(n => n.ExcelColumn == originalColumns[i].ExcelColumn);
                            if (originalColumns[i].SQLViewColumnId != 0 && matchingNew != null)
                            {
                                viewColumnIdMap[originalColumns[i].SQLViewColumnId] = matchingNew.SQLViewColumnId;
                            }
                        }
                    }

                    foreach (var functionRelation in functionRelations)
                    {
                        Utility.LogInformation($"CloneView: Processing function relation - FunctionId: {functionRelation.FunctionId}, OriginalViewConditionId: {functionRelation.SQLViewConditionId}, OriginalViewColumnId: {functionRelation.SQLViewColumnId}");

                        var clonedArgNode = new SQLViewFunctionArgNode();

                        // The new condition id stays null when the relation had none, or when its
                        // original id is not found in the map.
                        int? newViewConditionId = null;
                        if (functionRelation.SQLViewConditionId.HasValue)
                        {
                            if (viewConditionIdMap.TryGetValue(functionRelation.SQLViewConditionId.Value, out int mappedConditionId))
                            {
                                newViewConditionId = mappedConditionId;
                            }
                            Utility.LogInformation($"CloneView: Condition mapping - OriginalConditionId: {functionRelation.SQLViewConditionId}, NewConditionId: {newViewConditionId}");
                        }

                        int? newViewColumnId = null;
                        if (functionRelation.SQLViewColumnId.HasValue)
                        {
                            if (viewColumnIdMap.TryGetValue(functionRelation.SQLViewColumnId.Value, out int mappedColumnId))
                            {
                                newViewColumnId = mappedColumnId;
                            }
                            Utility.LogInformation($"CloneView: Column mapping - OriginalColumnId: {functionRelation.SQLViewColumnId}, NewColumnId: {newViewColumnId}");
                        }

                        // When ArgsJson is empty, the relation is still saved, with the serialized
                        // form of a freshly constructed arg node.
                        if (!string.IsNullOrEmpty(functionRelation.ArgsJson))
                        {
                            var argNodeDto = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(functionRelation.ArgsJson);

                            // When the stored node has no Args list, its Name and SyntaxTemplate
                            // are not copied either.
                            if (argNodeDto.Args != null)
                            {
                                clonedArgNode.Name = argNodeDto.Name;
                                clonedArgNode.SyntaxTemplate = argNodeDto.SyntaxTemplate;
                                foreach (var arg in argNodeDto.Args)
                                {
                                    // Map SQLViewTableId and TableColumnID if they exist
                                    if (arg.SQLViewTableId != 0 && arg.TableColumnID != 0)
                                    {
                                        // The lookup is limited to the original view's tables. If
                                        // that table is not found, the argument is dropped from
                                        // the cloned node.
                                        var checkTable = context.tQQSQLViewTables.FirstOrDefault(vt => vt.SQLViewId == model.SQLViewId && arg.SQLViewTableId == vt.SQLViewTableId);
                                        if (checkTable != null)
                                        {
                                            var originalTableAlias = checkTable.TableAlias;
                                            // This works only because the first SaveChanges has
                                            // already inserted the cloned tables under newViewId.
                                            var checkTableClone = context.tQQSQLViewTables.FirstOrDefault(vt => vt.SQLViewId == newViewId && originalTableAlias == vt.TableAlias);
                                            clonedArgNode.Args.Add(new ParameterViewInfoFunction
                                            {
                                                SQLViewTableId = checkTableClone.SQLViewTableId,
                                                TableColumnID = arg.TableColumnID,
                                                ColumnName = arg.ColumnName,
                                                TableAlias = arg.TableAlias,
                                                DataType = arg.DataType,
                                                ParameterName = arg.ParameterName,
                                                ParameterType = arg.ParameterType,
                                                ParameterOrder = arg.ParameterOrder,
                                                ConstantValue = arg.ConstantValue,
                                                IsRequired = arg.IsRequired
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // For constant values
                                        clonedArgNode.Args.Add(new ParameterViewInfoFunction
                                        {
                                            ParameterName = arg.ParameterName,
                                            DataType = arg.DataType,
                                            ParameterType = arg.ParameterType,
                                            ParameterOrder = arg.ParameterOrder,
                                            ConstantValue = arg.ConstantValue,
                                            IsRequired = arg.IsRequired
                                        });
                                    }
                                }
                            }
                        }

                        // Each clone gets OrderIndex 1 whatever the original held, and it is
                        // stamped with the current local time and the acting user's name.
                        var newFunctionRelation = new tQQSQLFunctionRelation
                        {
                            FunctionId = functionRelation.FunctionId,
                            SQLViewId = newViewId,
                            SQLViewConditionId = newViewConditionId,
                            SQLViewColumnId = newViewColumnId,
                            RelationType = functionRelation.RelationType,
                            ArgsJson = JsonConvert.SerializeObject(clonedArgNode),
                            OrderIndex = 1,
                            CreatedDate = DateTime.Now,
                            CreatedBy = checkUser.UserName
                        };

                        Utility.LogInformation($"CloneView: Creating cloned function relation - FunctionId: {newFunctionRelation.FunctionId}, NewViewId: {newViewId}, NewConditionId: {newViewConditionId}, NewColumnId: {newViewColumnId}");
                        context.tQQSQLFunctionRelations.Add(newFunctionRelation);
                    }

                    // All cloned relations are written in this one save. The view and its children
                    // were committed by the earlier save, so a failure here leaves a cloned view
                    // with no function relations.
                    context.SaveChanges();
                    Utility.LogInformation($"CloneView: Successfully saved {functionRelations.Count} function relations for new ViewId: {newViewId}");
                }
                else
                {
                    Utility.LogInformation($"CloneView: No function relations found for original ViewId: {model.SQLViewId}");
                }

                return new CloneCreatedViewViewModel { SQLViewId = obj.SQLViewId };
            }
        }

        #endregion

        #region Void view
        /// <summary>
        /// Sets a view's status to Void and records who changed it. Returns false without saving
        /// when the view's status id is below InProcess's id.
        /// </summary>
        private BooleanViewModel VoidViewMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                var user = context.tQQAspNetUsers.Where(s => s.Id.Equals(userId) && !s.LockoutEnabled).FirstOrDefault();
                if (user == null) throw new Exception("User Id is not found or inactive.");

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var checkDB = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null) throw new Exception("Database Id is not found or inactive.");
                var query = context.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == checkDB.Database && s.SQLSchema == checkDB.Schema);
                if (query == null) throw new Exception(string.Format("{0} is not found.", "View"));
                var obj = query.FirstOrDefault();
                if (obj == null) throw new Exception(string.Format("{0} is not found.", "View"));

                // The result starts false, and only a save that writes at least one row turns it
                // true.
                var result = new BooleanViewModel(false);
                var sttStrProcess = Constants.Status.InProcess.GetEnumDescription();
                var sttProcess = context.tQQStatus.Where(a => a.StatusDescription == sttStrProcess).FirstOrDefault();
                // If no InProcess status row exists, the status is left alone, but ChangedBy and
                // DateLastChanged are still saved.
                if (sttProcess != null)
                {
                    // Statuses are compared by numeric id, not by meaning. For example, if
                    // InProcess has id 2, a view at 1 returns false unchanged, while a view at 2
                    // or 3 is set to Void.
                    if (obj.StatusId >= sttProcess.StatusId)
                    {
                        var sttStr = Constants.Status.Void.GetEnumDescription();
                        var stt = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (stt != null)
                            obj.StatusId = stt.StatusId;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }
                }
                obj.ChangedBy = user.UserName;
                obj.DateLastChanged = DateTime.Now;

                // The entity was loaded by this same context, and marking it Modified makes every
                // column part of the update.
                context.tQQSQLViews.Attach(obj);
                context.Entry(obj).State = System.Data.Entity.EntityState.Modified;
                result.IsSuccess = context.SaveChanges() > 0;
                return result;
            }
        }
        #endregion


    }
}
