namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>Several small files stored as one artifact, entries in the order the catalog indexes them.</summary>
public sealed record WorkspaceRevisionContentPack(IReadOnlyList<WorkspaceRevisionPackEntry> Entries);
