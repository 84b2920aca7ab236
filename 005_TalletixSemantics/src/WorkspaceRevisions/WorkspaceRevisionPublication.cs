using Talletix.Semantics.Artifacts;
using Talletix.Semantics.Audit;
using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// GetAsync yields either the committed record or the capability failure, so callers handle both
/// outcomes.
/// </summary>
public interface IWorkspaceDiscoveryStageRevisionCatalog
{
    /// <summary>Returns the committed stage fact and its referenced root artifact, or the configured capability failure.</summary>
    ValueTask<WorkspaceDiscoveryRevisionStageRecord> GetAsync(
        WorkspaceRevisionKey revision,
        string extractorId,
        CancellationToken token = default);
}

/// <summary>Durable publication and lifecycle metadata. Content remains exclusively in the artifact service.</summary>
public interface IWorkspaceRevisionPublicationCatalog
{
    /// <summary>
    /// Expected order per publication: StageAsync, PlanArtifactAsync before each artifact write,
    /// MarkArtifactVerifiedAsync after its round-trip proof, then FinalizeAsync; commit requires
    /// that proof.
    /// </summary>
    bool IsConfigured { get; }
    /// <summary>
    /// Read this when IsConfigured is false.
    /// </summary>
    string UnavailableReason { get; }
    bool SupportsTransactionalOutcomeAudit { get; }
    /// <summary>Creates the ordered publication intent and inactive owner fact in one transaction.</summary>
    Task<WorkspaceRevisionPublicationRecord> StageAsync(
        WorkspaceRevisionPublicationStage stage,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);

    /// <summary>Durably controls one artifact side effect before it is externally executed.</summary>
    Task<WorkspaceRevisionArtifactRecord> PlanArtifactAsync(
        WorkspaceRevisionArtifactPlan plan,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);

    /// <summary>Records the artifact persistence and round-trip proof required before commit-intent.</summary>
    Task<WorkspaceRevisionArtifactRecord> MarkArtifactVerifiedAsync(
        WorkspaceRevisionArtifactPlan plan,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);

    /// <summary>Poisons one externally applied artifact so it cannot satisfy commit or release.</summary>
    Task<WorkspaceRevisionArtifactRecord> MarkArtifactPoisonAsync(
        WorkspaceRevisionArtifactPlan plan,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);

    /// <summary>Atomically advances order once. Commit requires exact proof; release follows verified incoming edges.</summary>
    Task<WorkspaceRevisionPublicationRecord> FinalizeAsync(
        WorkspaceRevisionPublicationFinalization finalization,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Quarantine and recovery act on a whole publication through a state mutation, unlike the
    /// per-artifact plan methods above.
    /// </summary>
    Task<WorkspaceRevisionPublicationRecord> QuarantineIncompleteAsync(
        WorkspaceRevisionPublicationStateMutation mutation,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);

    Task<WorkspaceRevisionPublicationRecord> RecoverIncompleteAsync(
        WorkspaceRevisionPublicationStateMutation mutation,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads take no audit context; only mutations carry OperationalAuditMutationContext.
    /// </summary>
    Task<WorkspaceRevisionPublicationRecord> GetAsync(
        WorkspaceRevisionKey key,
        CancellationToken cancellationToken = default);

    /// <summary>Returns a verified artifact only within its committed or released publication.</summary>
    Task<WorkspaceRevisionArtifactRecord> GetArtifactAsync(
        WorkspaceRevisionKey key,
        WorkspaceRevisionArtifactDescriptor descriptor,
        CancellationToken cancellationToken = default);

    /// <summary>Returns the exact published storage record used by an operational read proof.</summary>
    Task<EvidenceArtifactStorageRecord> GetArtifactStorageRecordAsync(
        WorkspaceRevisionKey key,
        WorkspaceRevisionArtifactDescriptor descriptor,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pin changes are audited mutations; AddPinAsync returns the stored pin, while RemovePinAsync
    /// returns nothing to inspect.
    /// </summary>
    Task<WorkspaceRevisionPublicationPin> AddPinAsync(
        WorkspaceRevisionPublicationPin pin,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);

    Task RemovePinAsync(
        WorkspaceRevisionPublicationPin pin,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);
}

/// <summary>Content fetch hook for descriptor-bound Pack members and standalone blobs.</summary>
public delegate ValueTask<ReadOnlyMemory<byte>> WorkspaceRevisionArtifactAsyncResolver(
    WorkspaceRevisionArtifactDescriptor descriptor,
    CancellationToken cancellationToken);

public delegate ValueTask<WorkspaceRevisionCatalogPathResolution> WorkspaceRevisionCatalogPathResolver(
    string canonicalPath,
    CancellationToken cancellationToken);
