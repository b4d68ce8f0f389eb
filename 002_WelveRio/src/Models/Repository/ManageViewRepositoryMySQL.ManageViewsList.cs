/*
 * Lists the saved SQL views for a user as one page, rebuilds a view as a union of other views, and
 * turns a function argument request into a function node. GetManageViewsMySQL checks the user,
 * then builds a Dynamic LINQ ordering string (via BuildViewOrdering) and a filter string over
 * tqqsqlviews. It pages the rows, maps them, and adds each view's status text and its columns from
 * INFORMATION_SCHEMA. UnionAllAnyViewMySQL writes drop and create statements into the view's
 * ViewContent and runs them one by one through _executor. CreateSQLFunctionArg pairs a stored
 * function's parameter definitions with the caller's parameter infos by ParameterOrder.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using log4net;
using MySql.Data.MySqlClient;
using Quartz.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using IContextMySQL = WelveRio.Models.IRepository.IMySQLEQQDbContext;
using MySQLContext = WelveRio.Models.ModelContexts.MySQLContext;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMySQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// One logger shared by every instance; the debug blocks below check IsDebugEnabled first,
        /// so their strings are only built when debug logging is on.
        /// </summary>
        private static readonly ILog _log =
                    log4net.LogManager.GetLogger(typeof(ManageViewRepositoryMySQL));

        private GetViewsManageViewModel GetManageViewsMySQL(QueryModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                // The user id only acts as a gate: a missing user, or one with LockoutEnabled set,
                // stops the listing with an exception before any view is read.
                MySQLContext.tqqaspnetuser user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                    throw new Exception("User Id is not found or inactive.");

                var sqlViews = context.tqqsqlviews.AsQueryable();
                if (model.Order != null)
                {
                    // The ordering string comes from BuildViewOrdering, which throws for unknown
                    // fields or directions, so only a resolved property name and a listed
                    // direction reach the dynamic OrderBy.
                    sqlViews = sqlViews.OrderBy(BuildViewOrdering(model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    sqlViews = sqlViews.OrderBy(s => s.SQLName);
                }

                // The filters are joined into one Dynamic LINQ predicate string. Only the
                // DatabaseId branch adds positional @n values, so each @n index equals that
                // value's slot in filterValues.
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> filter = new List<string>();
                    List<object> filterValues = new List<object>();

                    foreach (var dfilter in model.Filters)
                    {
                        // A filter with an empty value is skipped. If every filter is empty, no
                        // Where is applied at all.
                        if (!string.IsNullOrEmpty(dfilter.FilterValue))
                        {
                            if (dfilter.FieldName == "StatusId")
                            {
                                string statuswhere = string.Empty;
                                // A comma list such as "1,3" becomes "(StatusId=1 or StatusId=3)".
                                // Any piece that is not an integer, including the empty piece in
                                // "1,,3", throws.
                                string[] statuses = dfilter.FilterValue.Split(',');
                                foreach (var status in statuses)
                                {
                                    if (!string.IsNullOrEmpty(statuswhere))
                                    {
                                        statuswhere += " or ";
                                    }
                                    int statusId;
                                    if (!int.TryParse(status, out statusId))
                                        throw new Exception("Status Id is not valid.");
                                    statuswhere += string.Format("{0}={1}", dfilter.FieldName, statusId);
                                }

                                // The parentheses keep the OR group intact once it is joined to
                                // other conditions with AND.
                                statuswhere = "(" + statuswhere + ")";

                                filter.Add(statuswhere);
                            }
                            else if (dfilter.FieldName == "DatabaseId")
                            {
                                int dbId;
                                int.TryParse(dfilter.FilterValue, out dbId);
                                MySQLContext.tqqdatabase db = context.tqqdatabases.Where(s => s.DatabaseId == dbId && s.IsActive).FirstOrDefault();
                                if (db != null)
                                {
                                    // The placeholder index is taken before the value is added.
                                    // The first DatabaseId filter gives "SQLCatalog = @0" bound to
                                    // the database's name, a second gives @1.
                                    string dbwhere = string.Format("SQLCatalog = @{0}", filterValues.Count);
                                    filterValues.Add(db.Database);
                                    filter.Add(dbwhere);
                                }
                                else
                                {
                                    throw new Exception("Database Id is not found or inactive.");
                                }
                            }
                            else
                            {
                                // Every other field is turned into a condition string by
                                // Utility.GetWhereConditionString against the tqqsqlview type.
                                string where = Utility.GetWhereConditionString(typeof(MySQLContext.tqqsqlview), dfilter.FieldName, dfilter.FilterValue, null);
                                filter.Add(where);
                            }
                        }
                    }
                    if (filter.Count > 0)
                    {
                        if (filter.Count > 1)
                        {
                            string whereCond = String.Join(" AND ", filter);
                            sqlViews = sqlViews.Where(whereCond, filterValues.ToArray());
                        }
                        else
                        {
                            sqlViews = sqlViews.Where(filter[0], filterValues.ToArray());
                        }
                    }
                }
                // The total is counted after filtering but before paging, so TotalItems covers all
                // matching views, not just the current page.
                int totalItem = sqlViews.Count();
                if (model.GetAll)
                {
                    model.Page = 1;
                }
                else
                {
                    // Page is 1-based: with Page 3 and Count 20, rows 41–60 are returned. When
                    // GetAll is set, every row is returned and the page reported is forced to 1.
                    sqlViews = sqlViews.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                var exquery = sqlViews.AsEnumerable();

                // The query runs when this Select is enumerated, so the AutoMapper mapping works
                // on loaded entities in memory.
                var list = exquery.AsEnumerable().Select(f => Mapper.Map<GetViewManageViewModel>(f)).ToList();
                foreach (var item in list)
                {
                    // Status
                    var status = context.tqqstatus.Where(a => a.StatusId == item.StatusId).FirstOrDefault();
                    // One status lookup per listed view; an unknown StatusId leaves Status as an
                    // empty string.
                    item.Status = status != null ? status.StatusDescription : string.Empty;

                    // The columns are read for rows whose TABLE_NAME equals the view's SQLName,
                    // with the name passed as a bound parameter.
                    string query = @"select COLUMN_NAME as ColumnName,DATA_TYPE as ISDataType,CHARACTER_MAXIMUM_LENGTH as ISMaxChar from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @Table";
                    MySqlParameter[] parameters = {
                            new MySqlParameter()
                            {
                                ParameterName = "@Table",
                                Value = item.SQLName,
                                Direction = ParameterDirection.Input,
                            }
                            };

                    var viewColumns = _executor.ExecuteRawQuery<GetQueryViewColumnViewModel>(query, parameters);
                    item.ViewColumnsList = viewColumns;
                }

                var result = new GetViewsManageViewModel
                {
                    Data = list,
                    ItemPerPage = model.Count,
                    TotalItems = totalItem,
                    CurrentPage = model.Page,
                };
                return result;
            }
        }

        /// <summary>
        /// Resolves fieldName case-insensitively to a public instance property of tqqsqlview and
        /// keeps the direction text as given. For example, " viewname" with "DESC" yields "ViewName
        /// DESC". A blank direction yields just "ViewName", because the final Trim removes the
        /// trailing space.
        /// </summary>
        private static string BuildViewOrdering(string fieldName, string orderType)
        {
            PropertyInfo property = string.IsNullOrWhiteSpace(fieldName) ? null :
                typeof(MySQLContext.tqqsqlview).GetProperty(fieldName.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
                throw new Exception("Order field is not valid.");

            string direction = string.IsNullOrWhiteSpace(orderType) ? string.Empty : orderType.Trim();
            // The empty entry lets a missing or blank orderType through, and Dynamic LINQ then
            // sorts ascending.
            string[] directions = { "", "asc", "desc", "ascending", "descending" };
            if (!directions.Contains(direction, StringComparer.OrdinalIgnoreCase))
                throw new Exception("Order type is not valid.");

            return (property.Name + " " + direction).Trim();
        }

        /// <summary>
        /// Rebuilds an existing view's script as drop segment, create segment, then the generated
        /// union query. It stores that script in the given entity's ViewContent and runs each
        /// statement in turn.
        /// </summary>
        private UnionAllAnyViewModel UnionAllAnyViewMySQL(MySQLContext.tqqsqlview tqqsqlview, List<SelectedViewsUnionAll> models, string unionType, string userId)
        {
            try
            {
                StringBuilder sbViewContent = new StringBuilder();

                string unionAllQuery = GenerateCreatedViewUnionAll(models, unionType, userId);
                using (var context = _mySQLEQQDbContext.Create())
                {
                    // Drop Old View
                    GetCreatedViewDetailViewModel createdViewDetail = new GetCreatedViewDetailViewModel();
                    createdViewDetail.SQLName = tqqsqlview.SQLName;

                    // The drop segment only needs SQLName; it comes first so the existing view is
                    // removed before the create runs under the same name.
                    string droppedViewSegment = GenerateHelper.GenerateMySQLDroppedViewSegment(createdViewDetail);

                    sbViewContent.AppendLine(droppedViewSegment);

                    //  Create New View 
                    createdViewDetail = new GetCreatedViewDetailViewModel();
                    createdViewDetail.SQLName = tqqsqlview.SQLName;
                    createdViewDetail.ViewName = tqqsqlview.ViewName;
                    createdViewDetail.CreatedBy = tqqsqlview.CreatedBy;

                    // The create segment gets a fresh detail model carrying SQLName, ViewName and
                    // CreatedBy. The union query text is appended after it, separated by a line
                    // break.
                    string createViewSegment = GenerateHelper.GenerateMySQLCreatedViewSegment(createdViewDetail);

                    sbViewContent.AppendLine(createViewSegment);
                    sbViewContent.AppendLine("\r\n" + unionAllQuery);

                    tqqsqlview.ViewContent = sbViewContent.ToString();
                    //COMMIT CREATE VIEW 

                    var reg = new Regex(@"(?<=;)\s*", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    // The lookbehind splits just after each ';' and swallows the whitespace that
                    // follows. "DROP VIEW v;\r\nCREATE VIEW v AS ...;" therefore becomes separate
                    // statements that each keep their semicolon.
                    string[] queries = reg.Split(tqqsqlview.ViewContent);
                    foreach (string query in queries)
                    {
                        // The final split piece after the last semicolon can be empty or
                        // whitespace; such pieces are skipped rather than sent to the database.
                        if (query.Length > 0 && !string.IsNullOrEmpty(query.Trim()))
                            _executor.ExecuteNonQuery(query);
                    }
                    UnionAllAnyViewModel unionAllAnyView = new UnionAllAnyViewModel();
                    unionAllAnyView.SQLName = tqqsqlview.SQLName;
                    unionAllAnyView.ViewName = tqqsqlview.ViewName;

                    return unionAllAnyView;

                }



            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns null when the request carries no parameter infos. Otherwise it builds one
        /// argument per stored parameter of the active function. Name, data type, order and
        /// IsRequired come from the stored definition; the column reference or constant comes from
        /// the caller.
        /// </summary>
        private SQLViewFunctionArgNode CreateSQLFunctionArg(SQLViewFunctionArgBindingModel argBindingModel)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                // DEBUG: Add logging
                if (_log.IsDebugEnabled)
                {
                    _log.Debug($"=== MySQL CreateSQLFunctionArg Debug - {DateTime.Now} ===");
                    _log.Debug($"FunctionId: {argBindingModel?.FunctionId}");
                    _log.Debug($"FunctionParamInfos count: {argBindingModel?.FunctionParamInfos?.Count ?? 0}");
                }
                
                // An empty or null FunctionParamInfos skips all database work and goes straight to
                // the null return.
                if (argBindingModel.FunctionParamInfos != null && argBindingModel.FunctionParamInfos.Any())
                {
                    // Parameters and syntax rows are loaded with the function, so the loops below
                    // read them without further queries.
                    var function = context.tqqsqlfunctions.Include(f => f.tqqsqlfunctionparameters).Include(f => f.tqqsqlfunctionsyntaxs).Where(f => f.FunctionId == argBindingModel.FunctionId && f.IsActive).FirstOrDefault();
                    
                    // DEBUG: Log function found
                    if (_log.IsDebugEnabled)
                    {
                        var debugSb = new StringBuilder();
                        debugSb.AppendLine($"MySQL Function found: {function?.FunctionName ?? "NULL"}");
                        debugSb.AppendLine($"Function parameters count: {function?.tqqsqlfunctionparameters?.Count ?? 0}");
                        if (function?.tqqsqlfunctionparameters != null)
                        {
                            foreach (var param in function.tqqsqlfunctionparameters)
                            {
                                debugSb.AppendLine($"  DB Param: {param.ParameterName}, DataType: '{param.DataType}', Order: {param.ParameterOrder}");
                            }
                        }
                        _log.Debug(debugSb.ToString());
                    }
                    
                    // Picks the syntax template whose DatabaseType text matches the configured
                    // DBSystem. With no matching row, the template stays null.
                    string syntaxTemplate = function.tqqsqlfunctionsyntaxs.FirstOrDefault(s => s.DatabaseType == ConnectionSQLModel.DBSystem.ToString())?.SyntaxTemplate;

                    // Normalize MySQL functions: remove "PUBLIC." prefix if present
                    if (!string.IsNullOrEmpty(syntaxTemplate) && syntaxTemplate.Contains("public."))
                    {
                        // Every "public." occurrence is removed, not only a leading one. The match
                        // is case-sensitive, so "PUBLIC." is left as it is.
                        syntaxTemplate = syntaxTemplate.Replace("public.", "");
                        if (_log.IsDebugEnabled)
                            _log.Debug($"MySQL: Removed 'public.' schema prefix from syntax template: {syntaxTemplate}");
                    }
                    
                    SQLViewFunctionArgNode argNode = new SQLViewFunctionArgNode
                    {
                        Name = function.FunctionName,
                        SyntaxTemplate = syntaxTemplate,
                        Args = new List<ParameterViewInfoFunction>()
                    };
                    
                    // Args follow the order in which the function's parameters are enumerated.
                    // Caller infos whose ParameterOrder matches no stored parameter are ignored,
                    // and for a repeated order only the first is used.
                    foreach (var funcParam in function.tqqsqlfunctionparameters)
                    {
                        var paramType = argBindingModel.FunctionParamInfos.FirstOrDefault(f => f.ParameterOrder == funcParam.ParameterOrder);
                        // Each stored parameter must have a caller info with the same
                        // ParameterOrder; one missing info aborts the whole node with an
                        // exception.
                        if (paramType == null)
                            throw new Exception(string.Format("Parameter info for '{0}' (order {1}) is not provided.", funcParam.ParameterName, funcParam.ParameterOrder));
                        
                        // Only the exact text "Constant" counts as a constant; any other
                        // ParameterType is treated as a column reference.
                        bool isConstant = paramType.ParameterType == "Constant";
                        
                        // DEBUG: Log parameter creation
                        if (_log.IsDebugEnabled)
                        {
                            var debugParamSb = new StringBuilder();
                            debugParamSb.AppendLine($"  MySQL Creating param: {funcParam.ParameterName}");
                            debugParamSb.AppendLine($"    DB DataType: '{funcParam.DataType}'");
                            debugParamSb.AppendLine($"    ParamInfo found: {paramType != null}");
                            debugParamSb.AppendLine($"    IsConstant: {isConstant}");
                            debugParamSb.AppendLine($"    ConstantValue: {paramType?.ConstantValue}");
                            _log.Debug(debugParamSb.ToString());
                        }
                        
                        // A constant gets zero ids, empty column fields and its ConstantValue. A
                        // column argument keeps its table and column references and has a null
                        // ConstantValue. ParameterType is copied as given in both cases.
                        ParameterViewInfoFunction parameter = new ParameterViewInfoFunction
                        {
                            SQLViewTableId = isConstant ? 0 : paramType.SQLViewTableId,
                            TableColumnID = isConstant ? 0 : paramType.TableColumnID,
                            ColumnName = isConstant ? string.Empty : paramType.ColumnName,
                            TableAlias = isConstant ? string.Empty : paramType.TableAlias,
                            DataType = funcParam.DataType,
                            ParameterName = funcParam.ParameterName,
                            ParameterType = paramType.ParameterType,
                            ConstantValue = isConstant ? paramType.ConstantValue : null,
                            ParameterOrder = funcParam.ParameterOrder,
                            IsRequired = funcParam.IsRequired
                        };
                        argNode.Args.Add(parameter);
                        
                        // DEBUG: Log created parameter
                        if (_log.IsDebugEnabled)
                        {
                            _log.Debug($"    MySQL Final param DataType: '{parameter.DataType}'");
                        }
                    }
                    return argNode;
                }
                return null;

            }
        }

    }
}
