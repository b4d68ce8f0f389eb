/*
 * Lists saved query definitions one page at a time by calling the injected API client with
 * defaulted paging. It flattens each summary into a lower-camel-case object and returns the items
 * with the total count and the paging values used.
 */
using DORVARIA.MCPGateway.Services;
using Microsoft.Extensions.Logging;

namespace DORVARIA.MCPGateway.Tools;

/// <summary>
/// Wraps IPelrimex2ApiClient.GetQueriesAsync for the list_queries tool and returns one page of query
/// summaries along with the total count.
/// </summary>
public class QueriesListTool
{
    private readonly IPelrimex2ApiClient _apiClient;
    private readonly ILogger<QueriesListTool> _logger;

    public QueriesListTool(IPelrimex2ApiClient apiClient, ILogger<QueriesListTool> logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    public async Task<object> ListQueriesAsync(string apiKey, int? page = null, int? pageSize = null)
    {
        try
        {
            _logger.LogInformation("MCP Tool: list_queries called with page={Page}, pageSize={PageSize}", page, pageSize);

            // A null page becomes 1 and a null pageSize becomes 20. For example, (key, 3, null)
            // requests page 3 with 20 items.
            var response = await _apiClient.GetQueriesAsync(apiKey, page ?? 1, pageSize ?? 20);

            // The page and pageSize echoed back repeat the same fallbacks instead of reading them
            // from the response, so they always match what was requested. With no arguments the
            // result reports page 1 and pageSize 20, alongside the backend's TotalItems.
            return new
            {
                items = response.Items.Select(q => new
                {
                    id = q.Id,
                    sqlName = q.SQLName,
                    procName = q.ProcName,
                    description = q.Description,
                    category = q.Category,
                    statusId = q.StatusId,
                    resolvedDatabaseId = q.ResolvedDatabaseId,
                    resolvedDatabaseName = q.ResolvedDatabaseName
                }).ToList(),
                totalItems = response.TotalItems,
                page = page ?? 1,
                pageSize = pageSize ?? 20
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in list_queries tool");
            // Like the detail tool, this wraps any failure, including one from the projection, in
            // an Exception with a fixed prefix and the original as its inner exception.
            throw new Exception($"Failed to list queries: {ex.Message}", ex);
        }
    }
}
