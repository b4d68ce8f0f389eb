/*
 * Declares the use side of saved queries: listing them, reading the detail and parameters of one
 * query, running one with a ParameterModel, and exporting a result either alone or together with
 * its execution. The execution and export calls are asynchronous and cancellable.
 */
using WelveRio.Models.DataControllerModels;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.IRepository
{
    public interface IUseQueryRepository
    {
        Task<UseQueryResultViewModel> ExecuteQuery(ParameterModel model, string userId, CancellationToken cancellationToken);
        Task<ExecuteQueryAndExportViewModel> ExecuteQueryAndExport(ExportQueryResultBindingModel model, string userId, CancellationToken cancellation);
        Task<ExportQueryResultViewModel> ExportQueryResult(ExportQueryResultBindingModel model, string userId, CancellationToken cancellationToken);
        GetUseQueriesViewModel GetQueries(QueryModel model, string userId);
        GetUseQueryDetailViewModel GetQueryDetailAsync(int key, string userId);
        List<GetQueryParameterViewModel> GetQueryParameters(string queryName, string userId);
    }
}
