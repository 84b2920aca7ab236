/*
 * Immutable record reporting a workspace runtime reload: its target, whether it was a dry run or
 * applied, and what it found.
 */
namespace Talletix.RemoteOps;

/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record RemoteOpsWorkspaceRuntimeReloadResult(
    string WorkspaceName,
    string WorkspacePath,
    string ActiveWorkflowName,
    string Scope,
    string Path,
    bool DryRun,
    bool Applied,
    IReadOnlyList<RemoteOpsWorkspaceRuntimeReloadTarget> Targets,
    IReadOnlyList<string> ChangedAreas,
    IReadOnlyList<string> ClientInvalidations,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);
