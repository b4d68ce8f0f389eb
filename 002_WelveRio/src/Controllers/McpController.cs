/*
 * Serves a downloadable desktop-extension bundle. The bundle is a zip built in memory that holds a
 * manifest, a dependency-free Node.js stdio proxy and its package file. The request's base URL,
 * taken from forwarded headers when present, is written into the manifest so the installed proxy
 * knows where to POST. The API key is not embedded in the bundle; the manifest declares it as user
 * configuration. BuildBaseUrl is public and static so its precedence rules can be exercised
 * without a live HTTP request. The download skips authorization but returns 404 while the MCP
 * feature flag is off.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Http;
using WelveRio.Helpers;

namespace WelveRio.Controllers
{
    [RoutePrefix("api/v1/Mcp")]
    [Authorize]
    public class McpController : ApiController
    {
        /// <summary>
        /// Builds and streams an MCP Desktop Extension (.dxt) for download.
        /// The bundle is a standard zip containing a Node 16+ stdio proxy that forwards
        /// tool calls to this server's /mcp/ endpoint with the API key injected.
        /// </summary>
        [HttpGet]
        [Route("DownloadExtension")]
        [AllowAnonymous]
        public HttpResponseMessage DownloadExtension()
        {
            // Checked before any work, so a disabled feature yields 404 with no zip built; it is
            // the only gate here, since [AllowAnonymous] overrides the controller's [Authorize].
            if (!Helpers.McpConfigurationHelper.IsEnabled)
                return Request.CreateErrorResponse(HttpStatusCode.NotFound, "MCP feature is not enabled.");

            var gatewayUrl = GetBaseUrl();
            // Not wrapped in using: the StreamContent below takes the stream, and it is released
            // when the response content is disposed.
            var stream = new MemoryStream();

            // leaveOpen keeps the MemoryStream usable after the archive is disposed. That disposal
            // writes the zip's central directory, so all entries must be written inside this block
            // and the stream read only after it ends.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                // The manifest's entry_point and args both name server/index.js, matching the next
                // entry's path. It lists 11 tools, but the proxy fetches the live tool list from
                // the gateway at runtime through tools/list.
                WriteZipEntry(archive, "manifest.json", BuildManifestJson(gatewayUrl));
                // The proxy reads one JSON-RPC message per stdin line, skips blank lines, and
                // answers unparsable ones with error -32700 and a null id. Each message is POSTed
                // to the base URL plus "/mcp/", over http or https chosen from the URL scheme,
                // with a 600000 ms (ten-minute) timeout. For tools/call it adds the configured key
                // as arguments.apiKey unless the caller already supplied one, copying objects
                // rather than mutating the parsed request.
                WriteZipEntry(archive, "server/index.js", BuildServerIndexJs());
                // In the proxy, an HTTP 204 or blank response produces no output. When a key is
                // configured, apiKey is removed from each tool's inputSchema properties and
                // required list in tools/list replies. If a POST fails, a request with an id gets
                // error -32603 carrying the message, while a notification (null or missing id) is
                // only logged to stderr.
                WriteZipEntry(archive, "server/package.json", BuildPackageJson());
            }

            // Rewinds after the zip is complete; otherwise StreamContent would start reading at
            // the end and send an empty body.
            stream.Position = 0;

            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StreamContent(stream)
            };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            // An attachment disposition with a .dxt file name makes browsers save the zip under
            // that extension rather than display it.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = "pelrimex-mcp-extension.dxt"
            };
            return response;
        }

        /// <summary>
        /// Resolves the base URL the proxy should POST to for reaching this API.
        /// Precedence: X-Forwarded headers → direct request URI.
        /// </summary>
        protected virtual string GetBaseUrl()
        {
            // Headers come from HttpContext.Current, while the URI comes from the Web API request.
            // ApplicationPath is trimmed so an app at the site root ("/") contributes an empty
            // path, and the proxy's appended "/mcp/" does not produce a double slash.
            var request = HttpContext.Current.Request;
            return BuildBaseUrl(
                request.Headers["X-Forwarded-Proto"],
                request.Headers["X-Forwarded-Protocol"],
                request.Headers["X-Forwarded-Host"],
                request.ApplicationPath.TrimEnd('/'),
                Request.RequestUri);
        }

        /// <summary>
        /// Constructs a base URL string from explicit parts rather than HttpRequest so
        /// callers (and tests) can supply forwarded headers without mocking HttpRequest,
        /// which is sealed in .NET Framework.
        /// </summary>
        public static string BuildBaseUrl(
            string xForwardedProto,
            string xForwardedProtocol,
            string xForwardedHost,
            string appPath,
            Uri requestUri)
        {
            var proto = xForwardedProto ?? xForwardedProtocol ?? requestUri.Scheme;
            var host = xForwardedHost ?? requestUri.Authority;
            // No separator or trailing slash is added, so appPath must be either empty or start
            // with "/", as GetBaseUrl supplies it.
            return proto + "://" + host + appPath;
        }

        private static void WriteZipEntry(ZipArchive archive, string entryName, string content)
        {
            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            // UTF-8 without a byte-order mark makes the first byte of each entry the first JSON or
            // JavaScript character. Disposing the writer flushes and closes the entry stream
            // before the next entry is created.
            using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                writer.Write(content);
            }
        }

        /// <summary>
        /// The API key is declared as a user_config field so Claude Desktop prompts
        /// for it on install (sensitive = hidden).  It is then passed to the proxy
        /// via PELRIMEX_API_KEY in the mcp_config env map.
        /// </summary>
        private static string BuildManifestJson(string gatewayUrl) =>
            $@"{{
  ""dxt_version"": ""0.1"",
  ""name"": ""pelrimex-query"",
  ""display_name"": ""PELRIMEX Query"",
  ""version"": ""1.0.0"",
  ""description"": ""Access PELRIMEX queries and databases directly from Claude Desktop"",
  ""author"": {{
    ""name"": ""PELRIMEX""
  }},
  ""server"": {{
    ""type"": ""node"",
    ""entry_point"": ""server/index.js"",
    ""mcp_config"": {{
      ""command"": ""node"",
      ""args"": [""${{__dirname}}/server/index.js""],
      ""env"": {{
        ""PELRIMEX_BASE_URL"": ""{gatewayUrl}"",
        ""PELRIMEX_API_KEY"": ""${{user_config.api_key}}""
      }}
    }}
  }},
  ""user_config"": {{
    ""api_key"": {{
      ""type"": ""string"",
      ""title"": ""PELRIMEX API Key"",
      ""description"": ""Your PELRIMEX API key (found in My Account > API Keys)"",
      ""sensitive"": true,
      ""required"": true
    }}
  }},
  ""compatibility"": {{
    ""runtimes"": {{
      ""node"": "">=16.0.0""
    }}
  }},
  ""tools"": [
    {{ ""name"": ""get_user_profile"", ""description"": ""Get profile and role levels for current API key"" }},
    {{ ""name"": ""list_queries"", ""description"": ""List all queries accessible to the user"" }},
    {{ ""name"": ""get_query_detail"", ""description"": ""Get detailed information about a query by ID"" }},
    {{ ""name"": ""get_query_parameters"", ""description"": ""Get parameter metadata by query ID or name"" }},
    {{ ""name"": ""execute_query"", ""description"": ""Execute a query with parameters"" }},
    {{ ""name"": ""execute_query_next_page"", ""description"": ""Continue paged retrieval using queryMoreCode"" }},
    {{ ""name"": ""start_stream"", ""description"": ""Start chunked/streamed retrieval session"" }},
    {{ ""name"": ""resume_stream"", ""description"": ""Resume chunked/streamed retrieval session"" }},
    {{ ""name"": ""export_query"", ""description"": ""Export query results (xlsx, csv, json)"" }},
    {{ ""name"": ""list_databases"", ""description"": ""List databases available to the API key"" }},
    {{ ""name"": ""execute_chart_query"", ""description"": ""Execute query and return chart column classification"" }}
  ]
}}";

        /// <summary>
        /// Minimal Node 16+ stdio proxy — no npm dependencies, uses only Node built-ins.
        /// Reads JSON-RPC from stdin, injects the API key, and POSTs to the PELRIMEX gateway.
        /// Responses are written to stdout as newline-delimited JSON.
        /// </summary>
        private static string BuildServerIndexJs() =>
            @"'use strict';

const http = require('http');
const https = require('https');
const readline = require('readline');

const baseUrl = (process.env.PELRIMEX_BASE_URL || '').replace(/\/$/, '');
const apiKey = process.env.PELRIMEX_API_KEY || '';

if (!baseUrl) {
    process.stderr.write('[pelrimex] PELRIMEX_BASE_URL is not set\n');
    process.exit(1);
}

let parsedUrl;
try {
    parsedUrl = new URL(baseUrl + '/mcp/');
} catch (e) {
    process.stderr.write('[pelrimex] Invalid PELRIMEX_BASE_URL: ' + baseUrl + '\n');
    process.exit(1);
}

const transport = parsedUrl.protocol === 'https:' ? https : http;

function post(body) {
    return new Promise(function (resolve, reject) {
        const data = JSON.stringify(body);
        const options = {
            hostname: parsedUrl.hostname,
            port: parsedUrl.port || (parsedUrl.protocol === 'https:' ? 443 : 80),
            path: parsedUrl.pathname,
            method: 'POST',
            headers: {
                'Content-Type': 'application/json',
                'Content-Length': Buffer.byteLength(data)
            }
        };

        const req = transport.request(options, function (res) {
            var buf = '';
            res.setEncoding('utf8');
            res.on('data', function (chunk) { buf += chunk; });
            res.on('end', function () {
                if (res.statusCode === 204 || buf.trim() === '') { resolve(null); return; }
                try { resolve(JSON.parse(buf)); }
                catch (err) { reject(new Error('Non-JSON response (HTTP ' + res.statusCode + '): ' + buf.slice(0, 200))); }
            });
        });

        req.setTimeout(600000, function () { req.destroy(new Error('Request timed out')); });
        req.on('error', reject);
        req.write(data);
        req.end();
    });
}

function injectApiKey(request) {
    if (request.method !== 'tools/call' || !apiKey) return request;
    const params = request.params || {};
    const args = params.arguments || {};
    if (args.apiKey) return request;
    return Object.assign({}, request, {
        params: Object.assign({}, params, { arguments: Object.assign({ apiKey: apiKey }, args) })
    });
}

function stripApiKeyFromToolList(response) {
    if (!apiKey) return response;
    if (!response || !response.result || !response.result.tools) return response;
    const tools = response.result.tools.map(function (tool) {
        const schema = tool.inputSchema;
        if (!schema || !schema.properties || !schema.properties.apiKey) return tool;
        const props = Object.assign({}, schema.properties);
        delete props.apiKey;
        const required = (schema.required || []).filter(function (k) { return k !== 'apiKey'; });
        return Object.assign({}, tool, { inputSchema: Object.assign({}, schema, { properties: props, required: required }) });
    });
    return Object.assign({}, response, { result: Object.assign({}, response.result, { tools: tools }) });
}

function rpcError(id, code, message, data) {
    const err = { jsonrpc: '2.0', id: id != null ? id : null, error: { code: code, message: message } };
    if (data !== undefined) err.error.data = data;
    return err;
}

function emit(obj) {
    process.stdout.write(JSON.stringify(obj) + '\n');
}

const rl = readline.createInterface({ input: process.stdin, terminal: false });

rl.on('line', function (line) {
    const trimmed = line.trim();
    if (!trimmed) return;

    var request;
    try { request = JSON.parse(trimmed); }
    catch (e) { emit(rpcError(null, -32700, 'Parse error')); return; }

    const isNotification = request.id === undefined || request.id === null;

    post(injectApiKey(request)).then(function (response) {
        if (response === null) return;
        if (request.method === 'tools/list') response = stripApiKeyFromToolList(response);
        emit(response);
    }).catch(function (err) {
        process.stderr.write('[pelrimex] Error for method=' + request.method + ': ' + err.message + '\n');
        if (!isNotification) emit(rpcError(request.id, -32603, 'Proxy error', err.message));
    });
});

rl.on('close', function () { process.exit(0); });

process.on('uncaughtException', function (err) {
    process.stderr.write('[pelrimex] Uncaught: ' + err.message + '\n');
    process.exit(1);
});
";

        /// <summary>
        /// Declares only name, main and a Node engine floor matching the manifest's
        /// compatibility.runtimes. It lists no dependencies, so the proxy runs straight from the
        /// bundle on Node built-ins.
        /// </summary>
        private static string BuildPackageJson() =>
            @"{
  ""name"": ""pelrimex-mcp-server"",
  ""version"": ""1.0.0"",
  ""description"": ""PELRIMEX MCP Gateway stdio proxy"",
  ""main"": ""index.js"",
  ""engines"": {
    ""node"": "">=16.0.0""
  },
  ""license"": ""UNLICENSED""
}";
    }
}
