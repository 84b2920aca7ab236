/*
 * Registers the node host's services as singletons on top of the shared runtime, hosted API and
 * operational services. It adds node-specific settings, browser surface, status, setup and
 * lifecycle services. The WPF windows are added only on Windows, and some interfaces are mapped to
 * the same concrete singleton instances.
 */
using System.Runtime.CompilerServices;
using Talletix.HostedApi;
using Talletix.Scripting;
using Talletix.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix.Node;

public static class NodeServiceRegistration
{
    public static IServiceCollection AddTalletixNodePrototypeServices(
        this IServiceCollection services,
        string appDataPath,
        TalletixLaunchOptions launchOptions)
    {
        services.AddTalletixRuntimeServices(appDataPath, launchOptions, TalletixHostMode.Node);
        // This is added after the runtime services; when a type is registered more than once, a
        // single resolve returns the last registration.
        services.AddSingleton<IScriptIntegrationAvailabilityPolicy, NodeLeanScriptIntegrationAvailabilityPolicy>();
        services.AddTalletixHostedApiServices();
        services.AddTalletixOperationalServices(appDataPath);
        services.AddSingleton(BrowserSurfaceFeatureOptions.Node);
        services.AddSingleton(new NodeRuntimePaths(appDataPath));
        services.AddSingleton<INodeRuntimeSettingsStore, JsonNodeRuntimeSettingsStore>();
        services.AddSingleton<INodeStartupRegistration, RegistryNodeStartupRegistration>();
        services.AddSingleton<NodeSettingsService>();
        services.AddSingleton<NodeBrowserSurfaceState>();
        // Built by a factory that pulls the event bus and settings store from the container.
        services.AddSingleton(sp => new NodeActivityLogService(
            sp.GetRequiredService<IOperationalEventBus>(),
            sp.GetRequiredService<INodeRuntimeSettingsStore>()));
        services.AddSingleton<NodeStatusService>();
        services.AddSingleton<NodeSetupStatusService>();
        services.AddSingleton<NodeSetupBundleService>();
        services.AddSingleton<INodeDialogService, NodeDialogService>();
        services.AddSingleton<NodeRuntimeLifecycleService>();
        services.AddSingleton<NodeTrayService>();
        services.AddSingleton<NodeBrowserVisualHost>();
        // Forwards to the NodeBrowserVisualHost singleton, so both types resolve to one shared
        // instance instead of two.
        services.AddSingleton<IBrowserVisualHost>(sp => sp.GetRequiredService<NodeBrowserVisualHost>());
        services.AddSingleton<IPaneManager, UnavailablePaneManager>();
        // The windows need WPF, which only Windows has; elsewhere the runtime is registered alone.
        if (OperatingSystem.IsWindows())
        {
            AddNodeWindows(services);
        }

        return services;
    }

    /// <summary>
    /// Kept out of the method above and never inlined, so that method compiles where the WPF
    /// assemblies cannot load.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddNodeWindows(IServiceCollection services)
    {
        services.AddSingleton<NodeWindow>();
        // Uses the same forwarding: the main window is also the browser surface controller, one
        // instance for both.
        services.AddSingleton<INodeBrowserSurfaceController>(sp => sp.GetRequiredService<NodeWindow>());
        services.AddSingleton<NodeStatusWindow>();
        services.AddSingleton<NodeActivityLogWindow>();
        services.AddSingleton<NodeControlWindow>();
    }
}
