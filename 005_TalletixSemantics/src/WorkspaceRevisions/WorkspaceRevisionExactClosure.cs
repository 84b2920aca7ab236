namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>One file of an exact closure, with the artifact (and pack entry) that holds its bytes.</summary>
public sealed record WorkspaceRevisionClosureEntry(
    string Path,
    string DeployableKind,
    string ContentSha256,
    long ContentLength,
    WorkspaceRevisionArtifactDescriptor ContentArtifact,
    int PackEntryIndex,
    IReadOnlyList<WorkspaceRevisionDependencyReference>? Dependencies = null);

/// <summary>
/// The exact set of files one unit of work may execute from a signed revision, bound to the root
/// digest and to the work input it was cut for.
/// </summary>
public sealed record WorkspaceRevisionExactClosure(
    string RevisionRootSha256,
    string WorkInputSha256,
    IReadOnlyList<WorkspaceRevisionClosureEntry> Entries,
    IReadOnlyList<WorkspaceRevisionArtifactDescriptor> Artifacts)
{
    public int FileCount => Entries.Count;
    public long ExpandedBytes => Entries.Sum(static entry => entry.ContentLength);

    public void Validate()
    {
        WorkspaceRevisionHash.RequireSha256(RevisionRootSha256);
        WorkspaceRevisionHash.RequireSha256(WorkInputSha256);
        if (Entries is null || Artifacts is null || Entries.Count is < 1 or > WorkspaceRevisionSafetyLimits.MaximumClosureFiles ||
            Artifacts.Count is < 1 or > WorkspaceRevisionSafetyLimits.MaximumClosureArtifactReferences)
            throw Fail(WorkspaceRevisionClosureFailureCodes.Limit);
        WorkspaceRevisionPortablePath.RequireCanonicalOrder(Entries.Select(static entry => entry.Path));
        var artifacts = new HashSet<WorkspaceRevisionArtifactDescriptor>();
        foreach (WorkspaceRevisionArtifactDescriptor artifact in Artifacts)
        {
            artifact.Validate();
            if (!artifacts.Add(artifact)) throw Fail(WorkspaceRevisionClosureFailureCodes.Proof);
        }
        long expanded = 0;
        foreach (WorkspaceRevisionClosureEntry entry in Entries)
        {
            new WorkspaceRevisionCatalogRecord(entry.Path, entry.DeployableKind, entry.ContentSha256, entry.ContentLength,
                entry.ContentArtifact, entry.PackEntryIndex, entry.Dependencies).Validate();
            // Every file must come from an artifact the closure lists, so a node fetches nothing else.
            if (!artifacts.Contains(entry.ContentArtifact)) throw Fail(WorkspaceRevisionClosureFailureCodes.Proof);
            expanded = checked(expanded + entry.ContentLength);
        }
        if (expanded > WorkspaceRevisionSafetyLimits.MaximumClosureExpandedBytes) throw Fail(WorkspaceRevisionClosureFailureCodes.Limit);
    }

    private static WorkspaceRevisionContractException Fail(string code) => new(code, "The exact revision closure is invalid.");
}

/// <summary>What a lease carries about its closure: digests, sizes and counts of the exact closure bytes.</summary>
public sealed record WorkspaceRevisionLeaseClosureIdentity(
    string RevisionRootSha256,
    string WorkInputSha256,
    string ClosureSha256,
    int ClosureLength,
    int FileCount,
    long ExpandedBytes,
    int ArtifactCount)
{
    public void Validate()
    {
        WorkspaceRevisionHash.RequireSha256(RevisionRootSha256);
        WorkspaceRevisionHash.RequireSha256(WorkInputSha256);
        WorkspaceRevisionHash.RequireSha256(ClosureSha256);
        if (ClosureLength is < 1 or > WorkspaceRevisionSafetyLimits.MaximumClosureCanonicalBytes ||
            FileCount is < 1 or > WorkspaceRevisionSafetyLimits.MaximumClosureFiles ||
            ExpandedBytes is < 0 or > WorkspaceRevisionSafetyLimits.MaximumClosureExpandedBytes ||
            ArtifactCount is < 1 or > WorkspaceRevisionSafetyLimits.MaximumClosureArtifactReferences)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionClosureFailureCodes.Limit, "The lease closure identity is out of bounds.");
    }
}

/// <summary>A lease closure identity together with the exact canonical closure bytes it names.</summary>
public sealed record WorkspaceRevisionLeaseClosureBinding(WorkspaceRevisionLeaseClosureIdentity Identity, byte[] ExactClosure)
{
    /// <summary>Checks the bytes against the identity, parses them and checks the parsed closure against it too.</summary>
    public WorkspaceRevisionExactClosure ValidateAndRead()
    {
        if (Identity is null || ExactClosure is null) throw Fail();
        Identity.Validate();
        if (ExactClosure.Length != Identity.ClosureLength || WorkspaceRevisionHash.Sha256(ExactClosure) != Identity.ClosureSha256) throw Fail();
        WorkspaceRevisionExactClosure closure = WorkspaceRevisionCanonical.ReadExactClosure(ExactClosure);
        if (closure.RevisionRootSha256 != Identity.RevisionRootSha256 || closure.WorkInputSha256 != Identity.WorkInputSha256 ||
            closure.FileCount != Identity.FileCount || closure.ExpandedBytes != Identity.ExpandedBytes || closure.Artifacts.Count != Identity.ArtifactCount)
            throw Fail();
        return closure;
    }

    private static WorkspaceRevisionContractException Fail() =>
        new(WorkspaceRevisionClosureFailureCodes.Proof, "The lease closure bytes do not match their identity.");
}
