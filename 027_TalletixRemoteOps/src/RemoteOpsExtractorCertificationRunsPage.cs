using Talletix.Data;

namespace Talletix.RemoteOps;

/// <summary>
/// Paged certification run records.
/// </summary>
public sealed record RemoteOpsExtractorCertificationRunsPage(
    string WorkspaceName,
    string WorkspacePath,
    bool StoreOpen,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore,
    RemoteOpsExtractorDiagnosticsSummary Diagnostics,
    IReadOnlyList<ExtractorCertificationRunRecord> Items);
