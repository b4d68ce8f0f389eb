/*
 * Copies the saved query definitions of one database to another and returns a map from each source
 * query id to its id in the target, or null where the copy failed. After checking the user and
 * both database ids, it compares CreateSegment checksums to decide which source queries need
 * copying. Each one is copied in its own transaction: the query row is rewritten to the target
 * database name, its child rows are copied under the new id, and a failure rolls back only that
 * query. When the source query had the Active status, the copy is then generated and activated,
 * and its view too where needed. Progress is written line by line to the caller's log.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MySQLContext;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text;

namespace WelveRio.Models.Repository
{
    public partial class CommonRepositoryMySQL : CommonRepositoryBase
    {
        private Dictionary<int, int?> CloneQueriesFromDBToDBMySQL(CloneDataFromDBToDBBindingModel model, string userId, ref StringBuilder log)
        {
            // The clone timeout is set on the executor before any work starts, so it covers the
            // generate and activate calls made further down.
            _executor.SetCommandTimeout(GetCloneCommandTimeout());
            Dictionary<int, int?> queryMapping = new Dictionary<int, int?>();
            // One context serves the whole clone, so its change tracker is shared by every query
            // in the loop. The failure handler below relies on this when it detaches entries.
            using (var context = _mySQLEQQDbContext.Create())
            {
                //check user existence
                var checkUser = context.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                // All three checks throw before anything is written, so an unknown user or
                // database id leaves no partial clone.
                if (checkUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                //check database existence
                var checkSourceDBId = context.tqqdatabases.AsNoTracking().Where(s => s.DatabaseId == model.SourceDatabaseId).FirstOrDefault();
                var checkTargetDBId = context.tqqdatabases.AsNoTracking().Where(s => s.DatabaseId == model.TargetDatabaseId).FirstOrDefault();
                if (checkSourceDBId == null)
                {
                    throw new Exception("Invalid source database Id.");
                }
                if (checkTargetDBId == null)
                {
                    throw new Exception("Invalid target database Id.");
                }

                //get list of query to make
                log.AppendLine("Checking Queries...");
                // Queries belong to a database through SQLCatalog, which is matched against the
                // Database name of each tqqdatabases row, not against its id.
                List<tqqsqlexec> listQuerySource = context.tqqsqlexecs.AsNoTracking().Where(s => s.SQLCatalog == checkSourceDBId.Database).ToList();
                List<tqqsqlexec> listQueryTarget = context.tqqsqlexecs.AsNoTracking().Where(s => s.SQLCatalog == checkTargetDBId.Database).ToList();
                // The hash lists line up by index with their query lists. The skip branch uses
                // listHashTarget.IndexOf to find the matching entry in listQueryTarget.
                List<string> listHashSource = listQuerySource.Select(s => Utility.GenerateChecksumFromSQLQuery(s.CreateSegment)).ToList();
                List<string> listHashTarget = listQueryTarget.Select(s => Utility.GenerateChecksumFromSQLQuery(s.CreateSegment)).ToList();

                // With Overwrite set, every source query is copied again. Otherwise only queries
                // whose CreateSegment checksum matches no target query are copied. For example,
                // with 5 source queries of which 2 have a matching checksum in the target, 3 are
                // copied.
                List<tqqsqlexec> objQueryToMake = model.Overwrite ? listQuerySource : listQuerySource.Where(s => !listHashTarget.Contains(Utility.GenerateChecksumFromSQLQuery(s.CreateSegment))).ToList();
                log.AppendLine($"There are {objQueryToMake.Count()} queries should be added.");
                // The loop runs over every source query, not only the ones to copy. This gives
                // each source id exactly one entry in queryMapping: a matched target id, a newly
                // saved id, or null.
                for (int i = 0; i < listQuerySource.Count; i++)
                {
                    int sourceQueryId = listQuerySource[i].SQLExecId;
                    // The status is captured before the entity is changed below. It decides later
                    // whether the copy is generated and activated.
                    int? statusId = listQuerySource[i].StatusId;
                    // Replace swaps every occurrence of the source database name for the target's.
                    // For source "SalesDev" and target "SalesProd", "SalesDev.GetOrders" becomes
                    // "SalesProd.GetOrders".
                    string procName = listQuerySource[i].ProcName.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                    string fromObjectName = listQuerySource[i].FromObjectName.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                    // This looks for an existing row with the rewritten procedure name. If one
                    // exists, its child rows are deleted and the row itself is overwritten in
                    // place rather than inserted again.
                    var checkExisting = context.tqqsqlexecs.AsNoTracking().Where(s => s.ProcName == procName).FirstOrDefault();

                    using (var transaction = context.Database.BeginTransaction())
                    {
                        try
                        {
                            // A null result means the query is not in objQueryToMake, and this can
                            // only happen when Overwrite is off.
                            var objQuerySource = objQueryToMake.Where(a => a.SQLExecId == listQuerySource[i].SQLExecId).FirstOrDefault();
                            if (objQuerySource == null)
                            {
                                // The query was left out only because its checksum occurs in
                                // listHashTarget, so IndexOf finds a valid position here. The
                                // continue leaves the transaction uncommitted, but nothing has
                                // been written for this query at that point.
                                var copiedQuery = listQueryTarget[listHashTarget.IndexOf(Utility.GenerateChecksumFromSQLQuery(listQuerySource[i].CreateSegment))];
                                log.AppendLine($"Copying query {listQuerySource[i].ProcName} to {procName} [{i + 1}/{listQuerySource.Count()}]: SKIPPED - ALREADY EXISTS");
                                // A skipped query maps to the id of the target query that has the
                                // same CreateSegment checksum.
                                queryMapping.Add(sourceQueryId, copiedQuery.SQLExecId);
                                continue;
                            }

                            // The view named by the rewritten FromObjectName must already exist.
                            // Otherwise the throw reaches the outer catch, the query is logged as
                            // FAILED, and it maps to null.
                            var checkView = context.tqqsqlviews.Where(a => a.SQLName == fromObjectName).FirstOrDefault();
                            if (checkView == null)
                            {
                                throw new Exception(string.Format("View to use \"{0}\" does not exist.", fromObjectName));
                            }

                            //DELETE ALLL CLONES
                            if (checkExisting != null)
                            {
                                // Giving the source entity the existing row's id turns the save
                                // below into an update of that row instead of an insert.
                                listQuerySource[i].SQLExecId = checkExisting.SQLExecId;

                                //tqqsqlexecparam
                                List<tqqsqlexecparam> listExecParamToDel = context.tqqsqlexecparams.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                                if (listExecParamToDel.Count > 0)
                                {
                                    context.tqqsqlexecparams.RemoveRange(listExecParamToDel);
                                    context.SaveChanges();
                                }

                                //tqqsqlcreatorstaticwhere
                                List<tqqsqlcreatorstaticwhere> listWhereToDel = context.tqqsqlcreatorstaticwheres.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                                if (listWhereToDel.Count > 0)
                                {
                                    context.tqqsqlcreatorstaticwheres.RemoveRange(listWhereToDel);
                                    context.SaveChanges();
                                }

                                //tqqsqlcreatorsortby
                                List<tqqsqlcreatorsortby> listSortToDel = context.tqqsqlcreatorsortbies.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                                if (listSortToDel.Count > 0)
                                {
                                    context.tqqsqlcreatorsortbies.RemoveRange(listSortToDel);
                                    context.SaveChanges();
                                }

                                // tqqsqlcreatorparam 
                                List<tqqsqlcreatorparam> listParamCreatorToDel = context.tqqsqlcreatorparams.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                                if (listParamCreatorToDel.Count > 0)
                                {
                                    context.tqqsqlcreatorparams.RemoveRange(listParamCreatorToDel);
                                    context.SaveChanges();
                                }

                                //tqqsqlcreatorcolumn
                                List<tqqsqlcreatorcolumn> listCreatorColToDel = context.tqqsqlcreatorcolumns.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                                if (listCreatorColToDel.Count > 0)
                                {
                                    context.tqqsqlcreatorcolumns.RemoveRange(listCreatorColToDel);
                                    context.SaveChanges();
                                }

                                //tqqsqlfunctionrelation
                                List<tqqsqlfunctionrelation> listFunctionRelationToDel = context.tqqsqlfunctionrelations.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                                if (listFunctionRelationToDel.Count > 0)
                                {
                                    context.tqqsqlfunctionrelations.RemoveRange(listFunctionRelationToDel);
                                    context.SaveChanges();
                                }
                            }
                            else
                            {
                                // An id of 0 marks the entity for insertion at the save step
                                // below.
                                listQuerySource[i].SQLExecId = 0;
                            }

                            //update original query with new information
                            listQuerySource[i].SQLCatalog = checkTargetDBId.Database;
                            listQuerySource[i].FromObjectName = fromObjectName;
                            listQuerySource[i].ProcName = procName;
                            // The text fields can be null, hence the null-conditional Replace. A
                            // null field stays null.
                            listQuerySource[i].DropStatement = listQuerySource[i].DropStatement?.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                            listQuerySource[i].CreateSegment = listQuerySource[i].CreateSegment?.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                            listQuerySource[i].ParameterSegment = listQuerySource[i].ParameterSegment?.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                            listQuerySource[i].AsBeginInitializeSegment = listQuerySource[i].AsBeginInitializeSegment?.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                            listQuerySource[i].ProcessParams = listQuerySource[i].ProcessParams?.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                            listQuerySource[i].SelectStatement = listQuerySource[i].SelectStatement?.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                            listQuerySource[i].StaticWhere = listQuerySource[i].StaticWhere?.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                            listQuerySource[i].DynamicWhere = listQuerySource[i].DynamicWhere?.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                            listQuerySource[i].SortBy = listQuerySource[i].SortBy?.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                            listQuerySource[i].ProcEnd = listQuerySource[i].ProcEnd?.Replace(checkSourceDBId.Database, checkTargetDBId.Database);

                            //save tqqsqlexec
                            if (listQuerySource[i].SQLExecId == 0)
                            {
                                context.tqqsqlexecs.Add(listQuerySource[i]);
                            }
                            else
                            {
                                context.Entry(listQuerySource[i]).State = EntityState.Modified;
                            }
                            // The child copies below read SQLExecId after this save, so they are
                            // linked to the id the target row ends up with.
                            context.SaveChanges();

                            //save tqqsqlcreatorcolumn
                            Dictionary<int, int> creatorColIdMapping = new Dictionary<int, int>();
                            // The children are read by sourceQueryId, which was captured before
                            // SQLExecId was reassigned, so they come from the source query.
                            // Because they are loaded with AsNoTracking, reassigning SQLExecId and
                            // adding them inserts new rows and leaves the source rows unchanged.
                            var objTblOriGinalCreatorColumn = context.tqqsqlcreatorcolumns.AsNoTracking().Where(s => s.SQLExecId == sourceQueryId).ToList();
                            var objTblOriGinalCreatorIdList = objTblOriGinalCreatorColumn.Select(a => a.SQLCreatorColumnId).ToList();
                            for (int j = 0; j < objTblOriGinalCreatorColumn.Count; j++)
                            {
                                objTblOriGinalCreatorColumn[j].SQLExecId = listQuerySource[i].SQLExecId;
                                // SeqNo is set to 0 before the insert. The mapping below reads
                                // SeqNo only after SaveChanges.
                                objTblOriGinalCreatorColumn[j].SeqNo = 0;
                            }
                            context.tqqsqlcreatorcolumns.AddRange(objTblOriGinalCreatorColumn);
                            context.SaveChanges();
                            // objTblOriGinalCreatorIdList was taken from the same list before it
                            // was changed, so index j pairs each original SQLCreatorColumnId with
                            // the SeqNo of the same row after the save.
                            for (int j = 0; j < objTblOriGinalCreatorIdList.Count; j++)
                            {
                                creatorColIdMapping.Add(objTblOriGinalCreatorIdList[j], objTblOriGinalCreatorColumn[j].SeqNo);
                            }

                            //save tqqsqlcreatorparam 
                            var objTblCreatorParam = context.tqqsqlcreatorparams.AsNoTracking()
                                .Where(s => s.SQLExecId == sourceQueryId).ToList();
                            for (int j = 0; j < objTblCreatorParam.Count; j++)
                            {
                                objTblCreatorParam[j].SQLExecId = listQuerySource[i].SQLExecId;
                            }
                            context.tqqsqlcreatorparams.AddRange(objTblCreatorParam);
                            context.SaveChanges();

                            //save tqqsqlcreatorsortby
                            var objTblCreatorSortBy = context.tqqsqlcreatorsortbies.AsNoTracking()
                                .Where(s => s.SQLExecId == sourceQueryId).ToList();
                            for (int j = 0; j < objTblCreatorSortBy.Count; j++)
                            {
                                objTblCreatorSortBy[j].SQLExecId = listQuerySource[i].SQLExecId;
                            }
                            context.tqqsqlcreatorsortbies.AddRange(objTblCreatorSortBy);
                            context.SaveChanges();

                            //save tqqsqlcreatorstaticwhere
                            var objTblCreatorStaticWhere = context.tqqsqlcreatorstaticwheres.AsNoTracking()
                                .Where(s => s.SQLExecId == sourceQueryId).ToList();
                            for (int j = 0; j < objTblCreatorStaticWhere.Count; j++)
                            {
                                objTblCreatorStaticWhere[j].SQLExecId = listQuerySource[i].SQLExecId;
                                // CreatorSeq is set to 0 before the insert, in the same way as
                                // SeqNo for creator columns.
                                objTblCreatorStaticWhere[j].CreatorSeq = 0;
                            }
                            context.tqqsqlcreatorstaticwheres.AddRange(objTblCreatorStaticWhere);
                            context.SaveChanges();

                            //save tqqsqlexecparam
                            var objTblExecParam = context.tqqsqlexecparams.AsNoTracking()
                                .Where(s => s.SQLExecId == sourceQueryId).ToList();
                            for (int j = 0; j < objTblExecParam.Count; j++)
                            {
                                objTblExecParam[j].SQLExecId = listQuerySource[i].SQLExecId;
                            }
                            context.tqqsqlexecparams.AddRange(objTblExecParam);
                            context.SaveChanges();

                            //Save tqqsqlfunctionrelation
                            var listFunctionRelation = context.tqqsqlfunctionrelations
                                .Where(fr => fr.SQLExecId == sourceQueryId)
                                .ToList();
                            if (listFunctionRelation.Any())
                            {
                                //Update new SQLExecId for FunctionRelation
                                {
                                    var newExecId = listQuerySource[i].SQLExecId;
                                    foreach (var item in listFunctionRelation)
                                    {
                                        SQLQueryFunctionArgNode newArgNode = new SQLQueryFunctionArgNode();
                                        // The condition is resolved in two steps. First the source
                                        // static-where row with this function and a CreatorSeq
                                        // equal to SQLQueryConditionId is found. Then its copy on
                                        // the new query is found by matching FunctionId, ConstName
                                        // and QueryColumnName, and that copy's CreatorSeq is
                                        // taken. Any miss gives null.
                                        var originalSQLCreatorStaticWhere = item.SQLQueryConditionId == null ? null : context.tqqsqlcreatorstaticwheres.Where(v => v.FunctionId == item.FunctionId && v.SQLExecId == item.SQLExecId && v.CreatorSeq == item.SQLQueryConditionId).FirstOrDefault();
                                        int? newFunctionCondition = originalSQLCreatorStaticWhere == null ? null : listQuerySource[i].tqqsqlcreatorstaticwheres.Where(s => s.FunctionId == originalSQLCreatorStaticWhere.FunctionId && s.ConstName == originalSQLCreatorStaticWhere.ConstName && s.QueryColumnName == originalSQLCreatorStaticWhere.QueryColumnName).FirstOrDefault()?.CreatorSeq;
                                        // The column is resolved the same way: the source creator
                                        // column whose SeqNo equals QueryColumnId, then the copy
                                        // with the same FunctionId, ConstName and QueryColumnName
                                        // on the new query, taking that copy's SeqNo.
                                        var originalSQLCreatorColumn = item.QueryColumnId == null ? null : context.tqqsqlcreatorcolumns.Where(v => v.FunctionId == item.FunctionId && v.SQLExecId == item.SQLExecId && v.SeqNo == item.QueryColumnId).FirstOrDefault();
                                        int? newFunctionColumn = originalSQLCreatorColumn == null ? null : listQuerySource[i].tqqsqlcreatorcolumns.Where(s => s.FunctionId == originalSQLCreatorColumn.FunctionId && s.ConstName == originalSQLCreatorColumn.ConstName && s.QueryColumnName == originalSQLCreatorColumn.QueryColumnName).FirstOrDefault()?.SeqNo;

                                        // When ArgsJson is empty or has no Args, newArgNode keeps
                                        // its default values, and those defaults are what gets
                                        // serialized into the new row.
                                        if (!string.IsNullOrEmpty(item.ArgsJson))
                                        {
                                            SQLViewFunctionArgNode originalArgNode = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(item.ArgsJson);
                                            if (originalArgNode.Args != null)
                                            {
                                                newArgNode.Name = originalArgNode.Name;
                                                newArgNode.SyntaxTemplate = originalArgNode.SyntaxTemplate;
                                                foreach (var argNode in originalArgNode.Args)
                                                {
                                                    // The arguments are copied field by field into a new
                                                    // node of the query-side type, so the stored JSON
                                                    // has the shape of SQLQueryFunctionArgNode rather
                                                    // than SQLViewFunctionArgNode.
                                                    newArgNode.Args.Add(new ParameterQueryInfoFunction()
                                                    {
                                                        ColumnName = argNode.ColumnName,
                                                        DataType = argNode.DataType,
                                                        ParameterName = argNode.ParameterName,
                                                        ParameterType = argNode.ParameterType,
                                                        ParameterOrder = argNode.ParameterOrder,
                                                        ConstantValue = argNode.ConstantValue,
                                                        IsRequired = argNode.IsRequired
                                                    });
                                                }
                                            }
                                        }

                                        // Each copied relation gets OrderIndex 1 and a local-time
                                        // CreatedDate, whatever the source row held.
                                        tqqsqlfunctionrelation newFuncRelation = new tqqsqlfunctionrelation()
                                        {
                                            //reconstruct new function relation
                                            FunctionId = item.FunctionId,
                                            SQLExecId = newExecId,
                                            SQLQueryConditionId = newFunctionCondition,
                                            QueryColumnId = newFunctionColumn,
                                            RelationType = item.RelationType,
                                            ArgsJson = JsonConvert.SerializeObject(newArgNode),
                                            OrderIndex = 1,
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = checkUser.UserName
                                        };
                                        context.tqqsqlfunctionrelations.Add(newFuncRelation);
                                    }
                                }
                                context.SaveChanges();
                            }
                            // The commit happens before the mapping entry is added. An exception
                            // raised later does not undo the copied rows.
                            transaction.Commit();
                            // The value is the id the target row was saved under: the reused
                            // existing id or the newly inserted one.
                            queryMapping.Add(sourceQueryId, listQuerySource[i].SQLExecId);

                            //Activate
                            try
                            {
                                // Generating and activating happen only when the source query had
                                // the status whose description matches Active. Queries with any
                                // other status are copied but left as they are.
                                var sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                                var status = context.tqqstatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                                if (status != null && statusId == status.StatusId)
                                {
                                    var objView = context.tqqsqlviews.Where(v => v.SQLName == fromObjectName).FirstOrDefault();
                                    // The view is handled only when it exists and is not already
                                    // active. It is generated first only if IsCreatedView is true,
                                    // and then activated.
                                    if (objView != null && (!objView.StatusId.HasValue || objView.StatusId != status.StatusId))
                                    {
                                        //Generate
                                        if (objView.IsCreatedView.HasValue && objView.IsCreatedView.Value)
                                        {
                                            _manageViewRepository.GenerateView(new GenerateCreatedViewBindingModel()
                                            {
                                                DatabaseId = model.TargetDatabaseId,
                                                SQLViewId = objView.SQLViewId
                                            }, userId);
                                        }

                                        //Activate
                                        _manageViewRepository.ActivateView(new UpdateViewStatusBindingModel()
                                        {
                                            DatabaseId = model.TargetDatabaseId,
                                            SQLViewId = objView.SQLViewId,
                                            NewStatusId = status.StatusId
                                        }, userId);
                                        log.AppendLine($"Activated referenced view {fromObjectName} for query {procName}");
                                    }

                                    //Generate
                                    _manageQueryRepository.GenerateQuery(new GenerateCreatedQueryBindingModel()
                                    {
                                        DatabaseId = model.TargetDatabaseId,
                                        SQLExecId = listQuerySource[i].SQLExecId
                                    }, userId);

                                    //Activate
                                    _manageQueryRepository.ActivateQuery(new UpdateQueryStatusBindingModel()
                                    {
                                        DatabaseId = model.TargetDatabaseId,
                                        SQLExecId = listQuerySource[i].SQLExecId,
                                        NewStatusId = status.StatusId
                                    }, userId);
                                    log.AppendLine($"Activated query {procName}");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors here are only logged. The query stays copied and mapped,
                                // and the SUCCESS line below is still appended.
                                _log.Error($"Error when trying to generate/activate query {procName}", ex);
                                log.AppendLine($"Error when trying to generate/activate query {procName}: {ex.Message}");
                            }
                            log.AppendLine($"Copying query {listQuerySource[i].ProcName} to {procName} [{i + 1}/{listQuerySource.Count()}]: SUCCESS");
                        }
                        catch (Exception ex)
                        {
                            // Disposing the uncommitted transaction rolls back this query's
                            // writes. The ID mapping for the failed source query is set to null.
                            transaction.Dispose();
                            // Detaching every tracked entry stops the failed query's pending
                            // changes from being sent again by the next query's SaveChanges, since
                            // the context is shared.
                            foreach (var entry in context.ChangeTracker.Entries().ToList())
                            {
                                entry.State = EntityState.Detached;
                            }
                            log.AppendLine($"Copying query {listQuerySource[i].ProcName} to {procName} [{i + 1}/{listQuerySource.Count()}]: FAILED");
                            log.AppendLine($"Error detail: {ex.Message}");
                            // A null value tells the caller that this source query has no copy in
                            // the target.
                            queryMapping.Add(sourceQueryId, null);
                            _log.Error($"Error in copying query {listQuerySource[i].ProcName}", ex);
                        }
                    }
                }
            }
            // The map holds one entry for each source query, keyed by its original SQLExecId.
            return queryMapping;
        }
    }
}
