/*
 * Immutable records returned by the Remote Ops audit handler: per-entry summaries and details, a
 * paged list, and an aggregate summary built from named counts. The handler fills Domain, Kind and
 * Risk with empty strings rather than null.
 */
using System.Collections.Generic;

namespace Talletix.RemoteOps;

public sealed record RemoteOpsAuditCount(string Name, int Count);

public sealed record RemoteOpsAuditEntrySummary(
    string Id,
    System.DateTime Timestamp,
    string Method,
    string Domain,
    string Kind,
    string Risk,
    IReadOnlyList<string> Effects,
    bool IsError,
    bool IsDenied,
    bool IsDomainBlocked,
    string? ErrorMessage,
    long DurationMs,
    string? SessionId,
    string? ClientInfo,
    string? ConnectionId,
    string? TaskId,
    string? HostMode,
    string? NodeId,
    string? NodeName,
    string? WorkspaceName,
    string? ActiveWorkflowName);

/// <summary>
/// Adds Source, the stored parameters and result, and WorkspacePath to the summary fields.
/// </summary>
public sealed record RemoteOpsAuditEntryDetail(
    string Id,
    System.DateTime Timestamp,
    string Source,
    string Method,
    string Domain,
    string Kind,
    string Risk,
    IReadOnlyList<string> Effects,
    string? RedactedParameters,
    string? RedactedResult,
    bool IsError,
    bool IsDenied,
    bool IsDomainBlocked,
    string? ErrorMessage,
    long DurationMs,
    string? SessionId,
    string? ClientInfo,
    string? ConnectionId,
    string? TaskId,
    string? HostMode,
    string? NodeId,
    string? NodeName,
    string? WorkspaceName,
    string? WorkspacePath,
    string? ActiveWorkflowName);

/// <summary>
/// Total counts all remoteOps entries and FilteredTotal only those matching the filters; HasMore is
/// true while Skip plus the item count is below FilteredTotal.
/// </summary>
public sealed record RemoteOpsAuditEntriesPage(
    IReadOnlyList<RemoteOpsAuditEntrySummary> Items,
    int Total,
    int FilteredTotal,
    int Skip,
    int Take,
    bool HasMore);

/// <summary>
/// Each breakdown holds at most the handler's group limit of 25 named groups, with blank names
/// removed.
/// </summary>
public sealed record RemoteOpsAuditSummary(
    int Total,
    int Errors,
    int Denied,
    int DomainBlocked,
    IReadOnlyList<RemoteOpsAuditCount> Methods,
    IReadOnlyList<RemoteOpsAuditCount> Domains,
    IReadOnlyList<RemoteOpsAuditCount> Kinds,
    IReadOnlyList<RemoteOpsAuditCount> Risks,
    IReadOnlyList<RemoteOpsAuditEntrySummary> RecentHighRisk);
