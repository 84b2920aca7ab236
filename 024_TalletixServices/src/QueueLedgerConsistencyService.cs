/*
 * Finds drift between the workflow ledger and the queue rows that carry its work, and offers
 * recovery for some of it. Every public entry point starts from a scan that needs an open
 * workspace, queue and ledger. The scan reads queue rows and ledger items up to bounded limits,
 * links them by the item id in each row's workflow envelope, and sorts the findings into candidate
 * and issue lists. GetReport turns those lists into buckets, recommended actions and a capped
 * issue sample, while the two release methods rescan and pass the fresh candidates of their kind
 * to Release. RecreateMissingQueueWork takes candidates from the caller, and no state besides the
 * workspace manager is kept between calls.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Talletix.Data;
using Talletix.Semantics.Workflows;

namespace Talletix.Services;

/// <summary>
/// Compares the workflow ledger with the queue rows that carry its work (rows whose envelope links
/// a ledger item, see QueueLedgerConsistencyHelper) and finds the drift between them: running items
/// whose row is still pending, running items whose lease ran out with no checkout holding them,
/// waiting items with no queue row at all, rows linking no ledger item, and malformed rows.
/// </summary>
public sealed class QueueLedgerConsistencyService(WorkspaceServiceManager workspaceServices) : IQueueLedgerConsistencyService
{
    /// <summary>
    /// Kind strings used both as bucket kinds in the report and as the Kind of each sampled issue.
    /// </summary>
    public const string MalformedQueueItem = "malformed_queue_item";
    public const string OrphanedQueueItem = "orphaned_queue_item";
    public const string RunningBackedByPendingQueue = "running_backed_by_pending_queue";
    public const string ExpiredRunningItem = "expired_running_item";
    public const string MissingQueueWork = "missing_queue_work";
    public const string DeadLetteredActiveItem = "dead_lettered_active_item";
    /// <summary>
    /// Event types that Release records on each released ledger item, one for each release method.
    /// </summary>
    public const string ReleasedPendingBackedEvent = "queue_ledger_released_pending_backed";
    public const string ReleasedExpiredEvent = "queue_ledger_released_expired";

    /// <summary>
    /// Page size for ledger queries; Scan keeps reading pages until it holds one item past the
    /// ledger limit or gets a short page.
    /// </summary>
    private const int LedgerPageSize = 1000;
    /// <summary>
    /// States in which an item waits for a worker; they match the three states the helper lets a
    /// queue checkout claim.
    /// </summary>
    private static readonly string[] WaitingStates = ["pending", "queued", "retry_ready"];
    private readonly WorkspaceServiceManager _workspaceServices = workspaceServices;

    public QueueLedgerConsistencyReport GetReport(QueueLedgerConsistencyRequest? request)
    {
        // A null request scans with the record defaults: all queues, no dead letters and scan
        // limits of 5000.
        var scan = Scan(request ?? new QueueLedgerConsistencyRequest());
        var buckets = new List<QueueLedgerConsistencyBucket>();
        var actions = new List<QueueLedgerConsistencyRecommendedAction>();
        // Adds a bucket, plus an action when one is given, only for a nonzero count, so a clean
        // scan yields empty lists. Orphaned and dead-lettered rows get a bucket but no action.
        void Add(string kind, string title, int count, string message, string? actionKind = null, string? actionTitle = null)
        {
            if (count == 0) return;
            buckets.Add(new(kind, title, count, message));
            if (actionKind is not null) actions.Add(new(actionKind, actionTitle!, count, message));
        }

        Add(RunningBackedByPendingQueue, "Running items whose queue row is still pending", scan.RunningBackedByPending.Count,
            "The ledger says the item is running, but its queue row was never checked out; release the items so the row can claim them.",
            QueueLedgerConsistencyActionKinds.ReleaseRunningBackedByPendingQueue, "Release running items backed by pending queue rows");
        Add(ExpiredRunningItem, "Running items with an expired lease", scan.ExpiredRunning.Count,
            "No queue checkout holds these running items and their lease has expired.",
            QueueLedgerConsistencyActionKinds.ReleaseExpiredRunningItems, "Release expired running items");
        Add(MissingQueueWork, "Waiting items without queue work", scan.MissingQueueWork.Count,
            "These ledger items wait for a worker, but no queue row carries them.",
            QueueLedgerConsistencyActionKinds.RecreateMissingQueueWork, "Recreate missing queue work");
        Add(MalformedQueueItem, "Malformed queue rows", scan.Malformed.Count,
            "These queue rows are not valid JSON or carry a workflow envelope without an item id.",
            QueueLedgerConsistencyActionKinds.InspectMalformedQueueItems, "Inspect malformed queue rows");
        Add(OrphanedQueueItem, "Queue rows linking no ledger item", scan.Orphaned.Count,
            "These queue rows link a ledger item that does not exist.");
        Add(DeadLetteredActiveItem, "Dead-lettered rows of active items", scan.DeadLettered.Count,
            "These rows are dead-lettered while their ledger item is still waiting or running.");

        // Buckets keep full counts; only the issue sample is capped, and issues are taken in this
        // kind order. Example: with 3 pending-backed, no expired or missing, and 10 malformed
        // findings, a SampleLimit of 5 gives all 3 pending-backed issues and the first 2 malformed
        // ones. A limit of 0 or below returns no issues.
        var sampleLimit = Math.Clamp(scan.Request.SampleLimit, 0, QueueLedgerConsistencyLimits.MaximumSampleLimit);
        // Candidates become issues with a fixed row source: 'pending' for the pending-backed kind,
        // whose row was found pending, and 'ledger' for kinds found from the ledger side without a
        // row.
        var issues = scan.RunningBackedByPending.Select(c => Issue(RunningBackedByPendingQueue, c, "pending"))
            .Concat(scan.ExpiredRunning.Select(c => Issue(ExpiredRunningItem, c, "ledger")))
            .Concat(scan.MissingQueueWork.Select(c => Issue(MissingQueueWork, c, "ledger")))
            .Concat(scan.Malformed)
            .Concat(scan.Orphaned)
            .Concat(scan.DeadLettered)
            .Take(sampleLimit)
            .ToArray();

        return new QueueLedgerConsistencyReport(
            DateTimeOffset.UtcNow,
            scan.Request.WorkflowName,
            scan.Request.RunId,
            scan.QueueNames,
            scan.QueueRowsScanned,
            scan.LedgerItemsScanned,
            scan.QueueScanTruncated,
            scan.LedgerScanTruncated,
            buckets,
            issues,
            actions);
    }

    /// <summary>
    /// Each call runs a fresh scan, so the candidates reflect the stores at call time.
    /// </summary>
    public QueueLedgerRecoveryCandidateSet GetRecoveryCandidates(QueueLedgerConsistencyRequest? request)
    {
        var scan = Scan(request ?? new QueueLedgerConsistencyRequest());
        return new QueueLedgerRecoveryCandidateSet(scan.RunningBackedByPending, scan.ExpiredRunning, scan.MissingQueueWork, scan.Malformed);
    }

    public QueueLedgerReleaseResult ReleaseRunningItemsBackedByPendingQueue(QueueLedgerConsistencyRequest? request) =>
        Release(GetRecoveryCandidates(request).RunningBackedByPendingQueue, ReleasedPendingBackedEvent);

    public QueueLedgerReleaseResult ReleaseExpiredRunningItems(QueueLedgerConsistencyRequest? request) =>
        Release(GetRecoveryCandidates(request).ExpiredRunning, ReleasedExpiredEvent);

    /// <summary>
    /// Puts each candidate back in a queue as a new linked row (the ledger keeps its item id, key
    /// and run); the item's metadata becomes the payload. Candidates without a known queue fail.
    /// </summary>
    public QueueLedgerReleaseResult RecreateMissingQueueWork(IReadOnlyList<QueueLedgerRecoveryCandidate> candidates)
    {
        // Throws before any candidate is touched when the workspace, queue or ledger is not open;
        // the catch below does not cover this.
        var (queue, ledger) = RequireStores();
        var items = new List<QueueLedgerReleaseResultItem>();
        var errors = new List<string>();
        foreach (var candidate in candidates)
        {
            try
            {
                // A failure here or further down is recorded for this candidate and the loop moves
                // on, so one bad candidate does not stop the others.
                if (candidate.QueueName is null)
                    throw new InvalidOperationException($"The queue of item '{candidate.ItemKey}' is not known.");
                var item = ledger.GetItemById(candidate.LedgerItemId)
                    ?? throw new InvalidOperationException($"Ledger item '{candidate.LedgerItemId}' no longer exists.");
                // The envelope has the shape the helper reads, so a later checkout of the new row
                // claims this ledger item. Metadata that is not a JSON object becomes an empty
                // payload.
                var envelope = new JsonObject
                {
                    ["payload"] = ParseObject(item.MetadataJson) ?? new JsonObject(),
                    ["workflow"] = new JsonObject
                    {
                        ["itemId"] = item.Id,
                        ["workflowName"] = item.WorkflowName,
                        ["itemKey"] = item.ItemKey,
                        ["runId"] = item.RunId
                    }
                };
                // A priority below 1 is raised to 1; for example, an item with priority 0 or -3 is
                // enqueued at 1.
                queue.Enqueue(candidate.QueueName, envelope.ToJsonString(), Math.Max(1, item.Priority));
                ledger.AppendEvent(item.Id, new WorkflowEventAppend
                {
                    EventType = "queue_work_recreated",
                    RunId = item.RunId,
                    Stage = item.Stage,
                    State = item.State,
                    Message = $"Queue work recreated in '{candidate.QueueName}'."
                });
                // Here Released true means the row was recreated; the id of the new queue row is
                // not known, so it stays null.
                items.Add(new(candidate.LedgerItemId, candidate.ItemKey, candidate.QueueName, null, true, "Queue work recreated."));
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException)
            {
                errors.Add(ex.Message);
                items.Add(new(candidate.LedgerItemId, candidate.ItemKey, candidate.QueueName ?? "", null, false, ex.Message));
            }
        }
        // When this returns, attempts equal successes plus failures, because each candidate adds
        // exactly one result item in either the try or the catch.
        return new QueueLedgerReleaseResult(candidates.Count, items.Count(i => i.Released), items.Count(i => !i.Released), items, errors);
    }

    /// <summary>Releases the given running candidates to pending and records eventType on each.</summary>
    public QueueLedgerReleaseResult Release(IReadOnlyList<QueueLedgerRecoveryCandidate> candidates, string eventType)
    {
        // Only the ledger is used, but RequireStores still throws when the queue is not open.
        var (_, ledger) = RequireStores();
        var items = new List<QueueLedgerReleaseResultItem>();
        var errors = new List<string>();
        foreach (var candidate in candidates)
        {
            try
            {
                // Releasing checks the lease owner, so an item claimed again since the scan is refused.
                var released = ledger.ReleaseItem(candidate.LedgerItemId, candidate.LeaseOwner ?? "");
                ledger.AppendEvent(released.Id, new WorkflowEventAppend
                {
                    EventType = eventType,
                    RunId = released.RunId,
                    Stage = released.Stage,
                    State = released.State,
                    Message = candidate.Message
                });
                items.Add(new(candidate.LedgerItemId, candidate.ItemKey, candidate.QueueName ?? "", candidate.QueueItemId, true, "Released to pending."));
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException)
            {
                // Errors carry the item key so a caller can match each message to its candidate.
                errors.Add($"{candidate.ItemKey}: {ex.Message}");
                items.Add(new(candidate.LedgerItemId, candidate.ItemKey, candidate.QueueName ?? "", candidate.QueueItemId, false, ex.Message));
            }
        }
        return new QueueLedgerReleaseResult(candidates.Count, items.Count(i => i.Released), items.Count(i => !i.Released), items, errors);
    }

    /// <summary>
    /// Returns both stores or throws InvalidOperationException; every scan and recovery call goes
    /// through this check first.
    /// </summary>
    private (IScriptQueueRepository Queue, IWorkflowLedgerRepository Ledger) RequireStores()
    {
        var queue = _workspaceServices.Queue;
        var ledger = _workspaceServices.WorkflowLedger;
        if (_workspaceServices.CurrentWorkspace is null || queue is null || ledger is null)
            throw new InvalidOperationException("A workspace with an open queue and workflow ledger is required.");
        return (queue, ledger);
    }

    private ScanResult Scan(QueueLedgerConsistencyRequest request)
    {
        var (queue, ledger) = RequireStores();
        var now = DateTime.UtcNow;
        // Limits outside the range are clamped, so a limit of 0 becomes 1.
        var queueLimit = Math.Clamp(request.QueueScanLimit, 1, QueueLedgerConsistencyLimits.MaximumObservationCount);
        var ledgerLimit = Math.Clamp(request.LedgerScanLimit, 1, QueueLedgerConsistencyLimits.MaximumObservationCount);
        // Names are trimmed, blank ones dropped and duplicates removed regardless of case, keeping
        // the first spelling; for example, [' A', 'a', ''] becomes ['A']. The sorted order fixes
        // which queues are read first when the limit runs out.
        var queueNames = (request.QueueNames ?? queue.GetQueueNames().ToArray())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Queue rows, read up to the limit across all queues: pending first, then checked out, then
        // (when asked for) dead letters.
        var rows = new List<QueueRow>();
        var queueTruncated = false;
        // These lowercase labels are stored on each row and issue; the repository is queried with
        // its own state names.
        var sources = request.IncludeDeadLetters ? new[] { "pending", "checked_out", "dead_letter" } : ["pending", "checked_out"];
        foreach (var name in queueNames)
        {
            foreach (var source in sources)
            {
                // Each read asks for one row more than the room left, so a full read shows that
                // more rows exist. Example: a limit of 5000 with 4990 rows already read leaves
                // room 10; 11 returned rows mark the scan truncated and only 10 are kept.
                var room = queueLimit - rows.Count;
                // Once the limit is reached, the remaining sources of this queue are skipped, and
                // each later queue stops at this same check.
                if (room <= 0) { queueTruncated = true; break; }
                IEnumerable<QueueItem> read = source switch
                {
                    "pending" => queue.ListByState(name, "Pending", 0, room + 1),
                    "checked_out" => queue.ListByState(name, "CheckedOut", 0, room + 1),
                    _ => queue.GetDeadLetterItems(name, 0, room + 1).Select(dead => dead.Item)
                };
                var items = read.ToList();
                if (items.Count > room) { queueTruncated = true; items = items.Take(room).ToList(); }
                rows.AddRange(items.Select(item => new QueueRow(name, source, item)));
            }
        }

        // The ledger returns at most LedgerPageSize items per query, so the scan reads pages.
        var ledgerItems = new List<WorkflowItem>();
        // Reads pages until it holds one item past the limit. Example: a limit of 5000 reads five
        // full pages of 1000, then asks for 1 more; getting it marks the ledger scan truncated,
        // and the list is trimmed back to 5000. A page shorter than requested ends the loop early.
        while (ledgerItems.Count <= ledgerLimit)
        {
            var take = Math.Min(LedgerPageSize, ledgerLimit + 1 - ledgerItems.Count);
            var page = ledger.QueryItems(new WorkflowItemQuery
            {
                WorkflowName = request.WorkflowName,
                RunId = request.RunId,
                Stage = request.Stage,
                Skip = ledgerItems.Count,
                Take = take
            });
            ledgerItems.AddRange(page);
            if (page.Count < take) break;
        }
        var ledgerTruncated = ledgerItems.Count > ledgerLimit;
        if (ledgerTruncated) ledgerItems = ledgerItems.Take(ledgerLimit).ToList();
        // Ids of the ledger items in the scan, used to skip a per-row ledger lookup for items
        // already read.
        var scannedIds = ledgerItems.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);

        var malformed = new List<QueueLedgerConsistencyIssue>();
        var orphaned = new List<QueueLedgerConsistencyIssue>();
        var deadLettered = new List<QueueLedgerConsistencyIssue>();
        var rowsByItem = new Dictionary<string, List<QueueRow>>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Rows without a workflow property come back with neither an id nor a problem and
            // count as untracked work.
            var (itemId, problem) = ReadLink(row.Item.JsonData);
            if (problem is not null)
            {
                malformed.Add(new(MalformedQueueItem, row.QueueName, row.Item.Id, row.Source, null, null, null, row.Item.State, problem));
                continue;
            }
            if (itemId is null) continue;   // work that no ledger item tracks
            // Rows are grouped by linked item id so each ledger item below can see its rows from
            // every source and queue.
            if (!rowsByItem.TryGetValue(itemId, out var linked)) rowsByItem[itemId] = linked = [];
            linked.Add(row);
            if (scannedIds.Contains(itemId)) continue;

            // A row of an item outside the scanned set is an orphan only when the item is gone.
            var owner = ledger.GetItemById(itemId);
            // A row whose item exists outside the scanned set is not flagged; only a missing item
            // makes the row an orphan. One lookup is made for each such row, including repeated
            // rows of the same item.
            if (owner is null)
                orphaned.Add(new(OrphanedQueueItem, row.QueueName, row.Item.Id, row.Source, itemId, null, null, row.Item.State,
                    $"Queue row links ledger item '{itemId}', which does not exist."));
        }

        var runningBacked = new List<QueueLedgerRecoveryCandidate>();
        var expired = new List<QueueLedgerRecoveryCandidate>();
        var missing = new List<QueueLedgerRecoveryCandidate>();
        foreach (var item in ledgerItems)
        {
            // An item with no linked row gets an empty list, and All over an empty list is true,
            // so such an item can count as missing work below.
            var linked = rowsByItem.TryGetValue(item.Id, out var found) ? found : [];
            var pending = linked.FirstOrDefault(row => row.Source == "pending");
            var checkedOut = linked.Any(row => row.Source == "checked_out");
            var dead = linked.FirstOrDefault(row => row.Source == "dead_letter");
            // A running item goes into at most one list. It is pending-backed when a pending row
            // exists and no checked-out row does; otherwise it is expired when no checkout holds
            // it and its lease ended before the scan started. A running item held by a checkout,
            // or one with no lease expiry, goes into neither list.
            if (item.State == "running")
            {
                if (pending is not null && !checkedOut)
                    runningBacked.Add(Candidate(item, pending.QueueName, pending.Item.Id, $"Item '{item.ItemKey}' is running, but its row in '{pending.QueueName}' is still pending."));
                else if (!checkedOut && item.LeaseExpiresAt is { } expires && expires < now)
                    expired.Add(Candidate(item, null, null, $"Item '{item.ItemKey}' has been running under an expired lease since {expires:u}."));
            }
            else if (WaitingStates.Contains(item.State) && linked.All(row => row.Source == "dead_letter") && !queueTruncated)
            {
                // Only a complete queue scan can tell that no row exists.
                var queueName = QueueNameOf(item) ?? (queueNames.Length == 1 ? queueNames[0] : null);
                // A waiting item counts as missing when none of its rows is pending or checked
                // out, including when it has no rows, and only when the queue scan was complete.
                // Only rows of the scanned queues are seen. The queue name comes from the item's
                // metadata or is the only scanned queue; otherwise it stays null, and recreation
                // refuses the item.
                missing.Add(Candidate(item, queueName, null, $"Item '{item.ItemKey}' is {item.State}, but no queue row carries it."));
            }
            // Separately from the lists above, a dead-lettered row is reported while its item is
            // still running or waiting; only the first such row per item is reported.
            if (dead is not null && (item.State == "running" || WaitingStates.Contains(item.State)))
                deadLettered.Add(new(DeadLetteredActiveItem, dead.QueueName, dead.Item.Id, dead.Source, item.Id, item.ItemKey, item.Stage, item.State,
                    $"The row of item '{item.ItemKey}' is dead-lettered while the item is {item.State}."));
        }

        // The counts are of the rows and items kept after trimming to the limits.
        return new ScanResult(request, queueNames, rows.Count, ledgerItems.Count, queueTruncated, ledgerTruncated,
            runningBacked, expired, missing, malformed, orphaned, deadLettered);
    }

    /// <summary>The linked ledger item id of a row, or a reason the row is malformed.</summary>
    private static (string? ItemId, string? Problem) ReadLink(string? jsonData)
    {
        // Checks run in order (empty data, size, then JSON parsing), so an oversized row is
        // reported without being parsed.
        if (string.IsNullOrWhiteSpace(jsonData)) return (null, "The queue row has no data.");
        if (jsonData.Length > QueueLedgerConsistencyLimits.MaximumQueuePayloadLength) return (null, "The queue row is larger than the scan reads.");
        try
        {
            using var doc = JsonDocument.Parse(jsonData);
            // Non-object JSON such as an array, or an object without a workflow property, counts
            // as untracked work rather than as malformed.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("workflow", out var workflow))
                return (null, null);
            // The helper parses the text again to get the id. It returns null when the workflow
            // value is not an object or the id is missing, not a string, or blank, so
            // {"workflow":{"itemId":""}} counts as malformed.
            var itemId = QueueLedgerConsistencyHelper.ExtractWorkflowItemId(jsonData);
            return itemId is null || workflow.ValueKind != JsonValueKind.Object
                ? (null, "The queue row has a workflow envelope without an item id.")
                : (itemId, null);
        }
        catch (JsonException)
        {
            return (null, "The queue row is not valid JSON.");
        }
    }

    private static string? QueueNameOf(WorkflowItem item)
    {
        var metadata = ParseObject(item.MetadataJson);
        // 'queueName' wins, and 'queue' is tried only when 'queueName' is absent or JSON null. A
        // 'queueName' that is present but not a string gives null without trying 'queue'.
        return (metadata?["queueName"] ?? metadata?["queue"]) is JsonValue value && value.TryGetValue<string>(out var name) && !string.IsNullOrWhiteSpace(name)
            ? name
            : null;
    }

    /// <summary>
    /// Returns null for blank text, invalid JSON, or JSON whose root is not an object.
    /// </summary>
    private static JsonObject? ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Copies the item's lease owner at scan time; Release passes it back, so the ledger can refuse
    /// items claimed again since the scan.
    /// </summary>
    private static QueueLedgerRecoveryCandidate Candidate(WorkflowItem item, string? queueName, string? queueItemId, string message) =>
        new(item.Id, item.ItemKey, item.RunId, queueName, queueItemId, item.LeaseOwner, item.Stage, item.State, message);

    /// <summary>
    /// A null queue name becomes an empty string in the issue.
    /// </summary>
    private static QueueLedgerConsistencyIssue Issue(string kind, QueueLedgerRecoveryCandidate candidate, string source) =>
        new(kind, candidate.QueueName ?? "", candidate.QueueItemId, source, candidate.LedgerItemId, candidate.ItemKey, candidate.Stage, candidate.State, candidate.Message);

    /// <summary>
    /// One queue row together with the queue it was read from and its source label.
    /// </summary>
    private sealed record QueueRow(string QueueName, string Source, QueueItem Item);

    private sealed record ScanResult(
        QueueLedgerConsistencyRequest Request,
        IReadOnlyList<string> QueueNames,
        int QueueRowsScanned,
        int LedgerItemsScanned,
        bool QueueScanTruncated,
        bool LedgerScanTruncated,
        IReadOnlyList<QueueLedgerRecoveryCandidate> RunningBackedByPending,
        IReadOnlyList<QueueLedgerRecoveryCandidate> ExpiredRunning,
        IReadOnlyList<QueueLedgerRecoveryCandidate> MissingQueueWork,
        IReadOnlyList<QueueLedgerConsistencyIssue> Malformed,
        IReadOnlyList<QueueLedgerConsistencyIssue> Orphaned,
        IReadOnlyList<QueueLedgerConsistencyIssue> DeadLettered);
}
