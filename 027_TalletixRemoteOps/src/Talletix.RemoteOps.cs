using System.Collections.Generic;

namespace Talletix.RemoteOps
{
    /// <summary>
    /// Read-only, non-blocking metadata about a related file next to a Luma workspace file.
    /// </summary>
    public sealed record RemoteOpsWorkspaceFileRelatedFile(
        string Path,
        string Kind,
        bool Exists,
        string Reason,
        bool Readable);

    /// <summary>
    /// Advisory action hint; never executes. Callers can dispatch via the declared method/params.
    /// </summary>
    public sealed record RemoteOpsWorkspaceFileActionHint(
        string Label,
        string Method,
        IReadOnlyDictionary<string, object?> Params,
        string Risk,
        string Description,
        bool RequiresPolicyAllow);

    /// <summary>
    /// Advisory warning attached to the workspace file metadata response.
    /// </summary>
    public sealed record RemoteOpsWorkspaceFileWarning(
        string Code,
        string Message,
        string? Path = null,
        string? ReferenceKind = null);

    /// <summary>
    /// Aggregated, read-only summary across all registered execution pools.
    /// </summary>
    public sealed record RemoteOpsWorkerPoolsResult(
        int TotalCount,
        int DefinedCount,
        int RunningCount,
        int PausedCount,
        int ActiveWorkerCount,
        int ActiveRunOneCount,
        int InFlightItemCount,
        IReadOnlyList<RemoteOpsWorkerPoolSummary> Items);
}
