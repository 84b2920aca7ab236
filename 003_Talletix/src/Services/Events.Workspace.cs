/*
 * Three immutable records describe a workspace runtime reload: its request, its completion and its
 * failure. Each passes OccurredAt to the OperationalEvent base. They share workspace name, path,
 * active workflow, scope, path and dry-run values, so the outcome events can be matched to their
 * request.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Services;

public sealed record WorkspaceRuntimeReloadRequestedEvent(
    DateTimeOffset OccurredAt,
    string WorkspaceName,
    string WorkspacePath,
    string ActiveWorkflowName,
    string Scope,
    string Path,
    bool DryRun,
    int TargetCount,
    IReadOnlyList<string> TargetPaths)
    : OperationalEvent(OccurredAt);

/// <summary>
/// Splits the outcome into applied and failed target counts, with warnings and errors kept as
/// separate lists.
/// </summary>
public sealed record WorkspaceRuntimeReloadCompletedEvent(
    DateTimeOffset OccurredAt,
    string WorkspaceName,
    string WorkspacePath,
    string ActiveWorkflowName,
    string Scope,
    string Path,
    bool DryRun,
    bool Applied,
    int TargetCount,
    int AppliedTargetCount,
    int FailedTargetCount,
    IReadOnlyList<string> ChangedAreas,
    IReadOnlyList<string> ClientInvalidations,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors)
    : OperationalEvent(OccurredAt);

/// <summary>
/// Records a single error string, with no target counts.
/// </summary>
public sealed record WorkspaceRuntimeReloadFailedEvent(
    DateTimeOffset OccurredAt,
    string WorkspaceName,
    string WorkspacePath,
    string ActiveWorkflowName,
    string Scope,
    string Path,
    bool DryRun,
    string Error)
    : OperationalEvent(OccurredAt);
