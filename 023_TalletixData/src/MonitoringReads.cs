/*
 * Describes a paged, filtered query over monitoring targets and the result it returns, which pairs
 * one page of targets with workspace state, counts, paging values and diagnostics.
 */
namespace Talletix.Data;
/// <summary>
/// The defaults ask for the first 100 targets, with every filter unset and DueOnly off.
/// </summary>
public sealed record MonitoringTargetQuery(int Skip = 0, int Take = 100, string? Id = null, string? Search = null, string? TargetKind = null, string? Lifecycle = null, string? DueState = null, bool? Enabled = null, bool DueOnly = false, DateTimeOffset? AsOf = null);
public sealed record MonitoringTargetReadResult(string WorkspaceName, bool WorkspaceOpen, bool OperationsOpen, DateTimeOffset GeneratedAt, int ExtractorDescriptorCount, int SourceMonitorCount, int TotalCount, int FilteredCount, int Skip, int Take, bool HasMore, int DiagnosticCount, bool DiagnosticsTruncated, IReadOnlyList<MonitoringTargetRecord> Items, IReadOnlyList<MonitoringTargetDiagnostic> Diagnostics);
