/*
 * Registers the audit log, the approval service and the domain policy as singletons, with the
 * SQLite audit file named mcp-audit.sqlite under appDataPath. Each concrete service is registered
 * once, and its interfaces resolve through factories to that same instance. As a result, the
 * domain policy's session approvals and events are shared by remote-ops, browser and runtime
 * callers.
 */
using Talletix.Data;
using Talletix.RemoteOps;
using Talletix.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix;

public static class TalletixOperationalServiceRegistration
{
    public static IServiceCollection AddTalletixOperationalServices(this IServiceCollection services, string appDataPath)
    {
        var auditDatabasePath = Path.Combine(appDataPath, "mcp-audit.sqlite");
        services.AddSingleton(new AuditSqliteDatabase(auditDatabasePath));
        services.AddSingleton<McpAuditRepository>();
        services.AddSingleton<IMcpAuditRepository>(sp => sp.GetRequiredService<McpAuditRepository>());

        services.AddSingleton<OperationalAuditService>();
        services.AddSingleton<IRemoteOpsAuditService>(sp => sp.GetRequiredService<OperationalAuditService>());
        services.AddSingleton<IBrowserDomainAudit>(sp => sp.GetRequiredService<OperationalAuditService>());
        // Because approval always blocks, DomainWhitelistService refuses any host that is not
        // already in one of its allow sets.
        services.AddSingleton<IDomainApprovalService, BlockingDomainApprovalService>();

        services.AddSingleton<DomainWhitelistService>();
        services.AddSingleton<IRemoteOpsDomainPolicy>(sp => sp.GetRequiredService<DomainWhitelistService>());
        services.AddSingleton<IBrowserDomainPolicy>(sp => sp.GetRequiredService<DomainWhitelistService>());
        services.AddSingleton<IDomainWhitelistRuntimeService>(sp => sp.GetRequiredService<DomainWhitelistService>());

        services.AddSingleton<AuditChecklistState>();
        services.AddSingleton<IChecklistMcpAuditState>(sp => sp.GetRequiredService<AuditChecklistState>());

        return services;
    }
}
