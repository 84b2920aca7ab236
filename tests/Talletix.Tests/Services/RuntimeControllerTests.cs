/*
 * Exercises the workspace and workflow runtime controllers with real databases on a temporary
 * folder, plus two recording classes in place of the dom-mutation and request-interception
 * services. The constructor builds one object graph in dependency order: logger, workspace service
 * manager, script task manager, event dispatcher and worker service, then the workflow controller,
 * which the workspace controller takes as a dependency. One test opens a workspace whose saved
 * active workflow is restored into tools, queue pools and dom triggers, then switches to no
 * workflow and closes the workspace. The other writes workspace-level config files after opening
 * and applies them through the reload service, first as a dry run.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Services;

// The test project also references Talletix.Workspace.*, whose namespace would hide the type.
using Workspace = Talletix.Data.Workspace;

/// <summary>
/// Opening a workspace and switching its active workflow through the runtime controllers, wired
/// as TalletixRuntimeServiceRegistration wires them.
/// </summary>
[Collection("WorkspaceStores")]
public sealed class RuntimeControllerTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance; both databases and every workspace root live inside it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-controllers-" + Guid.NewGuid().ToString("N"));
    private readonly SqliteDatabase _historyDb;
    private readonly SettingsDatabase _settingsDb;
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly WorkspaceToolRegistry _tools;
    private readonly ScriptEventDispatcher _events;
    private readonly QueueWorkerService _workers;
    /// <summary>
    /// These record what the controllers hand them, so the tests can assert on dom triggers and on
    /// the attached workspace.
    /// </summary>
    private readonly RecordingDomMutationRuntime _domMutation = new();
    private readonly RecordingInterceptionRuntime _interception = new();
    private readonly AppSettingsRepository _appSettings;
    private readonly RecentWorkspacesRepository _recent;
    private readonly WorkflowRuntimeController _workflows;
    private readonly WorkspaceRuntimeController _controller;

    public RuntimeControllerTests()
    {
        Directory.CreateDirectory(_dir);
        // Both databases sit inside the folder, so Dispose must close them and clear the SQLite
        // pools before it deletes the folder.
        _historyDb = new SqliteDatabase(Path.Combine(_dir, "history.sqlite"));
        _settingsDb = new SettingsDatabase(Path.Combine(_dir, "settings.db"));
        // A lazy logger with an empty service provider; lines that carry a task id still go to the
        // history database.
        var log = ConsoleLogger.CreateLazy(new TaskLogRepository(_historyDb), new ServiceCollection().BuildServiceProvider());
        var fileSystem = new PhysicalFileSystem();
        var strategies = new StrategyRegistry();
        var bus = new OperationalEventBus();
        _tools = new WorkspaceToolRegistry(log, fileSystem);
        // The manager and its factory share one strategy registry and one event bus.
        _workspaceServices = new WorkspaceServiceManager(_tools, new WorkspaceServiceFactory(strategies, bus), strategies, log, bus);
        var registry = ScriptLanguageEngineRegistry.CreateDefault();
        // The registry both creates engines per language and detects the language of a script.
        var tasks = new ScriptTaskManager(new ScriptRuntimeEngineFactory(registry.Create), bus, registry.DetectLanguage);
        // Scripts run by the dispatcher and the workers reach the open workspace's store and queue
        // through this factory.
        var contexts = new QueueContextFactory(_workspaceServices);
        _events = new ScriptEventDispatcher(tasks, contexts, log, fileSystem, registry);
        _workers = new QueueWorkerService(tasks, contexts, log, strategies, new InlineDispatcher(), bus, registry);
        _appSettings = new AppSettingsRepository(_settingsDb);
        _recent = new RecentWorkspacesRepository(_settingsDb);
        // The workflow controller is built before the workspace controller because the latter
        // takes it as a constructor argument.
        _workflows = new WorkflowRuntimeController(_workspaceServices, _events, _workers, _tools, _domMutation, _appSettings, log);
        _controller = new WorkspaceRuntimeController(_workspaceServices, _events, _workers, _domMutation, _workflows, _appSettings, _recent, fileSystem, log, _interception);
    }

    public void Dispose()
    {
        // Order matters: the manager releases the workspace stores, the databases close, the pools
        // are cleared, and only then is the folder deleted.
        _workspaceServices.Dispose();
        (_historyDb as IDisposable)?.Dispose();
        (_settingsDb as IDisposable)?.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task OpeningAWorkspaceRestoresItsWorkflowAndSwitchingUnloadsIt()
    {
        // A workspace named shop with one workflow, orders, whose tools, queues and events all
        // point at the same empty step.js.
        var root = Path.Combine(_dir, "shop");
        var workflow = Path.Combine(root, "workflows", "orders");
        Directory.CreateDirectory(workflow);
        File.WriteAllText(Path.Combine(workflow, "step.js"), "");
        File.WriteAllText(Path.Combine(workflow, "tools.json"), """{"tools":[{"name":"refund","script":"step.js"}]}""");
        File.WriteAllText(Path.Combine(workflow, "queues.json"), """{"pools":[{"queue":"orders","script":"step.js","requiresBrowser":false}]}""");
        File.WriteAllText(Path.Combine(workflow, "events.json"), """{"triggers":[{"event":"dom-mutation","script":"step.js","selector":"#total"}]}""");
        // The key is ActiveWorkflow: plus the workspace folder name; opening shop reads it to pick
        // the workflow to restore.
        _appSettings.Set("ActiveWorkflow:shop", "orders");
        var opened = new List<WorkspaceOpenResult>();
        // WorkspaceOpened fires for failed opens as well, so this list collects both results in
        // order.
        _controller.WorkspaceOpened += opened.Add;

        // A folder that does not exist fails the open, and the event still fires with Success
        // false.
        var missing = await _controller.OpenWorkspaceAsync(Path.Combine(_dir, "nowhere"));
        Assert.False(missing.Success);

        var result = await _controller.OpenWorkspaceAsync(root);
        Assert.True(result.Success, result.Error);
        Assert.Equal([false, true], opened.Select(r => r.Success));
        // Opening creates the scripts folder when it is absent.
        Assert.True(Directory.Exists(Path.Combine(root, "scripts")));
        Assert.Equal("orders", _workspaceServices.ActiveWorkflowName);
        Assert.Equal("refund", Assert.Single(_tools.WorkflowToolDefinitions).Name);
        Assert.Equal("orders", Assert.Single(_workers.WorkflowDefinitions).Queue);
        Assert.Equal("#total", Assert.Single(_domMutation.Triggers).Selector);
        // The interception service is handed the opened workspace.
        Assert.Equal(result.Workspace!.RootPath, _interception.Workspace?.RootPath);
        Assert.Contains(_recent.GetRecent(), w => w.Path == result.Workspace!.RootPath);

        Talletix.Services.WorkflowSwitchResult? switched = null;
        _workflows.WorkflowSwitched += r => switched = r;
        // An empty name unloads the active workflow: its tools, pools and triggers are cleared and
        // the saved setting is emptied.
        await _workflows.SwitchWorkflowAsync("");
        Assert.True(switched!.Success);
        Assert.Empty(_tools.WorkflowToolDefinitions);
        Assert.Empty(_workers.WorkflowDefinitions);
        Assert.Empty(_domMutation.Triggers);
        Assert.True(string.IsNullOrEmpty(_appSettings.Get("ActiveWorkflow:shop")));

        var closed = false;
        _controller.WorkspaceClosed += () => closed = true;
        await _controller.CloseWorkspaceAsync();
        Assert.True(closed);
        Assert.Null(_controller.CurrentWorkspace);
        // With no workspace open, switching returns a failed result instead of throwing.
        Assert.False((await _workflows.SwitchWorkflowAsync("orders")).Success);
    }

    [Fact]
    public async Task RuntimeReload_ReappliesEditedWorkspaceConfigFiles()
    {
        // An empty workspace; its config files are written after opening, so only a reload can
        // pick them up.
        var root = Path.Combine(_dir, "reload");
        Directory.CreateDirectory(root);
        Assert.True((await _controller.OpenWorkspaceAsync(root)).Success);
        var workspace = _controller.CurrentWorkspace!;
        // The reload service takes the same tool registry, workers, dispatcher and dom runtime the
        // controllers use, so its changes show on the same objects.
        var reload = new WorkspaceRuntimeReloadService(
            _workspaceServices, _tools, _workers, _events, _domMutation,
            new ExtractorDescriptorService(_workspaceServices, new ExtractorDescriptorManifestRepository()),
            new SourceMonitorDescriptorService(_workspaceServices, new SourceMonitorManifestRepository()));
        // Workspace-level configs name scripts relative to the root, hence scripts/greet.js.
        File.WriteAllText(Path.Combine(workspace.ScriptsPath, "greet.js"), "");
        File.WriteAllText(workspace.GetAbsolutePath("tools.json"), """{"tools":[{"name":"greet","script":"scripts/greet.js"}]}""");
        File.WriteAllText(workspace.GetAbsolutePath("events.json"), """{"triggers":[{"event":"dom-mutation","script":"scripts/greet.js","selector":"#x"}]}""");

        // A dry run for one path plans without applying, so no global tool appears yet.
        var planned = reload.Reload(new WorkspaceRuntimeReloadRequest(Path: "tools.json", DryRun: true));
        Assert.False(planned.Applied);
        Assert.Empty(_tools.GlobalTools);

        // Scope workspace reapplies every workspace-level config; any errors are joined into the
        // assertion message.
        var result = reload.Reload(new WorkspaceRuntimeReloadRequest(Scope: "workspace"));
        Assert.True(result.Applied, string.Join("; ", result.Errors));
        Assert.Equal("greet", Assert.Single(_tools.GlobalTools).Name);
        Assert.Single(_events.GlobalTriggers);
        // The dom-mutation trigger from events.json reaches both the dispatcher's global triggers
        // and the dom runtime.
        Assert.Single(_domMutation.Triggers);
        Assert.Contains(result.Targets, target => target.Kind == "tools" && target.Applied);
        // An unknown scope throws ArgumentException rather than returning a failed result.
        Assert.Throws<ArgumentException>(() => reload.Reload(new WorkspaceRuntimeReloadRequest(Scope: "everything")));
    }

    /// <summary>Keeps the dom-mutation triggers it is handed, as the browser-side service would.</summary>
    private sealed class RecordingDomMutationRuntime : IDomMutationRuntimeService
    {
        public IReadOnlyList<EventTrigger> Triggers { get; private set; } = [];
        /// <summary>
        /// Each call replaces the previous list, so Triggers holds only the latest configuration.
        /// </summary>
        public void ConfigureTriggers(IReadOnlyList<EventTrigger> domMutationTriggers, Workspace workspace) => Triggers = domMutationTriggers;
    }

    private sealed class RecordingInterceptionRuntime : IRequestInterceptionRuntimeService
    {
        public Workspace? Workspace { get; private set; }
        /// <summary>
        /// Tab attachment and the script service hooks do nothing here; only SetWorkspace is
        /// recorded.
        /// </summary>
        public void AttachToTab(Microsoft.Web.WebView2.Core.CoreWebView2 webView, string tabId) { }
        public void DetachFromTab(Microsoft.Web.WebView2.Core.CoreWebView2 webView) { }
        public void SetScriptServices(ScriptTaskManager taskManager, IScriptContextFactory contextFactory) { }
        public void SetWorkspace(Workspace workspace) => Workspace = workspace;
    }

    private sealed class QueueContextFactory(WorkspaceServiceManager services) : IScriptContextFactory
    {
        /// <summary>
        /// Store and Queue are read at each Create call, so a context follows whichever workspace
        /// is open at that moment.
        /// </summary>
        public ScriptContext Create() => new() { Store = services.Store, Queue = services.Queue };
    }
}
