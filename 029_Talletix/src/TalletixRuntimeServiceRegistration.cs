/*
 * Builds the singleton service graph shared by Talletix hosts. It creates the app data folder,
 * constructs the settings, history and secrets stores eagerly from paths under that folder, and
 * registers the rest as singletons that the container creates on first request. Most concrete
 * services are registered once and then exposed under one or more interfaces through forwarding
 * factories, so each of those interfaces resolves to the same object. Optional capabilities are
 * bound to Unavailable or Noop implementations, and the dispatcher is chosen by CreateDispatcher
 * the first time it is resolved.
 */
using Talletix.Actions;
using Talletix.Automation;
using Talletix.Browser;
using Talletix.Input;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix;

/// <summary>
/// Registers the shared Talletix runtime, browser, persistence, and script services.
/// </summary>
public static class TalletixRuntimeServiceRegistration
{
    /// <summary>
    /// Registers the host-independent Talletix runtime services that previously lived inside the WPF shell.
    /// </summary>
    public static IServiceCollection AddTalletixRuntimeServices(
        this IServiceCollection services,
        string appDataPath,
        TalletixLaunchOptions launchOptions,
        TalletixHostMode hostMode = TalletixHostMode.Desktop)
    {
        // CreateDirectory does nothing if the folder already exists. It runs first so that every
        // path combined below, including those handed to the stores constructed immediately at
        // registration time, points into an existing folder. Subfolders such as "backups" and
        // "capture" are not created here.
        Directory.CreateDirectory(appDataPath);

        // Settings and history are kept in separate files. The settings database feeds the three
        // repositories below, while the history database is shared later with the network traffic
        // repository.
        var settingsPath = Path.Combine(appDataPath, "settings.db");
        var historyPath = Path.Combine(appDataPath, "history.sqlite");

        // The caller's options object is registered as a ready instance. The dashboard and
        // telemetry factories further down resolve this same object.
        services.AddSingleton(launchOptions);

        // hostMode is used only here: the factory captures it, so the provider reflects the mode
        // passed to this method and not any later value.
        services.AddSingleton<ITalletixHostInfoProvider>(_ => new TalletixHostInfoProvider(hostMode));
        // Exposes the provider's Current value as its own singleton. Because a singleton factory
        // runs once, consumers of this value see what Current returned on first resolution, not
        // later changes.
        services.AddSingleton(sp => sp.GetRequiredService<ITalletixHostInfoProvider>().Current);
        services.AddSingleton<IHostFeaturePolicy, HostFeaturePolicy>();
        // Constructed now rather than by the container because the same instance must be handed to
        // the three repositories built below. They therefore all share one settings database
        // object.
        var settingsDb = new SettingsDatabase(settingsPath);
        services.AddSingleton(settingsDb);
        // Registered as a prebuilt instance. NetworkTrafficRepository later resolves this exact
        // object, so traffic capture and history share one database.
        services.AddSingleton(new SqliteDatabase(historyPath));
        // Each repository is registered twice, under its concrete type and its interface, with the
        // same object. A type-to-type interface registration would instead give the interface a
        // second, separate instance.
        var appSettingsRepo = new AppSettingsRepository(settingsDb);
        services.AddSingleton(appSettingsRepo);
        services.AddSingleton<IAppSettingsRepository>(appSettingsRepo);
        var aiSettingsRepo = new AiSettingsRepository(settingsDb);
        services.AddSingleton(aiSettingsRepo);
        services.AddSingleton<IAiSettingsRepository>(aiSettingsRepo);
        var recentWorkspacesRepo = new RecentWorkspacesRepository(settingsDb);
        services.AddSingleton(recentWorkspacesRepo);
        services.AddSingleton<IRecentWorkspacesRepository>(recentWorkspacesRepo);
        // The secrets store gets its own file beside the settings and history databases, created
        // eagerly like them.
        var secretsService = new SecretsService(Path.Combine(appDataPath, "secrets.db"));
        services.AddSingleton(secretsService);
        services.AddSingleton<ISecretsService>(secretsService);
        services.AddSingleton<IFileSystem, PhysicalFileSystem>();
        services.AddSingleton<IWorkspaceServiceFactory, WorkspaceServiceFactory>();
        // These Noop services are defaults. With Microsoft.Extensions.DependencyInjection, a
        // single-service resolve returns the last registration, so a host that registers its own
        // implementation after this call replaces them.
        services.AddSingleton<IDomainWhitelistRuntimeService, NoopDomainWhitelistRuntimeService>();
        services.AddSingleton<IChecklistMcpAuditState, NoopChecklistMcpAuditState>();
        services.AddSingleton<IHostedApiRuntimeService, NoopHostedApiRuntimeService>();
        services.AddSingleton<IBrowserDomainPolicy, NoopBrowserDomainPolicy>();
        services.AddSingleton<IBrowserDomainAudit, NoopBrowserDomainAudit>();
        // Desktop registers the WPF dialog mediator from WpfHostServiceRegistration so MCP can wait out-of-process.
        services.AddSingleton<ISecretDialogMediator, UnavailableSecretDialogMediator>();

        // The lambda defers CreateDispatcher until first resolution, and the result is then kept
        // for the container's lifetime. If the dispatcher is resolved before a WPF Application
        // exists, the inline dispatcher is the one that stays.
        services.AddSingleton<IDispatcher>(_ => CreateDispatcher());
        services.AddSingleton<IOperationalEventBus, OperationalEventBus>();

        // CreateLazy receives the provider itself along with the task log repository. The logger
        // can therefore reach other services without every dependency being constructed at this
        // point.
        services.AddSingleton(sp =>
            ConsoleLogger.CreateLazy(sp.GetRequiredService<TaskLogRepository>(), sp));
        // Forwarding factory: IConsoleLogger returns the ConsoleLogger singleton instead of
        // creating another. The same pattern is used for each interface below that is mapped with
        // sp.GetRequiredService of a concrete type.
        services.AddSingleton<IConsoleLogger>(sp => sp.GetRequiredService<ConsoleLogger>());
        services.AddSingleton<NotificationService>();
        services.AddSingleton<ChecklistService>();
        services.AddSingleton<WorkspaceToolRegistry>();
        // Tool registry, trust service and workspace manager are each shared between their
        // concrete type and an interface, so MCP-facing code and in-process code see the same
        // state.
        services.AddSingleton<IWorkspaceToolRegistry>(sp => sp.GetRequiredService<WorkspaceToolRegistry>());
        services.AddSingleton<WorkspaceToolTrustService>();
        services.AddSingleton<IRemoteOpsToolTrustService>(sp => sp.GetRequiredService<WorkspaceToolTrustService>());
        services.AddSingleton<WorkspaceServiceManager>();
        services.AddSingleton<IMcpWorkspaceServices>(sp => sp.GetRequiredService<WorkspaceServiceManager>());

        // Captured-result observation recorder: persists [Captured] lifecycle rows into the
        // workspace captured_result catalog; consumed by both the runtime executor and the validate pass.
        services.AddSingleton<WorkspaceCapturedResultRecorder>();
        // The runtime executor and the validate pass both resolve this interface and so write to
        // one recorder. ScriptTaskManager below also receives it.
        services.AddSingleton<ICapturedResultRecorder>(sp => sp.GetRequiredService<WorkspaceCapturedResultRecorder>());

        // Workspace backups live under the app data folder, beside the other local databases.
        services.AddSingleton(_ => new WorkspaceBackupService(
            Path.Combine(appDataPath, "backups")
        ));

        // LLM provider holder and robots.txt compliance facade, host-owned so we can
        // replace them in tests or alternate hosts.
        services.AddSingleton<LlmProviderHolder>();
        // Interface and concrete type share one instance, so a replacement registered later for
        // the interface alone would not change consumers that ask for the concrete type.
        services.AddSingleton<ILlmProviderHolder>(sp => sp.GetRequiredService<LlmProviderHolder>());
        services.AddSingleton<RobotsComplianceService>();
        services.AddSingleton<IRobotsComplianceService>(sp => sp.GetRequiredService<RobotsComplianceService>());

        // Foundation substrate integration registry: the DSL grammar source of truth.
        // Availability defaults to "all unavailable" until host integration backings register
        // concrete policies in later foundation pieces; the descriptors themselves are complete.
        services.AddSingleton<IScriptIntegrationAvailabilityPolicy, UnavailableScriptIntegrationAvailabilityPolicy>();
        // The registry is built from the complete contract descriptor catalog plus whichever
        // availability policy is registered last. With the Unavailable policy above, every
        // integration is described but reported unavailable.
        services.AddSingleton(sp => new ScriptIntegrationRegistry(
            ScriptIntegrationDescriptorCatalog.CreateContractDescriptors(),
            sp.GetRequiredService<IScriptIntegrationAvailabilityPolicy>()));
        // Capability lookups go through the same registry instance that holds the descriptors.
        services.AddSingleton<IScriptIntegrationCapabilityProvider>(sp =>
            sp.GetRequiredService<ScriptIntegrationRegistry>());
        // Each script integration service (HTML conversion, MongoDB, Postgres, Elasticsearch, S3)
        // is bound to an Unavailable implementation, registered under both its concrete type and
        // its interface.
        services.AddSingleton<UnavailableHtmlConversionService>();
        services.AddSingleton<IHtmlConversionService>(sp => sp.GetRequiredService<UnavailableHtmlConversionService>());
        services.AddSingleton<UnavailableMongodbScriptService>();
        services.AddSingleton<IMongodbScriptService>(sp => sp.GetRequiredService<UnavailableMongodbScriptService>());
        services.AddSingleton<UnavailablePostgresScriptService>();
        services.AddSingleton<IPostgresScriptService>(sp => sp.GetRequiredService<UnavailablePostgresScriptService>());
        services.AddSingleton<UnavailableElasticsearchScriptService>();
        services.AddSingleton<IElasticsearchScriptService>(sp => sp.GetRequiredService<UnavailableElasticsearchScriptService>());
        services.AddSingleton<UnavailableS3ScriptService>();
        services.AddSingleton<IS3ScriptService>(sp => sp.GetRequiredService<UnavailableS3ScriptService>());

        // One ScriptExecutorService backs three interfaces, so script execution, script hosting
        // and automation scripts share its state.
        services.AddSingleton<ScriptExecutorService>();
        services.AddSingleton<IScriptExecutor>(sp => sp.GetRequiredService<ScriptExecutorService>());
        services.AddSingleton<IScriptHost>(sp => sp.GetRequiredService<ScriptExecutorService>());
        services.AddSingleton<IAutomationScriptExecutor>(sp => sp.GetRequiredService<ScriptExecutorService>());
        // The pane manager has no working implementation in this registration, unlike the
        // clipboard service registered next.
        services.AddSingleton<IPaneManager, UnavailablePaneManager>();
        services.AddSingleton<IClipboardService, WpfClipboardService>();
        // OCR is registered as Unavailable, and BrowserAutomationService below receives that same
        // instance through IOcrService.
        services.AddSingleton<UnavailableOcrService>();
        services.AddSingleton<IOcrService>(sp => sp.GetRequiredService<UnavailableOcrService>());
        // Built explicitly with seven dependencies. Three of them, the tab manager and the two
        // accessors, are registered further down; that order is fine because the container
        // resolves them only when this factory first runs.
        services.AddSingleton<IBrowserAutomationService>(sp => new BrowserAutomationService(
            sp.GetRequiredService<IScriptExecutor>(),
            sp.GetRequiredService<IWebViewInputService>(),
            sp.GetRequiredService<IOcrService>(),
            sp.GetRequiredService<IDispatcher>(),
            sp.GetRequiredService<IBrowserTabManager>(),
            sp.GetRequiredService<IWebView2TabAccessor>(),
            sp.GetRequiredService<IBrowserSurfaceAccessor>()));
        // ActionScriptRuntime is later handed to the playback manager together with the automation
        // script executor.
        services.AddSingleton<IActionScriptRuntime, ActionScriptRuntime>();
        // TTS and Whisper follow the same Unavailable default, each shared between its concrete
        // type and its interface.
        services.AddSingleton<UnavailableTtsService>();
        services.AddSingleton<ITtsService>(sp => sp.GetRequiredService<UnavailableTtsService>());

        services.AddSingleton<UnavailableWhisperService>();
        services.AddSingleton<IWhisperService>(sp => sp.GetRequiredService<UnavailableWhisperService>());

        // The default policy decides which of the engines registered next the language registry
        // treats as available.
        services.AddSingleton<IScriptEngineAvailabilityPolicy, DefaultScriptEngineAvailabilityPolicy>();
        // Exactly two engine factories, Lua and Janet, are supplied. Adding a language means
        // adding its factory to this collection.
        services.AddSingleton(sp => ScriptLanguageEngineRegistry.CreateDefault(
            [
                new LuaScriptLanguageEngineFactory(),
                new JanetScriptLanguageEngineFactory()
            ],
            sp.GetRequiredService<IScriptEngineAvailabilityPolicy>()));
        // The task manager never receives the registry itself. It gets the registry's Create
        // method wrapped in ScriptRuntimeEngineFactory and its DetectLanguage method as a
        // delegate, so language choice and engine creation both go through the one registry
        // instance.
        services.AddSingleton(sp =>
        {
            var languageRegistry = sp.GetRequiredService<ScriptLanguageEngineRegistry>();
            return new ScriptTaskManager(
                new ScriptRuntimeEngineFactory(languageRegistry.Create),
                sp.GetRequiredService<IOperationalEventBus>(),
                languageRegistry.DetectLanguage,
                sp.GetRequiredService<ICapturedResultRecorder>());
        });

        services.AddSingleton<StepManager>();
        services.AddSingleton<IStepManager>(sp => sp.GetRequiredService<StepManager>());

        // CDP input backend. Owns the named-profile dispatch seam
        // and a default "cdp" profile record. Replaces the Win32 SendInput stack.
        services.AddSingleton<CdpInputService>();
        // One CdpInputService backs both general input and WebView input, so playback, which
        // resolves IInputService, and browser automation, which resolves IWebViewInputService,
        // drive the same backend.
        services.AddSingleton<IInputService>(sp => sp.GetRequiredService<CdpInputService>());
        services.AddSingleton<IWebViewInputService>(sp => sp.GetRequiredService<CdpInputService>());

        // The base viewport service and the CDP device-emulation layer are separate singletons,
        // while the runtime service is mapped by type.
        services.AddSingleton<ViewportEmulationService>();
        // CDP-backed implementation layers device emulation
        // (deviceMetricsOverride + userAgent + touchEnabled) over ViewportEmulationService.
        services.AddSingleton<WebViewViewportEmulationService>();
        services.AddSingleton<IViewportRuntimeService, ViewportRuntimeService>();

        // A fixed options value is registered as a ready instance rather than through a factory.
        services.AddSingleton(BrowserSurfaceFeatureOptions.Node);

        // Persistence repositories
        services.AddSingleton(_ => new ActionSequenceStorage(Path.Combine(appDataPath, "sequences.db")));
        // Strategy, task log and navigation history repositories are plain singletons.
        // TaskLogRepository is what the lazy console logger above receives.
        services.AddSingleton<StrategyRegistry>();
        services.AddSingleton<TaskLogRepository>();
        services.AddSingleton<NavigationHistoryRepository>();
        services.AddSingleton<INavigationHistoryRepository>(sp => sp.GetRequiredService<NavigationHistoryRepository>());

        // The capture folder path is only computed here; the traffic repository receives it
        // together with the shared history database.
        var captureBasePath = Path.Combine(appDataPath, "capture");
        services.AddSingleton(sp => new NetworkTrafficRepository(sp.GetRequiredService<SqliteDatabase>(), captureBasePath));
        services.AddSingleton<INetworkTrafficRepository>(sp => sp.GetRequiredService<NetworkTrafficRepository>());

        // Capture provider + network capture service
        services.AddSingleton<WebViewCaptureProvider>();
        // The provider and the capture service are each shared between their concrete type and
        // interface.
        services.AddSingleton<INetworkCaptureProvider>(sp => sp.GetRequiredService<WebViewCaptureProvider>());
        services.AddSingleton<NetworkCaptureService>();
        services.AddSingleton<INetworkCaptureService>(sp => sp.GetRequiredService<NetworkCaptureService>());

        // Request interception service
        services.AddSingleton<RequestInterceptionService>();
        // A single interception service answers both the configuration interface and the runtime
        // interface, so rules set through one are seen by the other.
        services.AddSingleton<IRequestInterceptionService>(sp => sp.GetRequiredService<RequestInterceptionService>());
        services.AddSingleton<IRequestInterceptionRuntimeService>(sp => sp.GetRequiredService<RequestInterceptionService>());

        // Action recording & playback
        services.AddSingleton<ActionRecordingManager>();
        // The recorder interface forwards to the recording manager singleton.
        services.AddSingleton<IActionRecorder>(sp => sp.GetRequiredService<ActionRecordingManager>());
        services.AddSingleton(sp =>
        {
            // Two dependencies go through the constructor and two are assigned as properties in
            // the initializer. The input and browser automation services are therefore set before
            // the manager is returned and cached.
            var pm = new ActionPlaybackManager(
                sp.GetRequiredService<IAutomationScriptExecutor>(),
                sp.GetRequiredService<IActionScriptRuntime>())
            {
                InputService = sp.GetRequiredService<IInputService>(),
                BrowserAutomation = sp.GetRequiredService<IBrowserAutomationService>(),
            };

            return pm;
        });
        // IActionPlayer shares the instance built above, including its assigned properties.
        services.AddSingleton<IActionPlayer>(sp => sp.GetRequiredService<ActionPlaybackManager>());

        // Browser — DI factory resolved from the running host
        services.AddSingleton<IBrowserSurfaceFactory, WpfBrowserSurfaceFactory>();

        // BrowserTabManager backs four interfaces: tab management, surface access, WebView2 tab
        // access and the remote view local indicator. All of them see one set of tabs.
        services.AddSingleton<BrowserTabManager>();
        services.AddSingleton<IBrowserTabManager>(sp => sp.GetRequiredService<BrowserTabManager>());
        services.AddSingleton<IBrowserSurfaceAccessor>(sp => sp.GetRequiredService<BrowserTabManager>());
        services.AddSingleton<IWebView2TabAccessor>(sp => sp.GetRequiredService<BrowserTabManager>());
        // BTS §7.8 local-input indicator is exposed via DI so remote_view's cursor-overlay
        // bridge can subscribe without taking a hard dependency on BrowserTabManager.
        services.AddSingleton<Talletix.Services.RemoteView.IRemoteViewLocalIndicator>(sp => sp.GetRequiredService<BrowserTabManager>());
        // The browser host adapter and a Noop document layout service are mapped by type.
        services.AddSingleton<IBrowserHost, DesktopBrowserHostAdapter>();
        services.AddSingleton<IDocumentLayoutService, NoopDocumentLayoutService>();

        // Script context factory, event dispatcher, queue worker and DOM mutation service each
        // share one instance between their concrete type and interface.
        services.AddSingleton<ScriptContextFactory>();
        services.AddSingleton<IScriptContextFactory>(sp => sp.GetRequiredService<ScriptContextFactory>());

        // Script event dispatcher (routes on_open_browser, on_navigated to scripts)
        services.AddSingleton<ScriptEventDispatcher>();
        services.AddSingleton<IScriptEventDispatcher>(sp => sp.GetRequiredService<ScriptEventDispatcher>());

        // Queue worker service (wires IQueueDefinition to concrete queue instances)
        services.AddSingleton<QueueWorkerService>();
        services.AddSingleton<IQueueWorkerService>(sp => sp.GetRequiredService<QueueWorkerService>());

        // DOM mutation service (wires [MutationObserver] to DOM changes)
        services.AddSingleton<DomMutationService>();
        services.AddSingleton<IDomMutationRuntimeService>(sp => sp.GetRequiredService<DomMutationService>());

        // These three runtime controllers are mapped by type, so each interface is its own
        // singleton with no concrete-type alias.
        services.AddSingleton<IWorkflowRuntimeController, WorkflowRuntimeController>();
        services.AddSingleton<IWorkspaceRuntimeController, WorkspaceRuntimeController>();
        services.AddSingleton<IWorkspaceRuntimeReloadService, WorkspaceRuntimeReloadService>();

        // The automation control interface forwards to the concrete singleton.
        services.AddSingleton<AutomationControlService>();
        services.AddSingleton<IAutomationControlService>(sp => sp.GetRequiredService<AutomationControlService>());

        // BTS engine: remote live browser view
        services.AddSingleton<Talletix.Services.RemoteView.IRemoteInputDispatcher, Talletix.Services.RemoteView.CdpRemoteInputDispatcher>();
        services.AddSingleton<Talletix.Services.RemoteView.IRemoteFrameSourceFactory, Talletix.Services.RemoteView.CdpRemoteFrameSourceFactory>();
        services.AddSingleton<Talletix.Services.RemoteView.IRemoteViewTransport, Talletix.Services.RemoteView.WebSocketRemoteViewTransport>();
        services.AddSingleton<Talletix.Services.RemoteView.IRemoteViewService, Talletix.Services.RemoteView.RemoteViewService>();

        // Manifest repositories are registered by concrete type only; the services built on them
        // also get interface aliases sharing one instance.
        services.AddSingleton<WorkflowOperationsManifestRepository>();
        services.AddSingleton<WorkflowMapManifestRepository>();
        services.AddSingleton<ExtractorDescriptorManifestRepository>();
        services.AddSingleton<ExtractorDescriptorService>();
        services.AddSingleton<IExtractorDescriptorService>(sp => sp.GetRequiredService<ExtractorDescriptorService>());
        services.AddSingleton<SourceMonitorManifestRepository>();
        services.AddSingleton<SourceMonitorDescriptorService>();
        services.AddSingleton<ISourceMonitorDescriptorService>(sp => sp.GetRequiredService<SourceMonitorDescriptorService>());
        services.AddSingleton<ExtractorContractService>();
        services.AddSingleton<IExtractorContractService>(sp => sp.GetRequiredService<ExtractorContractService>());
        services.AddSingleton<ExtractorCertificationHealthService>();
        services.AddSingleton<IExtractorCertificationHealthService>(sp => sp.GetRequiredService<ExtractorCertificationHealthService>());
        services.AddSingleton<MonitoringTargetService>();
        services.AddSingleton<IMonitoringTargetService>(sp => sp.GetRequiredService<MonitoringTargetService>());
        services.AddSingleton<MonitoringCampaignService>();
        services.AddSingleton<IMonitoringCampaignService>(sp => sp.GetRequiredService<MonitoringCampaignService>());
        services.AddSingleton<MonitoringHistoryService>();
        services.AddSingleton<IMonitoringHistoryService>(sp => sp.GetRequiredService<MonitoringHistoryService>());
        services.AddSingleton<ExtractorCertificationService>();
        services.AddSingleton<IExtractorCertificationService>(sp => sp.GetRequiredService<ExtractorCertificationService>());
        services.AddSingleton<DestinationManifestRepository>();
        services.AddSingleton<DestinationContractService>();
        services.AddSingleton<IDestinationContractService>(sp => sp.GetRequiredService<DestinationContractService>());
        services.AddSingleton<PipelineManifestRepository>();
        services.AddSingleton<PipelineValidationGateService>();
        services.AddSingleton<IPipelineValidationGateService>(sp => sp.GetRequiredService<PipelineValidationGateService>());
        services.AddSingleton<PipelineMapperService>();
        services.AddSingleton<IPipelineMapperService>(sp => sp.GetRequiredService<PipelineMapperService>());
        services.AddSingleton<PipelinePreflightService>();
        services.AddSingleton<IPipelinePreflightService>(sp => sp.GetRequiredService<PipelinePreflightService>());
        services.AddSingleton<PipelineExecutionPlanService>();
        services.AddSingleton<IPipelineExecutionPlanService>(sp => sp.GetRequiredService<PipelineExecutionPlanService>());
        services.AddSingleton<PipelineAuthoringService>();
        services.AddSingleton<IPipelineAuthoringService>(sp => sp.GetRequiredService<PipelineAuthoringService>());
        services.AddSingleton<ExtractorPipelineExecutionService>();
        services.AddSingleton<IExtractorPipelineExecutionService>(sp => sp.GetRequiredService<ExtractorPipelineExecutionService>());
        services.AddSingleton<WorkflowMapService>();
        services.AddSingleton<IWorkflowMapService>(sp => sp.GetRequiredService<WorkflowMapService>());
        services.AddSingleton<ProcessProjectionService>();
        services.AddSingleton<IProcessProjectionService>(sp => sp.GetRequiredService<ProcessProjectionService>());
        services.AddSingleton<WorkflowOperationsService>();
        services.AddSingleton<IWorkflowOperationsService>(sp => sp.GetRequiredService<WorkflowOperationsService>());
        services.AddSingleton<QueueLedgerConsistencyService>();
        services.AddSingleton<IQueueLedgerConsistencyService>(sp => sp.GetRequiredService<QueueLedgerConsistencyService>());
        services.AddSingleton<WorkflowRecoveryActionService>();
        services.AddSingleton<IWorkflowRecoveryActionService>(sp => sp.GetRequiredService<WorkflowRecoveryActionService>());
        // Built explicitly, with the last two arguments passed by name. Both are resolved from the
        // container, so they are the options instance registered at the top and the repository
        // constructed eagerly above.
        services.AddSingleton(sp => new OperationalDashboardSnapshotService(
            sp.GetRequiredService<WorkspaceServiceManager>(),
            sp.GetRequiredService<IQueueWorkerService>(),
            sp.GetRequiredService<ScriptTaskManager>(),
            sp.GetRequiredService<NotificationService>(),
            sp.GetRequiredService<IOperationalEventBus>(),
            appSettingsRepository: sp.GetRequiredService<IAppSettingsRepository>(),
            launchOptions: sp.GetRequiredService<TalletixLaunchOptions>()));
        // The telemetry service below resolves the dashboard through this interface and so gets
        // the same instance.
        services.AddSingleton<IOperationalDashboardSnapshotService>(sp =>
            sp.GetRequiredService<OperationalDashboardSnapshotService>());
        // The audit repository is fetched with GetService, not GetRequiredService. It is not
        // registered in this method, so unless the host registers it, the telemetry service
        // receives null instead of resolution failing.
        services.AddSingleton(sp => new OperationalTelemetryService(
            sp.GetRequiredService<IOperationalDashboardSnapshotService>(),
            sp.GetRequiredService<WorkspaceServiceManager>(),
            sp.GetRequiredService<ITalletixHostInfoProvider>(),
            sp.GetRequiredService<IAppSettingsRepository>(),
            sp.GetRequiredService<TalletixLaunchOptions>(),
            sp.GetService<Talletix.Data.IMcpAuditRepository>()));
        services.AddSingleton<IOperationalTelemetryService>(sp =>
            sp.GetRequiredService<OperationalTelemetryService>());
        // The event buffer is shared between its concrete type and interface like the other
        // services.
        services.AddSingleton<OperationalTelemetryEventBuffer>();
        services.AddSingleton<IOperationalTelemetryEventBuffer>(sp =>
            sp.GetRequiredService<OperationalTelemetryEventBuffer>());

        // Returns the same collection so that calls can be chained, and so host registrations can
        // follow and override the defaults above.
        return services;
    }

    /// <summary>
    /// Wraps the current WPF application's dispatcher when it is usable and otherwise falls back to
    /// running work inline. For example, in a host with no WPF Application, Application.Current is
    /// null, so the InlineDispatcher is returned. The same happens when the dispatcher has begun or
    /// finished shutdown or its thread is no longer alive.
    /// </summary>
    private static IDispatcher CreateDispatcher()
    {
        var wpfDispatcher = System.Windows.Application.Current?.Dispatcher;
        if (wpfDispatcher is null || wpfDispatcher.HasShutdownStarted || wpfDispatcher.HasShutdownFinished || !wpfDispatcher.Thread.IsAlive)
            return new InlineDispatcher();

        return new WpfDispatcher(wpfDispatcher);
    }
}
