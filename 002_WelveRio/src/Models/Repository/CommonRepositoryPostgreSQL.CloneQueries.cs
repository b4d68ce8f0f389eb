/*
 * Copies saved query definitions from one database record to another, replacing every occurrence
 * of the source database name with the target name in the query's names and SQL text segments.
 * After checking the user and both database ids, it goes through every source query inside one
 * shared context, each in its own transaction. Skipped queries map to the target row that already
 * exists. Other queries either insert a new row or overwrite the matching target row, then replace
 * its builder child rows with copies of the source's. After commit, queries whose source status is
 * Active have their view and themselves generated and activated, and failures there are only
 * logged.
 */
using WelveRio.Helpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using log4net;
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using WelveRio.Models.DataControllerModels;
using System.Collections.Generic;
using System.Web;
using WelveRio.Models.IRepository;
using System.Text;
using Newtonsoft.Json;

namespace WelveRio.Models.Repository
{
    public partial class CommonRepositoryPostgreSQL : CommonRepositoryBase
    {
        /// <summary>
        /// Returns a map from source SQLExecId to target SQLExecId, with null where copying that
        /// query failed; an unknown user, a user with LockoutEnabled set, or an unknown database id
        /// throws instead of returning.
        /// </summary>
        private Dictionary<int, int?> CloneQueriesFromDBToDBPostgreSQL(CloneDataFromDBToDBBindingModel model, string userId, ref StringBuilder log)
        {
            // Applies the clone-specific command timeout to the shared executor before any query
            // is copied.
            _executor.SetCommandTimeout(GetCloneCommandTimeout());

            // Filled once per source query in the loop: skipped queries map to the existing target
            // id, successful ones to the inserted or updated id, and failed ones to null.
            Dictionary<int, int?> dicClonedQueries = new Dictionary<int, int?>();

            using (var dbContext = _postgreSQLEQQDbContext.Create())
            {
                // Only a user with LockoutEnabled false is accepted; this user's UserName is later
                // stamped as CreatedBy on copied function relations.
                tQQAspNetUser checkUser = dbContext.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (checkUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Both database rows are read untracked; only their Database names are used, as
                // the catalog filter and as the search and replacement text for renaming.
                tQQDatabase checkSourceDBId = dbContext.tQQDatabases.AsNoTracking().Where(s => s.DatabaseId == model.SourceDatabaseId).FirstOrDefault();
                tQQDatabase checkTargetDBId = dbContext.tQQDatabases.AsNoTracking().Where(s => s.DatabaseId == model.TargetDatabaseId).FirstOrDefault();

                if (checkSourceDBId == null)
                {
                    throw new Exception("Invalid source database Id.");
                }
                if (checkTargetDBId == null)
                {
                    throw new Exception("Invalid target database Id.");
                }

                log.AppendLine("Checking Queries...");

                // Queries belong to a database through SQLCatalog equal to the database's name,
                // not its id. The source list is untracked, so its objects can be edited and saved
                // as target rows without changing the source rows.
                List<tQQSQLExec> listQuerySource = dbContext.tQQSQLExecs.AsNoTracking().Where(s => s.SQLCatalog == checkSourceDBId.Database).ToList();
                List<tQQSQLExec> listQueryTarget = dbContext.tQQSQLExecs.AsNoTracking().Where(s => s.SQLCatalog == checkTargetDBId.Database).ToList();

                IEnumerable<string> querySourceProcName = listQuerySource.Select(s => s.ProcName);
                // Deferred projection over the target list; it is evaluated again each time the
                // filter below calls Contains.
                IEnumerable<string> queryTargetProcName = listQueryTarget.Select(s => s.ProcName);
                // With Overwrite every source query is processed. Without it, only queries whose
                // renamed ProcName is absent from the target catalog's ProcNames are processed;
                // the rest are logged as skipped below.
                List<tQQSQLExec> listQueryEffective = model.Overwrite ? listQuerySource : listQuerySource.Where(s => !queryTargetProcName.Contains(s.ProcName.Replace(checkSourceDBId.Database, checkTargetDBId.Database))).ToList();

                // Counts only queries that will be written; skipped ones still get a SKIPPED line
                // in the per-query log.
                log.AppendLine(string.Format("There are {0} queries should be added.", listQueryEffective.Count()));

                // Loops over all source queries, not just the effective ones, so each source id
                // gets a dictionary entry unless a step outside the inner try throws.
                for (int i = 0; i < listQuerySource.Count; i++)
                {
                    // Id and status are captured before the entity is rewritten, because SQLExecId
                    // is replaced with the target id further down and the source id is still
                    // needed to find child rows.
                    int sourceQueryId = listQuerySource[i].SQLExecId;
                    int? sourceStatusId = listQuerySource[i].StatusId;

                    // Replace swaps every case-sensitive occurrence of the source database name.
                    // For example, with source Sales_Dev and target Sales_Prod,
                    // usp_Sales_Dev_Orders becomes usp_Sales_Prod_Orders. These calls sit outside
                    // the try, so an exception from them ends the whole method rather than only
                    // this query.
                    string procName = listQuerySource[i].ProcName.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                    string fromObjectName = listQuerySource[i].FromObjectName.Replace(checkSourceDBId.Database, checkTargetDBId.Database);

                    // Looks up the renamed ProcName in the target catalog only. A hit
                    // decides whether the clone updates that row or inserts a new one.
                    tQQSQLExec checkExisting = dbContext.tQQSQLExecs.AsNoTracking().Where(s => s.ProcName == procName && s.SQLCatalog == checkTargetDBId.Database).FirstOrDefault();

                    // One transaction per query: commit keeps that query's writes, and dispose
                    // without commit rolls them back, so a failing query does not undo queries
                    // already committed.
                    var trx = dbContext.Database.BeginTransaction();
                    try
                    {
                        // Matched on the original, unrenamed ProcName, which the entries of
                        // listQueryEffective still carry at this point.
                        var foundQueryTarget = listQueryEffective.Where(s => s.ProcName == listQuerySource[i].ProcName).FirstOrDefault();
                        // Null means the non-Overwrite filter dropped this query because the
                        // target catalog already has its renamed ProcName.
                        if (foundQueryTarget == null)
                        {
                            var existingQueryTarget = dbContext.tQQSQLExecs.AsNoTracking().Where(s => s.ProcName == procName && s.SQLCatalog == checkTargetDBId.Database).FirstOrDefault();
                            log.AppendLine(string.Format("Copying query {0} to {1} [{2}/{3}]: SKIPPED - ALREADY EXISTS",
                                listQuerySource[i].ProcName, procName, (i + 1), listQuerySource.Count()));
                            // The target row is looked up again so the caller can still map this
                            // source id to the target query that already exists.
                            dicClonedQueries.Add(sourceQueryId, existingQueryTarget.SQLExecId);

                            // Nothing was written on this path, so the transaction is only
                            // disposed before moving on.
                            trx.Dispose();
                            continue;
                        }

                        // The view named by the renamed FromObjectName must already exist;
                        // throwing here is caught below, logged as FAILED and mapped to null.
                        tQQSQLView foundView = dbContext.tQQSQLViews.Where(s => s.SQLName == fromObjectName).FirstOrDefault();
                        if (foundView == null)
                        {
                            throw new Exception(string.Format("View to use \"{0}\" does not exist.", fromObjectName));
                        }

                        // When the target already has this ProcName, the source object takes over
                        // that row's id so the save below overwrites it, and the old row's child
                        // rows are deleted so the copies below replace them rather than adding to
                        // them.
                        if (checkExisting != null)
                        {
                            listQuerySource[i].SQLExecId = checkExisting.SQLExecId;

                            // Each child table is cleared with its own SaveChanges inside the
                            // transaction, so a later failure for this query rolls all these
                            // deletes back.
                            List<tQQSQLExecParam> listParam = dbContext.tQQSQLExecParams.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                            if (listParam.Count > 0)
                            {
                                dbContext.tQQSQLExecParams.RemoveRange(listParam);
                                dbContext.SaveChanges();
                            }

                            List<tQQSQLCreatorStaticWhere> listStaticWhere = dbContext.tQQSQLCreatorStaticWheres.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                            if (listStaticWhere.Count > 0)
                            {
                                dbContext.tQQSQLCreatorStaticWheres.RemoveRange(listStaticWhere);
                                dbContext.SaveChanges();
                            }

                            List<tQQSQLCreatorSortBy> listSortBy = dbContext.tQQSQLCreatorSortBies.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                            if (listSortBy.Count > 0)
                            {
                                dbContext.tQQSQLCreatorSortBies.RemoveRange(listSortBy);
                                dbContext.SaveChanges();
                            }

                            List<tQQSQLCreatorParam> listCreatorParam = dbContext.tQQSQLCreatorParams.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                            if (listCreatorParam.Count > 0)
                            {
                                dbContext.tQQSQLCreatorParams.RemoveRange(listCreatorParam);
                                dbContext.SaveChanges();
                            }

                            List<tQQSQLCreatorColumn> listCreatorColumn = dbContext.tQQSQLCreatorColumns.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                            if (listCreatorColumn.Count > 0)
                            {
                                dbContext.tQQSQLCreatorColumns.RemoveRange(listCreatorColumn);
                                dbContext.SaveChanges();
                            }

                            List<tQQSQLFunctionRelation> listExistingFunctionRelation = dbContext.tQQSQLFunctionRelations.Where(s => s.SQLExecId == checkExisting.SQLExecId).ToList();
                            if (listExistingFunctionRelation.Count > 0)
                            {
                                dbContext.tQQSQLFunctionRelations.RemoveRange(listExistingFunctionRelation);
                                dbContext.SaveChanges();
                            }
                        }
                        else
                        {
                            // Zero marks the object for insertion below; the id read back after
                            // SaveChanges is what the child copies use.
                            listQuerySource[i].SQLExecId = 0;
                        }

                        // Points the query at the target catalog and the renamed objects; these
                        // values are saved with the row below.
                        listQuerySource[i].SQLCatalog = checkTargetDBId.Database;
                        listQuerySource[i].FromObjectName = fromObjectName;
                        listQuerySource[i].ProcName = procName;

                        // The same renaming is applied to each SQL text segment; the ?. operator
                        // leaves null segments null instead of throwing.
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

                        // Insert versus update is decided by the id set above, not by
                        // checkExisting directly.
                        if (listQuerySource[i].SQLExecId == 0)
                        {
                            dbContext.tQQSQLExecs.Add(listQuerySource[i]);
                            dbContext.SaveChanges();
                        }
                        else
                        {
                            // Marking the untracked object Modified attaches it and updates every
                            // mapped column of the existing target row with the source values.
                            dbContext.Entry(listQuerySource[i]).State = EntityState.Modified;
                            dbContext.SaveChanges();
                        }

                        // Keyed by source QueryColumnId; a repeated QueryColumnId would make Add
                        // throw, which fails this query.
                        Dictionary<int, int> dicCreatorColumn = new Dictionary<int, int>();

                        // Child rows are read untracked by the source id, so changing their
                        // SQLExecId and adding them inserts new target rows and leaves the source
                        // rows unchanged. The update path works the same way because it deleted
                        // the target's old children first.
                        List<tQQSQLCreatorColumn> listCreatorColumnSource = dbContext.tQQSQLCreatorColumns.AsNoTracking().Where(s => s.SQLExecId == sourceQueryId).ToList();
                        List<int> listCreatorClolumnId = listCreatorColumnSource.Select(s => s.QueryColumnId).ToList();
                        for (int j = 0; j < listCreatorColumnSource.Count; j++)
                        {
                            listCreatorColumnSource[j].SQLExecId = listQuerySource[i].SQLExecId;
                            // SeqNo is reset to 0 before saving, and the value each copy holds
                            // after SaveChanges is the one read back below.
                            listCreatorColumnSource[j].SeqNo = 0;
                        }
                        dbContext.tQQSQLCreatorColumns.AddRange(listCreatorColumnSource);
                        dbContext.SaveChanges();

                        // listCreatorClolumnId was built from listCreatorColumnSource in the same
                        // order, so index j pairs each source QueryColumnId with its own copy's
                        // SeqNo.
                        for (int j = 0; j < listCreatorClolumnId.Count; j++)
                        {
                            dicCreatorColumn.Add(listCreatorClolumnId[j], listCreatorColumnSource[j].SeqNo);
                        }

                        // Creator params, sort-by rows and exec params are copied unchanged apart
                        // from the new SQLExecId, and each batch is saved separately.
                        List<tQQSQLCreatorParam> listCreatorParamSource = dbContext.tQQSQLCreatorParams.AsNoTracking().Where(s => s.SQLExecId == sourceQueryId).ToList();
                        for (int j = 0; j < listCreatorParamSource.Count; j++)
                        {
                            listCreatorParamSource[j].SQLExecId = listQuerySource[i].SQLExecId;
                        }
                        dbContext.tQQSQLCreatorParams.AddRange(listCreatorParamSource);
                        dbContext.SaveChanges();

                        List<tQQSQLCreatorSortBy> listCreatorSortBySource = dbContext.tQQSQLCreatorSortBies.AsNoTracking().Where(s => s.SQLExecId == sourceQueryId).ToList();
                        for (int j = 0; j < listCreatorSortBySource.Count; j++)
                        {
                            listCreatorSortBySource[j].SQLExecId = listQuerySource[i].SQLExecId;
                        }
                        dbContext.tQQSQLCreatorSortBies.AddRange(listCreatorSortBySource);
                        dbContext.SaveChanges();

                        List<tQQSQLCreatorStaticWhere> listCreatorStaticWhereSource = dbContext.tQQSQLCreatorStaticWheres.AsNoTracking().Where(s => s.SQLExecId == sourceQueryId).ToList();
                        for (int j = 0; j < listCreatorStaticWhereSource.Count; j++)
                        {
                            listCreatorStaticWhereSource[j].SQLExecId = listQuerySource[i].SQLExecId;
                            // CreatorSeq is reset just like the columns' SeqNo, so function
                            // relations below cannot reuse the source CreatorSeq values and must
                            // look up the new ones.
                            listCreatorStaticWhereSource[j].CreatorSeq = 0;
                        }
                        dbContext.tQQSQLCreatorStaticWheres.AddRange(listCreatorStaticWhereSource);
                        dbContext.SaveChanges();

                        List<tQQSQLExecParam> listSQLExecParamSource = dbContext.tQQSQLExecParams.AsNoTracking().Where(s => s.SQLExecId == sourceQueryId).ToList();
                        for (int j = 0; j < listSQLExecParamSource.Count; j++)
                        {
                            listSQLExecParamSource[j].SQLExecId = listQuerySource[i].SQLExecId;
                        }
                        dbContext.tQQSQLExecParams.AddRange(listSQLExecParamSource);
                        dbContext.SaveChanges();

                        // Read with tracking by the source id; these rows are only read, and new
                        // relation objects are built from them instead of re-adding these objects.
                        List<tQQSQLFunctionRelation> listFunctionRelation = dbContext.tQQSQLFunctionRelations.Where(fr => fr.SQLExecId == sourceQueryId).ToList();
                        if (listFunctionRelation.Any())
                        {
                            var newExecId = listQuerySource[i].SQLExecId;

                            foreach (var originalFunctionRelation in listFunctionRelation)
                            {
                                // Starts empty, so when ArgsJson is missing or has no Args, the
                                // relation is saved with this default node serialized as its
                                // ArgsJson.
                                SQLQueryFunctionArgNode sqlQueryFunctionArgNode = new SQLQueryFunctionArgNode();
                                int? newConditionSeq = null;

                                // SQLQueryConditionId holds a source static-where CreatorSeq and
                                // must be translated to the copy's CreatorSeq.
                                if (originalFunctionRelation.SQLQueryConditionId.HasValue)
                                {
                                    // Finds the source condition by function, source query and
                                    // CreatorSeq, so that its FunctionId can be matched on the
                                    // cloned query.
                                    var originalQueryCondition = dbContext.tQQSQLCreatorStaticWheres
                                        .Where(v => v.FunctionId == originalFunctionRelation.FunctionId && v.SQLExecId == originalFunctionRelation.SQLExecId && v.CreatorSeq == originalFunctionRelation.SQLQueryConditionId)
                                        .FirstOrDefault();

                                    // Matching is by FunctionId alone, so if several conditions
                                    // use the same function, the first one is taken; with no match
                                    // newConditionSeq stays null.
                                    var newCondition = listQuerySource[i].tQQSQLCreatorStaticWheres.FirstOrDefault(s => s.FunctionId == originalQueryCondition.FunctionId);

                                    newConditionSeq = newCondition?.CreatorSeq;
                                }

                                int? newSeqNo = null;

                                // A relation's QueryColumnId holds a column SeqNo and is
                                // translated through FunctionId in the same way as conditions.
                                if (originalFunctionRelation.QueryColumnId.HasValue)
                                {
                                    var originalQueryColumn = dbContext.tQQSQLCreatorColumns
                                        .Where(v => v.FunctionId == originalFunctionRelation.FunctionId && v.SQLExecId == originalFunctionRelation.SQLExecId && v.SeqNo == originalFunctionRelation.QueryColumnId)
                                        .FirstOrDefault();

                                    var newQueryColumn = listQuerySource[i].tQQSQLCreatorColumns.FirstOrDefault(s => s.FunctionId == originalQueryColumn.FunctionId);

                                    newSeqNo = newQueryColumn?.SeqNo;
                                }

                                if (!string.IsNullOrEmpty(originalFunctionRelation.ArgsJson))
                                {
                                    // The stored JSON is read as a view arg node and rebuilt field
                                    // by field as a query arg node; only Name, SyntaxTemplate and
                                    // the listed arg fields carry over.
                                    var originalSqlQueryFunctionArgNode = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(originalFunctionRelation.ArgsJson);
                                    if (originalSqlQueryFunctionArgNode.Args != null)
                                    {
                                        sqlQueryFunctionArgNode.Name = originalSqlQueryFunctionArgNode.Name;
                                        sqlQueryFunctionArgNode.SyntaxTemplate = originalSqlQueryFunctionArgNode.SyntaxTemplate;

                                        foreach (var originalArg in originalSqlQueryFunctionArgNode.Args)
                                        {
                                            sqlQueryFunctionArgNode.Args.Add(new ParameterQueryInfoFunction
                                            {
                                                ColumnName = originalArg.ColumnName,
                                                DataType = originalArg.DataType,
                                                ParameterName = originalArg.ParameterName,
                                                ParameterType = originalArg.ParameterType,
                                                ParameterOrder = originalArg.ParameterOrder,
                                                ConstantValue = originalArg.ConstantValue,
                                                IsRequired = originalArg.IsRequired
                                            });
                                        }
                                    }
                                }

                                // OrderIndex is fixed at 1 and CreatedDate is local server time,
                                // regardless of the source relation's values.
                                var tQQSQLFunctionRelations = new tQQSQLFunctionRelation
                                {
                                    FunctionId = originalFunctionRelation.FunctionId,
                                    SQLExecId = newExecId,
                                    SQLQueryConditionId = newConditionSeq,
                                    QueryColumnId = newSeqNo,
                                    RelationType = originalFunctionRelation.RelationType,
                                    ArgsJson = JsonConvert.SerializeObject(sqlQueryFunctionArgNode),
                                    OrderIndex = 1,
                                    CreatedDate = System.DateTime.Now,
                                    CreatedBy = checkUser.UserName
                                };

                                dbContext.tQQSQLFunctionRelations.Add(tQQSQLFunctionRelations);
                            }
                            // All relations for this query are saved in a single call.
                            dbContext.SaveChanges();
                        }

                        // Commit happens before generation and activation, so the copied rows stay
                        // even if those later steps fail.
                        trx.Commit();
                        dicClonedQueries.Add(sourceQueryId, listQuerySource[i].SQLExecId);

                        // Failures while generating or activating are logged, but they neither
                        // mark the query FAILED nor change its dictionary entry.
                        try
                        {
                            // The Active status row is found by matching the enum's description
                            // text against StatusDescription; if no row matches, nothing is
                            // activated.
                            string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);

                            var sttActive = dbContext.tQQStatuses.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();

                            // Only queries that are Active in the source are activated in the
                            // target; the rest stay as saved.
                            if (sttActive != null && sourceStatusId == sttActive.StatusId)
                            {
                                tQQSQLView existingView = dbContext.tQQSQLViews.Where(v => v.SQLName == fromObjectName).FirstOrDefault();
                                // A referenced view that is not yet active is activated first, and
                                // a created view is generated before it is activated.
                                if (existingView != null && (existingView.StatusId != sttActive.StatusId))
                                {
                                    if (existingView.IsCreatedView.HasValue && existingView.IsCreatedView.Value)
                                    {
                                        _manageViewRepository.GenerateView(new GenerateCreatedViewBindingModel { DatabaseId = model.TargetDatabaseId, SQLViewId = existingView.SQLViewId }, userId);
                                    }
                                    _manageViewRepository.ActivateView(new UpdateViewStatusBindingModel { DatabaseId = model.TargetDatabaseId, SQLViewId = existingView.SQLViewId, NewStatusId = sttActive.StatusId }, userId);
                                    log.AppendLine(string.Format("Activated referenced view {0} for query {1}", fromObjectName, procName));
                                }

                                // The query is generated against the target database and then
                                // activated, in that order.
                                _manageQueryRepository.GenerateQuery(new GenerateCreatedQueryBindingModel { DatabaseId = model.TargetDatabaseId, SQLExecId = listQuerySource[i].SQLExecId }, userId);
                                _manageQueryRepository.ActivateQuery(new UpdateQueryStatusBindingModel { DatabaseId = model.TargetDatabaseId, SQLExecId = listQuerySource[i].SQLExecId, NewStatusId = sttActive.StatusId }, userId);
                                log.AppendLine(string.Format("Activated query {0}", procName));
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Error(string.Format("Error when trying to generate/activate query {0}", procName), ex);
                            log.AppendLine(string.Format("Error when trying to generate/activate query {0}: {1}", procName, ex.Message));
                        }

                        // By this point ProcName has been overwritten with the renamed value, so
                        // both names in this line show the target name.
                        log.AppendLine(string.Format("Copying query {0} to {1} [{2}/{3}]: SUCCESS",
                            listQuerySource[i].ProcName, procName, (i + 1), listQuerySource.Count()));
                    }
                    catch (Exception ex)
                    {
                        // Disposing the transaction without a commit rolls back this query's
                        // partial writes. The tracked entities are detached from the shared context,
                        // so the next SaveChanges call does not save them.
                        trx.Dispose();
                        // Detaching every entry also drops the source object and the child copies
                        // that Add attached, so the next query starts with an empty tracker.
                        foreach (var entry in dbContext.ChangeTracker.Entries().ToList())
                        {
                            entry.State = EntityState.Detached;
                        }

                        // procName is always the renamed value, while ProcName is original or
                        // renamed depending on whether the failure came before or after it was
                        // overwritten.
                        log.AppendLine(string.Format("Copying query {0} to {1} [{2}/{3}]: FAILED",
                             listQuerySource[i].ProcName, procName, (i + 1), listQuerySource.Count()));
                        log.AppendLine(string.Format("Error detail: {0}", ex.Message));

                        // Null records the failure for this source id, and the loop continues with
                        // the next query.
                        dicClonedQueries.Add(sourceQueryId, null);

                        _log.Error(string.Format("Error in copying query {0}", listQuerySource[i].ProcName), ex);
                    }
                }
            }

            return dicClonedQueries;
        }
    }
}
