/*
 * Part of the SQL Server view repository that lists managed views, runs a union-style view script,
 * and builds function-argument nodes for generated views. The listing checks the user, validates
 * and applies a string-built sort, turns filters into a dynamic LINQ where string with numbered
 * parameters, counts, pages, maps rows through AutoMapper and then looks up a status and
 * INFORMATION_SCHEMA columns for each returned view. The union method joins drop and create
 * segments with generated SELECT text into one script, stores it on the entity and runs it batch
 * by batch. IsSortableViewMember guards the listing's sort string, and CreateSQLFunctionArg pairs
 * stored function parameters with the argument infos a caller supplies.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using log4net;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web;
using Quartz.Impl.AdoJobStore;
using Quartz.Util;
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using OfficeOpenXml.Table;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMSSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// One logger for the class, used here for the debug traces in CreateSQLFunctionArg.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(ManageViewRepositoryMSSQL));

        #region ManageViews 

        /// <summary>
        /// Get list of created view in added created view by user
        /// </summary>
        /// <param name="model">The paramenters contain common info for fiter and sorting</param>
        /// <param name="userId">The Id of user</param>
        /// <returns>
        /// The List of Query are paging or filter
        /// </returns>
        private GetViewsManageViewModel GetManageViewsMSSQL(QueryModel model, string userId)
        {
            // Every entity query in the listing, including the status lookup for each item, runs
            // on this one context, which is disposed when the method returns; the raw column query
            // goes through _executor instead.
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                /* =====CHECK USER LOGIN ID=======*/
                var user = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);

                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var manageviews = context.tQQSQLViews.AsQueryable();

                /* =====SORT======*/
                if (model.Order != null)
                {
                    // Field and direction are joined into a dynamic LINQ string, so they are first
                    // checked against real tQQSQLView members; e.g. FieldName "ViewName" with Type
                    // "desc" becomes "ViewName desc".
                    if (!IsSortableViewMember(model.Order.FieldName, model.Order.Type))
                    {
                        throw new Exception("Sort field or sort type is not valid.");
                    }
                    manageviews = manageviews.OrderBy(model.Order.FieldName + " " + model.Order.Type);
                }
                else
                {
                    // Without a requested order the list is sorted by SQLName, so paging stays
                    // stable between requests.
                    manageviews = manageviews.OrderBy(s => s.SQLName);
                }

                /* =====FILTERS======*/
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    // where holds clause strings joined later with AND; whereValues holds the
                    // values for @n placeholders, each number taken from whereValues.Count just
                    // before its value is added, so positions stay aligned across filters.
                    var where = new List<string>();
                    var whereValues = new List<object>();
                    foreach (var filter in model.Filters)
                    {
                        // Filters with an empty value are ignored rather than matching empty.
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            if (filter.FieldName == "StatusId")
                            {
                                string curWhere = string.Empty;
                                // A comma list becomes an OR group, e.g. "1,3" gives "(StatusId=1
                                // or StatusId=3)"; each piece is parsed as an int so only numbers
                                // reach the string, and one bad piece rejects the whole request.
                                var valueFilters = filter.FilterValue.Split(',');
                                foreach (var valueFilter in valueFilters)
                                {
                                    int statusId;
                                    if (!int.TryParse(valueFilter, out statusId))
                                    {
                                        throw new Exception("Status filter value is not valid.");
                                    }

                                    if (!string.IsNullOrEmpty(curWhere))
                                    {
                                        curWhere += " or ";
                                    }

                                    curWhere += $"{filter.FieldName}={statusId}";
                                }
                                curWhere = $"({curWhere})";

                                where.Add(curWhere);
                            }
                            else if (filter.FieldName == "DatabaseId")
                            {
                                var dbId = 0;
                                // A value that is not an integer leaves dbId at 0, which then goes
                                // to the lookup below.
                                int.TryParse(filter.FilterValue, out dbId);
                                var db = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == dbId && s.IsActive);
                                if (db != null)
                                {
                                    // The chosen database adds two parameterised clauses; e.g.
                                    // with no earlier values these are SQLCatalog = @0 and
                                    // SQLSchema = @1.
                                    var whereDB = $"SQLCatalog = @{whereValues.Count}";
                                    whereValues.Add(db.Database);
                                    where.Add(whereDB);

                                    whereDB = $"SQLSchema = @{whereValues.Count}";
                                    whereValues.Add(db.Schema);
                                    where.Add(whereDB);
                                }
                                else
                                {
                                    // An unknown or inactive database id stops the listing instead
                                    // of being ignored like an empty filter.
                                    throw new Exception("Database Id is not found or inactive.");
                                }
                            }
                            else
                            {
                                var whereClause = Utility.GetWhereConditionString(typeof(tQQSQLView), filter.FieldName, filter.FilterValue);
                                where.Add(whereClause);
                            }
                        }
                    }



                    // Both branches pass the whole value array, so placeholders built above
                    // resolve whether one clause or many are present.
                    if (where.Count > 0)
                    {
                        if (where.Count > 1)
                        {
                            var whereLQ = string.Join(" AND ", where);
                            manageviews = manageviews.Where(whereLQ, whereValues.ToArray());
                        }
                        else
                        {
                            manageviews = manageviews.Where(where[0], whereValues.ToArray());
                        }
                    }
                }

                // Counted after filtering but before paging, so the total covers every matching
                // view.
                var totalItems = manageviews.Count();

                // GetAll returns every match and reports page 1; otherwise e.g. Page 3 with Count
                // 20 skips 40 rows and takes 20.
                if (model.GetAll)
                {
                    model.Page = 1;
                }
                else
                {
                    manageviews = manageviews.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // AsEnumerable ends the database query here, so mapping to GetViewManageViewModel
                // runs in memory on the paged rows only.
                var querysList = manageviews.AsEnumerable().Select(f => Mapper.Map<GetViewManageViewModel>(f)).ToList();
                foreach (var item in querysList)
                {
                    //Get status name
                    var status = context.tQQStatus.Where(a => a.StatusId == item.StatusId).FirstOrDefault();
                    item.Status = status != null ? status.StatusDescription : string.Empty;

                    /* =====get list column info for each createview======*/
                    var query = "select COLUMN_NAME as ColumnName,DATA_TYPE as ISDataType,CHARACTER_MAXIMUM_LENGTH as ISMaxChar from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @Table";
                    var paraSQLQuery = new SqlParameter[]{
                            new SqlParameter{
                                ParameterName = "@Table",
                                Value = item.SQLName,
                                Direction = ParameterDirection.Input
                            }
                        };

                    var columns = _executor.ExecuteRawQuery<GetQueryViewColumnViewModel>(query, paraSQLQuery);
                    item.ViewColumnsList = columns;

                }

                // ItemPerPage echoes model.Count even when GetAll returned every row.
                var result = new GetViewsManageViewModel()
                {
                    Data = querysList,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };

                return result;

            }
        }

        private UnionAllAnyViewModel UnionAllAnyViewMSSQL(tQQSQLView tqqsqlview, List<SelectedViewsUnionAll> models, string unionType, string userId)
        {
            try
            {
                var sb = new StringBuilder();

                // The SELECT body comes from GenerateCreatedViewUnionAll for the selected views
                // and the given union type.
                var sql = GenerateCreatedViewUnionAll(models, unionType, userId);

                using (var context = _sQLServerPELRIMEXDbContext.Create())
                {
                    var droppedView = new GetCreatedViewDetailViewModel();
                    droppedView.SQLName = tqqsqlview.SQLName;
                    // The drop segment is followed by a GO line because CREATE VIEW must be the
                    // first statement in its batch in SQL Server.
                    var droppedViewSegment = GenerateHelper.GenerateMSSQLDroppedViewSegment(droppedView);
                    sb.AppendLine($"{droppedViewSegment}GO");

                    var createView = new GetCreatedViewDetailViewModel();
                    createView.SQLName = tqqsqlview.SQLName;
                    createView.ViewName = tqqsqlview.ViewName;
                    createView.CreatedBy = tqqsqlview.CreatedBy;
                    var createViewSegment = GenerateHelper.GenerateMSSQLCreatedViewSegment(createView);
                    sb.AppendLine(createViewSegment);
                    sb.AppendLine($"\r\n{sql}");
                    // The assembled script is written to the passed entity's ViewContent as well
                    // as run below.
                    tqqsqlview.ViewContent = sb.ToString();

                    // GO is a batch separator of client tools, not a T-SQL statement, so the
                    // script is split on lines holding only GO, in any case and with surrounding
                    // spaces, and each batch is sent alone.
                    var regex = new Regex(@"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    var lines = regex.Split(tqqsqlview.ViewContent);

                    foreach (var line in lines)
                    {
                        // Blank pieces, such as an empty tail after the last GO, are skipped;
                        // batches run in script order, so the drop always runs before the create.
                        if (line.Length > 0 && !string.IsNullOrEmpty(line.Trim()))
                        {
                            _executor.ExecuteNonQuery(line);
                        }
                    }

                    // The caller gets back only the view's SQL and display names.
                    var result = new UnionAllAnyViewModel()
                    {
                        SQLName = tqqsqlview.SQLName,
                        ViewName = tqqsqlview.ViewName
                    };
                    return result;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Allows a sort only when every part of a dotted field path is a public property and the
        /// direction is one of four known words.
        /// </summary>
        private static bool IsSortableViewMember(string fieldName, string sortType)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return false;
            }

            var type = typeof(tQQSQLView);
            // The path is walked one property at a time from tQQSQLView, ignoring case, e.g.
            // "sqlname" resolves to SQLName; any unknown part rejects the field.
            foreach (var part in fieldName.Trim().Split('.'))
            {
                var property = type.GetProperty(part.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null)
                {
                    return false;
                }
                type = property.PropertyType;
            }

            // A blank sort type is accepted, leaving the direction to the dynamic LINQ default.
            if (string.IsNullOrWhiteSpace(sortType))
            {
                return true;
            }

            var direction = sortType.Trim().ToLowerInvariant();
            // Only asc, desc, ascending or descending pass, in any case and after trimming.
            return direction == "asc" || direction == "desc" || direction == "ascending" || direction == "descending";
        }

        #endregion
        private SQLViewFunctionArgNode CreateSQLFunctionArg(SQLViewFunctionArgBindingModel argBindingModel)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug($"=== CreateSQLFunctionArg Debug - {DateTime.Now} ===");
                    _log.Debug($"FunctionId: {argBindingModel?.FunctionId}");
                    _log.Debug($"FunctionParamInfos count: {argBindingModel?.FunctionParamInfos?.Count ?? 0}");
                }
                
                // Without argument infos no node is built and the method returns null.
                if (argBindingModel.FunctionParamInfos != null && argBindingModel.FunctionParamInfos.Any())
                {
                    // Loads the active function with its parameters and per-database syntax rows
                    // in one query through Include.
                    var function = context.tQQSQLFunctions.Include(f => f.tQQSQLFunctionParameters).Include(f => f.tQQSQLFunctionSyntaxs).FirstOrDefault(f => f.FunctionId == argBindingModel.FunctionId && f.IsActive);
                    
                    if (_log.IsDebugEnabled)
                    {
                        var debugInfo = new System.Text.StringBuilder();
                        debugInfo.AppendLine($"Function found: {function?.FunctionName ?? "NULL"}");
                        debugInfo.AppendLine($"Function parameters count: {function?.tQQSQLFunctionParameters?.Count ?? 0}");
                        if (function?.tQQSQLFunctionParameters != null)
                        {
                            foreach (var fp in function.tQQSQLFunctionParameters)
                            {
                                debugInfo.AppendLine($"  DB Param: {fp.ParameterName}, DataType: '{fp.DataType}', Order: {fp.ParameterOrder}");
                            }
                        }
                        _log.Debug(debugInfo.ToString());
                    }

                    // The syntax row is picked by DatabaseType: a DBSystem of MSSQL is looked up
                    // as SQLServer, and any other system by its own DBSystem name.
                    var res = new SQLViewFunctionArgNode
                    {
                        Name = function.FunctionName,
                        SyntaxTemplate = function.tQQSQLFunctionSyntaxs.FirstOrDefault(s => s.DatabaseType == (ConnectionSQLModel.DBSystem.ToString() == "MSSQL" ? "SQLServer" : ConnectionSQLModel.DBSystem.ToString())).SyntaxTemplate,
                        Args = new List<ParameterViewInfoFunction>(),
                    };

                    // One argument is made per stored parameter, in stored order. Supplied infos
                    // are matched by ParameterOrder: the first match wins, and an info with no
                    // matching order is ignored. A stored parameter without an info is refused.
                    foreach (var funcParam in function.tQQSQLFunctionParameters)
                    {
                        var paramInfo = argBindingModel.FunctionParamInfos.FirstOrDefault(f => f.ParameterOrder == funcParam.ParameterOrder);
                        if (paramInfo == null)
                        {
                            throw new Exception(string.Format("Parameter info for '{0}' (order {1}) is not provided.", funcParam.ParameterName, funcParam.ParameterOrder));
                        }
                        // Only the exact, case-sensitive text Constant marks a constant; any other
                        // type is treated as a column reference.
                        bool isConstant = paramInfo.ParameterType == "Constant";

                        if (_log.IsDebugEnabled)
                        {
                            var debugInfo = new System.Text.StringBuilder();
                            debugInfo.AppendLine($"  Creating param: {funcParam.ParameterName}");
                            debugInfo.AppendLine($"    DB DataType: '{funcParam.DataType}'");
                            debugInfo.AppendLine($"    ParamInfo found: {paramInfo != null}");
                            debugInfo.AppendLine($"    IsConstant: {isConstant}");
                            debugInfo.AppendLine($"    ConstantValue: {paramInfo?.ConstantValue}");
                            _log.Debug(debugInfo.ToString());
                        }

                        // A constant keeps its ConstantValue and blanks the table and column
                        // fields; a column reference keeps those fields and sets ConstantValue to
                        // null. DataType, name, order and IsRequired always come from the stored
                        // parameter, not from the caller.
                        var funcParamInfo = new ParameterViewInfoFunction
                        {
                            SQLViewTableId = isConstant ? 0 : paramInfo.SQLViewTableId,
                            TableColumnID = isConstant ? 0 : paramInfo.TableColumnID,
                            ColumnName = isConstant ? string.Empty : paramInfo.ColumnName,
                            TableAlias = isConstant ? string.Empty : paramInfo.TableAlias,
                            DataType = funcParam.DataType,
                            ParameterName = funcParam.ParameterName,
                            ParameterType = paramInfo.ParameterType,
                            ConstantValue = isConstant ? paramInfo.ConstantValue : null,
                            ParameterOrder = funcParam.ParameterOrder,
                            IsRequired = funcParam.IsRequired,
                        };
                        res.Args.Add(funcParamInfo);

                        if (_log.IsDebugEnabled)
                        {
                            _log.Debug($"    Final param DataType: '{funcParamInfo.DataType}'");
                        }
                    }

                    // Args now follow the stored parameter order, and each stored parameter had a
                    // supplied info.
                    return res;
                }

                return null;
            }
        }
        
    }
}
