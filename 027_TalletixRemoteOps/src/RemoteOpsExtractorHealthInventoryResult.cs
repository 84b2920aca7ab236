namespace Talletix.RemoteOps;

/// <summary>
/// Remote-ready response payload for extractor certification health inventory.
/// </summary>
public sealed record RemoteOpsExtractorHealthInventoryResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool StoreOpen,
    DateTimeOffset GeneratedAt,
    TimeSpan StaleAfter,
    int DescriptorCount,
    int RunRecordCount,
    int ResultRecordCount,
    int LatestRecordCount,
    int OrphanRecordCount,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore,
    RemoteOpsExtractorDiagnosticsSummary Diagnostics,
    IReadOnlyList<global::Talletix.Data.ExtractorCertificationHealthRecord> Items);
