/*
 * Declares the asynchronous calls the gateway makes to the remote query API, each taking the
 * caller's API key per call rather than holding it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DORVARIA.MCPGateway.Models;

namespace DORVARIA.MCPGateway.Services;

public interface IPelrimex2ApiClient
{
    Task<GetUseQueriesResponse> GetQueriesAsync(string apiKey, int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);
    Task<GetQueryDetailResponse> GetQueryDetailAsync(string apiKey, int queryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The cancellation token comes before timeoutSeconds and preloadedDetail, so callers setting
    /// either must pass a token or use named arguments; the same applies to preloadedDetail in
    /// ExportQueryAsync.
    /// </summary>
    Task<ExecuteQueryResponse> ExecuteQueryAsync(string apiKey, int queryId, Dictionary<string, object>? parameters = null, CancellationToken cancellationToken = default, int? timeoutSeconds = null, GetQueryDetailResponse? preloadedDetail = null);
    Task<ExportQueryResponse> ExportQueryAsync(string apiKey, int queryId, string format, Dictionary<string, object>? parameters = null, CancellationToken cancellationToken = default, GetQueryDetailResponse? preloadedDetail = null);
    Task<UserProfileResponse> GetUserProfileAsync(string apiKey, CancellationToken cancellationToken = default);
    Task<RoleLevelsResponse> GetRoleLevelsAsync(string apiKey, CancellationToken cancellationToken = default);
    Task<GetDatabasesResponse> GetDatabasesAsync(string apiKey, bool useAuthenticatedRoute = true, CancellationToken cancellationToken = default);
}
