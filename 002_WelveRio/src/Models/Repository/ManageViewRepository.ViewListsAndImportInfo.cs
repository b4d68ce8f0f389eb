/*
 * Holds view-management queries for a partial repository and prepares imported view scripts. The
 * SQL Server listing checks that the user is active, then builds one query over stored views:
 * sort, filters, total count, then paging. Each returned row gets its status text from a separate
 * lookup. The MySQL listing returns the active views of one database, plus the view that an exec
 * record reads from when that view is not already listed. The import routine parses an uploaded
 * script, checks the view's technical name and the databases it uses, and builds a display name;
 * every failure is raised as a plain Exception.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using MySql.Data.MySqlClient;
using System.Globalization;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        #region MSSQL
        /// <summary>
        /// Each step narrows the same IQueryable, so sorting, filtering, counting and paging all
        /// run as one database query until the mapping step below.
        /// </summary>
        private GetViewsManageViewModel GetManageViewsMSSQL(QueryModel model, string userId)
        {
            using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
            {
                // A user whose LockoutEnabled flag is set is treated the same as a missing user.
                var user = context.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var query = context.tQQSQLViews.AsQueryable();

                //order
                if (model.Order != null)
                {
                    // GetManageViewOrdering returns a Dynamic LINQ ordering string that names a
                    // real property, so a bad field or direction fails here before any query runs.
                    query = query.OrderBy(GetManageViewOrdering(typeof(tQQSQLView), model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    // The default sort by SQLName gives Skip/Take below a fixed order even when
                    // the caller sends none.
                    query = query.OrderBy(s => s.SQLName);
                }

                //filter
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    var listWhere = new List<string>();
                    foreach (var item in model.Filters)
                    {
                        if (!string.IsNullOrEmpty(item.FilterValue))
                        {
                            // StatusId accepts a comma list, e.g. "1,3" becomes "(StatusId=1 or
                            // StatusId=3)"; only parsed integers reach the expression, and any
                            // part that is not an integer, including an empty part from "1,",
                            // throws.
                            if (item.FieldName == "StatusId")
                            {
                                string orflag = string.Empty;
                                foreach (var sttVal in item.FilterValue.Split(','))
                                {
                                    if (!string.IsNullOrEmpty(orflag))
                                    {
                                        orflag += " or ";
                                    }
                                    int sttId;
                                    if (!int.TryParse(sttVal, out sttId))
                                    {
                                        throw new Exception("Status filter value is not valid.");
                                    }
                                    orflag += string.Format("{0}={1}", item.FieldName, sttId);
                                }
                                orflag = "(" + orflag + ")";

                                listWhere.Add(orflag);
                            }
                            else if (item.FieldName == "DatabaseId")
                            {
                                int dbId;
                                // The parse result is not checked; a non-numeric value leaves dbId
                                // at 0, which is then looked up like any other id and throws if no
                                // active row matches.
                                int.TryParse(item.FilterValue, out dbId);
                                var dbEntity = context.tQQDatabases.Where(s => s.DatabaseId == dbId && s.IsActive).FirstOrDefault();
                                if (dbEntity != null)
                                {
                                    var catalog = dbEntity.Database;
                                    var schema = dbEntity.Schema;
                                    // The database filter is applied straight to the query by
                                    // catalog and schema rather than through listWhere, so it
                                    // still combines with the other filters by AND.
                                    query = query.Where(s => s.SQLCatalog == catalog && s.SQLSchema == schema);
                                }
                                else
                                {
                                    throw new Exception("Database Id is not found or inactive.");
                                }
                            }
                            else
                            {
                                // Any other field is turned into a Dynamic LINQ condition string
                                // by Utility and applied with the rest below.
                                var where = Utility.GetWhereConditionString(typeof(tQQSQLView), item.FieldName, item.FilterValue, null);
                                listWhere.Add(where);
                            }
                        }
                    }
                    if (listWhere.Count > 0)
                    {
                        if (listWhere.Count > 1)
                        {
                            // Filters are joined with AND, e.g. "(StatusId=1 or StatusId=3) AND
                            // <other condition>"; a single filter is used as it is.
                            string filterStr = string.Join(" AND ", listWhere);
                            query = query.Where(filterStr);
                        }
                        else
                        {
                            query = query.Where(listWhere[0]);
                        }
                    }
                }

                // Counted after filtering but before paging, so TotalItems covers all matches, not
                // just the current page.
                int totalItem = query.Count();

                //paging
                if (model.GetAll)
                {
                    // GetAll skips paging and reports page 1, while ItemPerPage still echoes the
                    // requested Count.
                    model.Page = 1;
                }
                else
                {
                    // Page is 1-based: Page 3 with Count 20 skips 40 rows and takes 20.
                    query = query.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // AsEnumerable runs the query here, and the AutoMapper mapping then happens in
                // memory on the fetched rows.
                var result = query.AsEnumerable().Select(f => Mapper.Map<GetViewManageViewModel>(f)).ToList();
                foreach (var item in result)
                {
                    // One status query is made per returned row; a status id with no matching row
                    // gives an empty Status instead of null.
                    var status = (from s in context.tQQStatus
                                  where s.StatusId == item.StatusId
                                  select s).FirstOrDefault();
                    if (status != null)
                    {
                        item.Status = status.StatusDescription;
                    }
                    else
                    {
                        item.Status = string.Empty;
                    }
                }
                var dataResult = new GetViewsManageViewModel
                {
                    Data = result,
                    ItemPerPage = model.Count,
                    TotalItems = totalItem,
                    CurrentPage = model.Page
                };
                return dataResult;
            }
        }

        /// <summary>
        /// Matches fieldName against the entity's public instance properties without regard to
        /// case, so "sqlname" with "DESC" returns "SQLName DESC". A blank direction returns just
        /// the name, which Dynamic LINQ sorts ascending. Only asc, ascending, desc or descending
        /// are accepted, in any case, so the returned string is always a real property plus an
        /// optional known direction.
        /// </summary>
        private static string GetManageViewOrdering(Type entityType, string fieldName, string direction)
        {
            var property = entityType.GetProperty((fieldName ?? string.Empty).Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
            {
                throw new Exception("Order field is not valid.");
            }
            var dir = (direction ?? string.Empty).Trim();
            if (dir.Length == 0)
            {
                return property.Name;
            }
            if (dir.Equals("asc", StringComparison.OrdinalIgnoreCase) || dir.Equals("ascending", StringComparison.OrdinalIgnoreCase)
                || dir.Equals("desc", StringComparison.OrdinalIgnoreCase) || dir.Equals("descending", StringComparison.OrdinalIgnoreCase))
            {
                return property.Name + " " + dir;
            }
            throw new Exception("Order type is not valid.");
        }



        #endregion
        #region MYSQL
        /// <summary>
        /// Builds the list of views a caller can pick for one database, given the exec record
        /// identified by sqlExecId.
        /// </summary>
        private GetViewsToUseViewModel GetViewsToUseMySQL(CommonPELRIMEXRequestModel model, int sqlExecId, string userId)
        {
            using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
            {
                var user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                var checkDB = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                GetViewsToUseViewModel dataResult = new GetViewsToUseViewModel();
                
                // The Active status row is found by comparing its description text with the enum's
                // description, not by a fixed id.
                var sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                var sttActive = context.tqqstatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                // When no status row matches that description, the active-view list is not filled
                // here.
                if (sttActive != null)  {
                    dataResult.Data = context.tqqsqlviews.Where(a => a.SQLCatalog.Equals(checkDB.Database) && a.SQLSchema.Equals(checkDB.Schema) && a.StatusId == sttActive.StatusId).AsEnumerable().Select(f => Mapper.Map<ViewToUseViewModel>(f)).ToList();
                    foreach (var item in dataResult.Data)
                    {
                        // Status text is looked up per view, which repeats one query for each
                        // item.
                        item.ViewStatus = context.tqqstatus.Where(a => a.StatusId == item.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                    }
                }

                // FromObjectName of the exec record is matched against view SQLName to find the
                // view that record reads from.
                var query = context.tqqsqlexecs.Where(a => a.SQLExecId == sqlExecId).FirstOrDefault();                
                if (query != null)
                {
                    
                    var view = context.tqqsqlviews.Where(a => a.SQLName.Equals(query.FromObjectName)).FirstOrDefault();
                    if (view != null)
                    {
                        // The view is appended only if it would not already be in the list (no
                        // Active status row, no status, or a status other than Active), so the
                        // view used by the record shows up even when inactive; its catalog and
                        // schema are not checked.
                        if (sttActive == null || view.StatusId == null || view.StatusId != sttActive.StatusId)
                        {
                            var tempResult = Mapper.Map<ViewToUseViewModel>(view);
                            tempResult.ViewStatus = context.tqqstatus.Where(a => a.StatusId == view.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                            dataResult.Data.Add(tempResult);
                        }
                    }                    
                }
                return dataResult;
                
            }
        }


        #endregion

        #region IMPORT VIEW MYSQL
        /// <summary>
        /// Validates an uploaded view script against the chosen database and returns its technical
        /// name and a readable display name.
        /// </summary>
        private ImportedViewInfoViewModel GetImportViewInfoFromUploadFileMySQL(ImportViewBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
            {
                var user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                var usingDb = context.tqqdatabases.Where(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive).FirstOrDefault();
                if (usingDb == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                ImportedViewInfoViewModel dataResult = new ImportedViewInfoViewModel();
                string data = string.Empty;
                if (model.Data != null)
                {
                    // With no uploaded data, an empty script is passed to the parser.
                    data = Utility.ReadTextFromBinary(model.Data);
                }

                MySQLParserHelper parserHelper = new MySQLParserHelper(data);
                parserHelper.ParseFromScript();
                if (parserHelper.result.ErrorMsgs != null && parserHelper.result.ErrorMsgs.Count > 0)
                {
                    // The throw leaves the loop at once, so only the first parser error reaches
                    // the caller.
                    foreach (var msg in parserHelper.result.ErrorMsgs)
                    {
                        throw new Exception(msg);
                    }
                }
                else
                {
                    // 64 characters is MySQL's maximum identifier length.
                    if (parserHelper.result.TechnicalImportedViewName.Length > 64)
                    {
                        throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                    }
                    // When editing an existing view (SqlViewId > 0), that view's own row is left
                    // out of the duplicate-name check so it can keep its name.
                    if (model.SqlViewId > 0)
                    {
                        if (context.tqqsqlviews.Where(a => a.SQLName.Equals(parserHelper.result.TechnicalImportedViewName) && a.SQLViewId != model.SqlViewId).Count() > 0)
                        {
                            throw new Exception("This technical name already exists on either database or view management table.");
                        }                        
                    }
                    else
                    {
                        if (context.tqqsqlviews.Where(a => a.SQLName.Equals(parserHelper.result.TechnicalImportedViewName)).Count() > 0)
                        {
                            throw new Exception("This technical name already exists on either database or view management table.");
                        }
                    }

                    // The database is read again here by id without the IsActive condition; if no
                    // row is found, SQLName and ViewName stay unset.
                    var db = context.tqqdatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                    if (db != null)
                    {
                        // Every database name that GetDatabaseNames finds in the script must equal
                        // the chosen database, ignoring case and surrounding spaces; one mismatch
                        // rejects the whole import.
                        var databaseNames = GetDatabaseNames(data);
                        foreach (var name in databaseNames)
                        {
                            if (!name.Trim().ToLower().Equals(db.Database.ToLower()))
                            {
                                throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", db.Database));
                            }
                        }
                        dataResult.SQLName = parserHelper.result.TechnicalImportedViewName;
                        //trim vQQ
                        var reg = new Regex("vQQ|vqq|vQq|vqQ|VQQ|VqQ|VQq|Vqq");
                        var viewName = reg.Replace(dataResult.SQLName, "");
                        // A trailing "_" plus the database name is removed without regard to case;
                        // the name is escaped so its characters are matched literally.
                        var dbReg = new Regex("_" + Regex.Escape(db.Database) + "$", RegexOptions.IgnoreCase);
                        viewName = dbReg.Replace(viewName, "");
                        // For example, "vqq_sales_summary_shop" in database "shop" becomes
                        // "_sales_summary", then "sales summary", and the title-casing step below
                        // turns it into "Sales Summary".
                        viewName = viewName.Replace("_", " ").Trim();
                        // A fixed en-US culture keeps the title casing the same whatever the
                        // server culture is; ToTitleCase leaves words that are entirely upper case
                        // as they are.
                        TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
                        dataResult.ViewName = textInfo.ToTitleCase(viewName);
                    }
                }
                return dataResult;
            }
        }
        #endregion
    }
}
