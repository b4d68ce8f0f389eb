/*
 * Tests, clones and voids saved SQL views through the MySQL entity context. Each method opens its
 * own context and confirms the user exists with LockoutEnabled false. It then runs the
 * database-assignment check and loads an active database row whose Database value must equal the
 * view's SQLCatalog. Testing sends the view's SQLName and the caller's parameters to a stored
 * procedure, then reads a set of rows followed by a total count. Cloning inserts a detached copy
 * of the view graph, then uses the ids from that save to remap and insert the function relations
 * in a second SaveChanges. Voiding sets the Void status only for views whose status id is at or
 * above InProcess's.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMySQL : ManageViewRepositoryBase
    {
        #region User or Role methods (MySQL)
        /// <summary>
        /// Runs pQQTestView for the view whose SQLViewId equals model.Id within the checked catalog
        /// and returns the view name, the rows and a total count. The token goes to both the
        /// execute call and the row reader, and formatDateTime is passed unchanged to
        /// ResultHelper.Read.
        /// </summary>
        private async Task<ViewResultViewModel> GetTestViewResultMySQL(TestViewBindingModel model, string userId, CancellationToken cancellationToken, string formatDateTime = null)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                // A user whose LockoutEnabled is true gets the same error as an unknown id, and
                // nothing else is queried after it.
                var checkUser = context.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (checkUser == null)
                    throw new Exception("User Id is not found or inactive.");

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                // Only an active database row qualifies, and its Database name then scopes the
                // view lookup below.
                var checkDB = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (checkDB == null)
                    throw new Exception("Database Id is not found or inactive.");

                // Both the view id and the catalog must match, so an id that belongs to another
                // database's catalog is reported as "View is not found."
                var obj = context.tqqsqlviews
                    .Include("tQQSQLViewColumns")
                    .Include("tQQSQLViewConditions")
                    .Include("tQQSQLViewJoinColumns")
                    .Include("tQQSQLViewTables")
                    .Where(s => s.SQLViewId == model.Id && s.SQLCatalog == checkDB.Database).FirstOrDefault();
                if (obj == null)
                    throw new Exception(string.Format("{0} is not found.", "View"));

                // The raw ADO.NET command runs on the context's own connection, so it is disposed
                // inside the context's using block.
                using (var cmd = context.Database.Connection.CreateCommand())
                {
                    var result = new ViewResultViewModel();
                    result.ViewName = obj.ViewName;

                    // The connection must be open before ExecuteReaderAsync, because this command
                    // runs outside EF's query pipeline.
                    context.Database.Connection.Open();

                    cmd.CommandText = "pQQTestView";
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // A timeout of zero means no limit, so a slow view test runs until it finishes
                    // or the token cancels it.
                    cmd.CommandTimeout = 0;

                    // @SQLName comes from the stored view record, not from the request, so the
                    // caller cannot point the procedure at a different object name.
                    var p = cmd.CreateParameter();
                    p.ParameterName = "@SQLName";
                    p.Value = obj.SQLName;
                    cmd.Parameters.Add(p);

                    foreach (var pa in model.PELRIMEXParameters)
                    {
                        // The name must equal "TotalRows" exactly, case included, to be skipped.
                        // For example, request parameters RowIndex, RowSize and TotalRows produce
                        // only @RowIndex and @RowSize after @SQLName.
                        if (pa.ParameterName.Equals("TotalRows"))
                            continue;

                        var param = cmd.CreateParameter();
                        // Each request name gets an @ prefix and must match a procedure parameter.
                        // Values are passed as given, so their type is left to the provider.
                        param.ParameterName = "@" + pa.ParameterName;
                        param.Value = pa.Value;
                        cmd.Parameters.Add(param);
                    }

                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        // The first result set holds the data rows. ToList reads them all before
                        // NextResult moves the reader on, which matters if Read yields rows
                        // lazily.
                        result.Data = ResultHelper.Read(reader, cancellationToken, formatDateTime).ToList();
                        // Advances to the second result set, which must hold the count that
                        // ReadTotalItems returns as TotalItems.
                        reader.NextResult();
                        result.TotalItems = ResultHelper.ReadTotalItems(reader);
                        return result;
                    }
                }
            }
        }
        /// <summary>
        /// Copies the view given by model.SQLViewId in the checked catalog into a new view with
        /// derived names and a recalculated status. It then copies the view's function relations,
        /// remapping their condition, column and table ids to the clone's, and returns the new view
        /// id.
        /// </summary>
        private CloneCreatedViewViewModel CloneViewMySQL(CloneCreatedViewBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                var checkUser = context.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (checkUser == null)
                    throw new Exception("User Id is not found or inactive.");

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var checkDB = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (checkDB == null)
                    throw new Exception("Database Id is not found or inactive.");

                // AsNoTracking yields a detached graph, so the Add below marks the view and its
                // loaded columns, conditions, join columns and tables as new rows. After
                // SaveChanges these same entities carry the ids of the inserted rows.
                var obj = context.tqqsqlviews
                    .AsNoTracking()
                    .Include("tQQSQLViewColumns")
                    .Include("tQQSQLViewConditions")
                    .Include("tQQSQLViewJoinColumns")
                    .Include("tQQSQLViewTables")
                    .Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == checkDB.Database).FirstOrDefault();

                if (obj == null)
                    throw new Exception(string.Format("{0} is not found.", "View"));

                // Get function relations before modifying the object
                var _functionRelations = context.tqqsqlfunctionrelations
                    .Where(fr => fr.SQLViewId == model.SQLViewId)
                    .ToList();

                // The new display name is built from the old name and SQLName, and the new SQLName
                // from that new display name and the catalog. These two lines therefore have to
                // run in this order.
                obj.ViewName = GetCloneViewName(obj.ViewName, obj.SQLName);
                obj.SQLName = GetTechnicalName(obj.ViewName, obj.SQLCatalog);

                // The clone counts as AllSaved only when it has at least one table, one column and
                // one condition; otherwise it is InProcess. If no status row matches the
                // description, the copied StatusId is kept.
                if (obj.tqqsqlviewtables.Count > 0 && obj.tqqsqlviewcolumns.Count > 0 && obj.tqqsqlviewconditions.Count > 0)
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var sqlStatus = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sqlStatus != null) obj.StatusId = sqlStatus.StatusId;
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var sqlStatus = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sqlStatus != null) obj.StatusId = sqlStatus.StatusId;
                }

                // Stores each condition's original id, keyed by the condition entity itself. After
                // the save the same entity object holds its new id, so each key pairs an old id
                // with a new one.
                var conditionOriginalIds = obj.tqqsqlviewconditions.ToDictionary(c => c, c => c.SQLViewConditionId);
                context.tqqsqlviews.Add(obj);
                // This first save inserts the whole view graph, so the new view, condition, column
                // and table ids exist before the relations are remapped.
                context.SaveChanges();

                // Clone function relations if any exist
                if (_functionRelations.Any())
                {
                    var newViewId = obj.SQLViewId;
                    Utility.LogInformation($"CloneView: Starting to clone {_functionRelations.Count} function relations for new ViewId: {newViewId} (original ViewId: {model.SQLViewId})");

                    // Create mapping dictionaries to map old IDs to new IDs
                    var conditionIdMapping = new Dictionary<int, int>();
                    var columnIdMapping = new Dictionary<int, int>();
                    
                    // Get original and new conditions and columns for mapping
                    // Map each cloned condition from the id it was read with
                    foreach (var conditionOriginalId in conditionOriginalIds)
                    {
                        // For example, a condition read with id 7 and inserted as 42 adds the
                        // entry 7 to 42.
                        conditionIdMapping[conditionOriginalId.Value] = conditionOriginalId.Key.SQLViewConditionId;
                    }
                    
                    // The original columns are re-read from the database by the old view id,
                    // because obj's columns now carry the new ids. Both lists are sorted by id,
                    // and the loop only visits as many originals as the shorter list holds.
                    var originalColumns = context.tqqsqlviewcolumns
                        .Where(c => c.SQLViewId == model.SQLViewId)
                        .OrderBy(c => c.SQLViewColumnId)
                        .ToList();
                    
                    var newColumns = obj.tqqsqlviewcolumns
                        .OrderBy(c => c.SQLViewColumnId)
                        .ToList();
                    
                    // Map columns by ExcelColumn or NewColumnName (more reliable than index)
                    for (int i = 0; i < originalColumns.Count && i < newColumns.Count; i++)
                    {
                        // Try to match by ExcelColumn or NewColumnName for better accuracy
                        if (originalColumns[i].HasFunction)
                        {
                            // A column with a function is matched on NewColumnName, and any other
                            // column on ExcelColumn. The first cloned column with an equal value
                            // wins, so duplicate names all map to that one column.
                            var matchedColumn = newColumns.FirstOrDefault(n => n.NewColumnName == originalColumns[i].NewColumnName);
                            // An original id of 0 is never recorded, so relations pointing at it
                            // end up with a null column id.
                            if (originalColumns[i].SQLViewColumnId != 0 && matchedColumn != null)
                            {
                                columnIdMapping[originalColumns[i].SQLViewColumnId] = matchedColumn.SQLViewColumnId;
                            }
                        }
                        else
                        {
                            // For example, original column 10 with ExcelColumn "B" and cloned
                            // column 55 with "B" add the entry 10 to 55.
                            var matchedColumn = newColumns.FirstOrDefault(n => n.ExcelColumn == originalColumns[i].ExcelColumn);
                            if (originalColumns[i].SQLViewColumnId != 0 && matchedColumn != null)
                            {
                                columnIdMapping[originalColumns[i].SQLViewColumnId] = matchedColumn.SQLViewColumnId;
                            }
                        }
                    }

                    foreach (var functionRelation in _functionRelations)
                    {
                        Utility.LogInformation($"CloneView: Processing function relation - FunctionId: {functionRelation.FunctionId}, OriginalViewConditionId: {functionRelation.SQLViewConditionId}, OriginalViewColumnId: {functionRelation.SQLViewColumnId}");
                        
                        // Node that receives the updated ArgsJson
                        var argsNode = new SQLViewFunctionArgNode();
                        
                        // Map SQLViewConditionId and SQLViewColumnId to new IDs
                        int? newViewConditionId = null;
                        // A condition id with no entry in the mapping leaves newViewConditionId
                        // null, and the log line then shows an empty new id.
                        if (functionRelation.SQLViewConditionId.HasValue)
                        {
                            if (conditionIdMapping.TryGetValue(functionRelation.SQLViewConditionId.Value, out var mappedConditionId))
                            {
                                newViewConditionId = mappedConditionId;
                            }
                            Utility.LogInformation($"CloneView: Condition mapping - OriginalConditionId: {functionRelation.SQLViewConditionId}, NewConditionId: {newViewConditionId}");
                        }
                        
                        int? newViewColumnId = null;
                        if (functionRelation.SQLViewColumnId.HasValue)
                        {
                            // Column ids follow the same rule: an unmapped id becomes null on the
                            // cloned relation.
                            if (columnIdMapping.TryGetValue(functionRelation.SQLViewColumnId.Value, out var mappedColumnId))
                            {
                                newViewColumnId = mappedColumnId;
                            }
                            Utility.LogInformation($"CloneView: Column mapping - OriginalColumnId: {functionRelation.SQLViewColumnId}, NewColumnId: {newViewColumnId}");
                        }
                        
                        // Map SQLViewTableId in ArgsJson Args if they exist
                        if (!string.IsNullOrEmpty(functionRelation.ArgsJson))
                        {
                            // ArgsJson is rebuilt rather than copied, so that table ids inside it
                            // point at the clone's tables.
                            var originalArgsNode = JsonConvert.DeserializeObject<SQLViewFunctionArgNode>(functionRelation.ArgsJson);
                            // Name and SyntaxTemplate are carried over only when Args is present.
                            // Otherwise the serialized node is the freshly constructed one, which
                            // also happens when ArgsJson is null or empty.
                            if (originalArgsNode.Args != null)
                            {
                                argsNode.Name = originalArgsNode.Name;
                                argsNode.SyntaxTemplate = originalArgsNode.SyntaxTemplate;
                                
                                foreach (var arg in originalArgsNode.Args)
                                {
                                    // An arg bound to a table column has both ids non-zero. Its
                                    // table id is translated through the table alias, and the arg
                                    // is left out when its table is not found in the source view.
                                    if (arg.SQLViewTableId != 0 && arg.TableColumnID != 0)
                                    {
                                        // Find matching SQLViewTable by SQLViewTableId in original view
                                        var oldTable = context.tqqsqlviewtables
                                            .Where(vt => vt.SQLViewId == model.SQLViewId && arg.SQLViewTableId == vt.SQLViewTableId)
                                            .FirstOrDefault();
                                        if (oldTable != null)
                                        {
                                            // The alias links the two views' tables, because the
                                            // cloned tables were inserted from the same entities
                                            // with new ids but unchanged aliases.
                                            var originalTableAlias = oldTable.TableAlias;
                                            // Find matching SQLViewTable by TableAlias in new view
                                            var newTable = context.tqqsqlviewtables
                                                .Where(vt => vt.SQLViewId == newViewId && originalTableAlias == vt.TableAlias)
                                                .FirstOrDefault();
                                    
                                            argsNode.Args.Add(new ParameterViewInfoFunction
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
                                        // An arg without a table binding keeps only its parameter
                                        // and constant fields. SQLViewTableId, TableColumnID,
                                        // ColumnName and TableAlias take their default values.
                                        argsNode.Args.Add(new ParameterViewInfoFunction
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

                        // Create new function relation with updated SQLViewId, SQLViewConditionId, and SQLViewColumnId
                        var newFunctionRelation = new tqqsqlfunctionrelation
                        {
                            FunctionId = functionRelation.FunctionId,
                            SQLViewId = newViewId,
                            SQLViewConditionId = newViewConditionId,
                            SQLViewColumnId = newViewColumnId,
                            RelationType = functionRelation.RelationType,
                            ArgsJson = JsonConvert.SerializeObject(argsNode),
                            OrderIndex = 1,
                            CreatedDate = DateTime.Now,
                            CreatedBy = checkUser.UserName
                        };

                        Utility.LogInformation($"CloneView: Creating cloned function relation - FunctionId: {newFunctionRelation.FunctionId}, NewViewId: {newViewId}, NewConditionId: {newViewConditionId}, NewColumnId: {newViewColumnId}");
                        
                        context.tqqsqlfunctionrelations.Add(newFunctionRelation);
                    }

                    // All cloned relations are inserted in this one second save, after the view
                    // graph from the first save already exists.
                    context.SaveChanges();
                    Utility.LogInformation($"CloneView: Successfully saved {_functionRelations.Count} function relations for new ViewId: {newViewId}");
                }
                else
                {
                    Utility.LogInformation($"CloneView: No function relations found for original ViewId: {model.SQLViewId}");
                }

                // obj.SQLViewId is the id written back by the first save, not the source id.
                return new CloneCreatedViewViewModel { SQLViewId = obj.SQLViewId };
            }
        }
        /// <summary>
        /// Moves a view in the checked catalog to Void status and stamps ChangedBy and
        /// DateLastChanged. It returns IsSuccess false without saving when the view's status id is
        /// below InProcess's.
        /// </summary>
        private BooleanViewModel VoidViewMySQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = _mySQLEQQDbContext.Create())
            {
                var checkUser = context.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (checkUser == null)
                    throw new Exception("User Id is not found or inactive.");

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var checkDB = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (checkDB == null)
                    throw new Exception("Database Id is not found or inactive.");

                var obj = context.tqqsqlviews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == checkDB.Database);
                if (obj == null)
                    throw new Exception(string.Format("{0} is not found.", "View"));

                // This view is loaded with tracking, unlike in cloning, so the edits below update
                // the existing row.
                var vwDetail = obj.FirstOrDefault();
                if (vwDetail == null)
                    throw new Exception(string.Format("{0} is not found.", "View"));

                var result = new BooleanViewModel(false);

                //verify the status
                var sttStrProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                var sttProcess = context.tqqstatus.Where(a => a.StatusDescription == sttStrProcess).FirstOrDefault();
                // If no InProcess status row exists, the status check is skipped and only the
                // change stamps are saved.
                if (sttProcess != null)
                {
                    // This treats a higher status id as a later status. For example, with
                    // InProcess at id 2, a view at 1 is refused and a view at 3 becomes Void. If
                    // the Void row is missing, the status stays as it was and the stamps are still
                    // saved.
                    if (vwDetail.StatusId >= sttProcess.StatusId)
                    {
                        var sttStr = Utility.GetEnumDescription(Constants.Status.Void);
                        var statusVoid = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (statusVoid != null) vwDetail.StatusId = statusVoid.StatusId;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }
                }

                vwDetail.ChangedBy = checkUser.UserName;
                vwDetail.DateLastChanged = DateTime.Now;
                context.tqqsqlviews.Attach(vwDetail);
                // Marking the entry Modified flags every property, so the whole row is written.
                // Success means SaveChanges reported at least one affected entry.
                context.Entry(vwDetail).State = System.Data.Entity.EntityState.Modified;

                result.IsSuccess = context.SaveChanges() > 0;
                return result;
            }
        }
        #endregion User or Role methods
    }
}
