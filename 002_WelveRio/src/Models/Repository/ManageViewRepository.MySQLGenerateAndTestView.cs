/*
 * Builds and tests saved MySQL views for the repository's view-management operations.
 * GenerateViewMySQL loads a stored view definition with its tables, joins, selected columns and
 * conditions, and fills in names from lookup tables. It then has ViewGenerator turn the result
 * into drop and create SQL, runs both against the database, and stores the script and Generated
 * status on the view row. It also writes the script to a .sql file. GetTestViewResultMySQL runs
 * the pQQTestView stored procedure for a view and reads back one page of rows plus a total count.
 * Each method opens its own MySQLEQQueryEntities context, so they share no state.
 */
using WelveRio.Helpers;
using WelveRio.Models;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.Repository;
using AutoMapper;
using log4net;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.UI;
using System.Web.UI.WebControls;
using WelveRio.Models.ModelContexts.MySQLContext;
using System.Web;
using System.Threading;
using WelveRio.Models.ModelContexts;
using MySql.Data.MySqlClient;
using MySql.Data.Types;
using IsolationLevel = System.Data.IsolationLevel;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        /// <summary>
        /// Returns the generated script in Script. IsSuccess is set only when the view row was
        /// updated, so it stays false if no Generated status row exists.
        /// </summary>
        private GenerateCreatedViewViewModel GenerateViewMySQL(GenerateCreatedViewBindingModel model,
            string userId)
        {
            // One context serves every lookup, both DDL commands and the final save, and is
            // disposed on return.
            using (var context = new MySQLEQQueryEntities())
            {
                var result = new GenerateCreatedViewViewModel();

                // The caller must match a user row with LockoutEnabled false; otherwise an
                // exception is thrown before any view work starts.
                var checkUser = context.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false)
                    .FirstOrDefault();
                if (checkUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // The database id from the model must point at an active database row, or the
                // method throws.
                var checkDB = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true)
                    .FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // Include loads the view's columns, conditions, join columns and tables in the
                // same query, so the filtering of obj.tqqsqlviewtables below works on loaded data.
                var obj = context.tqqsqlviews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions")
                    .Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables")
                    .Where(s => s.SQLViewId == model.SQLViewId)
                    .FirstOrDefault();
                if (obj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // Mapper.Map builds the detail model from the entity and its loaded children; the
                // lookup loops below then fill the fields it leaves without names.
                var rs = Mapper.Map<GetCreatedViewDetailViewModel>(obj);

                // Sorting by length first, then ordinally, gives spreadsheet column order: "B",
                // "AA", "A" becomes "A", "B", "AA".
                rs.ViewSelectedColumnsList = rs.ViewSelectedColumnsList
                    .OrderBy(p => p.ExcelColumn.Length).ThenBy(p => p.ExcelColumn, StringComparer.Ordinal).ToList();

                // Status text is looked up from the status id and is null when no status row
                // matches.
                rs.Status = context.tqqstatus
                    .Where(a => a.StatusId == rs.StatusId)
                    .Select(a => a.StatusDescription)
                    .FirstOrDefault();

                // Controlling tables are kept apart from dependent tables; only the dependent ones
                // carry join columns.
                var controllingTables = obj.tqqsqlviewtables.Where(s => s.IsControllingTable == true).AsEnumerable();

                rs.ViewControllingTableList = controllingTables
                    .Select(f => Mapper.Map<GetViewTableListViewModel>(f))
                    .ToList();

                // Dependent tables are ordered by OrderIndex, so ViewGenerator receives them in
                // that order.
                var dependentTables = obj.tqqsqlviewtables.Where(s => s.IsControllingTable == false).OrderBy(a => a.OrderIndex)
                    .AsEnumerable();

                rs.ViewDependentTableList = dependentTables.Select(f => Mapper.Map<GetViewTableListViewModel>(f)).ToList();

                // Each controlling table name is fetched with its own query; when no table row
                // matches, TableName keeps whatever the mapping produced.
                for (int i = 0; i < rs.ViewControllingTableList.Count; i++)
                {
                    var tableId = rs.ViewControllingTableList[i].TableId;
                    var table = context.tqqtables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (table != null)
                    {
                        rs.ViewControllingTableList[i].TableName = table.TableName;
                    }
                }

                // Each dependent table gets its name, then each of its join columns is completed
                // below.
                for (int i = 0; i < rs.ViewDependentTableList.Count; i++)
                {
                    var tableId = rs.ViewDependentTableList[i].TableId;
                    var table = context.tqqtables.Where(s => s.TableId == tableId).FirstOrDefault();
                    if (table != null)
                    {
                        rs.ViewDependentTableList[i].TableName = table.TableName;
                    }

                    // Each join column needs the alias and table name for both sides, both column
                    // names and the join type text, each resolved by a separate lookup.
                    for (int j = 0; j < rs.ViewDependentTableList[i].JoinColumn.Count; j++)
                    {
                        // The left and right sides refer to view table rows, not to tables
                        // directly, so the alias comes from the view table and the name comes
                        // through its tqqtable navigation.
                        var leftViewTableId = rs.ViewDependentTableList[i].JoinColumn[j].LeftViewTableId;
                        var leftViewTable = context.tqqsqlviewtables.Where(s => s.SQLViewTableId == leftViewTableId).FirstOrDefault();
                        if (leftViewTable != null)
                        {
                            rs.ViewDependentTableList[i].JoinColumn[j].LeftTableAlias = leftViewTable.TableAlias;
                            rs.ViewDependentTableList[i].JoinColumn[j].LeftTableName = leftViewTable.tqqtable.TableName;
                        }

                        var rightViewTableId = rs.ViewDependentTableList[i].JoinColumn[j].RightViewTableId;
                        var rightViewTable = context.tqqsqlviewtables.Where(s => s.SQLViewTableId == rightViewTableId).FirstOrDefault();
                        if (rightViewTable != null)
                        {
                            rs.ViewDependentTableList[i].JoinColumn[j].RightTableAlias = rightViewTable.TableAlias;
                            rs.ViewDependentTableList[i].JoinColumn[j].RightTableName = rightViewTable.tqqtable.TableName;
                        }

                        //Left Column
                        var leftColumnId = rs.ViewDependentTableList[i].JoinColumn[j].LeftTableColumnId;
                        var leftColumn = context.tqqtablecolumns.Where(s => s.TableColumnId == leftColumnId).FirstOrDefault();
                        if (leftColumn != null)
                        {
                            rs.ViewDependentTableList[i].JoinColumn[j].LeftColumnName = leftColumn.ColumnName;
                        }

                        //Right Column
                        var rightColumnId = rs.ViewDependentTableList[i].JoinColumn[j].RightTableColumnId;
                        var rightColumn = context.tqqtablecolumns.Where(s => s.TableColumnId == rightColumnId).FirstOrDefault();
                        if (rightColumn != null)
                        {
                            rs.ViewDependentTableList[i].JoinColumn[j].RightColumnName = rightColumn.ColumnName;
                        }

                        var joinTypeId = rs.ViewDependentTableList[i].JoinColumn[j].JoinTypeId;

                        var joinType = context.tqqjointypes.Where(s => s.JoinTypeId == joinTypeId).FirstOrDefault();
                        if (joinType != null)
                        {
                            rs.ViewDependentTableList[i].JoinColumn[j].JoinType = joinType.JoinTypeDescription;
                        }
                    }
                }

                // Each selected column gets its table alias, its column name and the ISDataType
                // flag from the table column row.
                for (int i = 0; i < rs.ViewSelectedColumnsList.Count; i++)
                {
                    var viewTableId = rs.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTable = context.tqqsqlviewtables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTable != null)
                    {
                        rs.ViewSelectedColumnsList[i].TableAlias = viewTable.TableAlias;
                    }

                    var columnId = rs.ViewSelectedColumnsList[i].TableColumnId;

                    var column = context.tqqtablecolumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (column != null)
                    {
                        rs.ViewSelectedColumnsList[i].ColumnName = column.ColumnName;
                        rs.ViewSelectedColumnsList[i].IsDataType = column.ISDataType;
                    }
                }

                // Conditions are resolved like selected columns and also get the condition type
                // label and description.
                for (int i = 0; i < rs.ViewConditionsList.Count; i++)
                {
                    var viewTableId = rs.ViewConditionsList[i].SQLViewTableId;
                    var viewTable = context.tqqsqlviewtables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTable != null)
                    {
                        rs.ViewConditionsList[i].TableAlias = viewTable.TableAlias;
                    }

                    var columnId = rs.ViewConditionsList[i].TableColumnId;

                    var column = context.tqqtablecolumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (column != null)
                    {
                        rs.ViewConditionsList[i].ColumnName = column.ColumnName;
                        rs.ViewConditionsList[i].IsDataType = column.ISDataType;
                    }

                    var conditionTypeId = rs.ViewConditionsList[i].ConditionTypeId;

                    var conditionType = context.tqqconditiontypes.Where(s => s.ConditionTypeId == conditionTypeId).FirstOrDefault();
                    if (conditionType != null)
                    {
                        rs.ViewConditionsList[i].ConditionType = conditionType.Label;
                        rs.ViewConditionsList[i].ConditionTypeDesc = conditionType.ConditionTypeDesc;
                    }
                }

                // The fully resolved model goes to ViewGenerator with the MySQL system name, which
                // yields separate drop, ANSI and create segments.
                var viewGenerator = new ViewGenerator(rs, Constants.DBSystemName.MySQL);
                // The drop runs before the create so that an existing view of the same name is
                // replaced rather than causing the create to fail.
                context.Database.ExecuteSqlCommand(viewGenerator.DropSegment);

                context.Database.ExecuteSqlCommand(viewGenerator.CreateSegment);

                // The stored and returned script joins the drop, ANSI and create segments in that
                // order; the ANSI segment is not executed here.
                var sqlViewContent = viewGenerator.DropSegment + viewGenerator.AnsiiSegment + viewGenerator.CreateSegment;

                // The Generated status row is found by its description text, which comes from the
                // enum's description.
                var sttStr = Utility.GetEnumDescription(Constants.Status.Generated);
                var stt = context.tqqstatus
                    .Where(a => a.StatusDescription == sttStr)
                    .FirstOrDefault();
                // Without a matching status row the view is still created in the database and the
                // script is still returned and saved to file, but the view row is not updated.
                if (stt != null)
                {
                    obj.StatusId = stt.StatusId;
                    obj.ViewContent = sqlViewContent;
                    obj.DropStatement = viewGenerator.DropSegment;
                    obj.CreateSegment = viewGenerator.CreateSegment;

                    // Marking the entry Modified makes SaveChanges write the row's scalar
                    // properties, including the new status, content and segments.
                    context.tqqsqlviews.Attach(obj);

                    context.Entry(obj).State = System.Data.Entity.EntityState.Modified;

                    // IsSuccess is true when SaveChanges reports at least one affected row.
                    result.IsSuccess = context.SaveChanges() > 0;
                }

                result.Script = sqlViewContent;

                // Only the first control row is read; when there is none, no file is written.
                var control = context.tqqcontrols.FirstOrDefault();

                //Save the View SQL Generated
                if (control != null)
                {
                    // The target folder is created if it does not exist, so the File.Create call
                    // below has a directory to write into.
                    if (!Directory.Exists(control.SavedSQLObjectsFolderPath))
                    {
                        Directory.CreateDirectory(control.SavedSQLObjectsFolderPath);
                    }

                    // The time uses hyphens instead of colons so the name is a valid Windows file
                    // name; two generations of the same view within one second produce the same
                    // path, and File.Create overwrites the earlier file.
                    var fPath = Path.Combine(control.SavedSQLObjectsFolderPath,
                        obj.SQLName + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".sql");
                    using (var fs = File.Create(fPath))
                    {
                        // The script is written as UTF-8 bytes into the newly created file.
                        var utf8 = new UTF8Encoding(true);
                        var encodedText = utf8.GetBytes(sqlViewContent);
                        fs.Write(encodedText, 0, encodedText.Length);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// formatDateTime is passed on to ResultHelper.Read to format date values in the returned
        /// rows.
        /// </summary>
        private async Task<ViewResultViewModel> GetTestViewResultMySQL(TestViewBindingModel model, string userId,
            CancellationToken cancellationToken, string formatDateTime = null)
        {
            using (var context = new MySQLEQQueryEntities())
            {
                var checkUser = context.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false)
                    .FirstOrDefault();
                if (checkUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var checkDB = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true)
                    .FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var obj = context.tqqsqlviews
                    .Include("tQQSQLViewColumns")
                    .Include("tQQSQLViewConditions")
                    .Include("tQQSQLViewJoinColumns")
                    .Include("tQQSQLViewTables")
                    .Where(s => s.SQLViewId == model.Id)
                    .FirstOrDefault();
                if (obj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // The command is built on the context's own connection, which is opened explicitly
                // because EF has not opened it for raw ADO.NET use.
                using (var cmd = context.Database.Connection.CreateCommand())
                {
                    var result = new ViewResultViewModel();
                    result.ViewName = obj.ViewName;

                    context.Database.Connection.Open();

                    cmd.CommandText = "pQQTestView";
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A timeout of zero removes the ADO.NET time limit, so long-running views are
                    // not cut off.
                    cmd.CommandTimeout = 0;

                    // @SQLName tells the procedure which generated view to query.
                    var p = cmd.CreateParameter();
                    p.ParameterName = "@SQLName";
                    p.Value = obj.SQLName;
                    cmd.Parameters.Add(p);

                    // Every caller parameter except TotalRows is passed through with an @ prefix;
                    // TotalRows is left out of the procedure call.
                    foreach (var pa in model.PELRIMEXParameters)
                    {
                        if (!pa.ParameterName.Equals("TotalRows"))
                        {
                            var param = cmd.CreateParameter();
                            param.ParameterName = "@" + pa.ParameterName;
                            param.Value = pa.Value;

                            cmd.Parameters.Add(param);
                        }
                    }

                    // The procedure returns two result sets: the data rows first, then the total
                    // count, read after NextResult moves to the second set.
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        result.Data = ResultHelper.Read(reader, cancellationToken, formatDateTime).ToList();
                        reader.NextResult();

                        result.TotalItems = ResultHelper.ReadTotalItems(reader);

                        return result;
                    }
                }
            }
        }
    }
}
