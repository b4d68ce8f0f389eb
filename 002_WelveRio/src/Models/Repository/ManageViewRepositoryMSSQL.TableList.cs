/*
 * Applies an edit to the table list of a saved SQL view definition, then rebuilds a read model of
 * the view's tables, join columns, selected columns and conditions for the caller.
 * UpdateTableListMSSQL first checks the user, database and view, then overwrites the view row and
 * upserts the controlling and dependent view tables. Next it deletes stale join columns, columns,
 * conditions and view tables in one save, and re-creates join columns in a second save. It then
 * reloads the view and calls two stored procedures through _executor, one for each dependent
 * table's ON-clause candidates and one for each table's column list. All work shares one context
 * created from _sQLServerPELRIMEXDbContext, and the steps must run in this order because later
 * lookups depend on rows saved earlier.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.DataControllerModels;
using System.Data;
using System.Data.SqlClient;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMSSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Returns the refreshed table, column and condition lists for the view after persisting
        /// the edit. It throws a plain Exception when the user is missing or locked out, when the
        /// database is missing or inactive, or when the view cannot be found. The context is
        /// disposed at the end of the using block, so every query and both saves happen within this
        /// one call.
        /// </summary>
        private UpdateViewTablesListViewModel UpdateTableListMSSQL(UpdateCreatedViewBindingModel model, string userId)
        {
            using (var db = _sQLServerPELRIMEXDbContext.Create())
            {
                // Only users whose LockoutEnabled flag is false pass; a locked-out user is
                // reported the same way as an unknown id.
                var currentUser = db.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (currentUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                // Runs before the database row is loaded, so anything it rejects stops the update
                // before any entity is touched.
                EnsureDatabaseAssignment(userId, model.DatabaseId);
                var currentDatabase = db.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive == true);
                if (currentDatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                //Update View
                var updatedObj = Mapper.Map<tQQSQLView>(model);
                // The view must exist under this id and also belong to the catalog and schema
                // recorded on the chosen database row. A view id from another database fails here
                // even if the id itself exists.
                var oldObjExists = db.tQQSQLViews.Any(s => s.SQLViewId == updatedObj.SQLViewId && s.SQLCatalog == currentDatabase.Database && s.SQLSchema == currentDatabase.Schema);
                if (!oldObjExists)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }
                // The status depends on the incoming lists. For example, 2 controlling tables and
                // 3 selected columns give AllSaved, while 2 controlling tables and 0 selected
                // columns give InProcess. Dependent tables do not affect the choice.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    var statusStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var allSaved = db.tQQStatus.FirstOrDefault(a => a.StatusDescription == statusStr);
                    // If no status row matches the description, StatusId keeps whatever value the
                    // mapping copied from the model.
                    if (allSaved != null)
                    {
                        updatedObj.StatusId = allSaved.StatusId;
                    }
                }
                else
                {
                    var statusStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var allSaved = db.tQQStatus.FirstOrDefault(a => a.StatusDescription == statusStr);
                    if (allSaved != null)
                    {
                        updatedObj.StatusId = allSaved.StatusId;
                    }
                }
                // Stamps the view with the user checked above and the local server time.
                updatedObj.ChangedBy = currentUser.UserName;
                updatedObj.DateLastChanged = DateTime.Now;
                // Attaching and marking the entity Modified writes every mapped property on the
                // next SaveChanges without loading the stored row first. Any property the model
                // leaves unset overwrites the stored value with its default.
                db.tQQSQLViews.Attach(updatedObj);
                db.Entry(updatedObj).State = EntityState.Modified;

                //Update and Add View Tables
                var listUpdatedIDs = new List<int>();
                // Provides the user name stamped on new and changed view tables and on the join
                // columns built later.
                var sCurrentUser = db.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);
                // Upserts each controlling table: an id of 0 means a new row, and any other id
                // means an existing row to overwrite.
                foreach (var item in model.ViewControllingTableList)
                {
                    var updatedViewTableObj = Mapper.Map < tQQSQLViewTable>(item);
                    // A new row is added only if a table with this name exists in the chosen
                    // database. Otherwise the item is dropped without an error, and because its id
                    // is not recorded, nothing of it survives the cleanup.
                    if (updatedViewTableObj.SQLViewTableId == 0)
                    {
                        var table = db.tQQTables.FirstOrDefault(s => s.TableName == item.TableName && s.DatabaseId == model.DatabaseId);
                        if (table != null)
                        {
                            updatedViewTableObj.TableId = table.TableId;
                            updatedViewTableObj.DateLastChanged = DateTime.Now;
                            updatedViewTableObj.DateCreated = DateTime.Now;
                            updatedViewTableObj.CreatedBy = sCurrentUser.UserName;
                            updatedViewTableObj.ChangedBy = sCurrentUser.UserName;
                            // New controlling tables always start with OrderIndex 1; the dependent
                            // branch below does not set it.
                            updatedViewTableObj.OrderIndex = 1;
                            db.tQQSQLViewTables.Add(updatedViewTableObj);
                        }
                    }
                    else
                    {
                        updatedViewTableObj.DateLastChanged = DateTime.Now;
                        updatedViewTableObj.ChangedBy = sCurrentUser.UserName;
                        // Recording the id keeps this view table, and the columns and conditions
                        // pointing to it, out of the cleanup.
                        listUpdatedIDs.Add(updatedViewTableObj.SQLViewTableId);
                        db.tQQSQLViewTables.Attach(updatedViewTableObj);
                        db.Entry(updatedViewTableObj).State = EntityState.Modified;
                    }
                }
                // Same upsert as for controlling tables, with one difference: new dependent rows
                // get no OrderIndex.
                foreach (var item in model.ViewDependentTableList)
                {
                    var updatedViewTableObj = Mapper.Map<tQQSQLViewTable>(item);
                    if (updatedViewTableObj.SQLViewTableId == 0)
                    {
                        var table = db.tQQTables.FirstOrDefault(s => s.TableName == item.TableName && s.DatabaseId == model.DatabaseId);
                        if (table != null)
                        {
                            updatedViewTableObj.TableId = table.TableId;
                            updatedViewTableObj.DateLastChanged = DateTime.Now;
                            updatedViewTableObj.DateCreated = DateTime.Now;
                            updatedViewTableObj.CreatedBy = sCurrentUser.UserName;
                            updatedViewTableObj.ChangedBy = sCurrentUser.UserName;
                            db.tQQSQLViewTables.Add(updatedViewTableObj);
                        }
                    }
                    else
                    {
                        updatedViewTableObj.DateLastChanged = DateTime.Now;
                        updatedViewTableObj.ChangedBy = sCurrentUser.UserName;
                        listUpdatedIDs.Add(updatedViewTableObj.SQLViewTableId);
                        db.tQQSQLViewTables.Attach(updatedViewTableObj);
                        db.Entry(updatedViewTableObj).State = EntityState.Modified;
                    }
                }

                //Remove Previous Join Columns, Previous View Columns, Previous Condition List, Previous View Tables
                var cleanupJoinCols = db.tQQSQLViewJoinColumns.Where(s => s.SQLViewId == model.SQLViewId).ToList();
                db.tQQSQLViewJoinColumns.RemoveRange(cleanupJoinCols);
                // Only columns tied to a view table are candidates; columns with a null
                // SQLViewTableId are kept. For example, with listUpdatedIDs = [5, 7], columns on
                // tables 5 and 7 stay, columns on table 9 go, and columns with no table stay.
                var cleanupViewCols = db.tQQSQLViewColumns.Where(s => s.SQLViewId == model.SQLViewId && listUpdatedIDs.Contains(s.SQLViewTableId.Value) == false && s.SQLViewTableId.HasValue == true).ToList();
                db.tQQSQLViewColumns.RemoveRange(cleanupViewCols);
                // Conditions follow the same rule as columns: rows on tables that were not kept
                // are deleted, and rows with no table are kept.
                var cleanupConditions = db.tQQSQLViewConditions.Where(s => s.SQLViewId == model.SQLViewId && listUpdatedIDs.Contains(s.SQLViewTableId.Value) == false && s.SQLViewTableId.HasValue == true).ToList();
                db.tQQSQLViewConditions.RemoveRange(cleanupConditions);
                // Removes view tables the model no longer lists. Newly added tables are only
                // pending inserts, so this database query does not return them.
                var cleanupCriteria = db.tQQSQLViewTables.Where(s => s.SQLViewId == model.SQLViewId && listUpdatedIDs.Contains(s.SQLViewTableId) == false).ToList();
                db.tQQSQLViewTables.RemoveRange(cleanupCriteria);
                // One save commits the view update, the table inserts and updates, and all four
                // removals together. It must precede the join-column step so that new view tables
                // exist with database ids and can be found by alias.
                db.SaveChanges();

                //Setup Join Column
                if (model.ViewDependentTableList.Count > 0)
                {
                    foreach(var tbl in model.ViewDependentTableList)
                    {
                        foreach(var col in tbl.JoinColumn)
                        {
                            var newJoinCol = Mapper.Map<tQQSQLViewJoinColumn>(col);
                            // Resetting the key to 0 makes every join column a fresh insert, even
                            // if the model carried the id of a row just deleted.
                            newJoinCol.SQLViewJoinColumnId = 0;
                            newJoinCol.DateLastChanged = DateTime.Now;
                            newJoinCol.DateCreated = DateTime.Now;
                            newJoinCol.CreatedBy = sCurrentUser.UserName;
                            newJoinCol.ChangedBy = sCurrentUser.UserName;
                            // The left side is resolved by alias within the view id carried on the
                            // join column itself. If no view table matches, LeftViewTableId and
                            // LeftTableColumnId keep whatever the mapping produced.
                            var leftTable = db.tQQSQLViewTables.FirstOrDefault(a => a.TableAlias == col.LeftTableAlias && a.SQLViewId == col.SQLViewId);
                            if (leftTable != null)
                            {
                                newJoinCol.LeftViewTableId = leftTable.SQLViewTableId;
                                // The column must belong to the physical table behind the aliased
                                // view table. A name not found in it gives a null column id rather
                                // than an error.
                                var leftTableCol = db.tQQTableColumns.FirstOrDefault(a => a.TableId == leftTable.TableId && a.ColumnName == col.LeftColumnName);
                                if (leftTableCol != null)
                                {
                                    newJoinCol.LeftTableColumnId = leftTableCol.TableColumnId;
                                }
                                else 
                                {
                                    newJoinCol.LeftTableColumnId = null;
                                }
                            }
                            // The right side is resolved exactly like the left: by alias, then by
                            // column name within the matched table.
                            var rightTable = db.tQQSQLViewTables.FirstOrDefault(a => a.TableAlias == col.RightTableAlias && a.SQLViewId == col.SQLViewId);
                            if (rightTable != null)
                            {
                                newJoinCol.RightViewTableId = rightTable.SQLViewTableId;
                                var rightTableCol = db.tQQTableColumns.FirstOrDefault(a => a.TableId == rightTable.TableId && a.ColumnName == col.RightColumnName);
                                if (rightTableCol != null)
                                {
                                    newJoinCol.RightTableColumnId = rightTableCol.TableColumnId;
                                }
                                else
                                {
                                    newJoinCol.RightTableColumnId = null;
                                }
                            }
                            db.tQQSQLViewJoinColumns.Add(newJoinCol);
                        }
                    }
                    // A second save commits the rebuilt join columns so the reload below sees
                    // them.
                    db.SaveChanges();
                }
                #region Return
                //Return
                var returnModel = new UpdateViewTablesListViewModel();
                // Eager-loads the view's columns, conditions, join columns and tables in one
                // query, because the return model reads all four collections from it.
                var viewSetup = db.tQQSQLViews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions").Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables")
                    .FirstOrDefault(s => s.SQLViewId == model.SQLViewId);
                if (viewSetup == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }
                var viewSetupModel = Mapper.Map<GetCreatedViewDetailViewModel>(viewSetup);
                // Controlling tables are taken in the order the collection yields them. Dependent
                // tables are sorted by DateLastChanged, so the table most recently changed is
                // processed last.
                var viewControllingTables = viewSetup.tQQSQLViewTables.Where(s => s.IsControllingTable == true).AsEnumerable();
                viewSetupModel.ViewControllingTableList = viewControllingTables.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();
                var dependentViewTables = viewSetup.tQQSQLViewTables.Where(s => s.IsControllingTable == false).AsEnumerable().OrderBy(a => a.DateLastChanged);
                viewSetupModel.ViewDependentTableList = dependentViewTables.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                //Setup SubQueries Parameter
                var subQueryTables = new List<string>();
                var subQueryAliases = new List<string>();
                // The database row is read again without the IsActive filter. It supplies the name
                // and schema passed to both stored procedures.
                var database = db.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId);

                //Setup view controlling tables
                for (int i = 0; i < viewSetupModel.ViewControllingTableList.Count; i++)
                {
                    var tblId = viewSetupModel.ViewControllingTableList[i].TableId;
                    var targetTable = db.tQQTables.FirstOrDefault(s => s.TableId == tblId);
                    if (targetTable != null)
                    {
                        viewSetupModel.ViewControllingTableList[i].TableName = targetTable.TableName;
                        // Table names are passed as N'…' string literals joined by commas. For
                        // example, controlling tables Orders (alias o) and Items (alias i) give
                        // "N'Orders',N'Items'" and "o,i".
                        subQueryTables.Add("N'" + viewSetupModel.ViewControllingTableList[i].TableName + "'");
                        subQueryAliases.Add(viewSetupModel.ViewControllingTableList[i].TableAlias);
                    }
                }

                //setup view dependent table
                for (int i = 0; i < viewSetupModel.ViewDependentTableList.Count; i++)
                {
                    var tblId = viewSetupModel.ViewDependentTableList[i].TableId;
                    var targetTable = db.tQQTables.FirstOrDefault(s => s.TableId == tblId);
                    if (targetTable != null)
                    {
                        viewSetupModel.ViewDependentTableList[i].TableName = targetTable.TableName;
                        // Uses the same N'…' quoting as the relating-table list so the target and
                        // the related tables reach the procedure in one format.
                        var targetTableStr = "N'" + viewSetupModel.ViewDependentTableList[i].TableName + "'";
                        var targetTableAlias = viewSetupModel.ViewDependentTableList[i].TableAlias;
                        if (database != null)
                        {
                            // Passes the database name, the quoted target table and its alias, and
                            // the comma-joined tables and aliases processed so far. The rows
                            // returned become this dependent table's OnClauses.
                            string storedSp = "pQQSearchingFKRelationShip @Database, @targetTable, @targetAlias, @relatingTables, @relatingAliases";
                            SqlParameter[] spParams = new SqlParameter[]
                            {
                                new SqlParameter{ParameterName = "@Database", Value = database.Database, Direction=ParameterDirection.Input},
                                new SqlParameter{ParameterName = "@targetTable", Value = targetTableStr, Direction=ParameterDirection.Input},
                                new SqlParameter{ParameterName = "@targetAlias", Value = targetTableAlias, Direction=ParameterDirection.Input},
                                new SqlParameter{ParameterName = "@relatingTables", Value =  String.Join(",", subQueryTables), Direction=ParameterDirection.Input},
                                new SqlParameter{ParameterName = "@relatingAliases", Value =  String.Join(",", subQueryAliases), Direction=ParameterDirection.Input},
                            };
                            var onClausesList = _executor.ExecuteStoredProcedure<GetOnClauseRelationshipViewModel>(storedSp, spParams);
                            viewSetupModel.ViewDependentTableList[i].OnClauses = onClausesList;
                        }
                    }
                    // Appended even when the table lookup failed, in which case the name is
                    // whatever the mapping produced. The next dependent table then sees this one
                    // among its relating tables; for example, after Customers (alias c),
                    // relatingTables becomes "N'Orders',N'Items',N'Customers'".
                    subQueryTables.Add("N'" + viewSetupModel.ViewDependentTableList[i].TableName + "'");
                    subQueryAliases.Add(viewSetupModel.ViewDependentTableList[i].TableAlias);
                    // Fills in display fields for each stored join column: both aliases and table
                    // names from the view tables, both column names, and the join type
                    // description. Each field is set only when its lookup finds a row, so an
                    // unmatched id leaves the mapped value in place.
                    for (int j = 0; j < viewSetupModel.ViewDependentTableList[i].JoinColumn.Count; j++)
                    {
                        var leftTableId = viewSetupModel.ViewDependentTableList[i].JoinColumn[j].LeftViewTableId;
                        var leftTable = db.tQQSQLViewTables.FirstOrDefault(s => s.SQLViewTableId == leftTableId);
                        if (leftTable != null)
                        {
                            viewSetupModel.ViewDependentTableList[i].JoinColumn[j].LeftTableAlias = leftTable.TableAlias;
                            // Reads the physical table name through the view table's tQQTable
                            // navigation property.
                            viewSetupModel.ViewDependentTableList[i].JoinColumn[j].LeftTableName = leftTable.tQQTable.TableName;
                        }
                        var rightTableId = viewSetupModel.ViewDependentTableList[i].JoinColumn[j].RightViewTableId;
                        var rightTable = db.tQQSQLViewTables.FirstOrDefault(s => s.SQLViewTableId == rightTableId);
                        if (rightTable != null)
                        {
                            viewSetupModel.ViewDependentTableList[i].JoinColumn[j].RightTableAlias = rightTable.TableAlias;
                            viewSetupModel.ViewDependentTableList[i].JoinColumn[j].RightTableName = rightTable.tQQTable.TableName;
                        }
                        var leftColumnId = viewSetupModel.ViewDependentTableList[i].JoinColumn[j].LeftTableColumnId;
                        var leftColumn = db.tQQTableColumns.FirstOrDefault(s => s.TableColumnId == leftColumnId);
                        if (leftColumn != null)
                        {
                            viewSetupModel.ViewDependentTableList[i].JoinColumn[j].LeftColumnName = leftColumn.ColumnName;
                        }
                        var rightColumnId = viewSetupModel.ViewDependentTableList[i].JoinColumn[j].RightTableColumnId;
                        var rightColumn = db.tQQTableColumns.FirstOrDefault(s => s.TableColumnId == rightColumnId);
                        if (rightColumn != null)
                        {
                            viewSetupModel.ViewDependentTableList[i].JoinColumn[j].RightColumnName = rightColumn.ColumnName;
                        }
                        var joinTypeId = viewSetupModel.ViewDependentTableList[i].JoinColumn[j].JoinTypeId;
                        var joinType = db.tQQJoinTypes.FirstOrDefault(s => s.JoinTypeId == joinTypeId);
                        if (joinType != null)
                        {
                            viewSetupModel.ViewDependentTableList[i].JoinColumn[j].JoinType = joinType.JoinTypeDescription;
                        }
                    }
                }
                // The return model shares these list instances, so names written into them by the
                // loops below also show in the returned model.
                returnModel.ViewControllingTableList = viewSetupModel.ViewControllingTableList;
                returnModel.ViewDependentTableList = viewSetupModel.ViewDependentTableList;

                //Setup Selected Columns
                string storedSpColumns = "pQQGetColumnsOfTable @table, @Database, @Schema";
                for (int j = 0; j < viewSetupModel.ViewControllingTableList.Count; j++)
                {
                    var tableId = viewSetupModel.ViewControllingTableList[j].TableId;
                    var table = db.tQQTables.FirstOrDefault(s => s.TableId == tableId);
                    if (table != null)
                    {
                        viewSetupModel.ViewControllingTableList[j].TableName = table.TableName;
                    }
                    // Each entry pairs the physical table name with the view table id and alias so
                    // the caller can match columns back to the alias.
                    var viewTable = new GetViewSelectedTableListViewModel() { Table = viewSetupModel.ViewControllingTableList[j].TableName, SQLViewTableId = viewSetupModel.ViewControllingTableList[j].SQLViewTableId, TableAlias = viewSetupModel.ViewControllingTableList[j].TableAlias };
                    SqlParameter[] spParamsColumns = new SqlParameter[]
                        {
                                new SqlParameter{ParameterName = "@Database", Value = database.Database, Direction=ParameterDirection.Input},
                                new SqlParameter{ParameterName = "@Schema", Value = database.Schema, Direction=ParameterDirection.Input},
                                new SqlParameter{ParameterName = "@table", Value =  viewTable.Table, Direction=ParameterDirection.Input},
                        };
                    var columns = _executor.ExecuteStoredProcedure<GetViewSelectedTableColumnListViewModel>(storedSpColumns, spParamsColumns);
                    returnModel.ViewSelectedTablesList.Add(viewTable);
                    // Indexing by j reaches the entry just added only while positions line up,
                    // which requires ViewSelectedTablesList to start empty for this loop.
                    returnModel.ViewSelectedTablesList[j].Columns = columns;
                }
                // Dependent tables are appended after all controlling tables, keeping the same
                // order as the lists above.
                for (int j = 0; j < viewSetupModel.ViewDependentTableList.Count; j++)
                {
                    var tableId = viewSetupModel.ViewDependentTableList[j].TableId;
                    var table = db.tQQTables.FirstOrDefault(s => s.TableId == tableId);
                    if (table != null)
                    {
                        viewSetupModel.ViewDependentTableList[j].TableName = table.TableName;
                    }
                    var viewTable = new GetViewSelectedTableListViewModel() { Table = viewSetupModel.ViewDependentTableList[j].TableName, SQLViewTableId = viewSetupModel.ViewDependentTableList[j].SQLViewTableId, TableAlias = viewSetupModel.ViewDependentTableList[j].TableAlias };
                    SqlParameter[] spParamsColumns = new SqlParameter[]
                        {
                                new SqlParameter{ParameterName = "@Database", Value = database.Database, Direction=ParameterDirection.Input},
                                new SqlParameter{ParameterName = "@Schema", Value = database.Schema, Direction=ParameterDirection.Input},
                                new SqlParameter{ParameterName = "@table", Value =  viewTable.Table, Direction=ParameterDirection.Input},
                        };
                    var columns = _executor.ExecuteStoredProcedure<GetViewSelectedTableColumnListViewModel>(storedSpColumns, spParamsColumns);
                    viewTable.Columns = columns;
                    returnModel.ViewSelectedTablesList.Add(viewTable);
                }

                //Return View Columns
                var viewColumns = model.ViewSelectedColumnsList.Select(f => Mapper.Map<tQQSQLViewColumn>(f)).Where(r => listUpdatedIDs.Any(a => a == r.SQLViewTableId) || r.SQLViewTableId == 0).ToList();
                returnModel.ViewSelectedColumnsList = viewColumns.Select(f => Mapper.Map<GetViewColumnListViewModel>(f)).ToList();
                // Each kept column gets its alias from the view table and its name and data-type
                // flag from the table column. Missing lookups leave the mapped values unchanged.
                for (int j = 0; j < returnModel.ViewSelectedColumnsList.Count; j++)
                {
                    var viewTableId = returnModel.ViewSelectedColumnsList[j].SQLViewTableId;
                    var viewTable = db.tQQSQLViewTables.FirstOrDefault(s => s.SQLViewTableId == viewTableId);
                    if (viewTable != null)
                    {
                        returnModel.ViewSelectedColumnsList[j].TableAlias = viewTable.TableAlias;
                    }
                    var columnId = returnModel.ViewSelectedColumnsList[j].TableColumnId;
                    var column = db.tQQTableColumns.FirstOrDefault(s => s.TableColumnId == columnId);
                    if (column != null)
                    {
                        returnModel.ViewSelectedColumnsList[j].ColumnName = column.ColumnName;
                        returnModel.ViewSelectedColumnsList[j].IsDataType = column.ISDataType;
                    }
                }

                //Return view Conditions
                var viewCondition = model.ViewConditionsList.Select(f => Mapper.Map<tQQSQLViewCondition>(f)).Where(r => listUpdatedIDs.Any(a => a == r.SQLViewTableId) || r.SQLViewTableId == 0).ToList();
                returnModel.ViewConditionsList = viewCondition.Select(f => Mapper.Map<GetViewConditionListViewModel>(f)).ToList();
                // Each kept condition is enriched with its column name and data-type flag, its
                // table alias, and the label of its condition type.
                for (int j = 0; j < returnModel.ViewConditionsList.Count; j++)
                {
                    var columnId = returnModel.ViewConditionsList[j].TableColumnId;
                    var column = db.tQQTableColumns.FirstOrDefault(s => s.TableColumnId == columnId);
                    if (column != null)
                    {
                        returnModel.ViewConditionsList[j].ColumnName = column.ColumnName;
                        returnModel.ViewConditionsList[j].IsDataType = column.ISDataType;
                    }
                    var viewTableId = returnModel.ViewConditionsList[j].SQLViewTableId;
                    var viewTable = db.tQQSQLViewTables.FirstOrDefault(s => s.SQLViewTableId == viewTableId);
                    if (viewTable != null)
                    {
                        returnModel.ViewConditionsList[j].TableAlias = viewTable.TableAlias;
                    }
                    var conditionTypeId = returnModel.ViewConditionsList[j].ConditionTypeId;
                    var condition = db.tQQConditionTypes.FirstOrDefault(s => s.ConditionTypeId == conditionTypeId);
                    if (condition != null)
                    {
                        returnModel.ViewConditionsList[j].ConditionType = condition.Label;
                    }
                }

                // Reports the status description of the reloaded view through its tQQStatu
                // navigation property, which reflects the AllSaved or InProcess choice made
                // earlier if a matching status row was found.
                returnModel.ViewStatus = viewSetup.tQQStatu.StatusDescription;

                #endregion

                // The result holds the controlling and dependent tables with ON clauses and join
                // details, the per-table column lists, and the filtered columns and conditions.
                return returnModel;
            }
        }
    }
}
