using Talletix.Data;
using Talletix.Scripting;
using Talletix.Scripting.Contracts;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Talletix.Semantics.Pipelines;

namespace Talletix.RemoteOps
{
    /// <summary>
    /// Contract-validation inventory read model for a workspace validation-gates
    /// manifest.
    /// </summary>
    /// <param name="WorkspaceName">Active workspace name.</param>
    /// <param name="WorkspacePath">Active workspace root path.</param>
    /// <param name="WorkspaceOpen">Whether the browser has an active workspace.</param>
    /// <param name="ManifestExists">Whether the workspace validation-gates manifest
    /// exists.</param>
    /// <param name="ManifestPath">Resolved validation-gates manifest path.</param>
    /// <param name="GeneratedAt">Inventory read timestamp.</param>
    /// <param name="TotalCount">Total validation gates before status filtering.</param>
    /// <param name="FilteredCount">Validation gates matching the status filter.</param>
    /// <param name="Skip">Applied gate skip.</param>
    /// <param name="Take">Applied page size.</param>
    /// <param name="HasMore">Whether another gate page may be available.</param>
    /// <param name="PipelineReadyCount">Gates ready for pipeline references.</param>
    /// <param name="Diagnostics">Manifest-level validation diagnostic summary.</param>
    /// <param name="Items">Validation gate list.</param>
    public sealed record RemoteOpsValidationGateInventoryResult(
        string WorkspaceName,
        string WorkspacePath,
        bool WorkspaceOpen,
        bool ManifestExists,
        string ManifestPath,
        DateTimeOffset GeneratedAt,
        int TotalCount,
        int FilteredCount,
        int Skip,
        int Take,
        bool HasMore,
        int PipelineReadyCount,
        PipelineValidationGateDiagnosticsSummary Diagnostics,
        IReadOnlyList<PipelineValidationGateSummary> Items);

    /// <summary>
    /// Contract-validation detail read model for one validation gate.
    /// </summary>
    /// <param name="WorkspaceName">Active workspace name.</param>
    /// <param name="WorkspacePath">Active workspace root path.</param>
    /// <param name="WorkspaceOpen">Whether the browser has an active workspace.</param>
    /// <param name="ManifestExists">Whether the workspace validation-gates manifest
    /// exists.</param>
    /// <param name="ManifestPath">Resolved validation-gates manifest path.</param>
    /// <param name="Found">Whether the requested gate was found.</param>
    /// <param name="Id">Requested validation gate identifier.</param>
    /// <param name="Item">Validation gate summary when found; otherwise <see langword="null"/>.</param>
    /// <param name="Diagnostics">Manifest-level validation diagnostic summary.</param>
    public sealed record RemoteOpsValidationGateDetailResult(
        string WorkspaceName,
        string WorkspacePath,
        bool WorkspaceOpen,
        bool ManifestExists,
        string ManifestPath,
        bool Found,
        string Id,
        PipelineValidationGateSummary? Item,
        PipelineValidationGateDiagnosticsSummary Diagnostics);

    /// <summary>
    /// Read-only validation diagnostics for validation-gate pipeline contracts.
    /// </summary>
    /// <param name="WorkspaceName">Active workspace name.</param>
    /// <param name="WorkspacePath">Active workspace root path.</param>
    /// <param name="WorkspaceOpen">Whether the browser has an active workspace.</param>
    /// <param name="ManifestExists">Whether the workspace validation-gates manifest
    /// exists.</param>
    /// <param name="ManifestPath">Resolved validation-gates manifest path.</param>
    /// <param name="GateCount">Number of validation gates inspected.</param>
    /// <param name="PipelineReadyCount">Gates ready for pipeline references.</param>
    /// <param name="Diagnostics">Manifest-level diagnostic summary.</param>
    /// <param name="Issues">Flattened validation-gate issues.</param>
    public sealed record RemoteOpsValidationGateValidationResult(
        string WorkspaceName,
        string WorkspacePath,
        bool WorkspaceOpen,
        bool ManifestExists,
        string ManifestPath,
        int GateCount,
        int PipelineReadyCount,
        PipelineValidationGateDiagnosticsSummary Diagnostics,
        IReadOnlyList<PipelineValidationGateDiagnostic> Issues);
}
