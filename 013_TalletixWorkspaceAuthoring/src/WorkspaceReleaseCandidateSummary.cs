namespace Talletix.Workspace.Authoring;

/// <summary>
/// Where a draft started from: Kind is "empty", "revision" or "git", and Reference names the
/// revision or commit for the latter two.
/// </summary>
public sealed record WorkspaceDraftSourceBase(string Kind, string? Reference = null)
{
    public void Validate()
    {
        if (Kind is not ("empty" or "revision" or "git") || (Kind == "empty") != (Reference is null))
            throw new WorkspaceAuthoringContractException(WorkspaceAuthoringFailureCodes.Draft, "A draft source base is invalid.");
        if (Reference is not null) WorkspaceAuthoringContractText.RequireOpaqueId(Reference);
    }
}

/// <summary>A frozen release candidate of one draft version.</summary>
public sealed record WorkspaceReleaseCandidateSummary(
    string CandidateId,
    string DraftId,
    string DraftVersion,
    WorkspaceDraftSourceBase SourceBase,
    long IncludedFileCount)
{
    public void Validate()
    {
        WorkspaceAuthoringContractText.RequireOpaqueId(CandidateId);
        WorkspaceAuthoringContractText.RequireOpaqueId(DraftId);
        WorkspaceAuthoringContractText.RequireOpaqueVersion(DraftVersion);
        if (SourceBase is null || IncludedFileCount < 1)
            throw new WorkspaceAuthoringContractException(WorkspaceAuthoringFailureCodes.Candidate, "A release candidate summary is invalid.");
        SourceBase.Validate();
    }
}
