/*
 * Copies the view metadata of one registered database to another within the PostgreSQL metadata
 * store, and creates each copied view on the target. The view rows, view tables, view columns,
 * conditions, join columns and function relations are copied, and every foreign key is rewritten
 * through ID maps built along the way. Table and column maps are built first by matching names
 * between the two catalogs, after the target's table information has been refreshed. Each view is
 * then copied in its own transaction, in a fixed order: view row, then view tables, columns,
 * conditions, join columns and function relations. Each later step looks up the IDs issued by the
 * steps before it. One context instance is shared across all views, so after a failed view every
 * tracked entry is detached before the next one starts.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WelveRio.Models.Repository
{
    public partial class CommonRepositoryPostgreSQL : CommonRepositoryBase
    {
        /// <summary>
        /// Returns a map from each source SQLViewId to the target SQLViewId, or to null when that
        /// view failed. Progress and errors are appended to log. The user must exist with
        /// LockoutEnabled false, and both database IDs must resolve, otherwise an exception is
        /// thrown before anything is copied. Per-view failures are caught, logged and recorded as
        /// null instead of stopping the loop.
        /// </summary>
        private Dictionary<int, int?> CloneViewsFromDBToDBPostgreSQL(CloneDataFromDBToDBBindingModel model, string userId, ref StringBuilder log)
        {
            // Get from list of View Names from Parent catalog and child catalog
            // Map List of Target
            // Find those missing View Name
            // Copy view
            // Table, Column
            // View Table, View Column, View Condition, View Join Column
            _executor.SetCommandTimeout(GetCloneCommandTimeout());
            // Gets one entry per source view: a skipped view maps to the existing target view, a
            // copied view to its saved ID, and a failed view to null.
            Dictionary<int, int?> result = new Dictionary<int, int?>();

            // This single context serves every view in the loop, so state left tracked by one view
            // can leak into the next view's SaveChanges unless it is detached, which the catch
            // block does.
            using (var postgreSQLEQQueryEntities = _postgreSQLEQQDbContext.Create())
            {
                // The user's UserName is used later as CreatedBy on copied function relations, so
                // the lookup must succeed before any work starts.
                var userInfo = postgreSQLEQQueryEntities.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (userInfo == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                // Both lookups use AsNoTracking because the rows are only read, for their Database
                // name, ServerInstance and DatabaseId.
                var checkSourceDBId = postgreSQLEQQueryEntities.tQQDatabases.AsNoTracking().Where(s => s.DatabaseId == model.SourceDatabaseId).FirstOrDefault();
                var checkTargetDBId = postgreSQLEQQueryEntities.tQQDatabases.AsNoTracking().Where(s => s.DatabaseId == model.TargetDatabaseId).FirstOrDefault();
                if (checkSourceDBId == null)
                {
                    throw new Exception("Invalid source database Id.");
                }
                if (checkTargetDBId == null)
                {
                    throw new Exception("Invalid target database Id.");
                }
                // Table rows of both databases are loaded into memory so that matching by name
                // happens client-side, without one query per comparison.
                var sourceListTables = postgreSQLEQQueryEntities.tQQTables.AsNoTracking().Where(s => s.DatabaseId == model.SourceDatabaseId).ToList();
                var sourceTableNames = sourceListTables.Select(s => s.TableName);
                var targetListTables = postgreSQLEQQueryEntities.tQQTables.AsNoTracking().Where(s => s.DatabaseId == model.TargetDatabaseId).ToList();
                var tQQTableNameTarget = targetListTables.Select(s => s.TableName);

                var availableTableNames = sourceTableNames.Where(s => tQQTableNameTarget.Contains(s));
                var availableSourceTables = sourceListTables.Where(s => availableTableNames.Contains(s.TableName));
                var availableTargetTableIds = availableTableNames.Select(t => targetListTables.Where(s => s.TableName.Equals(t)).FirstOrDefault()).ToList();

                var tableMapping = new Dictionary<int, int>();
                var columnMapping = new Dictionary<int, int>();
                // Create table information in target database
                var sqlCommand = "call public.\"pQQFillOutTableInformation\"(@ServerInstance, @DatabaseName)";
                // The procedure is called with the target's server instance and database name. The
                // target table list is read again right after it, so any tables or columns it
                // records appear in the mappings below.
                var param = new NpgsqlParameter[]
                           {
                            new NpgsqlParameter()
                            {
                              ParameterName = "@ServerInstance",
                              Value = checkTargetDBId.ServerInstance,
                              Direction = ParameterDirection.Input
                            },
                            new NpgsqlParameter()
                            {
                              ParameterName = "@DatabaseName",
                              Value = checkTargetDBId.Database,
                              Direction = ParameterDirection.Input
                            },
                           };
                // Runs through _executor, which uses the clone timeout set at the top of the
                // method, not through the EF context.
                _executor.ExecuteNonQuery(sqlCommand, param);
                //re-get target list tables
                targetListTables = postgreSQLEQQueryEntities.tQQTables.AsNoTracking().Where(s => s.DatabaseId == model.TargetDatabaseId).ToList();
                // Create list table mapping
                // Create list column mapping
                foreach (var item in sourceListTables)
                {
                    // One query per source table; its columns are loaded even when no target table
                    // matches, and are then unused.
                    var sourceListColumns = postgreSQLEQQueryEntities.tQQTableColumns.AsNoTracking().Where(s => s.TableId == item.TableId).ToList();
                    // Tables are matched by exact, case-sensitive name equality; a source table
                    // with no same-named target table gets no mapping entry.
                    var destTable = targetListTables.Where(s => s.TableName == item.TableName).FirstOrDefault();
                    if (destTable != null)
                    {
                        // For example, source table "Orders" with TableId 12 and target "Orders"
                        // with TableId 57 give tableMapping[12] = 57. Any view referencing table
                        // 12 will point at 57 after the copy.
                        tableMapping.Add(item.TableId, destTable.TableId);

                        var destColumns = postgreSQLEQQueryEntities.tQQTableColumns.AsNoTracking().Where(s => s.TableId == destTable.TableId).ToList();
                        for (int i = 0; i < sourceListColumns.Count(); i++)
                        {
                            // Columns are matched by name only within the already matched table
                            // pair, so same-named columns of different tables are never crossed.
                            var destColumn = destColumns.Where(s => s.ColumnName == sourceListColumns[i].ColumnName).FirstOrDefault();
                            if (destColumn != null)
                            {
                                // Source columns without a same-named target column are left out.
                                // A view column that references one will later make the copy of
                                // that view throw.
                                columnMapping.Add(sourceListColumns[i].TableColumnId, destColumn.TableColumnId);
                            }
                        }
                    }
                }

                log.AppendLine("Checking Views...");

                // Views belong to a database through SQLCatalog holding the database name, not
                // through DatabaseId.
                var listsourceViews = postgreSQLEQQueryEntities.tQQSQLViews.AsNoTracking().Where(s => s.SQLCatalog == checkSourceDBId.Database).ToList();
                var listtargetViews = postgreSQLEQQueryEntities.tQQSQLViews.AsNoTracking().Where(s => s.SQLCatalog == checkTargetDBId.Database).ToList();

                // View names carry a "_" + catalog suffix, which is stripped so source and target
                // names can be compared. For example, "vSales_DbA" in catalog DbA compares as
                // "vSales". Replace removes every occurrence, not only a trailing one.
                var sourceViewNames = listsourceViews.Select(s => s.SQLName.Replace("_" + s.SQLCatalog, ""));
                var targetViewNames = listtargetViews.Select(s => s.SQLName.Replace("_" + s.SQLCatalog, ""));
                var listViewNameToAdd = sourceViewNames.Where(s => !targetViewNames.Contains(s)).Select(s => s + "_" + checkTargetDBId.Database).ToList();

                // With Overwrite, every source view is selected; otherwise only views whose base
                // name is absent from the target. This is a deferred query, so the Count below and
                // every lookup inside the loop re-run the filter against the in-memory lists.
                var viewsToAdd = model.Overwrite ? listsourceViews : listsourceViews.Where(s => !targetViewNames.Contains(s.SQLName.Replace("_" + checkSourceDBId.Database, "")));

                log.AppendLine(String.Format("There are {0} views should be added.", viewsToAdd.Count()));

                int viewIndex = 0;
                // Iterates all source views, not only the selected ones; views missing from
                // viewsToAdd take the skip branch and are still counted in the progress index.
                foreach (var viewToAdd in listsourceViews)
                {
                    // The original ID is captured before SQLViewId is overwritten below. It is
                    // needed both to read the source child rows and as the result key.
                    var viewIdSource = viewToAdd.SQLViewId;
                    // Status is captured up front so the activation step after commit can compare
                    // against the source view's status.
                    int? viewStatusId = viewToAdd.StatusId;
                    // Every occurrence of the source database name in the view name is swapped for
                    // the target's name. For example, "vSales_DbA" from DbA to DbB becomes
                    // "vSales_DbB".
                    var viewSQLName = viewToAdd.SQLName.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                    // Each view gets its own transaction, so a failure discards only that view's
                    // metadata rows; views committed earlier stay in place.
                    using (var tran = postgreSQLEQQueryEntities.Database.BeginTransaction())
                    {
                        try
                        {
                            // A view not selected for copying is matched by name to the target
                            // view of the same renamed name. Its ID is recorded as the result
                            // without any writes.
                            var viewInList = viewsToAdd.Where(s => s.SQLName == viewToAdd.SQLName).FirstOrDefault();
                            if (viewInList == null)
                            {
                                var viewInstance = postgreSQLEQQueryEntities.tQQSQLViews.AsNoTracking().Where(s => s.SQLName == viewSQLName).FirstOrDefault();
                                log.AppendLine($"Copying view {viewToAdd.SQLName} to {viewSQLName} [{++viewIndex}/{listsourceViews.Count()}]: SKIPPED - ALREADY EXISTS");
                                result.Add(viewIdSource, viewInstance.SQLViewId);
                                // Disposing without Commit ends the transaction with nothing
                                // written, and continue moves to the next source view.
                                tran.Dispose();
                                continue;
                            }

                            // With Overwrite, a same-named view may already exist in the target
                            // catalog. Its row is then reused and its dependent rows are cleared,
                            // so the copied children replace them rather than adding to them.
                            var checkViewExist = postgreSQLEQQueryEntities.tQQSQLViews.AsNoTracking().Where(s => s.SQLCatalog == checkTargetDBId.Database && s.SQLName == viewSQLName).FirstOrDefault();
                            if (checkViewExist != null)
                            {
                                // Reusing the existing ID makes the save below take the update
                                // path, so the target view keeps its ID.
                                viewToAdd.SQLViewId = checkViewExist.SQLViewId;

                                // Each group of dependent rows is deleted and saved separately.
                                // All of these saves fall inside this view's transaction and are
                                // undone if any later step throws.
                                var existingJoinColumns = postgreSQLEQQueryEntities.tQQSQLViewJoinColumns.Where(s => s.SQLViewId == checkViewExist.SQLViewId).ToList();
                                if (existingJoinColumns.Count > 0)
                                {
                                    postgreSQLEQQueryEntities.tQQSQLViewJoinColumns.RemoveRange(existingJoinColumns);
                                    postgreSQLEQQueryEntities.SaveChanges();
                                }

                                var existingConditions = postgreSQLEQQueryEntities.tQQSQLViewConditions.Where(s => s.SQLViewId == checkViewExist.SQLViewId).ToList();
                                if (existingConditions.Count > 0)
                                {
                                    postgreSQLEQQueryEntities.tQQSQLViewConditions.RemoveRange(existingConditions);
                                    postgreSQLEQQueryEntities.SaveChanges();
                                }

                                var existingColumns = postgreSQLEQQueryEntities.tQQSQLViewColumns.Where(s => s.SQLViewId == checkViewExist.SQLViewId).ToList();
                                if (existingColumns.Count > 0)
                                {
                                    postgreSQLEQQueryEntities.tQQSQLViewColumns.RemoveRange(existingColumns);
                                    postgreSQLEQQueryEntities.SaveChanges();
                                }

                                var existingTables = postgreSQLEQQueryEntities.tQQSQLViewTables.Where(s => s.SQLViewId == checkViewExist.SQLViewId).ToList();
                                if (existingTables.Count > 0)
                                {
                                    postgreSQLEQQueryEntities.tQQSQLViewTables.RemoveRange(existingTables);
                                    postgreSQLEQQueryEntities.SaveChanges();
                                }

                                var existingFunctionRelations = postgreSQLEQQueryEntities.tQQSQLFunctionRelations.Where(s => s.SQLViewId == checkViewExist.SQLViewId).ToList();
                                if (existingFunctionRelations.Count > 0)
                                {
                                    postgreSQLEQQueryEntities.tQQSQLFunctionRelations.RemoveRange(existingFunctionRelations);
                                    postgreSQLEQQueryEntities.SaveChanges();
                                }
                            }
                            else
                            {
                                // An ID of 0 selects the insert path below; EF writes the
                                // generated key back into SQLViewId on SaveChanges.
                                viewToAdd.SQLViewId = 0;
                            }
                            // The entity is repointed at the target catalog. SourceDatabaseIDs is
                            // set to the target's DatabaseId as text.
                            viewToAdd.SQLCatalog = checkTargetDBId.Database;
                            viewToAdd.SQLName = viewSQLName;
                            viewToAdd.SourceDatabaseIDs = checkTargetDBId.DatabaseId.ToString();
                            // Only non-created views (IsCreatedView null or false) carry a script
                            // to rewrite. Created views are regenerated after commit instead.
                            if (!viewToAdd.IsCreatedView.HasValue||
                                !viewToAdd.IsCreatedView.Value)
                            {
                                // Database names in the script are swapped first. The parser then
                                // finds the view name declared in the rewritten script, and that
                                // name is replaced with viewSQLName, so the script creates the
                                // view under the target's naming.
                                var viewContent = viewToAdd.ViewContent.Replace(checkSourceDBId.Database, checkTargetDBId.Database);
                                var viewContentScriptHelper = new PostgreSQLParserHelper(viewContent);
                                viewContentScriptHelper.ParseFromScript();
                                viewToAdd.ViewContent = viewContent.Replace(viewContentScriptHelper.result.TechnicalImportedViewName, viewSQLName);
                            }
                            if (viewToAdd.SQLViewId == 0)
                            {
                                postgreSQLEQQueryEntities.tQQSQLViews.Add(viewToAdd);
                                postgreSQLEQQueryEntities.SaveChanges();
                            }
                            else
                            {
                                // viewToAdd was loaded with AsNoTracking, so it is detached.
                                // Setting the state to Modified attaches it and updates every
                                // mapped column of the existing row.
                                postgreSQLEQQueryEntities.Entry(viewToAdd).State = EntityState.Modified;
                                postgreSQLEQQueryEntities.SaveChanges();
                            }

                            // Uses the same condition as the rewrite above, so only scripts that
                            // were rewritten are executed.
                            if (!viewToAdd.IsCreatedView.HasValue || 
                                !viewToAdd.IsCreatedView.Value)
                            {
                                // The lookbehind splits right after each semicolon and absorbs the
                                // following whitespace, so each statement keeps its own ";". For
                                // example, "DROP VIEW x;\n CREATE VIEW x AS ...;" splits into
                                // "DROP VIEW x;", "CREATE VIEW x AS ...;" and a trailing empty
                                // string.
                                var regex = new Regex(@"(?<=;)\s*", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                                string[] sqlList = regex.Split(viewToAdd.ViewContent);
                                foreach (string sql in sqlList)
                                {
                                    // Skips the empty or whitespace-only pieces the split leaves,
                                    // such as the one after the final semicolon.
                                    if (sql.Length > 0 && !string.IsNullOrEmpty(sql.Trim()))
                                    {
                                        try
                                        {
                                            // A failing statement propagates to the outer catch,
                                            // which discards this view's metadata transaction and
                                            // records the view as failed.
                                            _executor.ExecuteNonQuery(sql);
                                        }
                                        catch
                                        {
                                            throw;
                                        }
                                    }
                                }
                            }

                            #region Insert SQL View Table
                            // Maps each source SQLViewTableId to its copy's new ID. View columns,
                            // conditions and join columns are remapped through it, so this section
                            // must run before theirs.
                            Dictionary<int, int> dicViewTable = new Dictionary<int, int>();
                            // The rows are read untracked and then reused as new entities: with
                            // the key reset to 0 and the foreign keys rewritten, AddRange inserts
                            // them as copies.
                            var listIdViewTableIdSource = postgreSQLEQQueryEntities.tQQSQLViewTables.AsNoTracking().Where(s => s.SQLViewId == viewIdSource).ToList();
                            // Old IDs are saved in list order before they are reset. After the
                            // save, index l pairs the old ID with the key EF wrote back into the
                            // same object.
                            var listOldViewTableIdSource = listIdViewTableIdSource.Select(s => s.SQLViewTableId).ToList();

                            for (int l = 0; l < listIdViewTableIdSource.Count; l++)
                            {
                                listIdViewTableIdSource[l].SQLViewId = viewToAdd.SQLViewId;
                                listIdViewTableIdSource[l].SQLViewTableId = 0;
                                if (!tableMapping.ContainsKey(listIdViewTableIdSource[l].TableId))
                                {
                                    // A view that uses a table with no same-named target table
                                    // cannot be copied. Throwing here rolls back the whole view.
                                    throw new Exception(String.Format("Table mapping error! Key Id {0} does not exist in Table Id Mapping.", listIdViewTableIdSource[l].TableId));
                                }
                                listIdViewTableIdSource[l].TableId = tableMapping[listIdViewTableIdSource[l].TableId];
                            }

                            postgreSQLEQQueryEntities.tQQSQLViewTables.AddRange(listIdViewTableIdSource);
                            postgreSQLEQQueryEntities.SaveChanges();

                            for (int l = 0; l < listOldViewTableIdSource.Count; l++)
                            {
                                // For example, if old IDs [301, 302] are saved as [845, 846], the
                                // map becomes {301→845, 302→846}.
                                dicViewTable.Add(listOldViewTableIdSource[l], listIdViewTableIdSource[l].SQLViewTableId);
                            }
                            #endregion Insert SQL View Table

                            #region Insert SQL View Column
                            // Maps old view column IDs to new ones; it is used only for function
                            // relations further down.
                            Dictionary<int, int> dicViewColumn = new Dictionary<int, int>();
                            var listIdViewColumnIdSource = postgreSQLEQQueryEntities.tQQSQLViewColumns.AsNoTracking().Where(s => s.SQLViewId == viewIdSource).ToList();
                            var listOldViewColumnIdSource = listIdViewColumnIdSource.Select(s => s.SQLViewColumnId).ToList();

                            for (int l = 0; l < listIdViewColumnIdSource.Count; l++)
                            {
                                listIdViewColumnIdSource[l].SQLViewColumnId = 0;
                                listIdViewColumnIdSource[l].SQLViewId = viewToAdd.SQLViewId;
                                if (listIdViewColumnIdSource[l].SQLViewTableId != null)
                                {
                                    // No existence check is needed here because every view table
                                    // of the source view was copied and mapped above.
                                    listIdViewColumnIdSource[l].SQLViewTableId = dicViewTable[listIdViewColumnIdSource[l].SQLViewTableId.Value];
                                }
                                if (listIdViewColumnIdSource[l].TableColumnId != null)
                                {
                                    // An explicit check turns a missing column into a readable
                                    // error naming the source column ID, instead of a bare
                                    // KeyNotFoundException.
                                    if (!columnMapping.ContainsKey(listIdViewColumnIdSource[l].TableColumnId.Value))
                                    {
                                        throw new Exception(String.Format("Column mapping error! Key Id {0} does not exist in Column Id Mapping.", listIdViewColumnIdSource[l].TableColumnId.Value));
                                    }
                                    listIdViewColumnIdSource[l].TableColumnId = columnMapping[listIdViewColumnIdSource[l].TableColumnId.Value];
                                }
                            }

                            postgreSQLEQQueryEntities.tQQSQLViewColumns.AddRange(listIdViewColumnIdSource);
                            postgreSQLEQQueryEntities.SaveChanges();

                            for (int l = 0; l < listOldViewColumnIdSource.Count; l++)
                            {
                                dicViewColumn.Add(listOldViewColumnIdSource[l], listIdViewColumnIdSource[l].SQLViewColumnId);
                            }
                            #endregion Insert SQL View Column

                            #region Insert SQL View Condition
                            // Conditions are copied the same way as columns. Their table-column
                            // and view-table keys are remapped through the maps built above.
                            var listONewViewCondition = postgreSQLEQQueryEntities.tQQSQLViewConditions.AsNoTracking().Where(s => s.SQLViewId == viewIdSource).ToList();
                            Dictionary<int, int> dicViewCondition = new Dictionary<int, int>();
                            var listOldViewConditionIdSource = listONewViewCondition.Select(s => s.SQLViewConditionId).ToList();
                            for (int l = 0; l < listONewViewCondition.Count; l++)
                            {
                                listONewViewCondition[l].SQLViewId = viewToAdd.SQLViewId;
                                listONewViewCondition[l].SQLViewConditionId = 0;

                                if (listONewViewCondition[l].TableColumnId != null)
                                {
                                    // This lookup is indexed without a check; a missing key raises
                                    // KeyNotFoundException, which the outer catch records as a
                                    // failed view.
                                    listONewViewCondition[l].TableColumnId = columnMapping[listONewViewCondition[l].TableColumnId.Value];
                                }
                                if (listONewViewCondition[l].SQLViewTableId != null)
                                {
                                    listONewViewCondition[l].SQLViewTableId = dicViewTable[listONewViewCondition[l].SQLViewTableId.Value];
                                }
                            }

                            postgreSQLEQQueryEntities.tQQSQLViewConditions.AddRange(listONewViewCondition);
                            postgreSQLEQQueryEntities.SaveChanges();
                            // Pairs old and new condition IDs by index, in the same way as the
                            // view tables, for the function relation mapping below.
                            for (int l = 0; l < listOldViewConditionIdSource.Count; l++)
                            {
                                dicViewCondition.Add(listOldViewConditionIdSource[l], listONewViewCondition[l].SQLViewConditionId);
                            }
                            #endregion Insert SQL View Condition

                            #region Insert SQL View Join Column
                            // Join columns reference view tables on both sides and table columns
                            // on both sides. All four keys are remapped independently, and any
                            // null key stays null.
                            var listONewViewJoinColumn = postgreSQLEQQueryEntities.tQQSQLViewJoinColumns.AsNoTracking().Where(s => s.SQLViewId == viewIdSource).ToList();
                            for (int l = 0; l < listONewViewJoinColumn.Count; l++)
                            {
                                listONewViewJoinColumn[l].SQLViewId = viewToAdd.SQLViewId;
                                listONewViewJoinColumn[l].SQLViewJoinColumnId = 0;

                                if (listONewViewJoinColumn[l].LeftViewTableId != null)
                                {
                                    listONewViewJoinColumn[l].LeftViewTableId = dicViewTable[listONewViewJoinColumn[l].LeftViewTableId.Value];
                                }
                                if (listONewViewJoinColumn[l].RightViewTableId != null)
                                {
                                    listONewViewJoinColumn[l].RightViewTableId = dicViewTable[listONewViewJoinColumn[l].RightViewTableId.Value];
                                }
                                if (listONewViewJoinColumn[l].LeftTableColumnId != null)
                                {
                                    listONewViewJoinColumn[l].LeftTableColumnId = columnMapping[listONewViewJoinColumn[l].LeftTableColumnId.Value];
                                }
                                if (listONewViewJoinColumn[l].RightTableColumnId != null)
                                {
                                    listONewViewJoinColumn[l].RightTableColumnId = columnMapping[listONewViewJoinColumn[l].RightTableColumnId.Value];
                                }
                            }

                            postgreSQLEQQueryEntities.tQQSQLViewJoinColumns.AddRange(listONewViewJoinColumn);
                            postgreSQLEQQueryEntities.SaveChanges();
                            #endregion Insert SQL View Join Column

                            #region Insert SQL View Function

                            // Unlike the sections above, these rows are loaded with tracking. They
                            // are therefore left unchanged, and fresh entities are built for the
                            // copy.
                            var listFunctionRelations = postgreSQLEQQueryEntities.tQQSQLFunctionRelations
                                .Where(fr => fr.SQLViewId == viewIdSource)
                                .ToList();

                            if (listFunctionRelations.Any())
                            {
                                var newViewId = viewToAdd.SQLViewId;

                                foreach (var originalFunctionRelation in listFunctionRelations)
                                {
                                    var newArgsNode = new SQLViewFunctionArgNode();

                                    // Map SQLViewConditionId from old to new
                                    int? newConditionId = null;
                                    // The original condition is looked up by function, source view
                                    // and condition ID together. If it is not found or was not
                                    // mapped, the new relation keeps a null condition.
                                    if (originalFunctionRelation.SQLViewConditionId.HasValue)
                                    {
                                        // Find original condition by ID
                                        var originalViewCondition = postgreSQLEQQueryEntities.tQQSQLViewConditions
                                            .AsQueryable()
                                            .FirstOrDefault(v => v.FunctionId == originalFunctionRelation.FunctionId
                                                                 && v.SQLViewId == originalFunctionRelation.SQLViewId
                                                                 && v.SQLViewConditionId == originalFunctionRelation.SQLViewConditionId);

                                        if (originalViewCondition != null && dicViewCondition.ContainsKey(originalViewCondition.SQLViewConditionId))
                                        {
                                            newConditionId = dicViewCondition[originalViewCondition.SQLViewConditionId];
                                        }
                                    }

                                    // Map SQLViewColumnId from old to new
                                    int? newColumnId = null;
                                    // The same lookup as for conditions, against view columns,
                                    // mapped through dicViewColumn; an unmatched column leaves
                                    // SQLViewColumnId null.
                                    if (originalFunctionRelation.SQLViewColumnId.HasValue)
                                    {
                                        // Find original column by ID
                                        var originalViewColumn = postgreSQLEQQueryEntities.tQQSQLViewColumns
                                            .AsQueryable()
                                            .FirstOrDefault(c => c.FunctionId == originalFunctionRelation.FunctionId
                                                                 && c.SQLViewId == originalFunctionRelation.SQLViewId
                                                                 && c.SQLViewColumnId == originalFunctionRelation.SQLViewColumnId);

                                        if (originalViewColumn != null && dicViewColumn.ContainsKey(originalViewColumn.SQLViewColumnId))
                                        {
                                            newColumnId = dicViewColumn[originalViewColumn.SQLViewColumnId];
                                        }
                                    }

                                    // Handle ArgsJson Mapping
                                    if (!string.IsNullOrEmpty(originalFunctionRelation.ArgsJson))
                                    {
                                        // 1. Deserialize ArgsJson
                                        var originalArgsNode = Newtonsoft.Json.JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(originalFunctionRelation.ArgsJson);

                                        // When the JSON is empty or has no Args, newArgsNode is
                                        // still serialized below with only its default values.
                                        if (originalArgsNode.Args != null)
                                        {
                                            newArgsNode.Name = originalArgsNode.Name;
                                            newArgsNode.SyntaxTemplate = originalArgsNode.SyntaxTemplate;
                                            // 2. Map SQLViewTableId & TableColumnID inside Args
                                            foreach (var arg in originalArgsNode.Args)
                                            {
                                                // An argument with both a view table and a table
                                                // column is a column reference and needs remapping.
                                                // Any other argument is copied as a plain parameter.
                                                if (arg.SQLViewTableId != 0 && arg.TableColumnID != 0)
                                                {
                                                    // The source view table is found by ID, and its copy
                                                    // in the new view is found by matching TableAlias.
                                                    // This works because copied view tables keep their
                                                    // aliases.
                                                    var originalTable = postgreSQLEQQueryEntities.tQQSQLViewTables
                                                        .FirstOrDefault(vt => vt.SQLViewId == viewIdSource
                                                                         && vt.SQLViewTableId == arg.SQLViewTableId
                                                                         );

                                                    // A column argument whose source view table is no
                                                    // longer found is dropped from the copied argument
                                                    // list.
                                                    if (originalTable != null)
                                                    {
                                                        var originalTableAlias = originalTable.TableAlias;
                                                        var newTable = postgreSQLEQQueryEntities.tQQSQLViewTables
                                                            .FirstOrDefault(vt => vt.SQLViewId == newViewId
                                                                             && vt.TableAlias == originalTableAlias);

                                                        // For example, an argument on view table 301 with
                                                        // alias "o" and column 12 becomes the new view's "o"
                                                        // table (say 845) with column columnMapping[12] =
                                                        // 57. A column with no mapping throws and fails the
                                                        // view.
                                                        newArgsNode.Args.Add(new ParameterViewInfoFunction
                                                        {
                                                            SQLViewTableId = newTable.SQLViewTableId, // NEW
                                                            TableColumnID = columnMapping[arg.TableColumnID], // NEW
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
                                                    // Plain parameters keep only their parameter fields.
                                                    // Column name, alias and data type are not carried
                                                    // over for them.
                                                    newArgsNode.Args.Add(new ParameterViewInfoFunction
                                                    {
                                                        ParameterName = arg.ParameterName,
                                                        ParameterType = arg.ParameterType,
                                                        ParameterOrder = arg.ParameterOrder,
                                                        ConstantValue = arg.ConstantValue,
                                                        IsRequired = arg.IsRequired
                                                    });
                                                }
                                                
                                            }
                                        }
                                    }

                                    // Create new function relation for new view
                                    var newFunctionRelation = new tQQSQLFunctionRelation
                                    {
                                        FunctionId = originalFunctionRelation.FunctionId,
                                        SQLViewId = newViewId,
                                        SQLViewConditionId = newConditionId,
                                        SQLViewColumnId = newColumnId,
                                        RelationType = originalFunctionRelation.RelationType,
                                        ArgsJson = JsonConvert.SerializeObject(newArgsNode),
                                        OrderIndex = 1,
                                        CreatedDate = DateTime.Now,
                                        CreatedBy = userInfo.UserName
                                    };

                                    // Save copied function relation into DB
                                    postgreSQLEQQueryEntities.tQQSQLFunctionRelations.Add(newFunctionRelation);
                                }

                                // All new relations for the view are saved in one call, still
                                // inside the view's transaction.
                                postgreSQLEQQueryEntities.SaveChanges();
                            }

                            #endregion Insert SQL View Function

                            // Commits before generation and activation, so failures in those steps
                            // are logged but leave the copied metadata in place and the view
                            // counted as success.
                            tran.Commit();
                            result.Add(viewIdSource, viewToAdd.SQLViewId);

                            #region Generate the created View in SQLVIEW STORAGE
                            try
                            {
                                if (viewToAdd.IsCreatedView.HasValue 
                                    && viewToAdd.IsCreatedView.Value)
                                {
                                    // Created views have no script run during the copy. They are
                                    // handed to the view repository with the target database and
                                    // the new view ID.
                                    _manageViewRepository.GenerateView(new GenerateCreatedViewBindingModel
                                    {
                                        DatabaseId = checkTargetDBId.DatabaseId,
                                        SQLViewId = viewToAdd.SQLViewId
                                    }, userId);
                                }
                            }
                            catch(Exception ex)
                            {
                                _log.Error(String.Format("Error when trying to generate view {0}", viewSQLName), ex);
                                log.AppendLine(String.Format("Error when trying to generate view {0}: {1}", viewSQLName, ex.Message));
                            }
                            #endregion Generate the created View in SQLVIEW STORAGE
                            try
                            {
                                #region Activate the View if Available
                                // The active status is found by matching its description text to
                                // the enum's description, so a status row with different wording
                                // is not found and activation is skipped.
                                var sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);

                                var sttActive = postgreSQLEQQueryEntities.tQQStatuses.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();

                                // The copy is activated only when the source view was active.
                                if (sttActive != null && viewStatusId == sttActive.StatusId)
                                {
                                    _manageViewRepository.ActivateView(new UpdateViewStatusBindingModel
                                    {
                                        DatabaseId = checkTargetDBId.DatabaseId,
                                        SQLViewId = viewToAdd.SQLViewId,
                                        NewStatusId = sttActive.StatusId
                                    }, userId);
                                    log.AppendLine(String.Format("Reactivated view {0}", viewSQLName));
                                }
                                #endregion Activate the View if Available
                            }
                            catch(Exception ex)
                            {
                                _log.Error(String.Format("Error when trying to activate view {0}", viewSQLName), ex);
                                log.AppendLine(String.Format("Error when trying to activate view {0}: {1}", viewSQLName, ex.Message));
                            }
                            // viewIndex is incremented exactly once in each branch (skip, success
                            // or failure), so the progress counter advances once per source view.
                            log.AppendLine($"Copying view {viewToAdd.SQLName} to {viewSQLName} [{++viewIndex}/{listsourceViews.Count()}]: SUCCESS");
                        }
                        catch (Exception ex)
                        {
                            // Disposing the uncommitted transaction rolls back every write made
                            // for this view.
                            tran.Dispose();
                            // Every tracked entry is detached, including rows added or modified
                            // for the failed view. Without this, the next view's SaveChanges on
                            // the shared context would try to save them again.
                            foreach (var entry in postgreSQLEQQueryEntities.ChangeTracker.Entries().ToList())
                            {
                                entry.State = EntityState.Detached;
                            }
                            log.AppendLine($"Copying view {viewToAdd.SQLName} to {viewSQLName} [{++viewIndex}/{listsourceViews.Count()}]: FAILED");
                            log.AppendLine(String.Format("Error detail: {0}", ex.Message));
                            _log.Error(String.Format("Error in copying view {0}", viewToAdd.SQLName), ex);
                            // Null in the result marks a source view whose copy failed.
                            result.Add(viewIdSource, null);
                        }

                    }
                }
            }
            // The result is returned after all source views have been processed, whatever their
            // outcome.
            return result;
        }
    }
}
