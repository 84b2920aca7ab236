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

/// <summary>One leased unit of campaign work as the control plane hands it to a node.</summary>
public sealed record EnterpriseLeaseGrant(
    string LeaseId,
    string LeaseToken,
    string CampaignId,
    string BatchId,
    string WorkUnitId,
    string WorkspaceId,
    string RevisionId,
    string ExtractorId,
    string ExecutionFamily,
    IReadOnlyList<string> RequiredCapabilities,
    string? OutputBinding,
    string? TargetDomain,
    JsonElement? Input,
    JsonElement? Document,
    EnterpriseDiscoveryWorkBinding? Discovery,
    EnterpriseCaptureWorkBinding? Capture,
    WorkspaceRevisionLeaseClosureIdentity? WorkspaceRevisionClosure,
    int AttemptNumber,
    DateTimeOffset AcquiredAt,
    DateTimeOffset ExpiresAt)
{
    public override string ToString() => $"Lease {LeaseId} for work unit {WorkUnitId} (token omitted)";
}

/// <summary>What an active-lease authorization proves: the lease's work and its exact closure.</summary>
public sealed record EnterpriseLeaseWorkAuthorization(
    WorkspaceRevisionKey Key,
    string LeaseId,
    string CampaignId,
    string BatchId,
    string WorkUnitId,
    string ExtractorId,
    string ExecutionFamily,
    IReadOnlyList<string> RequiredCapabilities,
    string? OutputBinding,
    JsonElement? Document,
    EnterpriseDiscoveryWorkBinding? Discovery,
    EnterpriseCaptureWorkBinding? Capture,
    WorkspaceRevisionLeaseClosureBinding? WorkspaceRevisionClosure,
    int AttemptNumber,
    DateTimeOffset ExpiresAt);

/// <summary>The answer to an authorization: accepted with the authorized work, or refused with a failure code.</summary>
public sealed record EnterpriseLeaseAuthorizationResult(bool Accepted, string? FailureCode, EnterpriseLeaseWorkAuthorization? Lease = null);

/// <summary>The outcome of a heartbeat, renewal or completion of one lease.</summary>
public sealed record EnterpriseLeaseMutationResult(
    string LeaseId,
    bool Accepted,
    string State,
    DateTimeOffset? ExpiresAt,
    bool IdempotentReplay = false,
    string? Reason = null);

/// <summary>A node asking for up to MaximumLeases units of work it has the capabilities for.</summary>
public sealed record EnterpriseLeaseAcquireRequest(string TenantId, string NodeId, IReadOnlyList<string> Capabilities, int MaximumLeases);

/// <summary>Extends an active lease.</summary>
public sealed record EnterpriseLeaseHeartbeatRequest(EnterpriseLeaseAuthorizationRequest Lease);

/// <summary>Ends a lease with its outcome; ItemCount counts the results delivered.</summary>
public sealed record EnterpriseLeaseCompletionRequest(EnterpriseLeaseAuthorizationRequest Lease, bool Succeeded, string? FailureCode, long ItemCount);

/// <summary>
/// What the node cache needs to fetch and verify one lease's revision: the lease's identity, its
/// revision key, the closure identity and the signed root bytes.
/// </summary>
public sealed record EnterpriseLeaseWorkspaceRevisionResolution(
    string LeaseId,
    string CampaignId,
    string BatchId,
    string WorkUnitId,
    string ExtractorId,
    string ExecutionFamily,
    WorkspaceRevisionKey Key,
    int AttemptNumber,
    WorkspaceRevisionLeaseClosureIdentity Closure,
    byte[] RootEnvelope)
{
    public void Validate()
    {
        foreach (string? value in new[] { LeaseId, CampaignId, BatchId, WorkUnitId, ExtractorId, ExecutionFamily })
            WorkspaceRevisionText.RequireIdentity(value, 256);
        if (Key is null || Key.Validate().Count != 0 || AttemptNumber < 1 || Closure is null || RootEnvelope is not { Length: > 0 })
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Identity, "The lease revision resolution is incomplete.");
        Closure.Validate();
        // The root bytes must be the root the closure names.
        if (WorkspaceRevisionCanonical.ComputeRootSha256(WorkspaceRevisionCanonical.ReadRootEnvelope(RootEnvelope).Root) != Closure.RevisionRootSha256)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Digest, "The root envelope is not the closure's root.");
    }
}

/// <summary>One unit of work inside a campaign request.</summary>
public sealed record EnterpriseCampaignWorkSpec(
    string WorkUnitId,
    string ExtractorId,
    string ExecutionFamily,
    int Priority,
    DateTimeOffset? NotBefore,
    IReadOnlyList<string> RequiredCapabilities,
    string? OutputBinding,
    string? TargetDomain,
    JsonElement? Input,
    WorkspaceRevisionLeaseClosureBinding? WorkspaceRevisionClosure,
    JsonElement? Document,
    byte[]? DocumentSchemaUtf8,
    EnterpriseDiscoveryWorkBinding? Discovery,
    JsonElement? DiscoverySchemas,
    EnterpriseCaptureWorkBinding? Capture);

/// <summary>Asks the control plane to create one campaign batch of work units under one revision.</summary>
public sealed record EnterpriseCampaignCreateRequest(
    WorkspaceRevisionKey Key,
    string CampaignId,
    string BatchId,
    string IdempotencyKey,
    string Kind,
    IReadOnlyList<EnterpriseCampaignWorkSpec> WorkUnits,
    IReadOnlyDictionary<string, string> Settings)
{
    public IReadOnlyList<string> Validate()
    {
        List<string> errors = [];
        if (Key is null || Key.Validate().Count != 0) errors.Add(nameof(Key));
        foreach (var (value, name) in new[] { (CampaignId, nameof(CampaignId)), (BatchId, nameof(BatchId)), (IdempotencyKey, nameof(IdempotencyKey)), (Kind, nameof(Kind)) })
            if (string.IsNullOrWhiteSpace(value) || value.Trim() != value || value.Length > 256) errors.Add(name);
        if (WorkUnits is not { Count: > 0 } || WorkUnits.Any(static unit => unit is null || string.IsNullOrWhiteSpace(unit.WorkUnitId)) ||
            WorkUnits.Select(static unit => unit.WorkUnitId).Distinct(StringComparer.Ordinal).Count() != WorkUnits.Count)
            errors.Add(nameof(WorkUnits));
        if (Settings is null) errors.Add(nameof(Settings));
        return errors;
    }

    /// <summary>Settings in ordinal key order and the revision key normalized, so equal requests serialize alike.</summary>
    public EnterpriseCampaignCreateRequest Normalize() => this with
    {
        Key = Key.Normalize(),
        Settings = new SortedDictionary<string, string>(Settings.ToDictionary(static pair => pair.Key, static pair => pair.Value), StringComparer.Ordinal)
    };
}

/// <summary>How failed work is retried: attempts, exponential backoff bounds, multiplier and jitter.</summary>
public sealed record CampaignRetryPolicy(int MaxAttempts, int InitialBackoffSeconds, int MaximumBackoffSeconds, double Multiplier, int JitterPercent);
