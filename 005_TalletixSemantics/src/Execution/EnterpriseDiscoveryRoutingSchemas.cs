/*
 * Defines the result of reading a retained discovery worker failure, a repository used when no
 * database is configured, and small records carried by discovery routing. The read result
 * validates itself by status, and only "resolved-failed" may carry a receipt. The unconfigured
 * repository returns a null review, a faulted decision task, and an "unavailable" read result
 * keyed by the request's computed identity.
 */
using System.Text.Json.Serialization;
using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>
/// Identity-free status of a revision-bound discovery completion whose retained
/// worker failure was resolved and keyed continuity remains unavailable
/// (.NET 10 / C# 14 contract).
/// </summary>
public sealed record EnterpriseDiscoveryRetainedFailureReadResult(
    string RequestSha256,
    string Status,
    EnterpriseDiscoveryRetainedFailureReceipt? Receipt = null)
{
    /// <summary>
    /// The request hash is checked before the status, so a bad hash fails even when the result is
    /// resolved.
    /// </summary>
    public void Validate()
    {
        WorkspaceRevisionHash.RequireSha256(RequestSha256);
        // A resolved failure must carry a receipt, and that receipt's own Validate runs; nothing
        // else is checked after it.
        if (Status == "resolved-failed")
        {
            if (Receipt is null) throw new ArgumentException("Missing retained failure receipt.");
            Receipt.Validate();
            return;
        }
        // Any other status must be one of four known values and must have no receipt, so "pending"
        // with a receipt throws.
        if (Receipt is not null ||
            Status is not ("pending" or "lease-denied" or "conflict" or "unavailable"))
            throw new ArgumentException("Invalid retained failure read result.");
    }
    /// <summary>
    /// Keeps the request hash and receipt out of the text form.
    /// </summary>
    public override string ToString() =>
        "Retained discovery failure read result (identities omitted)";
}

/// <summary>No database configuration; retained failure recovery remains unavailable.</summary>
public sealed class UnavailableEnterpriseDiscoveryRetainedFailureRepository
    : IEnterpriseDiscoveryRetainedFailureRepository
{
    public bool IsConfigured => false;
    public Task<EnterpriseDiscoveryRetainedFailureReview?> ReviewDiscoveryRetainedFailureAsync(
        EnterpriseDiscoveryRouteScope scope,
        EnterpriseDiscoveryRetainedFailureSelection selection,
        OperationalAuditMutationContext audit,
        CancellationToken token = default) => Task.FromResult<EnterpriseDiscoveryRetainedFailureReview?>(null);

    /// <summary>
    /// Returns a faulted task rather than throwing, so the error surfaces only when the caller
    /// awaits it.
    /// </summary>
    public Task<EnterpriseDiscoveryRetainedFailureReceipt> DecideDiscoveryRetainedFailureAsync(
        EnterpriseDiscoveryRouteScope scope,
        EnterpriseDiscoveryRetainedFailureCommand command,
        OperationalAuditMutationContext audit,
        CancellationToken token = default) => Task.FromException<EnterpriseDiscoveryRetainedFailureReceipt>(
        new InvalidOperationException("Retained discovery failure recovery is unavailable."));

    /// <summary>
    /// The result has no receipt, so it passes Validate whenever ComputeIdentity yields a valid
    /// SHA-256 string.
    /// </summary>
    public Task<EnterpriseDiscoveryRetainedFailureReadResult> ReadDiscoveryRetainedFailureAsync(
        long nodeGeneration,
        EnterpriseDiscoveryCompletionRequest request,
        OperationalAuditMutationContext audit,
        CancellationToken token = default) => Task.FromResult(
            new EnterpriseDiscoveryRetainedFailureReadResult(
                request.ComputeIdentity(), "unavailable"));
}

/// <summary>
/// Each JSON name is set explicitly and does not depend on the serializer's naming options.
/// </summary>
public sealed record EnterpriseDiscoveryRoutingMutation(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("policySha256")] string PolicySha256,
    [property: JsonPropertyName("enabled")] bool Enabled);

public sealed record EnterpriseDiscoveryRecurringJob(
    EnterpriseDiscoveryHandoffJob Job,
    string ConsumerId);

public sealed record EnterpriseDiscoveryRoutingAdvance(
    [property: JsonPropertyName("status")] string Status);
