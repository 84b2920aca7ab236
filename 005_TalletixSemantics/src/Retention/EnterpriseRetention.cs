using Talletix.Semantics.Audit;

namespace Talletix.Semantics.Retention;

/// <summary>
/// Optional service-only cleanup port. Runtime, artifact, and audit repositories remain
/// lower-level; retention owns bounded candidate selection, confirmed deletion, and one audit row.
/// </summary>
public interface IEnterpriseRetentionRepository
{
    bool IsConfigured { get; }
    string UnavailableReason { get; }
    /// <summary>
    /// Preview and apply take the same policy, preview instant, and per-category take, so apply can
    /// be matched to what was previewed.
    /// </summary>
    Task<EnterpriseRetentionPreview> PreviewAsync(
        string tenantId,
        EnterpriseRetentionPolicy policy,
        DateTimeOffset previewedAt,
        int takePerCategory,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// ApplyAsync needs the confirmation hash from the preview, so deletion happens only for a
    /// confirmed candidate set; it writes one audit row.
    /// </summary>
    Task<EnterpriseRetentionApplyResult> ApplyAsync(
        string tenantId,
        EnterpriseRetentionPolicy policy,
        DateTimeOffset previewedAt,
        int takePerCategory,
        string confirmationHash,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Claims at most take pending deletions that are due at now, for a worker to process.
    /// </summary>
    Task<IReadOnlyList<EnterpriseArtifactRetentionDeletion>> ClaimArtifactDeletionsAsync(
        DateTimeOffset now,
        int take,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Checked before deleting artifact bytes. A false result lets completion record that no
    /// content was removed.
    /// </summary>
    Task<bool> ShouldDeleteArtifactContentAsync(
        EnterpriseArtifactRetentionDeletion deletion,
        CancellationToken cancellationToken = default);
    Task CompleteArtifactDeletionAsync(
        EnterpriseArtifactRetentionDeletion deletion,
        bool contentDeleted,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Records the failure and schedules a later attempt at nextAttemptAt. Repeated failures
    /// surface through the poison state.
    /// </summary>
    Task RecordArtifactDeletionFailureAsync(
        string planId,
        DateTimeOffset nextAttemptAt,
        string failureCode,
        CancellationToken cancellationToken = default);
    Task<EnterpriseArtifactRetentionDeletionStatus> GetArtifactDeletionStatusAsync(
        string tenantId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Moves up to take poisoned deletions back to retry, audits the change, and returns how many
    /// were moved.
    /// </summary>
    Task<int> RetryArtifactDeletionPoisonAsync(
        string tenantId,
        int take,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Covered durable evidence retained for retention-policy compatibility. Current execution truth now
/// lives in talletix_execution_lifecycle/input/checkpoint/effect projections. Captured response content stays
/// with its separate artifact category. Existing category names are a persisted API; do not rename them.
/// </summary>
public static class EnterpriseArtifactRetentionSourceKinds
{
    public const string Evidence = "evidence";
    public const string WorkspaceRevisionArtifact = "workspace-revision-artifact";
    public const string PoisonedPublication = "poisoned-publication";
}

/// <summary>
/// A deletion is either pending or poison; poisoned rows wait for RetryArtifactDeletionPoisonAsync.
/// </summary>
public static class EnterpriseArtifactRetentionDeletionStates
{
    public const string Pending = "pending";
    public const string Poison = "poison";
}
