/*
 * Wires the Node's settings and status services over real workspace, queue-worker, script and
 * remote-view parts in a temporary folder, with the hosted API replaced by its no-op service.
 * Setup bundle JSON is fed through NodeSetupBundleService. Each bundle is first previewed, which
 * validates it and lists its changes and warnings. The preview itself is then passed to Apply,
 * which saves through NodeSettingsService, and a rejected preview makes Apply fail without saving.
 * Applied settings can then be exported as a control node record.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Node;
using Talletix.Scripting;
using Talletix.Services;
using Talletix.Services.RemoteView;
using Xunit;

namespace Talletix.Tests.Node;

/// <summary>
/// Setup bundles previewed and applied through NodeSetupBundleService over the Node's settings and
/// status services, with the runtime parts built as the runtime registration builds them and the
/// hosted API off (its no-op service).
/// </summary>
[Collection("WorkspaceStores")]
public sealed class NodeSetupBundleTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-node-" + Guid.NewGuid().ToString("N"));
    private readonly SqliteDatabase _historyDb;
    private readonly SettingsDatabase _settingsDb;
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly QueueWorkerService _workers;
    private readonly NodeSettingsService _settings;
    private readonly NodeSetupBundleService _bundles;

    public NodeSetupBundleTests()
    {
        Directory.CreateDirectory(_dir);
        _historyDb = new SqliteDatabase(Path.Combine(_dir, "history.sqlite"));
        _settingsDb = new SettingsDatabase(Path.Combine(_dir, "settings.db"));
        var events = new OperationalEventBus();
        var strategies = new StrategyRegistry();
        var dispatcher = new InlineDispatcher();
        var log = ConsoleLogger.CreateLazy(new TaskLogRepository(_historyDb), new ServiceCollection().BuildServiceProvider());
        // The order follows dependencies: the workspace manager needs the tool registry and log,
        // the workers need the task manager and a context over the manager, and the status service
        // takes nearly every part built here.
        _workspaceServices = new WorkspaceServiceManager(new WorkspaceToolRegistry(log, new PhysicalFileSystem()), new WorkspaceServiceFactory(strategies, events), strategies, log, events);
        var registry = ScriptLanguageEngineRegistry.CreateDefault();
        var tasks = new ScriptTaskManager(new ScriptRuntimeEngineFactory(registry.Create), events, registry.DetectLanguage);
        _workers = new QueueWorkerService(tasks, new WorkspaceContext(_workspaceServices), log, strategies, dispatcher, events, registry);
        var tabs = new BrowserTabManager();
        var remoteView = new RemoteViewService(tabs, new CdpRemoteFrameSourceFactory(tabs, dispatcher), new WebSocketRemoteViewTransport(new CdpRemoteInputDispatcher(tabs, tabs, dispatcher)), tabs);

        var paths = new NodeRuntimePaths(_dir);
        var store = new JsonNodeRuntimeSettingsStore(paths);
        var hostInfo = new TalletixHostInfoProvider(TalletixHostMode.Node);
        _settings = new NodeSettingsService(paths, store, new AppSettingsRepository(_settingsDb), TalletixLaunchOptions.Disabled, new RegistryNodeStartupRegistration(), hostInfo);
        // With the no-op hosted API nothing binds the bundle's port, so the preview can report it
        // as available.
        var status = new NodeStatusService(hostInfo, _workspaceServices, _workers, tasks, new NoopHostedApiRuntimeService(), remoteView, new NodeBrowserSurfaceState(), _settings, new NodeActivityLogService(events, store));
        _bundles = new NodeSetupBundleService(_settings, status);
    }

    public void Dispose()
    {
        // Workers are unloaded before the workspace services they were built over are disposed.
        _workers.UnloadAll();
        _workspaceServices.Dispose();
        _historyDb.Dispose();
        _settingsDb.Dispose();
        // Clearing the SQLite pools closes pooled connections so their files no longer hold the
        // folder before it is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>The script context a host hands worker scripts; no worker runs in these tests.</summary>
    private sealed class WorkspaceContext(WorkspaceServiceManager services) : IScriptContextFactory
    {
        /// <summary>
        /// Every context shares the manager's store, queue and workflow ledger.
        /// </summary>
        public ScriptContext Create() => new() { Store = services.Store, Queue = services.Queue, WorkflowLedger = services.WorkflowLedger };
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// With $$, {{ }} marks the interpolation holes and the JSON's single braces stay literal. The
    /// comment and trailing comma test lenient import. The workspace path is serialized so
    /// backslashes are escaped, and the padded node name tests trimming.
    /// </summary>
    private static string Bundle(int schemaVersion, int port, string workspace) => $$"""
        {
          // Comments and trailing commas are accepted on import.
          "schemaVersion": {{schemaVersion}},
          "kind": "talletix-node-setup",
          "observerUrl": "http://127.0.0.1:9800/control",
          "node": { "name": " Edge Node #2 ", "role": "crawler" },
          "remoteOps": { "enabled": true, "bindAddress": "127.0.0.1", "port": {{port}}, "policyMode": "readOnly" },
          "workspace": { "autoOpen": true, "path": {{JsonSerializer.Serialize(workspace)}} },
        }
        """;

    [Fact]
    public void SetupBundle_PreviewedApplied_AndControlNodeRecordExported()
    {
        var port = FreePort();
        var workspace = Path.Combine(_dir, "shop");

        var preview = _bundles.PreviewImport(Bundle(1, port, workspace));
        Assert.True(preview.Success, string.Join("; ", preview.Errors));
        // The new free port shows up as a change that will apply, plus a warning ending "is
        // available.".
        Assert.Contains(preview.Changes, change => change is { Field: "Remote Ops port", WillApply: true });
        Assert.Contains(preview.Warnings, warning => warning.EndsWith("is available.", StringComparison.Ordinal));

        var result = _bundles.Apply(preview);
        Assert.True(result.Success, result.Summary);
        // Changing the Remote Ops endpoint sets RestartRequired, with the reason asserted below.
        Assert.True(result.RestartRequired);
        Assert.Equal("Remote Ops endpoint changes take effect when the Hosted API starts again.", result.RestartReason);

        var saved = _settings.Load();
        // The saved name is trimmed, and autoOpen with a path becomes the startup workspace.
        Assert.Equal(("Edge Node #2", "crawler", "readOnly", true, workspace), (saved.NodeName, saved.NodeRole, saved.RemoteOpsPolicyMode, saved.StartupWorkspaceEnabled, saved.StartupWorkspacePath));
        var record = JsonDocument.Parse(_bundles.ExportControlNodeRecordJson()).RootElement;
        // The record id comes from the saved name: "Edge Node #2" becomes "edge-node-2", in lower
        // case with the space turned into a hyphen and the # dropped.
        Assert.Equal("edge-node-2", record.GetProperty("id").GetString());
        // baseUrl joins the bundle's bind address and port.
        Assert.Equal($"http://127.0.0.1:{port}", record.GetProperty("baseUrl").GetString());
        // expectedWorkspace is the last folder name of the workspace path.
        Assert.Equal("shop", record.GetProperty("expectedWorkspace").GetString());
    }

    [Fact]
    public void SetupBundle_WithWrongSchemaVersion_IsRejectedAndNotSaved()
    {
        // Schema version 2 fails the preview, and the failed preview is still handed to Apply to
        // show that nothing gets saved.
        var preview = _bundles.PreviewImport(Bundle(2, FreePort(), _dir));
        var result = _bundles.Apply(preview);

        Assert.False(preview.Success);
        Assert.Equal(new[] { "Setup bundle schemaVersion must be 1." }, preview.Errors);
        Assert.False(result.Success);
        // The name stays at its empty default, so nothing from the bundle was written.
        Assert.Equal(string.Empty, _settings.Load().NodeName);
        // Malformed JSON also fails the preview.
        Assert.False(_bundles.PreviewImport("{ not json").Success);
    }
}
