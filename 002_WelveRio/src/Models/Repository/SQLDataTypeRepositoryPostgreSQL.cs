/*
 * Returns one page of the PostgreSQL data types whose ExcelOK is true, as view models. Each call
 * opens and disposes a context and orders by a checked field and direction, or else by DataTypeId.
 * It narrows the rows by filters joined with AND into a dynamic LINQ string and counts the
 * matches. It then pages and maps the page with AutoMapper.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// PostgreSQL counterpart of SQLDataTypeRepository: the same listing of Excel-usable data types,
    /// read through the injected PostgreSQL context factory.
    /// </summary>
    public class SQLDataTypeRepositoryPostgreSQL : ISQLDataTypeRepository
    {
        private readonly IPostgreSQLEQQDbContext _postgreSQLEQQDbContext;

        public SQLDataTypeRepositoryPostgreSQL(IPostgreSQLEQQDbContext postgreSQLEQQDbContext)
        {
            _postgreSQLEQQDbContext = postgreSQLEQQDbContext;
        }

        public GetSQLDataTypesViewModel GetDataTypes(QueryModel model)
        {
            using (PostgreSQLEQQueryEntities db = _postgreSQLEQQDbContext.Create())
            {
                var result = db.tQQSQLDataTypes.Where(a => a.ExcelOK == true).AsQueryable();
                if (model.Order != null)
                {
                    // GetOrdering accepts only an existing property, so only a real column name
                    // reaches the dynamic OrderBy text.
                    result = result.OrderBy(GetOrdering(typeof(tQQSQLDataType), model.Order.FieldName, Convert.ToString(model.Order.Type)));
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
                        // Empty filter values are dropped; when none remain, no Where is added.
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            wheres.Add(Utility.GetWhereConditionString(typeof(tQQSQLDataType), filter.FieldName, filter.FilterValue, null));
                        }
                    }
                    if (wheres.Count > 0)
                    {
                        result = result.Where(string.Join(" AND ", wheres));
                    }
                }
                // Counted after filtering and before paging, so TotalItems is the full match
                // count.
                int totalItems = result.Count();
                if (model.GetAll)
                {
                    // GetAll returns every match and reports page 1; ItemPerPage still echoes
                    // model.Count.
                    model.Page = 1;
                }
                else
                {
                    // Page 3 with Count 20 skips 40 rows and takes the next 20.
                    result = result.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }
                // AsEnumerable runs the database query first; AutoMapper then maps each row in
                // memory.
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

        private static string GetOrdering(Type entityType, string fieldName, string direction)
        {
            // The field is trimmed and matched case-insensitively, and the property's declared
            // name is returned, so "datatypeid" becomes DataTypeId.
            var property = entityType.GetProperty((fieldName ?? string.Empty).Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
            {
                throw new ArgumentException("Unknown order field.", "fieldName");
            }
            var dir = (direction ?? string.Empty).Trim();
            // An empty direction is allowed. Any other value must be one of the four words, in any
            // case, and is passed on as written.
            if (dir.Length != 0 && !new[] { "asc", "ascending", "desc", "descending" }.Contains(dir, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Unknown order direction.", "direction");
            }
            return property.Name + " " + dir;
        }
    }
}
