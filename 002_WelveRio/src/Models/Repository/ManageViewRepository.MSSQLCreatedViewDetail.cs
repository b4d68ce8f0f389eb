/*
 * Builds the full detail model for one saved SQL Server view definition, after confirming that the
 * requesting user exists with lockout not enabled and that the requested database is active. The
 * view row and its child collections are loaded together and mapped with AutoMapper. Each mapped
 * list is then filled in by per-item lookups for table names, aliases, column names, join types
 * and condition types. Dependent tables are walked in OrderIndex order while lists of
 * already-placed tables and aliases grow, so the stored procedure that proposes ON clauses only
 * sees tables placed before the current one. Finally the method adds live table and column lists
 * from the target database and the executions that read from this view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveRio.Models.ModelContexts.SQLServerContext;
using AutoMapper;
using WelveRio.Models.IRepository;
using static System.StringComparer;
using System.Data.SqlClient;
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {

        /// <summary>
        /// Takes id as the SQLViewId and model.DatabaseId as the target database, and throws a
        /// plain Exception when the user, database or view is missing. Every lookup and procedure
        /// call uses the single context opened below, which is disposed on return or throw; lookups
        /// run as one query per list item.
        /// </summary>
        private GetCreatedViewDetailViewModel GetDetailCreatedViewMSSQL(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            using (var pelriMex = new SQLServerEQQueryEntities())
            {
                // A user row whose LockoutEnabled flag is true counts as not found, so it raises
                // the same error as an unknown id.
                var resultUserId = pelriMex.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (resultUserId == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                // Only rows with IsActive set pass; an inactive database gets the same error as a
                // missing one.
                var datatable = pelriMex.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if(datatable == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The Include calls load the columns, conditions, join columns and view tables
                // together with the view, so the mapping below works on populated collections.
                var queryLists = pelriMex.tQQSQLViews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions").Include("tQQSQLViewJoinColumns")
                    .Include("tQQSQLViewTables").Where(s => s.SQLViewId == id).FirstOrDefault();

                if (queryLists == null)
                {
                    // Produces the message "View is not found." for an unknown id.
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                // Fetches the same database row again without the IsActive filter; the later null
                // checks test this variable, not the one checked above.
                var database = pelriMex.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                var result = AutoMapper.Mapper.Map<GetCreatedViewDetailViewModel>(queryLists);
                // Sorting by length and then ordinal text gives spreadsheet-style column order:
                // for example "AA", "B", "A" becomes "A", "B", "AA", because shorter letter codes
                // always come first. A null ExcelColumn would throw here.
                result.ViewSelectedColumnsList = result.ViewSelectedColumnsList.OrderBy(p => p.ExcelColumn.Length).ThenBy(p => p.ExcelColumn, Ordinal).ToList();
                // Yields null when no status row matches StatusId.
                result.Status = pelriMex.tQQStatus.Where(a => a.StatusId == result.StatusId).Select(a => a.StatusDescription).FirstOrDefault();

                // Controlling tables keep the order the collection returns; only dependent tables
                // are sorted.
                var viewTablesColumnsResult = queryLists.tQQSQLViewTables.Where(s => s.IsControllingTable == true).AsEnumerable();
                result.ViewControllingTableList = viewTablesColumnsResult.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();


                // OrderIndex order matters, because each dependent table's ON clause search is
                // given only the tables placed before it.
                var dependentTables = queryLists.tQQSQLViewTables.Where(s => s.IsControllingTable == false).OrderBy(a => a.OrderIndex).AsEnumerable();
                result.ViewDependentTableList = dependentTables.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();


                // These two lists stay parallel: usedColumns holds table names as N-prefixed
                // quoted literals and usedAliases holds the matching aliases, and both are
                // comma-joined for the relationship procedure.
                List<string> usedColumns = new List<string>();
                List<string> usedAliases = new List<string>();
                for (int i = 0; i < result.ViewControllingTableList.Count; i++)
                {
                    var id1 = result.ViewControllingTableList[i].TableId;
                    var table = pelriMex.tQQTables.Where(s => s.TableId == id1).FirstOrDefault();
                    // A controlling table whose TableId has no row keeps its mapped name and is
                    // left out of both used lists.
                    if (table != null)
                    {
                        result.ViewControllingTableList[i].TableName = table.TableName;
                        usedColumns.Add("N'" + result.ViewControllingTableList[i].TableName + "'");
                        usedAliases.Add(result.ViewControllingTableList[i].TableAlias);
                    }
                }

                for (int i = 0; i < result.ViewDependentTableList.Count; i++)
                {
                    var id1 = result.ViewDependentTableList[i].TableId;
                    var table = pelriMex.tQQTables.Where(s => s.TableId == id1).FirstOrDefault();

                    if(table != null)
                    {
                        result.ViewDependentTableList[i].TableName = table.TableName;
                        // The name is wrapped in the same literal form as the used list, for
                        // example Orders becomes N'Orders'.
                        var sql_targetTable = "N'" + result.ViewDependentTableList[i].TableName + "'";
                        var sql_targetAlias = result.ViewDependentTableList[i].TableAlias;

                        if (database != null)
                        {
                            var sql = "pQQSearchingFKRelationShip @Database, @targetTable, @targetAlias, @relatingTables, @relatingAliases";

                            // The procedure gets the target and every table placed so far.
                            // Example: controlling Customers with alias c, then dependents Orders
                            // and Items. Orders is sent with relatingTables N'Customers' and
                            // aliases c. Items is then sent with N'Customers',N'Orders' and the
                            // aliases of both.
                            var results = Enumerable.ToList<GetOnClauseRelationshipViewModel>(pelriMex.Database.SqlQuery<GetOnClauseRelationshipViewModel>(sql,
               new SqlParameter[] {
                    new SqlParameter(){ ParameterName = "@Database", Value = database.Database, Direction=System.Data.ParameterDirection.Input },
                    new SqlParameter(){ ParameterName = "@targetTable", Value = sql_targetTable, Direction=System.Data.ParameterDirection.Input },
                    new SqlParameter(){ ParameterName = "@targetAlias", Value = sql_targetAlias, Direction=System.Data.ParameterDirection.Input },
                    new SqlParameter(){ ParameterName = "@relatingTables", Value = string.Join(",", usedColumns), Direction=System.Data.ParameterDirection.Input },
                    new SqlParameter(){ ParameterName = "@relatingAliases", Value = string.Join(",", usedAliases), Direction=System.Data.ParameterDirection.Input }
               }));
                            // The returned candidates replace the OnClauses list of this dependent
                            // table.
                            result.ViewDependentTableList[i].OnClauses = results;
                        }
                    }

                    // Appended even when the table lookup failed, using whatever TableName the
                    // mapping produced, so later dependents still see this alias.
                    usedColumns.Add("N'" + result.ViewDependentTableList[i].TableName + "'");
                    usedAliases.Add(result.ViewDependentTableList[i].TableAlias);

                    // Each id in a join column is resolved on its own; an id with no match leaves
                    // its name, alias or join type field as mapped.
                    for (int x = 0; x < result.ViewDependentTableList[i].JoinColumn.Count; x++)
                    {
                        var leftTableId = result.ViewDependentTableList[i].JoinColumn[x].LeftViewTableId;
                        var viewLeft = pelriMex.tQQSQLViewTables.Where(s => s.SQLViewTableId == leftTableId).FirstOrDefault();
                        if (viewLeft != null)
                        {
                            result.ViewDependentTableList[i].JoinColumn[x].LeftTableAlias = viewLeft.TableAlias;
                            // The table name comes through the view table's tQQTable navigation,
                            // not from tQQTables directly.
                            result.ViewDependentTableList[i].JoinColumn[x].LeftTableName = viewLeft.tQQTable.TableName;
                        }
                        var rightTableId = result.ViewDependentTableList[i].JoinColumn[x].RightViewTableId;
                        var viewRight = pelriMex.tQQSQLViewTables.Where(s => s.SQLViewTableId == rightTableId).FirstOrDefault();
                        if (viewRight != null)
                        {
                            result.ViewDependentTableList[i].JoinColumn[x].RightTableAlias = viewRight.TableAlias;
                            result.ViewDependentTableList[i].JoinColumn[x].RightTableName = viewRight.tQQTable.TableName;
                        }

                        var leftColumnId = result.ViewDependentTableList[i].JoinColumn[x].LeftTableColumnId;
                        var columnLeft = pelriMex.tQQTableColumns.Where(s => s.TableColumnId == leftColumnId).FirstOrDefault();
                        if (columnLeft != null)
                        {
                            result.ViewDependentTableList[i].JoinColumn[x].LeftColumnName = columnLeft.ColumnName;
                        }

                        var rightColumnId = result.ViewDependentTableList[i].JoinColumn[x].RightTableColumnId;
                        var columnRight = pelriMex.tQQTableColumns.Where(s => s.TableColumnId == rightColumnId).FirstOrDefault();
                        if (columnRight != null)
                        {
                            result.ViewDependentTableList[i].JoinColumn[x].RightColumnName = columnRight.ColumnName;
                        }

                        var joinTypeId = result.ViewDependentTableList[i].JoinColumn[x].JoinTypeId;
                        var joinType = pelriMex.tQQJoinTypes.Where(s => s.JoinTypeId == joinTypeId).FirstOrDefault();
                        if (joinType != null)
                        {
                            result.ViewDependentTableList[i].JoinColumn[x].JoinType = joinType.JoinTypeDescription;
                        }
                    }
                }

                // Columns
                for (int i = 0; i < result.ViewSelectedColumnsList.Count; i++)
                {
                    // Selected columns take their alias from the owning view table, then their
                    // name and data-type flag from the catalogue column.
                    var viewTableId = result.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTable = pelriMex.tQQSQLViewTables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTable != null)
                    {
                        result.ViewSelectedColumnsList[i].TableAlias = viewTable.TableAlias;
                    }

                    var columnId = result.ViewSelectedColumnsList[i].TableColumnId;
                    var column = pelriMex.tQQTableColumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (column != null)
                    {
                        result.ViewSelectedColumnsList[i].ColumnName = column.ColumnName;
                        // The entity's ISDataType value is copied into IsDataType.
                        result.ViewSelectedColumnsList[i].IsDataType = column.ISDataType;
                    }

                }

                // Conditions
                for (int i = 0; i < result.ViewConditionsList.Count; i++)
                {
                    // Conditions are resolved like selected columns, and also take a label from
                    // the condition type.
                    var columnId = result.ViewConditionsList[i].TableColumnId;
                    var column = pelriMex.tQQTableColumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (column != null)
                    {
                        result.ViewConditionsList[i].ColumnName = column.ColumnName;
                        result.ViewConditionsList[i].IsDataType = column.ISDataType;
                    }

                    var viewTableId = result.ViewConditionsList[i].SQLViewTableId;
                    var viewTable = pelriMex.tQQSQLViewTables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTable != null)
                    {
                        result.ViewConditionsList[i].TableAlias = viewTable.TableAlias;
                    }

                    var conditionTypeId = result.ViewConditionsList[i].ConditionTypeId;
                    var conditionType = pelriMex.tQQConditionTypes.Where(s => s.ConditionTypeId == conditionTypeId).FirstOrDefault();
                    if (conditionType != null)
                    {
                        // The condition type's Label, not an id, is what the model exposes.
                        result.ViewConditionsList[i].ConditionType = conditionType.Label;
                    }
                }

                // dynamic tableColumns
                if (database != null)
                {
                    // Lists the tables of the target database and schema; this list feeds
                    // DatabaseTablesList and does not depend on the view's own tables.
                    var sql = "pQQGetListOfTables @Database, @Schema";
                    var results = Enumerable.ToList<GetViewDatabaseTableListViewModel>(pelriMex.Database.SqlQuery<GetViewDatabaseTableListViewModel>(sql,
           new SqlParameter[] {
                    new SqlParameter(){ ParameterName = "@Database", Value = database.Database, Direction=System.Data.ParameterDirection.Input },
                    new SqlParameter(){ ParameterName = "@Schema", Value = database.Schema, Direction=System.Data.ParameterDirection.Input }
           }));
                    result.DatabaseTablesList = results;

                    // Controlling tables are added to ViewSelectedTablesList first and dependent
                    // tables after them, each with the live columns returned for its resolved
                    // name.
                    for (int i = 0; i < result.ViewControllingTableList.Count; i++)
                    {
                        GetViewSelectedTableListViewModel newTable = new GetViewSelectedTableListViewModel();
                        newTable.Table = result.ViewControllingTableList[i].TableName;
                        newTable.SQLViewTableId = result.ViewControllingTableList[i].SQLViewTableId;
                        newTable.TableAlias = result.ViewControllingTableList[i].TableAlias;

                        var sql1 = "pQQGetColumnsOfTable @table, @Database, @Schema";
                        var results1 = Enumerable.ToList<GetViewSelectedTableColumnListViewModel>(pelriMex.Database.SqlQuery<GetViewSelectedTableColumnListViewModel>(sql1,
                       new SqlParameter[] {
                            new SqlParameter(){ ParameterName = "@Database", Value = database.Database, Direction=System.Data.ParameterDirection.Input },
                            new SqlParameter(){ ParameterName = "@Schema", Value = database.Schema, Direction=System.Data.ParameterDirection.Input },
                            new SqlParameter(){ ParameterName = "@table", Value = newTable.Table, Direction=System.Data.ParameterDirection.Input }
                       }));

                        // Because the new entry is appended before its columns are set, indexing
                        // by i only reaches it when ViewSelectedTablesList held nothing before
                        // this loop.
                        result.ViewSelectedTablesList.Add(newTable);
                        result.ViewSelectedTablesList[i].Columns = results1;
                    }


                    // Dependent tables follow in the same OrderIndex order used for the ON clause
                    // search.
                    for (int i = 0; i < result.ViewDependentTableList.Count; i++)
                    {
                        GetViewSelectedTableListViewModel newTable = new GetViewSelectedTableListViewModel();
                        newTable.Table = result.ViewDependentTableList[i].TableName;
                        newTable.SQLViewTableId = result.ViewDependentTableList[i].SQLViewTableId;
                        newTable.TableAlias = result.ViewDependentTableList[i].TableAlias;


                        var sql1 = "pQQGetColumnsOfTable @table, @Database, @Schema";
                        var results1 = Enumerable.ToList<GetViewSelectedTableColumnListViewModel>(pelriMex.Database.SqlQuery<GetViewSelectedTableColumnListViewModel>(sql1,
                       new SqlParameter[] {
                            new SqlParameter(){ ParameterName = "@Database", Value = database.Database, Direction=System.Data.ParameterDirection.Input },
                            new SqlParameter(){ ParameterName = "@Schema", Value = database.Schema, Direction=System.Data.ParameterDirection.Input },
                            new SqlParameter(){ ParameterName = "@table", Value = newTable.Table, Direction=System.Data.ParameterDirection.Input }
                       }));

                        result.ViewSelectedTablesList.Add(newTable);
                        // Count - 1 addresses the entry just appended, whatever the list held
                        // before.
                        result.ViewSelectedTablesList[result.ViewSelectedTablesList.Count - 1].Columns = results1;
                    }
                }

                // Query Using View Usage
                var queryUsingViewLists = pelriMex.tQQSQLExecs.Where(a => a.FromObjectName.Equals(result.SQLName)).AsEnumerable();
                // Executions whose FromObjectName equals this view's SQLName are mapped into the
                // usage list; a view with no uses gives an empty list.
                result.QueryUsingViewList = queryUsingViewLists.Select(f => Mapper.Map<GetQueryUsingViewViewModel>(f)).ToList();
                foreach (var item in result.QueryUsingViewList)
                {
                    // One status query runs per execution, and the result is null when no status
                    // row matches.
                    item.Status = pelriMex.tQQStatus.Where(a => a.StatusId == item.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                }

                // The result is returned while the context is still open, so every field is
                // already filled in before disposal.
                return result;
            }
        }
    }
}
