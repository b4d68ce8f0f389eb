/*
 * Builds one page of SQL view records from the MySQL context for a user who must exist and not be
 * lockout-enabled. The query is sorted, either by a caller-chosen column that GetOrderingString
 * checks against the entity's properties or by SQLName. It is then narrowed by AND-joined filter
 * conditions whose values go in as numbered Dynamic LINQ parameters, counted, and paged. Each
 * mapped row then gets its status text from a separate lookup, and the rows, page size, filtered
 * total and page number are returned together.
 */
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        private GetViewsManageViewModel GetManageViewsMySQL(QueryModel model, string userId)
        {
            using (var db = new MySQLEQQueryEntities())
            {
                // A user with LockoutEnabled set is treated the same as a missing one, and either
                // case stops the listing with an exception.
                var user = db.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var queryAble = db.tqqsqlviews.AsQueryable();

                #region Order
                if (model.Order != null)
                {
                    // The sort is set first so Skip/Take below page over a defined order; an
                    // unknown column or direction throws from GetOrderingString.
                    queryAble = queryAble.OrderBy(GetOrderingString(queryAble.ElementType, model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    queryAble = queryAble.OrderBy(s => s.SQLName);
                }
                #endregion

                #region Filter
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    // queryConditions and queryValues grow in step: each placeholder @n is the
                    // index its value gets in queryValues, so conditions from every branch share
                    // one parameter array.
                    List<string> queryConditions = new List<string>();
                    List<object> queryValues = new List<object>();
                    foreach (var item in model.Filters)
                    {
                        if (!string.IsNullOrEmpty(item.FilterValue))
                        {
                            if (item.FieldName == "StatusId")
                            {
                                //status have multiple value then it is separated by comma ','
                                //add "or" when check for multiple value
                                var queryStrForMultiValue = string.Empty;
                                // Each comma-separated piece is converted to the StatusId
                                // property's own type (its underlying type when nullable), and a
                                // piece that cannot convert throws; a filter value of "1,3" with
                                // no earlier parameters yields "(StatusId=@0 or StatusId=@1)" plus
                                // two converted values.
                                var statusProperty = queryAble.ElementType.GetProperty(item.FieldName);
                                var statusType = statusProperty != null ? (Nullable.GetUnderlyingType(statusProperty.PropertyType) ?? statusProperty.PropertyType) : typeof(string);
                                var multiValue = item.FilterValue.Split(',');
                                foreach (var v in multiValue)
                                {
                                    if (!string.IsNullOrEmpty(queryStrForMultiValue))
                                    {
                                        queryStrForMultiValue += " or ";
                                    }
                                    queryStrForMultiValue += string.Format("{0}=@{1}", item.FieldName, queryValues.Count);
                                    queryValues.Add(Convert.ChangeType(v, statusType, CultureInfo.InvariantCulture));
                                }

                                // The parentheses keep the or-group intact once it is joined to
                                // other conditions with AND.
                                queryStrForMultiValue = "(" + queryStrForMultiValue + ")";
                                queryConditions.Add(queryStrForMultiValue);
                            }
                            else if (item.FieldName == "DatabaseId")
                            {
                                //get database catalog and schema
                                int dbId; int.TryParse(item.FilterValue, out dbId);
                                var db1 = db.tqqdatabases.Where(s => s.DatabaseId == dbId && s.IsActive == true).FirstOrDefault();
                                if (db1 != null)
                                {
                                    // A database id becomes two conditions, on catalog and schema,
                                    // taken from the active tqqdatabases row; after a two-value
                                    // status filter they would use @2 and @3.
                                    var catalog = string.Format("SQLCatalog = @{0}", queryValues.Count);
                                    queryValues.Add(db1.Database);
                                    queryConditions.Add(catalog);
                                    var schema = string.Format("SQLSchema = @{0}", queryValues.Count);
                                    queryValues.Add(db1.Schema);
                                    queryConditions.Add(schema);
                                }
                                else
                                {
                                    throw new Exception("Database Id is not found or inactive.");
                                }
                            }
                            else
                            {
                                // Other fields get a condition string from Utility with nothing
                                // added to queryValues, so the placeholder numbering is left
                                // unchanged.
                                var queryStr = Utility.GetWhereConditionString(typeof(tQQSQLView), item.FieldName, item.FilterValue);
                                queryConditions.Add(queryStr);
                            }
                        }
                    }

                    if (queryConditions.Count > 0)
                    {
                        if (queryConditions.Count > 1)
                        {
                            var queryCondition = string.Join(" AND ", queryConditions);
                            queryAble = queryAble.Where(queryCondition, queryValues.ToArray());
                        }
                        else
                        {
                            queryAble = queryAble.Where(queryConditions.First(), queryValues.ToArray());
                        }
                    }
                }
                #endregion

                // Counted after filtering but before paging, so TotalItems is the number of
                // matching rows across all pages.
                var totalItems = queryAble.Count();

                #region Paging
                if (model.GetAll)
                {
                    // GetAll skips paging and sets Page to 1 on the caller's model, while
                    // ItemPerPage still reports model.Count.
                    model.Page = 1;
                }
                else
                {
                    // Pages start at 1: Page 3 with Count 10 skips 20 rows and takes 10.
                    queryAble = queryAble.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }
                #endregion

                var dbviews = queryAble.AsEnumerable().Select(f => AutoMapper.Mapper.Map<GetViewManageViewModel>(f)).ToList();
                foreach (var item in dbviews)
                {
                    // One status query runs per row; a StatusId with no tqqstatus row gets an
                    // empty Status.
                    var dbstatus = db.tqqstatus.Where(a => a.StatusId == item.StatusId).FirstOrDefault();
                    item.Status = dbstatus != null ? dbstatus.StatusDescription : string.Empty;
                }

                var result = new GetViewsManageViewModel
                {
                    Data = dbviews,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };

                return result;
            }
        }

        private static string GetOrderingString(Type entityType, string fieldName, string direction)
        {
            // The field name is matched to a public instance property ignoring case and
            // surrounding spaces, and the property's declared name goes into the result, so
            // "sqlname" with "desc" becomes "SQLName desc". Any other direction, or a name
            // matching no property, throws, so only a property name and a fixed keyword reach
            // OrderBy.
            var property = string.IsNullOrWhiteSpace(fieldName) ? null : entityType.GetProperty(fieldName.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            var sortDirection = (direction ?? string.Empty).Trim();
            var validDirections = new[] { "", "asc", "ascending", "desc", "descending" };
            if (property == null || !validDirections.Contains(sortDirection, StringComparer.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid sort order.");
            }

            return property.Name + " " + sortDirection;
        }
    }
}
