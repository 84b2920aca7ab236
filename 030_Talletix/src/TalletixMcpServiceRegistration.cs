/*
 * Registers the MCP services as singletons and adds the MCP web-host module, so the approval queue
 * and the audit service are each a single shared instance exposed under several interfaces.
 */
using Talletix.HostedApi;
using Talletix.Mcp;
using Talletix.RemoteOps;
using Talletix.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix;

public static class TalletixMcpServiceRegistration
{
    public static IServiceCollection AddTalletixMcpServices(this IServiceCollection services, string appDataPath)
    {
        services.AddSingleton<McpApprovalQueueService>();
        // These factories resolve the concrete singleton instead of creating new ones, so tool
        // approvals and domain approvals go through the same queue object.
        services.AddSingleton<IMcpApprovalQueueService>(sp => sp.GetRequiredService<McpApprovalQueueService>());
        services.AddSingleton<IDomainApprovalService>(sp => sp.GetRequiredService<McpApprovalQueueService>());
        services.AddSingleton<McpAuditService>();
        services.AddSingleton<IRemoteOpsAuditService>(sp => sp.GetRequiredService<McpAuditService>());
        services.AddSingleton<IBrowserDomainAudit>(sp => sp.GetRequiredService<McpAuditService>());
        services.AddSingleton<McpToolApprovalService>();
        services.AddSingleton<IHostedApiWebHostModule, McpHostedApiWebHostModule>();
        return services;
    }
}
