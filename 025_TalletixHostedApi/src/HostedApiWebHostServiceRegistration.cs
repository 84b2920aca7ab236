/*
 * Makes service instances that already live in an application-level provider available inside the
 * web host's own container, so both sides work on the same objects and no second copy is built.
 * Most services are resolved from the app provider right away and added as ready-made singleton
 * instances. The telemetry service is fetched only when the web container first needs it. The
 * workflow operations service is exposed only as a delegate that looks it up again on each call.
 * After that, the RemoteOps handler, registry, schema and dispatcher types are added for the web
 * container to construct itself, using the forwarded instances as constructor dependencies.
 */
using Talletix.Actions;
using Talletix.Data;
using Talletix.RemoteOps;
using Talletix.Scripting;
using Talletix.Services;
using Talletix.Services.RemoteView;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix.HostedApi;

/// <summary>
/// Web service container для headless API host. App singleton-и показываются в Kestrel
/// без создания второго экземпляра.
/// </summary>
internal static class HostedApiWebHostServiceRegistration
{
    /// <summary>
    /// appServices must already be built and able to resolve every listed type. GetRequiredService
    /// throws InvalidOperationException for any missing one, so a gap fails here at registration
    /// time rather than on a later request. Because resolution is eager, the forwarded singletons
    /// are created in the app provider during this call.
    /// </summary>
    public static IServiceCollection AddHostedApiForwardedServices(this IServiceCollection services, IServiceProvider appServices, TalletixLaunchOptions launchOptions)
    {
        // Registering an existing instance means the web container hands out this exact object and
        // does not dispose it when it is torn down, so its lifetime stays with appServices.
        services.AddSingleton(appServices.GetRequiredService<IMcpWorkspaceServices>());
        services.AddSingleton(appServices.GetRequiredService<IFileSystem>());
        services.AddSingleton(appServices.GetRequiredService<IConsoleLogger>());
        services.AddSingleton(appServices.GetRequiredService<IScriptContextFactory>());
        services.AddSingleton(appServices.GetRequiredService<IScriptContextFactory>());
        services.AddSingleton(appServices.GetRequiredService<ScriptTaskManager>());
        services.AddSingleton(appServices.GetRequiredService<IBrowserTabManager>());
        services.AddSingleton(appServices.GetRequiredService<IBrowserHost>());
        services.AddSingleton(appServices.GetRequiredService<IViewportRuntimeService>());
        services.AddSingleton(appServices.GetRequiredService<IBrowserAutomationService>());
        services.AddSingleton(appServices.GetRequiredService<IQueueWorkerService>());
        services.AddSingleton(appServices.GetRequiredService<ILlmProviderHolder>());
        services.AddSingleton(appServices.GetRequiredService<INetworkCaptureService>());
        services.AddSingleton(appServices.GetRequiredService<NavigationHistoryRepository>());
        services.AddSingleton(appServices.GetRequiredService<NetworkTrafficRepository>());
        services.AddSingleton(appServices.GetRequiredService<ITtsService>());
        services.AddSingleton(appServices.GetRequiredService<IDocumentLayoutService>());
        services.AddSingleton(appServices.GetRequiredService<IScriptEventDispatcher>());
        services.AddSingleton(appServices.GetRequiredService<ActionSequenceStorage>());
        services.AddSingleton(appServices.GetRequiredService<ISecretsService>());
        services.AddSingleton(appServices.GetRequiredService<ISecretDialogMediator>());
        services.AddSingleton(appServices.GetRequiredService<IMcpAuditRepository>());
        services.AddSingleton(appServices.GetRequiredService<IRemoteOpsAuditService>());
        services.AddSingleton(appServices.GetRequiredService<IRemoteOpsPolicyService>());
        services.AddSingleton(appServices.GetRequiredService<IRemoteOpsDomainPolicy>());
        services.AddSingleton(appServices.GetRequiredService<IRobotsComplianceService>());
        services.AddSingleton(appServices.GetRequiredService<IWorkspaceToolRegistry>());
        services.AddSingleton(appServices.GetRequiredService<IRemoteOpsToolTrustService>());
        services.AddSingleton(appServices.GetRequiredService<IWorkspaceRuntimeReloadService>());
        services.AddSingleton(appServices.GetRequiredService<IExtractorDescriptorService>());
        services.AddSingleton(appServices.GetRequiredService<ISourceMonitorDescriptorService>());
        services.AddSingleton(appServices.GetRequiredService<IExtractorContractService>());
        services.AddSingleton(appServices.GetRequiredService<IExtractorCertificationHealthService>());
        services.AddSingleton(appServices.GetRequiredService<IMonitoringTargetService>());
        services.AddSingleton(appServices.GetRequiredService<IMonitoringCampaignService>());
        services.AddSingleton(appServices.GetRequiredService<IMonitoringHistoryService>());
        services.AddSingleton(appServices.GetRequiredService<IExtractorCertificationService>());
        services.AddSingleton(appServices.GetRequiredService<IDestinationContractService>());
        services.AddSingleton(appServices.GetRequiredService<IPipelineValidationGateService>());
        services.AddSingleton(appServices.GetRequiredService<IPipelineMapperService>());
        services.AddSingleton(appServices.GetRequiredService<IPipelinePreflightService>());
        services.AddSingleton(appServices.GetRequiredService<IPipelineExecutionPlanService>());
        services.AddSingleton(appServices.GetRequiredService<IPipelineAuthoringService>());
        services.AddSingleton(appServices.GetRequiredService<IExtractorPipelineExecutionService>());
        services.AddSingleton(appServices.GetRequiredService<IAppSettingsRepository>());

        services.AddSingleton(appServices.GetRequiredService<IOperationalDashboardSnapshotService>());

        // Unlike the lines around it, this one passes a factory, so appServices is not asked for
        // the telemetry service until something in the web container first requests it. The web
        // container then caches that result as its singleton.
        services.AddSingleton<IOperationalTelemetryService>(_ => appServices.GetRequiredService<IOperationalTelemetryService>());

        services.AddSingleton(appServices.GetRequiredService<IOperationalTelemetryEventBuffer>());
        services.AddSingleton(appServices.GetRequiredService<IOperationalTelemetryEventRecorder>());
        services.AddSingleton(appServices.GetRequiredService<IOperationalEventBus>());

        // Only a Func<IWorkflowOperationsService> is registered here, not the service itself, so
        // consumers in the web container must take the delegate. Each invocation calls appServices
        // again, which means nothing is resolved at registration and every call returns whatever
        // the app provider supplies at that moment.
        services.AddSingleton(_ => new Func<IWorkflowOperationsService>(() => appServices.GetRequiredService<IWorkflowOperationsService>()));

        services.AddSingleton(appServices.GetRequiredService<IWorkflowRecoveryActionService>());

        services.AddSingleton(appServices.GetRequiredService<IQueueLedgerConsistencyService>());

        services.AddSingleton(appServices.GetRequiredService<IAutomationControlService>());
        services.AddSingleton(appServices.GetRequiredService<IRemoteViewService>());

        services.AddSingleton(appServices.GetRequiredService<ITalletixHostInfoProvider>());
        services.AddSingleton(appServices.GetRequiredService<ScriptLanguageEngineRegistry>());
        services.AddSingleton(appServices.GetRequiredService<IScriptIntegrationCapabilityProvider>());
        // The launch options object passed in by the caller is registered as-is under its concrete
        // type TalletixLaunchOptions.
        services.AddSingleton(launchOptions);

        // These are type registrations rather than instances. The web container builds each one
        // once, on first resolution, and fills its constructor from the registrations in this
        // collection, which includes the forwarded app instances above. These handlers are
        // therefore owned by the web container.
        services.AddSingleton<RemoteOpsWorkerQueueHandler>();
        services.AddSingleton<RemoteOpsLedgerHandler>();
        services.AddSingleton<RemoteOpsStorageSearchHandler>();
        services.AddSingleton<RemoteOpsWorkspaceFileHandler>();
        services.AddSingleton<RemoteOpsWorkspaceRuntimeHandler>();
        services.AddSingleton<RemoteOpsExtractorHandler>();
        services.AddSingleton<RemoteOpsExtractorContractHandler>();
        services.AddSingleton<RemoteOpsExtractorHealthHandler>();
        services.AddSingleton<RemoteOpsExtractorStatsHandler>();
        services.AddSingleton<RemoteOpsExtractorCertificationHandler>();
        services.AddSingleton<RemoteOpsMonitoringHandler>();
        services.AddSingleton<RemoteOpsDestinationContractHandler>();
        services.AddSingleton<RemoteOpsPipelineHandler>();
        services.AddSingleton<RemoteOpsMapperHandler>();
        services.AddSingleton<RemoteOpsValidationGateHandler>();
        services.AddSingleton<RemoteOpsBrowserSurfaceHandler>();
        services.AddSingleton<RemoteOpsToolTaskHandler>();
        services.AddSingleton<RemoteOpsCapturedResultHandler>();
        services.AddSingleton<RemoteOpsOperationalStateHandler>();
        services.AddSingleton<RemoteOpsWorkflowRecoveryHandler>();
        services.AddSingleton<RemoteOpsTelemetryHandler>();
        services.AddSingleton<RemoteOpsAuditHandler>();
        services.AddSingleton<RemoteOpsSystemHandler>();
        // Registration order here does not control construction order. Each type is built when it
        // is first resolved, whether directly or as a dependency of another type.
        services.AddSingleton<RemoteOpsMethodRegistry>();
        services.AddSingleton<RemoteOpsSchemaHandler>();
        services.AddSingleton<RemoteOpsRpcDispatcher>();

        // This adds IHttpContextAccessor, so the singletons registered above can read the current
        // request's HttpContext without having it passed in.
        services.AddHttpContextAccessor();
        // The same collection is returned, so further registrations can be chained onto this call.
        return services;
    }
}
