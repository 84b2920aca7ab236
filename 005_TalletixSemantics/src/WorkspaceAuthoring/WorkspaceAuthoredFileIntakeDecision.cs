namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>
/// The intake decision for one workspace-relative file. Failure, when set, blocks the file;
/// otherwise RequestedDisposition tells whether it is included as DeployableKind, with Code from
/// WorkspaceAuthoredFileClassificationCodes.
/// </summary>
public sealed record WorkspaceAuthoredFileIntakeDecision(
    string Code,
    WorkspaceAuthoredFileDisposition RequestedDisposition,
    string? DeployableKind,
    bool WillMaterialize,
    string? ExclusionCode = null,
    string? Failure = null);
