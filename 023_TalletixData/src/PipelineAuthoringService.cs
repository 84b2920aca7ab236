/*
 * Declares two positional records for pipeline manifest authoring: one holds a proposed change
 * with its hashes, diff and issue lists, and the other holds a written file's size, timestamp and
 * reload hints.
 */
using Talletix.Actions;
using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

/// <summary>
/// Record equality compares every field, and its list fields are compared by reference, not by
/// content.
/// </summary>
public sealed record PipelineAuthoringDiffResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    DateTimeOffset GeneratedAt,
    string Path,
    bool ManifestExists,
    string OldHash,
    string NewHash,
    bool Changed,
    bool Conflict,
    string PipelineId,
    PipelineDefinition Pipeline,
    string Diff,
    string Content,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> NextActions);

/// <summary>
/// No value here is computed; Created, ReloadRecommended and the hashes are whatever the
/// constructor receives.
/// </summary>
public sealed record PipelineAuthoringWriteSummary(
    string Path,
    string OldHash,
    string NewHash,
    long Size,
    DateTime LastWriteTimeUtc,
    bool Created,
    bool ReloadRecommended,
    string ReloadScope,
    IReadOnlyList<string> ClientInvalidations);
