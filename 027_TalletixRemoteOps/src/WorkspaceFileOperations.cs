/*
 * Imports the DiffPlex diff builder and declares immutable result records for workspace file
 * writes and file diffs.
 */
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace Talletix.RemoteOps;

public sealed record RemoteOpsWorkspaceFileWriteResult(
    string Path,
    string OldHash,
    string NewHash,
    long Size,
    DateTime LastWriteTimeUtc,
    bool Created,
    bool ReloadRecommended,
    string ReloadScope,
    IReadOnlyList<string> ClientInvalidations);

/// <summary>
/// Changed and Conflict are separate flags, and Diff holds the whole diff text as one string.
/// </summary>
public sealed record RemoteOpsWorkspaceFileDiffResult(
    string Path,
    string OldHash,
    string NewHash,
    bool Changed,
    bool Conflict,
    string Diff);
