/*
 * Saves the table setup of a stored SQL view in the MySQL-backed metadata database, then builds
 * the detail model that the caller gets back. The method checks the user and database, marks the
 * view row as modified, and sets its status from the posted lists. It adds, updates or removes
 * view-table rows and deletes stale columns, conditions and all join columns in one save. A second
 * save then re-inserts join columns resolved by table alias. Finally it reloads the view and fills
 * in names, aliases, ON clauses and column lists from lookup tables and two stored procedures.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts;
using WelveRio.Models.ModelContexts.MySQLContext;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMySQL : ManageViewRepositoryBase
    {
        #region Update Controlling Table
        /// <summary>
        /// Returns the refreshed tables, columns, conditions and status of one view after saving
        /// the posted table lists. It throws a plain Exception when the user, the database or the
        /// reloaded view cannot be found. All work runs on one context that is disposed when the
        /// method returns.
        /// </summary>
        private UpdateViewTablesListViewModel UpdateTableListMySQL(UpdateCreatedViewBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities dbContext = _mySQLEQQDbContext.Create())
            {
                // A user row with LockoutEnabled set to true is treated as inactive and rejected,
                // the same as a missing id.
                var user = dbContext.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Receives the user and database ids before the database row itself is checked,
                // and before any change is tracked on the context.
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                // Only an active database row is accepted. Its DatabaseId also limits the
                // table-name lookups further down.
                var dbname = dbContext.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (dbname == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The mapped entity carries the posted SQLViewId. Because it is attached as
                // Modified below, every mapped column of the view row is written, not only status
                // and change fields.
                var updatedObj = Mapper.Map<tqqsqlview>(model);
                var view = dbContext.tqqsqlviews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (view == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                #region Check saved data to update Status, ChangeDate, ChangeBy
                // The view counts as AllSaved only when both controlling tables and selected
                // columns are posted. For example, two controlling tables with zero selected
                // columns give InProcess.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    // The status row is found by matching the enum's description text. If no row
                    // has that text, StatusId keeps whatever value the mapping gave it.
                    var statusStr = Utility.GetEnumDescription(Constants.Status.AllSaved);

                    var status = dbContext.tqqstatus.Where(a => a.StatusDescription == statusStr).FirstOrDefault();
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }
                else
                {
                    var statusStr = Utility.GetEnumDescription(Constants.Status.InProcess);

                    var status = dbContext.tqqstatus.Where(a => a.StatusDescription == statusStr).FirstOrDefault();
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }

                updatedObj.ChangedBy = user.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                // Attaching and setting Modified makes EF issue an update without loading the row
                // first. The update is only sent at the first SaveChanges.
                dbContext.tqqsqlviews.Attach(updatedObj);
                dbContext.Entry(updatedObj).State = EntityState.Modified;
                #endregion

                // Holds the ids of existing view-table rows kept by this request. The delete steps
                // below remove anything not in this list, and the returned columns and conditions
                // are filtered by it.
                List<int> listUpdatedIDs = new List<int>();

                // Loads the same user again without the lockout filter. Its UserName stamps every
                // created or changed child row.
                var userInfo = dbContext.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();

                #region Save Controlling Table
                // A SQLViewTableId of 0 marks a new row. Any other value updates the existing row
                // in place.
                foreach (var tableItem in model.ViewControllingTableList)
                {
                    var viewTable = Mapper.Map<tqqsqlviewtable>(tableItem);
                    if (viewTable.SQLViewTableId == 0)
                    {
                        // The table is found by name within the posted database. When no such
                        // table exists, the item is not added at all.
                        var tableEntity = dbContext.tqqtables.Where(s => s.TableName == tableItem.TableName && s.DatabaseId == model.DatabaseId).FirstOrDefault();
                        if (tableEntity != null)
                        {
                            viewTable.TableId = tableEntity.TableId;
                            viewTable.DateLastChanged = DateTime.Now;
                            viewTable.DateCreated = DateTime.Now;
                            viewTable.CreatedBy = userInfo.UserName;
                            viewTable.ChangedBy = userInfo.UserName;
                            // New controlling tables always get OrderIndex 1. The dependent loop
                            // below leaves OrderIndex as mapped.
                            viewTable.OrderIndex = 1;
                            dbContext.tqqsqlviewtables.Add(viewTable);
                        }
                    }
                    else
                    {
                        viewTable.DateLastChanged = DateTime.Now;
                        viewTable.ChangedBy = userInfo.UserName;
                        // Recording the id here keeps this row, and the columns and conditions
                        // tied to it, out of the delete steps below.
                        listUpdatedIDs.Add(viewTable.SQLViewTableId);
                        dbContext.tqqsqlviewtables.Attach(viewTable);
                        dbContext.Entry(viewTable).State = EntityState.Modified;
                    }
                }

                // Dependent tables follow the same add-or-update rule as controlling tables. They
                // are later the only source of join columns.
                foreach (var tableItem in model.ViewDependentTableList)
                {
                    var viewTable = Mapper.Map<tqqsqlviewtable>(tableItem);
                    if (viewTable.SQLViewTableId == 0)
                    {
                        var tableEntity = dbContext.tqqtables.Where(s => s.TableName == tableItem.TableName && s.DatabaseId == model.DatabaseId).FirstOrDefault();
                        if (tableEntity != null)
                        {
                            viewTable.TableId = tableEntity.TableId;
                            viewTable.DateLastChanged = DateTime.Now;
                            viewTable.DateCreated = DateTime.Now;
                            viewTable.CreatedBy = userInfo.UserName;
                            viewTable.ChangedBy = userInfo.UserName;
                            dbContext.tqqsqlviewtables.Add(viewTable);
                        }
                    }
                    else
                    {
                        viewTable.DateLastChanged = DateTime.Now;
                        viewTable.ChangedBy = userInfo.UserName;
                        listUpdatedIDs.Add(viewTable.SQLViewTableId);
                        dbContext.tqqsqlviewtables.Attach(viewTable);
                        dbContext.Entry(viewTable).State = EntityState.Modified;
                    }
                }
                #endregion

                #region Save Join Column
                // Every join column of the view is removed. Join columns are rebuilt from the
                // posted dependent tables after the first save, so none survive unless posted
                // again.
                var tQQSQLViewJoinColumns = dbContext.tqqsqlviewjoincolumns.Where(s => s.SQLViewId == model.SQLViewId).ToList();
                dbContext.tqqsqlviewjoincolumns.RemoveRange(tQQSQLViewJoinColumns);
                #endregion

                #region Save Table Columns
                // Columns tied to a view table that was not kept are removed, while columns with a
                // null SQLViewTableId stay. For example, with kept ids {5, 7}, a column on table 9
                // is deleted, and columns on 5 or with null remain.
                var tQQSQLViewColumn = dbContext.tqqsqlviewcolumns.Where(s => s.SQLViewId == model.SQLViewId
                    && !listUpdatedIDs.Contains((int)s.SQLViewTableId) && s.SQLViewTableId != null).ToList();
                dbContext.tqqsqlviewcolumns.RemoveRange(tQQSQLViewColumn);
                #endregion

                #region Save Table Condition
                // Conditions follow the same rule as columns: they stay only for kept view tables
                // or when they have no view table.
                var tQQSQLViewCondition = dbContext.tqqsqlviewconditions.Where(s => s.SQLViewId == model.SQLViewId
                    && !listUpdatedIDs.Contains((int)s.SQLViewTableId) && s.SQLViewTableId != null).ToList();
                dbContext.tqqsqlviewconditions.RemoveRange(tQQSQLViewCondition);
                #endregion

                #region Save Table Relation
                // This query reads the database, so rows added above, which are not yet saved, are
                // not returned and so are not deleted. Only existing rows whose ids are missing
                // from the kept list are removed.
                var tQQSQLViewTable = dbContext.tqqsqlviewtables.Where(s => s.SQLViewId == model.SQLViewId
                    && !listUpdatedIDs.Contains(s.SQLViewTableId)).ToList();
                dbContext.tqqsqlviewtables.RemoveRange(tQQSQLViewTable);
                #endregion

                // Commits the view update, the table inserts and updates, and all removals
                // together. New view tables get their generated ids here, which lets the join step
                // below find them by alias.
                dbContext.SaveChanges();

                #region Join Column
                // Join columns are written in a second save only when dependent tables were
                // posted.
                if (model.ViewDependentTableList.Count > 0)
                {
                    foreach (var dependentTable in model.ViewDependentTableList)
                    {
                        foreach (var joinCol in dependentTable.JoinColumn)
                        {
                            var joinItem = Mapper.Map<tqqsqlviewjoincolumn>(joinCol);
                            // The id is reset to 0 so each join column is inserted as a new row,
                            // since all earlier rows were deleted above.
                            joinItem.SQLViewJoinColumnId = 0;
                            joinItem.DateLastChanged = DateTime.Now;
                            joinItem.DateCreated = DateTime.Now;
                            joinItem.CreatedBy = userInfo.UserName;
                            joinItem.ChangedBy = userInfo.UserName;

                            // The left side is resolved by alias within the view id carried on the
                            // join column. If no table has that alias, LeftViewTableId and
                            // LeftTableColumnId keep their mapped values.
                            var lTable = dbContext.tqqsqlviewtables.Where(a => a.TableAlias == joinCol.LeftTableAlias && a.SQLViewId == joinCol.SQLViewId).FirstOrDefault();
                            if (lTable != null)
                            {
                                joinItem.LeftViewTableId = lTable.SQLViewTableId;
                                // The column is looked up by name in the left table. When the name
                                // does not match, the column id is set to null rather than kept.
                                var lcol = dbContext.tqqtablecolumns.Where(a => a.TableId == lTable.TableId && a.ColumnName == joinCol.LeftColumnName).FirstOrDefault();
                                if (lcol != null)
                                {
                                    joinItem.LeftTableColumnId = lcol.TableColumnId;
                                }
                                else
                                {
                                    joinItem.LeftTableColumnId = null;
                                }
                            }

                            // The right side is resolved the same way as the left, by alias and
                            // then by column name.
                            var rTable = dbContext.tqqsqlviewtables.Where(a => a.TableAlias == joinCol.RightTableAlias && a.SQLViewId == joinCol.SQLViewId).FirstOrDefault();
                            if (rTable != null)
                            {
                                joinItem.RightViewTableId = rTable.SQLViewTableId;
                                var rcol = dbContext.tqqtablecolumns.Where(a => a.TableId == rTable.TableId && a.ColumnName == joinCol.RightColumnName).FirstOrDefault();
                                if (rcol != null)
                                {
                                    joinItem.RightTableColumnId = rcol.TableColumnId;
                                }
                                else
                                {
                                    joinItem.RightTableColumnId = null;
                                }
                            }

                            dbContext.tqqsqlviewjoincolumns.Add(joinItem);
                        }
                    }
                    dbContext.SaveChanges();
                }
                #endregion

                #region Return Results
                var result = new UpdateViewTablesListViewModel();

                // Reloads the view with its child collections so that the response reflects what
                // was just saved.
                var savedView = dbContext.tqqsqlviews.Include("tQQSQLViewColumns")
                    .Include("tQQSQLViewConditions")
                    .Include("tQQSQLViewJoinColumns")
                    .Include("tQQSQLViewTables")
                    .Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();
                if (savedView == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var item = Mapper.Map<GetCreatedViewDetailViewModel>(savedView);

                // Controlling and dependent tables are split by IsControllingTable. Dependent
                // tables are ordered by DateLastChanged, and that order decides which earlier
                // tables each ON clause search can relate to.
                var controllingTables = savedView.tqqsqlviewtables.Where(s => s.IsControllingTable == true).AsEnumerable();
                item.ViewControllingTableList = controllingTables.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                var dependentTables = savedView.tqqsqlviewtables.Where(s => s.IsControllingTable == false).OrderBy(a => a.DateLastChanged).AsEnumerable();
                item.ViewDependentTableList = dependentTables.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                // These lists grow as tables are processed and are comma-joined for the procedure.
                // For example, controlling table Orders with alias o gives "N'Orders'" and "o".
                // The first dependent table is then searched against those before it is appended.
                List<string> tableNameList = new List<string>();
                List<string> tableAliasList = new List<string>();

                // When this lookup finds nothing, the ON clause search below is skipped for every
                // dependent table.
                var db = dbContext.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();

                #region Get Controlling tables On clauses
                // Only controlling tables whose table row exists are added to the name and alias
                // lists.
                for (int i = 0; i < item.ViewControllingTableList.Count; i++)
                {
                    var tableId = item.ViewControllingTableList[i].TableId;
                    var tableEntity = dbContext.tqqtables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tableEntity != null)
                    {
                        item.ViewControllingTableList[i].TableName = tableEntity.TableName;
                        tableNameList.Add($"N'{item.ViewControllingTableList[i].TableName}'");
                        tableAliasList.Add($"{item.ViewControllingTableList[i].TableAlias}");
                    }
                }
                #endregion

                #region Get dependent table on clause
                // Each dependent table is searched against all controlling tables and all
                // dependent tables before it.
                for (int i = 0; i < item.ViewDependentTableList.Count; i++)
                {
                    var tableId = item.ViewDependentTableList[i].TableId;
                    var tableEntity = dbContext.tqqtables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tableEntity != null)
                    {
                        item.ViewDependentTableList[i].TableName = tableEntity.TableName;

                        var targetTable = $"N'{item.ViewDependentTableList[i].TableName}'";
                        var targetAlias = $"{item.ViewDependentTableList[i].TableAlias}";

                        if (db != null)
                        {
                            // Passes the database name, the target table and alias, and the
                            // earlier tables and aliases as input parameters. The rows returned
                            // become the table's OnClauses.
                            var searchRelationship = "call pQQSearchingFKRelationShip (@DatabaseName, @targetTable, @targetAlias, @relatingTables, @relatingAliases);";
                            MySqlParameter[] spParams2 = new MySqlParameter[]
                             {
                                new MySqlParameter
                                {
                                    ParameterName = "@DatabaseName",
                                    Value = db.Database,
                                    Direction = ParameterDirection.Input
                                },
                                new MySqlParameter
                                {
                                    ParameterName = "@targetTable",
                                    Value = targetTable,
                                    Direction = ParameterDirection.Input
                                },
                                new MySqlParameter
                                {
                                    ParameterName = "@targetAlias",
                                    Value = targetAlias,
                                    Direction = ParameterDirection.Input
                                },
                                new MySqlParameter
                                {
                                    ParameterName = "@relatingTables",
                                    Value = string.Join(",",tableNameList),
                                    Direction = ParameterDirection.Input
                                },
                                new MySqlParameter
                                {
                                    ParameterName = "@relatingAliases",
                                    Value = string.Join(",",tableAliasList),
                                    Direction = ParameterDirection.Input
                                },
                             };

                            var spOnClauses = _executor.ExecuteStoredProcedure<GetOnClauseRelationshipViewModel>(searchRelationship, spParams2);

                            item.ViewDependentTableList[i].OnClauses = spOnClauses;
                        }
                    }
                    // The table is appended only after its own search, so it is never related to
                    // itself. It is appended even when its table row was not found, using whatever
                    // name it already had.
                    tableNameList.Add($"N'{item.ViewDependentTableList[i].TableName}'");
                    tableAliasList.Add($"{item.ViewDependentTableList[i].TableAlias}");
                    // Replaces the ids on each saved join column with display values: alias and
                    // table name for both sides, column names, and the join type description. A
                    // lookup that finds nothing leaves that field as mapped.
                    for (int j = 0; j < item.ViewDependentTableList[i].JoinColumn.Count; j++)
                    {
                        var itemId = item.ViewDependentTableList[i].JoinColumn[j].LeftViewTableId;
                        var joinViewTable = dbContext.tqqsqlviewtables.Where(s => s.SQLViewTableId == itemId).FirstOrDefault();
                        if (joinViewTable != null)
                        {
                            item.ViewDependentTableList[i].JoinColumn[j].LeftTableAlias = joinViewTable.TableAlias;
                            item.ViewDependentTableList[i].JoinColumn[j].LeftTableName = joinViewTable.tqqtable.TableName;
                        }

                        itemId = item.ViewDependentTableList[i].JoinColumn[j].RightViewTableId;
                        joinViewTable = dbContext.tqqsqlviewtables.Where(s => s.SQLViewTableId == itemId).FirstOrDefault();
                        if (joinViewTable != null)
                        {
                            item.ViewDependentTableList[i].JoinColumn[j].RightTableAlias = joinViewTable.TableAlias;
                            item.ViewDependentTableList[i].JoinColumn[j].RightTableName = joinViewTable.tqqtable.TableName;
                        }

                        itemId = item.ViewDependentTableList[i].JoinColumn[j].LeftTableColumnId;
                        var tableColumn = dbContext.tqqtablecolumns.Where(s => s.TableColumnId == itemId).FirstOrDefault();
                        if (tableColumn != null)
                        {
                            item.ViewDependentTableList[i].JoinColumn[j].LeftColumnName = tableColumn.ColumnName;
                        }

                        itemId = item.ViewDependentTableList[i].JoinColumn[j].RightTableColumnId;
                        tableColumn = dbContext.tqqtablecolumns.Where(s => s.TableColumnId == itemId).FirstOrDefault();
                        if (tableColumn != null)
                        {
                            item.ViewDependentTableList[i].JoinColumn[j].RightColumnName = tableColumn.ColumnName;
                        }

                        itemId = item.ViewDependentTableList[i].JoinColumn[j].JoinTypeId;
                        var joinType = dbContext.tqqjointypes.Where(s => s.JoinTypeId == itemId).FirstOrDefault();
                        if (joinType != null)
                        {
                            item.ViewDependentTableList[i].JoinColumn[j].JoinType = joinType.JoinTypeDescription;
                        }
                    }
                }
                #endregion

                // The result shares these list objects with item, so the names set on item's
                // tables in the loops below also show up in the result.
                result.ViewControllingTableList = item.ViewControllingTableList;
                result.ViewDependentTableList = item.ViewDependentTableList;

                #region Selected Table Column List
                var getColumnOfTable = "call pQQGetColumnsOfTable (@tableName, @DatabaseName)";

                // Adds one selectable-table entry per controlling table, holding the columns
                // returned by the procedure. Writing through index i finds the new entry only
                // while the list had no earlier entries.
                for (int i = 0; i < item.ViewControllingTableList.Count; i++)
                {
                    var tableId = item.ViewControllingTableList[i].TableId;
                    var tableEntity = dbContext.tqqtables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tableEntity != null)
                    {
                        item.ViewControllingTableList[i].TableName = tableEntity.TableName;
                    }

                    var table = new GetViewSelectedTableListViewModel();
                    table.Table = item.ViewControllingTableList[i].TableName;
                    table.SQLViewTableId = item.ViewControllingTableList[i].SQLViewTableId;
                    table.TableAlias = item.ViewControllingTableList[i].TableAlias;

                    MySqlParameter[] spParams1 = new MySqlParameter[]
                    {
                            new MySqlParameter
                            {
                                ParameterName = "@DatabaseName",
                                Value = db.Database,
                                Direction = ParameterDirection.Input
                            },
                            new MySqlParameter
                            {
                                ParameterName = "@tableName",
                                Value = table.Table,
                                Direction = ParameterDirection.Input
                            },
                    };

                    var column = _executor.ExecuteStoredProcedure<GetViewSelectedTableColumnListViewModel>(getColumnOfTable, spParams1);
                    result.ViewSelectedTablesList.Add(table);
                    result.ViewSelectedTablesList[i].Columns = column;
                }

                // Dependent entries come after the controlling ones, so the new entry is reached
                // through the last index rather than i.
                for (int i = 0; i < item.ViewDependentTableList.Count; i++)
                {
                    var tableId = item.ViewDependentTableList[i].TableId;
                    var tableEntity = dbContext.tqqtables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tableEntity != null)
                    {
                        item.ViewDependentTableList[i].TableName = tableEntity.TableName;
                    }

                    var table = new GetViewSelectedTableListViewModel();
                    table.Table = item.ViewDependentTableList[i].TableName;
                    table.SQLViewTableId = item.ViewDependentTableList[i].SQLViewTableId;
                    table.TableAlias = item.ViewDependentTableList[i].TableAlias;

                    MySqlParameter[] spParams2 = new MySqlParameter[]
                      {
                            new MySqlParameter
                            {
                                ParameterName = "@DatabaseName",
                                Value = db.Database,
                                Direction = ParameterDirection.Input
                            },
                            new MySqlParameter
                            {
                                ParameterName = "@tableName",
                                Value = table.Table,
                                Direction = ParameterDirection.Input
                            },
                     };

                    var column = _executor.ExecuteStoredProcedure<GetViewSelectedTableColumnListViewModel>(getColumnOfTable, spParams2);
                    result.ViewSelectedTablesList.Add(table);
                    result.ViewSelectedTablesList[result.ViewSelectedTablesList.Count - 1].Columns = column;
                }
                #endregion

                #region Selected Columns
                // Selected columns come from the posted model, not the database. They are kept
                // when their view table was kept or their SQLViewTableId is 0. For example, with
                // kept ids {5, 7}, columns on 5 and 0 are returned and a column on 9 is dropped.
                var selectedColumns = model.ViewSelectedColumnsList.Select(f => Mapper.Map<tqqsqlviewcolumn>(f)).Where(
                          r => listUpdatedIDs.Any(a => a == r.SQLViewTableId) || r.SQLViewTableId == 0).ToList();

                result.ViewSelectedColumnsList = selectedColumns.Select(f => Mapper.Map<GetViewColumnListViewModel>(f)).ToList();

                // Fills in the alias from the view table, and the column name and data-type flag
                // from the table column row.
                for (int i = 0; i < result.ViewSelectedColumnsList.Count; i++)
                {
                    var viewTableId = result.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTable = dbContext.tqqsqlviewtables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTable != null)
                    {
                        result.ViewSelectedColumnsList[i].TableAlias = viewTable.TableAlias;
                    }

                    var columnId = result.ViewSelectedColumnsList[i].TableColumnId;
                    var tableColumn = dbContext.tqqtablecolumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (tableColumn != null)
                    {
                        result.ViewSelectedColumnsList[i].ColumnName = tableColumn.ColumnName;
                        result.ViewSelectedColumnsList[i].IsDataType = tableColumn.ISDataType;
                    }
                }
                #endregion

                #region Selected Conditions
                // Conditions are filtered by the same rule as the selected columns and then filled
                // in with column, alias and condition-type details.
                var selectedConditions = model.ViewConditionsList.Select(f => Mapper.Map<tqqsqlviewcondition>(f)).Where(
                         r => listUpdatedIDs.Any(a => a == r.SQLViewTableId) || r.SQLViewTableId == 0).ToList();

                result.ViewConditionsList = selectedConditions.Select(f => Mapper.Map<GetViewConditionListViewModel>(f)).ToList();

                for (int i = 0; i < result.ViewConditionsList.Count; i++)
                {
                    var columnId = result.ViewConditionsList[i].TableColumnId;
                    var tableColumn = dbContext.tqqtablecolumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (tableColumn != null)
                    {
                        result.ViewConditionsList[i].ColumnName = tableColumn.ColumnName;
                        result.ViewConditionsList[i].IsDataType = tableColumn.ISDataType;
                    }
                    var viewTableId = result.ViewConditionsList[i].SQLViewTableId;
                    var viewTable = dbContext.tqqsqlviewtables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTable != null)
                    {
                        result.ViewConditionsList[i].TableAlias = viewTable.TableAlias;
                    }

                    // The condition type is shown by its Label rather than its id.
                    var conditionTypeId = result.ViewConditionsList[i].ConditionTypeId;
                    var conditionType = dbContext.tqqconditiontypes.Where(s => s.ConditionTypeId == conditionTypeId).FirstOrDefault();
                    if (conditionType != null)
                    {
                        result.ViewConditionsList[i].ConditionType = conditionType.Label;
                    }
                }
                #endregion

                // Reads the status through the reloaded view's navigation property, so it shows
                // the status chosen before the first save.
                result.ViewStatus = savedView.tqqstatu.StatusDescription;

                #endregion

                return result;
            }
        }
        #endregion
    }
}
