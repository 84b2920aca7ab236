using Talletix.Semantics.WorkspaceRevisions;
using Talletix.Workspace.Authoring;

namespace Talletix.Workspace.TestRunner;

/// <summary>
/// What the Studio editor needs to know to send a draft test to this runner: the execution
/// families and modes it runs, the file kinds a snapshot may carry and its size limits.
/// </summary>
public sealed record DraftAuthoringReference(
    WorkspaceAuthoringScope Scope,
    IReadOnlyList<string> ExecutionFamilies,
    IReadOnlyList<string> Modes,
    IReadOnlyList<string> FileKinds,
    int MaximumFiles,
    int MaximumFileBytes,
    long MaximumTotalBytes)
{
    public static DraftAuthoringReference Get(WorkspaceAuthoringScope scope) => new(scope, ["api", "browser"], ["quick", "coverage"],
        [.. WorkspaceRevisionDeployableKindCatalog.Kinds.Order(StringComparer.Ordinal)], WorkspaceDraftTestSnapshot.MaximumFiles,
        WorkspaceAuthoringLimits.MaximumTextFileBytes, WorkspaceDraftTestSnapshot.MaximumTotalBytes);
}
