using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

/// <summary>
/// Counts of one frozen candidate review. Ready means every reviewed file is included and the
/// candidate may be frozen.
/// </summary>
public sealed record WorkspaceCandidateReviewSummary(
    string CandidateId,
    string DraftId,
    string DraftVersion,
    string ValidationDigest,
    string InventorySha256,
    DateTimeOffset FrozenAt,
    bool Ready,
    long IncludedFileCount,
    long ExcludedFileCount,
    string? MembershipDigest)
{
    public void Validate()
    {
        WorkspaceAuthoringContractText.RequireOpaqueId(CandidateId);
        WorkspaceAuthoringContractText.RequireOpaqueId(DraftId);
        WorkspaceAuthoringContractText.RequireOpaqueVersion(DraftVersion);
        WorkspaceRevisionHash.RequireSha256(ValidationDigest);
        WorkspaceRevisionHash.RequireSha256(InventorySha256);
        if (MembershipDigest is not null) WorkspaceRevisionHash.RequireSha256(MembershipDigest);
        WorkspaceAuthoringContractText.RequireUtc(FrozenAt, WorkspaceAuthoringFailureCodes.Time);
        if (IncludedFileCount is < 0 or > WorkspaceAuthoringLimits.MaximumMutationFiles * 2L || ExcludedFileCount < 0 ||
            (Ready && IncludedFileCount == 0))
            throw new WorkspaceAuthoringContractException(WorkspaceAuthoringFailureCodes.Candidate, "A candidate review summary is inconsistent.");
    }
}

/// <summary>The review summary, every reviewed file, and the generated files with their bytes.</summary>
public sealed record WorkspaceCandidateReviewDocuments(
    WorkspaceCandidateReviewSummary Summary,
    IReadOnlyList<WorkspaceCandidateReviewedFile> Files,
    IReadOnlyList<WorkspaceCandidateGeneratedFile> GeneratedFiles);

public static class WorkspaceCandidateReviewDocumentBuilder
{
    /// <summary>
    /// Compiles catalog membership of the reviewed source into bounded index files and counts the
    /// result; excludedFileCount is the number of source files left out of the candidate.
    /// </summary>
    public static WorkspaceCandidateReviewDocuments Build(
        WorkspaceAuthoringScope scope,
        string draftId,
        string draftVersion,
        string candidateId,
        string validationDigest,
        string inventorySha256,
        DateTimeOffset frozenAt,
        IReadOnlyList<WorkspaceCandidateReviewedFile> reviewedSource,
        int excludedFileCount)
    {
        scope.Validate();
        foreach (var file in reviewedSource)
        {
            WorkspaceRevisionPortablePath.RequireCanonical(file.Path);
            WorkspaceRevisionHash.RequireSha256(file.ContentSha256);
        }
        var compilation = WorkspaceCatalogMembershipCompiler.Compile(reviewedSource);
        var summary = new WorkspaceCandidateReviewSummary(candidateId, draftId, draftVersion, validationDigest, inventorySha256,
            frozenAt, compilation.Files.Count != 0, compilation.Files.Count, excludedFileCount, compilation.Digest);
        summary.Validate();
        return new(summary, compilation.Files, compilation.GeneratedFiles);
    }
}
