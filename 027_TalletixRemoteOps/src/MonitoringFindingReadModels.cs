namespace Talletix.RemoteOps;

using Talletix.Data;

/// <summary>
/// Represents a bounded monitoring-finding read result for remote-operational automation.
/// </summary>
/// <param name="WorkspaceName">The current workspace name.</param>
/// <param name="WorkspaceOpen">Whether a workspace is currently open.</param>
/// <param name="OperationsOpen">Whether the operations database is open.</param>
/// <param name="TotalCount">The total number of matching rows before pagination.</param>
/// <param name="Skip">The number of matching rows skipped.</param>
/// <param name="Take">The requested page size.</param>
/// <param name="HasMore">Whether more rows exist beyond the returned page.</param>
/// <param name="Items">The returned finding summaries.</param>
public sealed record RemoteOpsMonitoringFindingPage(
    string? WorkspaceName,
    bool WorkspaceOpen,
    bool OperationsOpen,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<MonitoringFindingSummaryRecord> Items);

/// <summary>
/// Represents a single-finding detail read result for remote-operational automation.
/// </summary>
/// <param name="WorkspaceName">The current workspace name.</param>
/// <param name="WorkspaceOpen">Whether a workspace is currently open.</param>
/// <param name="OperationsOpen">Whether the operations database is open.</param>
/// <param name="Found">Whether the requested finding existed.</param>
/// <param name="Item">The returned finding detail when found.</param>
public sealed record RemoteOpsMonitoringFindingDetailResult(
    string? WorkspaceName,
    bool WorkspaceOpen,
    bool OperationsOpen,
    bool Found,
    MonitoringFindingRecord? Item);
