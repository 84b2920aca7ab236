/*
 * Immutable data records that carry a workspace reload target and extractor inventory and detail
 * results, with value equality and no behavior.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Talletix.RemoteOps;

public sealed record RemoteOpsWorkspaceRuntimeReloadTarget(
    string Kind,
    string? Scope,
    string? WorkflowName,
    string Path,
    bool Exists,
    bool Applied,
    string Summary,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);

/// <summary>
/// Paging fields are stored as given, so nothing here computes HasMore or FilteredCount from Skip,
/// Take or TotalCount.
/// </summary>
public sealed record RemoteOpsExtractorInventoryResult(
    string WorkspaceName,
    string WorkspacePath,
    bool ManifestExists,
    string ManifestPath,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore,
    RemoteOpsExtractorDiagnosticsSummary Diagnostics,
    IReadOnlyList<RemoteOpsExtractorInventoryItem> Items);

/// <summary>
/// Item is nullable, so check it together with Found before use.
/// </summary>
public sealed record RemoteOpsExtractorDetailResult(
    string WorkspaceName,
    string WorkspacePath,
    bool ManifestExists,
    string ManifestPath,
    bool Found,
    string Id,
    RemoteOpsExtractorSummary? Item,
    RemoteOpsExtractorDiagnosticsSummary Diagnostics);
