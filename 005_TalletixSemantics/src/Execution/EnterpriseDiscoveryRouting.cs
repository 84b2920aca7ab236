namespace Talletix.Semantics.Execution;


/// <summary>Projects one immutable revision and one declared extractor to their workspace-facing Discovery identity.</summary>
public sealed record EnterpriseDiscoveryRoutingSummary(
    string RevisionId, string ExtractorId, bool Published, string Version, bool Enabled);

/// <summary>One page of Discovery's workspace-facing registry.</summary>
/// <param name="SchemaVersion">Registry projection compatibility version.</param>
/// <param name="TenantId">Authenticated tenant isolation domain.</param>
/// <param name="WorkspaceId">Authenticated workspace isolation domain.</param>
/// <param name="Sources">Candidates for this page.</param>
/// <param name="NextCursor">Opaque cursor for the next page, if any.</param>
public sealed record EnterpriseDiscoveryRoutingPage(
    int SchemaVersion, string TenantId, string WorkspaceId,
    IReadOnlyList<EnterpriseDiscoveryRoutingSummary> Sources,
    EnterpriseDiscoveryRoutingCursor? NextCursor);

/// <summary>One store-selected registration candidate.</summary>
public sealed record EnterpriseDiscoveryRoutingSourceSummary(
    string ExecutionFamily, string RevisionRootSha256, string StagePlanSha256,
    string StageArtifactSha256, long StageArtifactLength, string PipelineSha256, string DestinationId,
    EnterpriseDiscoveryDocumentRoute Document, IReadOnlyList<string> DocumentDomains);

/// <summary>Retrieval-safe, immutable context for one workspace behavior policy version.</summary>
/// <param name="SchemaVersion">Projection compatibility version.</param>
/// <param name="Approval">Server-owned retrieval policy label visible to the actor.</param>
/// <param name="Source">Immutable registration candidate.</param>
/// <param name="PolicyStatus">Server label for the effective behavior policy status.</param>
/// <param name="DisableConfirmation">Exact operator phrase for a disabled policy, otherwise empty.</param>
public sealed record EnterpriseDiscoveryRoutingContext(
    int SchemaVersion,
    EnterpriseDiscoveryRoutingPolicyView Approval,
    EnterpriseDiscoveryRoutingSourceSummary Source,
    string PolicyStatus,
    string DisableConfirmation);
