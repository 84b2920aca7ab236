using System;
using System.Collections.Generic;

namespace Talletix.RemoteOps;

/// <summary>Read-only, bounded workspace file tree result.</summary>
public sealed record RemoteOpsWorkspaceFileTreeResult(
    string WorkspaceName,
    string WorkspacePath,
    string RequestedPath,
    string Path,
    int TotalCount,
    int ReturnedCount,
    bool HasMore,
    bool CountCapped,
    IReadOnlyList<RemoteOpsWorkspaceFileEntry> Entries);

/// <summary>One bounded workspace file-tree row. No file content is included.</summary>
public sealed record RemoteOpsWorkspaceFileEntry(
    string Name,
    string Path,
    string Kind,
    long? Size,
    DateTime? LastWriteTimeUtc,
    bool Allowed,
    string Extension);
