using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using DORVARIA.MCPGateway.Models;
using Microsoft.Extensions.Logging;

namespace DORVARIA.MCPGateway.Services;

/// <summary>
/// The tools that go beyond one client call: a query named instead of numbered is looked up in the
/// query list, tool parameters are turned into the text values the back end takes, and streams keep
/// the whole result in memory and hand it out a chunk at a time.
/// </summary>
public class McpCompatibilityService
{
    private const int DefaultRowSize = 100;
    private const int QueryListPageSize = 100;

    private readonly IPelrimex2ApiClient _apiClient;
    private readonly ILogger<McpCompatibilityService> _logger;
    private readonly ConcurrentDictionary<string, QueryStream> _streams = new();

    public McpCompatibilityService(IPelrimex2ApiClient apiClient, ILogger<McpCompatibilityService> logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    public async Task<object?> GetUserProfileAsync(string apiKey)
    {
        var profile = await _apiClient.GetUserProfileAsync(apiKey);
        var roleLevels = await _apiClient.GetRoleLevelsAsync(apiKey);

        return new
        {
            id = profile.Id,
            userName = profile.UserName,
            ownName = profile.OwnName,
            email = profile.Email,
            phoneNumber = profile.PhoneNumber,
            twoFactorEnabled = profile.TwoFactorEnabled,
            userRoles = profile.UserRoles,
            roleLevels
        };
    }

    public async Task<object?> GetQueryParametersAsync(string apiKey, int? queryId, string? queryName)
    {
        var detail = await _apiClient.GetQueryDetailAsync(apiKey, await ResolveQueryIdAsync(apiKey, queryId, queryName));

        return new
        {
            queryId = detail.Id,
            sqlName = detail.SQLName,
            parameters = detail.Parameters.Select(p => new
            {
                name = p.Name,
                label = p.Label,
                dataType = p.DataType,
                isRequired = p.IsRequired,
                tip = p.Tip,
                defaultValue = p.DefaultValue
            }).ToList()
        };
    }

    public async Task<object?> ExecuteQueryAsync(string apiKey, int? queryId, string? queryName, Dictionary<string, object?>? parameters, int? timeoutSeconds)
    {
        var (detail, result) = await RunQueryAsync(apiKey, queryId, queryName, parameters, timeoutSeconds);

        return new
        {
            queryId = detail.Id,
            sqlName = detail.SQLName,
            totalItems = result.TotalItems,
            columns = result.Columns,
            rows = result.Data
        };
    }

    /// <summary>
    /// With a continuation token this is the next chunk of that stream; without one it starts a new
    /// stream.
    /// </summary>
    public async Task<object?> ExecuteQueryNextPageAsync(string apiKey, int? queryId, string? queryName, Dictionary<string, object?>? parameters, string? queryMoreCode, int? rowSize)
    {
        return string.IsNullOrWhiteSpace(queryMoreCode)
            ? await StartStreamAsync(apiKey, queryId, queryName, parameters, rowSize)
            : await ResumeStreamAsync(queryMoreCode, rowSize);
    }

    public async Task<object?> StartStreamAsync(string apiKey, int? queryId, string? queryName, Dictionary<string, object?>? parameters, int? rowSize)
    {
        var (detail, result) = await RunQueryAsync(apiKey, queryId, queryName, parameters, null);
        var stream = new QueryStream(Guid.NewGuid().ToString("N"), detail.Id, detail.SQLName, result);
        _streams[stream.StreamId] = stream;
        _logger.LogInformation("Stream {StreamId} opened for query {QueryId} with {Rows} rows", stream.StreamId, detail.Id, result.Data.Count);
        return NextChunk(stream, rowSize);
    }

    public Task<object?> ResumeStreamAsync(string streamIdOrToken, int? rowSize)
    {
        if (!_streams.TryGetValue(streamIdOrToken, out var stream))
        {
            throw new Exception($"Stream not found or already complete: {streamIdOrToken}");
        }

        return Task.FromResult(NextChunk(stream, rowSize));
    }

    public async Task<object?> ExportQueryAsync(string apiKey, int? queryId, string? queryName, string format, Dictionary<string, object?>? parameters)
    {
        var id = await ResolveQueryIdAsync(apiKey, queryId, queryName);
        var detail = await _apiClient.GetQueryDetailAsync(apiKey, id);
        var export = await _apiClient.ExportQueryAsync(apiKey, id, format, ToBackendParameters(parameters, detail), preloadedDetail: detail);

        return new
        {
            queryId = detail.Id,
            sqlName = detail.SQLName,
            totalItems = export.TotalItems,
            fileName = export.FileName,
            fileType = export.FileType,
            fileData = export.FileData
        };
    }

    public async Task<object?> ListDatabasesAsync(string apiKey)
    {
        var databases = await _apiClient.GetDatabasesAsync(apiKey);

        return new
        {
            totalItems = databases.TotalItems,
            items = databases.Data.Select(d => new
            {
                databaseId = d.DatabaseId,
                database = d.Database,
                serverInstance = d.ServerInstance,
                schema = d.Schema,
                isActive = d.IsActive,
                serverType = d.ServerType
            }).ToList()
        };
    }

    /// <summary>
    /// Runs the query and sorts its columns for a chart: numbers are measures, dates and times the
    /// time axis, everything else a dimension.
    /// </summary>
    public async Task<object?> ExecuteChartQueryAsync(string apiKey, int? queryId, string? queryName, Dictionary<string, object?>? parameters)
    {
        var (detail, result) = await RunQueryAsync(apiKey, queryId, queryName, parameters, null);
        var columns = result.Columns.Select(c => new { name = c, kind = ClassifyColumn(result.Data, c) }).ToList();

        return new
        {
            queryId = detail.Id,
            sqlName = detail.SQLName,
            totalItems = result.TotalItems,
            columns,
            measures = columns.Where(c => c.kind == "measure").Select(c => c.name).ToList(),
            timeColumns = columns.Where(c => c.kind == "time").Select(c => c.name).ToList(),
            dimensions = columns.Where(c => c.kind == "dimension").Select(c => c.name).ToList(),
            rows = result.Data
        };
    }

    private async Task<(GetQueryDetailResponse Detail, ExecuteQueryResponse Result)> RunQueryAsync(string apiKey, int? queryId, string? queryName, Dictionary<string, object?>? parameters, int? timeoutSeconds)
    {
        var id = await ResolveQueryIdAsync(apiKey, queryId, queryName);
        var detail = await _apiClient.GetQueryDetailAsync(apiKey, id);
        var result = await _apiClient.ExecuteQueryAsync(apiKey, id, ToBackendParameters(parameters, detail), timeoutSeconds: timeoutSeconds, preloadedDetail: detail);
        return (detail, result);
    }

    /// <summary>
    /// A query id is taken as given; a name is looked up page by page in the key owner's query list,
    /// by SQLName or ProcName.
    /// </summary>
    private async Task<int> ResolveQueryIdAsync(string apiKey, int? queryId, string? queryName)
    {
        if (queryId.HasValue)
        {
            return queryId.Value;
        }

        if (string.IsNullOrWhiteSpace(queryName))
        {
            throw new Exception("queryId/id/sqlExecId or queryName/name is required");
        }

        for (var page = 1; ; page++)
        {
            var queries = await _apiClient.GetQueriesAsync(apiKey, page, QueryListPageSize);
            var match = queries.Items.FirstOrDefault(q =>
                string.Equals(q.SQLName, queryName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(q.ProcName, queryName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                return match.Id;
            }

            if (queries.Items.Count == 0 || page * QueryListPageSize >= queries.TotalItems)
            {
                throw new Exception($"Query not found: {queryName}");
            }
        }
    }

    /// <summary>
    /// Keys are matched to the query's parameters by real name (with or without '@') or label and
    /// renamed to the real name; values become text. Nulls are left out; unknown keys pass as given.
    /// </summary>
    private static Dictionary<string, object>? ToBackendParameters(Dictionary<string, object?>? parameters, GetQueryDetailResponse detail)
    {
        if (parameters == null)
        {
            return null;
        }

        var converted = new Dictionary<string, object>();
        foreach (var (key, value) in parameters)
        {
            var text = value is JsonElement element
                ? element.ValueKind switch
                {
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    JsonValueKind.String => element.GetString(),
                    _ => element.GetRawText()
                }
                : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (text == null)
            {
                continue;
            }

            var parameter = detail.Parameters.FirstOrDefault(p =>
                string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Name.TrimStart('@'), key.TrimStart('@'), StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Label, key, StringComparison.OrdinalIgnoreCase));
            converted[parameter?.Name ?? key] = text;
        }

        return converted;
    }

    private static string ClassifyColumn(List<Dictionary<string, object>> rows, string column)
    {
        var values = rows
            .Select(r => r.TryGetValue(column, out var v) ? v : null)
            .OfType<JsonElement>()
            .Where(v => v.ValueKind != JsonValueKind.Null)
            .ToList();

        if (values.Count > 0 && values.All(v => v.ValueKind == JsonValueKind.Number))
        {
            return "measure";
        }

        if (values.Count > 0 && values.All(v => v.ValueKind == JsonValueKind.String && DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
        {
            return "time";
        }

        return "dimension";
    }

    private object? NextChunk(QueryStream stream, int? rowSize)
    {
        var size = rowSize is > 0 ? rowSize.Value : DefaultRowSize;
        lock (stream)
        {
            var rowIndex = stream.NextRowIndex;
            var rows = stream.Result.Data.Skip(rowIndex).Take(size).ToList();
            stream.NextRowIndex = rowIndex + rows.Count;
            var complete = stream.NextRowIndex >= stream.Result.Data.Count;
            if (complete)
            {
                _streams.TryRemove(stream.StreamId, out _);
            }

            return new
            {
                streamId = stream.StreamId,
                queryMoreCode = complete ? null : stream.StreamId,
                queryId = stream.QueryId,
                sqlName = stream.SQLName,
                totalItems = stream.Result.TotalItems,
                columns = stream.Result.Columns,
                rowIndex,
                rowSize = size,
                nextRowIndex = stream.NextRowIndex,
                rows
            };
        }
    }

    private sealed class QueryStream
    {
        public QueryStream(string streamId, int queryId, string sqlName, ExecuteQueryResponse result)
        {
            StreamId = streamId;
            QueryId = queryId;
            SQLName = sqlName;
            Result = result;
        }

        public string StreamId { get; }
        public int QueryId { get; }
        public string SQLName { get; }
        public ExecuteQueryResponse Result { get; }
        public int NextRowIndex { get; set; }
    }
}
