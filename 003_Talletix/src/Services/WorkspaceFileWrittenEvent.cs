using System;
using System.Collections.Generic;

namespace Talletix.Services;

/// <summary>
/// Runtime-authored metadata for one successful workspace file write.
/// </summary>
public sealed record WorkspaceFileWrittenEvent(
    DateTimeOffset OccurredAt,
    string WorkspaceName,
    string WorkspacePath,
    string Path,
    bool Created,
    long Size,
    string? OldHash,
    string NewHash,
    bool ReloadRecommended,
    string ReloadScope,
    IReadOnlyList<string> ClientInvalidations) : OperationalEvent(OccurredAt);
