/*
 * Immutable result records for remote queries on extractor runs, each pairing workspace identity
 * and open-state flags with either a paged list or a single lookup.
 */
using Talletix.Data;

namespace Talletix.RemoteOps;

/// <summary>
/// Paged list: TotalCount and FilteredCount sit beside the Skip and Take window.
/// </summary>
public sealed record RemoteOpsExtractorRunStatsResult(
    string WorkspaceName,
    string? WorkspacePath,
    bool WorkspaceOpen,
    bool OperationsOpen,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<ExtractorRunStat> Items);

/// <summary>
/// Single-stat lookup; Found tells whether a match exists.
/// </summary>
public sealed record RemoteOpsExtractorRunStatResult(
    string WorkspaceName,
    string? WorkspacePath,
    bool WorkspaceOpen,
    bool OperationsOpen,
    bool Found,
    ExtractorRunStat? Item);

/// <summary>
/// Same paged shape as the stats list, holding anomalies.
/// </summary>
public sealed record RemoteOpsExtractorRunAnomaliesResult(
    string WorkspaceName,
    string? WorkspacePath,
    bool WorkspaceOpen,
    bool OperationsOpen,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<ExtractorRunAnomaly> Items);
