/*
 * Defines the records that describe a discovery candidate preview, one of its stages and a frozen
 * candidate's detail. Each record has a Validate method that reports any failure as the single
 * exception from WorkspaceDiscoveryCandidateInventory.Invalid(). A preview validates its summary
 * before checking its confirmation token. The summary checks its own identifiers and UTC times
 * first, then its nested parts, then cross-checks the parts against each other. Detail validation
 * ties the candidate's included file count to the inventory's totals.
 */
using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

public sealed record WorkspaceDiscoveryCandidatePreviewSummary(string PreviewId,
    string CandidateId, string DraftId, string DraftVersion, DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt, WorkspaceDraftSourceBase SourceBase,
    WorkspaceDiscoveryCandidateInventory Inventory,
    WorkspaceCandidateReviewSummary Review)
{
    public void Validate()
    {
        foreach (var value in new[] { PreviewId, CandidateId, DraftId })
            WorkspaceAuthoringContractText.RequireOpaqueId(value);
        WorkspaceAuthoringContractText.RequireOpaqueVersion(DraftVersion);
        WorkspaceAuthoringContractText.RequireUtc(CreatedAt,
            "workspace-authoring-time");
        WorkspaceAuthoringContractText.RequireUtc(ExpiresAt,
            "workspace-authoring-time");
        // The null checks run before any nested Validate call, so a missing part is reported as
        // invalid rather than failing on a null reference.
        if (SourceBase is null || Inventory is null || Review is null)
            throw WorkspaceDiscoveryCandidateInventory.Invalid();
        SourceBase.Validate();
        // The review is checked against the inventory here, while its draft identity is compared
        // against this summary's own fields further down.
        Inventory.ValidateReview(Review);
        // The expiry must come strictly after creation and at most ten minutes later: a gap of
        // exactly 10 minutes passes, 10 minutes 1 second fails, and a zero gap fails. The review
        // must also name this summary's draft id and version.
        if (ExpiresAt <= CreatedAt ||
            ExpiresAt - CreatedAt > TimeSpan.FromMinutes(10) ||
            Review.DraftId != DraftId || Review.DraftVersion != DraftVersion)
            throw WorkspaceDiscoveryCandidateInventory.Invalid();
    }
}

public sealed record WorkspaceDiscoveryCandidatePreview(
    WorkspaceDiscoveryCandidatePreviewSummary Summary, string ConfirmationToken)
{
    public void Validate()
    {
        if (Summary is null) throw WorkspaceDiscoveryCandidateInventory.Invalid();
        Summary.Validate();
        // The token only has to have the form of a SHA-256 value.
        WorkspaceRevisionHash.RequireSha256(ConfirmationToken);
    }
}

public sealed record WorkspaceDiscoveryCandidateStage(string PreviewId,
    string ExtractorId, string Label, string ExecutionFamily,
    string? DocumentExtractorId, string PlanSha256, int ExecutionFileCount)
{
    public void Validate()
    {
        WorkspaceAuthoringContractText.RequireOpaqueId(PreviewId);
        WorkspaceRevisionText.RequireIdentity(ExtractorId, 256);
        if (DocumentExtractorId is not null)
            WorkspaceRevisionText.RequireIdentity(DocumentExtractorId, 256);
        WorkspaceRevisionHash.RequireSha256(PlanSha256);
        // The label must be non-blank, at most 512 characters, free of leading or trailing
        // whitespace and control characters. The family is limited to api or browser, a document
        // extractor equal to the main extractor is rejected, and the file count must be 1 to 4096
        // inclusive.
        if (string.IsNullOrWhiteSpace(Label) || Label.Length > 512 ||
            Label.Trim() != Label || Label.Any(char.IsControl) ||
            ExecutionFamily is not ("api" or "browser") ||
            (DocumentExtractorId == ExtractorId) ||
            ExecutionFileCount is < 1 or > 4_096)
            throw WorkspaceDiscoveryCandidateInventory.Invalid();
    }
}

public sealed record WorkspaceDiscoveryCandidateDetail(
    WorkspaceReleaseCandidateSummary Candidate, string PreviewId,
    WorkspaceDiscoveryCandidateInventory Inventory)
{
    public void Validate()
    {
        if (Candidate is null || Candidate.SourceBase is null ||
            Inventory is null)
            throw WorkspaceDiscoveryCandidateInventory.Invalid();
        Candidate.Validate();
        Inventory.Validate();
        WorkspaceAuthoringContractText.RequireOpaqueId(PreviewId);
        // The cast makes the addition run in long arithmetic; for example, 3 source files plus 2
        // generated files must match an IncludedFileCount of 5.
        if (Candidate.IncludedFileCount != (long)Inventory.IncludedSourceFiles +
            Inventory.GeneratedFiles)
            throw WorkspaceDiscoveryCandidateInventory.Invalid();
    }
}
