/*
 * Result records for the workspace contract methods. Each starts with the same workspace and
 * manifest fields: name, path, whether the workspace is open, whether the manifest exists, and its
 * path. After those come the method's own counts, diagnostics, items or verdict. Destination
 * results use the destination diagnostic types, while both compatibility records carry the shared
 * extractor pipeline verdict.
 */
using Talletix.Data;
using Talletix.Semantics.Destinations;

namespace Talletix.RemoteOps;

public sealed record RemoteOpsExtractorContractValidationResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    int ContractCount,
    int PipelineReadyCount,
    ExtractorContractDiagnosticsSummary Diagnostics,
    IReadOnlyList<ExtractorContractDiagnostic> Issues);

/// <summary>
/// Compatibility is the conservative verdict; the handler never executes either endpoint.
/// </summary>
public sealed record RemoteOpsExtractorContractCompatibilityResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    ExtractorPipelineCompatibilityResult Compatibility);

/// <summary>
/// Paging fields as in the extractor inventory: TotalCount, FilteredCount, Skip, Take and HasMore
/// sit beside the page of Items.
/// </summary>
public sealed record RemoteOpsDestinationContractInventoryResult(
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
    DestinationContractDiagnosticsSummary Diagnostics,
    IReadOnlyList<DestinationContractSummary> Items);

/// <summary>
/// Found and a nullable Item let a detail lookup report a miss without an error. Id stands beside
/// them.
/// </summary>
public sealed record RemoteOpsDestinationContractDetailResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    bool Found,
    string Id,
    DestinationContractSummary? Item,
    DestinationContractDiagnosticsSummary Diagnostics);

public sealed record RemoteOpsDestinationContractValidationResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    int DestinationCount,
    int PipelineReadyCount,
    DestinationContractDiagnosticsSummary Diagnostics,
    IReadOnlyList<DestinationContractDiagnostic> Issues);

/// <summary>
/// Carries the same ExtractorPipelineCompatibilityResult type as the extractor compatibility record
/// above.
/// </summary>
public sealed record RemoteOpsDestinationContractCompatibilityResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    ExtractorPipelineCompatibilityResult Compatibility);
