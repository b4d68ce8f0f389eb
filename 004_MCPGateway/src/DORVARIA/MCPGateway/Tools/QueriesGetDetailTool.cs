/*
 * Fetches one query's metadata, SQL text and parameter list through the injected API client and
 * reshapes it into a lower-camel-case anonymous object. Any failure is logged and rethrown with a
 * uniform message prefix.
 */
using DORVARIA.MCPGateway.Services;
using Microsoft.Extensions.Logging;

namespace DORVARIA.MCPGateway.Tools;

/// <summary>
/// Wraps IPelrimex2ApiClient.GetQueryDetailAsync and maps its response into the lower-camel-case
/// shape returned to the tool caller.
/// </summary>
public class QueriesGetDetailTool
{
    private readonly IPelrimex2ApiClient _apiClient;
    private readonly ILogger<QueriesGetDetailTool> _logger;

    public QueriesGetDetailTool(IPelrimex2ApiClient apiClient, ILogger<QueriesGetDetailTool> logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    /// <summary>
    /// Returns object because the result is an anonymous type that is serialized and not consumed
    /// as a typed value.
    /// </summary>
    public async Task<object> GetQueryDetailAsync(string apiKey, int queryId)
    {
        try
        {
            _logger.LogInformation("MCP Tool: get_query_detail called with queryId={QueryId}", queryId);

            var response = await _apiClient.GetQueryDetailAsync(apiKey, queryId);

            // Each parameter is projected to the four fields shown, and ToList runs the projection
            // here, inside the try, so errors in the mapping are caught too. A null Parameters
            // collection would throw here and be wrapped by the catch.
            return new
            {
                id = response.Id,
                sqlName = response.SQLName,
                procName = response.ProcName,
                description = response.Description,
                category = response.Category,
                resolvedDatabaseId = response.ResolvedDatabaseId,
                resolvedDatabaseName = response.ResolvedDatabaseName,
                sqlText = response.SQLText,
                parameters = response.Parameters.Select(p => new
                {
                    name = p.Name,
                    dataType = p.DataType,
                    isRequired = p.IsRequired,
                    defaultValue = p.DefaultValue
                }).ToList()
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in get_query_detail tool for queryId={QueryId}", queryId);
            // Rewraps everything, including API client errors, as a plain Exception. The original
            // is kept as InnerException, so its stack trace is preserved.
            throw new Exception($"Failed to get query detail: {ex.Message}", ex);
        }
    }
}
