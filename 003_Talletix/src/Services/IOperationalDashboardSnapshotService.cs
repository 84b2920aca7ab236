/*
 * Declares a read-only view of operational state for a dashboard: application version and start
 * time, node identity, bind address, port and URL, a full snapshot, and queries over workflow
 * runs, stage states, queues, worker pools, failures, attention items and crawl reconciliation.
 * Several areas come in two forms, a paged summary and a plain list, with take limits defaulting
 * to 25 or 50. A Version number and an invalidation stream let callers notice changes, and
 * implementations must be disposed.
 */
namespace Talletix.Services;

public interface IOperationalDashboardSnapshotService : IDisposable
{
    long Version { get; }
    string ApplicationVersion { get; }
    DateTimeOffset ApplicationStartedAt { get; }
    string DashboardBindAddress { get; }
    int DashboardPort { get; }
    string DashboardUrl { get; }
    DashboardNodeIdentity NodeIdentity { get; }

    OperationalDashboardSnapshot GetSnapshot(bool forceReload = false);
    AppWorkspaceStatusDto GetAppWorkspaceStatus();
    OperationalListPage<OperationalWorkflowRunSummary> GetRunSummary(int take = 25);
    IReadOnlyList<OperationalWorkflowRunSummary> GetRuns(int take = 25);
    OperationalWorkflowRunDetail? GetRun(string runId);
    IReadOnlyList<OperationalWorkflowStageStateCount> GetRunStageStateCounts(string runId);
    IReadOnlyList<OperationalWorkflowStageStateCount> GetStageStateCounts(string runId);
    OperationalQueueSummaryPage GetQueueSummary();
    IReadOnlyList<OperationalQueueSummary> GetQueues();
    OperationalWorkerPoolSummaryPage GetWorkerSummary();
    IReadOnlyList<OperationalWorkerPoolSummary> GetWorkers();
    OperationalListPage<OperationalTaskFailure> GetRecentFailureSummary(int take = 25);
    IReadOnlyList<OperationalTaskFailure> GetRecentFailures(int take = 25);
    OperationalListPage<OperationalAttentionItem> GetAttentionSummary(string? runId = null, int take = 50);
    OperationalListPage<OperationalAttentionItem> GetRunAttentionSummary(string runId, int take = 50);
    IReadOnlyList<OperationalAttentionItem> GetAttentionItems(string? runId = null, int take = 50);
    OperationalCrawlReconciliation? GetReconciliation(string runId);
    IObservable<OperationalDashboardInvalidation> ObserveInvalidations();
}
