/*
 * Forwards each query-result export request to one swappable export strategy, so callers can
 * switch between implementations without changing their calls. The strategy is given at
 * construction and can be replaced later through the setter. Every export method hands its
 * arguments unchanged to the current strategy and returns that strategy's result.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.IRepository;

using System.Threading.Tasks;

using System.Threading;

namespace WelveRio.Models.Repository
{
    public class ExportQueryResultContext
    {
        /// <summary>
        /// Current strategy. Every export call goes to whatever instance this holds at the moment
        /// of the call.
        /// </summary>
        private IExportQueryResultStrategy _exportQueryResult;
        public ExportQueryResultContext(IExportQueryResultStrategy exportQueryResult)
        {
            _exportQueryResult = exportQueryResult;
        }

        /// <summary>
        /// Replaces the strategy for all later calls. Calls already running keep the instance they
        /// read.
        /// </summary>
        public void SetExportQueryResultStrategy(IExportQueryResultStrategy exportQueryResult)
        {
            _exportQueryResult = exportQueryResult;
        }


        /// <summary>
        /// Returns the strategy's task without awaiting it, so its exceptions surface to whoever
        /// awaits the result.
        /// </summary>
        public Task<ExportQueryResultViewModel> ExportQueryResultXLSX(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, string userId, CancellationToken cancellationToken)
        {
            return _exportQueryResult.ExportQueryResultXLSX(model, queryData, userId, cancellationToken);
        }
        public ExportQueryResultViewModel ExportQueryResult2Level(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, string userId, CancellationToken cancellationToken)
        {
            return _exportQueryResult.ExportQueryResult2Level(model, queryData, userId, cancellationToken);
        }

        public ExportQueryResultViewModel ExportQueryResultJSON(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, CancellationToken cancellation)
        {
            return _exportQueryResult.ExportQueryResultJSON(model, queryData, cancellation);
        }

        public ExportQueryResultViewModel ExportQueryResultPrint(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData, CancellationToken cancellation)
        {
            return _exportQueryResult.ExportQueryResultPrint(model, queryData, cancellation);
        }

        /// <summary>
        /// The CSV path takes no cancellation token, so it cannot be cancelled through this class.
        /// </summary>
        public ExportQueryResultViewModel ExportQueryResultCSV(ExportQueryResultBindingModel model, UseQueryResultViewModel queryData)
        {
            return _exportQueryResult.ExportQueryResultCSV(model, queryData);
        }
    }

}
