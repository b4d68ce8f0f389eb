/*
 * Updates a saved SQL view definition in a SQL Server metadata store and returns a rebuilt
 * description of its tables, joins, selected columns and conditions. The single private method
 * does everything in one context. It checks the user and database, marks the view row modified,
 * upserts its tables, deletes child rows that are no longer kept, and saves. It then recreates
 * join columns from aliases and names, and saves again. Finally it reloads the view and fills each
 * list with names through lookups and the stored procedures pQQSearchingFKRelationShip and
 * pQQGetColumnsOfTable.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.IRepository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Data.Entity;
using System.Data.SqlClient;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        // private
        #region Update_MSSQL
        private UpdateViewTablesListViewModel UpdateTableListMSSQL(UpdateCreatedViewBindingModel model, string userId)
        {
            // Every read, write and stored procedure call below goes through this one context, so
            // the entities attached or added in the first phase stay tracked until the first
            // SaveChanges commits them together.
            using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
            {
                // Only a user whose LockoutEnabled flag is false passes this gate; any other id
                // throws a plain Exception before any entity is changed.
                var user = context.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();

                if (user == null)
                    throw new Exception("User Id is not found or inactive.");

                // The target database must exist and be flagged active, or the update stops here
                // with an exception.
                tQQDatabase database = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (database == null)
                    throw new Exception("Database Id is not found or inactive.");

                // The view entity is built from the binding model rather than loaded. Because it
                // is attached and marked Modified below, every mapped column is written exactly as
                // mapped, not just the fields that changed.
                var updatedObj = Mapper.Map<tQQSQLView>(model);

                var view = context.tQQSQLViews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (view == null)
                    throw new Exception(string.Format("{0} is not found.", "View"));

                // The status depends on the request. AllSaved needs at least one controlling table
                // and one selected column; for example, two tables with zero columns gives
                // InProcess. If no status row has the matching description, StatusId keeps its
                // mapped value.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var stt = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stt != null)
                        updatedObj.StatusId = stt.StatusId;
                }
                else
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var stt = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stt != null)
                        updatedObj.StatusId = stt.StatusId;
                }

                // The audit fields are stamped on the server after mapping, so any values the
                // client sent for them are overwritten.
                updatedObj.ChangedBy = user.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                // Attaching and then setting the state to Modified makes SaveChanges issue an
                // UPDATE for this key without loading the existing row first.
                context.tQQSQLViews.Attach(updatedObj);
                context.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                // Collects the ids of existing view tables that this request keeps. It serves as
                // the keep list for the deletions below and as the filter for the columns and
                // conditions returned at the end.
                List<int> listUpdatedIDs = new List<int>();

                // This second lookup of the same user has no lockout filter. Its UserName stamps
                // CreatedBy and ChangedBy on every child row written below.
                var currentUser = context.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                // An SQLViewTableId of 0 marks a new controlling table. It is inserted only if a
                // source table with the same TableName exists, and silently skipped otherwise. New
                // controlling tables always get OrderIndex 1.
                foreach (ViewTableListBindingModel item in model.ViewControllingTableList)
                {
                    var table = Mapper.Map<tQQSQLViewTable>(item);
                    if (table.SQLViewTableId == 0)
                    {
                        var sourceTable = context.tQQTables.Where(s => s.TableName == item.TableName).FirstOrDefault();
                        if (sourceTable != null)
                        {
                            table.TableId = sourceTable.TableId;

                            table.DateLastChanged = DateTime.Now;
                            table.DateCreated = DateTime.Now;
                            table.CreatedBy = currentUser.UserName;
                            table.ChangedBy = currentUser.UserName;
                            table.OrderIndex = 1;
                            context.tQQSQLViewTables.Add(table);
                        }
                    }
                    else
                    {
                        // An existing table keeps its id, is recorded in the keep list, and is
                        // attached as Modified so that all its mapped fields are updated.
                        table.DateLastChanged = DateTime.Now;
                        table.ChangedBy = currentUser.UserName;
                        listUpdatedIDs.Add(table.SQLViewTableId);
                        context.tQQSQLViewTables.Attach(table);
                        context.Entry(table).State = System.Data.Entity.EntityState.Modified;
                    }
                }

                // Dependent tables follow the same insert-or-update rule as controlling ones,
                // except that no OrderIndex is set, so new rows keep whatever value mapping
                // produced.
                foreach (ViewTableListBindingModel item in model.ViewDependentTableList)
                {
                    var table = Mapper.Map<tQQSQLViewTable>(item);
                    if (table.SQLViewTableId == 0)
                    {
                        var sourceTable = context.tQQTables.Where(s => s.TableName == item.TableName).FirstOrDefault();
                        if (sourceTable != null)
                        {
                            table.TableId = sourceTable.TableId;

                            table.DateLastChanged = DateTime.Now;
                            table.DateCreated = DateTime.Now;
                            table.CreatedBy = currentUser.UserName;
                            table.ChangedBy = currentUser.UserName;
                            context.tQQSQLViewTables.Add(table);
                        }
                    }
                    else
                    {
                        table.DateLastChanged = DateTime.Now;
                        table.ChangedBy = currentUser.UserName;
                        listUpdatedIDs.Add(table.SQLViewTableId);
                        context.tQQSQLViewTables.Attach(table);
                        context.Entry(table).State = System.Data.Entity.EntityState.Modified;
                    }
                }

                // All join columns of the view are deleted, whatever the keep list says, because
                // they are recreated from the dependent tables after the save.
                var viewJoinCol = context.tQQSQLViewJoinColumns.Where(s => s.SQLViewId == model.SQLViewId).ToList();
                context.tQQSQLViewJoinColumns.RemoveRange(viewJoinCol);

                // Removes selected columns tied to a view table outside the keep list. Rows with a
                // null SQLViewTableId fail the HasValue test, so they survive.
                var viewColumn = context.tQQSQLViewColumns.Where(s => s.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(s.SQLViewTableId.Value) && s.SQLViewTableId.HasValue).ToList();
                context.tQQSQLViewColumns.RemoveRange(viewColumn);

                // Conditions are pruned by the same rule as selected columns: tied to a dropped
                // table means deleted, and a null table id means kept.
                var viewCondition = context.tQQSQLViewConditions.Where(s => s.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(s.SQLViewTableId.Value) && s.SQLViewTableId.HasValue).ToList();
                context.tQQSQLViewConditions.RemoveRange(viewCondition);

                // Deletes every stored view table of this view that is not in the keep list, which
                // covers tables the client removed. Tables added above are not in the database
                // yet, so this query cannot see them.
                var viewTable = context.tQQSQLViewTables.Where(s => s.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(s.SQLViewTableId)).ToList();
                context.tQQSQLViewTables.RemoveRange(viewTable);

                // This single save commits the view update, the table inserts, updates and
                // deletions, and the pruning together. New view tables receive their generated ids
                // here, and the alias lookups that follow depend on those ids.
                context.SaveChanges();

                // Each dependent table's join columns are inserted as new rows, with the id forced
                // to 0. Their left and right sides are resolved from alias plus column name to
                // view table id and column id. When an alias or column name is not found, that id
                // keeps its mapped value.
                if (model.ViewDependentTableList.Count > 0)
                {
                    foreach (ViewTableListBindingModel dependentTable in model.ViewDependentTableList)
                    {
                        foreach (ViewJoinColumnBindingModel joinCol in dependentTable.JoinColumn)
                        {
                            var joinColumn = Mapper.Map<tQQSQLViewJoinColumn>(joinCol);
                            joinColumn.SQLViewJoinColumnId = 0;

                            joinColumn.DateLastChanged = DateTime.Now;
                            joinColumn.DateCreated = DateTime.Now;
                            joinColumn.CreatedBy = currentUser.UserName;
                            joinColumn.ChangedBy = currentUser.UserName;

                            // The lookup matches on alias within the view. If two tables of the
                            // view share an alias, whichever row the database returns first is
                            // used.
                            var leftTable = context.tQQSQLViewTables.Where(a => a.TableAlias == joinCol.LeftTableAlias && a.SQLViewId == joinCol.SQLViewId).FirstOrDefault();
                            if (leftTable != null)
                            {
                                joinColumn.LeftViewTableId = leftTable.SQLViewTableId;

                                var leftColumn = context.tQQTableColumns.Where(a => a.TableId == leftTable.TableId && a.ColumnName == joinCol.LeftColumnName).FirstOrDefault();
                                if (leftColumn != null)
                                {
                                    joinColumn.LeftTableColumnId = leftColumn.TableColumnId;
                                }
                            }

                            var rightTable = context.tQQSQLViewTables.Where(a => a.TableAlias == joinCol.RightTableAlias && a.SQLViewId == joinCol.SQLViewId).FirstOrDefault();
                            if (rightTable != null)
                            {
                                joinColumn.RightViewTableId = rightTable.SQLViewTableId;

                                var rightColumn = context.tQQTableColumns.Where(a => a.TableId == rightTable.TableId && a.ColumnName == joinCol.RightColumnName).FirstOrDefault();
                                if (rightColumn != null)
                                {
                                    joinColumn.RightTableColumnId = rightColumn.TableColumnId;
                                }
                            }

                            context.tQQSQLViewJoinColumns.Add(joinColumn);
                        }
                    }
                    // This second save runs only when dependent tables were sent, and it commits
                    // just the new join columns.
                    context.SaveChanges();
                }

                #region Get Result
                UpdateViewTablesListViewModel updateViewViewModel = new UpdateViewTablesListViewModel();
                // Reloads the view with its four child collections eagerly included, so the result
                // reflects what was saved rather than the request.
                var savedView = context.tQQSQLViews
                    .Include("tQQSQLViewColumns")
                    .Include("tQQSQLViewConditions")
                    .Include("tQQSQLViewJoinColumns")
                    .Include("tQQSQLViewTables").Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();
                if (savedView == null)
                    throw new Exception(string.Format("{0} is not found.", "View"));

                GetCreatedViewDetailViewModel obj = Mapper.Map<GetCreatedViewDetailViewModel>(savedView);
                // Tables are split on IsControllingTable. Dependent tables are ordered by
                // DateLastChanged, and this order decides which earlier tables each one is matched
                // against in the relationship search below.
                var tablesControl = savedView.tQQSQLViewTables.Where(s => s.IsControllingTable == true).AsEnumerable();
                obj.ViewControllingTableList = tablesControl.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();
                var tablesDependent = savedView.tQQSQLViewTables.Where(s => s.IsControllingTable == false).OrderBy(a => a.DateLastChanged).AsEnumerable();
                obj.ViewDependentTableList = tablesDependent.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                // These lists gather the tables already placed in the view, with each name wrapped
                // as an N'...' literal. For example, controlling table Orders with alias o gives
                // "N'Orders'" and "o". The first dependent table is searched against those; it is
                // then appended, so the second dependent table is searched against both.
                List<string> TablesToFilter = new List<string>();
                List<string> AliasToFilter = new List<string>();
                // This database lookup has no IsActive filter. If it returns null, the
                // relationship search and the column listing are skipped, so OnClauses stay unset
                // and the column lists stay empty.
                tQQDatabase db = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();

                for (int i = 0; i < obj.ViewControllingTableList.Count; i++)
                {
                    int tableId = obj.ViewControllingTableList[i].TableId;
                    var tbName = context.tQQTables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tbName != null)
                    {
                        obj.ViewControllingTableList[i].TableName = tbName.TableName;
                        TablesToFilter.Add("N'" + obj.ViewControllingTableList[i].TableName + "'");
                        AliasToFilter.Add(obj.ViewControllingTableList[i].TableAlias);
                    }
                }

                for (int i = 0; i < obj.ViewDependentTableList.Count; i++)
                {
                    int tableId = obj.ViewDependentTableList[i].TableId;
                    var tbName = context.tQQTables.Where(s => s.TableId == tableId).FirstOrDefault();

                    if (tbName != null)
                    {
                        obj.ViewDependentTableList[i].TableName = tbName.TableName;

                        string targetTable = "N'" + obj.ViewDependentTableList[i].TableName + "'";
                        string targetAlias = obj.ViewDependentTableList[i].TableAlias;

                        if (db != null)
                        {
                            // For each dependent table, the procedure receives the database, the
                            // target table and alias, and the comma-joined earlier tables and
                            // aliases. It returns candidate ON clauses that link the target to
                            // them.
                            string sql = "pQQSearchingFKRelationShip @Database, @targetTable, @targetAlias, @relatingTables, @relatingAliases";

                            SqlParameter[] parameters = new SqlParameter[]
                            {
                                 new SqlParameter { ParameterName = "@Database", Value = db.Database, Direction = System.Data.ParameterDirection.Input},
                                 new SqlParameter { ParameterName = "@targetTable", Value = targetTable, Direction = System.Data.ParameterDirection.Input},
                                 new SqlParameter { ParameterName = "@targetAlias", Value = targetAlias, Direction = System.Data.ParameterDirection.Input},
                                 new SqlParameter { ParameterName = "@relatingTables", Value = string.Join(",", TablesToFilter), Direction = System.Data.ParameterDirection.Input},
                                 new SqlParameter { ParameterName = "@relatingAliases", Value = string.Join(",", AliasToFilter), Direction = System.Data.ParameterDirection.Input}
                            };
                            var listOnClauses = context.Database.SqlQuery<GetOnClauseRelationshipViewModel>(sql, parameters).ToList();
                            obj.ViewDependentTableList[i].OnClauses = listOnClauses;
                        }
                    }

                    // The table is appended only after its own search, so each search sees only
                    // the tables that come before it in the list.
                    TablesToFilter.Add("N'" + obj.ViewDependentTableList[i].TableName + "'");
                    AliasToFilter.Add(obj.ViewDependentTableList[i].TableAlias);

                    // Each saved join column carries only ids. They are resolved to aliases, table
                    // names, column names and the join type description. Any id with no matching
                    // row leaves that field as mapping set it.
                    for (int j = 0; j < obj.ViewDependentTableList[i].JoinColumn.Count; j++)
                    {
                        int leftTableId = obj.ViewDependentTableList[i].JoinColumn[j].LeftViewTableId;
                        var leftTable = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == leftTableId).FirstOrDefault();
                        if (leftTable != null)
                        {
                            obj.ViewDependentTableList[i].JoinColumn[j].LeftTableAlias = leftTable.TableAlias;
                            obj.ViewDependentTableList[i].JoinColumn[j].LeftTableName = leftTable.tQQTable.TableName;
                        }
                        int rightTableId = obj.ViewDependentTableList[i].JoinColumn[j].RightViewTableId;
                        var rightTable = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == rightTableId).FirstOrDefault();
                        if (rightTable != null)
                        {
                            obj.ViewDependentTableList[i].JoinColumn[j].RightTableAlias = rightTable.TableAlias;
                            obj.ViewDependentTableList[i].JoinColumn[j].RightTableName = rightTable.tQQTable.TableName;
                        }

                        int leftColumnId = obj.ViewDependentTableList[i].JoinColumn[j].LeftTableColumnId;
                        var leftColumn = context.tQQTableColumns.Where(s => s.TableColumnId == leftColumnId).FirstOrDefault();
                        if (leftColumn != null)
                        {
                            obj.ViewDependentTableList[i].JoinColumn[j].LeftColumnName = leftColumn.ColumnName;
                        }
                        int rightColumnId = obj.ViewDependentTableList[i].JoinColumn[j].RightTableColumnId;
                        var rightColumn = context.tQQTableColumns.Where(s => s.TableColumnId == rightColumnId).FirstOrDefault();
                        if (rightColumn != null)
                        {
                            obj.ViewDependentTableList[i].JoinColumn[j].RightColumnName = rightColumn.ColumnName;
                        }

                        int joinTypeId = obj.ViewDependentTableList[i].JoinColumn[j].JoinTypeId;
                        var type = context.tQQJoinTypes.Where(s => s.JoinTypeId == joinTypeId).FirstOrDefault();
                        if (type != null)
                        {
                            obj.ViewDependentTableList[i].JoinColumn[j].JoinType = type.JoinTypeDescription;
                        }
                    }
                }

                // These assignments share the same list instances with obj, so later changes made
                // through obj also appear in the result.
                updateViewViewModel.ViewControllingTableList = obj.ViewControllingTableList;
                updateViewViewModel.ViewDependentTableList = obj.ViewDependentTableList;

                // The procedure is called once per table, with database, schema and table name,
                // and returns the columns available for selection.
                string sqlViewColumn = "pQQGetColumnsOfTable @table, @Database, @Schema";
                // Controlling tables are listed first, each with its name, view table id, alias
                // and available columns.
                for (int i = 0; i < obj.ViewControllingTableList.Count; i++)
                {
                    int tableId = obj.ViewControllingTableList[i].TableId;
                    var tbl = context.tQQTables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tbl != null)
                    {
                        obj.ViewControllingTableList[i].TableName = tbl.TableName;
                    }

                    GetViewSelectedTableListViewModel item = new GetViewSelectedTableListViewModel
                    {
                        Table = obj.ViewControllingTableList[i].TableName,
                        SQLViewTableId = obj.ViewControllingTableList[i].SQLViewTableId,
                        TableAlias = obj.ViewControllingTableList[i].TableAlias
                    };

                    var listViewColumns = new List<GetViewSelectedTableColumnListViewModel>();
                    if (db != null)
                    {
                        SqlParameter[] parameters = new SqlParameter[]
                          {
                                                     new SqlParameter { ParameterName = "@Database", Value = db.Database, Direction = System.Data.ParameterDirection.Input},
                                                     new SqlParameter { ParameterName = "@Schema", Value = db.Schema, Direction = System.Data.ParameterDirection.Input},
                                                     new SqlParameter { ParameterName = "@table", Value = item.Table, Direction = System.Data.ParameterDirection.Input}
                          };
                        listViewColumns = context.Database.SqlQuery<GetViewSelectedTableColumnListViewModel>(sqlViewColumn, parameters).ToList();
                    }

                    updateViewViewModel.ViewSelectedTablesList.Add(item);
                    updateViewViewModel.ViewSelectedTablesList[i].Columns = listViewColumns;
                }

                // Dependent tables are appended after the controlling ones, so the entry just
                // added is always the last element; that is why its Columns are set through Count
                // - 1.
                for (int i = 0; i < obj.ViewDependentTableList.Count; i++)
                {
                    int tableId = obj.ViewDependentTableList[i].TableId;
                    var tbl = context.tQQTables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tbl != null)
                    {
                        obj.ViewDependentTableList[i].TableName = tbl.TableName;
                    }

                    GetViewSelectedTableListViewModel item = new GetViewSelectedTableListViewModel
                    {
                        Table = obj.ViewDependentTableList[i].TableName,
                        SQLViewTableId = obj.ViewDependentTableList[i].SQLViewTableId,
                        TableAlias = obj.ViewDependentTableList[i].TableAlias
                    };

                    var listViewColumns = new List<GetViewSelectedTableColumnListViewModel>();
                    if (db != null)
                    {
                        SqlParameter[] parameters = new SqlParameter[]
                          {
                                                     new SqlParameter { ParameterName = "@Database", Value = db.Database, Direction = System.Data.ParameterDirection.Input},
                                                     new SqlParameter { ParameterName = "@Schema", Value = db.Schema, Direction = System.Data.ParameterDirection.Input},
                                                     new SqlParameter { ParameterName = "@table", Value = item.Table, Direction = System.Data.ParameterDirection.Input}
                          };
                        listViewColumns = context.Database.SqlQuery<GetViewSelectedTableColumnListViewModel>(sqlViewColumn, parameters).ToList();
                    }

                    updateViewViewModel.ViewSelectedTablesList.Add(item);
                    updateViewViewModel.ViewSelectedTablesList[updateViewViewModel.ViewSelectedTablesList.Count - 1].Columns = listViewColumns;
                }

                // Selected columns come from the request, not the database, and only those whose
                // table is kept or whose table id is 0 remain. For example, with a keep list of 5
                // and 7, columns on tables 5, 9 and 0 keep 5 and 0.
                var selectedTableListAdding = model.ViewSelectedColumnsList.Select(f => Mapper.Map<tQQSQLViewColumn>(f)).Where(r => listUpdatedIDs.Any(a => a == r.SQLViewTableId) || r.SQLViewTableId == 0).ToList();
                updateViewViewModel.ViewSelectedColumnsList = selectedTableListAdding.Select(f => Mapper.Map<GetViewColumnListViewModel>(f)).ToList();
                // Each returned column gets its table alias from the view table and its ColumnName
                // and IsDataType from the table column. Ids that are not found leave those fields
                // unset.
                for (int i = 0; i < updateViewViewModel.ViewSelectedColumnsList.Count; i++)
                {
                    int viewTableId = updateViewViewModel.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTb = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTb != null)
                    {
                        updateViewViewModel.ViewSelectedColumnsList[i].TableAlias = viewTb.TableAlias;
                    }

                    int columnId = updateViewViewModel.ViewSelectedColumnsList[i].TableColumnId;
                    var col = context.tQQTableColumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (col != null)
                    {
                        updateViewViewModel.ViewSelectedColumnsList[i].ColumnName = col.ColumnName;
                        updateViewViewModel.ViewSelectedColumnsList[i].IsDataType = col.ISDataType;
                    }
                }

                // Conditions are filtered by the same keep-list-or-zero rule as selected columns.
                // Each one is then filled with its column name, data type flag, table alias and
                // condition type label.
                var listConditionsUpdate = model.ViewConditionsList.Select(f => Mapper.Map<tQQSQLViewCondition>(f)).Where(r => listUpdatedIDs.Any(a => a == r.SQLViewTableId) || r.SQLViewTableId == 0).ToList();
                updateViewViewModel.ViewConditionsList = listConditionsUpdate.Select(f => Mapper.Map<GetViewConditionListViewModel>(f)).ToList();
                for (int i = 0; i < updateViewViewModel.ViewConditionsList.Count; i++)
                {
                    int columnId = updateViewViewModel.ViewConditionsList[i].TableColumnId;
                    var col = context.tQQTableColumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (col != null)
                    {
                        updateViewViewModel.ViewConditionsList[i].ColumnName = col.ColumnName;
                        updateViewViewModel.ViewConditionsList[i].IsDataType = col.ISDataType;
                    }

                    int viewTableId = updateViewViewModel.ViewConditionsList[i].SQLViewTableId;
                    var viewTb = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTb != null)
                    {
                        updateViewViewModel.ViewConditionsList[i].TableAlias = viewTb.TableAlias;
                    }

                    int conditionTypeId = updateViewViewModel.ViewConditionsList[i].ConditionTypeId;
                    var type = context.tQQConditionTypes.Where(s => s.ConditionTypeId == conditionTypeId).FirstOrDefault();
                    if (type != null)
                    {
                        updateViewViewModel.ViewConditionsList[i].ConditionType = type.Label;
                    }
                }
                // The status text is read from the reloaded view's status, so it reflects the
                // AllSaved or InProcess value written above whenever a matching status row
                // existed.
                updateViewViewModel.ViewStatus = savedView.tQQStatu.StatusDescription;

                return updateViewViewModel;
                #endregion
            }
        }
        #endregion

    }
}
