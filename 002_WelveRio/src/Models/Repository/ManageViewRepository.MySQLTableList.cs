/*
 * Saves an edited SQL view definition through the MySQL-backed model and returns refreshed table,
 * column and condition lists for the editor. It runs in fixed phases on one context: validate the
 * user and database, update the view row and its status, upsert the posted tables, delete all join
 * columns and anything tied to tables not posted back, save, recreate the join columns, save
 * again, then reload and enrich the result. The ids of retained view tables, gathered during the
 * upsert, drive both the deletions and the filtering of the returned columns and conditions. Two
 * stored procedures supply foreign-key on-clauses and per-table column lists.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        /// <summary>
        /// Validates the caller and the target database, persists the view header and its table
        /// list, rebuilds all join columns from the posted dependent tables, then reloads the view
        /// and returns a view model enriched with names, aliases, on-clauses and column lists. It
        /// throws a plain Exception for an unknown or locked user or an inactive database. The
        /// selected columns and conditions in the result come from the posted model, filtered
        /// against the kept tables, not from stored rows.
        /// </summary>
        private UpdateViewTablesListViewModel UpdateTableListMySQL(UpdateCreatedViewBindingModel model, string userId)
        {
            // Every query, insert and both SaveChanges calls run on this one context, so entities
            // attached or added earlier are still tracked when later lookups and saves run.
            using (MySQLEQQueryEntities _context = new MySQLEQQueryEntities())
            {
                //check for the params

                var user = _context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                // The query above only matches users whose LockoutEnabled flag is false, so a
                // locked-out account is rejected the same way as an unknown id.
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                // Only an active database row passes this check; its Database value is read again
                // further down for the stored procedure calls.
                var db = _context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();

                if (db == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }


                // The mapped entity carries the posted SQLViewId and is attached whole below, so
                // the update writes every mapped property, not only the audit and status fields
                // set here.
                var updatedObj = AutoMapper.Mapper.Map<tqqsqlview>(model);

                var viewObj = _context.tqqsqlviews.Where(s => s.SQLViewId == updatedObj.SQLViewId);

                if (viewObj == null)
                {
                    throw new Exception("View is not found.");
                }
                // Status follows the posted lists: both controlling tables and selected columns
                // non-empty gives AllSaved, otherwise InProcess. For example, two controlling
                // tables and zero selected columns yields InProcess. The status row is found by
                // matching its description to the enum's description text; if none matches,
                // StatusId keeps whatever the mapping produced.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    var sttStr = Constants.Status.AllSaved.GetEnumDescription();
                    var sttRow = _context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttRow != null)
                        updatedObj.StatusId = sttRow.StatusId;
                }
                else
                {
                    var sttStr = Constants.Status.InProcess.GetEnumDescription();
                    var sttRow = _context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttRow != null)
                        updatedObj.StatusId = sttRow.StatusId;
                }
                // Audit fields record the validated user's name and the local server time.
                updatedObj.ChangedBy = user.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                // Attaching and then marking the entity Modified makes SaveChanges issue an UPDATE
                // for the existing view row without loading it first.
                _context.tqqsqlviews.Attach(updatedObj);
                _context.Entry(updatedObj).State = EntityState.Modified;
                // Collects the SQLViewTableId of every posted table row that already exists. The
                // cleanup queries and the column and condition filters further down treat any view
                // table whose id is not in this list as dropped.
                List<int> listUpdatedIDs = new List<int>();
                // Reads the same user again without the lockout filter. Because the check above
                // already passed, it finds the same row and supplies UserName for the table and
                // join-column audit fields.
                var userObj = _context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                // Controlling-table upsert: an SQLViewTableId of zero means a new row, and any
                // other value means an existing row to update.
                foreach (ViewTableListBindingModel item in model.ViewControllingTableList)
                {
                    var tbl = AutoMapper.Mapper.Map<tqqsqlviewtable>(item);
                    if (tbl.SQLViewTableId == 0)
                    {
                        // New rows are linked to a catalog table by name alone. When no tqqtables
                        // row has that name, the item is skipped silently, so it is neither saved
                        // nor counted in listUpdatedIDs.
                        var tableNotExist = _context.tqqtables.Where(s => s.TableName == item.TableName).FirstOrDefault();
                        if (tableNotExist != null)
                        {
                            tbl.TableId = tableNotExist.TableId;
                            tbl.DateLastChanged = DateTime.Now;
                            tbl.DateCreated = DateTime.Now;
                            tbl.CreatedBy = userObj.UserName;
                            tbl.ChangedBy = userObj.UserName;
                            // New controlling tables always get OrderIndex 1; the dependent loop
                            // below leaves OrderIndex as mapped.
                            tbl.OrderIndex = 1;
                            _context.tqqsqlviewtables.Add(tbl);
                        }
                    }
                    else
                    {
                        tbl.DateLastChanged = DateTime.Now;
                        tbl.ChangedBy = userObj.UserName;
                        // Recording the id protects this view table, and the columns and
                        // conditions tied to it, from the deletions below.
                        listUpdatedIDs.Add(tbl.SQLViewTableId);
                        _context.tqqsqlviewtables.Attach(tbl);
                        _context.Entry(tbl).State = EntityState.Modified;
                    }
                }

                // Same upsert for dependent tables, sharing listUpdatedIDs with the controlling
                // loop, except that no OrderIndex is set.
                foreach (ViewTableListBindingModel item in model.ViewDependentTableList)
                {
                    var tbl = AutoMapper.Mapper.Map<tqqsqlviewtable>(item);
                    if (tbl.SQLViewTableId == 0)
                    {
                        var tableNotExist = _context.tqqtables.Where(s => s.TableName == item.TableName).FirstOrDefault();
                        if (tableNotExist != null)
                        {
                            tbl.TableId = tableNotExist.TableId;
                            tbl.DateLastChanged = DateTime.Now;
                            tbl.DateCreated = DateTime.Now;
                            tbl.CreatedBy = userObj.UserName;
                            tbl.ChangedBy = userObj.UserName;
                            _context.tqqsqlviewtables.Add(tbl);
                        }
                    }
                    else
                    {
                        tbl.DateLastChanged = DateTime.Now;
                        tbl.ChangedBy = userObj.UserName;
                        listUpdatedIDs.Add(tbl.SQLViewTableId);
                        _context.tqqsqlviewtables.Attach(tbl);
                        _context.Entry(tbl).State = EntityState.Modified;
                    }
                }
                //delete the other join columns for this view object
                var listJoinColumns = _context.tqqsqlviewjoincolumns.Where(s => s.SQLViewId == model.SQLViewId).ToList();
                // All join columns of the view are removed unconditionally and then recreated from
                // the posted dependent tables after the first save. A dependent table posted
                // without join columns therefore ends up with none.
                _context.tqqsqlviewjoincolumns.RemoveRange(listJoinColumns);
                //delete other columns of this view; which are not part of the updated entity
                var listViewColumns = _context.tqqsqlviewcolumns.Where(s => s.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(s.SQLViewTableId.Value) && s.SQLViewTableId != null).ToList();
                // Columns with no view table are kept, and columns tied to a view table not in
                // listUpdatedIDs are removed. For example, kept ids {5, 7} and stored columns on
                // tables 5, 7 and 9 delete only the columns on table 9.
                _context.tqqsqlviewcolumns.RemoveRange(listViewColumns);

                //delete other conditions of this view; which are not part of the updated entity
                var listViewConditions = _context.tqqsqlviewconditions.Where(s => s.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(s.SQLViewTableId.Value) && s.SQLViewTableId != null).ToList();
                // Conditions are pruned by the same rule as columns, so a condition on a dropped
                // table disappears with it.
                _context.tqqsqlviewconditions.RemoveRange(listViewConditions);
                //delete other tables of this view; which are not part of the updated entity
                var listViewTables = _context.tqqsqlviewtables.Where(s => s.SQLViewId == model.SQLViewId && !listUpdatedIDs.Contains(s.SQLViewTableId)).ToList();
                // This query reads stored rows only, so tables just added in the context (still
                // with id zero) are not returned and survive. Every previously stored table whose
                // id was not posted back is removed.
                _context.tqqsqlviewtables.RemoveRange(listViewTables);

                // This save must come before the join columns are built. It writes the new
                // view-table rows and gives them real SQLViewTableId values, which the alias
                // lookups below need in order to fill LeftViewTableId and RightViewTableId.
                _context.SaveChanges();

                // If no dependent tables were posted, no join columns are recreated and the second
                // save is skipped; the deletion above still stands.
                if (model.ViewDependentTableList.Count > 0)
                {
                    foreach (ViewTableListBindingModel item in model.ViewDependentTableList)
                    {
                        foreach (ViewJoinColumnBindingModel joinCol in item.JoinColumn)
                        {
                            var joinColBinding = AutoMapper.Mapper.Map<tqqsqlviewjoincolumn>(joinCol);
                            // Forcing the id to zero makes every join column an insert, which fits
                            // because all earlier rows for the view were deleted above.
                            joinColBinding.SQLViewJoinColumnId = 0;
                            joinColBinding.DateLastChanged = DateTime.Now;
                            joinColBinding.DateCreated = DateTime.Now;
                            joinColBinding.CreatedBy = userObj.UserName;
                            joinColBinding.ChangedBy = userObj.UserName;

                            // The left side is resolved by alias among the saved view tables of
                            // the join column's own SQLViewId, and the first match wins if aliases
                            // repeat. The column is then found by name inside that table. When
                            // either lookup fails, the corresponding id keeps its mapped value.
                            var leftTableRow = _context.tqqsqlviewtables.Where(a => a.TableAlias == joinCol.LeftTableAlias && a.SQLViewId == joinCol.SQLViewId).FirstOrDefault();
                            if (leftTableRow != null)
                            {
                                joinColBinding.LeftViewTableId = leftTableRow.SQLViewTableId;

                                var leftColumnRow = _context.tqqtablecolumns.Where(a => a.TableId == leftTableRow.TableId && a.ColumnName == joinCol.LeftColumnName).FirstOrDefault();
                                if (leftColumnRow != null)
                                {
                                    joinColBinding.LeftTableColumnId = leftColumnRow.TableColumnId;
                                }
                            }

                            // The right side is resolved the same way as the left: view table by
                            // alias, then column by name within that table.
                            var rightTableRow = _context.tqqsqlviewtables.Where(a => a.TableAlias == joinCol.RightTableAlias && a.SQLViewId == joinCol.SQLViewId).FirstOrDefault();
                            if (rightTableRow != null)
                            {
                                joinColBinding.RightViewTableId = rightTableRow.SQLViewTableId;

                                var rightColumnRow = _context.tqqtablecolumns.Where(a => a.TableId == rightTableRow.TableId && a.ColumnName == joinCol.RightColumnName).FirstOrDefault();
                                if (rightColumnRow != null)
                                {
                                    joinColBinding.RightTableColumnId = rightColumnRow.TableColumnId;
                                }
                            }
                            // Queued only; the rows are written by the SaveChanges after both
                            // loops.
                            _context.tqqsqlviewjoincolumns.Add(joinColBinding);
                        }
                    }
                    _context.SaveChanges();
                }


                UpdateViewTablesListViewModel viewActItem = new UpdateViewTablesListViewModel();

                // Reloads the view after both saves so the table list reflects the inserts and
                // deletions. The Include strings name the related collections fetched with it.
                var viewObject = _context.tqqsqlviews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions").Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables").Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();

                if (viewObject == null)
                {
                    throw new Exception("View is not found.");
                }
                var updatedViewObj = AutoMapper.Mapper.Map<GetCreatedViewDetailViewModel>(viewObject);

                // Controlling tables come back in stored order. Dependent tables are ordered by
                // DateLastChanged, which fixes the order in which foreign-key relationships are
                // searched below.
                var tableList = viewObject.tqqsqlviewtables.Where(s => s.IsControllingTable == true).AsEnumerable();
                updatedViewObj.ViewControllingTableList = tableList.Select(f => AutoMapper.Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                var depTableList = viewObject.tqqsqlviewtables.Where(s => s.IsControllingTable == false).OrderBy(a => a.DateLastChanged).AsEnumerable();
                updatedViewObj.ViewDependentTableList = depTableList.Select(f => AutoMapper.Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                // These two lists accumulate, as N'name' literals and as aliases, every table
                // placed so far; each dependent table is matched against their current contents.
                List<string> targetTableNames = new List<string>();
                List<string> targetTableAliases = new List<string>();
                // Second lookup of the same database, this time without the IsActive filter; its
                // Database value is passed to every stored procedure call below.
                var dbSpace = _context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                // Controlling tables seed the lists. A table whose TableId has no catalog row is
                // left out of them, and its name stays as mapped.
                for (int i = 0; i < updatedViewObj.ViewControllingTableList.Count; i++)
                {
                    var tableId = updatedViewObj.ViewControllingTableList[i].TableId;
                    var tableObj = _context.tqqtables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tableObj != null)
                    {
                        updatedViewObj.ViewControllingTableList[i].TableName = tableObj.TableName;
                        targetTableNames.Add($"N'{updatedViewObj.ViewControllingTableList[i].TableName}'");
                        targetTableAliases.Add(updatedViewObj.ViewControllingTableList[i].TableAlias);
                    }
                }
                // Each dependent table is searched against the controlling tables plus the
                // dependents before it. For example, with controlling A (alias a) and dependents B
                // (b) then C (c), B is searched against "N'A'" and "a", and C against "N'A',N'B'"
                // and "a,b".
                for (int i = 0; i < updatedViewObj.ViewDependentTableList.Count; i++)
                {
                    var tableId = updatedViewObj.ViewDependentTableList[i].TableId;
                    var tableObj = _context.tqqtables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tableObj != null)
                    {
                        updatedViewObj.ViewDependentTableList[i].TableName = tableObj.TableName;
                        var viewTableName = $"N'{updatedViewObj.ViewDependentTableList[i].TableName}'";
                        var viewTableAlias = updatedViewObj.ViewDependentTableList[i].TableAlias;
                        if (dbSpace != null)
                        {
                            // Values go in as parameters. The procedure's result rows are mapped
                            // by column name to GetOnClauseRelationshipViewModel and stored as the
                            // table's OnClauses; the call is skipped when the catalog table or
                            // database row is missing.
                            string sqlSt = $"call pQQSearchingFKRelationShip (@DatabaseName, @targetTable, @targetAlias, @relatingTables, @relatingAliases);";
                            MySqlParameter[] param =
                                  {
                                        new MySqlParameter
                                            {
                                                    ParameterName = "@DatabaseName",
                                                    Value = dbSpace.Database,
                                                    Direction = ParameterDirection.Input,
                                            },
                                        new MySqlParameter
                                            {
                                                    ParameterName = "@targetTable",
                                                    Value = viewTableName,
                                                    Direction = ParameterDirection.Input,
                                            },
                                        new MySqlParameter
                                            {
                                                    ParameterName = "@targetAlias",
                                                    Value = viewTableAlias,
                                                    Direction = ParameterDirection.Input,
                                            },
                                        new MySqlParameter
                                            {
                                                    ParameterName = "@relatingTables",
                                                    Value = $"{String.Join(",", targetTableNames)}",
                                                    Direction = ParameterDirection.Input,
                                            },
                                         new MySqlParameter
                                            {
                                                    ParameterName = "@relatingAliases",
                                                    Value = $"{String.Join(",", targetTableAliases)}",
                                                    Direction = ParameterDirection.Input,
                                            },
                                    };
                            var onClauses = _context.Database.SqlQuery<GetOnClauseRelationshipViewModel>(sqlSt, param).ToList();
                            updatedViewObj.ViewDependentTableList[i].OnClauses = onClauses;
                        }
                    }

                    // Appended after the search, so a table is not compared with itself. It is
                    // appended even when its catalog row was missing, in which case the name is
                    // whatever the mapping produced.
                    targetTableNames.Add($"N'{updatedViewObj.ViewDependentTableList[i].TableName}'");
                    targetTableAliases.Add(updatedViewObj.ViewDependentTableList[i].TableAlias);
                    // Fills display fields on each join column: table aliases and names through
                    // the stored view-table ids, column names through the table-column ids, and
                    // the join type description. Any id with no matching row leaves that field as
                    // mapped.
                    for (int k = 0; k < updatedViewObj.ViewDependentTableList[i].JoinColumn.Count; k++)
                    {

                        var leftTableId = updatedViewObj.ViewDependentTableList[i].JoinColumn[k].LeftViewTableId;
                        var leftTableObj = _context.tqqsqlviewtables.Where(s => s.SQLViewTableId == leftTableId).FirstOrDefault();
                        if (leftTableObj != null)
                        {
                            updatedViewObj.ViewDependentTableList[i].JoinColumn[k].LeftTableAlias = leftTableObj.TableAlias;
                            // The catalog table name is read through the view table's tqqtable
                            // navigation property.
                            updatedViewObj.ViewDependentTableList[i].JoinColumn[k].LeftTableName = leftTableObj.tqqtable.TableName;
                        }

                        var rightTableId = updatedViewObj.ViewDependentTableList[i].JoinColumn[k].RightViewTableId;
                        var rightTableObj = _context.tqqsqlviewtables.Where(s => s.SQLViewTableId == rightTableId).FirstOrDefault();
                        if (rightTableObj != null)
                        {
                            updatedViewObj.ViewDependentTableList[i].JoinColumn[k].RightTableAlias = rightTableObj.TableAlias;
                            updatedViewObj.ViewDependentTableList[i].JoinColumn[k].RightTableName = rightTableObj.tqqtable.TableName;
                        }

                        var leftColumnId = updatedViewObj.ViewDependentTableList[i].JoinColumn[k].LeftTableColumnId;
                        var leftColumnObj = _context.tqqtablecolumns.Where(s => s.TableColumnId == leftColumnId).FirstOrDefault();
                        if (leftColumnObj != null)
                        {
                            updatedViewObj.ViewDependentTableList[i].JoinColumn[k].LeftColumnName = leftColumnObj.ColumnName;
                        }

                        var rightColumnId = updatedViewObj.ViewDependentTableList[i].JoinColumn[k].RightTableColumnId;
                        var rightColumnObj = _context.tqqtablecolumns.Where(s => s.TableColumnId == rightColumnId).FirstOrDefault();
                        if (rightColumnObj != null)
                        {
                            updatedViewObj.ViewDependentTableList[i].JoinColumn[k].RightColumnName = rightColumnObj.ColumnName;
                        }

                        var joinTypeId = updatedViewObj.ViewDependentTableList[i].JoinColumn[k].JoinTypeId;
                        var joinTypeObj = _context.tqqjointypes.Where(s => s.JoinTypeId == joinTypeId).FirstOrDefault();
                        if (joinTypeObj != null)

                        {
                            updatedViewObj.ViewDependentTableList[i].JoinColumn[k].JoinType = joinTypeObj.JoinTypeDescription;
                        }


                    }
                }

                // These assign the same list objects rather than copies, so the TableName updates
                // made in the loops below also show up in the returned result.
                viewActItem.ViewControllingTableList = updatedViewObj.ViewControllingTableList;
                viewActItem.ViewDependentTableList = updatedViewObj.ViewDependentTableList;

                // Procedure that returns the column list of one table in the named database; the
                // same command text is reused for every table, with a fresh parameter array per
                // call.
                string spName = "call pQQGetColumnsOfTable (@tableName, @DatabaseName)";



                // Controlling tables get their rows in ViewSelectedTablesList first; their names
                // are looked up again, although the loops above already set them.
                for (int i = 0; i < updatedViewObj.ViewControllingTableList.Count; i++)
                {
                    var tableId = updatedViewObj.ViewControllingTableList[i].TableId;
                    var tableObj = _context.tqqtables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tableObj != null)
                    {
                        updatedViewObj.ViewControllingTableList[i].TableName = tableObj.TableName;
                    }
                    GetViewSelectedTableListViewModel row = new GetViewSelectedTableListViewModel() { Table = updatedViewObj.ViewControllingTableList[i].TableName, SQLViewTableId = updatedViewObj.ViewControllingTableList[i].SQLViewTableId, TableAlias = updatedViewObj.ViewControllingTableList[i].TableAlias };

                    MySqlParameter[] param =
                    {
                                        new MySqlParameter
                                            {
                                                    ParameterName = "@DatabaseName",
                                                    Value = dbSpace.Database,
                                                    Direction = ParameterDirection.Input,
                                            },

                                        new MySqlParameter
                                            {
                                                    ParameterName = "@tableName",
                                                    Value = row.Table,
                                                    Direction = ParameterDirection.Input,
                                            }
                                    };


                    // Columns are assigned by index i. That matches the row just added only while
                    // the list started empty, because controlling rows are the first ones
                    // appended.
                    var listData = _context.Database.SqlQuery<GetViewSelectedTableColumnListViewModel>(spName, param).ToList();
                    viewActItem.ViewSelectedTablesList.Add(row);
                    viewActItem.ViewSelectedTablesList[i].Columns = listData;

                }

                // Dependent rows follow the controlling ones in ViewSelectedTablesList, so each
                // row's columns are set on the last element rather than at index i. For example,
                // with two controlling tables, dependent i = 0 lands at index 2.
                for (int i = 0; i < updatedViewObj.ViewDependentTableList.Count; i++)
                {
                    var tableId = updatedViewObj.ViewDependentTableList[i].TableId;
                    var tableObj = _context.tqqtables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (tableObj != null)
                    {
                        updatedViewObj.ViewDependentTableList[i].TableName = tableObj.TableName;
                    }

                    GetViewSelectedTableListViewModel row = new GetViewSelectedTableListViewModel() { Table = updatedViewObj.ViewDependentTableList[i].TableName, SQLViewTableId = updatedViewObj.ViewDependentTableList[i].SQLViewTableId, TableAlias = updatedViewObj.ViewDependentTableList[i].TableAlias };
                    MySqlParameter[] param =
                    {
                                        new MySqlParameter
                                            {
                                                    ParameterName = "@DatabaseName",
                                                    Value = dbSpace.Database,
                                                    Direction = ParameterDirection.Input,
                                            },
                                        new MySqlParameter
                                            {
                                                    ParameterName = "@tableName",
                                                    Value = row.Table,
                                                    Direction = ParameterDirection.Input,
                                            }
                                    };


                    var listData = _context.Database.SqlQuery<GetViewSelectedTableColumnListViewModel>(spName, param).ToList();
                    viewActItem.ViewSelectedTablesList.Add(row);
                    viewActItem.ViewSelectedTablesList[viewActItem.ViewSelectedTablesList.Count - 1].Columns = listData;

                }


                // Selected columns echo the posted list, not stored rows. A column is kept when
                // its SQLViewTableId is zero or is in listUpdatedIDs. For example, kept ids {5, 7}
                // and posted columns on tables 5, 0 and 9 keep the first two and drop the third.
                var selectedColumns = model.ViewSelectedColumnsList.Select(f => AutoMapper.Mapper.Map<tQQSQLViewColumn>(f)).Where(r => ((!listUpdatedIDs.Any(a => a == r.SQLViewTableId) && r.SQLViewTableId == 0) || listUpdatedIDs.Any(a => a == r.SQLViewTableId))).ToList();
                viewActItem.ViewSelectedColumnsList = selectedColumns.Select(f => AutoMapper.Mapper.Map<GetViewColumnListViewModel>(f)).ToList();

                for (int i = 0; i < viewActItem.ViewSelectedColumnsList.Count; i++)
                {

                    // The alias comes from the stored view table; for an id of zero no row
                    // matches, so the alias stays as posted.
                    var viewTableId = viewActItem.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTableObj = _context.tqqsqlviewtables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTableObj != null)
                    {
                        viewActItem.ViewSelectedColumnsList[i].TableAlias = viewTableObj.TableAlias;
                    }


                    // Column name and ISDataType are taken from the catalog column when its id
                    // matches.
                    var columnId = viewActItem.ViewSelectedColumnsList[i].TableColumnId;
                    var columnObj = _context.tqqtablecolumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (columnObj != null)
                    {
                        viewActItem.ViewSelectedColumnsList[i].ColumnName = columnObj.ColumnName;
                        viewActItem.ViewSelectedColumnsList[i].IsDataType = columnObj.ISDataType;
                    }


                }

                // Conditions are filtered by the same zero-or-kept rule as the selected columns.
                var viewConditionsListM = model.ViewConditionsList.Select(f => AutoMapper.Mapper.Map<tQQSQLViewCondition>(f)).Where(r => ((!listUpdatedIDs.Any(a => a == r.SQLViewTableId) && r.SQLViewTableId == 0) || listUpdatedIDs.Any(a => a == r.SQLViewTableId))).ToList();

                viewActItem.ViewConditionsList = viewConditionsListM.Select(f => AutoMapper.Mapper.Map<GetViewConditionListViewModel>(f)).ToList();

                // Each condition gets its column name and type, its table alias and its
                // condition-type Label; an unmatched id leaves that field as mapped.
                for (int i = 0; i < viewActItem.ViewConditionsList.Count; i++)
                {
                    var columnId = viewActItem.ViewConditionsList[i].TableColumnId;
                    var columnObj = _context.tqqtablecolumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (columnObj != null)
                    {
                        viewActItem.ViewConditionsList[i].ColumnName = columnObj.ColumnName;
                        viewActItem.ViewConditionsList[i].IsDataType = columnObj.ISDataType;
                    }
                    var viewTableId = viewActItem.ViewConditionsList[i].SQLViewTableId;
                    var viewTableObj = _context.tqqsqlviewtables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTableObj != null)
                    {
                        viewActItem.ViewConditionsList[i].TableAlias = viewTableObj.TableAlias;
                    }
                    var conditionTypeId = viewActItem.ViewConditionsList[i].ConditionTypeId;
                    var conditionObj = _context.tqqconditiontypes.Where(s => s.ConditionTypeId == conditionTypeId).FirstOrDefault();
                    if (conditionObj != null)
                    {
                        viewActItem.ViewConditionsList[i].ConditionType = conditionObj.Label;
                    }

                }


                // The status text is read through the reloaded view's tqqstatu navigation
                // property, so it reflects the StatusId chosen near the top.
                viewActItem.ViewStatus = viewObject.tqqstatu.StatusDescription;
                return viewActItem;

            }

        }
    }
}
