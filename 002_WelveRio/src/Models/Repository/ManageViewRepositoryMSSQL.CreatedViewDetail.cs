/*
 * Builds the full detail model for one saved SQL view definition and fills in the names, aliases,
 * join details and function bindings that the stored rows hold only as ids. The method first
 * checks the user and the target database, then loads the view with its child rows and maps it
 * with AutoMapper. It then batch-loads every table, view-table, column, join type, condition type,
 * status and function it references into dictionaries keyed by id, so the loops that follow
 * resolve each reference in memory without one query per row. Stored procedures run through
 * _executor add ON-clause candidates, the database's table list and each table's columns, and a
 * final query attaches the saved queries that read from this view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Newtonsoft.Json;

namespace WelveRio.Models.Repository
{

    public partial class ManageViewRepositoryMSSQL : ManageViewRepositoryBase
    {
        #region View Method

        /// <summary>
        /// Returns the enriched view model for view id, throwing a plain Exception when the user,
        /// the database or the view is missing. All metadata reads share one context that is
        /// disposed on return, while the stored procedure calls go through _executor rather than
        /// this context.
        /// </summary>
        private GetCreatedViewDetailViewModel GetDetailCreatedViewMSSQL(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            using (var _context = _sQLServerPELRIMEXDbContext.Create())
            {
                // The user must exist and have LockoutEnabled false, so a locked-out account is
                // refused with the same message as an unknown id.
                var currentUserInfo = _context.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();

                if (currentUserInfo == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Runs after the user check and before any database row is read, so the database
                // lookup below only happens once this call has returned without throwing.
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                // databaseInfo.Database and databaseInfo.Schema become the @Database and @Schema
                // arguments of every stored procedure call further down.
                var databaseInfo = _context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();

                if (databaseInfo == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The Includes eager-load the child collections so that the AutoMapper call and
                // the table filters below work on loaded rows.
                var view = _context.tQQSQLViews
                                   .Include(v => v.tQQSQLViewColumns)
                                   .Include(v => v.tQQSQLViewConditions)
                                   .Include(v => v.tQQSQLViewJoinColumns)
                                   .Include(v => v.tQQSQLViewTables)
                                   .FirstOrDefault(s => s.SQLViewId == id);

                if (view == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                var viewMapping = Mapper.Map<GetCreatedViewDetailViewModel>(view);

                // Sorting by length first and then ordinally puts spreadsheet-style letters in
                // column order: "AA", "B", "A" becomes "A", "B", "AA", where a plain ordinal sort
                // would give "A", "AA", "B".
                var orderedViewColumns = viewMapping.ViewSelectedColumnsList
                                                 .OrderBy(p => p.ExcelColumn.Length)
                                                 .ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                                                 .ToList();
                viewMapping.ViewSelectedColumnsList = orderedViewColumns;

                // Controlling tables keep the order in which the collection was loaded, while
                // dependent tables are sorted by OrderIndex, and that order decides which earlier
                // tables each dependent table is matched against when its ON clauses are looked
                // up.
                var allControllingTable = view.tQQSQLViewTables.Where(s => s.IsControllingTable == true).AsEnumerable();
                viewMapping.ViewControllingTableList = allControllingTable.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                var allDependentTable = view.tQQSQLViewTables.Where(s => s.IsControllingTable == false).OrderBy(a => a.OrderIndex).AsEnumerable();
                viewMapping.ViewDependentTableList = allDependentTable.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                // Distinct ids from both lists feed a single Contains query, which becomes one SQL
                // IN filter instead of one lookup per table.
                var allTableIds = viewMapping.ViewControllingTableList.Select(t => t.TableId)
                                            .Concat(viewMapping.ViewDependentTableList.Select(t => t.TableId))
                                            .Distinct()
                                            .ToList();

                var tableList = _context.tQQTables
                                              .Where(s => allTableIds.Contains(s.TableId))
                                              .ToDictionary(t => t.TableId);

                // Gathers every view-table id that a join side, a selected column or a condition
                // points to, so one query can resolve all their aliases and underlying table
                // names.
                var allViewTableIds = viewMapping.ViewDependentTableList.SelectMany(d => d.JoinColumn).SelectMany(j => new[] { j.LeftViewTableId, j.RightViewTableId })
                                      .Concat(viewMapping.ViewSelectedColumnsList.Select(c => c.SQLViewTableId))
                                      .Concat(viewMapping.ViewConditionsList.Select(c => c.SQLViewTableId))
                                      .Distinct()
                                      .ToList();

                // Including tQQTable lets the join loop read leftTable.tQQTable.TableName and
                // rightTable.tQQTable.TableName from these entries.
                var viewTableList = _context.tQQSQLViewTables
                                            .Include(a => a.tQQTable)
                                            .Where(s => allViewTableIds.Contains(s.SQLViewTableId))
                                            .ToDictionary(t => t.SQLViewTableId);

                // Column ids are collected from join sides, selected columns and conditions in the
                // same way, and the resulting dictionary serves all three loops below.
                var allColumnIds = viewMapping.ViewDependentTableList.SelectMany(d => d.JoinColumn).SelectMany(j => new[] { j.LeftTableColumnId, j.RightTableColumnId })
                        .Concat(viewMapping.ViewSelectedColumnsList.Select(c => c.TableColumnId))
                        .Concat(viewMapping.ViewConditionsList.Select(c => c.TableColumnId))
                        .Distinct()
                        .ToList();

                var allTableColumns = _context.tQQTableColumns
                                           .Where(s => allColumnIds.Contains(s.TableColumnId))
                                           .ToDictionary(c => c.TableColumnId);

                var allJoinTypeIds = viewMapping.ViewDependentTableList.SelectMany(d => d.JoinColumn).Select(j => j.JoinTypeId).Distinct().ToList();
                var allJoinTypes = _context.tQQJoinTypes.Where(s => allJoinTypeIds.Contains(s.JoinTypeId)).ToDictionary(j => j.JoinTypeId);

                var allConditionTypeIds = viewMapping.ViewConditionsList.Select(c => c.ConditionTypeId).Distinct().ToList();
                var allConditionTypes = _context.tQQConditionTypes.Where(s => allConditionTypeIds.Contains(s.ConditionTypeId)).ToDictionary(c => c.ConditionTypeId);

                // Every status is loaded, not only this view's, because the same dictionary also
                // labels each query that uses the view at the end of the method.
                var statusList = _context.tQQStatus.ToDictionary(s => s.StatusId, s => s.StatusDescription);

                // An unknown StatusId leaves Status null rather than throwing.
                viewMapping.Status = statusList.ContainsKey(viewMapping.StatusId) ? statusList[viewMapping.StatusId] : null;

                // HasFunction is treated as a guarantee that FunctionId has a value; a row with
                // HasFunction true and a null FunctionId would make .Value throw
                // InvalidOperationException.
                var allFunctionIds = viewMapping.ViewSelectedColumnsList
                          .Where(c => c.HasFunction)
                          .Select(c => c.FunctionId.Value)
                          .Concat(viewMapping.ViewConditionsList.Where(c => c.HasFunction).Select(c => c.FunctionId.Value))
                          .Distinct()
                          .ToList();

                // When no column or condition uses a function, the three function lookups are
                // skipped and empty collections are used instead, so the later TryGetValue and
                // FirstOrDefault calls simply find nothing.
                var allFunctionsDict = allFunctionIds.Any()
                    ? _context.tQQSQLFunctions
                        .Include(f => f.tQQSQLFunctionParameters)
                        .Where(f => allFunctionIds.Contains(f.FunctionId))
                        .ToDictionary(f => f.FunctionId)
                    : new Dictionary<int, tQQSQLFunction>();
                
                // Maps each function id to the list of its category ids, and each column or
                // condition that uses that function receives this list.
                var allFunctionCatDict = allFunctionIds.Any()
                    ? _context.tQQSQLFunctionCatTags
                        .Where(c => allFunctionIds.Contains(c.FunctionId))
                        .GroupBy(c => c.FunctionId)
                        .ToDictionary(g => g.Key, g => g.Select(c => c.FunctionCategoryId).ToList())
                    : new Dictionary<int, List<int>>();

                // Relations are filtered by view id only, and the loops below pick each one out by
                // SQLViewColumnId or SQLViewConditionId.
                var allViewFunctionRelationList = allFunctionIds.Any()
                    ? _context.tQQSQLFunctionRelations
                        .Where(fr => fr.SQLViewId == id)
                        .ToList()
                    : new List<tQQSQLFunctionRelation>();

                // Both lists grow in step as tables are processed: controlling tables first, then
                // each dependent table right after its own ON-clause lookup. Names are stored as
                // N'…' literals, so the joined value looks like N'Orders',N'Customers'.
                var relatingTables = new List<string>();
                var relatingAliases = new List<string>();

                // Fills in each controlling table's name, and a controlling table whose id is not
                // found in tableList is left out of the relating lists.
                for (int i = 0; i < viewMapping.ViewControllingTableList.Count; i++)
                {
                    int tableId = viewMapping.ViewControllingTableList[i].TableId;
                    if (tableList.TryGetValue(tableId, out var controllingTable))
                    {
                        viewMapping.ViewControllingTableList[i].TableName = controllingTable.TableName;
                        relatingTables.Add("N'" + viewMapping.ViewControllingTableList[i].TableName + "'");
                        relatingAliases.Add(viewMapping.ViewControllingTableList[i].TableAlias);
                    }
                }

                // Because the relating lists are appended to at the end of each pass, the
                // dependent table at position i is compared only with the controlling tables and
                // the dependent tables before it; for example, the second dependent table is
                // looked up against the controlling tables plus the first dependent table.
                for (int i = 0; i < viewMapping.ViewDependentTableList.Count; i++)
                {
                    int tableId = viewMapping.ViewDependentTableList[i].TableId;
                    if (tableList.TryGetValue(tableId, out var dependentTable))
                    {
                        viewMapping.ViewDependentTableList[i].TableName = dependentTable.TableName;

                        string targetTable = "N'" + viewMapping.ViewDependentTableList[i].TableName + "'";
                        string targetAlias = viewMapping.ViewDependentTableList[i].TableAlias;

                        //Get ON Clause (FK and PK Relationship)
                        string spOnClauseString = "pQQSearchingFKRelationShip @Database, @targetTable, @targetAlias, @relatingTables, @relatingAliases";

                        // The parameter names match the placeholders in spOnClauseString, and the
                        // relating lists are joined with commas into single string arguments.
                        var spOnClauseParam = new[] 
                        {
                            new SqlParameter { ParameterName = "@Database", Value = databaseInfo.Database,  Direction = ParameterDirection.Input },
                            new SqlParameter { ParameterName = "@targetTable", Value = targetTable, Direction = ParameterDirection.Input },
                            new SqlParameter { ParameterName = "@targetAlias", Value = targetAlias, Direction = ParameterDirection.Input },
                            new SqlParameter { ParameterName = "@relatingTables", Value = string.Join(",", relatingTables), Direction = ParameterDirection.Input },
                            new SqlParameter { ParameterName = "@relatingAliases", Value = string.Join(",", relatingAliases), Direction = ParameterDirection.Input }
                        };

                        // The rows returned are stored as the dependent table's OnClauses; a table
                        // not found in tableList gets no call and keeps whatever OnClauses the
                        // mapping gave it.
                        var onClauses = _executor.ExecuteStoredProcedure<GetOnClauseRelationshipViewModel>(spOnClauseString, spOnClauseParam);

                        viewMapping.ViewDependentTableList[i].OnClauses = onClauses;
                    }

                    // These appends sit outside the TryGetValue block, so a dependent table is
                    // added to the relating lists even when its name was not resolved.
                    relatingTables.Add("N'" + viewMapping.ViewDependentTableList[i].TableName + "'");
                    relatingAliases.Add(viewMapping.ViewDependentTableList[i].TableAlias);

                    // Each join row gets aliases, table names, column names and the join type
                    // description from the prefetched dictionaries, and any id without a match
                    // leaves that field as mapped.
                    for (int j = 0; j < viewMapping.ViewDependentTableList[i].JoinColumn.Count; j++)
                    {
                        var tableColumn = viewMapping.ViewDependentTableList[i].JoinColumn[j];

                        if (viewTableList.TryGetValue(tableColumn.LeftViewTableId, out var leftTable))
                        {
                            tableColumn.LeftTableAlias = leftTable.TableAlias;
                            tableColumn.LeftTableName = leftTable.tQQTable.TableName;
                        }
                    
                        if (viewTableList.TryGetValue(tableColumn.RightViewTableId, out var rightTable))
                        {
                            tableColumn.RightTableAlias = rightTable.TableAlias;
                            tableColumn.RightTableName = rightTable.tQQTable.TableName;
                        }
                    
                        if (allTableColumns.TryGetValue(tableColumn.LeftTableColumnId, out var leftColumn))
                        {
                            tableColumn.LeftColumnName = leftColumn.ColumnName;
                        }
                    
                        if (allTableColumns.TryGetValue(tableColumn.RightTableColumnId, out var rightColumn))
                        {
                            tableColumn.RightColumnName = rightColumn.ColumnName;
                        }
                    
                        if (allJoinTypes.TryGetValue(tableColumn.JoinTypeId, out var joinType))
                        {
                            tableColumn.JoinType = joinType.JoinTypeDescription;
                        }
                    }
                }

                // For each selected column, sets its alias, column name and data type, and for
                // function columns builds one FunctionParamInfos entry for each parameter of the
                // function.
                for (int i = 0; i < viewMapping.ViewSelectedColumnsList.Count; i++)
                {
                    var tableColumn = viewMapping.ViewSelectedColumnsList[i];


                    if (viewTableList.TryGetValue(tableColumn.SQLViewTableId, out var columnTable))
                    {
                        tableColumn.TableAlias = columnTable.TableAlias;
                    }

                    if (allTableColumns.TryGetValue(tableColumn.TableColumnId, out var column))
                    {
                        tableColumn.ColumnName = column.ColumnName;
                        tableColumn.IsDataType = column.ISDataType;
                    }

                    if (tableColumn.HasFunction)
                    {
                        int functionId = tableColumn.FunctionId.Value;
                        int viewColumnId = tableColumn.SQLViewColumnId;

                        // A function id that is not in allFunctionsDict skips the rest of this
                        // column's function handling, leaving its categories and parameter
                        // bindings untouched.
                        if (!allFunctionsDict.TryGetValue(functionId, out var function))
                            continue;

                        // Categories are set before the relation check, so a column whose relation
                        // is missing still gets its category ids.
                        tableColumn.FunctionCategoryIds = allFunctionCatDict.TryGetValue(functionId, out var catList)
                            ? catList
                            : new List<int>();

                        // A missing relation is logged with the view, column and function ids, and
                        // the column is then left without parameter bindings instead of the method
                        // failing.
                        var relation = allViewFunctionRelationList.FirstOrDefault(fr => fr.SQLViewColumnId == viewColumnId);
                        if (relation == null) {
                            Utility.LogInformation($"Missing function relation for ViewId: {id}, ColumnId: {viewColumnId}, FunctionId: {functionId}");
                            continue;
                        }

                        // ArgsJson holds the saved arguments for the function call, and each
                        // argument is matched to a function parameter by ParameterOrder.
                        var argsRoot = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(relation.ArgsJson);

                        // Bindings are added in the order in which the function's parameter
                        // collection enumerates, one per declared parameter, whatever the number
                        // of arguments stored in the JSON.
                        foreach (var param in function.tQQSQLFunctionParameters)
                        {
                            var arg = argsRoot.Args.FirstOrDefault(a => a.ParameterOrder == param.ParameterOrder);
                            // The match is an exact, case-sensitive string comparison. A
                            // "Constant" argument zeroes the table and column ids, blanks the
                            // name, alias and data type and keeps ConstantValue; any other type
                            // keeps the column binding, takes its data type from the parameter
                            // definition and sets ConstantValue to null.
                            bool isConstantType = arg.ParameterType == "Constant";

                            tableColumn.FunctionParamInfos.Add(new FunctionParamViewBindingModel
                            {
                                SQLViewTableId = isConstantType ? 0 : arg.SQLViewTableId,
                                TableColumnID = isConstantType ? 0 : arg.TableColumnID,
                                ParamName = param.ParameterName,
                                ColumnName = isConstantType ? string.Empty : arg.ColumnName,
                                ParameterType = arg.ParameterType,
                                TableAlias = isConstantType ? string.Empty : arg.TableAlias,
                                IsDataType = isConstantType ? string.Empty : param.DataType,
                                ConstantValue = isConstantType ? arg.ConstantValue : null,
                                ParameterOrder = param.ParameterOrder,
                                IsRequired = param.IsRequired
                            });
                        }
                    }
                }

                // Conditions are resolved the same way as selected columns, with the addition of
                // the condition type label.
                for (int i = 0; i < viewMapping.ViewConditionsList.Count; i++)
                {
                    var viewCondition = viewMapping.ViewConditionsList[i];

                    if (allTableColumns.TryGetValue(viewCondition.TableColumnId, out var column))
                    {
                        viewCondition.ColumnName = column.ColumnName;
                        viewCondition.IsDataType = column.ISDataType;
                    }

                    if (viewTableList.TryGetValue(viewCondition.SQLViewTableId, out var conditionTable))
                    {
                        viewCondition.TableAlias = conditionTable.TableAlias;
                    }

                    if (allConditionTypes.TryGetValue(viewCondition.ConditionTypeId, out var conditionType))
                    {
                        viewCondition.ConditionType = conditionType.Label;
                    }

                    // Unlike the selected-column loop, category ids here are set only after the
                    // relation is found, so a condition whose relation is missing ends up with no
                    // categories.
                    if (viewCondition.HasFunction)
                    {
                        int functionId = viewCondition.FunctionId.Value;
                        int viewConditionId = viewCondition.SQLViewConditionId;

                        if (!allFunctionsDict.TryGetValue(functionId, out var function))
                            continue;

                        // The relation is found by SQLViewConditionId, and a missing one is logged
                        // and skipped in the same way as for columns.
                        var relation = allViewFunctionRelationList.FirstOrDefault(fr => fr.SQLViewConditionId == viewConditionId);
                        if (relation == null) {
                            Utility.LogInformation($"Missing function relation for ViewId: {id}, ConditionId: {viewConditionId}, FunctionId: {functionId}");
                            continue;
                        }

                        var argsRoot = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(relation.ArgsJson);

                        viewCondition.FunctionCategoryIds = allFunctionCatDict.TryGetValue(functionId, out var catList)
                            ? catList
                            : new List<int>();

                        foreach (var param in function.tQQSQLFunctionParameters)
                        {
                            var arg = argsRoot.Args.FirstOrDefault(a => a.ParameterOrder == param.ParameterOrder);
                            bool isConstantType = arg.ParameterType == "Constant";

                          var functionParamInfo = new FunctionParamViewBindingModel
                          {
                                SQLViewTableId = isConstantType ? 0 : arg.SQLViewTableId,
                                TableColumnID = isConstantType ? 0 : arg.TableColumnID,
                                ParamName = param.ParameterName,
                                ColumnName = isConstantType ? string.Empty : arg.ColumnName,
                                ParameterType = arg.ParameterType,
                                TableAlias = isConstantType ? string.Empty : arg.TableAlias,
                                IsDataType = isConstantType ? string.Empty : param.DataType,
                                ConstantValue = isConstantType ? arg.ConstantValue : null,
                                ParameterOrder = param.ParameterOrder,
                                IsRequired = param.IsRequired
                             };

                             viewCondition.FunctionParamInfos.Add(functionParamInfo);
                        }
                    }
                }

                // Lists the tables available in the view's database and schema, so the detail
                // model carries the whole catalog alongside the tables the view already uses.
                string spGetListOfTablesString = "pQQGetListOfTables @Database, @Schema";

                var spGetListOfTablesParam = new[] 
                 {
                   new SqlParameter { ParameterName = "@Database", Value = databaseInfo.Database,  Direction = ParameterDirection.Input },
                   new SqlParameter { ParameterName = "@Schema", Value = databaseInfo.Schema, Direction = ParameterDirection.Input }
                 };

                viewMapping.DatabaseTablesList = _executor.ExecuteStoredProcedure<GetViewDatabaseTableListViewModel>(spGetListOfTablesString, spGetListOfTablesParam);

                // One command string serves both loops below, with a new parameter set for each
                // table because each call needs its own @table value.
                string spGetListOfColumnsString = "pQQGetColumnsOfTable @table, @Database, @Schema";

                // ViewSelectedTablesList receives the controlling tables first and then the
                // dependent tables, each paired with its live column list from the stored
                // procedure.
                for (int i = 0; i < viewMapping.ViewControllingTableList.Count; i++)
                {
                    GetViewSelectedTableListViewModel viewSelectedTableList = new GetViewSelectedTableListViewModel
                    {
                        Table = viewMapping.ViewControllingTableList[i].TableName,
                        SQLViewTableId = viewMapping.ViewControllingTableList[i].SQLViewTableId,
                        TableAlias = viewMapping.ViewControllingTableList[i].TableAlias
                    };
                  
                    var spGetListOfColumnsParam = new[] 
                    {
                       new SqlParameter { ParameterName = "@Database", Value = databaseInfo.Database,  Direction = ParameterDirection.Input },
                       new SqlParameter { ParameterName = "@Schema", Value = databaseInfo.Schema, Direction = ParameterDirection.Input },
                       new SqlParameter { ParameterName = "@table", Value = viewSelectedTableList.Table, Direction = ParameterDirection.Input }
                     };
                   
                    var tableColumns = _executor.ExecuteStoredProcedure<GetViewSelectedTableColumnListViewModel>(spGetListOfColumnsString, spGetListOfColumnsParam);
                    // Indexing by i reaches the entry just added only while the list held nothing
                    // before this loop; the dependent-table loop sets Columns on the local object
                    // instead, which does not depend on the list's prior contents.
                    viewMapping.ViewSelectedTablesList.Add(viewSelectedTableList);
                    viewMapping.ViewSelectedTablesList[i].Columns = tableColumns;
                }

                for (int i =0; i < viewMapping.ViewDependentTableList.Count; i++)
                {
                    GetViewSelectedTableListViewModel viewSelectedTableList = new GetViewSelectedTableListViewModel
                    {
                        Table = viewMapping.ViewDependentTableList[i].TableName,
                        SQLViewTableId = viewMapping.ViewDependentTableList[i].SQLViewTableId,
                        TableAlias = viewMapping.ViewDependentTableList[i].TableAlias
                    };

                    var spGetListOfColumnsParam = new[] 
                    {
                       new SqlParameter { ParameterName = "@Database", Value = databaseInfo.Database,  Direction = ParameterDirection.Input },
                       new SqlParameter { ParameterName = "@Schema", Value = databaseInfo.Schema, Direction = ParameterDirection.Input },
                       new SqlParameter { ParameterName = "@table", Value = viewSelectedTableList.Table, Direction = ParameterDirection.Input }
                     };

                    var tableColumns = _executor.ExecuteStoredProcedure<GetViewSelectedTableColumnListViewModel>(spGetListOfColumnsString, spGetListOfColumnsParam);
                    viewMapping.ViewSelectedTablesList.Add(viewSelectedTableList);
                    viewSelectedTableList.Columns = tableColumns;
                }

                //Get Query Using View List
                var queryUsingViewList = _context.tQQSQLExecs.Where(a => a.FromObjectName.Equals(viewMapping.SQLName)).AsEnumerable();

                viewMapping.QueryUsingViewList = queryUsingViewList.Select(f => Mapper.Map<GetQueryUsingViewViewModel>(f)).ToList();

                // Each query gets its status text from the dictionary loaded earlier, and a query
                // whose StatusId is not found keeps the Status value it was mapped with.
                foreach (var q in viewMapping.QueryUsingViewList)
                {
                    if (statusList.TryGetValue(q.StatusId, out var currentViewQueryStatus))
                    {
                        q.Status = currentViewQueryStatus;
                    }
                }

                // Returned from inside the using block, so the context is disposed only after
                // every lookup above has completed.
                return viewMapping;

            }
        }
        #endregion View Method

    }
}
