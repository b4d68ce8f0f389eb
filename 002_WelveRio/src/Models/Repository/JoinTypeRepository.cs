/*
 * Serves paged, filtered and sorted lists of join types from whichever database the connection
 * settings select. GetJoinTypes dispatches on ConnectionSQLModel.DBSystem to one of two
 * near-identical private readers, one per database context. Each reader orders the query (by a
 * checked field from GetOrderingString, or else by JoinTypeId), applies AND-joined dynamic
 * filters, counts the matches and then takes one page. The rows are mapped to view models and
 * flagged IsDefault when their description appears in Constants.DefaultJoinType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Web;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;

namespace WelveRio.Models.Repository
{
    public class JoinTypeRepository : IJoinTypeRepository
    {
        /// <summary>
        /// Returns null when DBSystem matches neither MSSQL nor MySQL, so callers must handle a
        /// missing result; exceptions from either reader are rethrown unchanged.
        /// </summary>
        public GetJoinTypesViewModel GetJoinTypes(QueryModel model)
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    return GetJoinTypesMSSQL(model);
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    return GetJoinTypesMySQL(model);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private GetJoinTypesViewModel GetJoinTypesMSSQL(QueryModel model)
        {
            using (ModelContexts.SQLServerContext.SQLServerEQQueryEntities context = new ModelContexts.SQLServerContext.SQLServerEQQueryEntities())
            {
                var query = context.tQQJoinTypes.AsQueryable();

                #region --Order By--
                // Ordering is applied before Skip/Take so that page boundaries follow a defined
                // sequence; without a requested order the query falls back to sorting by
                // JoinTypeId.
                if (model.Order != null)
                {
                    query = query.OrderBy(GetOrderingString(typeof(ModelContexts.SQLServerContext.tQQJoinType), model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    query = query.OrderBy(s => s.JoinTypeId);
                }
                #endregion

                #region --Filter--
                // Filters with a null or empty value are skipped, and if every filter is skipped
                // no Where clause is added at all. Each kept condition is built by
                // Utility.GetWhereConditionString against the SQL Server entity type.
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> stringConditions = new List<string>();
                    foreach (var filter in model.Filters)
                    {
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            string whereConditionString = Utility.GetWhereConditionString(typeof(ModelContexts.SQLServerContext.tQQJoinType), filter.FieldName, filter.FilterValue, null);
                            stringConditions.Add(whereConditionString);
                        }
                    }
                    if (stringConditions.Count > 0)
                    {
                        if (stringConditions.Count > 1)
                        {
                            // For example, conditions A and B become the single Dynamic LINQ
                            // predicate "A AND B", so a row must match every filter.
                            string strCondition = string.Join(" AND ", stringConditions);
                            query = query.Where(strCondition);
                        }
                        else
                        {
                            query = query.Where(stringConditions[0]);
                        }
                    }
                }
                #endregion
                // The count is taken after filtering but before paging, so TotalItems reflects all
                // matching rows, not just the returned page.
                var totalItems = query.Count();
                if (model.GetAll)
                {
                    // GetAll returns every filtered row and reports page 1, while Count is still
                    // echoed back as ItemPerPage.
                    model.Page = 1;
                }
                else
                {
                    // With Page 3 and Count 10, this skips 20 rows and takes 10, so Page is
                    // treated as 1-based.
                    query = query.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }
                // AsEnumerable moves the rest of the work into memory, so AutoMapper runs on
                // fetched rows, and ToList materializes them before the context is disposed.
                var data = query.AsEnumerable().Select(f => AutoMapper.Mapper.Map<GetJoinTypeViewModel>(f)).ToList();
                foreach (var el in data)
                {
                    // IsDefault is computed here rather than read from the table, by checking
                    // whether the description is in Constants.DefaultJoinType.
                    el.IsDefault = Constants.DefaultJoinType.Contains(el.JoinTypeDescription);
                }

                GetJoinTypesViewModel result = new GetJoinTypesViewModel()
                {
                    Data = data,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };

                return result;
            }
        }

        /// <summary>
        /// Mirrors the SQL Server reader step for step against the MySQL context and its lowercase
        /// entity type, so a change to one reader usually needs the same change in the other.
        /// </summary>
        private GetJoinTypesViewModel GetJoinTypesMySQL(QueryModel model)
        {
            using (ModelContexts.MySQLContext.MySQLEQQueryEntities context = new ModelContexts.MySQLContext.MySQLEQQueryEntities())
            {
                var query = context.tqqjointypes.AsQueryable();

                #region --Order By--
                if (model.Order != null)
                {
                    query = query.OrderBy(GetOrderingString(typeof(ModelContexts.MySQLContext.tqqjointype), model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    query = query.OrderBy(s => s.JoinTypeId);
                }
                #endregion

                #region --Filter--
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> stringConditions = new List<string>();
                    foreach (var filter in model.Filters)
                    {
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            string whereConditionString = Utility.GetWhereConditionString(typeof(ModelContexts.MySQLContext.tqqjointype), filter.FieldName, filter.FilterValue, null);
                            stringConditions.Add(whereConditionString);
                        }
                    }
                    if (stringConditions.Count > 0)
                    {
                        if (stringConditions.Count > 1)
                        {
                            string strCondition = string.Join(" AND ", stringConditions);
                            query = query.Where(strCondition);
                        }
                        else
                        {
                            query = query.Where(stringConditions[0]);
                        }
                    }
                }
                #endregion
                var totalItems = query.Count();
                if (model.GetAll)
                {
                    model.Page = 1;
                }
                else
                {
                    query = query.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }
                var data = query.AsEnumerable().Select(f => AutoMapper.Mapper.Map<GetJoinTypeViewModel>(f)).ToList();
                foreach (var el in data)
                {
                    el.IsDefault = Constants.DefaultJoinType.Contains(el.JoinTypeDescription);
                }

                GetJoinTypesViewModel result = new GetJoinTypesViewModel()
                {
                    Data = data,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };

                return result;
            }
        }

        /// <summary>
        /// Matches the field name case-insensitively against the entity type's public instance
        /// properties and returns the property's declared casing, so only real property names reach
        /// the Dynamic LINQ string. For example, " joinTypeid " with "DESC" yields "JoinTypeId
        /// desc" when the type has a JoinTypeId property.
        /// </summary>
        internal static string GetOrderingString(Type entityType, string fieldName, string direction)
        {
            PropertyInfo property = string.IsNullOrWhiteSpace(fieldName) ? null
                : entityType.GetProperty(fieldName.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
            {
                // Null, blank and unknown field names all throw rather than fall back to a default
                // order.
                throw new ArgumentException("Unknown order field: " + fieldName, "fieldName");
            }
            // The direction is trimmed and lowercased; when it is null or empty, no suffix is
            // added and Dynamic LINQ sorts ascending.
            string dir = (direction ?? string.Empty).Trim().ToLowerInvariant();
            if (dir != string.Empty && dir != "asc" && dir != "ascending" && dir != "desc" && dir != "descending")
            {
                throw new ArgumentException("Unknown order direction: " + direction, "direction");
            }
            return dir == string.Empty ? property.Name : property.Name + " " + dir;
        }
    }
}
