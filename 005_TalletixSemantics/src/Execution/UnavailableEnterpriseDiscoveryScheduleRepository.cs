/*
 * Stands in for discovery schedule storage by rejecting nearly every operation with the
 * InvalidOperationException built by Unavailable. Only IsConfigured, which reports false, and
 * ListDueDiscoverySchedulesAsync, which returns an empty list, answer normally, so a scheduler
 * polling for due work idles instead of failing. The methods are not async, so each throw happens
 * at the call itself rather than in a returned faulted task. A caller that stores the Task before
 * awaiting it sees the exception at the call.
 */
using Talletix.Semantics.Audit;

namespace Talletix.Semantics.Execution;

/// <summary>Bounded repository used when schedule storage was never assigned.</summary>
public sealed class UnavailableEnterpriseDiscoveryScheduleRepository :
    IEnterpriseDiscoveryScheduleRepository
{
    public bool IsConfigured => false;

    /// <summary>
    /// Reads, including the existence checks, throw rather than returning false or empty, so a
    /// caller cannot mistake missing storage for an absent schedule.
    /// </summary>
    public Task<EnterpriseDiscoveryScheduleSourcePage> ListDiscoveryScheduleSourcesAsync(string tenant,
        string workspace, EnterpriseDiscoveryScheduleSourceCursor after, CancellationToken token = default) =>
        throw Unavailable();

    public Task<EnterpriseDiscoveryScheduleHistoryPage> ListDiscoveryScheduleHistoryAsync(string tenant,
        string workspace, string extractor, EnterpriseDiscoveryScheduleHistoryCursor after,
        CancellationToken token = default) => throw Unavailable();

    public Task<bool> HasDiscoveryScheduleRequestAsync(string tenant, string workspace, string requestId,
        CancellationToken token = default) => throw Unavailable();

    public Task<bool> HasOpenDiscoverySourceAsync(string tenant, string workspace, string extractor,
        CancellationToken token = default) => throw Unavailable();

    public Task<EnterpriseDiscoveryScheduleView> ReadDiscoveryScheduleAsync(string tenant, string workspace,
        string extractor, CancellationToken token = default) => throw Unavailable();

    /// <summary>
    /// Deciding, reviewing and retiring all throw before the prepared request or audit context is
    /// used.
    /// </summary>
    public Task<EnterpriseDiscoveryScheduleReceipt> DecideDiscoveryScheduleAsync(
        EnterpriseDiscoveryScheduleCommand command, EnterpriseCampaignCreateRequest preparedReview,
        OperationalAuditMutationContext audit, CancellationToken token = default) => throw Unavailable();

    public Task<EnterpriseDiscoveryScheduleDecisionReview> ReviewDiscoveryScheduleDecisionAsync(
        EnterpriseDiscoveryScheduleCommand command, OperationalAuditMutationContext audit,
        CancellationToken token = default) => throw Unavailable();

    public Task<EnterpriseDiscoveryScheduleDecisionReview> RetireDiscoveryScheduleDecisionAsync(
        EnterpriseDiscoveryScheduleRetirementCommand command, OperationalAuditMutationContext audit,
        CancellationToken token = default) => throw Unavailable();

    /// <summary>
    /// This is the only operation that returns normally. It gives an empty list for any take, so
    /// the due-schedule poll finds nothing to dispatch.
    /// </summary>
    public Task<IReadOnlyList<EnterpriseDiscoveryScheduleJob>> ListDueDiscoverySchedulesAsync(int take,
        CancellationToken token = default) =>
        Task.FromResult<IReadOnlyList<EnterpriseDiscoveryScheduleJob>>([]);

    public Task<EnterpriseDiscoveryScheduleDispatch> DispatchDiscoveryScheduleAsync(
        EnterpriseDiscoveryScheduleJob job, EnterpriseCampaignCreateRequest prepared,
        OperationalAuditMutationContext audit, CancellationToken token = default) => throw Unavailable();

    public Task DeferDiscoveryScheduleAsync(EnterpriseDiscoveryScheduleJob job,
        OperationalAuditMutationContext audit, CancellationToken token = default) => throw Unavailable();

    /// <summary>
    /// Creates a fresh exception on each call with one shared message, so every failing member
    /// reports the same cause.
    /// </summary>
    private static InvalidOperationException Unavailable() =>
        new("Discovery source scheduling storage is not configured.");
}
