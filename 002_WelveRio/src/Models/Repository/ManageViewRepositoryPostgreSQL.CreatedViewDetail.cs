/*
 * Builds the detail model for one saved PostgreSQL view: it checks that the user is active and the
 * database is active, then loads the view with its columns, conditions, join columns and tables
 * and maps it with AutoMapper. Every id the mapped lists refer to is gathered first, and each
 * lookup table (tables, view tables, columns, join types, condition types, statuses, functions) is
 * fetched in one query into a dictionary. Those dictionaries then fill names, aliases, data types
 * and function parameters into the mapped lists in memory. Raw calls to database functions through
 * _executor supply ON-clause suggestions, the database's table list and each used table's columns.
 * Finally it lists the queries that select from this view.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Web;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryPostgreSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Lấy chi tiết thông tin View mà người dùng đã tạo PostgreSQL
        /// </summary>
        /// <param name="id"></param>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private GetCreatedViewDetailViewModel GetDetailCreatedViewPostgreSQL(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            // A single context serves every entity query in this method and is disposed when the
            // method returns or throws, so the detail model is fully materialised before leaving
            // the block.
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                #region Kiểm tra User có active không
                // A user counts as active here only when LockoutEnabled is false; a matching id
                // with lockout enabled is treated the same as a missing user.
                var user = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                 
                // Validation stops at the first failure: user first, then database assignment,
                // then database existence, so a locked user never reaches the assignment check.
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                //Kiểm tra người dùng có được gán database này không
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                //Kiểm tra Database có bị xóa khỏi hệ thống không
                var databaseInfo = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                // Only databases with IsActive set pass; the Database name read from this row is
                // reused below as the @DatabaseName parameter for every raw function call.
                if (databaseInfo == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                #endregion

                //Lấy chi tiết view
                var view = context.tQQSQLViews
                                            .Include(v => v.tQQSQLViewColumns)
                                            .Include(v => v.tQQSQLViewConditions)
                                            .Include(v => v.tQQSQLViewJoinColumns)
                                            .Include(v => v.tQQSQLViewTables)
                                            .Where(s => s.SQLViewId == id)
                                            .FirstOrDefault();

                // The Include calls load columns, conditions, join columns and view tables with
                // the view, so the mapping and the IsControllingTable filters below work on
                // in-memory collections.
                if (view == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // The mapped selected columns are then reordered by ExcelColumn length first and
                // ordinal text second, giving spreadsheet order: for example AA, B, A becomes A,
                // B, AA, since single-letter names come before two-letter ones.
                var data = Mapper.Map<GetCreatedViewDetailViewModel>(view);

                #region GetViewSelectedColumnsList
                //Lấy Column trong view
                data.ViewSelectedColumnsList = data.ViewSelectedColumnsList
                                                   .OrderBy(p => p.ExcelColumn.Length)
                                                   .ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                                                   .ToList();
                #endregion

                #region GetViewControllingTableList
                // Controlling tables keep the order of the loaded collection; only dependent
                // tables are sorted, because their order drives how the relating-table list grows
                // in the ON-clause loop.
                var viewControllingTables = view.tQQSQLViewTables.Where(s => s.IsControllingTable == true).AsEnumerable();

                //Lấy Table trong view
                data.ViewControllingTableList = viewControllingTables.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();
                #endregion

                #region GetViewDependentTableList
                // OrderIndex fixes the sequence in which dependent tables are processed; each one
                // can only be related to controlling tables and to dependents that come before it.
                var viewDependentTables = view.tQQSQLViewTables.Where(s => s.IsControllingTable == false)
                            .OrderBy(a => a.OrderIndex)
                            .AsEnumerable();

                //Lấy Table trong view
                data.ViewDependentTableList = viewDependentTables.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                #region Tạo các từ điển tra cứu
                // TableIds from both lists are merged and de-duplicated so the tables are fetched
                // in one query; a table used as both controlling and dependent appears once in the
                // key set.
                var allTableIds = data.ViewControllingTableList.Select(t => t.TableId)
                                      .Concat(data.ViewDependentTableList.Select(t => t.TableId))
                                      .Distinct()
                                      .ToList();
                // ToDictionary keys on TableId; because the ids come from a Distinct list and are
                // matched by key, later lookups are single hash reads rather than repeated
                // queries.
                var tableDict = context.tQQTables
                                       .Where(s => allTableIds.Contains(s.TableId))
                                       .ToDictionary(t => t.TableId);

                // View-table ids come from both sides of every join column, every selected column
                // and every condition, so a single dictionary can answer alias and table-name
                // lookups in all three loops below.
                var allViewTableIds = data.ViewDependentTableList
                                          .SelectMany(d => d.JoinColumn)
                                          .SelectMany(j => new[] { j.LeftViewTableId, j.RightViewTableId })
                                          .Concat(data.ViewSelectedColumnsList.Select(c => c.SQLViewTableId))
                                          .Concat(data.ViewConditionsList.Select(c => c.SQLViewTableId))
                                          .Distinct()
                                          .ToList();
                // Including tQQTable lets join columns read the underlying TableName from the
                // view-table entry without another round trip.
                var viewTableDict = context.tQQSQLViewTables
                                           .Include(vt => vt.tQQTable)
                                           .Where(s => allViewTableIds.Contains(s.SQLViewTableId))
                                           .ToDictionary(t => t.SQLViewTableId);

                // Column ids are gathered from the same three sources as the view-table ids; the
                // resulting dictionary supplies ColumnName and ISDataType for joins, selected
                // columns and conditions.
                var allColumnIds = data.ViewDependentTableList
                                       .SelectMany(d => d.JoinColumn)
                                       .SelectMany(j => new[] { j.LeftTableColumnId, j.RightTableColumnId })
                                       .Concat(data.ViewSelectedColumnsList.Select(c => c.TableColumnId))
                                       .Concat(data.ViewConditionsList.Select(c => c.TableColumnId))
                                       .Distinct()
                                       .ToList();
                var tableColumnDict = context.tQQTableColumns
                                             .Where(s => allColumnIds.Contains(s.TableColumnId))
                                             .ToDictionary(c => c.TableColumnId);

                // Only join types actually used by dependent tables' join columns are loaded.
                var allJoinTypeIds = data.ViewDependentTableList
                                         .SelectMany(d => d.JoinColumn)
                                         .Select(j => j.JoinTypeId)
                                         .Distinct()
                                         .ToList();
                // Missing join type ids simply produce no entry here, and the join column keeps
                // its mapped JoinType value.
                var joinTypeDict = context.tQQJoinTypes
                                          .Where(s => allJoinTypeIds.Contains(s.JoinTypeId))
                                          .ToDictionary(j => j.JoinTypeId);

                // Condition type ids are collected only from conditions, because no other list
                // carries them.
                var allConditionTypeIds = data.ViewConditionsList
                                              .Select(c => c.ConditionTypeId)
                                              .Distinct()
                                              .ToList();
                var conditionTypeDict = context.tQQConditionTypes
                                               .Where(s => allConditionTypeIds.Contains(s.ConditionTypeId))
                                               .ToDictionary(c => c.ConditionTypeId);

                // All statuses are read once, unfiltered, because the same map is used both for
                // the view's own status and for every query listed at the end.
                var statusDict = context.tQQStatuses.ToDictionary(s => s.StatusId, s => s.StatusDescription);
                // If the view's StatusId has no row, Status is set to null rather than throwing.
                data.Status = statusDict.ContainsKey(data.StatusId) ? statusDict[data.StatusId] : null;

                // FunctionId.Value is read only for entries whose HasFunction is true, so entries
                // without a function never touch the nullable value here.
                var allFunctionIds = data.ViewSelectedColumnsList.Where(c => c.HasFunction).Select(c => c.FunctionId.Value)
                                         .Concat(data.ViewConditionsList.Where(c => c.HasFunction).Select(c => c.FunctionId.Value))
                                         .Distinct()
                                         .ToList();

                // When no column or condition uses a function, the three function queries are
                // skipped and empty collections are used, so every later TryGetValue simply
                // misses.
                var functionDict = allFunctionIds.Any()
                                    ? context.tQQSQLFunctions
                                             .Include(f => f.tQQSQLFunctionParameters)
                                             .Where(f => allFunctionIds.Contains(f.FunctionId))
                                             .ToDictionary(f => f.FunctionId)
                                    : new Dictionary<int, tQQSQLFunction>();

                // Category ids are grouped per FunctionId; for example rows (5,1), (5,3), (7,2)
                // give 5 → [1,3] and 7 → [2].
                var functionCatTagDict = allFunctionIds.Any()
                                    ? context.tQQSQLFunctionCatTags
                                             .Where(c => allFunctionIds.Contains(c.FunctionId))
                                             .GroupBy(c => c.FunctionId)
                                             .ToDictionary(g => g.Key, g => g.Select(c => c.FunctionCategoryId).ToList())
                                    : new Dictionary<int, List<int>>();

                // Relations are loaded for the whole view at once and matched in memory later by
                // SQLViewColumnId or SQLViewConditionId.
                var functionRelations = allFunctionIds.Any()
                                    ? context.tQQSQLFunctionRelations
                                             .Where(fr => fr.SQLViewId == id)
                                             .ToList()
                                    : new List<tQQSQLFunctionRelation>();
                #endregion

                #region Xây OnClause
                // relatingTables and relatingAliases grow in step, one entry per table, so the
                // same index in each describes the same table when both are joined with commas.
                var relatingTables = new List<string>();
                var relatingAliases = new List<string>();

                //Điền bảng controling tables
                for (int i = 0; i < data.ViewControllingTableList.Count; i++)
                {
                    // Despite the variable name, this is the TableId used as the key into
                    // tableDict.
                    var sqlViewTableId = data.ViewControllingTableList[i].TableId;

                    tQQTable tqqTable;
                    if (tableDict.TryGetValue(sqlViewTableId, out tqqTable))
                    {
                        data.ViewControllingTableList[i].TableName = tqqTable.TableName;
                        // The name is stored as N'name', so the comma-joined list sent later
                        // carries each name in that quoted form; tables whose id has no match in
                        // tableDict are left out of both lists.
                        relatingTables.Add("N'" + data.ViewControllingTableList[i].TableName + "'");
                        relatingAliases.Add(data.ViewControllingTableList[i].TableAlias);
                    }
                }

                //Xây OnClause cho những bảng còn lại
                for (int i = 0; i < data.ViewDependentTableList.Count; i++)
                {
                    // Dependent tables are visited in OrderIndex order; for controlling A then
                    // dependents B and C, B is matched against [N'A'] and C against [N'A', N'B'].
                    var sqlViewTableId = data.ViewDependentTableList[i].TableId;

                    tQQTable tqqTable;
                    if (tableDict.TryGetValue(sqlViewTableId, out tqqTable))
                    {
                        // TableName is filled before building targetTable, so the function call
                        // and the later column lookup both use the catalogue name.
                        data.ViewDependentTableList[i].TableName = tqqTable.TableName;

                        //dựa vào table đang duyệt hiện tại chuyển tên sang nvarchar(orginal input)
                        var targetTable = "N'" + data.ViewDependentTableList[i].TableName + "'"; //Lưu tên bảng hiện tại vào trong danh sách
                        // The alias is passed unchanged, without the N'' wrapping used for the
                        // table name.
                        var targetAlias = data.ViewDependentTableList[i].TableAlias; //Lưu tên alias hiện tại vào trong danh sách

                        // Values go in as Npgsql parameters rather than being placed into the SQL
                        // text; the quoted identifier keeps the function name's mixed case in
                        // PostgreSQL.
                        var raw = "SELECT * FROM public.\"fQQSearchingFKRelationShip\"(@DatabaseName, @targetTable, @targetAlias, @relatingTables, @relatingAliases)";

                        var rawParams = new NpgsqlParameter[]
                        {
                            new NpgsqlParameter("@DatabaseName", databaseInfo.Database) { Direction = ParameterDirection.Input },
                            new NpgsqlParameter("@targetTable", targetTable) { Direction = ParameterDirection.Input },
                            new NpgsqlParameter("@targetAlias", targetAlias) { Direction = ParameterDirection.Input },
                            new NpgsqlParameter("@relatingTables", string.Join(",", relatingTables)) { Direction = ParameterDirection.Input },
                            new NpgsqlParameter("@relatingAliases", string.Join(",", relatingAliases)) { Direction = ParameterDirection.Input }
                        };

                        // The rows returned are stored as this dependent table's OnClauses; the
                        // call happens only when the table id was found in tableDict.
                        var onClauses = _executor.ExecuteRawQuery<GetOnClauseRelationshipViewModel>(raw, rawParams);

                        data.ViewDependentTableList[i].OnClauses = onClauses;
                    }

                    //add từ từ những table mình đã được tìm qua và lấy rồi            
                    relatingTables.Add("N'" + data.ViewDependentTableList[i].TableName + "'");
                    // This append runs whether or not the lookup above succeeded, so both lists
                    // gain one entry per dependent table and later tables see this one as a
                    // possible relation.
                    relatingAliases.Add(data.ViewDependentTableList[i].TableAlias);

                    //Fill left table và right table vào cho những joinColumns
                    for (int j = 0; j < data.ViewDependentTableList[i].JoinColumn.Count; j++)
                    {
                        // Each lookup below is independent: a miss leaves that single property as
                        // mapped while the others can still be filled.
                        var joinColumn = data.ViewDependentTableList[i].JoinColumn[j];

                        tQQSQLViewTable leftTableInfo;
                        // Left and right sides use the view-table id, so the alias comes from the
                        // view while the name comes from the included base table.
                        if (viewTableDict.TryGetValue(joinColumn.LeftViewTableId, out leftTableInfo))
                        {
                            joinColumn.LeftTableAlias = leftTableInfo.TableAlias;
                            joinColumn.LeftTableName = leftTableInfo.tQQTable.TableName;
                        }

                        tQQSQLViewTable rightTableInfo;
                        if (viewTableDict.TryGetValue(joinColumn.RightViewTableId, out rightTableInfo))
                        {
                            joinColumn.RightTableAlias = rightTableInfo.TableAlias;
                            joinColumn.RightTableName = rightTableInfo.tQQTable.TableName;
                        }

                        tQQTableColumn leftColumnInfo;
                        // Column names come from tableColumnDict by table-column id, not from the
                        // view-table entry.
                        if (tableColumnDict.TryGetValue(joinColumn.LeftTableColumnId, out leftColumnInfo))
                        {
                            joinColumn.LeftColumnName = leftColumnInfo.ColumnName;
                        }

                        tQQTableColumn rightColumnInfo;
                        if (tableColumnDict.TryGetValue(joinColumn.RightTableColumnId, out rightColumnInfo))
                        {
                            joinColumn.RightColumnName = rightColumnInfo.ColumnName;
                        }

                        tQQJoinType joinInfo;
                        // JoinType is set to the description text of the join type, replacing only
                        // the mapped value when the id is known.
                        if (joinTypeDict.TryGetValue(joinColumn.JoinTypeId, out joinInfo))
                        {
                            joinColumn.JoinType = joinInfo.JoinTypeDescription;
                        }

                    }
                }
                #endregion

                #endregion

                #region GetViewAllColumns
                //Làm full data column trong này luôn
                for (int i = 0; i < data.ViewSelectedColumnsList.Count; i++)
                {
                    // Selected columns are enriched in the order set by the ExcelColumn sort
                    // above.
                    var isColumn = data.ViewSelectedColumnsList[i];

                    tQQSQLViewTable tableInfo;
                    if (viewTableDict.TryGetValue(isColumn.SQLViewTableId, out tableInfo))
                    {
                        isColumn.TableAlias = tableInfo.TableAlias;
                    }

                    //Dừng lại tại đây lưu số ColumnId
                    tQQTableColumn columnInfo;
                    // Both ColumnName and IsDataType come from the same catalogue row, so they are
                    // either both filled or both left as mapped.
                    if (tableColumnDict.TryGetValue(isColumn.TableColumnId, out columnInfo))
                    {
                        isColumn.ColumnName = columnInfo.ColumnName;
                        isColumn.IsDataType = columnInfo.ISDataType;
                    }

                    //Bắt function
                    if (isColumn.HasFunction)
                    {
                        // Value is safe to read here because the HasFunction branch is the same
                        // condition used to build allFunctionIds.
                        var functionId = isColumn.FunctionId.Value;
                        var sqlViewColumnId = isColumn.SQLViewColumnId;

                        tQQSQLFunction functionInfo;
                        // A function id missing from functionDict skips categories and parameters
                        // for this column without logging.
                        if (functionDict.TryGetValue(functionId, out functionInfo))
                        {
                            // GÁN CATEGORY cho từng Column
                            isColumn.FunctionCategoryIds = functionCatTagDict.TryGetValue(functionId, out var categoryIds)
                                                                            ? categoryIds
                                                                            : new List<int>();

                            // If several relations point at the same column, the first one
                            // returned is used.
                            var relation = functionRelations.FirstOrDefault(fr => fr.SQLViewColumnId == sqlViewColumnId);

                            if (relation == null)
                            {
                                Utility.LogInformation($"Missing function relation for ViewId: {id}, ColumnId: {sqlViewColumnId}, FunctionId: {functionId}");
                                // continue only moves on to the next selected column; fields
                                // already filled for this column stay set.
                                continue;
                            }

                            // ArgsJson holds the saved arguments for this function use, read as a
                            // SQLViewFunctionArgNode whose Args are matched by ParameterOrder.
                            var argsModel = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(relation.ArgsJson);

                            // One FunctionParamInfos entry is added per declared function
                            // parameter, in the order of the function's parameter collection, not
                            // the order of the saved arguments.
                            foreach (var param in functionInfo.tQQSQLFunctionParameters)
                            {
                                var arg = argsModel.Args.FirstOrDefault(a => a.ParameterOrder == param.ParameterOrder);

                                // The comparison is exact and case-sensitive; any other
                                // ParameterType is handled as a column reference.
                                var isConstant = arg.ParameterType == "Constant";

                                // For a constant the table and column ids become 0 and the names
                                // and type empty, keeping only ConstantValue; for a column the
                                // reverse holds, with ConstantValue null and the type taken from
                                // the parameter's DataType.
                                isColumn.FunctionParamInfos.Add(new FunctionParamViewBindingModel() //Tìm kiếm nhanh số tham số bên trong
                                {
                                    SQLViewTableId = isConstant == true ? 0 : arg.SQLViewTableId,
                                    TableColumnID = isConstant == true ? 0 : arg.TableColumnID,
                                    ParamName = param.ParameterName,
                                    ColumnName = isConstant == true ? string.Empty : arg.ColumnName,
                                    ParameterType = arg.ParameterType,
                                    TableAlias = isConstant == true ? string.Empty : arg.TableAlias,
                                    IsDataType = isConstant == true ? string.Empty : param.DataType,
                                    ConstantValue = isConstant == true ? arg.ConstantValue : null,
                                    ParameterOrder = param.ParameterOrder,
                                    IsRequired = param.IsRequired
                                });
                            }
                        }
                    }
                }
                #endregion

                #region GetViewConditionList
                // Conditions follow the same lookup pattern as selected columns, adding the
                // condition type label.
                for (int i = 0; i < data.ViewConditionsList.Count; i++)
                {
                    var isCondition = data.ViewConditionsList[i];

                    tQQTableColumn columnInfo;
                    if (tableColumnDict.TryGetValue(isCondition.TableColumnId, out columnInfo))
                    {
                        isCondition.ColumnName = columnInfo.ColumnName;
                        isCondition.IsDataType = columnInfo.ISDataType;
                    }

                    tQQSQLViewTable viewTableInfo;
                    if (viewTableDict.TryGetValue(isCondition.SQLViewTableId, out viewTableInfo))
                    {
                        isCondition.TableAlias = viewTableInfo.TableAlias;
                    }

                    tQQConditionType conditionTypeInfo;
                    if (conditionTypeDict.TryGetValue(isCondition.ConditionTypeId, out conditionTypeInfo))
                    {
                        // ConditionType receives the Label of the condition type, not its id.
                        isCondition.ConditionType = conditionTypeInfo.Label;
                    }

                    //Quét nếu Condition có Function
                    if (isCondition.HasFunction)
                    {
                        var functionId = isCondition.FunctionId.Value;
                        var sqlViewConditionId = isCondition.SQLViewConditionId;

                        tQQSQLFunction functionInfo;
                        if (functionDict.TryGetValue(functionId, out functionInfo))
                        {
                            //Tìm dòng chứa thông tin thông số
                            var isFunctionRelation = functionRelations.FirstOrDefault(fr => fr.SQLViewConditionId == sqlViewConditionId);

                            if (isFunctionRelation == null)
                            {
                                Utility.LogInformation($"Missing function relation for ViewId: {id}, ConditionId: {sqlViewConditionId}, FunctionId: {functionId}");
                                // Unlike columns, categories for a condition are assigned only
                                // after the relation is found, so a condition without a relation
                                // keeps its mapped FunctionCategoryIds.
                                continue;
                            }

                            var args = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(isFunctionRelation.ArgsJson);

                            isCondition.FunctionCategoryIds = functionCatTagDict.TryGetValue(functionId, out var categoryIds) // GÁN CATEGORY cho Condition
                                                                ? categoryIds
                                                                : new List<int>();


                            // Parameters are built exactly as for selected columns, so both lists
                            // expose the same shape to the caller.
                            foreach (var param in functionInfo.tQQSQLFunctionParameters)
                            {
                                //Tên cột, Tên bảng, Tên kiểu, Tên tham số
                                var arg = args.Args.FirstOrDefault(a => a.ParameterOrder == param.ParameterOrder);

                                var isConstant = arg.ParameterType == "Constant";

                                isCondition.FunctionParamInfos.Add(new FunctionParamViewBindingModel() //Tìm kiếm nhanh số tham số bên trong
                                {
                                    SQLViewTableId = isConstant == true ? 0 : arg.SQLViewTableId,
                                    TableColumnID = isConstant == true ? 0 : arg.TableColumnID,
                                    ParamName = param.ParameterName,
                                    ColumnName = isConstant == true ? string.Empty : arg.ColumnName,
                                    ParameterType = arg.ParameterType,
                                    TableAlias = isConstant == true ? string.Empty : arg.TableAlias,
                                    IsDataType = isConstant == true ? string.Empty : param.DataType,
                                    ConstantValue = isConstant == true ? arg.ConstantValue : null,
                                    ParameterOrder = param.ParameterOrder,
                                    IsRequired = param.IsRequired
                                });
                            }
                        }
                    }
                }
                #endregion

                #region GetViewDatabaseTablesList
                // This lists every table in the named database, not only those used by the view.
                var rawTableList = "SELECT * FROM public.\"fQQGetListOfTables\"(@DatabaseName)";
                var rawTableListParams = new NpgsqlParameter[]
                {
                    new NpgsqlParameter("@DatabaseName", databaseInfo.Database) { Direction = ParameterDirection.Input }
                };
                //Lấy bảng trong hệ thống database
                data.DatabaseTablesList = _executor.ExecuteRawQuery<GetViewDatabaseTableListViewModel>(rawTableList, rawTableListParams);
                #endregion

                #region GetViewTableColumnList
                // The same SQL text is reused for each table, with a new parameter array built on
                // every pass.
                var rawColumnList = "SELECT * FROM public.\"fQQGetColumnsOfTable\"(@tableName, @DatabaseName)";

                // Controlling tables are added first, so while ViewSelectedTablesList starts
                // empty, index i here refers to the entry just added.
                for (int i = 0; i < data.ViewControllingTableList.Count; i++)
                {
                    var tableInfo = new GetViewSelectedTableListViewModel
                    {
                        Table = data.ViewControllingTableList[i].TableName,
                        SQLViewTableId = data.ViewControllingTableList[i].SQLViewTableId,
                        TableAlias = data.ViewControllingTableList[i].TableAlias
                    };
                    
                    var rawParam = new NpgsqlParameter[]
                    {
                        new NpgsqlParameter("@DatabaseName", databaseInfo.Database) { Direction = ParameterDirection.Input },
                        new NpgsqlParameter("@tableName", tableInfo.Table) { Direction = ParameterDirection.Input }
                    };
                    //Lấy column trong từng bảng
                    var columnList = _executor.ExecuteRawQuery<GetViewSelectedTableColumnListViewModel>(rawColumnList, rawParam);

                    data.ViewSelectedTablesList.Add(tableInfo);
                    // Columns are attached through the list index; with controlling tables added
                    // first, this is the same object as tableInfo.
                    data.ViewSelectedTablesList[i].Columns = columnList;
                }

                // Dependent tables are appended after all controlling tables, in OrderIndex order.
                for (int i = 0; i < data.ViewDependentTableList.Count; i++)
                {
                    var tableInfo = new GetViewSelectedTableListViewModel
                    {
                        Table = data.ViewDependentTableList[i].TableName,
                        SQLViewTableId = data.ViewDependentTableList[i].SQLViewTableId,
                        TableAlias = data.ViewDependentTableList[i].TableAlias
                    };
                    var rawParam = new NpgsqlParameter[]
                    {
                        new NpgsqlParameter("@DatabaseName", databaseInfo.Database) { Direction = ParameterDirection.Input },
                        new NpgsqlParameter("@tableName", tableInfo.Table) { Direction = ParameterDirection.Input }
                    };
                    //Lấy column trong từng bảng
                    var columnList = _executor.ExecuteRawQuery<GetViewSelectedTableColumnListViewModel>(rawColumnList, rawParam);

                    //Thêm thông tin bảng vào SelectTableList               
                    data.ViewSelectedTablesList.Add(tableInfo);
                    // The entry just added is tableInfo itself, so its columns are set on it
                    // directly, whatever the number of controlling tables added above.
                    tableInfo.Columns = columnList;
                }
                #endregion

                #region QueryUsingView
                // Queries are found by exact match of FromObjectName against the view's SQLName;
                // Equals is translated by the provider, and AsEnumerable moves the mapping into
                // memory.
                var query = context.tQQSQLExecs.Where(a => a.FromObjectName.Equals(data.SQLName)).AsEnumerable();
                data.QueryUsingViewList = query.Select(f => Mapper.Map<GetQueryUsingViewViewModel>(f)).ToList();

                // Each query's status text comes from the same status map loaded earlier; an
                // unknown StatusId leaves Status as mapped.
                foreach (var exec in data.QueryUsingViewList)
                {
                    string statusDescription;
                    if (statusDict.TryGetValue(exec.StatusId, out statusDescription))
                    {
                        exec.Status = statusDescription;
                    }
                }
                #endregion

                // The model is returned fully populated before the context is disposed, so nothing
                // on it depends on lazy loading afterwards.
                return data;
            }
        }
    }
}
