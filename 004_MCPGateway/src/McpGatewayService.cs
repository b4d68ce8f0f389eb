/*
 * Handles JSON-RPC 2.0 requests for an MCP gateway. A request string may first get an API key from
 * a header copied into its params; it is then parsed, sent by method name to a handler, and
 * wrapped in a response carrying either a result or an error. The tools/call path and the direct
 * method names reach the same per-tool handlers. Those handlers read parameters from the JSON with
 * lenient helpers, then resolve services from the service provider to do the work. One instance
 * flag records whether notifications/initialized has arrived, and a separate method probes a
 * downstream HTTP health endpoint.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using DORVARIA.MCPGateway.Models;
using DORVARIA.MCPGateway.Services;
using DORVARIA.MCPGateway.Tools;

/// <summary>
/// Params stays a raw JsonElement so each handler reads only the keys it needs; an absent or
/// JSON-null id leaves Id null, which marks the request as a notification.
/// </summary>
public class JsonRpcRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("jsonrpc")]
    public string JsonRpc { get; set; } = "2.0";

    [System.Text.Json.Serialization.JsonPropertyName("method")]
    public string Method { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("params")]
    public JsonElement? Params { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public object? Id { get; set; }
}

/// <summary>
/// Result and Error are left out of the JSON when null, so a response normally carries only the one
/// that was set, while id is always written, even as null.
/// </summary>
public class JsonRpcResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("jsonrpc")]
    public string JsonRpc { get; set; } = "2.0";

    [System.Text.Json.Serialization.JsonPropertyName("result")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public object? Result { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("error")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public JsonRpcError? Error { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public object? Id { get; set; }
}

/// <summary>
/// Data carries the caught exception's message, so clients see the text of errors such as a missing
/// parameter.
/// </summary>
public class JsonRpcError
{
    [System.Text.Json.Serialization.JsonPropertyName("code")]
    public int Code { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public object? Data { get; set; }
}

/// <summary>
/// Thrown by the dispatcher for an unrecognised method name and mapped to code -32601; a bad tool
/// name inside tools/call throws ArgumentException instead.
/// </summary>
public class RpcMethodNotFoundException : Exception
{
    public RpcMethodNotFoundException(string message) : base(message) { }
}

public class McpGatewayService
{
    private readonly ILogger<McpGatewayService> _logger;
    private readonly IConfiguration _configuration;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Set by notifications/initialized and never reset; tools/list and tools/call only log at
    /// debug level when it is still false and carry on.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Returned by initialize when the client sends no protocolVersion or a blank one; otherwise
    /// the client's value is echoed back unchanged.
    /// </summary>
    private const string DefaultProtocolVersion = "2025-06-18";

    public McpGatewayService(ILogger<McpGatewayService> logger, IConfiguration configuration, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _configuration = configuration;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Steps run in a fixed order: inject the header key, deserialize, dispatch, map any exception
    /// to an error, drop notifications, serialize, then strip apiKey from tools/list output.
    /// Malformed JSON makes Deserialize throw before the try block, so it reaches the caller rather
    /// than becoming a JSON-RPC error.
    /// </summary>
    public async Task<string> HandleJsonRpcRequestAsync(string requestBody, string? headerApiKey = null)
    {
        _logger.LogDebug("Received MCP request ({Length} chars)", requestBody?.Length ?? 0);

        // Injection happens before parsing so every handler finds apiKey in its params exactly as
        // if the client had sent it.
        if (!string.IsNullOrWhiteSpace(headerApiKey))
        {
            requestBody = InjectApiKeyIntoBody(requestBody, headerApiKey);
        }

        var request = JsonSerializer.Deserialize<JsonRpcRequest>(requestBody);
        // A body of the JSON literal null deserializes to null and gets this bare error object,
        // not a JSON-RPC envelope.
        if (request == null) return JsonSerializer.Serialize(new { error = "Invalid JSON-RPC request" });

        _logger.LogInformation("Parsed request - Method: {Method}, Id: {Id}", request.Method, request.Id);

        object? result = null;
        JsonRpcError? error = null;

        // A notification is still executed; only its result is discarded below.
        bool isNotification = request.Id == null;

        try
        {
            result = await HandleMcpRequestAsync(request);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing method {Method}", request.Method);
            // Example mappings: unknown method gives -32601, unknown tool name gives -32602
            // (ArgumentException and its subclasses), and a missing apiKey, which throws a plain
            // Exception, gives -32603.
            int code = -32603; // Internal error
            string message = "Internal error";

            if (ex is RpcMethodNotFoundException)
            {
                code = -32601; // Method not found
                message = "Method not found";
            }
            else if (ex is ArgumentException)
            {
                code = -32602; // Invalid params
                message = "Invalid params";
            }

            error = new JsonRpcError
            {
                Code = code,
                Message = message,
                Data = ex.Message
            };
        }

        // Notifications (no `id`) must not produce a JSON-RPC response.
        if (isNotification)
        {
            // Callers receive null here despite the non-nullable return type and must treat it as
            // "send nothing".
            return null!;
        }

        var response = new JsonRpcResponse
        {
            JsonRpc = "2.0",
            Id = request.Id,
            Result = error == null ? result : null,
            Error = error
        };

        var responseJson = JsonSerializer.Serialize(response);

        // Stripping happens only when the key came from the header, so clients that pass apiKey in
        // arguments still see it in each schema.
        if (!string.IsNullOrWhiteSpace(headerApiKey) && request.Method == "tools/list")
        {
            responseJson = StripApiKeyFromToolListJson(responseJson);
        }

        return responseJson;
    }

    /// <summary>
    /// Auto-injects the x-api-key header value into the JSON-RPC request body so that
    /// the downstream tools receive the apiKey without requiring clients to include it.
    /// </summary>
    private static string InjectApiKeyIntoBody(string requestBody, string apiKey)
    {
        // A key already present in the body wins over the header value. Example:
        // {"method":"tools/call","params":{"name":"list_queries"}} gains params.arguments
        // {"apiKey":"k"}. Any parse error, or a non-string method that makes GetValue throw,
        // returns the body unchanged.
        try
        {
            var node = JsonNode.Parse(requestBody) as JsonObject;
            if (node == null) return requestBody;

            string? method = node["method"]?.GetValue<string>();
            if (method == null) return requestBody;

            var paramsNode = node["params"] as JsonObject;

            // For tools/call, inject into params.arguments
            if (method == "tools/call")
            {
                if (paramsNode == null) return requestBody;
                var args = paramsNode["arguments"] as JsonObject;
                // Arguments that are missing or not an object are replaced by a new object holding
                // only the key.
                if (args == null) paramsNode["arguments"] = args = new JsonObject();
                if (args != null && !args.ContainsKey("apiKey"))
                {
                    args["apiKey"] = JsonValue.Create(apiKey);
                }
            }
            // For compat methods, inject into params directly
            else if (IsCompatMethod(method))
            {
                // A params value that is missing or not an object is replaced by an object holding
                // only apiKey.
                if (paramsNode == null)
                {
                    node["params"] = new JsonObject { ["apiKey"] = JsonValue.Create(apiKey) };
                }
                else if (!paramsNode.ContainsKey("apiKey"))
                {
                    paramsNode["apiKey"] = JsonValue.Create(apiKey);
                }
            }

            return node.ToJsonString();
        }
        catch
        {
            return requestBody;
        }
    }

    /// <summary>
    /// Lists the same eleven names the dispatcher handles directly; a name handled there but
    /// missing here would not receive the header key.
    /// </summary>
    private static bool IsCompatMethod(string method)
    {
        return method switch
        {
            "get_user_profile" or "get_query_detail" or "list_queries" or "start_stream"
            or "export_query" or "get_query_parameters" or "execute_query"
            or "resume_stream" or "execute_query_next_page" or "list_databases"
            or "execute_chart_query" => true,
            _ => false
        };
    }

    /// <summary>
    /// Post-processes a tools/list JSON response to remove the apiKey property and required
    /// entry from every tool's inputSchema, so clients that pass apiKey via a header
    /// don't need to know about it.
    /// </summary>
    private static string StripApiKeyFromToolListJson(string responseJson)
    {
        // Works on a freshly parsed copy of the serialized response, so the manifest's schema
        // objects are not modified. Example: required ["apiKey","queryId"] becomes ["queryId"],
        // and properties loses its apiKey entry. Any exception returns the response unchanged.
        try
        {
            var node = JsonNode.Parse(responseJson) as JsonObject;
            var toolsArray = node?["result"]?["tools"] as JsonArray;
            if (toolsArray == null) return responseJson;

            foreach (var toolNode in toolsArray)
            {
                var inputSchema = toolNode?["inputSchema"] as JsonObject;
                (inputSchema?["properties"] as JsonObject)?.Remove("apiKey");
                var requiredArray = inputSchema?["required"] as JsonArray;
                if (requiredArray != null)
                {
                    // Walking backwards keeps the remaining indices valid after each RemoveAt.
                    for (int i = requiredArray.Count - 1; i >= 0; i--)
                    {
                        // A non-string entry makes GetValue throw, which abandons the whole strip
                        // and returns the original JSON.
                        if (requiredArray[i]?.GetValue<string>() == "apiKey")
                            requiredArray.RemoveAt(i);
                    }
                }
            }

            return node!.ToJsonString();
        }
        catch { return responseJson; }
    }

    /// <summary>
    /// The eleven tool names can be called either through tools/call, with arguments as input, or
    /// directly as methods, with params as input; both forms reach the same handler.
    /// </summary>
    private async Task<object?> HandleMcpRequestAsync(JsonRpcRequest request)
    {
        return request.Method switch
        {
            "initialize" => HandleInitialize(request.Params),
            "notifications/initialized" => HandleInitializedNotification(),
            "tools/list" => HandleToolsList(request.Params),
            "tools/call" => await HandleToolsCallAsync(request.Params),

            "get_user_profile" => await HandleGetUserProfileCompatAsync(request.Params),
            "list_queries" => await HandleListQueriesCompatAsync(request.Params),
            "get_query_parameters" => await HandleGetQueryParametersCompatAsync(request.Params),
            "execute_query" => await HandleExecuteQueryCompatAsync(request.Params),
            "execute_query_next_page" => await HandleExecuteQueryNextPageCompatAsync(request.Params),
            "start_stream" => await HandleStartStreamCompatAsync(request.Params),
            "resume_stream" => await HandleResumeStreamCompatAsync(request.Params),
            "export_query" => await HandleExportQueryCompatAsync(request.Params),
            "list_databases" => await HandleListDatabasesCompatAsync(request.Params),
            "get_query_detail" => await HandleGetQueryDetailCompatAsync(request.Params),
            "execute_chart_query" => await HandleExecuteChartQueryCompatAsync(request.Params),

            _ => throw new RpcMethodNotFoundException($"Method not found: {request.Method}")
        };
    }

    /// <summary>
    /// Does not set the initialized flag; the server version comes from the assembly version, or
    /// "1.0.0" when it has none.
    /// </summary>
    private object? HandleInitialize(JsonElement? paramsElement)
    {
        var protocolVersion = GetOptionalString(paramsElement, "protocolVersion");
        var negotiated = string.IsNullOrWhiteSpace(protocolVersion)
            ? DefaultProtocolVersion
            : protocolVersion;

        return new
        {
            protocolVersion = negotiated,
            capabilities = new
            {
                tools = new { listChanged = false }
            },
            serverInfo = new
            {
                name = "PELRIMEX.MCPGateway",
                title = "PELRIMEX MCP Gateway",
                version = typeof(McpGatewayService).Assembly.GetName().Version?.ToString() ?? "1.0.0"
            },
            instructions = "Use tools/list to discover tools and tools/call to invoke them."
        };
    }

    /// <summary>
    /// Sent with an id, this still returns a response, containing only jsonrpc and id because both
    /// result and error are null and omitted.
    /// </summary>
    private object? HandleInitializedNotification()
    {
        _isInitialized = true;
        _logger.LogInformation("Received notifications/initialized from MCP client");
        // Notifications do not produce a response in JSON-RPC.
        return null;
    }

    /// <summary>
    /// The cursor is read and discarded, so there is no paging and every call returns the whole
    /// manifest; the Select runs only when the response is serialized.
    /// </summary>
    private object? HandleToolsList(JsonElement? paramsElement)
    {
        if (!_isInitialized)
        {
            _logger.LogDebug("tools/list called before notifications/initialized");
        }

        _ = GetOptionalString(paramsElement, "cursor");

        return new
        {
            tools = McpToolManifest.Tools.Select(tool => new
            {
                name = tool.Name,
                title = tool.Title,
                description = tool.Description,
                inputSchema = tool.InputSchema
            })
        };
    }

    /// <summary>
    /// Missing params throw a plain Exception, giving -32603. Arguments that are absent or not an
    /// object become null, so the handler then fails with "Missing required parameter: apiKey". A
    /// successful result is returned both as JSON text and as structuredContent with isError false;
    /// tool failures surface as JSON-RPC errors, not isError.
    /// </summary>
    private async Task<object?> HandleToolsCallAsync(JsonElement? paramsElement)
    {
        if (!_isInitialized)
        {
            _logger.LogDebug("tools/call called before notifications/initialized");
        }

        if (paramsElement == null)
        {
            throw new Exception("tools/call params are required");
        }

        var toolName = GetRequiredString(paramsElement, "name");
        JsonElement? arguments = null;
        var element = paramsElement.Value;
        if (element.TryGetProperty("arguments", out var argsElement) && argsElement.ValueKind == JsonValueKind.Object)
        {
            arguments = argsElement;
        }

        object? toolResult = toolName switch
        {
            "get_user_profile" => await HandleGetUserProfileCompatAsync(arguments),
            "list_queries" => await HandleListQueriesCompatAsync(arguments),
            "get_query_parameters" => await HandleGetQueryParametersCompatAsync(arguments),
            "execute_query" => await HandleExecuteQueryCompatAsync(arguments),
            "execute_query_next_page" => await HandleExecuteQueryNextPageCompatAsync(arguments),
            "start_stream" => await HandleStartStreamCompatAsync(arguments),
            "resume_stream" => await HandleResumeStreamCompatAsync(arguments),
            "export_query" => await HandleExportQueryCompatAsync(arguments),
            "list_databases" => await HandleListDatabasesCompatAsync(arguments),
            "get_query_detail" => await HandleGetQueryDetailCompatAsync(arguments),
            "execute_chart_query" => await HandleExecuteChartQueryCompatAsync(arguments),
            _ => throw new ArgumentException($"Unknown tool: {toolName}")
        };

        var structuredContent = toolResult;
        var textPayload = JsonSerializer.Serialize(structuredContent);

        return new
        {
            content = new[]
            {
                new { type = "text", text = textPayload }
            },
            structuredContent,
            isError = false
        };
    }

    /// <summary>
    /// Reads fields directly rather than through the lenient helpers. Null params give "apiKey is
    /// required", but a params object without apiKey makes GetProperty throw KeyNotFoundException,
    /// and a non-numeric page makes GetInt32 throw; both become -32603.
    /// </summary>
    private async Task<object?> HandleQueriesListAsync(JsonElement? paramsElement)
    {
        var apiKey = paramsElement?.GetProperty("apiKey").GetString()
            ?? throw new Exception("apiKey is required");

        int? page = null;
        int? pageSize = null;

        if (paramsElement?.TryGetProperty("page", out var pageElement) == true)
            page = pageElement.GetInt32();

        if (paramsElement?.TryGetProperty("pageSize", out var sizeElement) == true)
            pageSize = sizeElement.GetInt32();

        var queriesTool = _serviceProvider.GetRequiredService<QueriesListTool>();
        return await queriesTool.ListQueriesAsync(apiKey, page, pageSize);
    }

    /// <summary>
    /// Keys are aliases tried in order, skipping non-string and blank values. Example: keys
    /// queryName, name with {"queryName":"","name":"Sales"} returns "Sales".
    /// </summary>
    private static string GetRequiredString(JsonElement? element, params string[] keys)
    {
        if (!element.HasValue)
        {
            throw new Exception($"Missing required parameter: {keys.FirstOrDefault() ?? "value"}");
        }

        foreach (var key in keys)
        {
            if (element.Value.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
            {
                var stringValue = value.GetString();
                if (!string.IsNullOrWhiteSpace(stringValue))
                {
                    return stringValue;
                }
            }
        }

        throw new Exception($"Missing required parameter: {string.Join(" or ", keys)}");
    }

    /// <summary>
    /// Only JSON numbers count, so "42" as a string is skipped; a number such as 3.5 or one beyond
    /// Int32 range makes GetInt32 throw, and the request fails with -32603.
    /// </summary>
    private static int? GetOptionalInt(JsonElement? element, params string[] keys)
    {
        if (!element.HasValue)
        {
            return null;
        }

        foreach (var key in keys)
        {
            if (element.Value.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number)
            {
                return value.GetInt32();
            }
        }

        return null;
    }

    /// <summary>
    /// An object becomes a dictionary whose values are JsonElement instances, a JSON null gives
    /// null, and any other kind makes Deserialize throw.
    /// </summary>
    private static Dictionary<string, object?>? GetOptionalParameters(JsonElement? paramsElement)
    {
        if (paramsElement.HasValue && paramsElement.Value.TryGetProperty("parameters", out var paramsNode))
        {
            return JsonSerializer.Deserialize<Dictionary<string, object?>>(paramsNode.GetRawText());
        }

        return null;
    }

    private static string? GetOptionalString(JsonElement? element, params string[] keys)
    {
        if (!element.HasValue)
        {
            return null;
        }

        foreach (var key in keys)
        {
            if (element.Value.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
            {
                var stringValue = value.GetString();
                if (!string.IsNullOrWhiteSpace(stringValue))
                {
                    return stringValue;
                }
            }
        }

        return null;
    }

    private async Task<object?> HandleGetUserProfileCompatAsync(JsonElement? paramsElement)
    {
        var apiKey = GetRequiredString(paramsElement, "apiKey");
        var service = _serviceProvider.GetRequiredService<McpCompatibilityService>();
        return await service.GetUserProfileAsync(apiKey);
    }

    private async Task<object?> HandleListQueriesCompatAsync(JsonElement? paramsElement)
    {
        return await HandleQueriesListAsync(paramsElement);
    }

    private async Task<object?> HandleGetQueryParametersCompatAsync(JsonElement? paramsElement)
    {
        var apiKey = GetRequiredString(paramsElement, "apiKey");
        // Both identifiers may come back null and are passed on as is; no check here that at least
        // one was given.
        var queryId = GetOptionalInt(paramsElement, "queryId", "id", "sqlExecId");
        var queryName = GetOptionalString(paramsElement, "queryName", "name");

        var service = _serviceProvider.GetRequiredService<McpCompatibilityService>();
        return await service.GetQueryParametersAsync(apiKey, queryId, queryName);
    }

    private async Task<object?> HandleExecuteQueryCompatAsync(JsonElement? paramsElement)
    {
        var apiKey = GetRequiredString(paramsElement, "apiKey");
        var queryId = GetOptionalInt(paramsElement, "queryId", "id", "sqlExecId");
        var queryName = GetOptionalString(paramsElement, "queryName", "name");
        var parameters = GetOptionalParameters(paramsElement);
        var timeout = GetOptionalInt(paramsElement, "timeoutSeconds");

        var service = _serviceProvider.GetRequiredService<McpCompatibilityService>();
        return await service.ExecuteQueryAsync(apiKey, queryId, queryName, parameters, timeout);
    }

    private async Task<object?> HandleExecuteQueryNextPageCompatAsync(JsonElement? paramsElement)
    {
        var apiKey = GetRequiredString(paramsElement, "apiKey");
        var queryId = GetOptionalInt(paramsElement, "queryId", "id", "sqlExecId");
        var queryName = GetOptionalString(paramsElement, "queryName", "name");
        var parameters = GetOptionalParameters(paramsElement);
        // Alias order decides precedence: queryMoreCode wins over streamId, cursor and sessionId
        // if several are sent.
        var queryMoreCode = GetOptionalString(paramsElement, "queryMoreCode", "streamId", "cursor", "sessionId");
        var rowSize = GetOptionalInt(paramsElement, "rowSize", "pageSize");

        var service = _serviceProvider.GetRequiredService<McpCompatibilityService>();
        return await service.ExecuteQueryNextPageAsync(apiKey, queryId, queryName, parameters, queryMoreCode, rowSize);
    }

    private async Task<object?> HandleStartStreamCompatAsync(JsonElement? paramsElement)
    {
        var apiKey = GetRequiredString(paramsElement, "apiKey");
        var queryId = GetOptionalInt(paramsElement, "queryId", "id", "sqlExecId");
        var queryName = GetOptionalString(paramsElement, "queryName", "name");
        var parameters = GetOptionalParameters(paramsElement);
        var rowSize = GetOptionalInt(paramsElement, "rowSize", "pageSize", "fetchCount");

        var service = _serviceProvider.GetRequiredService<McpCompatibilityService>();
        return await service.StartStreamAsync(apiKey, queryId, queryName, parameters, rowSize);
    }

    private async Task<object?> HandleResumeStreamCompatAsync(JsonElement? paramsElement)
    {
        var apiKey = GetRequiredString(paramsElement, "apiKey");
        // apiKey must be present, but only the token and row size are passed on to the service.
        var streamIdOrToken = GetOptionalString(paramsElement, "streamId", "queryMoreCode", "cursor", "sessionId")
            ?? throw new Exception("streamId/queryMoreCode/cursor/sessionId is required");
        var rowSize = GetOptionalInt(paramsElement, "rowSize", "pageSize", "fetchCount");

        var service = _serviceProvider.GetRequiredService<McpCompatibilityService>();
        return await service.ResumeStreamAsync(streamIdOrToken, rowSize);
    }

    private async Task<object?> HandleExportQueryCompatAsync(JsonElement? paramsElement)
    {
        var apiKey = GetRequiredString(paramsElement, "apiKey");
        var queryId = GetOptionalInt(paramsElement, "queryId", "id", "sqlExecId");
        var queryName = GetOptionalString(paramsElement, "queryName", "name");
        // Falls back to "json" when neither exportFormat nor format is a non-blank string.
        var format = GetOptionalString(paramsElement, "exportFormat", "format") ?? "json";
        var parameters = GetOptionalParameters(paramsElement);

        var service = _serviceProvider.GetRequiredService<McpCompatibilityService>();
        return await service.ExportQueryAsync(apiKey, queryId, queryName, format, parameters);
    }

    private async Task<object?> HandleListDatabasesCompatAsync(JsonElement? paramsElement)
    {
        var apiKey = GetRequiredString(paramsElement, "apiKey");
        var service = _serviceProvider.GetRequiredService<McpCompatibilityService>();
        return await service.ListDatabasesAsync(apiKey);
    }

    private async Task<object?> HandleGetQueryDetailCompatAsync(JsonElement? paramsElement)
    {
        var apiKey = GetRequiredString(paramsElement, "apiKey");
        // Unlike the other query handlers, this one requires a numeric id and does not accept
        // queryName.
        var queryId = GetOptionalInt(paramsElement, "queryId", "id", "sqlExecId") ?? throw new Exception("queryId/id/sqlExecId is required");
        var tool = _serviceProvider.GetRequiredService<QueriesGetDetailTool>();
        return await tool.GetQueryDetailAsync(apiKey, queryId);
    }

    private async Task<object?> HandleExecuteChartQueryCompatAsync(JsonElement? paramsElement)
    {
        var apiKey = GetRequiredString(paramsElement, "apiKey");
        var queryId = GetOptionalInt(paramsElement, "queryId", "id", "sqlExecId");
        var queryName = GetOptionalString(paramsElement, "queryName", "name");
        var parameters = GetOptionalParameters(paramsElement);
        var service = _serviceProvider.GetRequiredService<McpCompatibilityService>();
        return await service.ExecuteChartQueryAsync(apiKey, queryId, queryName, parameters);
    }

    /// <summary>
    /// Always returns a dictionary: a downstream failure, a timeout or a BaseUrl that Uri cannot
    /// parse is recorded under "dorvaria" as Unhealthy instead of being thrown.
    /// </summary>
    public async Task<object?> HandleHealthCheckAsync()
    {
        var health = new Dictionary<string, object?>
        {
            { "mcp", new { status = "OK" } },
            { "timestampUtc", DateTime.UtcNow }
        };

        try
        {
            var pelrimexOptions = _serviceProvider.GetRequiredService<IOptions<Pelrimex2ApiOptions>>().Value;
            // A new client is built per call from the configured base URL and timeout in seconds.
            using var httpClient = new HttpClient
            {
                BaseAddress = new Uri(pelrimexOptions.BaseUrl),
                Timeout = TimeSpan.FromSeconds(pelrimexOptions.TimeoutSeconds)
            };

            // A path starting with "/" replaces any path in BaseAddress, so the request goes to
            // this path at the host root.
            var pelrimexResponse = await httpClient.GetAsync("/api/v1/TestParser/Health");
            if (pelrimexResponse.IsSuccessStatusCode)
            {
                // Deserializing to object yields a JsonElement, which is embedded as is in the
                // health output.
                var pelrimexPayload = await pelrimexResponse.Content.ReadFromJsonAsync<object>();
                health["dorvaria"] = new { status = "OK", response = pelrimexPayload };
            }
            else
            {
                health["dorvaria"] = new { status = "Unhealthy", statusCode = (int)pelrimexResponse.StatusCode, reason = pelrimexResponse.ReasonPhrase };
            }
        }
        catch (Exception ex)
        {
            health["dorvaria"] = new { status = "Unhealthy", error = ex.Message };
        }

        return health;
    }
}
