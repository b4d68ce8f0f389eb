/*
 * Serves the PostgreSQL side of view management. It lists stored view records for an active user
 * with ordering, filters, paging, status text and column metadata. It rebuilds a union view by
 * generating drop and create SQL and running each statement. It also checks and unquotes wildcard
 * condition values, and builds a function-argument node from a stored function definition. Each
 * data method opens and disposes its own context from _postgreSQLEQQDbContext, and raw SQL goes
 * through _executor.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryPostgreSQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Static logger shared by every instance; CreateSQLFunctionArg writes its trace lines only
        /// when debug logging is enabled, so building the messages costs nothing otherwise.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ManageViewRepositoryPostgreSQL));

        /// <summary>
        /// Builds one page of view records. It rejects an unknown userId or a user whose
        /// LockoutEnabled flag is set, but the user is not otherwise used to narrow the views. It
        /// orders, then filters, counts, pages and maps the rows, and enriches each row with its
        /// status text and column list.
        /// </summary>
        private GetViewsManageViewModel GetManageViewsPostgreSQL(QueryModel model, string userId)
        {

            using (var pelrimexEntities = _postgreSQLEQQDbContext.Create())
            {
                var user = pelrimexEntities.tQQAspNetUsers.FirstOrDefault(u => u.Id == userId && !u.LockoutEnabled);

                if (user == null) { throw new Exception("User Id is not found or inactive."); }

                IQueryable<tQQSQLView> querys = pelrimexEntities.tQQSQLViews.AsQueryable();

                // Order.FieldName and Order.Type are turned into a Dynamic LINQ ordering string
                // only after GetViewOrderingExpression has checked them against tQQSQLView's
                // properties.
                if (model.Order != null)
                {
                    querys = querys.OrderBy(GetViewOrderingExpression(model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    querys = querys.OrderBy(s => s.SQLName);
                }


                if (model.Filters != null && model.Filters.Count > 0)
                {
                    // conds collects Dynamic LINQ predicate fragments and condArgs their
                    // positional values. Each placeholder takes condArgs.Count at the moment it is
                    // written, so indexes stay aligned across filters. For example, StatusId "1,
                    // 3" gives "(StatusId=@0 or StatusId=@1)" with arguments 1 and 3.
                    List<string> conds = new List<string>();
                    List<object> condArgs = new List<object>();
                    foreach (var itm in model.Filters)
                    {
                        // A filter whose value is null or empty is skipped entirely rather than
                        // matching nothing.
                        if (!string.IsNullOrEmpty(itm.FilterValue))
                        {
                            if (itm.FieldName == "StatusId")
                            {
                                var cond = string.Empty;
                                var values = itm.FilterValue.Split(',');
                                // The property type is read by reflection and any Nullable wrapper
                                // is removed, so Convert.ChangeType targets int rather than int?.
                                // A value that cannot convert makes this method throw.
                                var statusType = typeof(tQQSQLView).GetProperty(itm.FieldName).PropertyType;
                                statusType = Nullable.GetUnderlyingType(statusType) ?? statusType;

                                foreach (var v in values)
                                {
                                    if (!string.IsNullOrEmpty(cond))
                                    {
                                        cond += " or ";
                                    }
                                    cond += string.Format("{0}=@{1}", itm.FieldName, condArgs.Count);
                                    condArgs.Add(Convert.ChangeType(v.Trim(), statusType, CultureInfo.InvariantCulture));
                                }

                                cond = "(" + cond + ")";
                                conds.Add(cond);
                            }
                            else if (itm.FieldName == "DatabaseId")
                            {
                                int dbId;
                                // A non-numeric value leaves dbId at 0; the lookup then throws
                                // below unless an active database with id 0 exists.
                                int.TryParse(itm.FilterValue, out dbId);
                                var db = pelrimexEntities.tQQDatabases.FirstOrDefault(s => s.DatabaseId == dbId && s.IsActive);
                                if (db != null)
                                {
                                    // Views are matched on their catalog name, so the id is first
                                    // resolved to the database's name.
                                    var cond = string.Format("SQLCatalog = @{0}", condArgs.Count);
                                    condArgs.Add(db.Database);
                                    conds.Add(cond);
                                }
                                else
                                {
                                    throw new Exception("Database Id is not found or inactive.");
                                }

                            }
                            else
                            {
                                // Every other field goes through Utility.GetWhereConditionString,
                                // which adds nothing to condArgs.
                                var cond = Utility.GetWhereConditionString(typeof(tQQSQLView), itm.FieldName, itm.FilterValue);
                                conds.Add(cond);
                            }


                        }
                    }

                    // When every filter value was empty, no Where is applied. Joining a single
                    // fragment with " AND " would give the same text as the else branch.
                    if (conds.Count > 0)
                    {
                        if (conds.Count > 1)
                        {
                            var whereCond = string.Join(" AND ", conds);
                            querys = querys.Where(whereCond, condArgs.ToArray());
                        }
                        else
                        {
                            querys = querys.Where(conds[0], condArgs.ToArray());
                        }
                    }
                }

                // Counted after filtering but before paging, so TotalItems reports all matching
                // rows, not just this page.
                var totalCount = querys.Count();
                if (model.GetAll)
                {
                    // GetAll returns every matching row and reports page 1, while ItemPerPage
                    // still echoes model.Count.
                    model.Page = 1;
                }
                else
                {
                    // Pages are 1-based: Page 3 with Count 20 skips 40 rows and takes 20.
                    querys = querys.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // AsEnumerable runs the query here, so the AutoMapper mapping happens in memory on
                // the loaded rows.
                List<GetViewManageViewModel> datas = querys.AsEnumerable().Select(f => Mapper.Map<GetViewManageViewModel>(f)).ToList();

                foreach (var item in datas)
                {
                    // One status lookup per returned row; an unknown StatusId gives an empty
                    // description instead of failing.
                    var status = pelrimexEntities.tQQStatuses.FirstOrDefault(a => a.StatusId == item.StatusId);
                    item.Status = status != null ? status.StatusDescription : string.Empty;


                    // Column metadata is read from INFORMATION_SCHEMA by table name equal to the
                    // view's SQLName. The aliases name the GetQueryViewColumnViewModel properties
                    // the rows are read into.
                    var query = @"select COLUMN_NAME as ColumnName,DATA_TYPE as ISDataType,CHARACTER_MAXIMUM_LENGTH as ISMaxChar from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @Table";
                    var parmList = new[]
                    {
                        new NpgsqlParameter() { ParameterName = "@Table",Value = item.SQLName,Direction = ParameterDirection.Input}
                    };

                    List<GetQueryViewColumnViewModel> viewColumns = _executor.ExecuteRawQuery<GetQueryViewColumnViewModel>(query, parmList);
                    item.ViewColumnsList = viewColumns;
                }

                GetViewsManageViewModel response = new GetViewsManageViewModel
                {
                    Data = datas,
                    ItemPerPage = model.Count,
                    TotalItems = totalCount,
                    CurrentPage = model.Page
                };

                return response;
            }
        }

        /// <summary>
        /// Returns "PropertyName direction" for Dynamic LINQ. The lookup ignores case but returns
        /// the property's declared name, so ("viewname", " DESC ") becomes "ViewName DESC". A null
        /// or unknown field throws, and an empty type leaves a trailing space, which orders
        /// ascending. Only the four listed direction words are let into the expression.
        /// </summary>
        private static string GetViewOrderingExpression(string fieldName, string type)
        {
            var property = typeof(tQQSQLView).GetProperty(fieldName ?? string.Empty, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null) { throw new Exception(string.Format("Order field '{0}' is not valid.", fieldName)); }

            var direction = (type ?? string.Empty).Trim();
            if (direction.Length > 0 && !new[] { "asc", "desc", "ascending", "descending" }.Contains(direction, StringComparer.OrdinalIgnoreCase))
            {
                throw new Exception(string.Format("Order type '{0}' is not valid.", type));
            }

            return property.Name + " " + direction;
        }

        /// <summary>
        /// Recreates the target view as a union of the selected views. The script is the drop
        /// segment, then the create segment, then the SELECT text from GenerateCreatedViewUnionAll.
        /// It is stored on tqqsqlview.ViewContent, so the caller's object is changed, and is then
        /// executed statement by statement.
        /// </summary>
        private UnionAllAnyViewModel UnionAllAnyViewPostgreSQL(tQQSQLView tqqsqlview, List<SelectedViewsUnionAll> models, string unionType, string userId)
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                string mySQLSelectFrom = GenerateCreatedViewUnionAll(models, unionType, userId);

                using (var pelrimexEntities = _postgreSQLEQQDbContext.Create())
                {
                    GetCreatedViewDetailViewModel viewDetail = new GetCreatedViewDetailViewModel();
                    viewDetail.SQLName = tqqsqlview.SQLName;
                    string dropped = GenerateHelper.GeneratePostgreSQLDroppedViewSegment(viewDetail);
                    sb.AppendLine(dropped);

                    viewDetail = new GetCreatedViewDetailViewModel();
                    viewDetail.SQLName = tqqsqlview.SQLName;
                    viewDetail.ViewName = tqqsqlview.ViewName;
                    viewDetail.CreatedBy = tqqsqlview.CreatedBy;
                    string createView = GenerateHelper.GeneratePostgreSQLCreatedViewSegment(viewDetail);
                    sb.AppendLine(createView);

                    sb.AppendLine("\r\n" + mySQLSelectFrom);

                    tqqsqlview.ViewContent = sb.ToString();


                    // The split happens at the whitespace that follows each semicolon, so every
                    // piece keeps its own terminating semicolon and the drop runs before the
                    // create.
                    var regex = new Regex(@"(?<=;)\s*", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    var requests = regex.Split(tqqsqlview.ViewContent);

                    foreach (var request in requests)
                    {
                        if (request.Length > 0 && !string.IsNullOrEmpty(request.Trim()))
                        {
                            // Statements run in order. If one throws, the exception propagates and
                            // the statements already executed, such as the drop, stay in effect.
                            _executor.ExecuteNonQuery(request);
                        }
                    }

                    UnionAllAnyViewModel tvVM = new UnionAllAnyViewModel();
                    tvVM.SQLName = tqqsqlview.SQLName;
                    tvVM.ViewName = tqqsqlview.ViewName;
                    return tvVM;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// For the six wildcard condition types, matched by their enum descriptions, FromValue must
        /// arrive wrapped in single quotes. The quotes are then removed in place, so the caller's
        /// list is changed.
        /// </summary>
        private void FilterInputCondition(GetCreatedViewDetailViewModel rs)
        {
            HashSet<string> wildCondTypes = new HashSet<string>()
                    {
                        Utility.GetEnumDescription(ConditionType.Contains),
                        Utility.GetEnumDescription(ConditionType.DoesNotContain),
                        Utility.GetEnumDescription(ConditionType.BeginsWith),
                        Utility.GetEnumDescription(ConditionType.DoesNotBeginWith),
                        Utility.GetEnumDescription(ConditionType.EndsWith),
                        Utility.GetEnumDescription(ConditionType.DoesNotEndWith)
                    };

            foreach (var vcon in rs.ViewConditionsList)
            {
                if (wildCondTypes.Contains(vcon.ConditionType))
                {
                    if (!vcon.FromValue.StartsWith("'") || !vcon.FromValue.EndsWith("'"))
                    {
                        throw new Exception(string.Format("From Value '{0}' for condition type '{1}' must be enclosed in single quotes (e.g., 'value').",
                                            vcon.FromValue, vcon.ConditionType));
                    }
                    // Trim removes every leading and trailing quote: "'abc'" becomes abc, and a
                    // lone "'" passes the check above and becomes empty.
                    vcon.FromValue = vcon.FromValue.Trim('\'');
                }
            }
        }

        /// <summary>
        /// Builds a function node from the stored active function and the caller's argument
        /// choices. It returns null when no parameter info is supplied, even if the function
        /// exists. DataType, name, order and IsRequired come from the stored parameters; the caller
        /// supplies only the source of each value.
        /// </summary>
        private SQLViewFunctionArgNode CreateSQLFunctionArg(SQLViewFunctionArgBindingModel argBindingModel)
        {
            using (var pelrimexEntities = _postgreSQLEQQDbContext.Create())
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug($"=== PostgreSQL CreateSQLFunctionArg Debug - {DateTime.Now} ===");
                    _log.Debug($"FunctionId: {argBindingModel?.FunctionId}");
                    _log.Debug($"FunctionParamInfos count: {argBindingModel?.FunctionParamInfos?.Count ?? 0}");
                }

                if (argBindingModel.FunctionParamInfos != null && argBindingModel.FunctionParamInfos.Any())
                {
                    // Parameters and syntax templates are loaded eagerly with the function because
                    // both are read after this single query.
                    var functionParams = pelrimexEntities.tQQSQLFunctions.Include(f => f.tQQSQLFunctionParameters).Include(f => f.tQQSQLFunctionSyntaxs)
                                                                    .FirstOrDefault(f => f.FunctionId == argBindingModel.FunctionId && f.IsActive);

                    if (_log.IsDebugEnabled)
                    {
                        var debugInfo = new StringBuilder();
                        debugInfo.AppendLine($"PostgreSQL Function found: {functionParams?.FunctionName ?? "NULL"}");
                        debugInfo.AppendLine($"Function parameters count: {functionParams?.tQQSQLFunctionParameters?.Count ?? 0}");

                        if (functionParams?.tQQSQLFunctionParameters != null)
                        {
                            foreach (var param in functionParams.tQQSQLFunctionParameters)
                            {
                                debugInfo.AppendLine($"  DB Param: {param.ParameterName}, DataType: '{param.DataType}', Order: {param.ParameterOrder}");
                            }
                        }
                        _log.Debug(debugInfo.ToString());
                    }

                    SQLViewFunctionArgNode viewFunc = new SQLViewFunctionArgNode();
                    viewFunc.Name = functionParams.FunctionName;
                    // The template is the syntax row whose DatabaseType equals the PostgreSQL enum
                    // name.
                    viewFunc.SyntaxTemplate = functionParams.tQQSQLFunctionSyntaxs.FirstOrDefault(f => f.DatabaseType == DBSystemName.PostgreSQL.ToString()).SyntaxTemplate;
                    viewFunc.Args = new List<ParameterViewInfoFunction>();

                    foreach (var funcParam in functionParams.tQQSQLFunctionParameters)
                    {
                        // Supplied infos are matched to stored parameters by ParameterOrder; extra
                        // infos with no matching stored parameter are ignored.
                        var paramInfo = argBindingModel.FunctionParamInfos.FirstOrDefault(f => f.ParameterOrder == funcParam.ParameterOrder);
                        if (paramInfo == null) { throw new Exception(string.Format("Parameter info for '{0}' (order {1}) is not provided.", funcParam.ParameterName, funcParam.ParameterOrder)); }

                        // The comparison is exact and case-sensitive; any other ParameterType
                        // value is treated as a column reference.
                        bool isConstant = paramInfo.ParameterType == "Constant";

                        if (_log.IsDebugEnabled)
                        {
                            var paramDebug = new StringBuilder();
                            paramDebug.AppendLine($"  PostgreSQL Creating param: {funcParam.ParameterName}");
                            paramDebug.AppendLine($"    DB DataType: '{funcParam.DataType}'");
                            paramDebug.AppendLine($"    ParamInfo found: {paramInfo != null}");
                            paramDebug.AppendLine($"    IsConstant: {isConstant}");
                            paramDebug.AppendLine($"    ConstantValue: {paramInfo?.ConstantValue}");
                            _log.Debug(paramDebug.ToString());
                        }

                        // A constant argument has its column fields zeroed or emptied and keeps
                        // ConstantValue; a column argument has ConstantValue set to null, so only
                        // one source is ever carried.
                        ParameterViewInfoFunction viewParam = new ParameterViewInfoFunction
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
                            IsRequired = funcParam.IsRequired
                        };

                        viewFunc.Args.Add(viewParam);

                        if (_log.IsDebugEnabled)
                        {
                            _log.Debug($"    PostgreSQL Final param DataType: '{viewParam.DataType}'");
                        }
                    }

                    return viewFunc;
                }
                return null;
            }
        }
    }
}
