/*
 * Immutable records for one timestamped telemetry snapshot, where a top-level record groups
 * per-area metric records with a degraded flag and error messages.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Services;

/// <summary>
/// Positional record with no defaults, so every metrics section, Degraded and Errors must be passed
/// at construction.
/// </summary>
public sealed record OperationalTelemetryMetricsSnapshot(
    int SchemaVersion,
    DateTimeOffset GeneratedAt,
    OperationalTelemetryNodeMetrics Node,
    OperationalTelemetryHostMetrics Host,
    OperationalTelemetryWorkspaceMetrics Workspace,
    OperationalTelemetryHealthMetrics Health,
    OperationalTelemetryWorkerMetrics Workers,
    OperationalTelemetryTaskMetrics Tasks,
    OperationalTelemetryQueueMetrics Queues,
    OperationalTelemetryLedgerMetrics Ledger,
    OperationalTelemetryCapturedResultMetrics CapturedResults,
    OperationalTelemetryRemoteOpsMetrics RemoteOps,
    bool Degraded,
    IReadOnlyList<string> Errors);

public sealed record OperationalTelemetryNodeMetrics(
    string NodeId,
    string NodeName,
    string NodeRole,
    string MachineName);
