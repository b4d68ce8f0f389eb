/*
 * Builds and deploys a MySQL view from a stored view definition. It first checks that the user
 * exists with LockoutEnabled false, runs EnsureDatabaseAssignment for that user and database, and
 * confirms the database is active. It then loads the view with its columns, conditions, joins and
 * tables, and fills in display names, aliases, data types and function arguments by looking up
 * each row in its own query. The enriched model goes to ViewGenerator, whose drop and create
 * statements are executed through _executor. Afterwards the view row is marked with the Generated
 * status and its script is stored, and the script may also be written to a timestamped .sql file.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Transactions;
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using System.IO;
using AutoMapper;
using WelveRio.Models.IRepositoryHelpers;
using Newtonsoft.Json;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMySQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// All lookups and the final update share the one context created below. The drop and
        /// create statements run through _executor before SaveChanges, so if saving fails the view
        /// already exists in MySQL but its row is not marked Generated.
        /// </summary>
        private GenerateCreatedViewViewModel GenerateViewMySQL(GenerateCreatedViewBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                var response = new GenerateCreatedViewViewModel();

                // A missing user id and a locked-out account raise the same exception, so callers
                // cannot tell the two cases apart.
                var userExists = context.tqqaspnetusers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);

                if (userExists == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Called before the database row is read, using the requesting user and the target
                // database id.
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var databaseExists = context.tqqdatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);

                if (databaseExists == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The view is matched by its id and also by SQLCatalog equal to this database's
                // name. A view id that belongs to another database is therefore reported as not
                // found. The Include calls load the child collections that the mapping and loops
                // below read.
                var sqlViewExists = context.tqqsqlviews.Include("tQQSQLViewColumns")
                        .Include("tQQSQLViewConditions")
                        .Include("tQQSQLViewJoinColumns")
                        .Include("tQQSQLViewTables")
                        .FirstOrDefault(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == databaseExists.Database);

                if (sqlViewExists == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // AutoMapper copies the entity into the detail model. The loops below then set
                // names, aliases and types on the mapped items from separate lookups.
                GetCreatedViewDetailViewModel result = Mapper.Map<GetCreatedViewDetailViewModel>(sqlViewExists);

                // Ordering by length first and then ordinally puts spreadsheet-style column
                // letters in column order: "B" (length 1) comes before "AA" (length 2), and "AA"
                // comes before "AB". A plain string sort would put "AA" before "B".
                result.ViewSelectedColumnsList = result.ViewSelectedColumnsList
                    .OrderBy(p => p.ExcelColumn.Length).ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                    .ToList();

                // Gives null when no status row has this id.
                result.Status = context.tqqstatus.Where(a => a.StatusId == result.StatusId)
                    .Select(a => a.StatusDescription)
                    .FirstOrDefault();


                // Controlling tables keep their collection order. Dependent tables are sorted by
                // OrderIndex, which is the order in which ViewGenerator receives them.
                result.ViewControllingTableList = sqlViewExists.tqqsqlviewtables
                    .Where(s => s.IsControllingTable == true).AsEnumerable()
                    .Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                result.ViewDependentTableList = sqlViewExists.tqqsqlviewtables
                    .Where(s => s.IsControllingTable == false).OrderBy(a => a.OrderIndex).AsEnumerable()
                    .Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                // One query per table. If a table row is missing, its TableName stays whatever the
                // mapping produced.
                for (int ctr = 0; ctr < result.ViewControllingTableList.Count; ctr++)
                {
                    var tableId = result.ViewControllingTableList[ctr].TableId;

                    var tableExists = context.tqqtables.FirstOrDefault(s => s.TableId == tableId);

                    if (tableExists != null)
                    {
                        result.ViewControllingTableList[ctr].TableName = tableExists.TableName;
                    }
                }


                for (int ctr = 0; ctr < result.ViewDependentTableList.Count; ctr++)
                {
                    var tableId = result.ViewDependentTableList[ctr].TableId;

                    var tableExists = context.tqqtables.FirstOrDefault(s => s.TableId == tableId);

                    if (tableExists != null)
                        result.ViewDependentTableList[ctr].TableName = tableExists.TableName;


                    // For each join column, the aliases and table names come from the view-table
                    // rows, the column names from the table columns, and the join type text from
                    // the join types. That is up to five queries per join column.
                    for (var ctr2 = 0; ctr2 < result.ViewDependentTableList[ctr].JoinColumn.Count; ctr2++)
                    {
                        int leftTableId = result.ViewDependentTableList[ctr].JoinColumn[ctr2].LeftViewTableId;
                        var leftTableExists = context.tqqsqlviewtables.FirstOrDefault(s => s.SQLViewTableId == leftTableId);
                        if (leftTableExists != null)
                        {
                            result.ViewDependentTableList[ctr].JoinColumn[ctr2].LeftTableAlias = leftTableExists.TableAlias;
                            // Reads the view table's related table through its navigation
                            // property.
                            result.ViewDependentTableList[ctr].JoinColumn[ctr2].LeftTableName = leftTableExists.tqqtable.TableName;
                        }

                        int rightTableId = result.ViewDependentTableList[ctr].JoinColumn[ctr2].RightViewTableId;
                        var rightTableExists = context.tqqsqlviewtables.FirstOrDefault(s => s.SQLViewTableId == rightTableId);
                        if (rightTableExists != null)
                        {
                            result.ViewDependentTableList[ctr].JoinColumn[ctr2].RightTableAlias = rightTableExists.TableAlias;
                            result.ViewDependentTableList[ctr].JoinColumn[ctr2].RightTableName = rightTableExists.tqqtable.TableName;
                        }

                        int leftColumnId = result.ViewDependentTableList[ctr].JoinColumn[ctr2].LeftTableColumnId;
                        var leftColumnExists = context.tqqtablecolumns.Where(s => s.TableColumnId == leftColumnId).FirstOrDefault();
                        if (leftColumnExists != null)
                        {
                            result.ViewDependentTableList[ctr].JoinColumn[ctr2].LeftColumnName = leftColumnExists.ColumnName;
                        }

                        int rightColumnId = result.ViewDependentTableList[ctr].JoinColumn[ctr2].RightTableColumnId;
                        var rightColumnExists = context.tqqtablecolumns.Where(s => s.TableColumnId == rightColumnId).FirstOrDefault();
                        if (rightColumnExists != null)
                        {
                            result.ViewDependentTableList[ctr].JoinColumn[ctr2].RightColumnName = rightColumnExists.ColumnName;
                        }

                        int joinTypeId = result.ViewDependentTableList[ctr].JoinColumn[ctr2].JoinTypeId;
                        var joinTypeExists = context.tqqjointypes.Where(s => s.JoinTypeId == joinTypeId).FirstOrDefault();
                        if (joinTypeExists != null)
                        {
                            result.ViewDependentTableList[ctr].JoinColumn[ctr2].JoinType = joinTypeExists.JoinTypeDescription;
                        }

                    }

                }


                // Selected columns get the alias of their view table, plus the column name and the
                // IsDataType flag of the underlying table column.
                for (int ctr = 0; ctr < result.ViewSelectedColumnsList.Count; ctr++)
                {
                    int viewTableId = result.ViewSelectedColumnsList[ctr].SQLViewTableId;
                    var viewTableExists = context.tqqsqlviewtables.FirstOrDefault(s => s.SQLViewTableId == viewTableId);
                    if (viewTableExists != null)
                    {
                        result.ViewSelectedColumnsList[ctr].TableAlias = viewTableExists.TableAlias;
                    }

                    int columnId = result.ViewSelectedColumnsList[ctr].TableColumnId;
                    var columnExists = context.tqqtablecolumns.FirstOrDefault(s => s.TableColumnId == columnId);

                    if (columnExists != null)
                    {
                        result.ViewSelectedColumnsList[ctr].ColumnName = columnExists.ColumnName;
                        result.ViewSelectedColumnsList[ctr].IsDataType = columnExists.ISDataType;
                    }
                }

                // Conditions are enriched the same way as selected columns. They also get the
                // condition type's Label and description, which are used when the view is
                // generated.
                for (int ctr = 0; ctr < result.ViewConditionsList.Count; ctr++)
                {
                    int viewTableId = result.ViewConditionsList[ctr].SQLViewTableId;
                    var viewTableExists = context.tqqsqlviewtables.FirstOrDefault(s => s.SQLViewTableId == viewTableId);
                    if (viewTableExists != null)
                    {
                        result.ViewConditionsList[ctr].TableAlias = viewTableExists.TableAlias;
                    }

                    int columnId = result.ViewConditionsList[ctr].TableColumnId;
                    var columnExists = context.tqqtablecolumns.FirstOrDefault(s => s.TableColumnId == columnId);

                    if (columnExists != null)
                    {
                        result.ViewConditionsList[ctr].ColumnName = columnExists.ColumnName;
                        result.ViewConditionsList[ctr].IsDataType = columnExists.ISDataType;
                    }

                    int conditionTypeId = result.ViewConditionsList[ctr].ConditionTypeId;
                    var conditionTypeExists = context.tqqconditiontypes.FirstOrDefault(s => s.ConditionTypeId == conditionTypeId);

                    if (conditionTypeExists != null)
                    {
                        result.ViewConditionsList[ctr].ConditionType = conditionTypeExists.Label;
                        result.ViewConditionsList[ctr].ConditionTypeDesc = conditionTypeExists.ConditionTypeDesc;
                    }

                    // Neither FunctionId.Value nor the relation row is checked for null here. A
                    // condition with HasFunction set must therefore have a FunctionId and a
                    // relation row matching that function, view and condition, or an exception
                    // ends the whole generation.
                    if (result.ViewConditionsList[ctr].HasFunction)
                    {
                        var listItem = result.ViewConditionsList[ctr];
                        int functionId = listItem.FunctionId.Value;
                        int viewId = listItem.SQLViewId;
                        int viewConditionId = listItem.SQLViewConditionId;

                        var sqlFunctionRelationshipExist = context.tqqsqlfunctionrelations.FirstOrDefault(f => f.FunctionId == functionId && f.SQLViewId == viewId && f.SQLViewConditionId == viewConditionId);
                        // ArgsJson holds the argument tree for this condition. Its Args list is
                        // what the parameter data types are filled into below.
                        result.ViewConditionsList[ctr].FunctionArgs = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(sqlFunctionRelationshipExist.ArgsJson);

                        // An argument with an empty DataType takes the DataType of the function
                        // parameter that has the same ParameterName. Arguments that already have a
                        // type keep it, and names with no matching parameter stay empty.
                        if (result.ViewConditionsList[ctr].FunctionArgs?.Args != null)
                        {
                            var sqlFunctionExist = context.tqqsqlfunctions.Include(f => f.tqqsqlfunctionparameters).FirstOrDefault(f => f.FunctionId == functionId);

                            if (sqlFunctionExist != null)
                            {
                                foreach (var arg in result.ViewConditionsList[ctr].FunctionArgs.Args)
                                {
                                    if (string.IsNullOrEmpty(arg.DataType))
                                    {
                                        var paramExist = sqlFunctionExist.tqqsqlfunctionparameters.FirstOrDefault(p => p.ParameterName == arg.ParameterName);

                                        if (paramExist != null)
                                        {
                                            arg.DataType = paramExist.DataType;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // DEBUG: Log function data before view generation
                if (_log.IsDebugEnabled)
                {
                    // Built only when debug logging is enabled, so the per-condition formatting
                    // costs nothing otherwise. It records each condition's function id, flags,
                    // parameter info count and every argument's type, data type, name and constant
                    // value.
                    var debugBuilder = new System.Text.StringBuilder();
                    debugBuilder.AppendLine($"=== MySQL View Generation Debug - {DateTime.Now} ===");
                    debugBuilder.AppendLine($"View Name: {result.ViewName}");
                    debugBuilder.AppendLine($"Conditions Count: {result.ViewConditionsList?.Count ?? 0}");
                    
                    for (int i = 0; i < (result.ViewConditionsList?.Count ?? 0); i++)
                    {
                        var condition = result.ViewConditionsList[i];
                        debugBuilder.AppendLine($"Condition {i}: FunctionId={condition.FunctionId}, HasFunction={condition.HasFunction}, FunctionArgs={(condition.FunctionArgs != null ? "Not Null" : "Null")}, FunctionParamInfos={condition.FunctionParamInfos?.Count ?? 0}");
                        
                        if (condition.HasFunction && condition.FunctionArgs != null)
                        {
                            debugBuilder.AppendLine($"  FunctionArgs.SyntaxTemplate: {condition.FunctionArgs.SyntaxTemplate}");
                            // An empty list stands in for a null Args so the loop simply does
                            // nothing.
                            foreach (var functionArg in condition.FunctionArgs.Args ?? new List<ParameterViewInfoFunction>())
                            {
                                debugBuilder.AppendLine($"  FunctionArg: Type={functionArg.ParameterType}, DataType='{functionArg.DataType}', ParameterName={functionArg.ParameterName}, Value={functionArg.ConstantValue}");
                            }
                        }
                    }
                    
                    _log.Debug(debugBuilder.ToString());
                }

                // The generator gets the fully enriched model. Its DropSegment, AnsiiSegment and
                // CreateSegment are read below.
                ViewGenerator viewGenerator = new ViewGenerator(result, DBSystemName.MySQL);

                // Log the generated SQL for debugging
                if (_log.IsDebugEnabled)
                {
                    // Only the create statement is logged here, not the drop or the ANSI segment.
                    _log.Debug($"Generated MySQL View SQL:\n-- ===============================================\n{viewGenerator.CreateSegment}");
                }

                // Drop runs first so an existing view with the same name is replaced. If the drop
                // throws, the exception propagates and create never runs.
                _executor.ExecuteNonQuery(viewGenerator.DropSegment);
                _executor.ExecuteNonQuery(viewGenerator.CreateSegment);

                // The stored and returned script joins the drop, ANSI and create segments in that
                // order, but only drop and create were executed above.
                string SQLView = viewGenerator.DropSegment + viewGenerator.AnsiiSegment + viewGenerator.CreateSegment;

                // The Generated status is found by matching its enum description text against
                // StatusDescription. If no row matches, the view row is not updated and IsSuccess
                // stays false, but the script is still returned and written to file.
                string sttStr = Utility.GetEnumDescription(Status.Generated);

                var stt = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();

                if (stt != null)
                {
                    sqlViewExists.StatusId = stt.StatusId;
                    sqlViewExists.ViewContent = SQLView;
                    sqlViewExists.DropStatement = viewGenerator.DropSegment;
                    sqlViewExists.CreateSegment = viewGenerator.CreateSegment;

                    // Setting the state to Modified marks every property as changed, so
                    // SaveChanges writes the whole row. IsSuccess is true when at least one row is
                    // affected.
                    context.tqqsqlviews.Attach(sqlViewExists);
                    context.Entry(sqlViewExists).State = System.Data.Entity.EntityState.Modified;
                    response.IsSuccess = context.SaveChanges() > 0;
                }

                // Set whether or not the status update happened.
                response.Script = SQLView;

                // Save view script to file system
                string saveViewPath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                if (!string.IsNullOrEmpty(saveViewPath))
                {
                    // Creates the folder on first use so File.Create below does not fail on a
                    // missing directory.
                    if (!Directory.Exists(saveViewPath))
                    {
                        Directory.CreateDirectory(saveViewPath);
                    }

                    // The local timestamp makes each generation produce a new file instead of
                    // overwriting the last one. Hyphens stand in for colons, which Windows file
                    // names do not allow; a view named v_sales generated at 14:05:09 gets a name
                    // ending in "14-05-09.sql".
                    string viewFilePath = Path.Combine(saveViewPath, sqlViewExists.SQLName + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".sql");
                    using (FileStream fs = File.Create(viewFilePath))
                    {
                        byte[] encodedViewText = new UTF8Encoding(true).GetBytes(SQLView);
                        fs.Write(encodedViewText, 0, encodedViewText.Length);
                    }
                }

                return response;
            }
        }
    }
}
