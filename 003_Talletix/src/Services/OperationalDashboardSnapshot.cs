namespace Talletix.Services;

using System.Collections.Generic;
using System;

/// <summary>
/// Represents a point-in-time operational dashboard summary.
/// </summary>
/// <param name="Version">Monotonic version that is incremented when the snapshot changes.</param>
/// <param name="GeneratedAt">UTC timestamp for when the snapshot was generated.</param>
/// <param name="ApplicationVersion">Release version of the running application.</param>
/// <param name="ApplicationStartedAt">Process start timestamp captured by the running application.</param>
/// <param name="DashboardBindAddress">Effective local bind address used by the embedded dashboard server.</param>
/// <param name="DashboardPort">Configured TCP port used by the embedded dashboard server.</param>
/// <param name="DashboardUrl">Observer URL where the embedded dashboard is reachable when it is available.</param>
/// <param name="Degraded">True when the dashboard is showing last-known or fallback data.</param>
/// <param name="Queues">Recent queue summaries sorted for display.</param>
/// <param name="TotalQueueCount">Total number of queues available before applying the configured limit.</param>
/// <param name="QueueLimit">Maximum number of queue rows included in the snapshot.</param>
/// <param name="QueuesTruncated">True when <paramref name="Queues"/> does not contain every available queue summary.</param>
/// <param name="QueuePendingCount">Total number of enqueued tasks across all queues.</param>
/// <param name="QueueCheckedOutCount">Total number of running tasks across all queues.</param>
/// <param name="QueueCompletedCount">Total number of completed tasks across all queues.</param>
/// <param name="QueueDeadLetterCount">Total number of failed tasks across all queues.</param>
/// <param name="QueueTotalsByState">Total underlying task counts across every discovered queue bucket.</param>
/// <param name="WorkerPools">Recent worker pool summaries sorted for display.</param>
/// <param name="TotalWorkerPoolCount">Total number of worker pools available before applying the configured limit.</param>
/// <param name="WorkerPoolLimit">Maximum number of worker pool rows included in the snapshot.</param>
/// <param name="WorkerPoolsTruncated">True when <paramref name="WorkerPools"/> does not contain every available worker pool summary.</param>
/// <param name="WorkerPoolCountsByStatus">Snapshot counts grouped by worker pool status.</param>
/// <param name="WorkerPoolRunningCount">Number of worker pools currently running.</param>
/// <param name="WorkerPoolPausedCount">Number of worker pools currently paused.</param>
/// <param name="WorkerPoolFailedCount">Number of worker pools currently failed.</param>
/// <param name="WorkerPoolIdleCount">Number of worker pools currently idle.</param>
/// <param name="WorkerPoolStoppedCount">Number of worker pools currently stopped.</param>
/// <param name="WorkerPoolStalledCount">Number of running worker pools that appear stalled based on heartbeat age.</param>
/// <param name="RecentRuns">Recent workflow-run summaries from the persistent ledger.</param>
/// <param name="RecentRunsTotalCount">Total number of run-history records available before applying the configured limit.</param>
/// <param name="RecentRunsLimit">Maximum number of run-history rows included in the snapshot.</param>
/// <param name="RecentRunsTruncated">True when <paramref name="RecentRuns"/> does not contain every available run-history summary.</param>
/// <param name="RecentFailures">Recent failed/aborted task summaries from the persistent ledger.</param>
/// <param name="RecentFailuresTotalCount">Total number of failure records available before applying the configured limit.</param>
/// <param name="RecentFailuresLimit">Maximum number of failure rows included in the snapshot.</param>
/// <param name="RecentFailuresTruncated">True when <paramref name="RecentFailures"/> does not contain every available failure summary.</param>
/// <param name="AttentionItems">Actionable ledger items that currently need operator attention.</param>
/// <param name="AttentionItemsTotalCount">Total number of attention items available before applying the configured limit.</param>
/// <param name="AttentionItemsLimit">Maximum number of attention items included in the snapshot.</param>
/// <param name="AttentionItemsTruncated">True when <paramref name="AttentionItems"/> does not contain every available attention item.</param>
/// <param name="ActiveRunReconciliation">Persisted reconciliation status for the active crawl run, when one is recorded.</param>
/// <param name="ActiveRun">Most recent active workflow-run summary, if one is still recorded in the ledger.</param>
/// <param name="TaskCountsByStatus">Task totals grouped by status from the workspace ledger.</param>
/// <param name="WorkflowLedger">Ledger-wide task totals and item distributions for the current workspace.</param>
/// <param name="UnreadNotificationCount">Count of unread notifications in the active workspace.</param>
public sealed record OperationalDashboardSnapshot(
    long Version,
    DateTimeOffset GeneratedAt,
    string WorkspaceName,
    string WorkspacePath,
    string ActiveWorkflowName,
    IReadOnlyList<OperationalQueueSummary> Queues,
    IReadOnlyList<OperationalWorkerPoolSummary> WorkerPools,
    IReadOnlyDictionary<string, int> TaskCountsByStatus,
    OperationalWorkflowLedgerSummary WorkflowLedger,
    int UnreadNotificationCount,
    IReadOnlyList<string> Errors,
    IReadOnlyList<OperationalWorkflowRunSummary>? RecentRuns = null,
    IReadOnlyList<OperationalTaskFailure>? RecentFailures = null,
    IReadOnlyList<OperationalAttentionItem>? AttentionItems = null,
    OperationalCrawlReconciliation? ActiveRunReconciliation = null,
    OperationalWorkflowRunSummary? ActiveRun = null,
    string? ApplicationVersion = null,
    DateTimeOffset? ApplicationStartedAt = null,
    string? DashboardBindAddress = null,
    int DashboardPort = 0,
    string? DashboardUrl = null,
    bool Degraded = false,
    int TotalQueueCount = 0,
    int QueueLimit = 0,
    bool QueuesTruncated = false,
    int QueuePendingCount = 0,
    int QueueCheckedOutCount = 0,
    int QueueCompletedCount = 0,
    int QueueDeadLetterCount = 0,
    IReadOnlyDictionary<string, int>? QueueTotalsByState = null,
    int TotalWorkerPoolCount = 0,
    int WorkerPoolLimit = 0,
    bool WorkerPoolsTruncated = false,
    IReadOnlyDictionary<string, int>? WorkerPoolCountsByStatus = null,
    int WorkerPoolRunningCount = 0,
    int WorkerPoolPausedCount = 0,
    int WorkerPoolFailedCount = 0,
    int WorkerPoolIdleCount = 0,
    int WorkerPoolStoppedCount = 0,
    int WorkerPoolStalledCount = 0,
    int RecentRunsTotalCount = 0,
    int RecentRunsLimit = 0,
    bool RecentRunsTruncated = false,
    int RecentFailuresTotalCount = 0,
    int RecentFailuresLimit = 0,
    bool RecentFailuresTruncated = false,
    int AttentionItemsTotalCount = 0,
    int AttentionItemsLimit = 0,
    bool AttentionItemsTruncated = false,
    DashboardNodeIdentity? NodeIdentity = null,
    string? NodeId = null,
    string? NodeName = null,
    string? NodeRole = null,
    string? MachineName = null,
    string? ObserverUrl = null
);
