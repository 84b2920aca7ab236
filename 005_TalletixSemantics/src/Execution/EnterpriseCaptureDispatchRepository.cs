/*
 * Holds the identity of a retained capture awaiting dispatch, a dispatch result carrying a status
 * string and optional campaign and work unit ids, and a repository that reports itself
 * unconfigured. That repository lists no jobs, answers every dispatch with status "unavailable",
 * and completes deferral at once without doing anything.
 */
namespace Talletix.Semantics.Execution;

using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceRevisions;

public sealed record EnterpriseCaptureDispatchJob(string TenantId, string WorkspaceId, string CaptureSha256)
{
    /// <summary>
    /// Tenant and workspace ids are checked as identities of at most 128 characters, and the
    /// capture hash must have SHA-256 form; failure is left to the helpers to signal.
    /// </summary>
    public void Validate()
    {
        WorkspaceRevisionText.RequireIdentity(TenantId, 128);
        WorkspaceRevisionText.RequireIdentity(WorkspaceId, 128);
        WorkspaceRevisionHash.RequireSha256(CaptureSha256);
    }
    /// <summary>
    /// Overrides the record's generated text so printing a job never shows its tenant, workspace or
    /// capture hash.
    /// </summary>
    public override string ToString() => "Retained capture dispatch (identity omitted)";
}

public sealed record EnterpriseCaptureDispatchResult(string Status, string? CampaignId = null,
    string? WorkUnitId = null);

public sealed class UnavailableEnterpriseCaptureDispatchRepository
    : IEnterpriseCaptureDispatchRepository
{
    public bool IsConfigured => false;
    public Task<IReadOnlyList<EnterpriseCaptureDispatchJob>> ListReadyCaptureDispatchAsync(int take,
        CancellationToken token = default) => Task.FromResult<IReadOnlyList<EnterpriseCaptureDispatchJob>>(
            Array.Empty<EnterpriseCaptureDispatchJob>());
    public Task<EnterpriseCaptureDispatchResult> DispatchCaptureAsync(EnterpriseCaptureDispatchJob job,
        OperationalAuditMutationContext audit, CancellationToken token = default) =>
        Task.FromResult(new EnterpriseCaptureDispatchResult("unavailable"));
    public Task DeferCaptureDispatchAsync(EnterpriseCaptureDispatchJob job,
        OperationalAuditMutationContext audit, CancellationToken token = default) =>
        Task.CompletedTask;
}
