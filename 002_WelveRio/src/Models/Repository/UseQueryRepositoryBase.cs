/*
 * Declares the query repository operations as abstract members implementing IUseQueryRepository,
 * so a concrete subclass supplies every behavior. The query execution and export operations are
 * asynchronous and take a cancellation token, while listing queries, reading one query's detail
 * and reading its parameters return results directly.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;

namespace WelveRio.Models.Repository
{
    public abstract class UseQueryRepositoryBase : IUseQueryRepository
    {
        /// <summary>
        /// Protected and empty, so only derived repositories construct it and no shared state is
        /// set up here.
        /// </summary>
        protected UseQueryRepositoryBase()
        {
        }

        /// <summary>
        /// Each asynchronous operation receives the caller's user id alongside its model.
        /// </summary>
        public abstract System.Threading.Tasks.Task<UseQueryResultViewModel> ExecuteQuery(ParameterModel model, string userId, System.Threading.CancellationToken cancellationToken);
        public abstract System.Threading.Tasks.Task<ExecuteQueryAndExportViewModel> ExecuteQueryAndExport(ExportQueryResultBindingModel model, string userId, System.Threading.CancellationToken cancellation);
        public abstract System.Threading.Tasks.Task<ExportQueryResultViewModel> ExportQueryResult(ExportQueryResultBindingModel model, string userId, System.Threading.CancellationToken cancellationToken);
        public abstract GetUseQueriesViewModel GetQueries(QueryModel model, string userId);
        public abstract GetUseQueryDetailViewModel GetQueryDetailAsync(int key, string userId);
        public abstract System.Collections.Generic.List<GetQueryParameterViewModel> GetQueryParameters(string queryName, string userId);
    }
}
