namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>The exact set of files (and the artifacts holding them) that one unit of work may use from one signed revision.</summary>
public sealed record WorkspaceRevisionExactClosure(
    string RevisionRootSha256,
    string WorkInputSha256,
    IReadOnlyList<WorkspaceRevisionClosureEntry> Entries,
    IReadOnlyList<WorkspaceRevisionArtifactDescriptor> Artifacts)
{
    public long FileCount => Entries.Count;
    public long ExpandedBytes => Entries.Sum(entry => entry.ContentLength);
    /// <summary>SHA-256 of the canonical closure bytes.</summary>
    public string ClosureSha256 => WorkspaceRevisionHash.Sha256(WorkspaceRevisionCanonical.WriteExactClosure(this));

    /// <summary>Entries in canonical path order, each stored in one of the listed, distinct artifacts.</summary>
    public void Validate()
    {
        WorkspaceRevisionHash.RequireSha256(RevisionRootSha256); WorkspaceRevisionHash.RequireSha256(WorkInputSha256);
        WorkspaceRevisionPortablePath.RequireCanonicalOrder(Entries.Select(entry => entry.Path));
        foreach (var artifact in Artifacts) artifact.Validate();
        if (Artifacts.Distinct().Count() != Artifacts.Count || Entries.Any(entry => !Artifacts.Contains(entry.ContentArtifact)
                || entry.ContentArtifact.Kind is not (WorkspaceRevisionArtifactKind.ContentPack or WorkspaceRevisionArtifactKind.StandaloneBlob)))
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Closure, "The exact closure references artifacts it does not list.");
    }
}
