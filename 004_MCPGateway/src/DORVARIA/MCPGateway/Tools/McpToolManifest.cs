/*
 * Declares the fixed catalogue of eleven tools the gateway advertises, each pairing a name, a
 * title and a description with a JSON-Schema-shaped input object built from anonymous types. Every
 * entry lists apiKey as required, so each tool call must carry the caller's key. Entries that
 * accept both queryId and queryName leave both optional and let the handler decide how to resolve
 * a query. The schema defaults are only advertised to clients: QueriesListTool, for example,
 * applies its own fallback of 20 when pageSize is null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using DORVARIA.MCPGateway.Models;
using DORVARIA.MCPGateway.Services;
using Microsoft.Extensions.Logging;


namespace DORVARIA.MCPGateway.Tools;

/// <summary>
/// Holds no state beyond one static list, so it can be read from anywhere without construction or
/// locking.
/// </summary>
public static class McpToolManifest
{
    public static IReadOnlyList<McpToolDefinition> Tools { get; } = new List<McpToolDefinition>
    {
        new()
        {
            // Following the MCP tool shape, Name is the identifier a client sends to invoke the
            // tool, while Title and Description are display and guidance text. The descriptions of
            // execute_query, start_stream and resume_stream tell the model which of them to use
            // for large results, so changes to those tools should keep the text in step.
            Name = "get_user_profile",
            Title = "Get User Profile",
            Description = "Get profile and role-level details for the API key owner.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    apiKey = new { type = "string", description = "PELRIMEX API key" }
                },
                required = new[] { "apiKey" }
            }
        },
        new()
        {
            Name = "list_queries",
            Title = "List Queries",
            Description = "List available Use Query definitions.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    apiKey = new { type = "string" },
                    page = new { type = "integer", @default = 1 },
                    pageSize = new { type = "integer", @default = 1 }
                },
                required = new[] { "apiKey" }
            }
        },
        new()
        {
            Name = "get_query_parameters",
            Title = "Get Query Parameters",
            Description = "Get parameter definitions for a query by id or query name.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    apiKey = new { type = "string" },
                    queryId = new { type = "integer" },
                    queryName = new { type = "string" }
                },
                required = new[] { "apiKey" }
            }
        },
        new()
        {
            Name = "execute_query",
            Title = "Execute Query",
            Description = "Execute a query and return the full result set. Best for small/medium queries that complete quickly. For very large or slow queries, use export_query (separate 1800-second timeout, returns a file) or start_stream + resume_stream (chunks the result to stay within context limits). Use timeoutSeconds to override the default per-request timeout.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    apiKey = new { type = "string" },
                    queryId = new { type = "integer" },
                    queryName = new { type = "string" },
                    parameters = new { type = "object" },
                    timeoutSeconds = new { type = "integer", @default = 100, description = "Override the default execute timeout (seconds). Increase for known long-running queries." }
                },
                required = new[] { "apiKey" }
            }
        },
        new()
        {
            Name = "execute_query_next_page",
            Title = "Execute Query Next Page",
            Description = "Continue a paged query execution using continuation token.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    apiKey = new { type = "string" },
                    queryId = new { type = "integer" },
                    queryName = new { type = "string" },
                    parameters = new { type = "object" },
                    paramsJson = new { type = "string" },
                    pageSize = new { type = "integer", @default = 1 }
                },
                required = new[] { "apiKey" }
            }
        },
        new()
        {
            Name = "start_stream",
            Title = "Start Stream",
            Description = "Execute a query and return the first chunk of results. Use this instead of execute_query when the result set is large and would exceed context limits — it fetches all rows from the backend then paginates them for you. Note: backend execution time is the same as execute_query; this only reduces MCP message size. Call resume_stream with the returned streamId to get subsequent pages.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    apiKey = new { type = "string" },
                    queryId = new { type = "integer" },
                    queryName = new { type = "string" },
                    parameters = new { type = "object" },
                    fetchCount = new { type = "integer", @default = 1 }
                },
                required = new[] { "apiKey" }
            }
        },
        new()
        {
            Name = "resume_stream",
            Title = "Resume Stream",
            Description = "Fetch the next chunk from an active stream session started by start_stream. Pass the streamId returned by start_stream or a previous resume_stream call. When queryMoreCode is null in the response, the stream is complete.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    apiKey = new { type = "string" },
                    streamId = new { type = "string" },
                    fetchCount = new { type = "integer", @default = 1 }
                },
                required = new[] { "apiKey", "streamId" }
            }
        },
        new()
        {
            Name = "export_query",
            Title = "Export Query",
            Description = "Execute a query and export results in xlsx, csv, or json format. Uses ExecuteQueryAndExport endpoint for better performance and reliability.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    apiKey = new { type = "string" },
                    queryId = new { type = "integer" },
                    queryName = new { type = "string" },
                    parameters = new { type = "object" },
                    exportFormat = new { type = "string", @enum = new[] { "xlsx", "csv", "json" } }
                },
                required = new[] { "apiKey" }
            }
        },
        new()
        {
            Name = "list_databases",
            Title = "List Databases",
            Description = "List databases available to the current API key.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    apiKey = new { type = "string" }
                },
                required = new[] { "apiKey" }
            }
        },
        new()
        {
            Name = "get_query_detail",
            Title = "Get Query Detail",
            Description = "Get full metadata and SQL text for a query id.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    apiKey = new { type = "string" },
                    queryId = new { type = "integer" }
                },
                required = new[] { "apiKey", "queryId" }
            }
        },
        new()
        {
            Name = "execute_chart_query",
            Title = "Execute Chart Query",
            Description = "Execute query and return chart-oriented column classification.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    apiKey = new { type = "string" },
                    queryId = new { type = "integer" },
                    queryName = new { type = "string" },
                    parameters = new { type = "object" }
                },
                required = new[] { "apiKey" }
            }
        }
    };
}
