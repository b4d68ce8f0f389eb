/*
 * Returns one page of SQL data type records flagged ExcelOK, read from SQL Server or MySQL
 * according to the static ConnectionSQLModel.DBSystem setting. GetDataTypes picks a provider, and
 * both provider methods run the same pipeline: base filter, ordering checked by GetOrdering or
 * defaulting to DataTypeId, dynamic LINQ where strings built by Utility and joined with AND, a
 * total count, then Skip/Take and AutoMapper mapping. The result carries the page metadata, and
 * GetAll changes the caller's model.Page.
 */
using AutoMapper;
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace WelveRio.Models.Repository
{
    public class SQLDataTypeRepository : ISQLDataTypeRepository
    {
        public GetSQLDataTypesViewModel GetDataTypes(QueryModel model)
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return GetDataTypesMSSQL(model);
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GetDataTypesMySQL(model);
                }
                // Reached when DBSystem matches neither provider, so callers get null rather than
                // an empty result.
                return null;
            }
            catch (Exception)
            {

                // Rethrows the original exception unchanged, keeping its stack trace.
                throw;
            }
        }
        private GetSQLDataTypesViewModel GetDataTypesMSSQL(QueryModel model)
        {
            using (SQLServerEQQueryEntities db = new SQLServerEQQueryEntities())
            {
                // Rows without ExcelOK set are dropped first, so they never appear in counts or
                // pages.
                var result = db.tQQSQLDataTypes.Where(a => a.ExcelOK == true).AsQueryable();
                if(model.Order != null)
                {
                    // Builds a dynamic LINQ ordering string such as "DataTypeId desc". GetOrdering
                    // throws ArgumentException for an unknown field or direction, which the catch
                    // above passes on.
                    result = result.OrderBy(GetOrdering(typeof(tQQSQLDataType), model.Order.FieldName, Convert.ToString(model.Order.Type)));
                }
                else
                {
                    // A fixed default order gives Skip/Take below a defined row order when the
                    // caller asks for none.
                    result = result.OrderBy(s => s.DataTypeId);
                }
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> wheres = new List<string>();
                    foreach (var filter in model.Filters)
                    {
                        // Filters with a null or empty value are ignored, so a list of only empty
                        // filters adds no condition.
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            var str = Utility.GetWhereConditionString(typeof(tQQSQLDataType), filter.FieldName, filter.FilterValue, null);
                            wheres.Add(str);
                        }
                    }
                    if (wheres.Count > 0)
                    {
                        // Several conditions are combined into one expression, e.g. "A" and "B"
                        // become "A AND B".
                        if(wheres.Count > 1)
                        {
                            var whereConditions = string.Join(" AND ", wheres);
                            result = result.Where(whereConditions);
                        }
                        else
                        {
                            result = result.Where(wheres[0]);
                        }
                    }
                }
                // Counted after filtering but before paging, so TotalItems is the number of all
                // matches, not of this page.
                int totalItems = result.Count();
                if (model.GetAll)
                {
                    // All matches are returned and the page is reported as 1, while ItemPerPage
                    // still echoes model.Count.
                    model.Page = 1;
                }
                else
                {
                    // Page is 1-based: Page 3 with Count 20 skips 40 rows and returns rows 41 to
                    // 60.
                    result = result.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }
                // AsEnumerable runs the query and maps in memory, inside the using block while the
                // context is still open.
                var items = result.AsEnumerable().Select(f => Mapper.Map<GetSQLDataTypeViewModel>(f)).ToList();
                return new GetSQLDataTypesViewModel
                {
                    Data = items,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };
            }
        }
        /// <summary>
        /// Mirrors GetDataTypesMSSQL step for step against the MySQL entities, so a change to one
        /// pipeline should be made to both.
        /// </summary>
        private GetSQLDataTypesViewModel GetDataTypesMySQL(QueryModel model)
        {
            using (MySQLEQQueryEntities db = new MySQLEQQueryEntities())
            {
                var result = db.tqqsqldatatypes.Where(a => a.ExcelOK == true).AsQueryable();
                if (model.Order != null)
                {
                    result = result.OrderBy(GetOrdering(typeof(tqqsqldatatype), model.Order.FieldName, Convert.ToString(model.Order.Type)));
                }
                else
                {
                    result = result.OrderBy(s => s.DataTypeId);
                }
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> wheres = new List<string>();
                    foreach (var filter in model.Filters)
                    {
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            var str = Utility.GetWhereConditionString(typeof(tqqsqldatatype), filter.FieldName, filter.FilterValue, null);
                            wheres.Add(str);
                        }
                    }
                    if (wheres.Count > 0)
                    {
                        if (wheres.Count > 1)
                        {
                            var whereConditions = string.Join(" AND ", wheres);
                            result = result.Where(whereConditions);
                        }
                        else
                        {
                            result = result.Where(wheres[0]);
                        }
                    }
                }
                int totalItems = result.Count();
                if (model.GetAll)
                {
                    model.Page = 1;
                }
                else
                {
                    result = result.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }
                var items = result.AsEnumerable().Select(f => Mapper.Map<GetSQLDataTypeViewModel>(f)).ToList();
                return new GetSQLDataTypesViewModel
                {
                    Data = items,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };
            }
        }
        /// <summary>
        /// Matches fieldName case-insensitively against public instance properties after trimming,
        /// and returns the property's declared name plus the trimmed direction, e.g. " datatypeid "
        /// and "DESC" give "DataTypeId DESC". A null field becomes empty and fails the lookup.
        /// </summary>
        private static string GetOrdering(Type entityType, string fieldName, string direction)
        {
            var property = entityType.GetProperty((fieldName ?? string.Empty).Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
            {
                throw new ArgumentException("Unknown order field.", "fieldName");
            }
            var dir = (direction ?? string.Empty).Trim();
            // An empty direction is allowed and leaves the field alone in the string; any other
            // value must be one of these four words, in any case.
            if (dir.Length != 0 && !new[] { "asc", "ascending", "desc", "descending" }.Contains(dir, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Unknown order direction.", "direction");
            }
            return property.Name + " " + dir;
        }
    }
}
