/*
 * Declares the contracts of the draft authoring services: file history, retention, candidate
 * export, dependency impact, document candidates and runs, Git submissions, static qualification,
 * source import and workload approval. Every call except the two ProcessNextAsync methods takes a
 * WorkspaceAuthoringScope first, so it acts within one tenant and workspace. Several services come
 * as a reader plus a service that inherits it and adds the changing calls. Those changing calls
 * take an OperationalAuditMutationContext; the reads take none. List calls return a WorkspacePage,
 * and most are paged by WorkspacePageRequest.
 */
using Talletix.Semantics.Audit;

namespace Talletix.Workspace.Authoring;

// Services that the program answers with its Unavailable* implementations when they are not
// configured. Their records carry no members yet because no caller reads any.

public sealed record WorkspaceDraftFileVersionSummary;
public sealed record WorkspaceRestoreFileVersionCommand;

/// <summary>
/// Reads the past versions of one draft file and restores one of them into the draft.
/// </summary>
public interface IWorkspaceDraftHistoryService
{
    bool IsConfigured { get; }
    /// <summary>
    /// Pages through the versions of a single path in one draft, not through the whole draft.
    /// </summary>
    ValueTask<WorkspacePage<WorkspaceDraftFileVersionSummary>> ListFileHistoryAsync(WorkspaceAuthoringScope scope, string draftId, string path, WorkspacePageRequest page, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is a WorkspaceDraftMutationReceipt, the same type a committed draft mutation
    /// returns, so a caller can run its Validate check: the two versions must differ and the file
    /// count must be in range.
    /// </summary>
    ValueTask<WorkspaceDraftMutationReceipt> RestoreFileVersionAsync(WorkspaceAuthoringScope scope, WorkspaceRestoreFileVersionCommand command, CancellationToken cancellationToken = default);
}

public sealed record WorkspaceDraftRetentionPolicy;
public sealed record WorkspaceDraftRetentionPreview;
public sealed record WorkspaceDraftRetentionResult;

/// <summary>
/// Retention runs in two steps: the caller first gets a preview for a policy, then applies it.
/// </summary>
public interface IWorkspaceDraftRetentionService
{
    bool IsConfigured { get; }
    ValueTask<WorkspaceDraftRetentionPreview> PreviewAsync(WorkspaceAuthoringScope scope, WorkspaceDraftRetentionPolicy policy, DateTimeOffset now, CancellationToken cancellationToken = default);
    /// <summary>
    /// ApplyAsync gets the preview back along with the same policy, so what is applied is tied to a
    /// preview the caller has already seen. The time comes from the caller rather than being read
    /// inside, so a preview and its apply can use instants the caller chooses.
    /// </summary>
    ValueTask<WorkspaceDraftRetentionResult> ApplyAsync(WorkspaceAuthoringScope scope, WorkspaceDraftRetentionPolicy policy, WorkspaceDraftRetentionPreview preview, DateTimeOffset now, CancellationToken cancellationToken = default);
}

/// <summary>
/// Moves one release candidate through an export. Every step takes the candidate id and an
/// idempotency key and returns the candidate's summary.
/// </summary>
public interface IWorkspaceCandidateExportLifecycleService
{
    bool IsConfigured { get; }
    ValueTask<WorkspaceReleaseCandidateSummary> StartAsync(WorkspaceAuthoringScope scope, string candidateId, string idempotencyKey, DateTimeOffset now, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike StartAsync and CompleteAsync, this step takes no time value.
    /// </summary>
    ValueTask<WorkspaceReleaseCandidateSummary> AuthorizeReadAsync(WorkspaceAuthoringScope scope, string candidateId, string idempotencyKey, CancellationToken cancellationToken = default);
    /// <summary>
    /// The succeeded flag carries the export's outcome into the candidate's state.
    /// </summary>
    ValueTask<WorkspaceReleaseCandidateSummary> CompleteAsync(WorkspaceAuthoringScope scope, string candidateId, string idempotencyKey, bool succeeded, DateTimeOffset now, CancellationToken cancellationToken = default);
}

/// <summary>The frozen files of one release candidate, read for export.</summary>
public interface IWorkspaceCandidateExportSource;

/// <summary>
/// Opens the frozen files of one candidate in the given scope. The source it returns declares no
/// members of its own.
/// </summary>
public interface IWorkspaceCandidateExportSourceFactory
{
    bool IsConfigured { get; }
    ValueTask<IWorkspaceCandidateExportSource> OpenAsync(WorkspaceAuthoringScope scope, string candidateId, CancellationToken cancellationToken = default);
}

public sealed record WorkspaceAnalyzeDependenciesCommand;
public sealed record WorkspaceDependencyAnalysisSummary;
public sealed record WorkspaceExtractorDependencyImpact;
public sealed record WorkspaceDependencyImpactPageRequest;

/// <summary>
/// Reads the results of dependency analyses: one analysis by id, the analyses of a draft, and the
/// extractor impacts of one analysis.
/// </summary>
public interface IWorkspaceDependencyImpactReader
{
    ValueTask<WorkspaceDependencyAnalysisSummary> GetAnalysisAsync(WorkspaceAuthoringScope scope, string analysisId, CancellationToken cancellationToken = default);
    ValueTask<WorkspacePage<WorkspaceDependencyAnalysisSummary>> ListAnalysesAsync(WorkspaceAuthoringScope scope, string draftId, WorkspacePageRequest page, CancellationToken cancellationToken = default);
    /// <summary>
    /// Impacts are paged by WorkspaceDependencyImpactPageRequest rather than by the shared
    /// WorkspacePageRequest.
    /// </summary>
    ValueTask<WorkspacePage<WorkspaceExtractorDependencyImpact>> ListImpactsAsync(WorkspaceAuthoringScope scope, string analysisId, WorkspaceDependencyImpactPageRequest page, CancellationToken cancellationToken = default);
}

public interface IWorkspaceDependencyImpactService : IWorkspaceDependencyImpactReader
{
    /// <summary>
    /// The audit context is nullable here, so an analysis can run without an audit record. The
    /// document, run, Git and import mutations below require one.
    /// </summary>
    ValueTask<WorkspaceDependencyAnalysisSummary> AnalyzeAsync(WorkspaceAuthoringScope scope, WorkspaceAnalyzeDependenciesCommand command, OperationalAuditMutationContext? audit, CancellationToken cancellationToken = default);
}

public sealed record WorkspacePreviewDocumentCandidateCommand;
public sealed record WorkspaceFreezeDocumentCandidateCommand;
public sealed record WorkspaceDocumentCandidatePreview;
public sealed record WorkspaceDocumentCandidatePreviewSummary;
public sealed record WorkspaceDocumentCandidateDetail;
public sealed record WorkspaceDocumentCandidateSummary;

/// <summary>
/// Reads document candidates and their previews, by id or as a paged list for one draft.
/// </summary>
public interface IWorkspaceDocumentCandidateReader
{
    ValueTask<WorkspaceDocumentCandidatePreview> GetPreviewAsync(WorkspaceAuthoringScope scope, string previewId, CancellationToken token = default);
    ValueTask<WorkspaceDocumentCandidateDetail> GetCandidateAsync(WorkspaceAuthoringScope scope, string candidateId, CancellationToken token = default);
    ValueTask<WorkspacePage<WorkspaceDocumentCandidatePreviewSummary>> ListPreviewsAsync(WorkspaceAuthoringScope scope, string draftId, WorkspacePageRequest page, CancellationToken token = default);
    ValueTask<WorkspacePage<WorkspaceDocumentCandidateSummary>> ListCandidatesAsync(WorkspaceAuthoringScope scope, string draftId, WorkspacePageRequest page, CancellationToken token = default);
}

/// <summary>
/// A document candidate is first previewed, then frozen. Both steps require an audit context.
/// </summary>
public interface IWorkspaceDocumentCandidateService : IWorkspaceDocumentCandidateReader
{
    ValueTask<WorkspaceDocumentCandidatePreview> PreviewDocumentAsync(WorkspaceAuthoringScope scope, WorkspacePreviewDocumentCandidateCommand command, OperationalAuditMutationContext audit, CancellationToken token = default);
    ValueTask<WorkspaceDocumentCandidateDetail> FreezeDocumentAsync(WorkspaceAuthoringScope scope, WorkspaceFreezeDocumentCandidateCommand command, OperationalAuditMutationContext audit, CancellationToken token = default);
}

public sealed record WorkspaceDocumentRun;
public sealed record WorkspaceDocumentRunSummary;
public sealed record WorkspaceDocumentRunReservation;
public sealed record WorkspacePrepareDocumentRunCommand;
public sealed record WorkspaceDocumentRunItem;
public sealed record WorkspaceDocumentWorkObservation;
public sealed record WorkspaceDocumentExecutionEvidence;

/// <summary>
/// Stores document runs and their reservations. Reads take no audit context. ReserveAsync,
/// ConfirmAsync and RecordAsync each require one.
/// </summary>
public interface IWorkspaceDocumentRunStore
{
    ValueTask<WorkspaceDocumentRun> GetAsync(WorkspaceAuthoringScope scope, string runId, CancellationToken token = default);
    ValueTask<WorkspacePage<WorkspaceDocumentRunSummary>> ListAsync(WorkspaceAuthoringScope scope, string draftId, WorkspacePageRequest page, CancellationToken token = default);
    ValueTask<WorkspaceDocumentRunReservation> GetReservationAsync(WorkspaceAuthoringScope scope, string runId, CancellationToken token = default);
    /// <summary>
    /// Creates the run from the prepare command together with a reservation, and returns the run.
    /// </summary>
    ValueTask<WorkspaceDocumentRun> ReserveAsync(WorkspaceAuthoringScope scope, WorkspacePrepareDocumentRunCommand command, WorkspaceDocumentRunReservation reservation, OperationalAuditMutationContext audit, CancellationToken token = default);
    /// <summary>
    /// Confirms a run's reservation by a confirmation hash and returns the reservation.
    /// </summary>
    ValueTask<WorkspaceDocumentRunReservation> ConfirmAsync(WorkspaceAuthoringScope scope, string runId, string confirmationHash, OperationalAuditMutationContext audit, CancellationToken token = default);
    /// <summary>
    /// Reads the work observed for one item of a run, one item at a time.
    /// </summary>
    ValueTask<WorkspaceDocumentWorkObservation> ReadWorkAsync(WorkspaceAuthoringScope scope, WorkspaceDocumentRunItem item, CancellationToken token = default);
    /// <summary>
    /// Records execution evidence for one item of one run and returns nothing.
    /// </summary>
    ValueTask RecordAsync(WorkspaceAuthoringScope scope, string runId, WorkspaceDocumentRunItem item, WorkspaceDocumentExecutionEvidence evidence, OperationalAuditMutationContext audit, CancellationToken token = default);
}

public sealed record WorkspaceGitSubmissionSummary;
public sealed record WorkspaceGitSubmissionChange;
public sealed record WorkspaceGitSubmissionFileComparison;
public sealed record WorkspacePrepareGitSubmissionCommand;
public sealed record WorkspaceSubmitGitSubmissionCommand;

/// <summary>
/// Prepares and submits a draft's changes as a Git submission, then reads its changes and its
/// per-file comparisons.
/// </summary>
public interface IWorkspaceGitSubmissionService
{
    bool IsConfigured { get; }
    /// <summary>Processes one queued submission; false when none was pending.</summary>
    ValueTask<bool> ProcessNextAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Submissions are listed per draft, but fetched by submissionId alone within the scope.
    /// </summary>
    ValueTask<WorkspacePage<WorkspaceGitSubmissionSummary>> ListAsync(WorkspaceAuthoringScope scope, string draftId, WorkspacePageRequest page, CancellationToken cancellationToken = default);
    ValueTask<WorkspaceGitSubmissionSummary> GetAsync(WorkspaceAuthoringScope scope, string submissionId, CancellationToken cancellationToken = default);
    ValueTask<WorkspacePage<WorkspaceGitSubmissionChange>> ListChangesAsync(WorkspaceAuthoringScope scope, string submissionId, WorkspacePageRequest page, CancellationToken cancellationToken = default);
    /// <summary>
    /// Compares one path inside a submission, where ListChangesAsync pages through all of them.
    /// </summary>
    ValueTask<WorkspaceGitSubmissionFileComparison> ReadFileComparisonAsync(WorkspaceAuthoringScope scope, string submissionId, string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Prepare and Submit are separate calls, and each carries its own audit context.
    /// </summary>
    ValueTask<WorkspaceGitSubmissionSummary> PrepareAsync(WorkspaceAuthoringScope scope, WorkspacePrepareGitSubmissionCommand command, OperationalAuditMutationContext audit, CancellationToken cancellationToken = default);
    ValueTask<WorkspaceGitSubmissionSummary> SubmitAsync(WorkspaceAuthoringScope scope, WorkspaceSubmitGitSubmissionCommand command, OperationalAuditMutationContext audit, CancellationToken cancellationToken = default);
}

public sealed record WorkspaceRunStaticQualificationCommand;
public sealed record WorkspaceQualificationRun;
public sealed record WorkspaceQualificationRunSummary;
public sealed record WorkspaceStaticEvidenceComparison;

/// <summary>
/// Reads static qualification runs: the runs of a draft, one run, and the static evidence for one
/// extractor of one analysis.
/// </summary>
public interface IWorkspaceQualificationReader
{
    ValueTask<WorkspacePage<WorkspaceQualificationRunSummary>> ListRunsAsync(WorkspaceAuthoringScope scope, string draftId, WorkspacePageRequest page, CancellationToken token = default);
    ValueTask<WorkspaceQualificationRun> GetRunAsync(WorkspaceAuthoringScope scope, string runId, CancellationToken token = default);
    ValueTask<WorkspaceStaticEvidenceComparison> GetStaticEvidenceAsync(WorkspaceAuthoringScope scope, string analysisId, string extractorId, CancellationToken token = default);
}

public interface IWorkspaceQualificationService : IWorkspaceQualificationReader
{
    /// <summary>
    /// As with AnalyzeAsync, the audit context is nullable, so a static run can start without one.
    /// </summary>
    ValueTask<WorkspaceQualificationRun> RunStaticAsync(WorkspaceAuthoringScope scope, WorkspaceRunStaticQualificationCommand command, OperationalAuditMutationContext? audit, CancellationToken token = default);
}

public sealed record WorkspaceSourceImportSummary;
public sealed record WorkspaceSourceComparisonRow;
public sealed record WorkspaceSourceComparisonPageRequest;
public sealed record WorkspaceSourceFileComparison;
public sealed record WorkspacePrepareSourceImportCommand;
public sealed record WorkspaceApplySourceImportCommand;

/// <summary>
/// Imports source into a draft with the same shape as Git submissions: queued processing, listing,
/// change rows, file comparison, prepare and apply.
/// </summary>
public interface IWorkspaceSourceImportService
{
    bool IsConfigured { get; }
    /// <summary>Processes one queued import; false when none was pending.</summary>
    ValueTask<bool> ProcessNextAsync(CancellationToken cancellationToken = default);
    ValueTask<WorkspacePage<WorkspaceSourceImportSummary>> ListAsync(WorkspaceAuthoringScope scope, string draftId, WorkspacePageRequest page, CancellationToken cancellationToken = default);
    ValueTask<WorkspaceSourceImportSummary> GetAsync(WorkspaceAuthoringScope scope, string importId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Change rows are paged by WorkspaceSourceComparisonPageRequest rather than by the shared
    /// WorkspacePageRequest.
    /// </summary>
    ValueTask<WorkspacePage<WorkspaceSourceComparisonRow>> ListChangesAsync(WorkspaceAuthoringScope scope, string importId, WorkspaceSourceComparisonPageRequest page, CancellationToken cancellationToken = default);
    ValueTask<WorkspaceSourceFileComparison> ReadFileComparisonAsync(WorkspaceAuthoringScope scope, string importId, string path, CancellationToken cancellationToken = default);
    ValueTask<WorkspaceSourceImportSummary> PrepareAsync(WorkspaceAuthoringScope scope, WorkspacePrepareSourceImportCommand command, OperationalAuditMutationContext audit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Applies a prepared import; like PrepareAsync, it requires an audit context.
    /// </summary>
    ValueTask<WorkspaceSourceImportSummary> ApplyAsync(WorkspaceAuthoringScope scope, WorkspaceApplySourceImportCommand command, OperationalAuditMutationContext audit, CancellationToken cancellationToken = default);
}

/// <summary>
/// Command and result records for approving a workload revision. Neither declares any members.
/// </summary>
public sealed record WorkspaceApproveWorkloadRevisionCommand;
public sealed record WorkspaceWorkloadRevisionApproval;

/// <summary>Read side of workload revision approval; no caller reads through it yet.</summary>
public interface IWorkspaceWorkloadRevisionReader;
