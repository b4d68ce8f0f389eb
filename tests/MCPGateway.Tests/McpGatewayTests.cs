/*
 * Runs the gateway host end to end over HTTP and checks both its JSON-RPC answers and the requests
 * it made to a local fake back end. Each test builds its own host through WebApplicationFactory,
 * with the back end's base URL setting replaced by the fake's address. PostAsync wraps a method
 * call in a JSON-RPC envelope and posts it to /mcp. CallToolAsync builds on PostAsync to send
 * tools/call and return the result's structuredContent. xUnit makes a new instance of the class
 * for every test, so every test gets a fresh fake whose request log starts empty.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using DORVARIA.MCPGateway.Services;
using Xunit;

namespace MCPGateway.Tests;

/// <summary>
/// The gateway as Program.cs joins it (host, McpGatewayService, the real Pelrimex2ApiClient), its
/// BaseUrl pointed at a local fake of the back end.
/// </summary>
public sealed class McpGatewayTests : IDisposable
{
    /// <summary>
    /// A field initializer runs before the constructor body, so the fake already has its BaseUrl
    /// when the factory's setting is built from it.
    /// </summary>
    private readonly FakeBackEnd _backEnd = new();
    private readonly WebApplicationFactory<Program> _factory;
    private readonly HttpClient _client;

    public McpGatewayTests()
    {
        // UseSetting overrides the configured base URL key, so the gateway's HTTP client sends its
        // calls to the fake rather than to a real back end.
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("Pelrimex2Api:BaseUrl", _backEnd.BaseUrl));
        _client = _factory.CreateClient();
    }

    /// <summary>
    /// Disposal runs in reverse order of creation: the client, then the host, then the fake the
    /// host was calling.
    /// </summary>
    public void Dispose()
    {
        _client.Dispose();
        _factory.Dispose();
        _backEnd.Dispose();
    }

    /// <summary>
    /// Every answer must come back as HTTP 200, error answers included, so callers judge success by
    /// the body's "error" or "result" member. A null headerApiKey sends no X-API-Key header at all,
    /// rather than an empty one.
    /// </summary>
    private async Task<JsonElement> PostAsync(string method, string? paramsJson, string? headerApiKey = "key-1")
    {
        // The $$ raw string makes {{ }} the interpolation holes, so single braces stay literal
        // JSON. For example, method "tools/list" with null paramsJson gives
        // {"jsonrpc":"2.0","id":1,"method":"tools/list"}. paramsJson is spliced in raw, so it must
        // already be valid JSON.
        var body = $$"""{"jsonrpc":"2.0","id":1,"method":"{{method}}"{{(paramsJson == null ? "" : ",\"params\":" + paramsJson)}}}""";
        using var request = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (headerApiKey != null) request.Headers.Add("X-API-Key", headerApiKey);
        var response = await _client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private async Task<JsonElement> CallToolAsync(string tool, string arguments, string? headerApiKey = "key-1")
    {
        // The tool name and arguments are spliced in unescaped, so arguments must be a JSON object
        // literal.
        var root = await PostAsync("tools/call", $$"""{"name":"{{tool}}","arguments":{{arguments}}}""", headerApiKey);
        // The error element's text becomes the failure message, so a failing call shows the
        // gateway's own error.
        Assert.False(root.TryGetProperty("error", out var error), error.ToString());
        return root.GetProperty("result").GetProperty("structuredContent");
    }

    [Fact]
    public async Task Initialize_notification_and_tools_list_over_post_mcp()
    {
        var init = await PostAsync("initialize", """{"protocolVersion":"2024-11-05"}""");
        Assert.Equal("2024-11-05", init.GetProperty("result").GetProperty("protocolVersion").GetString());
        Assert.Equal("PELRIMEX.MCPGateway", init.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());

        // This body has no id and no key header, and it goes to "/mcp/" with a trailing slash. As
        // a notification it gets 202 and an empty body rather than a JSON-RPC answer.
        var notification = await _client.PostAsync("/mcp/", new StringContent("""{"jsonrpc":"2.0","method":"notifications/initialized"}"""));
        Assert.Equal(HttpStatusCode.Accepted, notification.StatusCode);
        Assert.Equal("", await notification.Content.ReadAsStringAsync());

        var tools = (await PostAsync("tools/list", null)).GetProperty("result").GetProperty("tools");
        // The tool count is fixed at 11, so adding or removing a tool changes this number.
        Assert.Equal(11, tools.GetArrayLength());
        // With the key in the header, the schemas no longer ask for apiKey.
        Assert.DoesNotContain("apiKey", tools.GetRawText());
    }

    [Fact]
    public async Task Execute_query_advertises_the_gateways_own_timeout_as_its_default()
    {
        var tools = (await PostAsync("tools/list", null)).GetProperty("result").GetProperty("tools");
        var executeQuery = tools.EnumerateArray().Single(t => t.GetProperty("name").GetString() == "execute_query");
        // The expected value is read from the options bound in the host's own container, so the
        // test follows configuration rather than a fixed number of seconds.
        var advertised = executeQuery.GetProperty("inputSchema").GetProperty("properties").GetProperty("timeoutSeconds").GetProperty("default").GetInt32();
        Assert.Equal(_factory.Services.GetRequiredService<IOptions<Pelrimex2ApiOptions>>().Value.TimeoutSeconds, advertised);
    }

    [Fact]
    public async Task Health_reports_the_gateway_and_the_back_ends_answer()
    {
        // The fake answers the health path with 404, so the gateway's part stays "OK" while the
        // back end's part reports "Unhealthy" with that status code.
        var health = JsonDocument.Parse(await _client.GetStringAsync("/health")).RootElement;
        Assert.Equal("OK", health.GetProperty("mcp").GetProperty("status").GetString());
        Assert.Equal("Unhealthy", health.GetProperty("dorvaria").GetProperty("status").GetString());
        Assert.Equal(404, health.GetProperty("dorvaria").GetProperty("statusCode").GetInt32());
        Assert.Contains(_backEnd.Requests, r => r.PathAndQuery == "/api/v1/TestParser/Health");
    }

    [Fact]
    public async Task Profile_databases_and_query_list_reach_the_back_end_with_the_key()
    {
        var profile = await CallToolAsync("get_user_profile", "{}");
        Assert.Equal("alice", profile.GetProperty("userName").GetString());
        Assert.Equal(2, profile.GetProperty("roleLevels").GetProperty("UseQQ").GetInt32());

        var databases = await CallToolAsync("list_databases", "{}");
        Assert.Equal("PELRIMEXDemo", databases.GetProperty("items")[0].GetProperty("database").GetString());
        // A call without "arguments" still takes the header's key.
        var withoutArguments = await PostAsync("tools/call", """{"name":"list_databases"}""");
        Assert.Equal("PELRIMEXDemo", withoutArguments.GetProperty("result").GetProperty("structuredContent").GetProperty("items")[0].GetProperty("database").GetString());
        // The database listing must not pass the back end's SQL password field through to the
        // caller.
        Assert.DoesNotContain("SQLServerPassword", databases.GetRawText());

        // page 2 and pageSize 5 become the back end's Page=2&Count=5 query string, and the second
        // item of that page is query 7.
        var queries = await CallToolAsync("list_queries", """{"page":2,"pageSize":5}""");
        Assert.Equal(7, queries.GetProperty("items")[1].GetProperty("id").GetInt32());
        Assert.Equal("PELRIMEXDemo", queries.GetProperty("items")[1].GetProperty("resolvedDatabaseName").GetString());

        Assert.Contains(_backEnd.Requests, r => r.PathAndQuery == "/api/v1/UseQuery/GetQueries?Page=2&Count=5");
        Assert.Contains(_backEnd.Requests, r => r.PathAndQuery == "/api/v1/Database/GetSettingDatabases?GetAll=true");
        // Every recorded request, from all of the calls above, must carry the header key "key-1".
        Assert.All(_backEnd.Requests, r => Assert.Equal("key-1", r.ApiKey));
    }

    [Fact]
    public async Task Query_by_name_runs_with_its_parameters_converted_for_the_back_end()
    {
        // The query is named here in different letter case from the execute_query call below.
        var parameters = await CallToolAsync("get_query_parameters", """{"queryName":"sales BY month"}""");
        Assert.Equal("@From", parameters.GetProperty("parameters")[0].GetProperty("name").GetString());

        var detail = await CallToolAsync("get_query_detail", """{"queryId":7}""");
        Assert.Equal("Report", detail.GetProperty("category").GetString());

        // The parameter is given without its "@". The gateway sends it as "@From" with DataType
        // "date", which come from the query's parameter list rather than from this call.
        var result = await CallToolAsync("execute_query", """{"queryName":"Sales by month","parameters":{"From":"2024-01-01"},"timeoutSeconds":30}""");
        Assert.Equal(3, result.GetProperty("totalItems").GetInt32());
        Assert.Equal(["Month", "Region", "Amount"], result.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));

        // The last ExecuteQuery request the fake recorded is read back to check the body the
        // gateway built for it.
        var execute = JsonDocument.Parse(_backEnd.Requests.Last(r => r.PathAndQuery == "/api/v1/UseQuery/ExecuteQuery").Body).RootElement;
        Assert.Equal("spSales", execute.GetProperty("CommandName").GetString());
        Assert.Equal(3, execute.GetProperty("DatabaseId").GetInt32());
        Assert.Equal("""[{"ParameterName":"@From","Value":"2024-01-01","DataType":"date"}]""", execute.GetProperty("Parameters").GetRawText());

        // The chart call sorts the result's columns into measures, time columns and dimensions,
        // one column in each here.
        var chart = await CallToolAsync("execute_chart_query", """{"queryId":7}""");
        Assert.Equal("""["Amount"]""", chart.GetProperty("measures").GetRawText());
        Assert.Equal("""["Month"]""", chart.GetProperty("timeColumns").GetRawText());
        Assert.Equal("""["Region"]""", chart.GetProperty("dimensions").GetRawText());
    }

    [Fact]
    public async Task Export_sends_the_chosen_format_and_returns_the_file()
    {
        var export = await CallToolAsync("export_query", """{"queryId":7,"exportFormat":"csv"}""");
        Assert.Equal("Sales by month.csv", export.GetProperty("fileName").GetString());
        // fileData is compared as the Base64 text of the file the fake serves.
        Assert.Equal("TW9udGgsUmVnaW9uLEFtb3VudA==", export.GetProperty("fileData").GetString());

        var body = JsonDocument.Parse(_backEnd.Requests.Last(r => r.PathAndQuery == "/api/v1/UseQuery/ExecuteQueryAndExport").Body).RootElement;
        // The lower-case "csv" given to the tool reaches the back end as "CSV".
        Assert.Equal("CSV", body.GetProperty("FileType").GetString());
    }

    [Fact]
    public async Task Stream_hands_out_the_rows_in_chunks_until_queryMoreCode_is_null()
    {
        // fetchCount 2 against a three-row result leaves one row behind the queryMoreCode.
        var first = await CallToolAsync("start_stream", """{"queryId":7,"fetchCount":2}""");
        Assert.Equal(2, first.GetProperty("rows").GetArrayLength());
        var streamId = first.GetProperty("queryMoreCode").GetString();
        Assert.NotNull(streamId);

        // The legacy method name takes its arguments from params.
        var last = (await PostAsync("execute_query_next_page", $$"""{"queryMoreCode":"{{streamId}}","pageSize":2}""")).GetProperty("result");
        Assert.Equal(1, last.GetProperty("rows").GetArrayLength());
        Assert.Equal(JsonValueKind.Null, last.GetProperty("queryMoreCode").ValueKind);

        // A finished stream is gone.
        var again = await PostAsync("resume_stream", $$"""{"streamId":"{{streamId}}"}""");
        // -32603 is JSON-RPC's internal error code, used here for a stream id that no longer
        // exists.
        Assert.Equal(-32603, again.GetProperty("error").GetProperty("code").GetInt32());
    }

    [Theory]
    [InlineData("bad-key", "401 Unauthorized")]
    [InlineData("no-licence", "403 Forbidden (X-License-Invalid: true)")]
    public async Task The_back_ends_refusal_is_reported_as_an_error(string apiKey, string expected)
    {
        // The fake refuses these keys. The error data carries the HTTP status and, for 403, the
        // licence header.
        var root = await PostAsync("tools/call", """{"name":"list_databases","arguments":{}}""", apiKey);
        Assert.Equal(-32603, root.GetProperty("error").GetProperty("code").GetInt32());
        Assert.Contains(expected, root.GetProperty("error").GetProperty("data").GetString());
    }

    [Fact]
    public async Task A_route_the_back_end_lacks_gives_its_404_message()
    {
        // get_query_detail is called as a method with a query id the fake has no route for. Its
        // 404 text is passed through inside the gateway's own message.
        var root = await PostAsync("get_query_detail", """{"queryId":99}""");
        var data = root.GetProperty("error").GetProperty("data").GetString();
        Assert.Contains("Failed to get query detail", data);
        Assert.Contains("404 Not Found: No HTTP resource was found", data);
    }

    [Fact]
    public async Task Missing_api_key_gives_the_codes_error_without_calling_the_back_end()
    {
        // With neither the header nor an arguments.apiKey, the gateway fails before any call, so
        // the fake's request log stays empty.
        var root = await PostAsync("tools/call", """{"name":"list_databases","arguments":{}}""", headerApiKey: null);
        Assert.Equal("Missing required parameter: apiKey", root.GetProperty("error").GetProperty("data").GetString());
        Assert.Empty(_backEnd.Requests);
    }
}
