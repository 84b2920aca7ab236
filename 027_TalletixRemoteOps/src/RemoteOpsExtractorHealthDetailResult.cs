using Talletix.Data;

namespace Talletix.RemoteOps;

/// <summary>
/// Read-only detail for one certification health record.
/// </summary>
public sealed record RemoteOpsExtractorHealthDetailResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool StoreOpen,
    DateTimeOffset GeneratedAt,
    TimeSpan StaleAfter,
    bool Found,
    string Id,
    ExtractorCertificationHealthRecord? Item,
    RemoteOpsExtractorDiagnosticsSummary Diagnostics);
