/*
 * Manages saved SQL Server views for the repository: one method moves a view to a new status, and
 * the other builds and runs the view's SQL script. The status method checks the user, database and
 * view, refuses to move a view out of a locked status, and checks the license before a move to
 * Active. The generate method loads a view with its tables, joins, selected columns and
 * conditions, and fills in names from the lookup tables. It then passes the result to
 * ViewGenerator, runs the drop and create statements, stores the script with the Generated status,
 * and writes the script to a .sql file. Each method opens its own context and disposes of it
 * before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Helpers;
using System.Data.Entity;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {

        /// <summary>
        /// Returns false without saving when the current status is locked. Throws when the user,
        /// database or view is missing or inactive, or when the license limit would be exceeded.
        /// Otherwise saves, and the result tells whether any rows were written.
        /// </summary>
        private BooleanViewModel UpdateViewStatusMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
            {
                // A user counts as inactive when LockoutEnabled is true, so a locked-out user is
                // treated the same as an unknown id.
                var user = context.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();

                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // The database record is needed later, because its Database value is passed to the
                // license check.
                var database = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var updatedObj = context.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();

                if (updatedObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                var res = new BooleanViewModel(false);
                // If either status id has no matching row, the status change is skipped, but
                // ChangedBy and DateLastChanged below are still saved.
                var oldStatus = context.tQQStatus.Where(a => a.StatusId == updatedObj.StatusId).FirstOrDefault();
                var newStatus = context.tQQStatus.Where(a => a.StatusId == model.NewStatusId).FirstOrDefault();
                if (oldStatus != null && newStatus != null)
                {
                    // Statuses are compared by their description text, not by id, so these strings
                    // must match the descriptions stored in the status table.
                    var statusSet = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var statusSave = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var statusVoid = Utility.GetEnumDescription(Constants.Status.Void);

                    // The check that follows uses substring matching. An old description that
                    // contains any of these three strings blocks the change, even if it is longer
                    // than the string.
                    List<string> uneditableStatus = new List<string>();
                    uneditableStatus.Add(statusSet);
                    uneditableStatus.Add(statusSave);
                    uneditableStatus.Add(statusVoid);

                    //simple condition :You cannot change your status itself
                    if (!uneditableStatus.Any(oldStatus.StatusDescription.Contains))
                    {
                        // Only a move to Active is checked against the license. A move to any
                        // other status skips the check.
                        if (newStatus.StatusDescription.Equals(Utility.GetEnumDescription(Constants.Status.Active)))
                        {
                            bool isExceedLimit = LicenseHelper.IsExceedActiveView(database.Database);
                            if (isExceedLimit)
                            {
                                throw new Exception("Number of active views is exceeded license limitation.");
                            }
                        }

                        updatedObj.StatusId = newStatus.StatusId;
                    }
                    else
                    {
                        // The early return skips the save and the audit fields, so a locked view
                        // is left exactly as it was.
                        res.IsSuccess = false;
                        return res;
                    }
                }

                updatedObj.ChangedBy = user.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                // The entity came from this same context, and marking it Modified makes
                // SaveChanges write all of its columns.
                context.tQQSQLViews.Attach(updatedObj);
                context.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                // Success means at least one row was affected.
                res.IsSuccess = context.SaveChanges() > 0;
                return res;
            }

        }

        /// <summary>
        /// Builds the view's DDL from its stored definition, runs it against the database, records
        /// the Generated status and the script, and writes the script to the control folder. The
        /// result carries the script even when the status update is skipped.
        /// </summary>
        private GenerateCreatedViewViewModel GenerateViewMSSQL(GenerateCreatedViewBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
            {
                var result = new GenerateCreatedViewViewModel();
                var user = context.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                var database = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                // The four child collections are loaded eagerly so that the AutoMapper call and
                // the table filters below can read them from the loaded entity.
                var res = context.tQQSQLViews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions")
                    .Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables")
                    .Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();
                if (res == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var rs = AutoMapper.Mapper.Map<GetCreatedViewDetailViewModel>(res);
                // Sorting by length first, then by ordinal text, puts spreadsheet-style letters in
                // column order. For example, ["AA","C","B"] becomes ["B","C","AA"], where a plain
                // text sort would give ["AA","B","C"].
                rs.ViewSelectedColumnsList = rs.ViewSelectedColumnsList.OrderBy(p => p.ExcelColumn.Length).ThenBy(p => p.ExcelColumn, StringComparer.Ordinal).ToList();
                // Status stays null if the status id has no matching row.
                rs.Status = context.tQQStatus.Where(a => a.StatusId == rs.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                var controllingTableList = res.tQQSQLViewTables.Where(s => s.IsControllingTable == true).AsEnumerable();
                rs.ViewControllingTableList = controllingTableList.Select(f => AutoMapper.Mapper.Map<GetViewTableListViewModel>(f)).ToList();
                // Only dependent tables are ordered by OrderIndex. Controlling tables keep the
                // order in which they were loaded.
                var dependentTableList = res.tQQSQLViewTables.Where(s => s.IsControllingTable == false).OrderBy(a => a.OrderIndex).AsEnumerable();
                rs.ViewDependentTableList = dependentTableList.Select(f => AutoMapper.Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                //Set data to controlling table list
                for (int i = 0; i < rs.ViewControllingTableList.Count; i++)
                {
                    // Each table is looked up one by one. If the lookup misses, the name left by
                    // the mapper is kept.
                    int tableId = rs.ViewControllingTableList[i].TableId;
                    var table = context.tQQTables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (table != null)
                    {
                        rs.ViewControllingTableList[i].TableName = table.TableName;
                    }
                }
                //Set data to dependent table list and subdata
                for (int i = 0; i < rs.ViewDependentTableList.Count; i++)
                {
                    int tableId = rs.ViewDependentTableList[i].TableId;
                    var table = context.tQQTables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (table != null)
                    {
                        rs.ViewDependentTableList[i].TableName = table.TableName;
                    }
                    // For every join, this loop fills in the alias and table name of both sides
                    // from their view-table rows, the column names on both sides, and the join
                    // type text. Any lookup that misses leaves its field as mapped.
                    for (int j = 0; j < rs.ViewDependentTableList[i].JoinColumn.Count; j++)
                    {
                        int leftTableId = rs.ViewDependentTableList[i].JoinColumn[j].LeftViewTableId;
                        var view = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == leftTableId).FirstOrDefault();
                        if (view != null)
                        {
                            rs.ViewDependentTableList[i].JoinColumn[j].LeftTableAlias = view.TableAlias;
                            rs.ViewDependentTableList[i].JoinColumn[j].LeftTableName = view.tQQTable.TableName;
                        }

                        int rightTableId = rs.ViewDependentTableList[i].JoinColumn[j].RightViewTableId;
                        var view2 = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == rightTableId).FirstOrDefault();
                        if (view2 != null)
                        {
                            rs.ViewDependentTableList[i].JoinColumn[j].RightTableAlias = view2.TableAlias;
                            rs.ViewDependentTableList[i].JoinColumn[j].RightTableName = view2.tQQTable.TableName;
                        }

                        int leftColumnId = rs.ViewDependentTableList[i].JoinColumn[j].LeftTableColumnId;
                        var column = context.tQQTableColumns.Where(s => s.TableColumnId == leftColumnId).FirstOrDefault();
                        if (column != null)
                        {
                            rs.ViewDependentTableList[i].JoinColumn[j].LeftColumnName = column.ColumnName;
                        }

                        int rightColumnId = rs.ViewDependentTableList[i].JoinColumn[j].RightTableColumnId;
                        var column2 = context.tQQTableColumns.Where(s => s.TableColumnId == rightColumnId).FirstOrDefault();
                        if (column2 != null)
                        {
                            rs.ViewDependentTableList[i].JoinColumn[j].RightColumnName = column2.ColumnName;
                        }

                        int joinTypeId = rs.ViewDependentTableList[i].JoinColumn[j].JoinTypeId;
                        var type = context.tQQJoinTypes.Where(s => s.JoinTypeId == joinTypeId).FirstOrDefault();
                        if (type != null)
                        {
                            rs.ViewDependentTableList[i].JoinColumn[j].JoinType = type.JoinTypeDescription;
                        }
                    }
                }

                //Set select columns
                for (int i = 0; i < rs.ViewSelectedColumnsList.Count; i++)
                {
                    // Selected columns get the alias of their view table, their column name and
                    // the IsDataType flag, all of which the generator reads when it writes the
                    // select list.
                    int viewTableId = rs.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTable = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTable != null)
                    {
                        rs.ViewSelectedColumnsList[i].TableAlias = viewTable.TableAlias;
                    }

                    int columnId = rs.ViewSelectedColumnsList[i].TableColumnId;
                    var column = context.tQQTableColumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (column != null)
                    {
                        rs.ViewSelectedColumnsList[i].ColumnName = column.ColumnName;
                        rs.ViewSelectedColumnsList[i].IsDataType = column.ISDataType;
                    }
                }

                //Set where conditions
                for (int i = 0; i < rs.ViewConditionsList.Count; i++)
                {
                    // Conditions are filled the same way as selected columns, and they also get
                    // the condition type's label and description.
                    int viewTableId = rs.ViewConditionsList[i].SQLViewTableId;
                    var viewTable = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTable != null)
                    {
                        rs.ViewConditionsList[i].TableAlias = viewTable.TableAlias;
                    }

                    int columnId = rs.ViewConditionsList[i].TableColumnId;
                    var column = context.tQQTableColumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (column != null)
                    {
                        rs.ViewConditionsList[i].ColumnName = column.ColumnName;
                        rs.ViewConditionsList[i].IsDataType = column.ISDataType;
                    }

                    int conditionTypeId = rs.ViewConditionsList[i].ConditionTypeId;
                    var conditionType = context.tQQConditionTypes.Where(s => s.ConditionTypeId == conditionTypeId).FirstOrDefault();
                    if (conditionType != null)
                    {
                        rs.ViewConditionsList[i].ConditionType = conditionType.Label;
                        rs.ViewConditionsList[i].ConditionTypeDesc = conditionType.ConditionTypeDesc;
                    }
                }

                // This must run after all the lookups above, because the generator builds its
                // segments from the names and aliases they filled in.
                ViewGenerator viewGenerator = new ViewGenerator(rs, Constants.DBSystemName.MSSQL);

                // The drop runs before the create so that an existing view of the same name is
                // replaced. If either command throws, the exception propagates, so no status is
                // saved and no file is written.
                context.Database.ExecuteSqlCommand(viewGenerator.DropSegment);

                context.Database.ExecuteSqlCommand(viewGenerator.CreateSegment);

                // The stored and returned script also includes the Ansii segment, which is not
                // executed here.
                string scriptSql = viewGenerator.DropSegment + viewGenerator.AnsiiSegment + viewGenerator.CreateSegment;

                string sttStr = Utility.GetEnumDescription(Constants.Status.Generated);

                // If no Generated status row exists, nothing is saved and IsSuccess keeps its
                // default. The view has still been created in the database, and the script is
                // still returned and written to the file.
                var status = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                if (status != null)
                {
                    res.StatusId = status.StatusId;
                    res.ViewContent = scriptSql;
                    res.DropStatement = viewGenerator.DropSegment;
                    res.CreateSegment = viewGenerator.CreateSegment;

                    // res was loaded and tracked by this context, so marking it Modified writes
                    // the new status, the script fields and the drop and create statements in one
                    // save.
                    context.tQQSQLViews.Attach(res);
                    context.Entry(res).State = System.Data.Entity.EntityState.Modified;

                    result.IsSuccess = context.SaveChanges() > 0;
                }

                result.Script = scriptSql;

                // Only the first control row is used for the folder path. If no control row
                // exists, no file is written.
                var control = context.tQQControls.FirstOrDefault();
                if (control != null)
                {
                    if (!System.IO.Directory.Exists(control.SavedSQLObjectsFolderPath))
                        System.IO.Directory.CreateDirectory(control.SavedSQLObjectsFolderPath);

                    // The file name is SQLName, a space, and the local time formatted as
                    // year-month-day hour-minute-second, with hyphens in place of colons so that
                    // the name is valid on the file system.
                    string path = System.IO.Path.Combine(control.SavedSQLObjectsFolderPath, res.SQLName
                        + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".sql");

                    // File.Create overwrites a file with the same path, so generating the same
                    // view twice within one second keeps only the later script.
                    using (System.IO.FileStream fs = System.IO.File.Create(path))
                    {
                        Byte[] info = new UTF8Encoding(true).GetBytes(scriptSql);
                        // Add some information to the file.
                        fs.Write(info, 0, info.Length);
                    }
                }

                // The result is returned whether or not the status save ran.
                return result;
            }
        }
    }
}
