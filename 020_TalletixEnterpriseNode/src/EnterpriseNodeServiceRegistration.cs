/*
 * Builds the dependency-injection registrations for the dedicated enterprise node host. The host
 * entry point first validates and narrows the generic node launch options. It then registers the
 * node prototype services with those options, followed by the enterprise lease, telemetry and
 * discovery services, the runtime lifecycle service and, on Windows only, the status window. Every
 * enterprise type is registered as a singleton, and each interface registered here is mapped to
 * the same instance as its concrete type. The enterprise and extractor-runtime methods are public
 * and can be called without the host wrapper.
 */
using Talletix.Node;
using Talletix.Services;
using Talletix.Semantics.Telemetry;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix.Enterprise.Node;

/// <summary>Registers the dedicated enterprise-node host without reopening the broad node automation surface.</summary>
public static class EnterpriseNodeServiceRegistration
{
    public static IServiceCollection AddTalletixEnterpriseNodeHostServices(
        this IServiceCollection services,
        string appDataPath,
        EnterpriseNodeLaunchOptions enterpriseLaunchOptions,
        TalletixLaunchOptions? nodeLaunchOptions = null)
    {
        // A null nodeLaunchOptions falls back to TalletixLaunchOptions.Disabled. The options still
        // pass through the production check below, so automation or Remote Ops fail fast here
        // before any service is registered.
        var effectiveNodeOptions = CreateProductionNodeOptions(appDataPath, nodeLaunchOptions ?? TalletixLaunchOptions.Disabled);
        // Runs only after CreateProductionNodeOptions has returned, so the prototype services
        // never see the caller's automation or Remote Ops settings.
        services.AddTalletixNodePrototypeServices(appDataPath, effectiveNodeOptions);
        services.AddTalletixEnterpriseNodeServices(enterpriseLaunchOptions);
        // A singleton, so one instance holds the started and stopped flags for the whole host.
        services.AddSingleton<EnterpriseNodeRuntimeLifecycleService>();
        // The status window needs WPF, which only Windows has; elsewhere the host runs without it.
        if (OperatingSystem.IsWindows()) AddStatusWindow(services);
        return services;
    }

    /// <summary>Never inlined, so the method above compiles where the WPF assemblies cannot load.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AddStatusWindow(IServiceCollection services) => services.AddSingleton<EnterpriseNodeStatusWindow>();

    /// <summary>
    /// Rejects options that enable automation or effective Remote Ops. It then copies only the
    /// WebView2 directory, node name, node role and start-minimized flag into a new instance. Every
    /// other setting keeps its default, and both Remote Ops switches are set to false explicitly. A
    /// blank or whitespace WebView2 directory becomes appDataPath combined with "WebView2".
    /// </summary>
    internal static TalletixLaunchOptions CreateProductionNodeOptions(string appDataPath, TalletixLaunchOptions options)
    {
        // Throwing here, instead of clearing the flags, makes a launch that asks for these
        // surfaces fail rather than run with them switched off.
        if (options.AutomationEnabled || options.EffectiveRemoteOpsEnabled)
        {
            throw new InvalidOperationException(
                "The dedicated Enterprise Node production host does not expose generic automation, Remote Ops, Remote View, browser control, or MCP surfaces.");
        }

        return new TalletixLaunchOptions
        {
            WebViewUserDataDirectory = string.IsNullOrWhiteSpace(options.WebViewUserDataDirectory)
                ? System.IO.Path.Combine(appDataPath, "WebView2")
                : options.WebViewUserDataDirectory,
            NodeName = options.NodeName,
            NodeRole = options.NodeRole,
            StartMinimized = options.StartMinimized,
            RemoteOpsEnabled = false,
            RemoteOpsEnabledOverride = false
        };
    }

    public static IServiceCollection AddTalletixEnterpriseNodeServices(
        this IServiceCollection services,
        EnterpriseNodeLaunchOptions launchOptions)
    {
        // This same launch options object serves every consumer and is also captured by the
        // discovery factory below.
        services.AddSingleton(launchOptions);
        services.AddSingleton<NodeEnterpriseCredentialProvider>();
        services.AddSingleton<INodeEnterpriseHttpClientFactory, NodeEnterpriseHttpClientFactory>();
        services.AddSingleton<NodeEnterpriseWorkspaceRevisionCacheService>();
        services.AddSingleton<NodeEnterpriseExactClosureMaterializationService>();
        services.AddSingleton<NodeEnterpriseLeaseExecutionPreflightService>();
        services.AddSingleton<NodeEnterpriseLeaseWorkspaceService>();
        services.AddSingleton<NodeEnterprisePendingCompletionStore>();
        services.AddSingleton<NodeEnterprisePendingCompletionCoordinator>();
        services.AddSingleton<NodeEnterpriseLeaseExecutionControl>();
        services.AddSingleton<NodeEnterpriseLeaseClaimCoordinator>();
        services.AddSingleton<NodeEnterpriseLeaseSupervisor>();
        services.AddSingleton<NodeEnterpriseLeaseRenewalService>();
        services.AddSingleton<NodeEnterpriseLeaseCompletionClient>();
        services.AddSingleton<NodeEnterpriseExecutionAuditService>();
        services.AddTalletixIsolatedExtractorRuntimes();
        services.AddSingleton<NodeEnterpriseCertificationExecutor>();
        services.AddSingleton<NodeEnterpriseLeaseWorker>();
        services.AddSingleton<NodeEnterpriseHeartbeatService>();
        // The default timing values are registered as instances, so the runner and telemetry
        // service receive them from the container.
        services.AddSingleton(NodeEnterpriseLeaseRunnerTiming.Default);
        services.AddSingleton<NodeEnterpriseLeaseRunnerService>();
        services.AddSingleton(NodeEnterpriseExecutionTelemetryTiming.Default);
        services.AddSingleton<NodeEnterpriseExecutionTelemetryOutboxStore>();
        // Forwards the interface to the concrete outbox store singleton, so both resolve to one
        // instance.
        services.AddSingleton<INodeExecutionPostureOutbox>(sp =>
            sp.GetRequiredService<NodeEnterpriseExecutionTelemetryOutboxStore>());
        services.AddSingleton<NodeEnterpriseExecutionTelemetryService>();
        // Registered through a factory that checks the discovery flag. When discovery is enabled,
        // ActivatorUtilities builds the runner from container services. Otherwise a placeholder
        // runner is built with a factory delegate that throws "Discovery is not configured." and a
        // no-op callback. Either way, the lifecycle service and status window always get an
        // instance.
        services.AddSingleton(sp => launchOptions.EnterpriseBrowserDiscoveryEnabled
            ? ActivatorUtilities.CreateInstance<NodeEnterpriseDiscoveryRunnerService>(sp)
            : new NodeEnterpriseDiscoveryRunnerService(
                launchOptions,
                static () => throw new InvalidOperationException("Discovery is not configured."),
                static _ => { }));
        services.AddSingleton<EnterpriseNodeOperationalMetrics>();
        return services;
    }

    public static IServiceCollection AddTalletixIsolatedExtractorRuntimes(
        this IServiceCollection services)
    {
        // Each interface below resolves through its concrete singleton, so interface and concrete
        // consumers share one factory instance.
        services.AddSingleton<NodeEnterpriseLeaseExecutionSessionFactory>();
        services.AddSingleton<INodeEnterpriseLeaseExecutionSessionFactory>(sp =>
            sp.GetRequiredService<NodeEnterpriseLeaseExecutionSessionFactory>());
        services.AddSingleton<NodeEnterpriseApiLeaseRuntimeFactory>();
        services.AddSingleton<INodeEnterpriseApiLeaseRuntimeFactory>(sp =>
            sp.GetRequiredService<NodeEnterpriseApiLeaseRuntimeFactory>());
        return services;
    }
}
