/*
 * Runs a graph builder query for a user, with the row size and row index passed as strings, and
 * lists the parameters of a named query.
 */
using WelveRio.Models.DataControllerModels;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.IRepository
{
    public interface IJsonBuilderRepository
    {
        Task<JSONReponseViewModel> ExecuteQuery(GraphBuilderRequestModel model, string userId, string rowSizeStr, string queryLogCode, string rowIndexStr, CancellationToken cancellation);
        List<GetQueryParameterViewModel> GetQueryParameters(string queryName, string userId);
    }
}
