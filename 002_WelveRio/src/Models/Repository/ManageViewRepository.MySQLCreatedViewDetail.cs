/*
 * Assembles the full editable detail of one saved MySQL view for a user. It first checks that the
 * user is unlocked and that the database is active, and throws if either check fails. It then
 * loads the view row with its columns, conditions, join columns and tables, and maps it to a view
 * model with AutoMapper. Each id in the model is then resolved to a display name through lookup
 * queries on the same context. Stored procedures supply foreign-key ON clauses, the database's
 * table list and each table's columns. Last, it gathers the logged queries that read from this
 * view.
 */
using AutoMapper;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MySQLContext;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Table = WelveRio.Models.ModelContexts.MySQLContext.tqqtable;
using View = WelveRio.Models.ModelContexts.MySQLContext.tqqsqlview;
using ViewTable = WelveRio.Models.ModelContexts.MySQLContext.tqqsqlviewtable;
using TableColumn = WelveRio.Models.ModelContexts.MySQLContext.tqqtablecolumn;
using JoinType = WelveRio.Models.ModelContexts.MySQLContext.tqqjointype;
using ViewCondition = WelveRio.Models.ModelContexts.MySQLContext.tqqsqlviewcondition;
using ConditionType = WelveRio.Models.ModelContexts.MySQLContext.tqqconditiontype;
using ViewLog = WelveRio.Models.ModelContexts.MySQLContext.tqqsqlexec;
using WelveRio.Models.IRepository;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        /// <summary>
        /// Returns the mapped detail of view id, checked against model.DatabaseId and userId. It
        /// throws a plain Exception when the user is missing or locked out, when the database is
        /// missing or inactive, or when the view does not exist. Lookups that find no row are not
        /// errors: the field keeps whatever value the mapping gave it.
        /// </summary>
        private GetCreatedViewDetailViewModel GetDetailCreatedViewMySQL(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            // Every query and stored-procedure call below shares this one context. Navigation
            // properties such as tqqtable on a view table are read inside the loops, so they must
            // stay inside this using block.
            using (var context = new MySQLEQQueryEntities())
            {
                // A user counts as active only when LockoutEnabled is false. A matching Id with
                // lockout enabled is rejected the same way as an unknown Id.
                var user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();

                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                /* Find a database from tQQDatabase table */
                var database = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();

                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                /* Find a view from tQQSQLView table */
                var view = context.tqqsqlviews
                            .Include("tQQSQLViewColumns")
                            .Include("tQQSQLViewConditions")
                            .Include("tQQSQLViewJoinColumns")
                            .Include("tQQSQLViewTables")
                            .Where(s => s.SQLViewId == id).FirstOrDefault();

                if (view == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                /* Find Database Id from tQQDatabase table to use in stored procedures */
                var db = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                // The mapping fills the selected-column, condition, controlling-table,
                // dependent-table and join-column lists used below. The selected columns are then
                // sorted by ExcelColumn length and then ordinally, which gives spreadsheet order:
                // "B", "A", "AA" becomes "A", "B", "AA".
                var returnItem = Mapper.Map<GetCreatedViewDetailViewModel>(view);

                /* Sorting Selected Columns */
                returnItem.ViewSelectedColumnsList = returnItem.ViewSelectedColumnsList.OrderBy(p => p.ExcelColumn.Length)
                                                                                       .ThenBy(p => p.ExcelColumn, StringComparer.Ordinal)
                                                                                       .ToList();
                // StatusDescription stays null when no status row matches StatusId.
                returnItem.Status = context.tqqstatus.Where(a => a.StatusId == returnItem.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                // Controlling tables keep their loaded order. Dependent tables are sorted by
                // OrderIndex because each dependent's ON-clause search may relate only to the
                // tables processed before it.
                var ct = view.tqqsqlviewtables.Where(s => s.IsControllingTable == true).AsEnumerable();
                returnItem.ViewControllingTableList = ct.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();
                var dt = view.tqqsqlviewtables.Where(s => s.IsControllingTable == false).OrderBy(a => a.OrderIndex).AsEnumerable();
                returnItem.ViewDependentTableList = dt.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();
                // These two parallel lists grow as tables are handled, controlling tables first
                // and then dependents in order. Each name is wrapped as N'name' before it is
                // comma-joined for the procedure. Example: controlling "orders" with alias "o",
                // then dependent "items" with alias "i". The call for "items" gets "N'orders'" and
                // "o". A third dependent would get "N'orders',N'items'" and "o,i".
                var tableName = new List<string>();
                var tableAlias = new List<string>();

                /* Get ControllingTable Name */
                for (var i = 0; i < returnItem.ViewControllingTableList.Count; i++)
                {
                    var id1 = returnItem.ViewControllingTableList[i].TableId;
                    var table = context.tqqtables.Where(s => s.TableId == id1).FirstOrDefault();

                    // A controlling table whose TableId has no tqqtable row gets no name and is
                    // left out of the relating lists.
                    if (table != null)
                    {
                        returnItem.ViewControllingTableList[i].TableName = table.TableName;
                        tableName.Add("N'" + returnItem.ViewControllingTableList[i].TableName + "'");
                        tableAlias.Add(returnItem.ViewControllingTableList[i].TableAlias);
                    }
                }

                /* Get Dependent Name and On Clause Info By pQQSearchingFKRelationShip */
                for (var i = 0; i < returnItem.ViewDependentTableList.Count; i++)
                {
                    var id2 = returnItem.ViewDependentTableList[i].TableId;
                    var table = context.tqqtables.Where(s => s.TableId == id2).FirstOrDefault();

                    if (table != null)
                    {
                        returnItem.ViewDependentTableList[i].TableName = table.TableName;
                        var targetTable = "N'" + returnItem.ViewDependentTableList[i].TableName + "'";
                        var targetAlias = returnItem.ViewDependentTableList[i].TableAlias;

                        // db is looked up by the same DatabaseId that already passed the active
                        // check, so it is normally non-null here.
                        if (db != null)
                        {
                            var cmd = "call pQQSearchingFKRelationShip (@DatabaseName, @targetTable, @targetAlias, @relatingTables, @relatingAliases)";
                            var para = new MySqlParameter[]
                            {
                                new MySqlParameter { ParameterName = "@DatabaseName", Value = db.Database, Direction = ParameterDirection.Input },
                                new MySqlParameter { ParameterName = "@targetTable", Value = targetTable, Direction = ParameterDirection.Input },
                                new MySqlParameter { ParameterName = "@targetAlias", Value = targetAlias, Direction = ParameterDirection.Input },
                                new MySqlParameter { ParameterName = "@relatingTables", Value = string.Join(",", tableName), Direction = ParameterDirection.Input },
                                new MySqlParameter { ParameterName = "@relatingAliases", Value = string.Join(",", tableAlias), Direction = ParameterDirection.Input }
                            };

                            // SqlQuery maps result columns onto GetOnClauseRelationshipViewModel
                            // properties by name. ToList runs the procedure once for this
                            // dependent table.
                            var res = context.Database.SqlQuery<GetOnClauseRelationshipViewModel>(cmd, para).ToList();
                            returnItem.ViewDependentTableList[i].OnClauses = res;
                        }
                    }

                    // Unlike controlling tables, a dependent is appended even when its table
                    // lookup failed. In that case its mapped TableName is used, and a null name
                    // yields "N''".
                    tableName.Add("N'" + returnItem.ViewDependentTableList[i].TableName + "'");
                    tableAlias.Add(returnItem.ViewDependentTableList[i].TableAlias);

                    // Each join column has left and right view-table ids, left and right column
                    // ids and a join-type id. Each is resolved on its own, so one missing row
                    // leaves only its own fields unfilled.
                    for (var j = 0; j < returnItem.ViewDependentTableList[i].JoinColumn.Count; j++)
                    {
                        var leftTableId = returnItem.ViewDependentTableList[i].JoinColumn[j].LeftViewTableId;
                        var leftTableInfo = context.tqqsqlviewtables.Where(s => s.SQLViewTableId == leftTableId).FirstOrDefault();

                        if (leftTableInfo != null)
                        {
                            returnItem.ViewDependentTableList[i].JoinColumn[j].LeftTableAlias = leftTableInfo.TableAlias;
                            // The table name comes from the view table's tqqtable navigation
                            // property, not from the TableId lists built above.
                            returnItem.ViewDependentTableList[i].JoinColumn[j].LeftTableName = leftTableInfo.tqqtable.TableName;
                        }

                        var rightTableId = returnItem.ViewDependentTableList[i].JoinColumn[j].RightViewTableId;
                        var rightTableInfo = context.tqqsqlviewtables.Where(s => s.SQLViewTableId == rightTableId).FirstOrDefault();

                        if (rightTableInfo != null)
                        {
                            returnItem.ViewDependentTableList[i].JoinColumn[j].RightTableAlias = rightTableInfo.TableAlias;
                            returnItem.ViewDependentTableList[i].JoinColumn[j].RightTableName = rightTableInfo.tqqtable.TableName;
                        }

                        var leftColumnId = returnItem.ViewDependentTableList[i].JoinColumn[j].LeftTableColumnId;
                        var leftColumn = context.tqqtablecolumns.Where(s => s.TableColumnId == leftColumnId).FirstOrDefault();

                        if (leftColumn != null)
                        {
                            returnItem.ViewDependentTableList[i].JoinColumn[j].LeftColumnName = leftColumn.ColumnName;
                        }

                        var rightColumnId = returnItem.ViewDependentTableList[i].JoinColumn[j].RightTableColumnId;
                        var rightColumn = context.tqqtablecolumns.Where(s => s.TableColumnId == rightColumnId).FirstOrDefault();

                        if (rightColumn != null)
                        {
                            returnItem.ViewDependentTableList[i].JoinColumn[j].RightColumnName = rightColumn.ColumnName;
                        }

                        var joinTypeId = returnItem.ViewDependentTableList[i].JoinColumn[j].JoinTypeId;
                        var joinType = context.tqqjointypes.Where(s => s.JoinTypeId == joinTypeId).FirstOrDefault();

                        if (joinType != null)
                        {
                            returnItem.ViewDependentTableList[i].JoinColumn[j].JoinType = joinType.JoinTypeDescription;
                        }
                    }
                }

                // Each selected column gets its table alias from the view-table row and its name
                // and ISDataType flag from the column row.
                for (var i = 0; i < returnItem.ViewSelectedColumnsList.Count; i++)
                {
                    var viewTableId = returnItem.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTable = context.tqqsqlviewtables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();

                    if (viewTable != null)
                    {
                        returnItem.ViewSelectedColumnsList[i].TableAlias = viewTable.TableAlias;
                    }

                    var columnId = returnItem.ViewSelectedColumnsList[i].TableColumnId;
                    var column = context.tqqtablecolumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();

                    if (column != null)
                    {
                        returnItem.ViewSelectedColumnsList[i].ColumnName = column.ColumnName;
                        returnItem.ViewSelectedColumnsList[i].IsDataType = column.ISDataType;
                    }
                }

                // Conditions are resolved the same way. They also take their ConditionType text
                // from the Label of the condition-type row.
                for (var i = 0; i < returnItem.ViewConditionsList.Count; i++)
                {
                    var columnId = returnItem.ViewConditionsList[i].TableColumnId;
                    var columnInfo = context.tqqtablecolumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();

                    if (columnInfo != null)
                    {
                        returnItem.ViewConditionsList[i].ColumnName = columnInfo.ColumnName;
                        returnItem.ViewConditionsList[i].IsDataType = columnInfo.ISDataType;
                    }

                    var viewTableId = returnItem.ViewConditionsList[i].SQLViewTableId;
                    var viewTableInfo = context.tqqsqlviewtables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();

                    if (viewTableInfo != null)
                    {
                        returnItem.ViewConditionsList[i].TableAlias = viewTableInfo.TableAlias;
                    }

                    var conditionTypeId = returnItem.ViewConditionsList[i].ConditionTypeId;
                    var conditionTypeInfo = context.tqqconditiontypes.Where(s => s.ConditionTypeId == conditionTypeId).FirstOrDefault();

                    if (conditionTypeInfo != null)
                    {
                        returnItem.ViewConditionsList[i].ConditionType = conditionTypeInfo.Label;
                    }
                }

                // The table list and the per-table column lists are filled only when the database
                // row was found. Otherwise DatabaseTablesList and ViewSelectedTablesList stay as
                // mapped.
                if (db != null)
                {
                    var cmd = "call pQQGetListOfTables (@DatabaseName)";
                    var para = new MySqlParameter[]
                    {
                        new MySqlParameter { ParameterName = "@DatabaseName", Value = db.Database, Direction = ParameterDirection.Input }
                    };

                    var res = context.Database.SqlQuery<GetViewDatabaseTableListViewModel>(cmd, para).ToList();
                    returnItem.DatabaseTablesList = res;
                    // The same command text is reused for both column loops below, and only the
                    // parameters are rebuilt for each table.
                    cmd = "call pQQGetColumnsOfTable (@tableName, @DatabaseName)";

                    for (var i = 0; i < returnItem.ViewControllingTableList.Count; i++)
                    {
                        var selectedTableList = new GetViewSelectedTableListViewModel()
                        {
                            Table = returnItem.ViewControllingTableList[i].TableName,
                            SQLViewTableId = returnItem.ViewControllingTableList[i].SQLViewTableId,
                            TableAlias = returnItem.ViewControllingTableList[i].TableAlias
                        };

                        para = new MySqlParameter[]
                        {
                            new MySqlParameter { ParameterName = "@DatabaseName", Value = db.Database, Direction = ParameterDirection.Input },
                            new MySqlParameter { ParameterName = "@tableName", Value = selectedTableList.Table, Direction = ParameterDirection.Input }
                        };

                        var selectColumnList = context.Database.SqlQuery<GetViewSelectedTableColumnListViewModel>(cmd, para).ToList();

                        // Setting Columns through index i relies on ViewSelectedTablesList being
                        // empty before this loop, so that the i-th Add lands at index i.
                        returnItem.ViewSelectedTablesList.Add(selectedTableList);
                        returnItem.ViewSelectedTablesList[i].Columns = selectColumnList;
                    }

                    for (var i = 0; i < returnItem.ViewDependentTableList.Count; i++)
                    {
                        var selectedTableList = new GetViewSelectedTableListViewModel()
                        {
                            Table = returnItem.ViewDependentTableList[i].TableName,
                            SQLViewTableId = returnItem.ViewDependentTableList[i].SQLViewTableId,
                            TableAlias = returnItem.ViewDependentTableList[i].TableAlias
                        };

                        para = new MySqlParameter[]
                        {
                            new MySqlParameter { ParameterName = "@DatabaseName", Value = db.Database, Direction = ParameterDirection.Input },
                            new MySqlParameter { ParameterName = "@tableName", Value = selectedTableList.Table, Direction = ParameterDirection.Input }
                        };

                        var selectColumnList = context.Database.SqlQuery<GetViewSelectedTableColumnListViewModel>(cmd, para).ToList();

                        returnItem.ViewSelectedTablesList.Add(selectedTableList);
                        // Dependent entries follow the controlling ones, so their index is offset
                        // by the controlling count. With 2 controlling tables, dependent i = 0
                        // sits at index 2.
                        returnItem.ViewSelectedTablesList[returnItem.ViewControllingTableList.Count + i].Columns = selectColumnList;
                    }
                }

                // Query log rows are linked to this view by FromObjectName being equal to the
                // view's SQLName, not by an id.
                var ViewLog = context.tqqsqlexecs.Where(a => a.FromObjectName.Equals(returnItem.SQLName)).AsEnumerable();
                returnItem.QueryUsingViewList = ViewLog.Select(f => Mapper.Map<GetQueryUsingViewViewModel>(f)).ToList();

                foreach (var item in returnItem.QueryUsingViewList)
                {
                    // This runs one status lookup per logged query. A missing status leaves Status
                    // null.
                    item.Status = context.tqqstatus.Where(a => a.StatusId == item.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                }

                // The context is disposed after this return, so the returned model holds only
                // values already loaded.
                return returnItem;
            }
        }
    }
}
