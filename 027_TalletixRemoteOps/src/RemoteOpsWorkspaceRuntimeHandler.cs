/*
 * Serves the workspace runtime reload RPC. It checks parameter names, requires an open workspace,
 * reads and checks the parameters, and turns any path into its validated relative form through the
 * workspace file handler. It then sends one WorkspaceRuntimeReloadRequest to the reload service
 * and copies that service's result, target by target, into the remote-ops result types.
 */
using System.Text.Json;
using Talletix.Services;

namespace Talletix.RemoteOps;

public sealed class RemoteOpsWorkspaceRuntimeHandler
{
    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly RemoteOpsWorkspaceFileHandler _workspaceFiles;
    private readonly IWorkspaceRuntimeReloadService _reloadService;

    public RemoteOpsWorkspaceRuntimeHandler(
        IMcpWorkspaceServices workspaceServices,
        RemoteOpsWorkspaceFileHandler workspaceFiles,
        IWorkspaceRuntimeReloadService reloadService)
    {
        _workspaceServices = workspaceServices;
        _workspaceFiles = workspaceFiles;
        _reloadService = reloadService;
    }

    public RemoteOpsWorkspaceRuntimeReloadResult Reload(JsonElement? parameters)
    {
        // The parameter-name check runs before the workspace check, and only these four names are
        // listed.
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "scope", "path", "includeWorkflow", "dryRun");
        if (_workspaceServices.CurrentWorkspace == null)
        {
            throw new RemoteOpsRpcException(RemoteOpsErrorCodes.WorkspaceUnavailable, "Workspace is not open.");
        }

        // A missing scope becomes auto. Any value outside the four names throws invalid params,
        // and the error data lists the allowed values.
        var scope = RemoteOpsParameterReader.GetStringParam(parameters, "scope") ?? "auto";
        if (!IsAllowedScope(scope))
        {
            throw RemoteOpsParameterReader.InvalidParams(
                "Parameter 'scope' must be one of: auto, workspace, activeWorkflow, all.",
                new { parameter = "scope", allowed = new[] { "auto", "workspace", "activeWorkflow", "all" } });
        }

        // The default passed here is true only for auto and all. For example, scope workspace with
        // no includeWorkflow gives false.
        var includeWorkflow = RemoteOpsParameterReader.GetBoolParam(
            parameters,
            "includeWorkflow",
            scope is "auto" or "all");
        var dryRun = RemoteOpsParameterReader.GetBoolParam(parameters, "dryRun");
        var path = RemoteOpsParameterReader.GetStringParam(parameters, "path");
        if (path != null)
        {
            // Only the relative path from the file handler's validation reaches the reload
            // service, never the raw input.
            path = _workspaceFiles.ValidateRuntimeReloadPath(path).RelativePath;
        }

        var result = _reloadService.Reload(new WorkspaceRuntimeReloadRequest(scope, path, includeWorkflow, dryRun));
        // Targets are copied into a new array. The other collections are passed on as the service
        // returned them.
        return new RemoteOpsWorkspaceRuntimeReloadResult(
            result.WorkspaceName,
            result.WorkspacePath,
            result.ActiveWorkflowName,
            result.Scope,
            result.Path,
            result.DryRun,
            result.Applied,
            result.Targets.Select(target => new RemoteOpsWorkspaceRuntimeReloadTarget(
                target.Kind,
                target.Scope,
                target.WorkflowName,
                target.Path,
                target.Exists,
                target.Applied,
                target.Summary,
                target.Warnings,
                target.Errors)).ToArray(),
            result.ChangedAreas,
            result.ClientInvalidations,
            result.Warnings,
            result.Errors);
    }

    /// <summary>
    /// The comparison is ordinal, so case must match exactly. For example, "Auto" or "ALL" is
    /// rejected.
    /// </summary>
    private static bool IsAllowedScope(string scope)
    {
        return string.Equals(scope, "auto", StringComparison.Ordinal) ||
               string.Equals(scope, "workspace", StringComparison.Ordinal) ||
               string.Equals(scope, "activeWorkflow", StringComparison.Ordinal) ||
               string.Equals(scope, "all", StringComparison.Ordinal);
    }
}
