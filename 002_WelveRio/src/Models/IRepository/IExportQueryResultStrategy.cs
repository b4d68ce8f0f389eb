/*
 * Declares one export per output format. Each export takes the export request and a
 * UseQueryResultViewModel, the result type of IUseQueryRepository.ExecuteQuery, and returns an
 * ExportQueryResultViewModel.
 */
using WelveRio.Models.DataControllerModels;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Writes a query result in one export format; one implementation per database system.
    /// </summary>
    public interface IExportQueryResultStrategy
    {
        /// <summary>
        /// XLSX is the only asynchronous export, and only the XLSX and two-level exports take the
        /// userId.
        /// </summary>
        Task<ExportQueryResultViewModel> ExportQueryResultXLSX(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, string userId, CancellationToken cancellationToken);
        ExportQueryResultViewModel ExportQueryResult2Level(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, string userId, CancellationToken cancellationToken);
        ExportQueryResultViewModel ExportQueryResultJSON(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, CancellationToken cancellation);
        ExportQueryResultViewModel ExportQueryResultPrint(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, CancellationToken cancellation);
        /// <summary>
        /// CSV is the only export without a cancellation token.
        /// </summary>
        ExportQueryResultViewModel ExportQueryResultCSV(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData);
    }
}
