namespace Talletix.Services;

/// <summary>
/// Captured result counts for the active workflow or workspace; QueryError is set when the
/// query failed, and then every count is 0.
/// </summary>
public sealed record OperationalTelemetryCapturedResultMetrics(
    bool WorkspaceOpen,
    int TotalCount,
    int CompletedCount,
    int FailedCount,
    int CancelledCount,
    int PayloadTooLargeCount,
    IReadOnlyDictionary<string, int> CountsByStatus,
    IReadOnlyDictionary<string, int> CountsBySourceKind,
    IReadOnlyDictionary<string, int> CountsByQueue,
    string? QueryError);

/// <summary>
/// Remote Ops audit counts; they are null when no audit repository is available or the query
/// failed.
/// </summary>
public sealed record OperationalTelemetryRemoteOpsMetrics(
    bool Enabled,
    int? AuditTotalCount,
    int? AuditErrorCount,
    int? AuditDeniedCount,
    int? AuditDomainBlockedCount,
    string? QueryError);
