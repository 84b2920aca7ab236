using System.Collections.Generic;

namespace Talletix.Services
{
    /// <summary>
    /// What to reload: Scope is auto, all, workspace or activeWorkflow (null means auto); Path
    /// names one workspace-relative file to reload for; IncludeWorkflow adds the active
    /// workflow's files in the auto and all scopes; DryRun only plans.
    /// </summary>
    public sealed record WorkspaceRuntimeReloadRequest(
        string? Scope = null,
        string? Path = null,
        bool IncludeWorkflow = true,
        bool DryRun = false);

    /// <summary>
    /// Reload outcome, dry run or applied. Record equality compares these lists by reference, not
    /// by contents.
    /// </summary>
    public sealed record WorkspaceRuntimeReloadResult(
        string WorkspaceName,
        string WorkspacePath,
        string ActiveWorkflowName,
        string Scope,
        string Path,
        bool DryRun,
        bool Applied,
        IReadOnlyList<WorkspaceRuntimeReloadTarget> Targets,
        IReadOnlyList<string> ChangedAreas,
        IReadOnlyList<string> ClientInvalidations,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<string> Errors);

    /// <summary>
    /// Status of one reload target, with its own warnings and errors.
    /// </summary>
    public sealed record WorkspaceRuntimeReloadTarget(
        string Kind,
        string Scope,
        string WorkflowName,
        string Path,
        bool Exists,
        bool Applied,
        string Summary,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<string> Errors);
}
