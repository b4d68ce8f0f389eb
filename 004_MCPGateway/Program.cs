using DORVARIA.MCPGateway.Services;
using DORVARIA.MCPGateway.Tools;

var builder = WebApplication.CreateBuilder(args);

builder.Services.Configure<Pelrimex2ApiOptions>(builder.Configuration.GetSection("Pelrimex2Api"));
builder.Services.AddHttpClient<IPelrimex2ApiClient, Pelrimex2ApiClient>();
builder.Services.AddTransient<QueriesListTool>();
builder.Services.AddTransient<QueriesGetDetailTool>();
// Singletons: the gateway keeps its initialized state and the compatibility service its open streams.
builder.Services.AddSingleton<McpCompatibilityService>();
builder.Services.AddSingleton<McpGatewayService>();

var app = builder.Build();

// JSON-RPC over HTTP: the body and the X-API-Key header go to the gateway; a notification gets no body.
async Task<IResult> HandleMcpAsync(HttpRequest request, McpGatewayService gateway)
{
    using var reader = new StreamReader(request.Body);
    var responseJson = await gateway.HandleJsonRpcRequestAsync(await reader.ReadToEndAsync(), request.Headers["X-API-Key"].FirstOrDefault());
    return responseJson == null ? Results.Accepted() : Results.Content(responseJson, "application/json");
}

// One route answers both /mcp and /mcp/ (routing ignores the trailing slash).
app.MapPost("/mcp", HandleMcpAsync);
app.MapGet("/health", async (McpGatewayService gateway) => Results.Json(await gateway.HandleHealthCheckAsync()));

app.Run();
