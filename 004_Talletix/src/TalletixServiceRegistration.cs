using Microsoft.Extensions.DependencyInjection;

namespace Talletix;

public static class TalletixServiceRegistration {
/// <summary>
/// Registers every service group for the desktop host and returns the same collection so calls can
/// be chained.
/// </summary>
public static IServiceCollection AddTalletixCompleteServices(
        this IServiceCollection services,
        string appDataPath,
        Services.TalletixLaunchOptions launchOptions)
    {
        // Register narrow service groups explicitly.
        TalletixRuntimeServiceRegistration.AddTalletixRuntimeServices(
            services,
            appDataPath,
            launchOptions,
            Services.TalletixHostMode.Desktop);
        // These groups are registered only after the runtime services; when a service type is
        // registered more than once, resolving a single instance returns the last registration.
        TalletixFullScriptIntegrationRegistration.AddTalletixFullScriptIntegrations(services);
        HostedApi.TalletixHostedApiServiceRegistration.AddTalletixHostedApiServices(services);
        TalletixOperationalServiceRegistration.AddTalletixOperationalServices(services, appDataPath);
        TalletixMcpServiceRegistration.AddTalletixMcpServices(services, appDataPath);

        // This method intentionally registers desktop/WPF services (panes, hosts, input).
        AddTalletixDesktopServices(services);

        return services;
    }

/// <summary>
/// Everything here is a singleton, so each pane, host and service lives for the whole lifetime of
/// the container.
/// </summary>
public static IServiceCollection AddTalletixDesktopServices(this IServiceCollection services)
    {
        // Registered as a ready instance, so every consumer receives this one options object
        // rather than a new one per resolution.
        services.AddSingleton(BrowserSurfaceFeatureOptions.Complete);

        services.AddSingleton<Talletix.Scripting.OcrService>();
        // The interface is resolved through a factory onto the concrete singleton, so both keys
        // share one instance; registering the interface with its own implementation type would
        // create a second, separate instance.
        services.AddSingleton<Talletix.Scripting.IOcrService>(sp =>
            sp.GetRequiredService<Talletix.Scripting.OcrService>());

        // Whisper: local speech recognition through whisper.net.
        services.AddSingleton<Talletix.Scripting.WhisperService>();
        services.AddSingleton<Talletix.Scripting.IWhisperService>(sp =>
            sp.GetRequiredService<Talletix.Scripting.WhisperService>());

        services.AddSingleton<Talletix.Scripting.VoiceCommandService>();

        services.AddSingleton<ApiClient>();

        // ---- Commands, workflows ---------------------------------------------------
        services.AddSingleton<CommandRegistry>();
        services.AddSingleton<ListingDiscoveryWorkflow>();
        services.AddSingleton<JobValidationWorkflow>();
        // Scripts' g.workflows.switch goes through the workflow runtime controller, as the studio's
        // workflow dropdown does, and the main window follows its WorkflowSwitched. The script context
        // factory gets it through an accessor, as the controller's script services need that factory.
        services.AddSingleton<Func<Talletix.Scripting.IWorkflowBroker>>(sp =>
            () => (Talletix.Scripting.IWorkflowBroker)sp.GetRequiredService<Services.IWorkflowRuntimeController>());

        // ---- Guided panels / hints services ---------------------------------------
        services.AddSingleton<Services.TourService>();
        services.AddSingleton<Services.HintService>();

        // The windows, panes, WPF hosts and Windows speech need Windows; elsewhere the services
        // above are registered alone.
        if (OperatingSystem.IsWindows())
            AddTalletixDesktopWindows(services);
        return services;
    }

/// <summary>
/// Kept out of the method above and never inlined, so that method compiles where the WPF
/// assemblies cannot load.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private static void AddTalletixDesktopWindows(IServiceCollection services)
    {
        // TTS through the Windows speech APIs.
        services.AddSingleton<Talletix.Scripting.TtsService>();
        services.AddSingleton<Talletix.Scripting.ITtsService>(sp =>
            sp.GetRequiredService<Talletix.Scripting.TtsService>());

        services.AddSingleton<Services.DesktopSecretDialogMediator>();
        // Callers of the mediator interface reach the same desktop mediator instance that
        // exact-type callers get.
        services.AddSingleton<Services.ISecretDialogMediator>(sp =>
            sp.GetRequiredService<Services.DesktopSecretDialogMediator>());

        // ---- Desktop presentation / interaction services ---------------------------
        services.AddSingleton<Input.KeyboardManager>();
        services.AddSingleton<BrowserTabSyncService>();
        // The concrete WPF host owns WebView2/DirectX state and stays exact-type available for
        // WebView2-only actions. Core runtimes see the narrower presentation interface.
        services.AddSingleton<DesktopBrowserVisualHost>();
        // Forwarding to the concrete registration keeps WebView2-only callers and core runtimes
        // working on the same host object and its state.
        services.AddSingleton<IBrowserVisualHost>(sp => sp.GetRequiredService<DesktopBrowserVisualHost>());
        // Keep the concrete WPF layout service available for exact-type callers, while runtime/agent
        // code asks for a platform-neutral presentation host instead of depending on DockingManager.
        services.AddSingleton<DocumentLayoutService>();
        // Both keys return the same layout service, so layout changes made through either one are
        // seen by the other.
        services.AddSingleton<IDocumentLayoutService>(sp => sp.GetRequiredService<DocumentLayoutService>());
        services.AddSingleton<Talletix.Scripting.ScriptDocumentManager>();
        services.AddSingleton<WorkspaceSyncService>();

        // Panes are registered by concrete type so callers resolve the same instance.
        services.AddSingleton<Panels.ConsolePane>();
        services.AddSingleton<Panels.SecretsPane>();
        services.AddSingleton<Panels.WorkspacePane>();
        services.AddSingleton<Panels.LlmInsightPane>();
        services.AddSingleton<Panels.TaskManagerPane>();
        services.AddSingleton<Panels.HistoryPane>();
        services.AddSingleton<Panels.SearchPane>();
        services.AddSingleton<Panels.StorePane>();
        services.AddSingleton<Panels.QueuePane>();
        services.AddSingleton<Panels.WorkflowLedgerPane>();
        services.AddSingleton<Panels.QueueProcessorPane>();
        services.AddSingleton<Panels.WorkersPane>();
        services.AddSingleton<Panels.McpHistoryPane>();
        services.AddSingleton<Panels.ApprovalCenterPane>();
        services.AddSingleton<Panels.InterceptPane>();
        services.AddSingleton<Panels.HttpClientPane>();
        services.AddSingleton<Panels.TerminalPane>();
        services.AddSingleton<Panels.HelpPane>();
        services.AddSingleton<Panels.CommandPalette>();
        services.AddSingleton<Panels.TabSwitcher>();
        services.AddSingleton<ViewModels.PlaybackViewModel>();
    }
}
