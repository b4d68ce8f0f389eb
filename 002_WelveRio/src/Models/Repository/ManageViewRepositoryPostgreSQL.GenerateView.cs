/*
 * Builds and applies a PostgreSQL view from a stored view definition. The method checks that the
 * user is active and assigned to an active database, then loads the view with its tables, columns,
 * joins and conditions and maps it to a view model with AutoMapper. It fills in table names,
 * aliases, column names, join types, condition types and function argument data types, running one
 * query per item on the same context. Helpers.ViewGenerator then builds the DROP and CREATE
 * scripts, and the class's _executor runs them in that order. Finally the view is marked
 * Generated, and the script is saved on the row and, if a folder is configured, to a .sql file.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text;
using AutoMapper;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Models.Repository;
using Newtonsoft.Json;
using WelveRio.Helpers;
using System.Diagnostics;
using log4net;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryPostgreSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Generate view PostgreSQL
        /// </summary>
        /// <param name="model">Request of client</param>
        /// <param name="userId">Id of user</param>
        /// <returns>Return message to client, specifies do if success or error?</returns>
        private GenerateCreatedViewViewModel GenerateViewPostgreSQL(GenerateCreatedViewBindingModel model, string userId)
        {
            // One context serves every lookup and the final SaveChanges, and it is disposed when
            // the method returns. itemsViewQuery is loaded through this context, so the changes
            // made to it near the end are saved by the same context.
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                // rs.IsSuccess is assigned only in the branch that finds the Generated status.
                // rs.Script is always assigned before the method returns.
                var rs = new GenerateCreatedViewViewModel();
                // A user with LockoutEnabled true is rejected the same way as a missing id. Both
                // cases throw the exception below.
                var currentUser = (from s in context.tQQAspNetUsers
                                   where s.Id == userId
                                   && s.LockoutEnabled == false
                                   select s).FirstOrDefault();

                if (currentUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Validate the database is assigned to this user
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                // Validate the selected database exists and is active
                var selectedDatabase = (from s in context.tQQDatabases
                                        where s.DatabaseId == model.DatabaseId
                                        && s.IsActive == true
                                        select s).FirstOrDefault();

                // Each validation failure throws a plain Exception with a message. Nothing has
                // been changed in the database at this point.
                if (selectedDatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                // The Include calls eagerly load the four child collections on the same query. The
                // mapping and the controlling/dependent filters below then work on in-memory data.
                var itemsViewQuery = (from s in context.tQQSQLViews
                                      .Include(v => v.tQQSQLViewColumns)
                                      .Include(v => v.tQQSQLViewConditions)
                                      .Include(v => v.tQQSQLViewJoinColumns)
                                      .Include(v => v.tQQSQLViewTables)
                                      where s.SQLViewId == model.SQLViewId
                                      select s).FirstOrDefault();

                if (itemsViewQuery == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                // The mapped model holds ids only. The loops below replace those ids with display
                // names, aliases and descriptions.
                var modelView = Mapper.Map<GetCreatedViewDetailViewModel>(itemsViewQuery);
                // Columns are sorted the way spreadsheet column letters run: shorter keys first,
                // then ordinal order within the same length. For example, "B", "Z", "AA" sort in
                // that order, while plain ordinal order would give "AA", "B", "Z".
                modelView.ViewSelectedColumnsList = modelView.ViewSelectedColumnsList
                                                    .OrderBy(p => p.ExcelColumn.Length)
                                                    .ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                                                    .ToList();
                // Status is the description text for StatusId, or null if no status row matches.
                modelView.Status = context.tQQStatuses.Where(a => a.StatusId == modelView.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                // Tables are split by IsControllingTable. Controlling tables keep their loaded
                // order, while dependent tables are ordered by OrderIndex.
                var listControllingTable = (from s in itemsViewQuery.tQQSQLViewTables
                                            where s.IsControllingTable == true
                                            select s).AsEnumerable();
                modelView.ViewControllingTableList = listControllingTable.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();
                var listDependentTable = (from s in itemsViewQuery.tQQSQLViewTables
                                          where s.IsControllingTable == false
                                          orderby s.OrderIndex
                                          select s).AsEnumerable();
                modelView.ViewDependentTableList = listDependentTable.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();
                var listSelectedColumnName = new List<string>();
                var listConditionColumnName = new List<string>();
                // Each controlling table costs one query to resolve its TableName. If no table row
                // matches, the mapped value is left unchanged.
                for (int i = 0; i < modelView.ViewControllingTableList.Count; i++)
                {
                    var tableId = modelView.ViewControllingTableList[i].TableId;
                    var itemTable = (from s in context.tQQTables where s.TableId == tableId select s).FirstOrDefault();
                    if (itemTable != null)
                    {
                        modelView.ViewControllingTableList[i].TableName = itemTable.TableName;
                    }
                }
                // For each dependent table, each join column is resolved in turn. The steps are:
                // left and right view tables (alias and table name), left and right table columns,
                // then the join type description. Any lookup that finds nothing leaves its fields
                // as mapped.
                for (int i = 0; i < modelView.ViewDependentTableList.Count; i++)
                {
                    var tableId = modelView.ViewDependentTableList[i].TableId;
                    var itemTable = (from s in context.tQQTables where s.TableId == tableId select s).FirstOrDefault();
                    if (itemTable != null)
                    {
                        modelView.ViewDependentTableList[i].TableName = itemTable.TableName;
                    }
                    for (int j = 0; j < modelView.ViewDependentTableList[i].JoinColumn.Count; j++)
                    {
                        var leftTableId = modelView.ViewDependentTableList[i].JoinColumn[j].LeftViewTableId;
                        var leftTable = (from s in context.tQQSQLViewTables where s.SQLViewTableId == leftTableId select s).FirstOrDefault();
                        if (leftTable != null)
                        {
                            modelView.ViewDependentTableList[i].JoinColumn[j].LeftTableAlias = leftTable.TableAlias;
                            // The table name is read through the view table's tQQTable navigation,
                            // not with a separate query on tQQTables.
                            modelView.ViewDependentTableList[i].JoinColumn[j].LeftTableName = leftTable.tQQTable.TableName;
                        }
                        var rightTableId = modelView.ViewDependentTableList[i].JoinColumn[j].RightViewTableId;
                        var rightTable = (from s in context.tQQSQLViewTables where s.SQLViewTableId == rightTableId select s).FirstOrDefault();
                        if (rightTable != null)
                        {
                            modelView.ViewDependentTableList[i].JoinColumn[j].RightTableAlias = rightTable.TableAlias;
                            modelView.ViewDependentTableList[i].JoinColumn[j].RightTableName = rightTable.tQQTable.TableName;
                        }
                        var leftColumnId = modelView.ViewDependentTableList[i].JoinColumn[j].LeftTableColumnId;
                        var leftColumn = (from s in context.tQQTableColumns where s.TableColumnId == leftColumnId select s).FirstOrDefault();
                        if (leftColumn != null)
                        {
                            modelView.ViewDependentTableList[i].JoinColumn[j].LeftColumnName = leftColumn.ColumnName;
                        }
                        var rightColumnId = modelView.ViewDependentTableList[i].JoinColumn[j].RightTableColumnId;
                        var rightColumn = (from s in context.tQQTableColumns where s.TableColumnId == rightColumnId select s).FirstOrDefault();
                        if (rightColumn != null)
                        {
                            modelView.ViewDependentTableList[i].JoinColumn[j].RightColumnName = rightColumn.ColumnName;
                        }
                        var joinTypeId = modelView.ViewDependentTableList[i].JoinColumn[j].JoinTypeId;
                        var joinType = (from s in context.tQQJoinTypes where s.JoinTypeId == joinTypeId select s).FirstOrDefault();
                        if (joinType != null)
                        {
                            modelView.ViewDependentTableList[i].JoinColumn[j].JoinType = joinType.JoinTypeDescription;
                        }
                    }
                }
                // Each selected column needs two queries: one for the alias of its view table, one
                // for the column name and its ISDataType flag.
                for (int i = 0; i < modelView.ViewSelectedColumnsList.Count(); i++)
                {
                    var viewTableId = modelView.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTableItem = (from s in context.tQQSQLViewTables where s.SQLViewTableId == viewTableId select s).FirstOrDefault();
                    if (viewTableItem != null)
                    {
                        modelView.ViewSelectedColumnsList[i].TableAlias = viewTableItem.TableAlias;
                    }
                    var columnId = modelView.ViewSelectedColumnsList[i].TableColumnId;
                    var columnItem = (from s in context.tQQTableColumns where s.TableColumnId == columnId select s).FirstOrDefault();
                    if (columnItem != null)
                    {
                        modelView.ViewSelectedColumnsList[i].ColumnName = columnItem.ColumnName;
                        modelView.ViewSelectedColumnsList[i].IsDataType = columnItem.ISDataType;
                    }
                }
                // Conditions are resolved like the selected columns, plus one lookup for the
                // condition type label and description.
                for (int i = 0; i < modelView.ViewConditionsList.Count(); i++)
                {
                    var viewTableId = modelView.ViewConditionsList[i].SQLViewTableId;
                    var viewTableItem = (from s in context.tQQSQLViewTables where s.SQLViewTableId == viewTableId select s).FirstOrDefault();
                    if (viewTableItem != null)
                    {
                        modelView.ViewConditionsList[i].TableAlias = viewTableItem.TableAlias;
                    }
                    var columnId = modelView.ViewConditionsList[i].TableColumnId;
                    var columnItem = (from s in context.tQQTableColumns where s.TableColumnId == columnId select s).FirstOrDefault();
                    if (columnItem != null)
                    {
                        modelView.ViewConditionsList[i].ColumnName = columnItem.ColumnName;
                        modelView.ViewConditionsList[i].IsDataType = columnItem.ISDataType;
                    }
                    var conditionTypeId = modelView.ViewConditionsList[i].ConditionTypeId;
                    var conditionTypeItem = (from s in context.tQQConditionTypes where s.ConditionTypeId == conditionTypeId select s).FirstOrDefault();
                    if (conditionTypeItem != null)
                    {
                        modelView.ViewConditionsList[i].ConditionType = conditionTypeItem.Label;
                        modelView.ViewConditionsList[i].ConditionTypeDesc = conditionTypeItem.ConditionTypeDesc;
                    }
                    
                    // Load function relation if condition has function
                    if (modelView.ViewConditionsList[i].HasFunction)
                    {
                        // HasFunction is expected to come with a FunctionId. Reading .Value on an
                        // empty nullable throws InvalidOperationException.
                        var conditionModel = modelView.ViewConditionsList[i];
                        var functionId = conditionModel.FunctionId.Value;
                        var viewId = conditionModel.SQLViewId;
                        var viewConditionId = conditionModel.SQLViewConditionId;
                        // The function relation is matched on three ids together: function, view
                        // and condition. Its ArgsJson is then read without a null check, so a
                        // matching row is required here.
                        var functionRelation = context.tQQSQLFunctionRelations
                            .FirstOrDefault(f => f.FunctionId == functionId &&
                                                  f.SQLViewId == viewId &&
                                                  f.SQLViewConditionId == viewConditionId);
                        
                        // The JSON text "null" deserializes to null, which the null-conditional
                        // check on the next line handles.
                        modelView.ViewConditionsList[i].FunctionArgs = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(functionRelation.ArgsJson);
                        
                        if (modelView.ViewConditionsList[i].FunctionArgs?.Args != null)
                        {
                            // The function and its parameter list are loaded only when there are
                            // arguments that may need a data type filled in.
                            var functionItem = context.tQQSQLFunctions
                                .Include(f => f.tQQSQLFunctionParameters)
                                .FirstOrDefault(f => f.FunctionId == functionId);
                            
                            if (functionItem != null)
                            {
                                foreach (var arg in modelView.ViewConditionsList[i].FunctionArgs.Args)
                                {
                                    // Only set DataType if it wasn't saved in JSON
                                    if (string.IsNullOrEmpty(arg.DataType))
                                    {
                                        // Parameters are matched by exact, case-sensitive
                                        // ParameterName. A DataType already stored in the JSON is
                                        // kept and not replaced by the parameter's type.
                                        var param = functionItem.tQQSQLFunctionParameters.FirstOrDefault(p => p.ParameterName == arg.ParameterName);
                                        if (param != null)
                                        {
                                            arg.DataType = param.DataType;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Log complete view object when debug is enabled
                if (_log.IsDebugEnabled)
                {
                    // The whole debug text is built only when debug logging is on, and it is
                    // written as one log entry.
                    var logDetails = new System.Text.StringBuilder();
                    logDetails.AppendLine($"=== PostgreSQL View Generation Debug - {DateTime.Now} ===");
                    logDetails.AppendLine($"View Name: {modelView.ViewName}");
                    logDetails.AppendLine($"Conditions Count: {modelView.ViewConditionsList?.Count ?? 0}");
                    
                    // A null conditions list counts as zero conditions, so the loop and the count
                    // line both work without it.
                    for (int i = 0; i < (modelView.ViewConditionsList?.Count ?? 0); i++)
                    {
                        var condition = modelView.ViewConditionsList[i];
                        logDetails.AppendLine($"Condition {i}: FunctionId={condition.FunctionId}, HasFunction={condition.HasFunction}, FunctionArgs={(condition.FunctionArgs != null ? "Not Null" : "Null")}, FunctionParamInfos={condition.FunctionParamInfos?.Count ?? 0}");
                        
                        if (condition.HasFunction && condition.FunctionArgs != null)
                        {
                            logDetails.AppendLine($"  FunctionArgs.SyntaxTemplate: {condition.FunctionArgs.SyntaxTemplate}");
                            // Null Args are replaced by an empty list, so a function with no saved
                            // arguments logs only its syntax template.
                            foreach (var arg in condition.FunctionArgs.Args ?? new List<ParameterViewInfoFunction>())
                            {
                                logDetails.AppendLine($"  FunctionArg: Type={arg.ParameterType}, DataType='{arg.DataType}', ParameterName={arg.ParameterName}, Value={arg.ConstantValue}");
                            }
                        }
                    }
                    _log.Debug(logDetails.ToString());
                }

                //Generate script for view
                FilterInputCondition(modelView);
                // The generator is built from modelView after FilterInputCondition has run on it.
                // The script segments read below come from the generator.
                var viewGenerator = new Helpers.ViewGenerator(modelView, Constants.DBSystemName.PostgreSQL);
                
                // Log generated SQL when debug is enabled
                if (_log.IsDebugEnabled)
                {
                    _log.Debug($"Generated PostgreSQL View SQL:\n-- ===============================================\n{viewGenerator.CreateSegment}");
                }
                
                // Run the DROP and CREATE scripts
                _executor.ExecuteNonQuery(viewGenerator.DropSegment);
                // DROP runs before CREATE, so an existing view of the same name does not block the
                // create. If CREATE throws, the drop has already run and nothing below, including
                // the status update and the file write, takes place.
                _executor.ExecuteNonQuery(viewGenerator.CreateSegment);
                // The stored script is DROP, then AnsiiSegment, then CREATE. AnsiiSegment appears
                // only in the saved text; it is not run by the executor here.
                string script = viewGenerator.DropSegment + viewGenerator.AnsiiSegment + viewGenerator.CreateSegment;
                // The Generated status is found by matching its enum description text against
                // StatusDescription.
                string sttStr = Utility.GetEnumDescription(Constants.Status.Generated);
                var sttItem = (from a in context.tQQStatuses where a.StatusDescription == sttStr select a).FirstOrDefault();
                // If no status row has that description, the view row is not updated and IsSuccess
                // is never assigned. The script is still returned and written to the file.
                if (sttItem != null)
                {
                    itemsViewQuery.StatusId = sttItem.StatusId;
                    itemsViewQuery.ViewContent = script;
                    itemsViewQuery.DropStatement = viewGenerator.DropSegment;
                    itemsViewQuery.CreateSegment = viewGenerator.CreateSegment;

                    // Setting the state to Modified marks every scalar property of the row for
                    // update, not only the four assigned above.
                    context.tQQSQLViews.Attach(itemsViewQuery);
                    context.Entry(itemsViewQuery).State = EntityState.Modified;
                    // Success means SaveChanges reported at least one affected row.
                    rs.IsSuccess = context.SaveChanges() > 0;
                }
                rs.Script = script;

                // Save generated SQL to the configured folder
                var folderPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                if (!string.IsNullOrEmpty(folderPath))
                {
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }

                    // The base path is made absolute and given a trailing separator, so the prefix
                    // check below cannot match a sibling folder. For example, with base "C:\sql\",
                    // the path "C:\sqlold\x.sql" fails StartsWith, but it would pass against
                    // "C:\sql" without the separator.
                    var baseFolderPath = Path.GetFullPath(folderPath);
                    if (!baseFolderPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        baseFolderPath += Path.DirectorySeparatorChar;
                    }
                    // The file name is SQLName, a space, a timestamp and ".sql". The time uses
                    // hyphens instead of colons because colons are not allowed in Windows file
                    // names. GetFullPath resolves any ".." segments in SQLName before the check.
                    var sqlFilePath = Path.GetFullPath(Path.Combine(baseFolderPath, itemsViewQuery.SQLName + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".sql"));
                    // A name that resolves outside the base folder is rejected. This check runs
                    // after the view has been dropped, created and saved, so the exception comes
                    // after those database changes.
                    if (!sqlFilePath.StartsWith(baseFolderPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("View name is not valid for the script file name.");
                    }
                    using (FileStream fs = File.Create(sqlFilePath))
                    {
                        // The script text is written as UTF-8 bytes into a newly created file.
                        // Because the name includes a timestamp, each run produces a new file.
                        byte[] info = new UTF8Encoding(true).GetBytes(script);
                        fs.Write(info, 0, info.Length);
                    }
                }

                // The returned model carries the script even when the status row was not found and
                // IsSuccess was not set.
                return rs;
            }
        }
    }
}
