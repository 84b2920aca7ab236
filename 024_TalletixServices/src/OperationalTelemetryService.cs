/*
 * Builds telemetry event envelopes and metrics reports for this node from the dashboard status and
 * snapshot service, the workspace services, host information and an optional remote-operations
 * audit repository. The public Create methods assemble a field dictionary, and then all of them
 * pass through CreateEnvelope. That method adds node identity, host mode and application version,
 * merges context with the current workspace status, normalizes type, category and severity,
 * truncates text and caps the field count. GetMetricsSnapshot collects status, snapshot,
 * captured-result and audit figures. It turns failures of those queries into warnings and a
 * degraded flag instead of throwing. GetPrometheusMetricsText renders that snapshot as gauge
 * lines. No state is kept between calls, so every call queries its sources again.
 */
using System.Globalization;
using System.Text;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

/// <summary>
/// Only the injected dependencies are held, and every method reads them fresh. Envelopes and
/// metrics therefore reflect the dashboard state at the moment of each call.
/// </summary>
public sealed class OperationalTelemetryService : IOperationalTelemetryService
{
    /// <summary>
    /// Stamped into every envelope and metrics snapshot so consumers can tell which field layout
    /// they received.
    /// </summary>
    public const int SchemaVersion = 1;
    /// <summary>
    /// Caps the field dictionaries at 24 entries. TelemetryDataBuilder stops accepting new names at
    /// this size, and SanitizeData stops copying at this size, so extra fields are dropped without
    /// an error.
    /// </summary>
    public const int MaxDataFields = 24;
    /// <summary>
    /// Strings in data values and envelope messages are cut to this many UTF-16 characters. String
    /// sequences are cut element by element, not as a whole.
    /// </summary>
    public const int MaxDataStringChars = 2048;
    /// <summary>
    /// Counts Prometheus sample lines only; HELP and TYPE lines do not count. Once reached,
    /// AppendGauge writes nothing more.
    /// </summary>
    public const int MaxPrometheusMetricSeries = 500;

    private readonly IOperationalDashboardSnapshotService _dashboard;
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly ITalletixHostInfoProvider _hostInfo;
    /// <summary>
    /// May be null, and it is passed as null to HostedApiEndpointResolver.IsRemoteOpsEnabled when
    /// absent.
    /// </summary>
    private readonly IAppSettingsRepository? _appSettings;
    private readonly TalletixLaunchOptions _launchOptions;
    /// <summary>
    /// When absent, remote-ops counts are reported as null rather than zero, so "no audit source"
    /// differs from "zero audit entries".
    /// </summary>
    private readonly IMcpAuditRepository? _auditRepository;

    public OperationalTelemetryService(
        IOperationalDashboardSnapshotService dashboard,
        WorkspaceServiceManager workspaceServices,
        ITalletixHostInfoProvider hostInfo,
        IAppSettingsRepository? appSettings = null,
        TalletixLaunchOptions? launchOptions = null,
        IMcpAuditRepository? auditRepository = null)
    {
        _dashboard = dashboard;
        _workspaceServices = workspaceServices;
        _hostInfo = hostInfo;
        _appSettings = appSettings;
        // A missing options object falls back to the Disabled preset, so the field is never null.
        _launchOptions = launchOptions ?? TalletixLaunchOptions.Disabled;
        _auditRepository = auditRepository;
    }

    /// <summary>
    /// Builds a status or heartbeat envelope from the app workspace status. Any value missing or
    /// non-positive in that status falls back to the dashboard service's own properties. The status
    /// text becomes both the message and the "status" field. A failed status query leaves info
    /// null, records one error, marks the envelope degraded and raises its severity to warning.
    /// </summary>
    public OperationalTelemetryEnvelope CreateStatusEnvelope(string status)
    {
        // statusErrors is empty when the query succeeds and holds one message when it throws. It
        // drives both the degraded field and the severity below.
        var info = TryGetAppWorkspaceStatus(out var statusErrors);
        var data = new TelemetryDataBuilder()
            .Add("status", status)
            .Add("version", info?.Version > 0 ? info.Version : _dashboard.Version)
            .Add("workspaceOpen", info?.WorkspaceOpen ?? false)
            .Add("workersRunning", info?.WorkersRunning ?? false)
            .Add("workersPaused", info?.WorkersPaused ?? false)
            .Add("runningTaskCount", info?.RunningTaskCount ?? 0)
            .Add("unreadNotificationCount", info?.UnreadNotificationCount ?? 0)
            .Add("degraded", info?.Degraded == true || statusErrors.Count > 0)
            .Add("errors", info?.Errors ?? statusErrors)
            .Add("applicationStartedAt", info?.ApplicationStartedAt ?? _dashboard.ApplicationStartedAt)
            .Add("dashboardBindAddress", info?.DashboardBindAddress ?? _dashboard.DashboardBindAddress)
            .Add("dashboardPort", info?.DashboardPort > 0 ? info.DashboardPort : _dashboard.DashboardPort)
            .Add("dashboardUrl", info?.DashboardUrl ?? _dashboard.DashboardUrl)
            .Add("activeRunId", info?.ActiveRun?.Id)
            .Add("activeRunStatus", info?.ActiveRun?.Status)
            .Build();

        // The event type is chosen case-insensitively. For example, "Heartbeat" gives "heartbeat"
        // while "stopping" gives "status", and the message keeps the original text either way.
        return CreateEnvelope(
            DateTimeOffset.UtcNow,
            string.Equals(status, "heartbeat", StringComparison.OrdinalIgnoreCase) ? "heartbeat" : "status",
            "system",
            statusErrors.Count > 0 || info?.Degraded == true ? "warning" : "info",
            source: "remoteOps.sse",
            message: status,
            data: data,
            context: new OperationalTelemetryContext(
                WorkspaceName: info?.WorkspaceName,
                WorkspacePath: info?.WorkspacePath,
                ActiveWorkflowName: info?.ActiveWorkflowName,
                RunId: info?.ActiveRun?.Id,
                TaskId: null,
                QueueName: null,
                QueueItemKey: null,
                ToolName: null,
                ResultId: null));
    }

    /// <summary>
    /// Severity is fixed at "debug" and the invalidation reason doubles as the message. No context
    /// is passed, so workspace and run fields come from the current status in MergeContext.
    /// </summary>
    public OperationalTelemetryEnvelope CreateDashboardInvalidatedEnvelope(OperationalDashboardInvalidation invalidation)
    {
        var data = new TelemetryDataBuilder()
            .Add("version", invalidation.Version)
            .Add("reason", invalidation.Reason)
            .Build();

        return CreateEnvelope(
            invalidation.OccurredAt,
            "dashboard.invalidated",
            "system",
            "debug",
            "OperationalDashboardSnapshotService",
            invalidation.Reason,
            data);
    }

    /// <summary>
    /// Type, category, severity, message, fields and context are each derived from the event's
    /// runtime type. The source is the event class name, and category is computed from the derived
    /// type string instead of from the event itself.
    /// </summary>
    public OperationalTelemetryEnvelope CreateOperationalEventEnvelope(IOperationalEvent evt)
    {
        var eventType = GetOperationalEventType(evt);
        var context = GetOperationalEventContext(evt);
        return CreateEnvelope(
            evt.OccurredAt,
            eventType,
            GetCategory(eventType),
            GetSeverity(evt),
            evt.GetType().Name,
            GetMessage(evt, eventType),
            data: CreateOperationalEventData(evt),
            context: context);
    }

    /// <summary>
    /// Lets callers supply arbitrary fields. These do not pass through TelemetryDataBuilder, but
    /// SanitizeData in CreateEnvelope still trims keys, caps the count and truncates strings.
    /// </summary>
    public OperationalTelemetryEnvelope CreateCustomEnvelope(
        DateTimeOffset occurredAt,
        string eventType,
        string category,
        string severity,
        string source,
        string? message,
        IReadOnlyDictionary<string, object?> data,
        OperationalTelemetryContext? context = null)
    {
        return CreateEnvelope(occurredAt, eventType, category, severity, source, message, data, context);
    }

    /// <summary>
    /// Collects a full metrics report in which every source may be missing. App workspace status is
    /// preferred, then the dashboard snapshot, then the dashboard service's own properties.
    /// Failures of the status, snapshot, captured-result and audit queries become warning strings,
    /// and any warning marks the report degraded.
    /// </summary>
    public OperationalTelemetryMetricsSnapshot GetMetricsSnapshot()
    {
        // One shared list collects messages from each loader, so the order of the loader calls
        // decides the order of the warnings.
        var errors = new List<string>();
        var info = TryGetAppWorkspaceStatus(out var statusErrors);
        errors.AddRange(statusErrors);
        var snapshot = TryGetSnapshot(errors);

        // The identity chain ends in a placeholder whose node id, name and machine name are all
        // "unknown", so the report always has a node.
        var identity = info?.NodeIdentity
            ?? snapshot?.NodeIdentity
            ?? _dashboard.NodeIdentity
            ?? new DashboardNodeIdentity("unknown", "unknown", null, "unknown");

        var hostInfo = _hostInfo.Current;
        // Task counts exist only in the snapshot; a missing snapshot yields an empty
        // case-insensitive map and zero totals.
        var taskCounters = snapshot?.TaskCountsByStatus ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Worker status counts prefer the status DTO and fall back to the snapshot's pool counts.
        var workerCounters = info?.WorkerCountsByStatus ?? snapshot?.WorkerPoolCountsByStatus
            ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var captured = LoadCapturedResultMetrics(errors);
        var remoteOps = LoadRemoteOpsMetrics(errors);
        // Ordinal de-duplication keeps one copy of identical messages.
        var warnings = errors.Distinct(StringComparer.Ordinal).ToArray();
        // A report is degraded if the status, the snapshot or any loader warning says so. For
        // example, a healthy status with a failed audit query still yields degraded = true.
        var degraded = info?.Degraded == true || snapshot?.Degraded == true || warnings.Length > 0;

        // Because == binds tighter than ??, WorkspaceOpen falls back to "snapshot has a workspace
        // name". Likewise, Running and Paused fall back to "snapshot pool count above zero", which
        // is false when the snapshot is missing. Up is always true in this report. The
        // active-worker, run-one and in-flight totals are summed over the snapshot pools only. The
        // running task count falls back to the "Running" entry in the task counters, and the total
        // known task count sums all of those counters.
        return new OperationalTelemetryMetricsSnapshot(
            SchemaVersion,
            DateTimeOffset.UtcNow,
            new OperationalTelemetryNodeMetrics(identity.NodeId, identity.NodeName, identity.NodeRole, identity.MachineName),
            new OperationalTelemetryHostMetrics(
                hostInfo.Mode.ToString(),
                info?.ApplicationVersion ?? snapshot?.ApplicationVersion ?? _dashboard.ApplicationVersion,
                info?.ApplicationStartedAt ?? snapshot?.ApplicationStartedAt ?? _dashboard.ApplicationStartedAt,
                info?.DashboardBindAddress ?? snapshot?.DashboardBindAddress ?? _dashboard.DashboardBindAddress,
                info?.DashboardPort > 0 ? info.DashboardPort : snapshot?.DashboardPort ?? _dashboard.DashboardPort,
                info?.DashboardUrl ?? snapshot?.DashboardUrl ?? _dashboard.DashboardUrl),
            new OperationalTelemetryWorkspaceMetrics(
                info?.WorkspaceOpen ?? snapshot?.WorkspaceName != null,
                info?.WorkspaceName ?? snapshot?.WorkspaceName,
                info?.WorkspacePath ?? snapshot?.WorkspacePath,
                info?.ActiveWorkflowName ?? snapshot?.ActiveWorkflowName,
                info?.ActiveRun?.Id ?? snapshot?.ActiveRun?.Id,
                info?.ActiveRun?.Status ?? snapshot?.ActiveRun?.Status),
            new OperationalTelemetryHealthMetrics(Up: true, degraded, warnings),
            new OperationalTelemetryWorkerMetrics(
                Running: info?.WorkersRunning ?? snapshot?.WorkerPoolRunningCount > 0,
                Paused: info?.WorkersPaused ?? snapshot?.WorkerPoolPausedCount > 0,
                TotalCount: snapshot?.TotalWorkerPoolCount ?? 0,
                RunningCount: info?.WorkerRunningCount ?? snapshot?.WorkerPoolRunningCount ?? 0,
                PausedCount: info?.WorkerPausedCount ?? snapshot?.WorkerPoolPausedCount ?? 0,
                FailedCount: info?.WorkerFailedCount ?? snapshot?.WorkerPoolFailedCount ?? 0,
                IdleCount: info?.WorkerIdleCount ?? snapshot?.WorkerPoolIdleCount ?? 0,
                StoppedCount: info?.WorkerStoppedCount ?? snapshot?.WorkerPoolStoppedCount ?? 0,
                StalledCount: info?.WorkerStalledCount ?? snapshot?.WorkerPoolStalledCount ?? 0,
                ActiveWorkerCount: snapshot?.WorkerPools.Sum(worker => worker.ActiveWorkers) ?? 0,
                ActiveRunOneCount: snapshot?.WorkerPools.Sum(worker => worker.ActiveRunOneCount) ?? 0,
                InFlightItemCount: snapshot?.WorkerPools.Sum(worker => worker.InFlightItems) ?? 0,
                CountsByStatus: NormalizeCounts(workerCounters)),
            new OperationalTelemetryTaskMetrics(
                RunningCount: info?.RunningTaskCount ?? CountByName(taskCounters, "Running"),
                TotalKnownCount: taskCounters.Values.Sum(),
                CountsByStatus: NormalizeCounts(taskCounters)),
            CreateQueueMetrics(snapshot),
            CreateLedgerMetrics(snapshot),
            captured,
            remoteOps,
            degraded,
            warnings);
    }

    /// <summary>
    /// Renders GetMetricsSnapshot as gauges in the Prometheus text format. Every series shares
    /// node, host-mode, workspace and workflow labels, and per-queue series add a queue label.
    /// Output stops once MaxPrometheusMetricSeries sample lines are written.
    /// </summary>
    public string GetPrometheusMetricsText()
    {
        // Each scrape builds a new snapshot, so every dashboard and repository query runs again
        // per request.
        var snapshot = GetMetricsSnapshot();
        var output = new StringBuilder();
        // Blank label values, such as a null workspace name when none is open, are left out of the
        // label set by AppendLabels.
        var labels = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["node_id"] = snapshot.Node.NodeId,
            ["node_name"] = snapshot.Node.NodeName,
            ["host_mode"] = snapshot.Host.HostMode,
            ["workspace"] = snapshot.Workspace.Name,
            ["workflow"] = snapshot.Workspace.ActiveWorkflowName
        };

        // The count is shared across all AppendGauge calls by reference and counts sample lines
        // written.
        var count = 0;
        // Metric names whose HELP and TYPE lines are written; each is written once.
        var described = new HashSet<string>(StringComparer.Ordinal);
        // The twelve node-level gauges come first, so they are always written before any per-queue
        // series can use up the cap.
        AppendGauge(output, described, "talletix_node_up", "Whether the Talletix node telemetry surface is up.", labels, snapshot.Health.Up ? 1 : 0, ref count);
        AppendGauge(output, described, "talletix_node_degraded", "Whether the Talletix node reports degraded health.", labels, snapshot.Degraded ? 1 : 0, ref count);
        AppendGauge(output, described, "talletix_workers_running", "Number of running worker pools.", labels, snapshot.Workers.RunningCount, ref count);
        AppendGauge(output, described, "talletix_workers_paused", "Number of paused worker pools.", labels, snapshot.Workers.PausedCount, ref count);
        AppendGauge(output, described, "talletix_worker_loops_active", "Number of live worker pool polling loops.", labels, snapshot.Workers.ActiveWorkerCount, ref count);
        AppendGauge(output, described, "talletix_worker_items_in_flight", "Number of queue items currently executing in worker contexts.", labels, snapshot.Workers.InFlightItemCount, ref count);
        AppendGauge(output, described, "talletix_tasks_running", "Number of running script or worker tasks.", labels, snapshot.Tasks.RunningCount, ref count);
        // This reads the dashboard status a further time, outside the snapshot, and reports 0 when
        // that read fails.
        AppendGauge(output, described, "talletix_notifications_unread", "Number of unread local notifications.", labels, TryReadUnreadNotificationCount(), ref count);
        AppendGauge(output, described, "talletix_queue_pending_total", "Total pending queue items across bounded queue summaries.", labels, snapshot.Queues.PendingCount, ref count);
        AppendGauge(output, described, "talletix_queue_dead_letter_total", "Total dead-letter queue items across bounded queue summaries.", labels, snapshot.Queues.DeadLetterCount, ref count);
        AppendGauge(output, described, "talletix_ledger_active_run", "Whether an active workflow run is known.", labels, snapshot.Workspace.ActiveRunId != null ? 1 : 0, ref count);
        AppendGauge(output, described, "talletix_captured_results_total", "Captured result records for the active workflow or workspace.", labels, snapshot.CapturedResults.TotalCount, ref count);

        // The audit gauge is left out when the count is null, which happens when no audit
        // repository exists or its query failed.
        if (snapshot.RemoteOps.AuditTotalCount is { } auditCount)
            AppendGauge(output, described, "talletix_remote_ops_audit_total", "Remote Ops audit entries.", labels, auditCount, ref count);

        foreach (var queue in snapshot.Queues.Items)
        {
            // This check only stops new queues. AppendGauge re-checks per line, so with a count of
            // 499 a queue writes its pending line but not its dead-letter line.
            if (count >= MaxPrometheusMetricSeries)
                break;
            // Each queue gets its own copy of the labels so that the "queue" entry does not leak
            // into the shared label set.
            var queueLabels = labels.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            queueLabels["queue"] = queue.QueueName;
            AppendGauge(output, described, "talletix_queue_pending", "Pending items by queue.", queueLabels, queue.PendingCount, ref count);
            AppendGauge(output, described, "talletix_queue_dead_letter", "Dead-letter items by queue.", queueLabels, queue.DeadLetterCount, ref count);
        }

        return output.ToString();
    }

    /// <summary>
    /// Builds the final envelope. It fetches the app workspace status again and ignores its errors,
    /// then takes the node identity from that status or the dashboard. It merges context,
    /// normalizes type and category to dotted lowercase tokens and maps severity onto a fixed set.
    /// It stamps both the event time and the emission time, and sanitizes the fields.
    /// </summary>
    private OperationalTelemetryEnvelope CreateEnvelope(
        DateTimeOffset occurredAt,
        string eventType,
        string category,
        string severity,
        string source,
        string? message,
        IReadOnlyDictionary<string, object?> data,
        OperationalTelemetryContext? context = null)
    {
        // Errors are discarded here; a failed status only means the identity and context fallbacks
        // are used.
        var status = TryGetAppWorkspaceStatus(out _);
        var identity = status?.NodeIdentity
            ?? _dashboard.NodeIdentity
            ?? new DashboardNodeIdentity("unknown", "unknown", null, "unknown");
        var hostInfo = _hostInfo.Current;
        var mergedContext = MergeContext(status, context);

        return new OperationalTelemetryEnvelope(
            SchemaVersion,
            CreateEventId(eventType, occurredAt),
            NormalizeToken(eventType, "status"),
            NormalizeToken(category, "system"),
            NormalizeSeverity(severity),
            occurredAt,
            DateTimeOffset.UtcNow,
            identity.NodeId,
            identity.NodeName,
            identity.NodeRole,
            identity.MachineName,
            hostInfo.Mode.ToString(),
            status?.ApplicationVersion ?? _dashboard.ApplicationVersion,
            mergedContext.WorkspaceName,
            mergedContext.WorkspacePath,
            mergedContext.ActiveWorkflowName,
            mergedContext.RunId,
            mergedContext.TaskId,
            mergedContext.QueueName,
            mergedContext.QueueItemKey,
            mergedContext.ToolName,
            mergedContext.ResultId,
            TrimToNull(source) ?? "unknown",
            TrimToNull(Truncate(message)),
            SanitizeData(data));
    }

    /// <summary>
    /// Combines explicit context with the current status field by field, and the explicit value
    /// wins. Workspace name and path, active workflow and run id fall back to the status. Task,
    /// queue, queue item, tool and result ids come only from the explicit context. For example, a
    /// task log event carrying only a TaskId still reports the open workspace and active run.
    /// </summary>
    private OperationalTelemetryContext MergeContext(
        AppWorkspaceStatusDto? status,
        OperationalTelemetryContext? context)
    {
        return new OperationalTelemetryContext(
            WorkspaceName: context?.WorkspaceName ?? status?.WorkspaceName,
            WorkspacePath: context?.WorkspacePath ?? status?.WorkspacePath,
            ActiveWorkflowName: context?.ActiveWorkflowName ?? status?.ActiveWorkflowName,
            RunId: context?.RunId ?? status?.ActiveRun?.Id,
            TaskId: context?.TaskId,
            QueueName: context?.QueueName,
            QueueItemKey: context?.QueueItemKey,
            ToolName: context?.ToolName,
            ResultId: context?.ResultId);
    }

    /// <summary>
    /// Wraps the status query so callers never see its exception. They get a null status plus a
    /// one-element error list instead, or an empty list on success.
    /// </summary>
    private AppWorkspaceStatusDto? TryGetAppWorkspaceStatus(out IReadOnlyList<string> errors)
    {
        try
        {
            // The out parameter is set before the call so that the success path returns it already
            // assigned, and the catch block replaces it.
            errors = Array.Empty<string>();
            return _dashboard.GetAppWorkspaceStatus();
        }
        catch (Exception ex)
        {
            errors = new[] { "Dashboard status failed: " + ex.Message };
            return null;
        }
    }

    /// <summary>
    /// Unlike the status wrapper, this adds its failure message to the caller's list and returns
    /// null.
    /// </summary>
    private OperationalDashboardSnapshot? TryGetSnapshot(List<string> errors)
    {
        try
        {
            return _dashboard.GetSnapshot(false);
        }
        catch (Exception ex)
        {
            errors.Add("Dashboard snapshot failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Summarizes captured results for the active workflow. With no repository, the metrics say the
    /// workspace is closed, the counts are zero and no warning is added. If the summary query
    /// throws, the workspace is still reported open with zero counts and the message in QueryError,
    /// and a warning is added, which marks the snapshot degraded.
    /// </summary>
    private OperationalTelemetryCapturedResultMetrics LoadCapturedResultMetrics(List<string> errors)
    {
        var repository = _workspaceServices.CapturedResults;
        if (repository == null)
        {
            return new OperationalTelemetryCapturedResultMetrics(
                WorkspaceOpen: false,
                TotalCount: 0,
                CompletedCount: 0,
                FailedCount: 0,
                CancelledCount: 0,
                PayloadTooLargeCount: 0,
                CountsByStatus: new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                CountsBySourceKind: new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                CountsByQueue: new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                QueryError: null);
        }

        try
        {
            // The filter uses the active workflow name as it is at this moment, which may be null
            // when no workflow is selected.
            var summary = repository.GetSummary(new CapturedResultQuery
            {
                WorkflowName = _workspaceServices.ActiveWorkflowName
            });
            return new OperationalTelemetryCapturedResultMetrics(
                WorkspaceOpen: true,
                TotalCount: summary.FilteredCount,
                CompletedCount: summary.CompletedCount,
                FailedCount: summary.FailedCount,
                CancelledCount: summary.CancelledCount,
                PayloadTooLargeCount: summary.PayloadTooLargeCount,
                CountsByStatus: NormalizeCounts(summary.CountsByStatus),
                CountsBySourceKind: NormalizeCounts(summary.CountsBySourceKind),
                CountsByQueue: NormalizeCounts(summary.CountsByQueue),
                QueryError: null);
        }
        catch (Exception ex)
        {
            errors.Add("Captured result metrics failed: " + ex.Message);
            return new OperationalTelemetryCapturedResultMetrics(
                WorkspaceOpen: true,
                TotalCount: 0,
                CompletedCount: 0,
                FailedCount: 0,
                CancelledCount: 0,
                PayloadTooLargeCount: 0,
                CountsByStatus: new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                CountsBySourceKind: new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                CountsByQueue: new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                QueryError: ex.Message);
        }
    }

    /// <summary>
    /// Reports whether remote operations are enabled and how many remote-ops audit entries exist in
    /// total, with errors, denied and domain-blocked. The enabled flag is computed first and is
    /// kept even when the counts cannot be read.
    /// </summary>
    private OperationalTelemetryRemoteOpsMetrics LoadRemoteOpsMetrics(List<string> errors)
    {
        var enabled = HostedApiEndpointResolver.IsRemoteOpsEnabled(_launchOptions, _appSettings);
        if (_auditRepository == null)
        {
            return new OperationalTelemetryRemoteOpsMetrics(enabled, null, null, null, null, null);
        }

        try
        {
            // All four counts share the remoteOps source filter. Each `with` copy adds one
            // narrowing flag to that filter.
            var baseQuery = new McpAuditQuery(Source: "remoteOps");
            var totalCount = _auditRepository.Count(baseQuery);
            var errorCount = _auditRepository.Count(baseQuery with { ErrorsOnly = true });
            var deniedCount = _auditRepository.Count(baseQuery with { DeniedOnly = true });
            var domainBlockedCount = _auditRepository.Count(baseQuery with { DomainBlockedOnly = true });
            return new OperationalTelemetryRemoteOpsMetrics(
                enabled,
                totalCount,
                errorCount,
                deniedCount,
                domainBlockedCount,
                null);
        }
        catch (Exception ex)
        {
            errors.Add("Remote Ops audit metrics failed: " + ex.Message);
            // If any of the four count queries throws, all counts are reported as null, including
            // counts that already succeeded.
            return new OperationalTelemetryRemoteOpsMetrics(enabled, null, null, null, null, ex.Message);
        }
    }

    /// <summary>
    /// The snapshot's own totals are preferred; only when a total is missing is it summed from the
    /// listed queues. With no snapshot, the list is empty, so every count is 0 and Truncated is
    /// false. An item's TotalCount sums its per-state counts rather than the four named counts.
    /// </summary>
    private static OperationalTelemetryQueueMetrics CreateQueueMetrics(OperationalDashboardSnapshot? snapshot)
    {
        var queues = snapshot?.Queues ?? Array.Empty<OperationalQueueSummary>();
        return new OperationalTelemetryQueueMetrics(
            TotalCount: snapshot?.TotalQueueCount ?? queues.Count,
            PendingCount: snapshot?.QueuePendingCount ?? queues.Sum(queue => queue.PendingCount),
            CheckedOutCount: snapshot?.QueueCheckedOutCount ?? queues.Sum(queue => queue.CheckedOutCount),
            CompletedCount: snapshot?.QueueCompletedCount ?? queues.Sum(queue => queue.CompletedCount),
            DeadLetterCount: snapshot?.QueueDeadLetterCount ?? queues.Sum(queue => queue.DeadLetterCount),
            Truncated: snapshot?.QueuesTruncated ?? false,
            TotalsByState: NormalizeCounts(snapshot?.QueueTotalsByState),
            Items: queues.Select(queue => new OperationalTelemetryQueueItemMetrics(
                QueueName: queue.Name,
                PendingCount: queue.PendingCount,
                CheckedOutCount: queue.CheckedOutCount,
                CompletedCount: queue.CompletedCount,
                DeadLetterCount: queue.DeadLetterCount,
                TotalCount: queue.CountsByState.Values.Sum(),
                CountsByState: NormalizeCounts(queue.CountsByState))).ToArray());
    }

    /// <summary>
    /// A missing snapshot and a snapshot without a ledger both give Available = false with zero
    /// counts and empty maps. Otherwise the counts are copied and the maps are normalized.
    /// </summary>
    private static OperationalTelemetryLedgerMetrics CreateLedgerMetrics(OperationalDashboardSnapshot? snapshot)
    {
        var ledger = snapshot?.WorkflowLedger;
        if (ledger == null)
        {
            return new OperationalTelemetryLedgerMetrics(
                Available: false,
                TotalRuns: 0,
                TotalItems: 0,
                RetryReadyCount: 0,
                ActiveLeaseCount: 0,
                ExpiredLeaseCount: 0,
                AttentionCount: 0,
                RunCountsByStatus: new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                ItemCountsByState: new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                ItemCountsByStage: new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
        }

        return new OperationalTelemetryLedgerMetrics(
            Available: true,
            TotalRuns: ledger.TotalRuns,
            TotalItems: ledger.TotalItems,
            RetryReadyCount: ledger.RetryReadyCount,
            ActiveLeaseCount: ledger.ActiveLeaseCount,
            ExpiredLeaseCount: ledger.ExpiredLeaseCount,
            AttentionCount: ledger.AttentionCount,
            RunCountsByStatus: NormalizeCounts(ledger.RunCountsByStatus),
            ItemCountsByState: NormalizeCounts(ledger.ItemCountsByState),
            ItemCountsByStage: NormalizeCounts(ledger.ItemCountsByStage));
    }

    /// <summary>
    /// Maps an event to a dotted type string, using the first arm that matches. A status change to
    /// Completed, Stopped or Failed becomes "task.finished" and other changes become
    /// "task.updated". A captured result whose Status is exactly "failed" (case-sensitive) becomes
    /// "result.failed" whatever its ChangeKind. A reload that completed with errors becomes
    /// "workspace.runtime.reload.failed". Unmatched events become "status".
    /// </summary>
    private static string GetOperationalEventType(IOperationalEvent evt)
    {
        return evt switch
        {
            ScriptTaskStartedEvent => "task.started",
            ScriptTaskStatusChangedEvent status when IsTerminalTaskStatus(status.Status) => "task.finished",
            ScriptTaskStatusChangedEvent => "task.updated",
            ScriptTaskLogAddedEvent => "task.log",
            ScriptTasksClearedEvent => "task.cleared",
            WorkerPoolStartedEvent => "worker.started",
            WorkerPoolStoppedEvent => "worker.stopped",
            WorkerPoolPausedEvent => "worker.paused",
            WorkerPoolResumedEvent => "worker.resumed",
            WorkerItemStartedEvent => "worker.item.started",
            WorkerItemCompletedEvent => "worker.item.completed",
            WorkerItemFailedEvent => "worker.item.failed",
            CapturedResultChangedEvent result => result.Status == "failed" ? "result.failed" :
                result.ChangeKind == "created" ? "result.created" : "result.updated",
            QueueOperationalEvent => "queue.changed",
            WorkflowLedgerChangedEvent => "ledger.changed",
            WorkflowLedgerOperationalEvent => "ledger.changed",
            WorkspaceFileWrittenEvent => "workspace.file.written",
            WorkspaceRuntimeReloadRequestedEvent => "workspace.runtime.reload.requested",
            WorkspaceRuntimeReloadCompletedEvent completed => completed.Errors.Count > 0 ? "workspace.runtime.reload.failed" : "workspace.runtime.reload.completed",
            WorkspaceRuntimeReloadFailedEvent => "workspace.runtime.reload.failed",
            WorkspaceOpenedEvent => "workspace.opened",
            WorkspaceClosedEvent => "workspace.closed",
            ActiveWorkflowChangedEvent => "workspace.workflow.changed",
            NotificationChangedEvent => "notification.changed",
            _ => "status"
        };
    }

    /// <summary>
    /// Pulls the identifiers each event carries into a context; worker item events put their
    /// QueueItemId into QueueItemKey. Unmatched events give null, so MergeContext then fills the
    /// workspace and run from the current status.
    /// </summary>
    private static OperationalTelemetryContext GetOperationalEventContext(IOperationalEvent evt)
    {
        return evt switch
        {
            ScriptTaskStartedEvent task => new OperationalTelemetryContext(TaskId: task.TaskId, QueueName: task.QueueName, QueueItemKey: task.QueueItemKey, ToolName: task.McpToolName),
            ScriptTaskStatusChangedEvent status => new OperationalTelemetryContext(TaskId: status.TaskId, QueueName: status.QueueName, QueueItemKey: status.QueueItemKey, ToolName: status.McpToolName),
            ScriptTaskLogAddedEvent log => new OperationalTelemetryContext(TaskId: log.TaskId),
            WorkerItemStartedEvent item => new OperationalTelemetryContext(TaskId: item.TaskId, QueueName: item.QueueName, QueueItemKey: item.QueueItemId),
            WorkerItemCompletedEvent item => new OperationalTelemetryContext(TaskId: item.TaskId, QueueName: item.QueueName, QueueItemKey: item.QueueItemId),
            WorkerItemFailedEvent item => new OperationalTelemetryContext(TaskId: item.TaskId, QueueName: item.QueueName, QueueItemKey: item.QueueItemId),
            WorkerPoolStartedEvent item => new OperationalTelemetryContext(QueueName: item.QueueName),
            WorkerPoolStoppedEvent item => new OperationalTelemetryContext(QueueName: item.QueueName),
            QueueOperationalEvent item => new OperationalTelemetryContext(QueueName: item.QueueName),
            CapturedResultChangedEvent result => new OperationalTelemetryContext(ActiveWorkflowName: result.WorkflowName, RunId: result.RunId, TaskId: result.TaskId, QueueName: result.QueueName, QueueItemKey: result.QueueItemKey, ResultId: result.ResultId),
            WorkflowLedgerChangedEvent ledger => new OperationalTelemetryContext(ActiveWorkflowName: ledger.WorkflowName),
            WorkflowLedgerOperationalEvent ledger => new OperationalTelemetryContext(ActiveWorkflowName: ledger.WorkflowName, RunId: ledger.RunId),
            WorkspaceOpenedEvent workspace => new OperationalTelemetryContext(WorkspaceName: workspace.WorkspaceName, WorkspacePath: workspace.WorkspacePath),
            WorkspaceFileWrittenEvent file => new OperationalTelemetryContext(WorkspaceName: file.WorkspaceName, WorkspacePath: file.WorkspacePath),
            WorkspaceRuntimeReloadRequestedEvent reload => new OperationalTelemetryContext(WorkspaceName: reload.WorkspaceName, WorkspacePath: reload.WorkspacePath, ActiveWorkflowName: reload.ActiveWorkflowName),
            WorkspaceRuntimeReloadCompletedEvent reload => new OperationalTelemetryContext(WorkspaceName: reload.WorkspaceName, WorkspacePath: reload.WorkspacePath, ActiveWorkflowName: reload.ActiveWorkflowName),
            WorkspaceRuntimeReloadFailedEvent reload => new OperationalTelemetryContext(WorkspaceName: reload.WorkspaceName, WorkspacePath: reload.WorkspacePath, ActiveWorkflowName: reload.ActiveWorkflowName),
            ActiveWorkflowChangedEvent workflow => new OperationalTelemetryContext(ActiveWorkflowName: workflow.WorkflowName),
            _ => null
        };
    }

    /// <summary>
    /// Picks a category from the event type prefix. The file and runtime prefixes are tested before
    /// the general "workspace." prefix, so "workspace.runtime.reload.failed" gives "runtime" while
    /// "workspace.opened" gives "workspace". Types with no listed prefix, such as "status" or
    /// "notification.changed", fall to "system".
    /// </summary>
    private static string GetCategory(string eventType)
    {
        if (eventType.StartsWith("task.", StringComparison.Ordinal))
            return "task";
        if (eventType.StartsWith("worker.", StringComparison.Ordinal))
            return "worker";
        if (eventType.StartsWith("queue.", StringComparison.Ordinal))
            return "queue";
        if (eventType.StartsWith("ledger.", StringComparison.Ordinal))
            return "ledger";
        if (eventType.StartsWith("result.", StringComparison.Ordinal))
            return "result";
        if (eventType.StartsWith("workspace.file.", StringComparison.Ordinal))
            return "file";
        if (eventType.StartsWith("workspace.runtime.", StringComparison.Ordinal))
            return "runtime";
        if (eventType.StartsWith("workspace.", StringComparison.Ordinal))
            return "workspace";
        if (eventType.StartsWith("audit.", StringComparison.Ordinal))
            return "remoteOps";
        return "system";
    }

    /// <summary>
    /// Assigns severity by event type and state. For reloads, the Errors check comes before
    /// Warnings, so a reload with both is "error". Captured-result status matching is
    /// case-sensitive, so "Failed" falls through to "info". Task logs use their own level.
    /// </summary>
    private static string GetSeverity(IOperationalEvent evt)
    {
        return evt switch
        {
            ScriptTaskStatusChangedEvent { Status: ScriptTaskStatus.Failed } => "error",
            ScriptTaskStatusChangedEvent { Status: ScriptTaskStatus.Stopped } => "warning",
            ScriptTaskLogAddedEvent log => NormalizeLogSeverity(log.Level),
            WorkerItemFailedEvent => "error",
            CapturedResultChangedEvent { Status: "failed" } => "error",
            CapturedResultChangedEvent { Status: "cancelled" } => "warning",
            WorkspaceRuntimeReloadCompletedEvent { Errors.Count: > 0 } => "error",
            WorkspaceRuntimeReloadCompletedEvent { Warnings.Count: > 0 } => "warning",
            WorkspaceRuntimeReloadFailedEvent => "error",
            QueueItemDeadLetteredEvent => "warning",
            _ => "info"
        };
    }

    /// <summary>
    /// Log levels are trimmed and upper-cased before matching, so " warn " gives "warning".
    /// Unrecognized levels, including "INFO", give "info".
    /// </summary>
    private static string NormalizeLogSeverity(string level)
    {
        return level.Trim().ToUpperInvariant() switch
        {
            "TRACE" => "trace",
            "DEBUG" => "debug",
            "WARN" or "WARNING" => "warning",
            "ERROR" => "error",
            "FATAL" or "CRITICAL" => "critical",
            _ => "info"
        };
    }

    /// <summary>
    /// Chooses the human-readable message: error or reason text where the event has it, joined
    /// reload errors or warnings, and otherwise the event type itself. For example, a task status
    /// change to Completed with no error gets the message "task.finished". CreateEnvelope truncates
    /// the result later.
    /// </summary>
    private static string GetMessage(IOperationalEvent evt, string eventType)
    {
        return evt switch
        {
            ScriptTaskStatusChangedEvent status when !string.IsNullOrWhiteSpace(status.Error) => status.Error!,
            ScriptTaskLogAddedEvent log => log.Message,
            WorkerItemFailedEvent item => item.Error,
            QueueChangedEvent queue => queue.Reason,
            QueueItemDeadLetteredEvent queue => queue.Reason,
            WorkflowLedgerChangedEvent ledger => ledger.Reason,
            WorkspaceRuntimeReloadFailedEvent reload => reload.Error,
            WorkspaceRuntimeReloadCompletedEvent { Errors.Count: > 0 } reload => string.Join("; ", reload.Errors),
            WorkspaceRuntimeReloadCompletedEvent reload when reload.Warnings.Count > 0 => string.Join("; ", reload.Warnings),
            _ => eventType
        };
    }

    /// <summary>
    /// Copies each known event's fields into a capped, sanitized dictionary, with one case per
    /// event type. Events with no case get only their class name under "eventKind", which keeps
    /// their data non-empty.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> CreateOperationalEventData(IOperationalEvent evt)
    {
        var data = new TelemetryDataBuilder();
        switch (evt)
        {
            case ScriptTaskStartedEvent task:
                data.Add("taskId", task.TaskId)
                    .Add("name", task.Name)
                    .Add("origin", task.Origin.ToString())
                    .Add("status", task.Status.ToString())
                    .Add("queueName", task.QueueName)
                    .Add("queueItemKey", task.QueueItemKey)
                    .Add("workerIndex", task.WorkerIndex)
                    .Add("mcpToolName", task.McpToolName)
                    .Add("triggerEvent", task.TriggerEvent);
                break;
            case ScriptTaskStatusChangedEvent status:
                data.Add("taskId", status.TaskId)
                    .Add("name", status.Name)
                    .Add("origin", status.Origin.ToString())
                    .Add("status", status.Status.ToString())
                    .Add("error", status.Error)
                    .Add("queueName", status.QueueName)
                    .Add("queueItemKey", status.QueueItemKey)
                    .Add("workerIndex", status.WorkerIndex)
                    .Add("mcpToolName", status.McpToolName)
                    .Add("triggerEvent", status.TriggerEvent);
                break;
            case ScriptTaskLogAddedEvent log:
                data.Add("taskId", log.TaskId)
                    .Add("level", log.Level)
                    .Add("message", log.Message);
                break;
            case ScriptTasksClearedEvent cleared:
                data.Add("removedCount", cleared.RemovedCount);
                break;
            case CapturedResultChangedEvent result:
                data.Add("resultId", result.ResultId)
                    .Add("changeKind", result.ChangeKind)
                    .Add("status", result.Status)
                    .Add("sourceKind", result.SourceKind)
                    .Add("taskId", result.TaskId)
                    .Add("queueName", result.QueueName)
                    .Add("queueItemKey", result.QueueItemKey)
                    .Add("workflowName", result.WorkflowName)
                    .Add("runId", result.RunId)
                    .Add("ledgerItemId", result.LedgerItemId)
                    .Add("payloadTooLarge", result.PayloadTooLarge)
                    .Add("payloadBytes", result.PayloadBytes);
                break;
            case WorkerPoolStartedEvent pool:
                data.Add("queueName", pool.QueueName)
                    .Add("scriptPath", pool.ScriptPath)
                    .Add("concurrency", pool.Concurrency);
                break;
            case WorkerPoolStoppedEvent pool:
                data.Add("queueName", pool.QueueName);
                break;
            case WorkerPoolPausedEvent:
                data.Add("status", "paused");
                break;
            case WorkerPoolResumedEvent:
                data.Add("status", "resumed");
                break;
            case WorkerItemStartedEvent item:
                data.Add("queueName", item.QueueName)
                    .Add("queueItemKey", item.QueueItemId)
                    .Add("taskId", item.TaskId)
                    .Add("workerIndex", item.WorkerIndex);
                break;
            case WorkerItemCompletedEvent item:
                data.Add("queueName", item.QueueName)
                    .Add("queueItemKey", item.QueueItemId)
                    .Add("taskId", item.TaskId)
                    .Add("workerIndex", item.WorkerIndex);
                break;
            case WorkerItemFailedEvent item:
                data.Add("queueName", item.QueueName)
                    .Add("queueItemKey", item.QueueItemId)
                    .Add("taskId", item.TaskId)
                    .Add("workerIndex", item.WorkerIndex)
                    .Add("status", item.Status.ToString())
                    .Add("error", item.Error);
                break;
            case QueueChangedEvent queue:
                data.Add("queueName", queue.QueueName)
                    .Add("reason", queue.Reason);
                break;
            // For the queue item cases, the fixed "reason" tag identifies which queue operation
            // produced the fields, since these events carry no reason text of their own.
            case QueueItemEnqueuedEvent queue:
                data.Add("queueName", queue.QueueName)
                    .Add("reason", "item.enqueued")
                    .Add("priority", queue.Priority)
                    .Add("groupKey", queue.GroupKey);
                break;
            case QueueItemDequeuedEvent queue:
                data.Add("queueName", queue.QueueName)
                    .Add("reason", "item.dequeued")
                    .Add("checkoutId", queue.CheckoutId)
                    .Add("strategy", queue.Strategy);
                break;
            case QueueItemCommittedEvent queue:
                data.Add("queueName", queue.QueueName)
                    .Add("reason", "item.committed")
                    .Add("checkoutId", queue.CheckoutId);
                break;
            case QueueItemAbortedEvent queue:
                data.Add("queueName", queue.QueueName)
                    .Add("reason", "item.aborted")
                    .Add("checkoutId", queue.CheckoutId)
                    .Add("error", queue.Error);
                break;
            case QueueItemDeadLetteredEvent queue:
                // Here the event's own Reason text goes under "message", because "reason" holds
                // the fixed "item.deadLettered" tag.
                data.Add("queueName", queue.QueueName)
                    .Add("reason", "item.deadLettered")
                    .Add("itemId", queue.ItemId)
                    .Add("message", queue.Reason);
                break;
            case QueueItemRetriedEvent queue:
                data.Add("queueName", queue.QueueName)
                    .Add("reason", "item.retried")
                    .Add("itemId", queue.ItemId);
                break;
            case QueueClearedEvent queue:
                data.Add("queueName", queue.QueueName)
                    .Add("reason", "queue.cleared");
                break;
            case WorkflowLedgerChangedEvent ledger:
                data.Add("workflowName", ledger.WorkflowName)
                    .Add("reason", ledger.Reason);
                break;
            case WorkflowRunChangedEvent run:
                data.Add("workflowName", run.WorkflowName)
                    .Add("runId", run.RunId)
                    .Add("status", run.Status);
                break;
            case WorkflowItemChangedEvent item:
                data.Add("workflowName", item.WorkflowName)
                    .Add("runId", item.RunId)
                    .Add("itemId", item.ItemId)
                    .Add("itemKey", item.ItemKey)
                    .Add("stage", item.Stage)
                    .Add("state", item.State);
                break;
            case WorkflowEventAddedEvent evtAdded:
                data.Add("workflowName", evtAdded.WorkflowName)
                    .Add("runId", evtAdded.RunId)
                    .Add("itemId", evtAdded.ItemId)
                    .Add("eventId", evtAdded.EventId)
                    .Add("eventType", evtAdded.EventType);
                break;
            case WorkflowArtifactAddedEvent artifact:
                data.Add("workflowName", artifact.WorkflowName)
                    .Add("runId", artifact.RunId)
                    .Add("itemId", artifact.ItemId)
                    .Add("artifactId", artifact.ArtifactId)
                    .Add("artifactKind", artifact.ArtifactKind);
                break;
            case WorkflowAttentionChangedEvent attention:
                data.Add("workflowName", attention.WorkflowName)
                    .Add("runId", attention.RunId)
                    .Add("reason", "attention.changed");
                break;
            case WorkspaceOpenedEvent workspace:
                data.Add("workspaceName", workspace.WorkspaceName)
                    .Add("workspacePath", workspace.WorkspacePath);
                break;
            case WorkspaceClosedEvent:
                data.Add("status", "workspace.closed");
                break;
            case ActiveWorkflowChangedEvent workflow:
                data.Add("workflowName", workflow.WorkflowName);
                break;
            case NotificationChangedEvent notification:
                data.Add("unreadCount", notification.UnreadCount)
                    .Add("reason", notification.Reason);
                break;
            case WorkspaceFileWrittenEvent file:
                data.Add("workspaceName", file.WorkspaceName)
                    .Add("path", file.Path)
                    .Add("created", file.Created)
                    .Add("size", file.Size)
                    .Add("oldHash", file.OldHash)
                    .Add("newHash", file.NewHash)
                    .Add("reloadRecommended", file.ReloadRecommended)
                    .Add("reloadScope", file.ReloadScope)
                    .Add("clientInvalidations", file.ClientInvalidations);
                break;
            case WorkspaceRuntimeReloadRequestedEvent reload:
                data.Add("workspaceName", reload.WorkspaceName)
                    .Add("activeWorkflowName", reload.ActiveWorkflowName)
                    .Add("scope", reload.Scope)
                    .Add("path", reload.Path)
                    .Add("dryRun", reload.DryRun)
                    .Add("targetCount", reload.TargetCount)
                    .Add("targetPaths", reload.TargetPaths);
                break;
            case WorkspaceRuntimeReloadCompletedEvent reload:
                data.Add("workspaceName", reload.WorkspaceName)
                    .Add("activeWorkflowName", reload.ActiveWorkflowName)
                    .Add("scope", reload.Scope)
                    .Add("path", reload.Path)
                    .Add("dryRun", reload.DryRun)
                    .Add("applied", reload.Applied)
                    .Add("targetCount", reload.TargetCount)
                    .Add("appliedTargetCount", reload.AppliedTargetCount)
                    .Add("failedTargetCount", reload.FailedTargetCount)
                    .Add("changedAreas", reload.ChangedAreas)
                    .Add("clientInvalidations", reload.ClientInvalidations)
                    .Add("warnings", reload.Warnings)
                    .Add("errors", reload.Errors);
                break;
            case WorkspaceRuntimeReloadFailedEvent reload:
                data.Add("workspaceName", reload.WorkspaceName)
                    .Add("activeWorkflowName", reload.ActiveWorkflowName)
                    .Add("scope", reload.Scope)
                    .Add("path", reload.Path)
                    .Add("dryRun", reload.DryRun)
                    .Add("error", reload.Error);
                break;
            default:
                data.Add("eventKind", evt.GetType().Name);
                break;
        }

        return data.Build();
    }

    /// <summary>
    /// Completed, Stopped and Failed count as terminal; this decides between "task.finished" and
    /// "task.updated".
    /// </summary>
    private static bool IsTerminalTaskStatus(ScriptTaskStatus status)
    {
        return status is ScriptTaskStatus.Completed or ScriptTaskStatus.Stopped or ScriptTaskStatus.Failed;
    }

    /// <summary>
    /// Re-sanitizes a finished field map at envelope time. Keys are trimmed, and blank keys are
    /// skipped without counting toward the cap. Keys that become equal after trimming, such as "
    /// id" and "id", collapse into one entry, and the later value wins. Copying stops once 24 keys
    /// are kept.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> SanitizeData(IReadOnlyDictionary<string, object?> data)
    {
        var sanitized = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (rawKey, rawValue) in data)
        {
            if (sanitized.Count >= MaxDataFields)
                break;
            var key = TrimToNull(rawKey);
            if (key == null)
                continue;
            sanitized[key] = SanitizeValue(rawValue);
        }

        return sanitized;
    }

    /// <summary>
    /// Strings are cut to MaxDataStringChars, so a 3000-character value keeps its first 2048
    /// characters. Any string sequence is copied into a new array with each element cut, and null
    /// elements stay null. Every other value, including nested non-string collections, is returned
    /// as is.
    /// </summary>
    private static object? SanitizeValue(object? value)
    {
        return value switch
        {
            null => null,
            string text => Truncate(text),
            IReadOnlyList<string> strings => strings.Select(Truncate).ToArray(),
            IEnumerable<string> strings => strings.Select(Truncate).ToArray(),
            _ => value
        };
    }

    /// <summary>
    /// Any failure, including a null status, yields 0, so the notification gauge never breaks a
    /// scrape.
    /// </summary>
    private int TryReadUnreadNotificationCount()
    {
        try
        {
            return _dashboard.GetAppWorkspaceStatus().UnreadNotificationCount;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// A null map yields an empty one. Entries with blank keys are dropped, and the rest are copied
    /// into a case-insensitive map. Two keys that differ only in case, such as "Running" and
    /// "running", make ToDictionary throw an ArgumentException.
    /// </summary>
    private static IReadOnlyDictionary<string, int> NormalizeCounts(IReadOnlyDictionary<string, int>? counts)
    {
        if (counts == null)
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        return counts
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the map's own comparer first, then scans case-insensitively. A missing name yields 0
    /// because FirstOrDefault returns a default pair.
    /// </summary>
    private static int CountByName(IReadOnlyDictionary<string, int> counts, string name)
    {
        if (counts.TryGetValue(name, out var exact))
            return exact;
        return counts.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>
    /// Writes one gauge sample, preceded by HELP and TYPE lines the first time the name appears.
    /// The value uses invariant culture, so it always has a '.' decimal separator. For example,
    /// three running tasks with node_id n1 give `talletix_tasks_running{node_id="n1"} 3`.
    /// </summary>
    private static void AppendGauge(
        StringBuilder output,
        ISet<string> described,
        string name,
        string help,
        IReadOnlyDictionary<string, string> labels,
        double value,
        ref int series)
    {
        if (series >= MaxPrometheusMetricSeries)
            return;

        if (described.Add(name))
        {
            output.Append("# HELP ").Append(name).Append(' ').Append(help).AppendLine();
            output.Append("# TYPE ").Append(name).AppendLine(" gauge");
        }
        output.Append(name);
        AppendLabels(output, labels);
        output.Append(' ').Append(value.ToString(CultureInfo.InvariantCulture)).AppendLine();
        series++;
    }

    /// <summary>
    /// Labels with blank values are skipped entirely. If every value is blank, no braces are
    /// written and the sample has no label set. Keys are written without escaping.
    /// </summary>
    private static void AppendLabels(StringBuilder output, IReadOnlyDictionary<string, string> labels)
    {
        var wrote = false;
        foreach (var (key, value) in labels)
        {
            if (string.IsNullOrWhiteSpace(value))
                continue;
            output.Append(wrote ? ',' : '{');
            wrote = true;
            output.Append(key).Append("=\"").Append(EscapePrometheusLabel(value)).Append('"');
        }

        if (wrote)
            output.Append('}');
    }

    /// <summary>
    /// Backslashes are escaped first so that the backslashes added for newlines and quotes are not
    /// doubled. For example, a\b"c becomes a\\b\"c.
    /// </summary>
    private static string EscapePrometheusLabel(string value)
    {
        return value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// The id is "evt_", then the normalized type with dots turned into underscores, then the UTC
    /// ticks in hex and a 32-digit GUID, all cut to 64 characters. For
    /// "workspace.runtime.reload.completed" the part before the ticks is already 39 characters, so
    /// with a 15-digit tick value only 9 GUID digits survive.
    /// </summary>
    private static string CreateEventId(string eventType, DateTimeOffset occurredAt)
    {
        var id = $"evt_{NormalizeToken(eventType, "status").Replace('.', '_')}_{occurredAt.UtcTicks:x}_{Guid.NewGuid():N}";
        return id.Length <= 64 ? id : id[..64];
    }

    /// <summary>
    /// Trims the value, replaces spaces with dots and lower-cases it; a null or blank value gives
    /// the fallback. For example, " Task Started " becomes "task.started". Tabs and other
    /// whitespace inside the value are kept.
    /// </summary>
    private static string NormalizeToken(string? value, string fallback)
    {
        return TrimToNull(value)?.Replace(' ', '.').ToLowerInvariant() ?? fallback;
    }

    /// <summary>
    /// Normalizes severity the same way as other tokens before matching, so "WARN" and "Warning"
    /// both give "warning". Anything unrecognized, including null, gives "info".
    /// </summary>
    private static string NormalizeSeverity(string? value)
    {
        return NormalizeToken(value, "info") switch
        {
            "trace" => "trace",
            "debug" => "debug",
            "warning" or "warn" => "warning",
            "error" => "error",
            "fatal" or "critical" => "critical",
            _ => "info"
        };
    }

    /// <summary>
    /// Lengths are counted in UTF-16 characters, and null passes through unchanged.
    /// </summary>
    private static string? Truncate(string? value)
    {
        if (value == null || value.Length <= MaxDataStringChars)
            return value;
        return value[..MaxDataStringChars];
    }

    /// <summary>
    /// Blank or whitespace-only text gives null, and anything else is returned trimmed.
    /// </summary>
    private static string? TrimToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Collects event fields in a map with ordinal keys. Each value is sanitized on entry. Once 24
    /// names are held, every further Add is ignored, including overwrites of names already present.
    /// Build returns the same dictionary instance rather than a copy.
    /// </summary>
    private sealed class TelemetryDataBuilder
    {
        private readonly Dictionary<string, object?> _data = new(StringComparer.Ordinal);

        public TelemetryDataBuilder Add(string name, object? value)
        {
            if (_data.Count < MaxDataFields)
                _data[name] = SanitizeValue(value);
            return this;
        }

        public IReadOnlyDictionary<string, object?> Build() => _data;
    }
}
