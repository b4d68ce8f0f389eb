/*
 * Serves one page of join types read from a MySQL context, filtered and sorted on request.
 * GetJoinTypes hands the work to a private method that opens its own context, builds a query over
 * tqqjointypes, applies ordering and then string where-clauses joined with AND, and counts the
 * matches before paging. Each row is mapped to a view model and flagged as default when its
 * description is in a constant list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System.Linq.Dynamic.Core;
using AutoMapper;

namespace WelveRio.Models.Repository
{
    public class JoinTypeRepositoryMySQL : JoinTypeRepositoryBase
    {
        #region Context
        private readonly IMySQLEQQDbContext _mySQLEQQDbContext;

        public JoinTypeRepositoryMySQL(IMySQLEQQDbContext mySQLEQQDbContext)
        {
            _mySQLEQQDbContext = mySQLEQQDbContext;
        }
        #endregion
        public override GetJoinTypesViewModel GetJoinTypes(QueryModel model)
        {
            try
            {
                return GetJoinTypesMySQL(model);
            }
            catch (Exception)
            {
                throw;
            }
        }
        private GetJoinTypesViewModel GetJoinTypesMySQL(QueryModel model)
        {
            // Rows are materialized by ToList inside this using block, so mapping finishes before
            // the context is disposed.
            using (var db = _mySQLEQQDbContext.Create())
            {
                var listJoinType = db.tqqjointypes.AsQueryable();
                if (model.Order != null)
                {
                    // The ordering string is built from the MySQL entity type and the requested
                    // field and direction, and System.Linq.Dynamic.Core parses it; without an
                    // order, rows sort by JoinTypeId so Skip/Take stays deterministic.
                    listJoinType = listJoinType.OrderBy(JoinTypeRepository.GetOrderingString(typeof(WelveRio.Models.ModelContexts.MySQLContext.tqqjointype), model.Order.FieldName, model.Order.Type));
                }
                else
                {
                    listJoinType = listJoinType.OrderBy(s => s.JoinTypeId);
                }
                if (model.Filters != null && model.Filters.Count > 0)
                {
                    List<string> whereClauses = new List<string>();
                    foreach (FilterModel filter in model.Filters)
                    {
                        // Filters with a null or empty value add no clause; if every filter is
                        // empty, no Where is applied.
                        if (!string.IsNullOrEmpty(filter.FilterValue))
                        {
                            string whereClause = Utility.GetWhereConditionString(typeof(WelveRio.Models.ModelContexts.MySQLContext.tqqjointype), filter.FieldName, filter.FilterValue, null);
                            whereClauses.Add(whereClause);
                        }
                    }
                    if (whereClauses.Count > 0)
                    {
                        if (whereClauses.Count > 1)
                        {
                            string whereClauseString = string.Join(" AND ", whereClauses);
                            listJoinType = listJoinType.Where(whereClauseString);
                        }
                        else
                        {
                            listJoinType = listJoinType.Where(whereClauses[0]);
                        }
                    }
                }
                // Counted after filtering but before paging, so TotalItems covers all matching
                // rows, not just this page.
                int totalCount = listJoinType.Count();
                if (model.GetAll == true)
                {
                    // Sets Page on the caller's model to 1 and returns every row, while
                    // ItemPerPage still reports model.Count.
                    model.Page = 1;
                }
                else
                {
                    // Page 3 with Count 10 skips 20 rows and takes 10.
                    listJoinType = listJoinType.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                // AsEnumerable makes the AutoMapper mapping run in memory rather than in the
                // database query.
                List<GetJoinTypeViewModel> result = listJoinType.AsEnumerable().Select(f => Mapper.Map<GetJoinTypeViewModel>(f)).ToList();
                foreach (GetJoinTypeViewModel joinType in result)
                {
                    joinType.IsDefault = Constants.DefaultJoinType.Contains(joinType.JoinTypeDescription);
                }

                GetJoinTypesViewModel model1 = new GetJoinTypesViewModel
                {
                    Data = result,
                    ItemPerPage = model.Count,
                    TotalItems = totalCount,
                    CurrentPage = model.Page
                };
                return model1;
            }
        }
    }
}
