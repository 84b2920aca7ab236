using Talletix.Data;

namespace Talletix.RemoteOps;

/// <summary>
/// Paged certification result records.
/// </summary>
public sealed record RemoteOpsExtractorCertificationResultsPage(
    string WorkspaceName,
    string WorkspacePath,
    bool StoreOpen,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore,
    RemoteOpsExtractorDiagnosticsSummary Diagnostics,
    IReadOnlyList<ExtractorCertificationResultRecord> Items);
