/*
 * Builds a stored SQL view definition into a SQL Server view and runs it against the database. The
 * method first checks that the user and the target database exist and are active. It loads the
 * view with its tables, joins, selected columns and conditions. It fills in names, aliases and
 * data types from the lookup tables, then passes the model to ViewGenerator. The drop and create
 * segments run in that order through _executor. The view row is then marked Generated along with
 * its script, and the script is returned and may also be written to a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.Repository;
using Newtonsoft.Json;
using log4net;
using System.Data.Entity;
using WelveRio.Models.IRepositoryHelpers;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMSSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// The model supplies DatabaseId and SQLViewId, and userId is checked against the user
        /// table. On success the returned model carries the full script, and IsSuccess is set only
        /// when the status update saves at least one row. Each failed lookup along the way throws a
        /// plain Exception with a short message.
        /// </summary>
        private GenerateCreatedViewViewModel GenerateViewMSSQL(GenerateCreatedViewBindingModel model, string userId)
        {
            // Every lookup, and the final update of the view row, goes through this one context,
            // which is disposed when the method returns or throws.
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                var viewModel = new GenerateCreatedViewViewModel();

                // --- Check userId exists and active ---
                tQQAspNetUser tQQAspNetUser = context.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled != true).FirstOrDefault();
                // A user counts as active when LockoutEnabled is anything other than true, so a
                // null flag passes this check.
                if (tQQAspNetUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // --- Ensure user has access to this database ---
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                // The database row must be active. Its Database and Schema values are used below
                // to match the view's catalog and schema, so a view id from another database is
                // reported as not found.
                tQQDatabase tQQDatabase = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (tQQDatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The four child collections are loaded eagerly. The table split below filters
                // them in memory, and this entity is the one that is updated and saved later.
                var views = context.tQQSQLViews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions").Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables").Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == tQQDatabase.Database && s.SQLSchema == tQQDatabase.Schema).FirstOrDefault();
                if (views == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // AutoMapper copies the entity into the detail model. The column, condition and
                // table lists filled below are the ones the generator reads.
                var viewResult = Mapper.Map<GetCreatedViewDetailViewModel>(views);
                // Columns are sorted the way spreadsheet letters run: shorter names first, then by
                // ordinal comparison. For example, "AA", "B", "A" becomes "A", "B", "AA".
                viewResult.ViewSelectedColumnsList = viewResult.ViewSelectedColumnsList.OrderBy(p => p.ExcelColumn.Length).ThenBy(p => p.ExcelColumn, StringComparer.Ordinal).ToList();

                //get statudId from database.
                viewResult.Status = context.tQQStatus.Where(a => a.StatusId == viewResult.StatusId).Select(a => a.StatusDescription).FirstOrDefault();

                #region amount of Table ControllingTableList
                // Controlling tables keep the order of the loaded collection, because no sort is
                // applied to them.
                var viewControllingTableList = views.tQQSQLViewTables.Where(s => s.IsControllingTable == true).AsEnumerable();
                viewResult.ViewControllingTableList = viewControllingTableList.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                // Dependent tables are sorted by OrderIndex, and the generator receives them in
                // that order.
                var viewDependentTableList = views.tQQSQLViewTables.Where(s => s.IsControllingTable == false).OrderBy(a => a.OrderIndex).AsEnumerable();
                viewResult.ViewDependentTableList = viewDependentTableList.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();
                #endregion amount of Table ControllingTableList

                #region ViewSelectedColumnsList
                // Each controlling table needs its own query to get its name. If no matching table
                // row exists, the name stays as AutoMapper left it.
                for (int indexB = 0; indexB < viewResult.ViewControllingTableList.Count; indexB++)
                {
                    int tableId = viewResult.ViewControllingTableList[indexB].TableId;
                    var tableResult = context.tQQTables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tableResult != null)
                    {
                        viewResult.ViewControllingTableList[indexB].TableName = tableResult.TableName;
                    }
                }
                // Each dependent table gets its name the same way, and then each of its join
                // columns is resolved below.
                for (int indexb = 0; indexb < viewResult.ViewDependentTableList.Count; indexb++)
                {
                    int tableId = viewResult.ViewDependentTableList[indexb].TableId;
                    var tableResult = context.tQQTables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tableResult != null)
                    {
                        viewResult.ViewDependentTableList[indexb].TableName = tableResult.TableName;
                    }

                    // Left and right view-table ids point to view-table rows, not table rows. That
                    // is why the alias comes from the view-table row and the name comes from its
                    // linked tQQTable.
                    for (int indexI = 0; indexI < viewResult.ViewDependentTableList[indexb].JoinColumn.Count; indexI++)
                    {
                        int leftTableId = viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].LeftViewTableId;
                        var leftTableResult = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == leftTableId).FirstOrDefault();
                        if (leftTableResult != null)
                        {
                            viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].LeftTableAlias = leftTableResult.TableAlias;
                            viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].LeftTableName = leftTableResult.tQQTable.TableName;
                        }

                        int rightTableId = viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].RightViewTableId;
                        var rightTableResult = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == rightTableId).FirstOrDefault();
                        if (rightTableResult != null)
                        {
                            viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].RightTableAlias = rightTableResult.TableAlias;
                            viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].RightTableName = rightTableResult.tQQTable.TableName;
                        }

                        // The join column ids point into tQQTableColumns, and only the column name
                        // is copied for joins.
                        int leftColumnId = viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].LeftTableColumnId;
                        var leftColumnResult = context.tQQTableColumns.Where(s => s.TableColumnId == leftColumnId).FirstOrDefault();
                        if (leftColumnResult != null)
                        {
                            viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].LeftColumnName = leftColumnResult.ColumnName;
                        }

                        int rightColumnId = viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].RightTableColumnId;
                        var rightColumnResult = context.tQQTableColumns.Where(s => s.TableColumnId == rightColumnId).FirstOrDefault();
                        if (rightColumnResult != null)
                        {
                            viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].RightColumnName = rightColumnResult.ColumnName;
                        }

                        // The numeric join type is replaced by its stored description text. If the
                        // id is unknown, JoinType stays unchanged.
                        int joinTypeId = viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].JoinTypeId;
                        var joinResult = context.tQQJoinTypes.Where(s => s.JoinTypeId == joinTypeId).FirstOrDefault();
                        if (joinResult != null)
                        {
                            viewResult.ViewDependentTableList[indexb].JoinColumn[indexI].JoinType = joinResult.JoinTypeDescription;
                        }

                    }
                }

                // A selected column gets its alias through its view table, and its name and
                // data-type flag through its table column. Each lookup is a separate query.
                for (int indexS = 0; indexS < viewResult.ViewSelectedColumnsList.Count; indexS++)
                {
                    int viewTableId = viewResult.ViewSelectedColumnsList[indexS].SQLViewTableId;
                    var viewTableResult = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTableResult != null)
                    {
                        viewResult.ViewSelectedColumnsList[indexS].TableAlias = viewTableResult.TableAlias;
                    }

                    int columnId = viewResult.ViewSelectedColumnsList[indexS].TableColumnId;
                    var columnResult = context.tQQTableColumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (columnResult != null)
                    {
                        viewResult.ViewSelectedColumnsList[indexS].ColumnName = columnResult.ColumnName;
                        viewResult.ViewSelectedColumnsList[indexS].IsDataType = columnResult.ISDataType;
                    }
                }
                #endregion amount of displayed columns

                #region amount of Condition
                // A condition is resolved like a selected column, and it also gets its condition
                // type's label and description.
                for (int indexC = 0; indexC < viewResult.ViewConditionsList.Count; indexC++)
                {
                    int viewTableId = viewResult.ViewConditionsList[indexC].SQLViewTableId;
                    var viewTableResult = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTableResult != null)
                    {
                        viewResult.ViewConditionsList[indexC].TableAlias = viewTableResult.TableAlias;
                    }

                    int columnId = viewResult.ViewConditionsList[indexC].TableColumnId;
                    var columnResult = context.tQQTableColumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (columnResult != null)
                    {
                        viewResult.ViewConditionsList[indexC].ColumnName = columnResult.ColumnName;
                        viewResult.ViewConditionsList[indexC].IsDataType = columnResult.ISDataType;
                    }

                    int conditionTypeId = viewResult.ViewConditionsList[indexC].ConditionTypeId;
                    var condition = context.tQQConditionTypes.Where(s => s.ConditionTypeId == conditionTypeId).FirstOrDefault();
                    if (condition != null)
                    {
                        viewResult.ViewConditionsList[indexC].ConditionType = condition.Label;
                        viewResult.ViewConditionsList[indexC].ConditionTypeDesc = condition.ConditionTypeDesc;
                    }

                    // --- Add function args parsing ---
                    if (viewResult.ViewConditionsList[indexC].HasFunction)
                    {
                        // The lines below take FunctionId.Value directly, so they expect
                        // FunctionId to be set whenever HasFunction is true.
                        var cond = viewResult.ViewConditionsList[indexC];

                        int functionId = cond.FunctionId.Value;
                        int viewId = cond.SQLViewId;
                        int viewConditionId = cond.SQLViewConditionId;

                        // The argument record is found by the function id, the view id and the
                        // condition id together, so each condition that uses a function has its
                        // own arguments.
                        var relation = context.tQQSQLFunctionRelations.FirstOrDefault(f => f.FunctionId == functionId && f.SQLViewId == viewId && f.SQLViewConditionId == viewConditionId);

                        // ArgsJson is deserialized into a tree made of a syntax template and a
                        // list of arguments. When the argument list is null, the function and its
                        // parameters are not loaded.
                        viewResult.ViewConditionsList[indexC].FunctionArgs = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(relation.ArgsJson);
                        if (viewResult.ViewConditionsList[indexC].FunctionArgs?.Args != null)
                        {
                            // The function's parameter list is loaded eagerly here, so the
                            // matching loop below runs in memory.
                            var functionEntity = context.tQQSQLFunctions.Include(f => f.tQQSQLFunctionParameters).FirstOrDefault(f => f.FunctionId == functionId);
                            if (functionEntity != null)
                            {
                                foreach (var arg in viewResult.ViewConditionsList[indexC].FunctionArgs.Args)
                                {
                                    // Always try to get DataType from tQQSQLFunctionParameters by ParameterName if missing
                                    if (string.IsNullOrEmpty(arg.DataType))
                                    {
                                        // A DataType already present in the JSON is kept. An empty
                                        // one is filled from the parameter with exactly the same
                                        // name, and it stays empty when no parameter matches.
                                        var param = functionEntity.tQQSQLFunctionParameters
                                            .FirstOrDefault(p => p.ParameterName == arg.ParameterName);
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

                // DEBUG log for conditions data
                if (_log.IsDebugEnabled)
                {
                    // The debug text is built only when debug logging is on, so the extra loop
                    // costs nothing otherwise.
                    var debugBuilder = new StringBuilder();
                    debugBuilder.AppendLine($"=== MSSQL View Generation Debug - {DateTime.Now} ===");
                    debugBuilder.AppendLine($"View Name: {viewResult.ViewName}");
                    debugBuilder.AppendLine($"Conditions Count: {viewResult.ViewConditionsList?.Count ?? 0}");

                    // A null condition list counts as zero, so the loop does not run.
                    for (int i = 0; i < (viewResult.ViewConditionsList?.Count ?? 0); i++)
                    {
                        var cond = viewResult.ViewConditionsList[i];
                        debugBuilder.AppendLine($"Condition {i}: FunctionId={cond.FunctionId}, HasFunction={cond.HasFunction}, FunctionArgs={(cond.FunctionArgs != null ? "Not Null" : "Null")}, FunctionParamInfos={cond.FunctionParamInfos?.Count ?? 0}");

                        if (cond.HasFunction && cond.FunctionArgs != null)
                        {
                            debugBuilder.AppendLine($"  FunctionArgs.SyntaxTemplate: {cond.FunctionArgs.SyntaxTemplate}");
                            // When Args is null, an empty list stands in for it so the foreach has
                            // something to walk over.
                            foreach (var arg in cond.FunctionArgs.Args ?? new List<ParameterViewInfoFunction>())
                            {
                                debugBuilder.AppendLine($"  FunctionArg: Type={arg.ParameterType}, DataType='{arg.DataType}', ParameterName={arg.ParameterName}, Value={arg.ConstantValue}");
                            }
                        }
                    }

                    _log.Debug(debugBuilder.ToString());
                }


                #endregion

                #region Script
                // The generator turns the filled model into separate drop, ANSI-setting and create
                // segments for SQL Server.
                var scriptrGenerator = new Helpers.ViewGenerator(viewResult, Helpers.Constants.DBSystemName.MSSQL);

                if (_log.IsDebugEnabled)
                {
                    _log.Debug($"Generated MSSQL View SQL:\n-- ===============================================\n{scriptrGenerator.CreateSegment}");
                }

                // The drop runs first, so an existing view with the same name is replaced. These
                // calls go through _executor, not the context, so they are not part of
                // SaveChanges. If either call throws, the method exits before the status update.
                _executor.ExecuteNonQuery(scriptrGenerator.DropSegment);
                _executor.ExecuteNonQuery(scriptrGenerator.CreateSegment);

                // The stored and returned script contains the ANSI segment, but only the drop and
                // create segments are executed here.
                string script = scriptrGenerator.DropSegment + scriptrGenerator.AnsiiSegment + scriptrGenerator.CreateSegment;
                #endregion

                #region update Status after trying creating or droping

                // The Generated status is found by matching its enum description text. If no
                // status row has that text, the view row is not saved and IsSuccess keeps its
                // default value. The script is still returned and the file is still written.
                string sttStr = Utility.GetEnumDescription(Constants.Status.Generated);
                var status = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                if (status != null)
                {
                    views.StatusId = status.StatusId;
                    views.ViewContent = script;

                    views.DropStatement = scriptrGenerator.DropSegment;
                    views.CreateSegment = scriptrGenerator.CreateSegment;

                    // Setting the state to Modified marks every property of the loaded entity as
                    // changed, so SaveChanges writes the whole row.
                    context.tQQSQLViews.Attach(views);
                    context.Entry(views).State = System.Data.Entity.EntityState.Modified;
                    viewModel.IsSuccess = context.SaveChanges() > 0;
                }
                #endregion

                // The script is returned whether or not the status update saved anything.
                viewModel.Script = script;

                #region write generated script

                // The empty default means that when the setting is missing, no file is written.
                string savePath = AppSettingsHelper.GetSetting(AppSettingKey.Control_SavedSQLObjectsFolderPath, "");
                if (!string.IsNullOrEmpty(savePath))
                {
                    if (!System.IO.Directory.Exists(savePath))
                    {
                        System.IO.Directory.CreateDirectory(savePath);
                    }

                    // The file is named after the view's SQLName, followed by a space and a
                    // timestamp. Dashes separate the time parts so the name holds no colons, for
                    // example "SQLName yyyy-MM-dd HH-mm-ss.sql".
                    string fileFullPath = System.IO.Path.Combine(savePath, string.Format("{0} {1}.sql", views.SQLName, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")));

                    using (System.IO.FileStream fs = System.IO.File.Create(fileFullPath))
                    {
                        // GetBytes returns only the encoded text and not the encoding's preamble,
                        // so the file is written without a byte-order mark even though the encoder
                        // is created with it enabled.
                        Byte[] info = new System.Text.UTF8Encoding(true).GetBytes(script);

                        fs.Write(info, 0, info.Length);
                    }
                }
                #endregion

                // The context is disposed after this return, so the returned model holds only
                // copied values.
                return viewModel;
            }
        }
    }
}
