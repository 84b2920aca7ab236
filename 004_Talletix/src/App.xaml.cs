using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Actions;
using Talletix.Browser;
using Talletix.Data;
using Talletix.HostedApi;
using Talletix.Input;

using Talletix.Panels;
using Talletix.RemoteOps;
using Talletix.Scripting;
using Talletix.Services;
using Talletix.ViewModels;

namespace Talletix;

/// <summary>
/// Main application with complete dependency injection setup.
/// </summary>
public partial class App: System.Windows.Application
{
    /// <summary>
    /// Shared by settings storage, registration and crash logging; created at startup so later
    /// writes have a folder to land in.
    /// </summary>
    private static readonly string AppDataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Talletix");

    private ServiceProvider? _serviceProvider;
    
    public new static App Current => (App)System.Windows.Application.Current;
    
    /// <summary>
    /// Gets the service provider for resolving dependencies.
    /// </summary>
    public IServiceProvider Services { get; private set; } = null!;

    private void App_Startup(object sender, System.Windows.StartupEventArgs e)
    {
        // Capture unhandled exceptions and write a crash log to AppData before any
        // MessageBox dialog - makes startup failures diagnosable on production machines.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // These handlers are attached before any other startup work so failures in option parsing,
        // service registration or theme loading are still logged.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Ensure AppData folder exists early so any startup exception can be logged.
        Directory.CreateDirectory(AppDataPath);

        TalletixLaunchOptions launchOptions;
        try
        {
            // Malformed arguments surface as ArgumentException; the app shows the message and
            // exits with code 1 before any services are built.
            launchOptions = TalletixLaunchOptions.Parse(e.Args);
        }
        catch (ArgumentException ex)
        {
            System.Windows.MessageBox.Show(
                ex.Message,
                "Invalid Talletix launch option",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Setup service collection
        var services = new ServiceCollection();
        ConfigureServices(services, launchOptions);
        
        // Build service provider
        _serviceProvider = services.BuildServiceProvider();
        // Services is exposed through App.Current so code outside the DI graph can resolve
        // dependencies; it is null until this line runs.
        Services = _serviceProvider;
        
        // Load persisted theme before any UI is shown
        var settingsRepo = _serviceProvider.GetRequiredService<Talletix.Data.AppSettingsRepository>();
        var themeStr = settingsRepo.Get("Theme");
        // A missing, empty or unrecognised "Theme" setting falls back to Light instead of failing
        // startup.
        var theme = System.Enum.TryParse<Talletix.Services.AppTheme>(themeStr, out var t) ? t : Talletix.Services.AppTheme.Light;
        Talletix.Services.ThemeService.SetCurrentTheme(theme);
        if (theme == Talletix.Services.AppTheme.Dark)
        {
            // Index 0 is replaced in place, so the light dictionary is assumed to sit first in the
            // merged dictionaries; its resource keys are overridden by the dark one rather than
            // layered under it. Any theme value other than Dark keeps the dictionary declared in
            // markup.
            Resources.MergedDictionaries[0] = new System.Windows.ResourceDictionary
            {
                Source = new Uri("Themes/DarkTheme.xaml", UriKind.Relative)
            };
        }

        // Create sub panels (append-only for AvalonDock)
        _ = _serviceProvider.GetRequiredService<ConsolePane>(); // Creates pane
        // Panes are resolved one by one before the main window is built, so each is constructed in
        // this order; the docking layout only appends, so reordering these lines changes where
        // panes appear.
        _ = _serviceProvider.GetRequiredService<SecretsPane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<WorkspacePane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<LlmInsightPane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<TaskManagerPane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<HistoryPane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<SearchPane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<StorePane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<QueuePane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<WorkflowLedgerPane>(); // Durable workflow execution ledger
        _ = _serviceProvider.GetRequiredService<Talletix.Panels.QueueProcessorPane>(); // Queue Processor Pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<Talletix.Panels.WorkersPane>(); // Run persistent queue workers from Talletix
        // The dashboard snapshot service and telemetry recorder are resolved here, before the
        // window is built, so both exist from startup even though nothing here uses them.
        _ = _serviceProvider.GetRequiredService<IOperationalDashboardSnapshotService>();
        _ = _serviceProvider.GetRequiredService<IOperationalTelemetryEventRecorder>();

        _ = _serviceProvider.GetRequiredService<McpHistoryPane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<ApprovalCenterPane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<InterceptPane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<HttpClientPane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<TerminalPane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<HelpPane>(); // Creates pane; Appears under Pages in the Layout
        _ = _serviceProvider.GetRequiredService<CommandPalette>(); // Hidden pane
        _ = _serviceProvider.GetRequiredService<TabSwitcher>(); // Hidden pane

        // Create main window
        var mainWindow = new MainWindow(
            _serviceProvider.GetRequiredService<SettingsDatabase>(),
            _serviceProvider.GetRequiredService<AppSettingsRepository>(),
            _serviceProvider.GetRequiredService<AiSettingsRepository>(),
            _serviceProvider.GetRequiredService<RecentWorkspacesRepository>(),
            _serviceProvider.GetRequiredService<SecretsService>(),
            _serviceProvider.GetRequiredService<ApiClient>(),  // global API client
            _serviceProvider.GetRequiredService<ConsoleLogger>(),
            _serviceProvider,
            _serviceProvider.GetRequiredService<WorkspaceServiceManager>(),
            _serviceProvider.GetRequiredService<Talletix.Services.IWorkspaceRuntimeController>(),
            _serviceProvider.GetRequiredService<Talletix.Services.IWorkflowRuntimeController>(),
            _serviceProvider.GetRequiredService<WorkspaceBackupService>(),  // for backup/restore commands
            _serviceProvider.GetRequiredService<LlmProviderHolder>(),
            _serviceProvider.GetRequiredService<ScriptExecutorService>(),
            _serviceProvider.GetRequiredService<ScriptTaskManager>(),  // for app-level task control
            _serviceProvider.GetRequiredService<IOcrService>(),
            _serviceProvider.GetRequiredService<TtsService>(),
            _serviceProvider.GetRequiredService<VoiceCommandService>(),
            _serviceProvider.GetRequiredService<KeyboardManager>(),  // Global keyboard shortcut management
            _serviceProvider.GetRequiredService<HostedApiServerService>(),
            _serviceProvider.GetRequiredService<StepManager>(),
            _serviceProvider.GetRequiredService<CdpInputService>(),
            _serviceProvider.GetRequiredService<ActionSequenceStorage>(),
            _serviceProvider.GetRequiredService<CommandRegistry>(),
            _serviceProvider.GetRequiredService<NavigationHistoryRepository>(),  // persists browser navigation history
            _serviceProvider.GetRequiredService<NetworkTrafficRepository>(),  // persists captured HTTP traffic
            _serviceProvider.GetRequiredService<NetworkCaptureService>(),  // Network traffic capture
            _serviceProvider.GetRequiredService<RequestInterceptionService>(),  // Request modification/blocking
            _serviceProvider.GetRequiredService<ActionRecordingManager>(),
            _serviceProvider.GetRequiredService<ActionPlaybackManager>(),
            _serviceProvider.GetRequiredService<ListingDiscoveryWorkflow>(),
            _serviceProvider.GetRequiredService<JobValidationWorkflow>(),
            _serviceProvider.GetRequiredService<PlaybackViewModel>(),
            _serviceProvider.GetRequiredService<BrowserTabManager>(),  // browser tab lifecycle
            _serviceProvider.GetRequiredService<BrowserTabSyncService>(),  // URL ↔ tab synchronization
            _serviceProvider.GetRequiredService<DocumentLayoutService>(),
            _serviceProvider.GetRequiredService<ScriptDocumentManager>(),
            _serviceProvider.GetRequiredService<WorkspaceSyncService>(),
            _serviceProvider.GetRequiredService<CommandPalette>(),
            _serviceProvider.GetRequiredService<TabSwitcher>(),
            _serviceProvider.GetRequiredService<ScriptContextFactory>(),
            _serviceProvider.GetRequiredService<ScriptEventDispatcher>(),
            _serviceProvider.GetRequiredService<QueueWorkerService>(),
            _serviceProvider.GetRequiredService<DomMutationService>(),
            _serviceProvider.GetRequiredService<AutomationControlService>(),
            _serviceProvider.GetRequiredService<WorkspaceToolRegistry>(),
            _serviceProvider.GetRequiredService<StrategyRegistry>(),
            _serviceProvider.GetRequiredService<IWhisperService>(),
            _serviceProvider.GetRequiredService<DomainWhitelistService>(),
            _serviceProvider.GetRequiredService<McpAuditService>(),
            _serviceProvider.GetRequiredService<McpAuditRepository>(),
                        _serviceProvider.GetRequiredService<McpToolApprovalService>(),
                        _serviceProvider.GetRequiredService<ISecretDialogMediator>(),
            _serviceProvider.GetRequiredService<TourService>(),
            _serviceProvider.GetRequiredService<HintService>(),
            _serviceProvider.GetRequiredService<ChecklistService>(),
            _serviceProvider.GetRequiredService<NotificationService>(),
            _serviceProvider.GetRequiredService<IDispatcher>(),
            _serviceProvider.GetRequiredService<TalletixLaunchOptions>()  // launch context
        );

        MainWindow = mainWindow;

        // Start the hosted API in the background.
        var hostedApi = _serviceProvider.GetRequiredService<IHostedApiRuntimeService>();
        // Started on the thread pool and not awaited, so a slow or failing listener never delays
        // the window; any exception it throws surfaces through the unobserved task handler, not
        // here.
        _ = Task.Run(() => hostedApi.StartIfEnabledAsync());

        mainWindow.Show();

        // Prune task logs older than the configured retention period (default 7 days, 0 = keep forever).
        try
        {
            var logRepo = _serviceProvider.GetRequiredService<Talletix.Data.TaskLogRepository>();
            var retentionDays = _serviceProvider.GetRequiredService<Talletix.Data.IAppSettingsRepository>()
                .Get<int>("TaskLogRetentionDays", 7);
            if (retentionDays > 0)
            {
                // A retention of 7 deletes entries older than the current UTC time minus 7 days;
                // zero or a negative value skips pruning entirely.
                logRepo.DeleteOlderThan(DateTime.UtcNow.AddDays(-retentionDays));
            }
        }
        catch
        {
            // Non-critical - never fail startup over a log cleanup issue
        }
    }

    
    private void ConfigureServices(IServiceCollection services, TalletixLaunchOptions launchOptions)
    {
        // Registration lives in one shared method so the app path and launch options reach every
        // service the same way.
        TalletixServiceRegistration.AddTalletixCompleteServices(services, AppDataPath, launchOptions);
    }
    
    /// <summary>
    /// This handler blocks until the hosted API has stopped and the provider is disposed, so the
    /// cleanup and base.OnExit run before the process ends. The awaited work runs on the thread pool,
    /// since a continuation posted back to the blocked UI thread would never run.
    /// </summary>
    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Stop all running tasks before cleanup
        try
        {
            // Running scripts are stopped first, while the services they depend on are still
            // alive.
            _serviceProvider?.GetService<ScriptTaskManager>()?.StopAll();
        }
        catch
        {
            // Suppress errors during shutdown - we're exiting anyway
        }
        
        try
        {
            // Stop the Hosted API BEFORE disposing the service provider.
            var hostedApi = _serviceProvider?.GetService<IHostedApiRuntimeService>();
            // The listener must stop before the provider is disposed, or in-flight requests could
            // reach disposed services.
            if (hostedApi != null)
                Task.Run(() => hostedApi.StopAsync()).GetAwaiter().GetResult();
        }
        catch
        {
            // Best-effort - never block shutdown on a stubborn listener.
        }

        if (_serviceProvider is not null)
        {
            // DisposeAsync disposes every singleton the provider created, including the panes and
            // repositories resolved at startup.
            var provider = _serviceProvider;
            Task.Run(() => provider.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        }

        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        var logPath = Path.Combine(AppDataPath, "crash.log");
        LogCrash(e.Exception);
        var result = System.Windows.MessageBox.Show(
            $"An unexpected error occurred:\n\n{e.Exception.Message}\n\nDetails have been written to:\n{logPath}\n\nOpen crash log location?",
            "Talletix — Error",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Error);
        if (result == System.Windows.MessageBoxResult.Yes)
        {
            // The /select switch opens Explorer with crash.log highlighted in its folder.
            Process.Start("explorer.exe", $"/select,\"{logPath}\"");
        }
        // Marking the exception handled keeps the app running after the dialog instead of
        // terminating the process.
        e.Handled = true;
    }

    private void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object and may not be an Exception, so anything else is
        // ignored rather than logged.
        if (e.ExceptionObject is Exception ex)
            LogCrash(ex);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        LogCrash(e.Exception);
        // Marking it observed stops the runtime escalating the faulted task's exception any
        // further.
        e.SetObserved();
    }

    private static void LogCrash(Exception ex)
    {
        // Any I/O failure here is swallowed so logging can never raise a second exception from
        // inside an exception handler.
        try
        {
            // The path matches the one shown in the error dialog, so the user is pointed to the
            // same file.
            var logPath = Path.Combine(AppDataPath, "crash.log");
            // Each entry holds a UTC timestamp header, the full exception text with stack trace
            // and a blank separator line, so repeated crashes append to one readable file.
            var line = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss UTC}]\n{ex}\n\n";
            File.AppendAllText(logPath, line);
        }
        catch
        {
            // Never let the crash logger itself throw
        }
    }
}
