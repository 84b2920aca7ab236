using Talletix.Data;
using Talletix.Semantics.Extractors;

namespace Talletix.RemoteOps;

/// <summary>Represents the explicit extractor validation + inventory decision for one workspace.</summary>
public sealed record RemoteOpsExtractorValidationResult(
    string WorkspaceName,
    string WorkspacePath,
    bool ManifestExists,
    string ManifestPath,
    int DescriptorCount,
    int ValidDescriptorCount,
    RemoteOpsExtractorDiagnosticsSummary Diagnostics,
    IReadOnlyList<RemoteOpsExtractorDiagnostic> Issues);

/// <summary>Represents the explicit extractor contract inventory for one workspace.</summary>
public sealed record RemoteOpsExtractorContractInventoryResult(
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
    ExtractorContractDiagnosticsSummary Diagnostics,
    IReadOnlyList<ExtractorContractSummary> Items);

/// <summary>Represents one extractor contract detail response.</summary>
public sealed record RemoteOpsExtractorContractDetailResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    bool Found,
    string Id,
    ExtractorContractSummary? Item,
    ExtractorContractDiagnosticsSummary Diagnostics);
