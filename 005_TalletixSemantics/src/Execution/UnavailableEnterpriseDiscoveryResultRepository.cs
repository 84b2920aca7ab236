/*
 * Result repository that stores nothing: it reports itself unconfigured, answers every submission
 * with status "unavailable", and never finds a batch.
 */
using Talletix.Semantics.Audit;
using Talletix.Semantics.Catalog;

using System.Text.Json;

namespace Talletix.Semantics.Execution;

public sealed class UnavailableEnterpriseDiscoveryResultRepository : IEnterpriseDiscoveryResultRepository
{
    public bool IsConfigured => false;

    /// <summary>
    /// "unavailable" is neither an accepted status nor a listed rejection, so Accepted is false and
    /// Matches returns false for any submission.
    /// </summary>
    public Task<EnterpriseDiscoveryResultAcceptance> AcceptDiscoveryResultAsync(
        EnterpriseDiscoveryResultSubmission request,
        EnterpriseDiscoveryResultSchemas schemas,
        OperationalAuditMutationContext? audit,
        CancellationToken token = default)
        => Task.FromResult(new EnterpriseDiscoveryResultAcceptance("unavailable"));

    /// <summary>
    /// Returns null whatever the revision, campaign, unit, attempt or sequence, so callers always
    /// see an absent batch.
    /// </summary>
    public Task<EnterpriseDiscoveryResultBatch?> ReadDiscoveryResultBatchAsync(
        WorkspaceRevisionKey revision,
        string campaignId,
        string workUnitId,
        int attemptNumber,
        long sequence,
        CancellationToken token = default)
        => Task.FromResult<EnterpriseDiscoveryResultBatch?>(null);
}
