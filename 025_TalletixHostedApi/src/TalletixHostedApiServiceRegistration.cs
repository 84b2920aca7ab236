using Talletix.RemoteOps;
using Talletix.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix.HostedApi;

public static class TalletixHostedApiServiceRegistration
{
    /// <summary>
    /// Registers the hosted API server over the no-op runtime service that the runtime
    /// registration adds, plus the Remote Ops policy and the telemetry recorder the web host uses.
    /// Call after AddTalletixRuntimeServices: the last registration of a type wins.
    /// </summary>
    public static IServiceCollection AddTalletixHostedApiServices(this IServiceCollection services)
    {
        services.AddSingleton<HostedApiServerService>();
        services.AddSingleton<IHostedApiRuntimeService>(sp => sp.GetRequiredService<HostedApiServerService>());
        services.AddSingleton<RemoteOpsPolicyService>();
        services.AddSingleton<IRemoteOpsPolicyService>(sp => sp.GetRequiredService<RemoteOpsPolicyService>());
        services.AddSingleton<OperationalTelemetryEventRecorder>();
        services.AddSingleton<IOperationalTelemetryEventRecorder>(sp => sp.GetRequiredService<OperationalTelemetryEventRecorder>());
        return services;
    }
}
