/*
 * Immutable records for extractor history policies: a paged list result and a single-entry detail
 * result, each carrying workspace and manifest status plus a diagnostics summary, and both built
 * from one item record that joins source metadata and policy with validation counts and issues.
 */
using System.Collections.Generic;
using Talletix.Data;

namespace Talletix.RemoteOps;

/// <summary>
/// Record equality compares fields by value, but Items is compared by list reference, not by its
/// contents.
/// </summary>
public sealed record RemoteOpsExtractorHistoryPolicyListResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore,
    RemoteOpsExtractorDiagnosticsSummary Diagnostics,
    IReadOnlyList<RemoteOpsExtractorHistoryPolicyItem> Items);

public sealed record RemoteOpsExtractorHistoryPolicyDetailResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    bool Found,
    string Id,
    RemoteOpsExtractorHistoryPolicyItem Item,
    RemoteOpsExtractorDiagnosticsSummary Diagnostics);

public sealed record RemoteOpsExtractorHistoryPolicyItem(
    string Id,
    string Label,
    string SourcePath,
    string Profile,
    string Domain,
    ExtractorSourceMetadata Source,
    ExtractorHistoryPolicy Policy,
    string ValidationState,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<RemoteOpsExtractorDiagnostic> Issues);
