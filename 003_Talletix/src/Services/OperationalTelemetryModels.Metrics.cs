/*
 * Immutable positional records carry a snapshot of workspace, health and worker state and hold no
 * logic; record equality compares the list and dictionary members by reference, not by content.
 */
namespace Talletix.Services;

public sealed record OperationalTelemetryWorkspaceMetrics(
    bool Open,
    string? Name,
    string? Path,
    string? ActiveWorkflowName,
    string? ActiveRunId,
    string? ActiveRunStatus);

public sealed record OperationalTelemetryHealthMetrics(
    bool Up,
    bool Degraded,
    IReadOnlyList<string> Errors);

/// <summary>
/// The per-status counts appear both as separate values and in CountsByStatus, and the record does
/// not check that they agree.
/// </summary>
public sealed record OperationalTelemetryWorkerMetrics(
    bool Running,
    bool Paused,
    int TotalCount,
    int RunningCount,
    int PausedCount,
    int FailedCount,
    int IdleCount,
    int StoppedCount,
    int StalledCount,
    int ActiveWorkerCount,
    int ActiveRunOneCount,
    int InFlightItemCount,
    IReadOnlyDictionary<string, int> CountsByStatus);
