/*
 * Each test builds its own ServiceCollection through AddTalletixCompleteServices, with app data
 * under a per-instance temp folder, and adds InlineDispatcher as the last IDispatcher registration
 * before building the provider. The first test resolves every registered service type plus an
 * explicit list of types the app start asks for. The second opens a workspace and runs a Janet
 * script against the resolved services. The third needs no container and only checks the shipped
 * JSON schemas. The xUnit collection attribute keeps these tests from running in parallel with the
 * other tests in the same collection.
 */
using Microsoft.Extensions.DependencyInjection;
using Talletix.Actions;
using Talletix.Data;
using Talletix.HostedApi;
using Talletix.Input;
using Talletix.RemoteOps;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.App;

/// <summary>
/// The desktop's complete registration, as App_Startup builds it: every service outside the
/// desktop (WPF) group resolves, and so does each non-UI service the app start asks for; a
/// script's g.workflows.switch switches through the workflow runtime controller.
/// </summary>
[Collection("WorkspaceStores")]
public sealed class AppRegistrationTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own empty root and
    /// none sees another's app data or workspace.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("talletix-app-reg-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections keep their database files open, and open files can stop the
        // recursive delete. The delete errors caught below are ignored so that a leftover file
        // does not fail a test that already passed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    [Fact]
    public async Task CompleteServices_ResolveEveryNonUiService()
    {
        var services = new ServiceCollection();
        services.AddTalletixCompleteServices(Path.Combine(_root, "appdata"), TalletixLaunchOptions.Parse([]));
        // Added after the complete registration, so GetRequiredService<IDispatcher> returns this
        // inline dispatcher, which is the last registration.
        services.AddSingleton<IDispatcher, InlineDispatcher>(); // as when no WPF application runs

        // Off Windows the desktop registers no windows, panes or WPF hosts: everything registered
        // is a non-UI service. These are the ones App_Startup and the main window ask for besides the windows.
        var appStart = new[]
        {
            typeof(SettingsDatabase), typeof(AppSettingsRepository), typeof(AiSettingsRepository), typeof(RecentWorkspacesRepository),
            typeof(SecretsService), typeof(ConsoleLogger), typeof(WorkspaceServiceManager), typeof(IWorkspaceRuntimeController),
            typeof(IWorkflowRuntimeController), typeof(WorkspaceBackupService), typeof(LlmProviderHolder), typeof(ScriptExecutorService),
            typeof(ScriptTaskManager), typeof(HostedApiServerService), typeof(StepManager), typeof(ActionSequenceStorage),
            typeof(NavigationHistoryRepository), typeof(NetworkTrafficRepository), typeof(ActionRecordingManager),
            typeof(ActionPlaybackManager), typeof(ScriptContextFactory), typeof(ScriptEventDispatcher), typeof(QueueWorkerService),
            typeof(AutomationControlService), typeof(WorkspaceToolRegistry), typeof(StrategyRegistry), typeof(McpAuditService),
            typeof(McpToolApprovalService), typeof(ChecklistService), typeof(NotificationService), typeof(TalletixLaunchOptions),
            typeof(IOperationalDashboardSnapshotService), typeof(IOperationalTelemetryEventRecorder), typeof(IHostedApiRuntimeService),
            typeof(TaskLogRepository), typeof(IAppSettingsRepository), typeof(IMcpApprovalQueueService), typeof(CommandRegistry),
            typeof(ListingDiscoveryWorkflow), typeof(JobValidationWorkflow), typeof(ApiClient), typeof(TourService), typeof(HintService),
            typeof(ISecretDialogMediator), typeof(IOcrService), typeof(IWhisperService), typeof(CdpInputService),
            typeof(NetworkCaptureService), typeof(RequestInterceptionService), typeof(DomMutationService), typeof(BrowserTabManager),
            typeof(DomainWhitelistService), typeof(McpAuditRepository), typeof(IDispatcher), typeof(IOperationalEventBus),
            typeof(ScriptLanguageEngineRegistry), typeof(IWorkflowOperationsService), typeof(IMonitoringTargetService),
            typeof(IMonitoringCampaignService), typeof(IMonitoringHistoryService),
        };

        // Async disposal lets singletons that implement only IAsyncDisposable be disposed;
        // synchronous disposal of the provider would throw for them.
        await using var provider = services.BuildServiceProvider(); // disposed async, as App.OnExit does
        var failures = new List<string>();
        // Distinct drops types that are both registered and in appStart, and types registered more
        // than once. Each failure is collected instead of thrown, so a single run reports every
        // service that cannot be built, with its innermost exception message.
        foreach (var type in services.Select(d => d.ServiceType).Concat(appStart).Distinct())
        {
            try { Assert.NotNull(provider.GetRequiredService(type)); }
            catch (Exception ex) { failures.Add($"{type.Name}: {ex.GetBaseException().Message}"); }
        }
        // The joined list becomes the assertion message, with one failing type per line.
        Assert.True(failures.Count == 0, string.Join("\n", failures));

        // Interface keys forward to one instance of their service.
        Assert.Same(provider.GetRequiredService<ScriptExecutorService>(), provider.GetRequiredService<IScriptHost>());
        Assert.Same(provider.GetRequiredService<OcrService>(), provider.GetRequiredService<IOcrService>());
    }

    [Fact]
    public async Task ScriptsWorkflowSwitch_SwitchesTheActiveWorkflowThroughTheRuntimeController()
    {
        var services = new ServiceCollection();
        services.AddTalletixCompleteServices(Path.Combine(_root, "appdata"), TalletixLaunchOptions.Parse([]));
        services.AddSingleton<IDispatcher, InlineDispatcher>();
        await using var provider = services.BuildServiceProvider();
        // The workflows/other folder is created before the workspace opens, so the workflow named
        // "other" exists when the script switches to it.
        var workflowPath = Path.Combine(_root, "ws", "workflows", "other");
        Directory.CreateDirectory(workflowPath);
        // A workspace must be open before a workflow can be switched, so the test asserts that the
        // open succeeded.
        Assert.True((await provider.GetRequiredService<IWorkspaceRuntimeController>().OpenWorkspaceAsync(Path.Combine(_root, "ws"))).Success);

        using var engine = provider.GetRequiredService<ScriptLanguageEngineRegistry>().Create(
            ScriptLanguage.Janet, provider.GetRequiredService<ScriptContextFactory>().Create(), TimeSpan.FromSeconds(30), CancellationToken.None);
        // The script binds the switch result to w and calls w with a key, which in Janet looks
        // that key up. The returned tuple holds the workflow's name and path.
        var result = await engine.ExecuteAsync("""(def w (g.workflows.switch "other")) [(w "name") (w "path")]""");

        Assert.True(result.Success, result.Error);
        Assert.Equal(new object[] { "other", workflowPath }, result.ReturnValues.ToArray());
        // Checks the switch through the controller itself, not only through the value the script
        // returned.
        Assert.Equal("other", provider.GetRequiredService<IWorkflowRuntimeController>().ActiveWorkflowName);
    }

    [Fact]
    public void ShippedSchemas_CopyIntoTheWorkspaceAndCheckItsConfigFiles()
    {
        // CopySchemaTo writes the schema into the given folder and returns its path, which is read
        // back and parsed.
        var events = Json.Schema.JsonSchema.FromText(File.ReadAllText(ScriptEventDispatcher.CopySchemaTo(_root)));
        var tools = Json.Schema.JsonSchema.FromText(File.ReadAllText(WorkspaceToolRegistry.CopySchemaTo(_root)));
        // Parses the JSON text and evaluates the schema against its root element, returning only
        // whether the document is valid.
        static bool Valid(Json.Schema.JsonSchema schema, string json) => schema.Evaluate(System.Text.Json.JsonDocument.Parse(json).RootElement).IsValid;

        Assert.True(Valid(events, """{"triggers":[{"event":"url-match","script":"a.js","pattern":"*shop*"}]}"""));
        Assert.False(Valid(events, """{"triggers":[{"event":"page-load","script":"a.js"}]}"""));   // not an event
        Assert.False(Valid(events, """{"triggers":[{"event":"dom-mutation"}]}"""));                 // no script
        Assert.True(Valid(tools, """{"tools":[{"name":"lookup","script":"lookup.js","inputSchema":{"type":"object"}}]}"""));
        Assert.False(Valid(tools, """{"tools":[{"script":"lookup.js"}]}"""));                      // no name
        // These two schemas are only checked for being present under Scripting in the test output
        // folder and for parsing.
        foreach (var name in new[] { "queues", "queue-view" })
            Assert.NotNull(Json.Schema.JsonSchema.FromFile(Path.Combine(AppContext.BaseDirectory, "Scripting", name + ".schema.json")));
    }
}
