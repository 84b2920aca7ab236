/*
 * Stands in for enterprise discovery routing storage, answering every call at once with an empty,
 * null, disabled or "unavailable" result instead of throwing. IsConfigured reports false so
 * callers can tell storage is absent. Nothing is kept, so no call affects what a later call
 * returns.
 */
using Talletix.Semantics.Audit;
using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Execution;

/// <summary>Bounded repository used when enterprise storage was never assigned.</summary>
public sealed class UnavailableEnterpriseDiscoveryRoutingRepository : IEnterpriseDiscoveryRoutingRepository
{
    public bool IsConfigured => false;

    /// <summary>
    /// Echoes the tenant and workspace back with no items, and the cursor is ignored.
    /// </summary>
    public Task<EnterpriseDiscoveryRoutingPage> ListRoutingSourcesAsync(string tenant, string workspace,
        EnterpriseDiscoveryRoutingCursor after, CancellationToken token = default) =>
        Task.FromResult(new EnterpriseDiscoveryRoutingPage(1,
            tenant, workspace, [], null));

    /// <summary>
    /// Returns null for any input, so the policy reads as absent rather than failing.
    /// </summary>
    public Task<EnterpriseDiscoveryRoutingPolicy?> ReadRoutingRequestPolicyAsync(WorkspaceRevisionKey revision,
        string extractor, string requestId, CancellationToken token = default) => Task.FromResult<
        EnterpriseDiscoveryRoutingPolicy?>(null);

    public Task<EnterpriseDiscoveryRoutingSource?> ReadRoutingSourceAsync(WorkspaceRevisionKey revision,
        string extractor, CancellationToken token = default) =>
        Task.FromResult<EnterpriseDiscoveryRoutingSource?>(null);

    /// <summary>
    /// Builds a view from the given revision and extractor with the flag set to false, so callers
    /// get a disabled policy rather than null.
    /// </summary>
    public Task<EnterpriseDiscoveryRoutingPolicyView> ReadRoutingPolicyAsync(WorkspaceRevisionKey revision,
        string extractor, CancellationToken token = default) =>
        Task.FromResult(new EnterpriseDiscoveryRoutingPolicyView(1,
            revision, extractor, "0", false, null));

    /// <summary>
    /// Enabling and disabling return the same fixed result, with status "unavailable" and false.
    /// The expected version and confirmation are not checked.
    /// </summary>
    public Task<EnterpriseDiscoveryRoutingMutation> EnableRoutingPolicyAsync(
        EnterpriseDiscoveryRoutingPolicy policy, EnterpriseDiscoveryConsumerPolicy currentConsumer,
        string expectedVersion, string confirmation, string requestId,
        OperationalAuditMutationContext audit, CancellationToken token = default) =>
        Task.FromResult(new EnterpriseDiscoveryRoutingMutation("unavailable", "0", string.Empty, false));

    public Task<EnterpriseDiscoveryRoutingMutation> DisableRoutingPolicyAsync(WorkspaceRevisionKey revision,
        string extractor, string expectedVersion, string confirmation, string requestId,
        OperationalAuditMutationContext audit, CancellationToken token = default) =>
        Task.FromResult(new EnterpriseDiscoveryRoutingMutation("unavailable", "0", string.Empty, false));

    /// <summary>
    /// Returns an empty list for any take, so recurring job loops find no work.
    /// </summary>
    public Task<IReadOnlyList<EnterpriseDiscoveryRecurringJob>> ListRecurringDiscoveryJobsAsync(int take,
        CancellationToken token = default) => Task.FromResult<IReadOnlyList<EnterpriseDiscoveryRecurringJob>>([]);

    public Task<EnterpriseDiscoveryRoutingAdvance> AdvanceRecurringDiscoveryAsync(EnterpriseDiscoveryHandoffJob job,
        EnterpriseDiscoveryConsumerPolicy currentConsumer, OperationalAuditMutationContext audit,
        CancellationToken token = default) =>
        Task.FromResult(new EnterpriseDiscoveryRoutingAdvance("unavailable"));

    /// <summary>
    /// Completes without recording anything, unlike the schedule repository's deferral, which
    /// throws.
    /// </summary>
    public Task DeferRecurringDiscoveryAsync(EnterpriseDiscoveryHandoffJob job,
        OperationalAuditMutationContext audit, CancellationToken token = default) => Task.CompletedTask;
}
