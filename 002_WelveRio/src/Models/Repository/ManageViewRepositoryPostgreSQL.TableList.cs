/*
 * Saves edits to a stored SQL view's table list, then rebuilds what the editor shows for that
 * view. The method first writes the view row and its table rows, then drops child rows tied to
 * removed tables. It saves, then recreates the join columns, which need the saved view table rows
 * to resolve table aliases. Next it reloads the view and fills in display names. It calls two
 * PostgreSQL functions through _executor to get relationship suggestions and per-table column
 * lists. Selected columns and conditions come back from the incoming model, filtered to the tables
 * that were kept, and are not written here.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryPostgreSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Runs in one context from _postgreSQLEQQDbContext, with two SaveChanges points. The first
        /// saves the view, its tables and the deletions. The second saves the rebuilt join columns
        /// and runs only when there are dependent tables. Throws if the user, the database or the
        /// reloaded view is missing.
        /// </summary>
        private UpdateViewTablesListViewModel UpdateTableListPostgreSQL(UpdateCreatedViewBindingModel model, string userId)
        {
            using (PostgreSQLEQQueryEntities db = _postgreSQLEQQDbContext.Create())
            {
                // Only users whose LockoutEnabled flag is false are accepted; a locked-out user is
                // treated the same as a missing one.
                tQQAspNetUser tQQASPUser = db.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (tQQASPUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Called after the user check and before the database row is read, so it runs even
                // when the database is later found inactive.
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                tQQDatabase tQQDatabase = db.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (tQQDatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The mapped entity replaces the stored view row once it is marked Modified below,
                // so every mapped field is written as it arrives from the model.
                tQQSQLView updatedObj = Mapper.Map<tQQSQLView>(model);
                var viewObj = db.tQQSQLViews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                // `Where` returns a query object rather than a row, so this branch is not reached
                // when no view matches; a missing view surfaces later, at the reload.
                if (viewObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", ControllerName.View));
                }
                // Status is AllSaved only when the model has at least one controlling table and at
                // least one selected column; otherwise it is InProcess. If no status row matches
                // the enum description, StatusId keeps the mapped value.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    var statusString = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var dbStatus = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == statusString);
                    if (dbStatus != null)
                    {
                        updatedObj.StatusId = dbStatus.StatusId;
                    }
                }
                else
                {
                    var statusString = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var dbStatus = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == statusString);
                    if (dbStatus != null)
                    {
                        updatedObj.StatusId = dbStatus.StatusId;
                    }
                }
                // ChangedBy takes the user name from the user looked up at the start of the
                // method.
                updatedObj.ChangedBy = tQQASPUser.UserName;
                updatedObj.DateLastChanged = DateTime.Now;
                
                // Attach plus Modified issues an UPDATE for the full row without loading the
                // stored row first.
                db.tQQSQLViews.Attach(updatedObj);
                db.Entry(updatedObj).State = EntityState.Modified;

                // Collects the SQLViewTableId of every existing table row kept in the model; any
                // stored view table, column or condition not in this list is deleted further down.
                var listUpdatedIDs = new List<int>();
                var tQQUser = db.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);

                // A SQLViewTableId of 0 marks a new table row to insert; any other id is an
                // existing row to overwrite.
                foreach (var item in model.ViewControllingTableList)
                {
                    tQQSQLViewTable childObj = Mapper.Map<tQQSQLViewTable>(item);

                    if (childObj.SQLViewTableId == 0)
                    {

                        // New rows are matched to a catalog table by name within the view's
                        // database. A name with no match is skipped silently, so the row is
                        // neither inserted nor kept.
                        var dbTable = db.tQQTables.FirstOrDefault(s=>s.TableName == item.TableName && s.DatabaseId == model.DatabaseId);


                        if (dbTable != null)
                        {
                            childObj.TableId = dbTable.TableId;
                            childObj.DateLastChanged = DateTime.Now;
                            childObj.DateCreated = DateTime.Now;
                            childObj.CreatedBy = tQQUser.UserName;
                            childObj.ChangedBy = tQQUser.UserName;
                            // New controlling tables always get OrderIndex 1; dependent tables
                            // added in the next loop set no OrderIndex.
                            childObj.OrderIndex = 1;
                            db.tQQSQLViewTables.Add(childObj);
                        }
                    }
                    else
                    {
                        childObj.DateLastChanged = DateTime.Now;
                        childObj.ChangedBy = tQQUser.UserName;

                        // Ids are recorded before attaching so this row and its columns and
                        // conditions survive the deletions below.
                        listUpdatedIDs.Add(childObj.SQLViewTableId);

                        db.tQQSQLViewTables.Attach(childObj);
                        db.Entry(childObj).State = EntityState.Modified;
                    }
                }

                // Same insert-or-update rule as the controlling loop, applied to dependent
                // (joined) tables.
                foreach (var item in model.ViewDependentTableList)
                {
                    tQQSQLViewTable childObj = Mapper.Map<tQQSQLViewTable>(item);

                    if (childObj.SQLViewTableId == 0)
                    {

                        var dbTable = db.tQQTables.FirstOrDefault(s => s.TableName == item.TableName && s.DatabaseId == model.DatabaseId);


                        if (dbTable != null)
                        {
                            childObj.TableId = dbTable.TableId;
                            childObj.DateLastChanged = DateTime.Now;
                            childObj.DateCreated = DateTime.Now;
                            childObj.CreatedBy = tQQUser.UserName;
                            childObj.ChangedBy = tQQUser.UserName;
                            db.tQQSQLViewTables.Add(childObj);
                        }
                    }
                    else
                    {
                        childObj.DateLastChanged = DateTime.Now;
                        childObj.ChangedBy = tQQUser.UserName;

                        listUpdatedIDs.Add(childObj.SQLViewTableId);

                        db.tQQSQLViewTables.Attach(childObj);
                        db.Entry(childObj).State = EntityState.Modified;
                    }
                }

                // All join columns of the view are removed and rebuilt from the model after the
                // first save, whatever changed.
                var oldsQQSQLViewJoinColumns = db.tQQSQLViewJoinColumns.Where(s => s.SQLViewId == model.SQLViewId).ToList();
                db.tQQSQLViewJoinColumns.RemoveRange(oldsQQSQLViewJoinColumns);

                // Columns tied to a table that is no longer kept are deleted. Rows with a null
                // SQLViewTableId are left alone.
                var tQQSQLViewColumnstobeDeleted = (from i in db.tQQSQLViewColumns
                                                   where i.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(i.SQLViewTableId.Value) && i.SQLViewTableId != null
                                                   select i).ToList();
                db.tQQSQLViewColumns.RemoveRange(tQQSQLViewColumnstobeDeleted);

                var tQQSQLViewConditionstobeDeleted = (from i in db.tQQSQLViewConditions
                                                   where i.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(i.SQLViewTableId.Value) && i.SQLViewTableId != null
                                                   select i).ToList();
                db.tQQSQLViewConditions.RemoveRange(tQQSQLViewConditionstobeDeleted);

                // Runs against the database, so rows added above are still pending and are not
                // matched. Only stored rows whose id was not recorded are deleted.
                var tQQSQLViewTablestobeDeleted = (from i in db.tQQSQLViewTables
                                                   where i.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(i.SQLViewTableId)
                                                   select i).ToList();
                db.tQQSQLViewTables.RemoveRange(tQQSQLViewTablestobeDeleted);

                // This first save gives new view tables their ids and stores their aliases, which
                // the join column rebuild below looks up by alias.
                db.SaveChanges();

                // An empty dependent list skips both the join rebuild and the second save, leaving
                // the view with no join columns after the delete above.
                if (model.ViewDependentTableList.Count > 0)
                {
                    foreach (var descCol in model.ViewDependentTableList)
                    {
                        foreach (var joinCol in descCol.JoinColumn)
                        {
                            tQQSQLViewJoinColumn descColObj = Mapper.Map<tQQSQLViewJoinColumn>(joinCol);
                            // Resetting the id makes each mapped join column a new row rather than
                            // an update of one that was just deleted.
                            descColObj.SQLViewJoinColumnId = 0;
                            descColObj.DateLastChanged = DateTime.Now;
                            descColObj.DateCreated = DateTime.Now;
                            descColObj.CreatedBy = tQQUser.UserName;
                            descColObj.ChangedBy = tQQUser.UserName;

                            // The left side is resolved by alias within the join's SQLViewId. If
                            // no view table matches, LeftViewTableId and LeftTableColumnId keep
                            // their mapped values.
                            var leftTable = db.tQQSQLViewTables.FirstOrDefault(a => a.TableAlias == joinCol.LeftTableAlias && a.SQLViewId == joinCol.SQLViewId);

                            if (leftTable != null)
                            {
                                descColObj.LeftViewTableId = leftTable.SQLViewTableId;

                                // The column is looked up by name inside the catalog table behind
                                // the matched view table; no match stores null rather than a stale
                                // id.
                                var leftColumn = db.tQQTableColumns.FirstOrDefault(a => a.TableId == leftTable.TableId && a.ColumnName == joinCol.LeftColumnName);
                                if (leftColumn != null)
                                {
                                    descColObj.LeftTableColumnId = leftColumn.TableColumnId;
                                }
                                else
                                {
                                    descColObj.LeftTableColumnId = null;
                                }
                            }

                            // Same resolution as the left side, using the right alias and column
                            // name.
                            var rightTable = db.tQQSQLViewTables.FirstOrDefault(a => a.TableAlias == joinCol.RightTableAlias && a.SQLViewId == joinCol.SQLViewId);

                            if (rightTable != null)
                            {
                                descColObj.RightViewTableId = rightTable.SQLViewTableId;

                                var rightColumn = db.tQQTableColumns.FirstOrDefault(a => a.TableId == rightTable.TableId && a.ColumnName == joinCol.RightColumnName);
                                if (rightColumn != null)
                                {
                                    descColObj.RightTableColumnId = rightColumn.TableColumnId;
                                }
                                else
                                {
                                    descColObj.RightTableColumnId = null;
                                }
                            }
                            
                            db.tQQSQLViewJoinColumns.Add(descColObj);
                        }
                    }

                    // This second save persists the rebuilt join columns before the view is
                    // reloaded.
                    db.SaveChanges();
                }
                UpdateViewTablesListViewModel tablesListViewModel = new UpdateViewTablesListViewModel();

                // The view is reloaded with its columns, conditions, join columns and tables, so
                // the result reflects both saves.
                var tQQSQLView = db.tQQSQLViews.Include(v => v.tQQSQLViewColumns).Include(v => v.tQQSQLViewConditions).Include(v => v.tQQSQLViewJoinColumns).Include(v => v.tQQSQLViewTables).Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();

                if (tQQSQLView == null)
                {
                    throw new Exception(string.Format("{0} is not found.", ControllerName.View));
                }

                GetCreatedViewDetailViewModel viewModel = Mapper.Map<GetCreatedViewDetailViewModel>(tQQSQLView);

                // Controlling tables come from the saved rows, not the incoming model, so rows
                // skipped for an unknown table name do not appear.
                var tables = tQQSQLView.tQQSQLViewTables.Where(s => s.IsControllingTable == true).AsEnumerable();
                viewModel.ViewControllingTableList = tables.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                // Dependent tables are ordered by DateLastChanged. Relationship lookups below
                // treat each one as joining onto every table listed before it, so this order sets
                // which tables each lookup can relate to.
                var list = tQQSQLView.tQQSQLViewTables.Where(s => s.IsControllingTable == false).OrderBy(a => a.DateLastChanged).AsEnumerable();
                viewModel.ViewDependentTableList = list.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                // These lists hold the tables already in the view; each entry in lables is a table
                // name wrapped as N'name'.
                List<string> lables = new List<string>(); 
                List<string> alias = new List<string>();

                var database = db.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId);

                for (int i = 0; i < viewModel.ViewControllingTableList.Count; i++)
                {
                    var table = db.tQQTables.FirstOrDefault(s => s.TableId == viewModel.ViewControllingTableList[i].TableId);

                    if(table!=null)
                    {
                        viewModel.ViewControllingTableList[i].TableName = table.TableName;
                        // For example, a controlling table named Orders is added as N'Orders' next
                        // to its alias.
                        lables.Add("N'"+viewModel.ViewControllingTableList[i].TableName+"'");
                        alias.Add(viewModel.ViewControllingTableList[i].TableAlias);
                    }
                }

                // For each dependent table, relationship suggestions are fetched against the
                // tables listed so far, then the table is appended. With controlling A (alias a)
                // and dependents B (b), C (c), B is queried with relating tables N'A' and aliases
                // a, and C with N'A',N'B' and a,b.
                for (int i = 0; i < viewModel.ViewDependentTableList.Count; i++)
                {
                    var table = db.tQQTables.FirstOrDefault(s => s.TableId == viewModel.ViewDependentTableList[i].TableId);

                    if (table != null)
                    {
                        viewModel.ViewDependentTableList[i].TableName = table.TableName;

                        // The target table is passed in the same N'name' form as the relating
                        // tables.
                        var tableName = "N'" + viewModel.ViewDependentTableList[i].TableName + "'";
                        var tableAlias = viewModel.ViewDependentTableList[i].TableAlias;

                        
                        if (database != null)
                        {
                            string sql2;

                                // The relating tables and aliases are passed as single
                                // comma-separated strings built from the two lists.
                                sql2 = "SELECT * FROM public.\"fQQSearchingFKRelationShip\"(@DatabaseName, @targetTable, @targetAlias, @relatingTables, @relatingAliases);";
                                
                                NpgsqlParameter[] prms2 = new NpgsqlParameter[]
                                {
                                new NpgsqlParameter
                                {
                                    ParameterName = "@DatabaseName",
                                    Value = database.Database,
                                    Direction = ParameterDirection.Input
                                },
                                new NpgsqlParameter
                                {
                                    ParameterName = "@targetTable",
                                    Value = tableName,
                                    Direction = ParameterDirection.Input
                                },
                                new NpgsqlParameter
                                {
                                    ParameterName = "@targetAlias",
                                    Value = tableAlias,
                                    Direction = ParameterDirection.Input
                                },
                                new NpgsqlParameter
                                {
                                    ParameterName = "@relatingTables",
                                    Value = string.Join(",",lables),
                                    Direction = ParameterDirection.Input
                                },
                                new NpgsqlParameter
                                {
                                    ParameterName = "@relatingAliases",
                                    Value = string.Join(",",alias),
                                    Direction = ParameterDirection.Input
                                }
                                };

                            // The rows returned become this dependent table's OnClauses; when the
                            // database row is missing, OnClauses keeps its mapped value.
                            var relationList = _executor.ExecuteRawQuery<GetOnClauseRelationshipViewModel>(sql2, prms2);
                                viewModel.ViewDependentTableList[i].OnClauses = relationList;
                        }
                    }

                    // Appended after the lookup so a table is never related to itself, and even
                    // when the catalog lookup failed, using the mapped TableName.
                    lables.Add("N'" + viewModel.ViewDependentTableList[i].TableName + "'");
                    alias.Add(viewModel.ViewDependentTableList[i].TableAlias);

                    // Join column ids are turned into display values: aliases and table names
                    // through the view tables, column names through catalog columns, and the join
                    // type text. Each part stays unset when its lookup finds nothing.
                    for (int j = 0; j < viewModel.ViewDependentTableList[i].JoinColumn.Count; j++)
                    {
                        var leftTableId = viewModel.ViewDependentTableList[i].JoinColumn[j].LeftViewTableId;
                        var leftTable = db.tQQSQLViewTables.FirstOrDefault(s => s.SQLViewTableId == leftTableId);
                        if (leftTable != null)
                        {
                            viewModel.ViewDependentTableList[i].JoinColumn[j].LeftTableAlias = leftTable.TableAlias;
                            // Reads the table name through the view table's tQQTable navigation.
                            viewModel.ViewDependentTableList[i].JoinColumn[j].LeftTableName = leftTable.tQQTable.TableName;
                        }

                        var rightTableId = viewModel.ViewDependentTableList[i].JoinColumn[j].RightViewTableId;
                        var rightTable = db.tQQSQLViewTables.FirstOrDefault(s => s.SQLViewTableId == rightTableId);
                        if (rightTable != null)
                        {
                            viewModel.ViewDependentTableList[i].JoinColumn[j].RightTableAlias = rightTable.TableAlias;
                            viewModel.ViewDependentTableList[i].JoinColumn[j].RightTableName = rightTable.tQQTable.TableName;
                        }

                        var leftColumnId = viewModel.ViewDependentTableList[i].JoinColumn[j].LeftTableColumnId;
                        var leftColumn = db.tQQTableColumns.FirstOrDefault(s => s.TableColumnId == leftColumnId);
                        if (leftColumn != null)
                        {
                            viewModel.ViewDependentTableList[i].JoinColumn[j].LeftColumnName = leftColumn.ColumnName;
                        }

                        var rightColumnId = viewModel.ViewDependentTableList[i].JoinColumn[j].RightTableColumnId;
                        var rightColesQLViewCondition = db.tQQTableColumns.FirstOrDefault(s => s.TableColumnId == rightColumnId);
                        if (rightColesQLViewCondition != null)
                        {
                            viewModel.ViewDependentTableList[i].JoinColumn[j].RightColumnName = rightColesQLViewCondition.ColumnName;
                        }

                        var joinTypeId = viewModel.ViewDependentTableList[i].JoinColumn[j].JoinTypeId;
                        var joinType = db.tQQJoinTypes.FirstOrDefault(s => s.JoinTypeId == joinTypeId);
                        if (joinType != null)
                        {
                            viewModel.ViewDependentTableList[i].JoinColumn[j].JoinType = joinType.JoinTypeDescription;
                        }
                    }
                }


                // The result takes the controlling and dependent lists built above, including
                // their OnClauses and join display values.
                tablesListViewModel.ViewControllingTableList = viewModel.ViewControllingTableList;
                tablesListViewModel.ViewDependentTableList = viewModel.ViewDependentTableList;


                // For every view table, controlling first and then dependent, this function is
                // called with the table name and database name to list that table's columns.
                string sql = "SELECT * FROM public.\"fQQGetColumnsOfTable\"(@tableName, @DatabaseName)";
                for (int i = 0; i < viewModel.ViewControllingTableList.Count; i++)
                {
                    var table = db.tQQTables.FirstOrDefault(s => s.TableId == viewModel.ViewControllingTableList[i].TableId);
                    if (table != null)
                    {
                        viewModel.ViewControllingTableList[i].TableName = table.TableName;
                    }

                    // Each table becomes an entry of ViewSelectedTablesList, carrying its name,
                    // view table id and alias, and then receives the column rows for that table.
                    GetViewSelectedTableListViewModel model2 = new GetViewSelectedTableListViewModel
                    {
                        Table = viewModel.ViewControllingTableList[i].TableName,
                        SQLViewTableId = viewModel.ViewControllingTableList[i].SQLViewTableId,
                        TableAlias = viewModel.ViewControllingTableList[i].TableAlias
                    };

                    NpgsqlParameter[] prms = new NpgsqlParameter[]
                    {
                    new NpgsqlParameter
                    {
                       ParameterName = "@DatabaseName",
                       Value = database.Database,
                       Direction = ParameterDirection.Input
                    },
                    new NpgsqlParameter
                    {
                       ParameterName = "@tableName",
                       Value = model2.Table,
                       Direction = ParameterDirection.Input
                    }
                    };

                    // Indexing by i assumes ViewSelectedTablesList starts empty, so controlling
                    // table i sits at position i.
                    var columnsList = _executor.ExecuteRawQuery<GetViewSelectedTableColumnListViewModel>(sql, prms);
                    tablesListViewModel.ViewSelectedTablesList.Add(model2);
                    tablesListViewModel.ViewSelectedTablesList[i].Columns = columnsList;
                }

                for (int i = 0; i < viewModel.ViewDependentTableList.Count; i++)
                {
                    var table = db.tQQTables.FirstOrDefault(s => s.TableId == viewModel.ViewDependentTableList[i].TableId);
                    if (table != null)
                    {
                        viewModel.ViewDependentTableList[i].TableName = table.TableName;
                    }

                    GetViewSelectedTableListViewModel model2 = new GetViewSelectedTableListViewModel
                    {
                        Table = viewModel.ViewDependentTableList[i].TableName,
                        SQLViewTableId = viewModel.ViewDependentTableList[i].SQLViewTableId,
                        TableAlias = viewModel.ViewDependentTableList[i].TableAlias
                    };

                    NpgsqlParameter[] prms = new NpgsqlParameter[]
                    {
                    new NpgsqlParameter
                    {
                       ParameterName = "@DatabaseName",
                       Value = database.Database,
                       Direction = ParameterDirection.Input
                    },
                    new NpgsqlParameter
                    {
                       ParameterName = "@tableName",
                       Value = model2.Table,
                       Direction = ParameterDirection.Input
                    }
                    };

                    var columnsList = _executor.ExecuteRawQuery<GetViewSelectedTableColumnListViewModel>(sql, prms);
                    tablesListViewModel.ViewSelectedTablesList.Add(model2);
                    // Dependent entries follow the controlling ones, so they are offset by the
                    // controlling count; with two controlling tables, dependent i = 0 is at
                    // position 2.
                    tablesListViewModel.ViewSelectedTablesList[viewModel.ViewControllingTableList.Count + i].Columns = columnsList;
                }

                // Selected columns come from the incoming model and are not saved here. Only those
                // tied to a kept table id, or with SQLViewTableId 0, are returned.
                var viewColumnList = (from f in model.ViewSelectedColumnsList 
                                     select Mapper.Map<tQQSQLViewColumn>(f)).ToList().Where(r=> listUpdatedIDs.Any(a=>a == r.SQLViewTableId) || r.SQLViewTableId == 0);

                // The kept columns are converted to display models, then the loop fills in the
                // table alias, column name and ISDataType flag wherever the lookups succeed.
                tablesListViewModel.ViewSelectedColumnsList = (from f in viewColumnList
                                                               select Mapper.Map<GetViewColumnListViewModel>(f)).ToList();
                for (int i = 0; i < tablesListViewModel.ViewSelectedColumnsList.Count; i++)
                {
                    var viewTableId = tablesListViewModel.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTable = db.tQQSQLViewTables.FirstOrDefault(s => s.SQLViewTableId == viewTableId);
                    if (viewTable != null)
                    {
                        tablesListViewModel.ViewSelectedColumnsList[i].TableAlias = viewTable.TableAlias;
                    }

                    var columnId = tablesListViewModel.ViewSelectedColumnsList[i].TableColumnId;
                    var column = db.tQQTableColumns.FirstOrDefault(s => s.TableColumnId == columnId);
                    if (column != null)
                    {
                        tablesListViewModel.ViewSelectedColumnsList[i].ColumnName = column.ColumnName;
                        tablesListViewModel.ViewSelectedColumnsList[i].IsDataType = column.ISDataType;
                    }
                }

                // Conditions get the same filter as the selected columns, then get column name,
                // data type flag, table alias and condition type label filled in.
                var viewConditionList = (from f in model.ViewConditionsList
                                     select Mapper.Map<tQQSQLViewCondition>(f)).ToList().Where(r => listUpdatedIDs.Any(a=> a == r.SQLViewTableId) || r.SQLViewTableId == 0);
                tablesListViewModel.ViewConditionsList = (from f in viewConditionList
                                                          select Mapper.Map<GetViewConditionListViewModel>(f)).ToList();
                for (int i = 0; i < tablesListViewModel.ViewConditionsList.Count; i++)
                {
                    var columnId = tablesListViewModel.ViewConditionsList[i].TableColumnId;
                    var column = db.tQQTableColumns.FirstOrDefault(s => s.TableColumnId == columnId);
                    if (column != null)
                    {
                        tablesListViewModel.ViewConditionsList[i].ColumnName = column.ColumnName;
                        tablesListViewModel.ViewConditionsList[i].IsDataType = column.ISDataType;
                    }

                    var viewTableId = tablesListViewModel.ViewConditionsList[i].SQLViewTableId;
                    var viewTable = db.tQQSQLViewTables.FirstOrDefault(s => s.SQLViewTableId == viewTableId);
                    if (viewTable != null)
                    {
                        tablesListViewModel.ViewConditionsList[i].TableAlias = viewTable.TableAlias;
                    }

                    var conditionTypeId = tablesListViewModel.ViewConditionsList[i].ConditionTypeId;
                    var conditionType = db.tQQConditionTypes.FirstOrDefault(s => s.ConditionTypeId == conditionTypeId);
                    if (conditionType != null)
                    {
                        tablesListViewModel.ViewConditionsList[i].ConditionType = conditionType.Label;
                    }
                }

                // Uses the status navigation of the reloaded view, so it shows the status written
                // by the first save.
                tablesListViewModel.ViewStatus = tQQSQLView.tQQStatus.StatusDescription;

                return tablesListViewModel;
            }
        }
    }
}
