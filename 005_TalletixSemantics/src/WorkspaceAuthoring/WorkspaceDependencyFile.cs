namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>
/// One declared workspace file as the dependency inventory sees it: kind, digest, length, the
/// paths it depends on, and whether its dependencies could be read completely.
/// </summary>
public sealed record WorkspaceDependencyFile(
    string Path,
    string Kind,
    string ContentSha256,
    long Length,
    IReadOnlyList<string> Dependencies,
    bool Complete);

/// <summary>
/// One workspace file's source as handed to dependency reading: its identity, kind, decoded text
/// (null when it is not readable text) and whether the file was generated rather than authored.
/// </summary>
public sealed record WorkspaceDependencySourceFile(
    string Path,
    string ContentSha256,
    long Length,
    string Kind,
    string? Text,
    bool Generated);
