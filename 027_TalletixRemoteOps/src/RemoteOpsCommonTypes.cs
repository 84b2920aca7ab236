/*
 * Declares two immutable result records for monitoring-target queries. Each pairs workspace and
 * operations state flags and a generation timestamp with either matched target records or
 * aggregate counts, plus a list of diagnostics.
 */
using System.Collections.Generic;
using Talletix.Data;
using Microsoft.AspNetCore.Http;

namespace Talletix.RemoteOps
{
    /// <summary>
    /// Positional record, so its value equality compares the two list properties by reference
    /// rather than by their contents.
    /// </summary>
    public sealed record RemoteOpsMonitoringTargetDetailResult(
        string WorkspaceName,
        bool WorkspaceOpen,
        bool OperationsOpen,
        System.DateTimeOffset GeneratedAt,
        bool Found,
        bool Ambiguous,
        string Id,
        IReadOnlyList<MonitoringTargetRecord> Items,
        IReadOnlyList<MonitoringTargetDiagnostic> Diagnostics);

    /// <summary>
    /// Summarises per-category counts with a Valid flag and diagnostics, but carries no target
    /// records itself.
    /// </summary>
    public sealed record RemoteOpsMonitoringValidationResult(
        string WorkspaceName,
        bool WorkspaceOpen,
        bool OperationsOpen,
        System.DateTimeOffset GeneratedAt,
        int TotalCount,
        int ExtractorCount,
        int SourceMonitorCount,
        int DescriptorValidCount,
        int ExecutionReadyCount,
        int MonitoringEligibleCount,
        int IngestionEligibleCount,
        int ErrorCount,
        int WarningCount,
        int DiagnosticCount,
        bool DiagnosticsTruncated,
        bool Valid,
        IReadOnlyList<MonitoringTargetDiagnostic> Diagnostics);
}
