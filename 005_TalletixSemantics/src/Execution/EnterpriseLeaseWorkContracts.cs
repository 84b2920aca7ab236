using System.Text.Json;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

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
    EnterpriseDataProductOutputBinding? OutputBinding,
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
    EnterpriseDataProductOutputBinding? OutputBinding,
    JsonElement? Document,
    EnterpriseDiscoveryWorkBinding? Discovery,
    EnterpriseCaptureWorkBinding? Capture,
    WorkspaceRevisionLeaseClosureBinding? WorkspaceRevisionClosure,
    int AttemptNumber,
    DateTimeOffset ExpiresAt);

/// <summary>The answer to an authorization: accepted with the authorized work, or refused with a failure code.</summary>
public sealed record EnterpriseLeaseAuthorizationResult(bool Accepted, string? FailureCode, EnterpriseLeaseWorkAuthorization? Lease = null);

/// <summary>One unit of work inside a campaign request.</summary>
public sealed record EnterpriseCampaignWorkSpec(
    string WorkUnitId,
    string ExtractorId,
    string ExecutionFamily,
    int Priority,
    DateTimeOffset? NotBefore,
    IReadOnlyList<string> RequiredCapabilities,
    EnterpriseDataProductOutputBinding? OutputBinding,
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
