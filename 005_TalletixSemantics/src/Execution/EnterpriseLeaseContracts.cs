using System.Text.Json;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>The authority a node presents for one active lease: tenant, node, lease id and lease token.</summary>
public sealed record EnterpriseLeaseAuthorizationRequest(string TenantId, string NodeId, string LeaseId, string LeaseToken)
{
    public IReadOnlyList<string> Validate()
    {
        List<string> errors = [];
        Check(TenantId, nameof(TenantId)); Check(NodeId, nameof(NodeId)); Check(LeaseId, nameof(LeaseId)); Check(LeaseToken, nameof(LeaseToken));
        return errors;
        void Check(string? value, string name)
        {
            try { WorkspaceRevisionText.RequireIdentity(value, 256); }
            catch (WorkspaceRevisionContractException) { errors.Add(name); }
        }
    }

    public EnterpriseLeaseAuthorizationRequest Normalize() => this with
    {
        TenantId = TenantId?.Trim()!, NodeId = NodeId?.Trim()!, LeaseId = LeaseId?.Trim()!, LeaseToken = LeaseToken?.Trim()!
    };

    /// <summary>The token is a secret and never appears in text.</summary>
    public override string ToString() => $"Lease {LeaseId} for node {NodeId} (token omitted)";
}

/// <summary>The outcome of a heartbeat, renewal or completion of one lease.</summary>
public sealed record EnterpriseLeaseMutationResult(
    string LeaseId,
    bool Accepted,
    bool IdempotentReplay,
    string State,
    DateTimeOffset? ExpiresAt,
    string? Reason);

/// <summary>A node asking for up to MaximumLeases units of work it has the capabilities for, each leased for LeaseSeconds.</summary>
public sealed record EnterpriseLeaseAcquireRequest(string TenantId, string NodeId, IReadOnlyList<string> Capabilities, int MaximumLeases, int LeaseSeconds);

/// <summary>Extends an active lease, proven by its id and token, by LeaseSeconds from now.</summary>
public sealed record EnterpriseLeaseHeartbeatRequest(string TenantId, string NodeId, string LeaseId, string LeaseToken, int LeaseSeconds);

/// <summary>
/// Ends a lease with its outcome. IdempotencyKey (also read as CompletionKey) makes a resent
/// completion a replay; ResultDigest names the delivered result and ItemCount counts its items.
/// </summary>
public sealed record EnterpriseLeaseCompletionRequest(
    string TenantId,
    string NodeId,
    string LeaseId,
    string LeaseToken,
    string IdempotencyKey,
    bool Succeeded,
    string ResultDigest,
    long ItemCount,
    string? Summary)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public string CompletionKey { get => IdempotencyKey; init => IdempotencyKey = value; }
}

/// <summary>How failed work is retried: attempts, exponential backoff bounds, multiplier and jitter.</summary>
public sealed record CampaignRetryPolicy(int MaxAttempts, int InitialBackoffSeconds, int MaximumBackoffSeconds, double Multiplier, int JitterPercent)
{
    /// <summary>1 to 100 attempts, backoff from 1 second up to a day and never shrinking, a multiplier of 1 to 10 and jitter of 0 to 100 percent.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid => MaxAttempts is >= 1 and <= 100 && InitialBackoffSeconds is >= 1 and <= 86_400 &&
        MaximumBackoffSeconds >= InitialBackoffSeconds && MaximumBackoffSeconds <= 86_400 &&
        double.IsFinite(Multiplier) && Multiplier is >= 1 and <= 10 && JitterPercent is >= 0 and <= 100;
}
