/*
 * Stands in for the HTTP back end in tests and runs on a loopback port picked when it starts. The
 * constructor starts an HttpListener and a serve loop in the background. That loop takes each
 * request, adds its method, path with query, API key and body to Requests, and sends back the
 * fixed reply that Answer picks. Tests read Requests while the loop writes to it, which is why it
 * is a concurrent queue. Dispose closes the listener, and that ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MCPGateway.Tests;

/// <summary>
/// A local HTTP listener on 127.0.0.1 that answers the back end's api/v1 routes in the back end's own
/// response shapes (PascalCase Web API JSON) and records every request it gets. Key "bad-key" gets the
/// back end's API-key 401, key "no-licence" its licence 403; routes it does not know get Web API's 404.
/// </summary>
public sealed class FakeBackEnd : IDisposable
{
    /// <summary>
    /// Created at field initialisation but started in the constructor only after its prefix is set.
    /// </summary>
    private readonly HttpListener _listener = new();

    public FakeBackEnd()
    {
        // Binding to port 0 makes the system choose a free port; the probe is stopped right away
        // so the HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Uses the numeric loopback address, so the prefix the listener serves matches the BaseUrl
        // clients are given.
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The loop is started without being awaited, so the constructor returns as soon as the
        // listener accepts connections.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Filled from the serve loop's thread and read by tests, hence the concurrent queue; ApiKey is
    /// null when the request carries no X-API-Key header.
    /// </summary>
    public ConcurrentQueue<(string Method, string PathAndQuery, string? ApiKey, string Body)> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // After Dispose closes the listener, the pending GetContextAsync throws, and the loop
            // treats that as the signal to stop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            var request = context.Request;
            // The whole body is read first, so POST payloads can be recorded and asserted.
            var body = await new StreamReader(request.InputStream).ReadToEndAsync();
            var apiKey = request.Headers["X-API-Key"];
            // Recorded before Answer runs, so requests that are rejected with 401, 403 or 404
            // still show up in Requests.
            Requests.Enqueue((request.HttpMethod, request.Url!.PathAndQuery, apiKey, body));

            var response = context.Response;
            // Routes match on AbsolutePath, so a query string never changes the reply, while the
            // recorded PathAndQuery keeps it.
            var (status, json) = Answer(request.HttpMethod, request.Url.AbsolutePath, apiKey);
            if (status == 401) response.AddHeader("WWW-Authenticate", "ApiKey realm=\"PELRIMEX\"");
            if (status == 403) response.AddHeader("X-License-Invalid", "true");
            response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json; charset=utf-8";
            // The length is set explicitly from the UTF-8 bytes; for the 401 the body is empty and
            // the length is 0.
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }
    }

    /// <summary>
    /// The two key checks come before route matching, so "bad-key" gets 401 and "no-licence" gets
    /// 403 on any route, including unknown ones.
    /// </summary>
    private static (int Status, string Json) Answer(string method, string path, string? apiKey)
    {
        if (apiKey == "bad-key") return (401, "");
        if (apiKey == "no-licence") return (403, "\"License is invalid or not found. Please contact your administrator.\"");

        // Matches exact method and path strings case-sensitively; for example GET
        // /api/v1/UseQuery/GetQueryDetail/8 falls through to the 404 because only id 7 is listed.
        return (method, path) switch
        {
            ("GET", "/api/v1/UseQuery/GetQueries") => (200,
                """{"TotalItems":2,"ItemPerPage":100,"CurrentPage":1,"Data":[{"SQLExecId":5,"SQLName":"Stock","ProcName":"spStock","QueryType":"Report","QuickQueryTypeKey":0,"SQLComment":"Stock","SQLTip":null,"DatabaseId":null,"DatabaseName":null},{"SQLExecId":7,"SQLName":"Sales by month","ProcName":"spSales","QueryType":"Report","QuickQueryTypeKey":0,"SQLComment":"Monthly sales","SQLTip":"","DatabaseId":3,"DatabaseName":"PELRIMEXDemo"}]}"""),
            ("GET", "/api/v1/UseQuery/GetQueryDetail/7") => (200,
                """{"SQLExecId":7,"SQLName":"Sales by month","ProcName":"spSales","QueryType":"Report","QuickQueryTypeKey":0,"SQLComment":"Monthly sales","SQLTip":"","ViewStatus":"Active","TwoLevelExport":null,"HasUploadedTemplate":false,"Params":[{"ParamSeq":1,"ParamLabel":"From date","RealParamName":"@From","ParamTip":"","IsRequired":true,"ParamDataType":"date","ParamType":null,"ParamTypeLabel":null}],"ResultOptionEnabled":false,"DefaultExportFormat":"XLSX","DatabaseId":3}"""),
            ("POST", "/api/v1/UseQuery/ExecuteQuery") => (200,
                """{"TotalItems":3,"Data":[{"Month":"2024-01-01T00:00:00","Region":"North","Amount":10.5},{"Month":"2024-02-01T00:00:00","Region":"South","Amount":7},{"Month":"2024-03-01T00:00:00","Region":"North","Amount":null}]}"""),
            ("POST", "/api/v1/UseQuery/ExecuteQueryAndExport") => (200,
                """{"TotalItems":3,"Data":null,"FileData":"TW9udGgsUmVnaW9uLEFtb3VudA==","FileName":"Sales by month.csv","FileType":"CSV"}"""),
            ("GET", "/api/v1/Account/UserInfo") => (200,
                """{"HasRegistered":true,"LoginProvider":null,"UserRoles":["UseQQ"],"Id":"u-1","UserName":"alice","OwnName":"Alice","Email":"alice@example.test","PhoneNumber":null,"TwoFactorEnabled":false}"""),
            ("GET", "/api/v1/Account/GetMyRoleLevelSet") => (200,
                """{"UseQQ":2,"ManageQQ":0,"ManageView":0,"SettingsAdmin":1,"SecurityAdmin":0,"UpdateAppData":0,"ManageFunction":0}"""),
            ("GET", "/api/v1/Database/GetSettingDatabases") => (200,
                """{"TotalItems":1,"ItemPerPage":10,"CurrentPage":1,"Data":[{"DatabaseId":3,"ServerInstance":"127.0.0.1","Database":"PELRIMEXDemo","Schema":"public","IsActive":true,"SQLServerUser":null,"SQLServerPassword":null,"ServerType":"PostgreSQL"}]}"""),
            _ => (404, $$"""{"Message":"No HTTP resource was found that matches the request URI 'http://127.0.0.1{{path}}'."}""")
        };
    }

    /// <summary>
    /// Closing the listener stops listening, which ends the serve loop through the exception it
    /// catches.
    /// </summary>
    public void Dispose() => _listener.Close();
}
