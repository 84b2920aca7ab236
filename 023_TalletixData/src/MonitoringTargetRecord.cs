namespace Talletix.Data;

using System;
using System.Collections.Generic;

/// <summary>
/// Represents current monitoring state for a tracked source or descriptor.
/// </summary>
/// <param name="Id">Stable target identifier.</param>
/// <param name="TargetKind">Target kind.</param>
/// <param name="Label">Display label.</param>
/// <param name="SourcePath">Tracked source path.</param>
/// <param name="Profile">Monitoring profile.</param>
/// <param name="SourceKind">Executable source kind, when present.</param>
/// <param name="SourceUrl">Executable source URL, when present.</param>
/// <param name="SourceLabel">Executable source label, when present.</param>
/// <param name="ExecutionFamily">Executable family, when present.</param>
/// <param name="Policy">Saved monitoring policy.</param>
/// <param name="DescriptorValid">Whether descriptor validation passed.</param>
/// <param name="ExecutionReady">Whether execution is ready.</param>
/// <param name="MonitoringEligible">Whether monitoring is eligible.</param>
/// <param name="IngestionEligible">Whether ingestion is eligible.</param>
/// <param name="DueState">Current due state.</param>
/// <param name="DueReason">Reason for the current due state.</param>
/// <param name="NextDueAt">Next due time, when known.</param>
/// <param name="LastObservedAt">Latest observation time, when known.</param>
/// <param name="LastSuccessfulAt">Latest successful observation time, when known.</param>
/// <param name="LatestObservationId">Latest observation identifier.</param>
/// <param name="LatestMode">Latest observation mode.</param>
/// <param name="LatestStatus">Latest observation status.</param>
/// <param name="LatestHealthState">Latest observation health state.</param>
/// <param name="LatestItemCount">Latest item count, when known.</param>
/// <param name="ConsecutiveFailureCount">Consecutive failed observations.</param>
/// <param name="ObservationBasis">Basis used for due-state evaluation.</param>
/// <param name="Diagnostics">Ordered diagnostics.</param>
public sealed record MonitoringTargetRecord(
    string Id,
    string TargetKind,
    string Label,
    string SourcePath,
    string Profile,
    string? SourceKind,
    string? SourceUrl,
    string? SourceLabel,
    string? ExecutionFamily,
    MonitoringPolicy Policy,
    bool DescriptorValid,
    bool ExecutionReady,
    bool MonitoringEligible,
    bool IngestionEligible,
    string DueState,
    string DueReason,
    DateTimeOffset? NextDueAt,
    DateTimeOffset? LastObservedAt,
    DateTimeOffset? LastSuccessfulAt,
    string? LatestObservationId,
    string? LatestMode,
    string? LatestStatus,
    string? LatestHealthState,
    int? LatestItemCount,
    int ConsecutiveFailureCount,
    string ObservationBasis,
    IReadOnlyList<MonitoringTargetDiagnostic> Diagnostics);
