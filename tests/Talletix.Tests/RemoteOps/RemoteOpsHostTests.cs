/*
 * Builds the full service graph in-process, opens a temporary workspace and calls the hosted API
 * over real HTTP on a loopback port. InitializeAsync only writes workspace files. Each test calls
 * StartAsync itself, so it can pick the Node or desktop registration before anything is built. Rpc
 * posts a JSON-RPC 2.0 envelope to /api/ops/rpc and returns the parsed body, and Result also fails
 * the test when the body has an error member. DisposeAsync stops the host before disposing the
 * provider, then clears SQLite pools so the temp folder can be deleted.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using Talletix.Data;
using Talletix.HostedApi;
using Talletix.Node;
using Talletix.RemoteOps;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.RemoteOps;

/// <summary>
/// The Remote Ops web host started the way the Node program starts it (AddTalletixNodePrototypeServices
/// with --remote-ops on 127.0.0.1 and a free port, InlineDispatcher since no WPF application runs),
/// and the MCP endpoint the way the desktop serves it (its complete registration with the setting
/// McpServerEnabled on), each called over HTTP on a workspace the test writes.
/// </summary>
[Collection("WorkspaceStores")]
public sealed class RemoteOpsHostTests : IAsyncLifetime
{
    /// <summary>
    /// Unique for each test instance. It holds both the workspace and the app-data folder, so tests
    /// never share stores.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-remoteops-host-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Null until StartAsync runs. DisposeAsync checks for this, so a test that fails before
    /// starting still cleans up.
    /// </summary>
    private ServiceProvider? _provider;
    private IHostedApiRuntimeService? _host;
    /// <summary>
    /// Assigned in StartAsync from the provider, so writes here reach the same settings store the
    /// host reads.
    /// </summary>
    private IAppSettingsRepository _settings = null!;
    private HttpClient _http = null!;

    private string Workspace => Path.Combine(_dir, "workspace");

    public Task InitializeAsync()
    {
        // One pool named 'pages' with an empty script. Later asserts expect workers.listPools to
        // mention 'pages' and tools.list to include the 'echo' tool from tools.json.
        Write("workflows/crawl/queues.json", """{ "pools": [{ "queue": "pages", "script": "page.js", "requiresBrowser": false }] }""");
        Write("workflows/crawl/page.js", "");
        Write("workflows/crawl/tools.json", """{ "tools": [{ "name": "echo", "script": "page.js" }] }""");
        Write("scripts/jobs.js", "");
        // One extractor on queue 'pages' with maturity 'beta'. The filter asserts therefore expect
        // a filteredCount of 1 for pages plus beta and 0 for stable.
        Write("extractors.json", """{ "version": 1, "extractors": [{ "id": "jobs", "name": "Jobs", "implementationPath": "scripts/jobs.js", "workerQueueName": "pages", "maturity": "beta" }] }""");
        // The tests only count this target: workspace.monitoring.targets.list must report
        // sourceMonitorCount 1.
        Write("monitors.json", """{ "version": 1, "targets": [{ "id": "prices", "implementationPath": "scripts/jobs.js", "source": { "kind": "web", "url": "http://127.0.0.1:1/" } }] }""");
        // Destination 'rows' takes input type 'row', the type the mapper stage outputs, and the
        // pipeline's push stage refers to it by destinationId.
        Write("destinations.json", """{ "version": 1, "destinations": [{ "id": "rows", "kind": "queue", "label": "Rows", "input": { "type": "row" }, "mutation": { "kind": "enqueue" } }] }""");
        // Three stages in order. The source emits 'order', the mapper turns an order into a row by
        // copying title into the required name field, and the queue stage sends rows to
        // destination 'rows'. Validation must count 1 pipeline and the mapper list 1 mapper.
        Write("pipelines.json", """
            {"version":1,"pipelines":[{"id":"orders","label":"Orders","workflow":"crawl","stages":[
              {"id":"read","kind":"source","output":{"type":"order"}},
              {"id":"map","kind":"mapper","input":{"type":"order"},"output":{"type":"row"},
               "mapper":{"version":1,"mode":"object","rules":[{"to":"name","from":"title","required":true}]}},
              {"id":"push","kind":"queue","destinationId":"rows","queueName":"rows"}]}]}
            """);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Registers and starts as the program's App_Startup does: the Node with Remote Ops on the
    /// command line, or the desktop with the MCP server switched on in its settings (as its MCP
    /// setup wizard does), which runs the host on the MCP port.
    /// </summary>
    private async Task StartAsync(bool desktopMcp = false)
    {
        // The same port goes to the Node on its command line and to the desktop through the
        // McpServerPort setting.
        var port = FreePort();
        var appData = Path.Combine(_dir, "appdata");
        var services = new ServiceCollection();
        // Desktop mode registers everything with no launch arguments and depends on the settings
        // written below. Node mode binds Remote Ops to loopback on the chosen port.
        if (desktopMcp)
            services.AddTalletixCompleteServices(appData, TalletixLaunchOptions.Parse([]));
        else
            services.AddTalletixNodePrototypeServices(appData, TalletixLaunchOptions.Parse(["--remote-ops", "--remote-ops-host", "127.0.0.1", "--remote-ops-port", port.ToString()]));
        // Added after the app's registrations, so resolving IDispatcher returns this last
        // registration.
        services.AddSingleton<IDispatcher, InlineDispatcher>();
        _provider = services.BuildServiceProvider();
        _provider.GetRequiredService<ScriptContextFactory>().SetWhisperService(_provider.GetRequiredService<IWhisperService>());
        // Resolving these singletons here constructs them before the host starts: the script
        // context factory gets its whisper service, and the telemetry recorder exists before the
        // first request.
        _provider.GetRequiredService<IOperationalTelemetryEventRecorder>();
        _settings = _provider.GetRequiredService<IAppSettingsRepository>();
        if (desktopMcp)
        {
            // Mirrors the MCP setup: the server is on, on the free port, with tool approval and
            // its sound off, so tool calls do not wait on a user. The MCP test turns approval back
            // on later.
            _settings.Set("McpServerEnabled", true);
            _settings.Set("McpServerPort", port);
            _settings.Set("McpToolApprovalEnabled", false);
            _settings.Set("McpApprovalSound", false);
        }
        else
        {
            _provider.GetRequiredService<NodeSettingsService>().Load();
        }

        // A 16 KiB cap. The size-limit test posts 17 KiB of spaces plus "{}", about 1 KiB over the
        // cap.
        _settings.Set("RemoteOpsMaxRequestBytes", 16 * 1024);
        // The key names the workspace folder, so workspace.info reports 'workspace' and the
        // active-workflow methods read the crawl files.
        _settings.Set("ActiveWorkflow:workspace", "crawl");
        // Opened before the host starts, so the first request already sees an open workspace. The
        // ledger test closes it again to check the error returned without one.
        Assert.True((await _provider.GetRequiredService<IWorkspaceRuntimeController>().OpenWorkspaceAsync(Workspace)).Success);
        _host = _provider.GetRequiredService<IHostedApiRuntimeService>();
        // Starts only when enabled, by the --remote-ops switch or by McpServerEnabled. If the host
        // did not start, the assert below fails with the last start error as its message.
        await _host.StartIfEnabledAsync();
        Assert.True(_host.GetStatus().Running, _host.GetStatus().LastStartError);
        // The base address is the status URL, so every relative path below resolves against the
        // running host.
        _http = new HttpClient { BaseAddress = new Uri(_host.GetStatus().Url) };
    }

    public async Task DisposeAsync()
    {
        _http?.Dispose();
        // Stopped before the provider is disposed, so no request is served by services that are
        // already disposed.
        if (_host is not null) await _host.StopAsync();
        if (_provider is not null) await _provider.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private void Write(string relativePath, string text)
    {
        var path = Path.Combine(Workspace, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS choose an unused port. The listener is disposed on return,
        // which frees the port for the host.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private async Task<JsonElement> Rpc(string method, object? parameters = null)
    {
        // Every call uses id 1. When no parameters are given, params is an empty object rather
        // than absent, so parameterless methods still receive an object.
        using var response = await _http.PostAsJsonAsync("/api/ops/rpc", new { jsonrpc = "2.0", id = 1, method, @params = parameters ?? new { } });
        // Cloned so the returned element does not depend on the JsonDocument it was parsed from.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    private async Task<JsonElement> Result(string method, object? parameters = null)
    {
        var response = await Rpc(method, parameters);
        // The error text goes into the assert message, so a failed call shows both the method and
        // its error.
        Assert.False(response.TryGetProperty("error", out var error), method + ": " + error);
        return response.GetProperty("result");
    }

    [Fact]
    public async Task Health_schema_and_metrics_answer_over_http()
    {
        await StartAsync();
        var health = JsonDocument.Parse(await _http.GetStringAsync("/api/ops/health")).RootElement;
        Assert.True(health.GetProperty("ok").GetBoolean());
        // The host reports 'Node' because the test started it without desktopMcp.
        Assert.Equal("Node", health.GetProperty("hostMode").GetString());

        var schema = JsonDocument.Parse(await _http.GetStringAsync("/api/ops/schema")).RootElement;
        var names = schema.GetProperty("methods").EnumerateArray().Select(method => method.GetProperty("name").GetString()).ToArray();
        Assert.Contains("workspace.pipelines.execution.control.preview", names);
        Assert.Contains("PipelineExecutionControlResult", schema.GetProperty("schemaNames").EnumerateArray().Select(name => name.GetString()));
        var detail = JsonDocument.Parse(await _http.GetStringAsync("/api/ops/schema/workspace.pipelines.execution.control.preview")).RootElement;
        var actions = detail.GetProperty("schemas").GetProperty("WorkspacePipelinesExecutionControlPreviewParams").GetProperty("properties").GetProperty("action").GetProperty("enum");
        // Compares in order, so the schema's action enum must list exactly
        // PipelineExecutionControlActions.All in the same order.
        Assert.Equal(PipelineExecutionControlActions.All, actions.EnumerateArray().Select(action => action.GetString()));
        // An unknown method gets a 404 on the schema path, while over RPC it gets
        // MethodNotFoundCode instead.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("/api/ops/schema/no.such.method")).StatusCode);

        await Result("system.health");
        // Read after a system.health call, so at least one RPC has been served when the metrics
        // text is checked.
        Assert.Contains("talletix_node_up", await _http.GetStringAsync("/api/ops/metrics"));
        Assert.Equal("workspace", JsonDocument.Parse(await _http.GetStringAsync("/api/dashboard/status")).RootElement.GetProperty("workspaceName").GetString());
    }

    [Fact]
    public async Task One_call_per_method_domain_runs_on_the_open_workspace()
    {
        await StartAsync();
        // Most calls only have to succeed, because Result fails on any error member. The few value
        // checks trace back to the files written in InitializeAsync.
        Assert.Equal(JsonValueKind.Object, (await Result("system.capabilities")).ValueKind);
        await Result("telemetry.events.summary");
        await Result("dashboard.status");
        Assert.Equal("workspace", (await Result("workspace.info")).GetProperty("name").GetString());
        await Result("workflows.active.recovery.plan");
        Assert.Contains("pages", (await Result("workers.listPools")).GetRawText());
        await Result("queues.list");
        await Result("worker.results.list");
        Assert.Contains((await Result("tools.list")).GetProperty("items").EnumerateArray(), tool => tool.GetProperty("name").GetString() == "echo");
        await Result("tasks.list");
        var tasks = _provider!.GetRequiredService<ScriptTaskManager>();
        // Started directly on the task manager with an empty script, so tasks.get has a task to
        // find. The trigger pattern is set on the live task and must come back as triggerPattern.
        var taskId = tasks.StartAsync("event", "", _provider!.GetRequiredService<IScriptContextFactory>().Create());
        tasks.GetTask(taskId)!.TriggerPattern = "*.example.com";
        Assert.Equal("*.example.com", (await Result("tasks.get", new { taskId })).GetProperty("triggerPattern").GetString());
        await Result("ledger.runs.list");
        await Result("store.collections");
        await Result("search.collections");
        Assert.Contains("\"pools\"", (await Result("workspace.files.read", new { path = "workflows/crawl/queues.json" })).GetProperty("content").GetString());
        await Result("workspace.runtime.reload");
        Assert.Equal(1, (await Result("workspace.extractors.list")).GetProperty("totalCount").GetInt32());
        // The queue and maturity filters both match the one extractor. Asking for 'stable' on the
        // next line leaves none.
        Assert.Equal(1, (await Result("workspace.extractors.list", new { queue = "pages", maturity = "beta" })).GetProperty("filteredCount").GetInt32());
        Assert.Equal(0, (await Result("workspace.extractors.list", new { maturity = "stable" })).GetProperty("filteredCount").GetInt32());
        await Result("workspace.extractors.contracts.list");
        await Result("workspace.extractors.stats.list");
        await Result("workspace.extractors.health.list");
        await Result("workspace.extractors.certification.plan", new { extractorIds = new[] { "jobs" } });
        Assert.Equal(1, (await Result("workspace.monitoring.targets.list")).GetProperty("sourceMonitorCount").GetInt32());
        Assert.True((await Result("workspace.destinations.get", new { id = "rows" })).GetProperty("found").GetBoolean());
        // A filteredCount of 0 with unavailableOnly means the 'rows' destination counts as
        // available.
        Assert.Equal(0, (await Result("workspace.destinations.list", new { unavailableOnly = true })).GetProperty("filteredCount").GetInt32());
        Assert.Equal(1, (await Result("workspace.pipelines.validate")).GetProperty("pipelineCount").GetInt32());
        Assert.Equal(1, (await Result("workspace.mappers.list")).GetProperty("totalCount").GetInt32());
        await Result("workspace.validationGates.list");
        await Result("audit.summary");
    }

    [Fact]
    public async Task Policy_denial_size_limit_and_unknown_methods_are_refused_and_audited()
    {
        await StartAsync();
        // A high-risk write is refused in standard mode, and the refusal is audited as denied.
        var denied = await Rpc("workspace.files.write", new { path = "notes.txt", content = "x" });
        Assert.Equal(RemoteOpsRpcDispatcher.PolicyDeniedCode, denied.GetProperty("error").GetProperty("code").GetInt32());
        // The refusal happens before any write, so the file must not exist.
        Assert.False(File.Exists(Path.Combine(Workspace, "notes.txt")));
        var entries = (await Result("audit.entries.list", new { method = "workspace.files.write" })).GetProperty("items");
        // Filtered by method, the audit log must hold exactly the one denied call.
        var entry = Assert.Single(entries.EnumerateArray());
        Assert.True(entry.GetProperty("isDenied").GetBoolean());
        Assert.Equal("workspace", entry.GetProperty("workspaceName").GetString());

        // An unknown method is answered as a JSON-RPC error with MethodNotFoundCode, not as an
        // HTTP failure.
        Assert.Equal(RemoteOpsRpcDispatcher.MethodNotFoundCode, (await Rpc("no.such.method")).GetProperty("error").GetProperty("code").GetInt32());

        // Whitespace followed by "{}" is still valid JSON, so the refusal can only come from the
        // 16 KiB limit set in StartAsync, not from parsing.
        using var big = new StringContent(new string(' ', 17 * 1024) + "{}", Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync("/api/ops/rpc", big);
        var tooLarge = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(RemoteOpsRpcDispatcher.PayloadTooLargeCode, tooLarge.GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task Batch_bodies_and_repeated_param_names_get_a_json_rpc_answer()
    {
        await StartAsync();
        // A one-element JSON array is a JSON-RPC batch. The endpoint answers it with
        // InvalidRequestCode instead of running system.health.
        using var batch = new StringContent("""[{"jsonrpc":"2.0","id":1,"method":"system.health"}]""", Encoding.UTF8, "application/json");
        using var batchResponse = await _http.PostAsync("/api/ops/rpc", batch);
        var invalid = JsonDocument.Parse(await batchResponse.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(RemoteOpsRpcDispatcher.InvalidRequestCode, invalid.GetProperty("error").GetProperty("code").GetInt32());

        // A sensitive name given twice is still masked in the audit entry.
        using var repeated = new StringContent("""{"jsonrpc":"2.0","id":2,"method":"workspace.files.write","params":{"path":"notes.txt","content":"draft","content":"final"}}""", Encoding.UTF8, "application/json");
        using var repeatedResponse = await _http.PostAsync("/api/ops/rpc", repeated);
        var denied = JsonDocument.Parse(await repeatedResponse.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(RemoteOpsRpcDispatcher.PolicyDeniedCode, denied.GetProperty("error").GetProperty("code").GetInt32());
        var entry = Assert.Single((await Result("audit.entries.list", new { method = "workspace.files.write" })).GetProperty("items").EnumerateArray());
        // Checking that the later duplicate 'final' is absent covers a parser that keeps the last
        // value of a repeated name.
        Assert.DoesNotContain("final", entry.GetRawText());
    }

    [Fact]
    public async Task Ledger_calls_without_a_workspace_say_a_workspace_is_required()
    {
        await StartAsync();
        // Closed after the host has started, so the host is still serving while no workspace is
        // open.
        await _provider!.GetRequiredService<IWorkspaceRuntimeController>().CloseWorkspaceAsync();
        var error = (await Rpc("ledger.runs.list")).GetProperty("error");
        Assert.Equal(RemoteOpsErrorCodes.WorkspaceUnavailable, error.GetProperty("code").GetInt32());
        // The error data carries workspaceRequired, as well as the WorkspaceUnavailable code
        // checked above.
        Assert.True(error.GetProperty("data").GetProperty("workspaceRequired").GetBoolean());
    }

    [Fact]
    public async Task Mcp_endpoint_initializes_lists_tools_and_calls_one_through_its_filters()
    {
        // Desktop mode, where the MCP server runs on the host's port with tool approval off.
        await StartAsync(desktopMcp: true);
        var recorded = new List<McpAuditEntry>();
        // Subscribed before any call, so the one successful call below is recorded. The later
        // denied call happens after the Single check.
        _provider.GetRequiredService<McpAuditService>().ToolCallRecorded += recorded.Add;
        // Streamable HTTP at the base URL. The SSE client below uses the same host with "/sse"
        // appended.
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(_host!.GetStatus().Url),
            TransportMode = HttpTransportMode.StreamableHttp
        }));

        var tools = await client.ListToolsAsync();
        Assert.Contains(tools, tool => tool.Name == "ListWorkflowRuns");
        Assert.Contains(tools, tool => tool.Name == "Navigate");

        // The SSE endpoint the MCP setup wizard hands to clients.
        await using (var sseClient = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(_host.GetStatus().Url + "/sse"),
            TransportMode = HttpTransportMode.Sse
        })))
        {
            Assert.Contains(await sseClient.ListToolsAsync(), tool => tool.Name == "ListWorkflowRuns");
        }

        var result = await client.CallToolAsync("ListWorkflowRuns", new Dictionary<string, object?> { ["take"] = 5 });
        // IsError may be null, so comparing it with true treats both false and null as success.
        Assert.NotEqual(true, result.IsError);
        Assert.Equal("ListWorkflowRuns", Assert.Single(recorded).ToolName);

        // With approval on, the user's denial stops the call before the tool runs.
        _settings.Set("McpToolApprovalEnabled", true);
        // Started but not awaited. With approval on, the call waits in the approval queue until it
        // is resolved.
        var call = client.CallToolAsync("ListWorkflowRuns").AsTask();
        var queue = _provider.GetRequiredService<IMcpApprovalQueueService>();
        // Polls every 20 ms for up to 500 tries, about 10 s, until the request shows up in the
        // queue. If it never does, the index below throws.
        for (var i = 0; queue.PendingCount == 0 && i < 500; i++)
        {
            await Task.Delay(20);
        }

        Assert.True(queue.ResolveToolApproval(queue.GetPendingRequests()[0].Id, approved: false, sessionTrust: false));
        var refused = await call;
        // The denial comes back to the MCP client as a tool result with IsError true, not as an
        // exception.
        Assert.True(refused.IsError);
    }
}
