/*
 * Builds the full detail model of one saved SQL view for the MySQL back end, after checking that
 * the user is active and the requested database is active. The view row and its child collections
 * are loaded once and mapped with AutoMapper. Every referenced table, view table, column, join
 * type, condition type, status and function is then bulk-loaded into dictionaries keyed by id, so
 * the later loops resolve names without per-item queries. Dependent tables are processed in order,
 * and each gets ON-clause suggestions from a stored procedure that is given every table placed
 * before it. Finally the database's table list, the columns of each view table and the queries
 * that read from the view are attached.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MySQLContext;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Repository class for managing view operations on MySQL.
    /// </summary>
    public partial class ManageViewRepositoryMySQL : ManageViewRepositoryBase
    {

        /// <summary>
        /// Retrieves the detailed information of a created view.
        /// </summary>
        /// <param name="id">The ID of the view.</param>
        /// <param name="model">The common PELRIMEX request model.</param>
        /// <param name="userId">The user ID.</param>
        /// <returns>The detailed information of the created view.</returns>
        private GetCreatedViewDetailViewModel GetDetailCreatedViewMySQL(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            // Every entity query in this method runs against this one context, which is disposed
            // when the method returns or when any of the checks below throws.
            using (var dbContext = _mySQLEQQDbContext.Create())
            {
                // A user counts only when its row exists and LockoutEnabled is false. A missing id
                // and a locked-out user give the same exception message.
                var user = dbContext.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                // Runs after the user check and before the database row is read, so anything it
                // throws ends the call before any view data is loaded.
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                // This row supplies the schema name passed as @DatabaseName to every stored
                // procedure call below.
                var databaseinfo = dbContext.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (databaseinfo == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                // The view is matched by SQLViewId alone. The four Include paths load its columns,
                // conditions, join columns and tables with it, so the mapper can fill the nested
                // lists from one load.
                var viewinfo = dbContext.tqqsqlviews
                                    .Include("tQQSQLViewColumns")
                                    .Include("tQQSQLViewConditions")
                                    .Include("tQQSQLViewJoinColumns")
                                    .Include("tQQSQLViewTables")
                                    .Where(s => s.SQLViewId == id).FirstOrDefault();

                if (viewinfo == null)
                    throw new Exception(string.Format("{0} is not found.", "View"));

                // The mapped model mostly carries ids. Names, aliases, types and function
                // arguments are filled in by the loops below from the lookup dictionaries.
                var res = Mapper.Map<GetCreatedViewDetailViewModel>(viewinfo);

                // Sorting by length first and then ordinally gives spreadsheet column order rather
                // than plain text order. For example, A, AA and B become A, B, AA, because every
                // one-letter name comes before any two-letter name.
                res.ViewSelectedColumnsList = res.ViewSelectedColumnsList
                    .OrderBy(p => p.ExcelColumn.Length)
                    .ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                    .ToList();

                // Controlling tables keep the order the entity collection yields. Dependent tables
                // are sorted by OrderIndex, because the ON-clause lookup for each dependent table
                // below sees only the tables placed before it.
                var controllingTable = viewinfo.tqqsqlviewtables.Where(s => s.IsControllingTable == true).AsEnumerable();
                res.ViewControllingTableList = controllingTable.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                var viewTablesDependent = viewinfo.tqqsqlviewtables.Where(s => s.IsControllingTable == false).OrderBy(a => a.OrderIndex).AsEnumerable();
                res.ViewDependentTableList = viewTablesDependent.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                // The distinct table ids from both lists feed a single Contains query instead of
                // one query per table.
                var allTableIds = res.ViewControllingTableList.Select(t => t.TableId)
                             .Concat(res.ViewDependentTableList.Select(t => t.TableId))
                             .Distinct()
                             .ToList();

                var tables = dbContext.tqqtables
                              .Where(s => allTableIds.Contains(s.TableId))
                              .ToDictionary(t => t.TableId);

                // View-table ids are gathered from both sides of every join column, from the
                // selected columns and from the conditions. Their aliases and underlying tables
                // then come from one query, and the tqqtable include supplies the table names used
                // for join columns.
                var allViewTableIds = res.ViewDependentTableList
                                  .SelectMany(d => d.JoinColumn)
                                  .SelectMany(j => new[] { j.LeftViewTableId, j.RightViewTableId })
                                  .Concat(res.ViewSelectedColumnsList.Select(c => c.SQLViewTableId))
                                  .Concat(res.ViewConditionsList.Select(c => c.SQLViewTableId))
                                  .Distinct()
                                  .ToList();
                var viewTableMap = dbContext.tqqsqlviewtables.Include("tqqtable")
                                            .Where(s => allViewTableIds.Contains(s.SQLViewTableId))
                                            .ToDictionary(t => t.SQLViewTableId);

                // Table column ids are gathered the same way. The result gives column names and
                // data types for joins, selected columns and conditions.
                var allColumnIds = res.ViewDependentTableList
                                        .SelectMany(d => d.JoinColumn)
                                        .SelectMany(j => new[] { j.LeftTableColumnId, j.RightTableColumnId })
                                        .Concat(res.ViewSelectedColumnsList.Select(c => c.TableColumnId))
                                        .Concat(res.ViewConditionsList.Select(c => c.TableColumnId))
                                        .Distinct()
                                        .ToList();
                var columnMap = dbContext.tqqtablecolumns
                                         .Where(s => allColumnIds.Contains(s.TableColumnId))
                                         .ToDictionary(c => c.TableColumnId);
                //join types
                var allJoinTypeIds = res.ViewDependentTableList
                                            .SelectMany(d => d.JoinColumn)
                                            .Select(j => j.JoinTypeId)
                                            .Distinct()
                                            .ToList();

                var joinTypeMap = dbContext.tqqjointypes
                                           .Where(s => allJoinTypeIds.Contains(s.JoinTypeId))
                                           .ToDictionary(j => j.JoinTypeId);

                // condition types
                var allConditionTypeIds = res.ViewConditionsList
                                                .Select(c => c.ConditionTypeId)
                                                .Distinct()
                                                .ToList();

                var conditionTypeMap = dbContext.tqqconditiontypes
                                                .Where(s => allConditionTypeIds.Contains(s.ConditionTypeId))
                                                .ToDictionary(c => c.ConditionTypeId);

                // statuses
                var statusMap = dbContext.tqqstatus.ToDictionary(s => s.StatusId, s => s.StatusDescription);
                // A status id with no matching row leaves Status null rather than throwing. The
                // same status dictionary is reused for the dependent queries at the end.
                res.Status = statusMap.ContainsKey(res.StatusId) ? statusMap[res.StatusId] : null;
                //FUNCTIONS

                var allFunctionIds = res.ViewSelectedColumnsList
                                  .Where(c => c.HasFunction)
                                  .Select(c => c.FunctionId.Value)
                                  .Concat(res.ViewConditionsList
                                              .Where(c => c.HasFunction)
                                              .Select(c => c.FunctionId.Value))
                                  .Distinct()
                                  .ToList();

                // When no selected column or condition uses a function, the three function lookups
                // skip their queries and use empty collections. The function rows include their
                // parameter lists, which drive the argument loops below.
                var functionMap = allFunctionIds.Any()
                    ? dbContext.tqqsqlfunctions
                        .Include(f => f.tqqsqlfunctionparameters)
                        .Where(f => allFunctionIds.Contains(f.FunctionId))
                        .ToDictionary(f => f.FunctionId)
                    : new Dictionary<int, tqqsqlfunction>();

                // Each function id maps to all of its category ids. A function with no category
                // rows is absent here and later gets an empty list.
                var functionCategoryMap = allFunctionIds.Any()
                    ? dbContext.tqqsqlfunctioncattags
                        .Where(c => allFunctionIds.Contains(c.FunctionId))
                        .GroupBy(c => c.FunctionId)
                        .ToDictionary(g => g.Key, g => g.Select(c => c.FunctionCategoryId).ToList())
                    : new Dictionary<int, List<int>>();

                // Function relations are loaded for the whole view rather than per function id.
                // They are matched later by SQLViewColumnId or SQLViewConditionId.
                var viewFunctionRelations = allFunctionIds.Any()
                    ? dbContext.tqqsqlfunctionrelations
                        .Where(fr => fr.SQLViewId == id)
                        .ToList()
                    : new List<tqqsqlfunctionrelation>();

                #region Set Controlling Table Name and Creating controllingTableNamesForOnClause

                // These two lists grow in step, so entry n of the names list and entry n of the
                // aliases list describe the same table. Controlling tables go in first, then each
                // dependent table after its own lookup. Table names are wrapped as N'name' before
                // they are joined with commas.
                var tableNamesForOnClause = new List<string>();
                var tableAliasesForOnClause = new List<string>();

                // A controlling table whose id is not in the tables dictionary gets no name and is
                // left out of the lists passed to the stored procedure.
                for (int i = 0; i < res.ViewControllingTableList.Count; i++)
                {
                    var tableId = res.ViewControllingTableList[i].TableId;
                    if (tables.TryGetValue(tableId, out var tableInfo))
                    {
                        res.ViewControllingTableList[i].TableName = tableInfo.TableName;
                        tableNamesForOnClause.Add($"N'{res.ViewControllingTableList[i].TableName}'");
                        tableAliasesForOnClause.Add($"{res.ViewControllingTableList[i].TableAlias}");
                    }
                }
                #endregion

                #region Dependent table
                for (int i = 0; i < res.ViewDependentTableList.Count; i++)
                {
                    var tableId = res.ViewDependentTableList[i].TableId;
                    if (tables.TryGetValue(tableId, out var tableInfo))
                    {
                        res.ViewDependentTableList[i].TableName = tableInfo.TableName;

                        string targetTable = $"N'{res.ViewDependentTableList[i].TableName}'";
                        string targetAlias = res.ViewDependentTableList[i].TableAlias;
                        // The procedure receives the target table and alias, plus the comma-joined
                        // names and aliases of every table placed earlier. Example: take
                        // controlling table Orders with alias o, then dependents Items with alias
                        // i and Parts with alias p. For Items the relating values are N'Orders'
                        // and o; for Parts they are N'Orders',N'Items' and o,i.
                        string sPString = $"call pQQSearchingFKRelationShip (@DatabaseName, @targetTable, @targetAlias, @relatingTables, @relatingAliases)";
                        MySqlParameter[] onClauseParameters = new MySqlParameter[]
                        {
                                new MySqlParameter
                                {
                                    ParameterName = "@DatabaseName",
                                    Value = databaseinfo.Database,
                                    Direction = System.Data.ParameterDirection.Input
                                },
                                new MySqlParameter
                                {
                                    ParameterName = "@targetTable",
                                    Value = targetTable,
                                    Direction = System.Data.ParameterDirection.Input
                                },new MySqlParameter
                                {
                                    ParameterName = "@targetAlias",
                                    Value = targetAlias,
                                    Direction = System.Data.ParameterDirection.Input
                                },
                                new MySqlParameter
                                {
                                    ParameterName = "@relatingTables",
                                    Value = string.Join(",", tableNamesForOnClause),
                                    Direction = System.Data.ParameterDirection.Input
                                },
                                new MySqlParameter
                                {
                                    ParameterName = "@relatingAliases",
                                    Value = string.Join("," , tableAliasesForOnClause),
                                    Direction = System.Data.ParameterDirection.Input
                                },
                        };
                        // The rows returned become this dependent table's suggested ON clauses. A
                        // table missing from the tables dictionary gets no ON-clause lookup.
                        var OnClauses = _executor.ExecuteStoredProcedure<GetOnClauseRelationshipViewModel>(sPString, onClauseParameters);
                        res.ViewDependentTableList[i].OnClauses = OnClauses;
                    }

                    // These appends sit outside the lookup branch. Every dependent table therefore
                    // takes its place in the lists for the tables that follow it, even when its
                    // name was not resolved.
                    tableNamesForOnClause.Add($"N'{res.ViewDependentTableList[i].TableName}'");
                    tableAliasesForOnClause.Add($"{res.ViewDependentTableList[i].TableAlias}");

                    // Each join column is resolved independently, and any id missing from its
                    // dictionary leaves that field as mapped.
                    for (int j = 0; j < res.ViewDependentTableList[i].JoinColumn.Count; j++)
                    {
                        var joinCol = res.ViewDependentTableList[i].JoinColumn[j];

                        // Left and right sides come from view tables rather than base tables, so
                        // two uses of the same base table keep their own aliases.
                        if (viewTableMap.TryGetValue(joinCol.LeftViewTableId, out var leftViewTable))
                        {
                            joinCol.LeftTableAlias = leftViewTable.TableAlias;
                            joinCol.LeftTableName = leftViewTable.tqqtable.TableName;
                        }
                        if (viewTableMap.TryGetValue(joinCol.RightViewTableId, out var rightViewTable))
                        {
                            joinCol.RightTableAlias = rightViewTable.TableAlias;
                            joinCol.RightTableName = rightViewTable.tqqtable.TableName;
                        }
                        if (columnMap.TryGetValue(joinCol.LeftTableColumnId, out var leftCol))
                            joinCol.LeftColumnName = leftCol.ColumnName;
                        if (columnMap.TryGetValue(joinCol.RightTableColumnId, out var rightCol))
                            joinCol.RightColumnName = rightCol.ColumnName;
                        if (joinTypeMap.TryGetValue(joinCol.JoinTypeId, out var joinTypeInfo))
                            joinCol.JoinType = joinTypeInfo.JoinTypeDescription;
                    }
                }

                #endregion

                #region Selected Columns + Functions

                // Each selected column gets its alias from the view table and its name and data
                // type from the base column before any function handling.
                for (int i = 0; i < res.ViewSelectedColumnsList.Count; i++)
                {
                    var col = res.ViewSelectedColumnsList[i];
                    if (viewTableMap.TryGetValue(col.SQLViewTableId, out var viewTableInfo))
                        col.TableAlias = viewTableInfo.TableAlias;

                    if (columnMap.TryGetValue(col.TableColumnId, out var columnInfo))
                    {
                        col.ColumnName = columnInfo.ColumnName;
                        col.IsDataType = columnInfo.ISDataType;
                    }

                    if (col.HasFunction)
                    {
                        var functionId = col.FunctionId.Value;
                        var viewColumnId = col.SQLViewColumnId;

                        // If the function id is not among the loaded functions, the column gets no
                        // categories or parameters and the loop moves to the next column.
                        if (!functionMap.TryGetValue(functionId, out var functionInfoRow))
                            continue;

                        col.FunctionCategoryIds = functionCategoryMap.TryGetValue(functionId, out var catIds) ? catIds : new List<int>();


                        //get ArgsJson
                        var fnRelation = viewFunctionRelations
                                                .FirstOrDefault(fr => fr.SQLViewColumnId == viewColumnId);

                        // Without a relation row there is no stored argument JSON. The column then
                        // keeps its categories but gets no parameter bindings, and the gap is only
                        // logged.
                        if (fnRelation == null)
                        {
                            Utility.LogInformation($"Missing function relation for ViewId: {id}, ColumnId: {viewColumnId}, FunctionId: {functionId}");
                            continue; // skip processing if missing
                        }

                        // ArgsJson holds the arguments chosen for this column. Each argument is
                        // matched to the function's declared parameters by ParameterOrder.
                        SQLViewFunctionArgNode argsJsonDeserialized = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(fnRelation.ArgsJson);

                        // One binding is added per declared parameter, in the order the function's
                        // parameter collection yields them. A function with three parameters gives
                        // three entries, whatever the JSON holds beyond them.
                        foreach (var param in functionInfoRow.tqqsqlfunctionparameters)
                        {
                            var argInfo = argsJsonDeserialized.Args.FirstOrDefault(a => a.ParameterOrder == param.ParameterOrder);
                            // For a Constant argument, the table and column ids become 0, the
                            // name, alias and data type become empty, and only ConstantValue is
                            // kept. For any other type, the ids are cast from the argument and the
                            // data type comes from the parameter definition. Example: order 2
                            // marked Constant with value 10 gives ids 0 and 0 and ConstantValue
                            // 10.
                            bool isConstant = argInfo.ParameterType == "Constant";
                            col.FunctionParamInfos.Add(new FunctionParamViewBindingModel
                            {
                                SQLViewTableId = isConstant ? 0 : (int)argInfo.SQLViewTableId,
                                TableColumnID = isConstant ? 0 : (int)argInfo.TableColumnID,
                                ParamName = param.ParameterName,
                                ColumnName = isConstant ? string.Empty : argInfo.ColumnName,
                                ParameterType = argInfo.ParameterType,
                                TableAlias = isConstant ? string.Empty : argInfo.TableAlias,
                                IsDataType = isConstant ? string.Empty : param.DataType,
                                ConstantValue = isConstant ? argInfo.ConstantValue : null,
                                ParameterOrder = param.ParameterOrder,
                                IsRequired = param.IsRequired
                            });
                        }
                    }
                }
                #endregion

                #region VIEW Conditions + Functions
                // Conditions follow the same steps as selected columns and add the condition type
                // label. Here the categories are set only after a relation row is found, so a
                // condition whose relation is missing gets no category list.
                for (int i = 0; i < res.ViewConditionsList.Count; i++)
                {
                    var cond = res.ViewConditionsList[i];
                    if (columnMap.TryGetValue(cond.TableColumnId, out var columnInfo))
                    {
                        cond.ColumnName = columnInfo.ColumnName;
                        cond.IsDataType = columnInfo.ISDataType;
                    }

                    if (viewTableMap.TryGetValue(cond.SQLViewTableId, out var viewTableInfo))
                        cond.TableAlias = viewTableInfo.TableAlias;

                    if (conditionTypeMap.TryGetValue(cond.ConditionTypeId, out var condTypeInfo))
                        cond.ConditionType = condTypeInfo.Label;

                    if (cond.HasFunction)
                    {
                        var functionId = cond.FunctionId.Value;
                        var viewConditionId = cond.SQLViewConditionId;

                        if (!functionMap.TryGetValue(functionId, out var functionInfoRow))
                            continue;

                        var fnRelation = viewFunctionRelations
                                                .FirstOrDefault(fr => fr.SQLViewConditionId == viewConditionId);
                        
                        if (fnRelation == null)
                        {
                            Utility.LogInformation($"Missing function relation for ViewId: {id}, ConditionId: {viewConditionId}, FunctionId: {functionId}");
                            continue; // skip processing if missing
                        }

                        SQLViewFunctionArgNode argsJsonDeserialized = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(fnRelation.ArgsJson);

                        cond.FunctionCategoryIds = functionCategoryMap.TryGetValue(functionId, out var catIds) ? catIds : new List<int>();


                        foreach (var param in functionInfoRow.tqqsqlfunctionparameters)
                        {
                            var argInfo = argsJsonDeserialized.Args.FirstOrDefault(a => a.ParameterOrder == param.ParameterOrder);
                            bool isConstant = argInfo.ParameterType == "Constant";
                            cond.FunctionParamInfos.Add(new FunctionParamViewBindingModel
                            {
                                SQLViewTableId = isConstant ? 0 : (int)argInfo.SQLViewTableId,
                                TableColumnID = isConstant ? 0 : (int)argInfo.TableColumnID,
                                ParamName = param.ParameterName,
                                ColumnName = isConstant ? string.Empty : argInfo.ColumnName,
                                ParameterType = argInfo.ParameterType,
                                TableAlias = isConstant ? string.Empty : argInfo.TableAlias,
                                IsDataType = isConstant ? string.Empty : param.DataType,
                                ConstantValue = isConstant ? argInfo.ConstantValue : null,
                                ParameterOrder = param.ParameterOrder,
                                IsRequired = param.IsRequired
                            });
                        }
                    }
                }
                #endregion

                #region Database Tables + Selected Tables
                // This call depends only on the database name, so the list covers the whole
                // database rather than just the tables the view uses.
                string spString = $"call pQQGetListOfTables (@DatabaseName)";
                MySqlParameter[] mySqlParameters = new MySqlParameter[]
                {
                        new MySqlParameter
                        {
                            ParameterName = "@DatabaseName",
                            Value = databaseinfo.Database,
                            Direction = System.Data.ParameterDirection.Input
                        }
                };

                res.DatabaseTablesList = _executor.ExecuteStoredProcedure<GetViewDatabaseTableListViewModel>(spString, mySqlParameters);

                // The column procedure is called once per view table, controlling tables first and
                // then dependents. ViewSelectedTablesList ends up in that same order.
                string spColString = $"call pQQGetColumnsOfTable (@tableName, @DatabaseName)";
                for (int i = 0; i < res.ViewControllingTableList.Count; i++)
                {
                    var ds = new GetViewSelectedTableListViewModel
                    {
                        Table = res.ViewControllingTableList[i].TableName,
                        SQLViewTableId = res.ViewControllingTableList[i].SQLViewTableId,
                        TableAlias = res.ViewControllingTableList[i].TableAlias
                    };
                    MySqlParameter[] mySqlColParameters = new MySqlParameter[]
                    {
                        new MySqlParameter
                        {
                            ParameterName = "@DatabaseName",
                            Value = databaseinfo.Database,
                            Direction = System.Data.ParameterDirection.Input
                        },
                        new MySqlParameter
                        {
                            ParameterName = "@tableName",
                            Value = ds.Table,
                            Direction = System.Data.ParameterDirection.Input
                        }
                    };
                    // Each call returns the column list for one table name in the view's database,
                    // and that list becomes the Columns of the entry built above.
                    var ds2 = _executor.ExecuteStoredProcedure<GetViewSelectedTableColumnListViewModel>(spColString, mySqlColParameters);
                    res.ViewSelectedTablesList.Add(ds);
                    res.ViewSelectedTablesList[i].Columns = ds2;
                }

                // Dependent tables use the same per-table call. A table whose name was not
                // resolved earlier is still sent with the name value it has.
                for (int i = 0; i < res.ViewDependentTableList.Count; i++)
                {
                    var ds = new GetViewSelectedTableListViewModel
                    {
                        Table = res.ViewDependentTableList[i].TableName,
                        SQLViewTableId = res.ViewDependentTableList[i].SQLViewTableId,
                        TableAlias = res.ViewDependentTableList[i].TableAlias
                    };
                    MySqlParameter[] mySqlColParameters = new MySqlParameter[]
                    {
                        new MySqlParameter
                        {
                            ParameterName = "@DatabaseName",
                            Value = databaseinfo.Database,
                            Direction = System.Data.ParameterDirection.Input
                        },
                        new MySqlParameter
                        {
                            ParameterName = "@tableName",
                            Value = ds.Table,
                            Direction = System.Data.ParameterDirection.Input
                        }
                    };
                    var ds2 = _executor.ExecuteStoredProcedure<GetViewSelectedTableColumnListViewModel>(spColString, mySqlColParameters);
                    res.ViewSelectedTablesList.Add(ds);
                    ds.Columns = ds2;
                }
                #endregion

                #region Query Using View
                // Queries are linked to the view by comparing their FromObjectName with the view's
                // SQLName. A different SQLName therefore changes which queries appear here.
                var queryUsingView = dbContext.tqqsqlexecs.Where(a => a.FromObjectName.Equals(res.SQLName)).AsEnumerable();
                res.QueryUsingViewList = queryUsingView.Select(f => Mapper.Map<GetQueryUsingViewViewModel>(f)).ToList();
                foreach (var query in res.QueryUsingViewList)
                {
                    // A query whose status id is missing from the status dictionary keeps the
                    // value set by the mapper.
                    if (statusMap.TryGetValue(query.StatusId, out var statusDesc))
                        query.Status = statusDesc;
                }
                #endregion

                // By this point every nested list has been filled from the dictionaries and the
                // stored procedure results above, and the context is disposed as the method leaves
                // the using block.
                return res;
            }

        }

    }
}
