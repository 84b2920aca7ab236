namespace Talletix.Workspace.Authoring;

/// <summary>
/// One dependency edge from SourcePath to TargetPath; Mode is "static" for an authored reference
/// or "catalog-member" for catalog membership. GeneratedBinding names a generated binding, if any.
/// </summary>
public sealed record WorkspaceValidationDependency(string SourcePath, string TargetPath, string Mode, string? GeneratedBinding = null);

/// <summary>One file of a reviewed candidate with its exact hash, length and outgoing edges.</summary>
public sealed record WorkspaceCandidateReviewedFile(
    string Path,
    string DeployableKind,
    string ContentSha256,
    long Length,
    string? GeneratedBinding,
    IReadOnlyList<WorkspaceValidationDependency> Dependencies);
