/*
 * Tests and clones saved SQL views through the PostgreSQL entity context, following the same flow
 * as the MySQL repository. Both methods require a user with lockout disabled and pass the
 * database-assignment check. They also need an active database row whose Database value equals the
 * view's SQLCatalog. Testing selects from the fQQTestView database function and parses a JSON
 * document that holds the rows and a count. Cloning inserts a detached copy of the view graph,
 * then uses the ids written back by that save to remap conditions, columns and tables in copied
 * function relations, saved in a second call.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryPostgreSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Calls fQQTestView for the view whose SQLViewId equals model.Id within the checked
        /// catalog. Returns the view name plus the rows and count parsed from the function's JSON
        /// output.
        /// </summary>
        private async Task<ViewResultViewModel> GetTestViewResultPostgreSQL(TestViewBindingModel model, string userId, CancellationToken cancellationToken, string formatDateTime = null)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                // !LockoutEnabled is the active test here, so a user with lockout enabled gets the
                // same error as an unknown id.
                var checkUser = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (checkUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Kiểm tra user có được gán database không
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var checkDB = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                // Both the view id and the catalog must match, so a view stored under another
                // database's catalog is reported as not found.
                var obj = context.tQQSQLViews.Include(v => v.tQQSQLViewColumns).Include(v => v.tQQSQLViewConditions).Include(v => v.tQQSQLViewJoinColumns).Include(v => v.tQQSQLViewTables).FirstOrDefault(s => s.SQLViewId == model.Id && s.SQLCatalog == checkDB.Database);
                if (obj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // The command uses the context's own connection and is disposed before the context
                // is.
                using (DbCommand cmd = context.Database.Connection.CreateCommand())
                {
                    ViewResultViewModel result = new ViewResultViewModel();
                    result.ViewName = obj.ViewName;
                    // The connection must be open before the command runs, because the command
                    // bypasses EF's query pipeline.
                    context.Database.Connection.Open();
                    
                    // The text names exactly @SQLName, @RowIndex and @RowSize, so the request must
                    // supply parameters called RowIndex and RowSize. Other request names are still
                    // added to the command.
                    cmd.CommandText = "SELECT * FROM public.\"fQQTestView\"(@SQLName, @RowIndex, @RowSize)";
                    cmd.CommandType = CommandType.Text;
                    // A timeout of zero means no limit, so the call runs until it finishes or the
                    // token cancels it.
                    cmd.CommandTimeout = 0;

                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = "@SQLName";
                    p.Value = obj.SQLName;
                    cmd.Parameters.Add(p);

                    foreach (var pa in model.PELRIMEXParameters)
                    {
                        // Only a name equal to "TotalRows", case included, is left out; every
                        // other request parameter is sent with an @ prefix.
                        if (!pa.ParameterName.Equals("TotalRows"))
                        {
                            DbParameter param = cmd.CreateParameter();
                            param.ParameterName = "@" + pa.ParameterName;
                            param.Value = pa.Value;
                            cmd.Parameters.Add(param);
                        }
                    }

                    using (DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        // Each row's first column is read as JSON text. If several rows come back,
                        // each one overwrites Data and TotalItems, so the last row wins. With no
                        // rows, only ViewName is set.
                        while (reader.Read())
                        {
                            string jsonResult = reader.GetString(0);
                            JObject jsonObj = JObject.Parse(jsonResult);
                            // A missing or JSON-null Result becomes an empty array, and a missing
                            // or null Count becomes 0. For example, {"Result":null,"Count":5}
                            // gives no rows and TotalItems 5.
                            JArray resultArray = jsonObj["Result"] != null && jsonObj["Result"].Type != JTokenType.Null 
                                ? (JArray)jsonObj["Result"] 
                                : new JArray();
                            int resultCount = jsonObj["Count"] != null && jsonObj["Count"].Type != JTokenType.Null 
                                ? jsonObj["Count"].ToObject<Int32>() 
                                : 0;
                            // Each array element becomes a dictionary from property name to value,
                            // converted by Json.NET.
                            result.Data = resultArray.ToObject<List<Dictionary<string, object>>>();
                            result.TotalItems = resultCount;
                        }
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the view given by model.SQLViewId in the checked catalog into a new view with
        /// derived names and a recalculated status. It then copies the view's function relations
        /// with condition, column and table ids remapped to the clone's, and returns the new view
        /// id.
        /// </summary>
        private CloneCreatedViewViewModel CloneViewPostgreSQL(CloneCreatedViewBindingModel model, string userId)
        {
            using (var context = _postgreSQLEQQDbContext.Create())
            {
                var associatedUser = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (associatedUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Kiểm tra user có được gán database không
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var checkDB = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                // AsNoTracking yields a detached graph, so the Add below inserts the view and its
                // loaded columns, conditions, join columns and tables as new rows. The inserted
                // ids are written back onto these same objects.
                var obj = context.tQQSQLViews.AsNoTracking().Include(v => v.tQQSQLViewColumns).Include(v => v.tQQSQLViewConditions).Include(v => v.tQQSQLViewJoinColumns).Include(v => v.tQQSQLViewTables).FirstOrDefault(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == checkDB.Database);

                if (obj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // Relations are read by the source view id before the clone is saved, so only the
                // source view's relations are copied.
                var originalFunctionRelations = context.tQQSQLFunctionRelations.Where(fr => fr.SQLViewId == model.SQLViewId).ToList();

                // The new SQLName is derived from the new display name, so these two assignments
                // must stay in this order.
                obj.ViewName = GetCloneViewName(obj.ViewName, obj.SQLName);
                obj.SQLName = GetTechnicalName(obj.ViewName, obj.SQLCatalog);
                // A clone counts as AllSaved only with at least one table, column and condition;
                // otherwise it is InProcess. The copied StatusId stays when no matching status row
                // exists.
                if (obj.tQQSQLViewTables.Count > 0 && obj.tQQSQLViewColumns.Count > 0 && obj.tQQSQLViewConditions.Count > 0)
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var sttId = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (sttId != null)
                    {
                        obj.StatusId = sttId.StatusId;
                    }
                }
                else
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var sttId = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (sttId != null)
                    {
                        obj.StatusId = sttId.StatusId;
                    }
                }

                // Keys are the condition entities themselves and values their ids before saving.
                // After the save each key holds its new id, which pairs old and new ids.
                var conditionOriginalIds = obj.tQQSQLViewConditions.ToDictionary(c => c, c => c.SQLViewConditionId);
                context.tQQSQLViews.Add(obj);
                // The first save creates the view graph, so new ids exist before any relation is
                // remapped.
                context.SaveChanges();

                if (originalFunctionRelations.Any())
                {
                    int newViewId = obj.SQLViewId;
                    
                    // Ghi log số lượng function relation cần clone
                    Utility.LogInformation($"CloneView: Starting to clone {originalFunctionRelations.Count} function relations for new ViewId: {newViewId} (original ViewId: {model.SQLViewId})");
                    
                    var viewConditionMapping = new Dictionary<int, int>();
                    var viewColumnMapping = new Dictionary<int, int>();
                    
                    foreach (var conditionOriginalId in conditionOriginalIds)
                    {
                        // For example, a condition read with id 7 and inserted as 42 adds the
                        // entry 7 to 42.
                        viewConditionMapping[conditionOriginalId.Value] = conditionOriginalId.Key.SQLViewConditionId;
                    }

                    // Original columns are re-read by the old view id because obj's columns now
                    // carry new ids. The index limits the loop to the shorter list, while matching
                    // is by value.
                    var originalColumns = context.tQQSQLViewColumns.Where(c => c.SQLViewId == model.SQLViewId).OrderBy(c => c.SQLViewColumnId).ToList();
                    var newColumns = obj.tQQSQLViewColumns.OrderBy(c => c.SQLViewColumnId).ToList();
                    for (int i = 0; i < originalColumns.Count && i < newColumns.Count; i++)
                    {
                        // A column with a function matches on NewColumnName and any other on
                        // ExcelColumn. The first equal cloned column wins, and an original id of 0
                        // is never recorded.
                        if (originalColumns[i].HasFunction)
                        {
                            var newCol = newColumns.FirstOrDefault(n => n.NewColumnName == originalColumns[i].NewColumnName);
                            if (originalColumns[i].SQLViewColumnId != 0 && newCol != null)
                            {
                                viewColumnMapping[originalColumns[i].SQLViewColumnId] = newCol.SQLViewColumnId;
                            }
                        }
                        else
                        {
                            var newCol = newColumns.FirstOrDefault(n => n.ExcelColumn == originalColumns[i].ExcelColumn);
                            if (originalColumns[i].SQLViewColumnId != 0 && newCol != null)
                            {
                                viewColumnMapping[originalColumns[i].SQLViewColumnId] = newCol.SQLViewColumnId;
                            }
                        }
                    }

                    foreach (var originalRelation in originalFunctionRelations)
                    {
                        Utility.LogInformation($"CloneView: Processing function relation - FunctionId: {originalRelation.FunctionId}, OriginalViewConditionId: {originalRelation.SQLViewConditionId}, OriginalViewColumnId: {originalRelation.SQLViewColumnId}");

                        var newArgsNode = new SQLViewFunctionArgNode();
                        int? newViewConditionId = null;
                        if (originalRelation.SQLViewConditionId.HasValue)
                        {
                            // A condition or column id without a mapping entry leaves the cloned
                            // relation's id null.
                            if (viewConditionMapping.TryGetValue(originalRelation.SQLViewConditionId.Value, out int mappedConditionId))
                            {
                                newViewConditionId = mappedConditionId;
                            }
                            Utility.LogInformation($"CloneView: Condition mapping - OriginalConditionId: {originalRelation.SQLViewConditionId}, NewConditionId: {newViewConditionId}");
                        }
                        
                        int? newViewColumnId = null;
                        if (originalRelation.SQLViewColumnId.HasValue)
                        {
                            if (viewColumnMapping.TryGetValue(originalRelation.SQLViewColumnId.Value, out int mappedColumnId))
                            {
                                newViewColumnId = mappedColumnId;
                            }
                            Utility.LogInformation($"CloneView: Column mapping - OriginalColumnId: {originalRelation.SQLViewColumnId}, NewColumnId: {newViewColumnId}");
                        }

                        if (!string.IsNullOrEmpty(originalRelation.ArgsJson))
                        {
                            // ArgsJson is rebuilt so that its table ids point at the clone's
                            // tables. Name and SyntaxTemplate are copied only when Args is
                            // present; otherwise the constructed node is serialized.
                            var originalArgsNode = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(originalRelation.ArgsJson);
                            if (originalArgsNode.Args != null)
                            {
                                newArgsNode.Name = originalArgsNode.Name;
                                newArgsNode.SyntaxTemplate = originalArgsNode.SyntaxTemplate;
                                foreach (var arg in originalArgsNode.Args)
                                {
                                    // An arg bound to a table column has both ids non-zero. It is
                                    // dropped when its table is not found in the source view.
                                    if (arg.SQLViewTableId != 0 && arg.TableColumnID != 0)
                                    {
                                        var table = context.tQQSQLViewTables.FirstOrDefault(vt => vt.SQLViewId == model.SQLViewId && arg.SQLViewTableId == vt.SQLViewTableId);
                                        if (table != null)
                                        {
                                            var originalTableAlias = table.TableAlias;
                                            // The alias links the two views' tables, because the
                                            // cloned tables were inserted from the same entities
                                            // with unchanged aliases.
                                            var newTable = context.tQQSQLViewTables.FirstOrDefault(vt => vt.SQLViewId == newViewId && originalTableAlias == vt.TableAlias);
                                            newArgsNode.Args.Add(new ParameterViewInfoFunction
                                            {
                                                SQLViewTableId = newTable.SQLViewTableId,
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
                                        // An unbound arg keeps only parameter and constant fields.
                                        // Its table and column fields take their defaults.
                                        newArgsNode.Args.Add(new ParameterViewInfoFunction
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

                        // Each cloned relation points at the new view and records the cloning
                        // user's name and the local time.
                        var newFunctionRelation = new tQQSQLFunctionRelation
                        {
                            FunctionId = originalRelation.FunctionId,
                            SQLViewId = newViewId,
                            SQLViewConditionId = newViewConditionId,
                            SQLViewColumnId = newViewColumnId,
                            RelationType = originalRelation.RelationType,
                            ArgsJson = Newtonsoft.Json.JsonConvert.SerializeObject(newArgsNode),
                            OrderIndex = 1,
                            CreatedDate = DateTime.Now,
                            CreatedBy = associatedUser.UserName
                        };

                        Utility.LogInformation($"CloneView: Creating cloned function relation - FunctionId: {newFunctionRelation.FunctionId}, NewViewId: {newViewId}, NewConditionId: {newViewConditionId}, NewColumnId: {newViewColumnId}");

                        context.tQQSQLFunctionRelations.Add(newFunctionRelation);
                    }

                    // All cloned relations are inserted in this single second save.
                    context.SaveChanges();

                    Utility.LogInformation($"CloneView: Successfully saved {originalFunctionRelations.Count} function relations for new ViewId: {newViewId}");
                }
                else
                {
                    Utility.LogInformation($"CloneView: No function relations found for original ViewId: {model.SQLViewId}");
                }

                // obj.SQLViewId holds the id assigned to the clone by the first save.
                var response = new CloneCreatedViewViewModel
                {
                    SQLViewId = obj.SQLViewId
                };
                return response;
            }
        }
    }
}
