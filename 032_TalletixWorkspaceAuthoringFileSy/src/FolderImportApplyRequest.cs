using Talletix.Semantics.WorkspaceAuthoring;

namespace Talletix.Workspace.Authoring.FileSystem;

/// <summary>A replay-keyed reclassification-only import command carrying the draft CAS proposal.</summary>
public sealed record FolderImportApplyRequest(
    WorkspaceAuthoringScope Scope,
    string DraftId,
    string ExpectedDraftVersion,
    string IdempotencyKey,
    string SourceRoot,
    string ExpectedSourceFingerprint,
    IReadOnlyDictionary<string, string>? ClassificationOverrides = null);
