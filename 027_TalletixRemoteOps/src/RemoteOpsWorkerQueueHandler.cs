/*
 * Serves remote requests to inspect and control worker pools and to read and change the
 * workspace's script queues. Each public method takes an optional JSON parameters element, rejects
 * properties it does not accept, validates names and ranges, then calls either the queue worker
 * service or the open workspace's queue repository and wraps the outcome in a result record.
 * Worker commands require a declared pool and return a fresh pool snapshot from GetWorkerPools.
 * Deleting a pending item takes two calls: a preview returns a SHA-256 hash of the item's current
 * state, and the delete proceeds only when that hash still matches and confirm is true.
 */
using System.Collections;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// Keeps no mutable state of its own. Every call reads status, definitions, settings and counts
/// fresh from the injected services, so each result reflects only the moment it was built.
/// </summary>
public sealed class RemoteOpsWorkerQueueHandler
{
    /// <summary>
    /// Queue names passed to repository methods must be 1 to 100 ASCII letters, digits or
    /// underscores. Worker pool commands read the name through GetRequiredQueueName and skip this
    /// pattern.
    /// </summary>
    private static readonly Regex ValidQueueNamePattern = new(@"^[a-zA-Z0-9_]{1,100}$", RegexOptions.Compiled);
    /// <summary>
    /// Page size used when a queue list, item or dead-letter request omits "take".
    /// </summary>
    private const int DefaultQueuePageSize = 100;
    public const int MaxPageSize = 1000;
    /// <summary>
    /// Upper bound for "take". It is also the page size FindPendingQueueItem scans with, and the
    /// window RetryQueueDeadLetter searches for a matching dead letter.
    /// </summary>
    private const int MaxQueuePageSize = 1000;
    /// <summary>
    /// Caps "skip" at one million, so skip plus a page of at most 1000 stays far below int overflow
    /// in the HasMore checks.
    /// </summary>
    private const int MaxQueueSkip = 1_000_000;
    /// <summary>
    /// Default payload limit of 1 MiB, used when the app setting is absent.
    /// </summary>
    private const int DefaultMaxQueuePayloadBytes = 1048576;
    /// <summary>
    /// Clamp range applied to the configured payload limit: 16 KiB up to 16 MiB.
    /// </summary>
    private const int MinResponseBytes = 16 * 1024;
    private const int MaxResponseBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Applies to the reason after it is trimmed.
    /// </summary>
    private const int MaxQueueDeleteReasonLength = 1000;

    /// <summary>
    /// Supplies the current workspace, its queue repository and the active workflow name. Either
    /// the workspace or the queue may be absent; GetQueueRepository checks both before any queue
    /// work.
    /// </summary>
    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IQueueWorkerService _workers;
    private readonly IAppSettingsRepository _appSettings;

    public RemoteOpsWorkerQueueHandler(
        IMcpWorkspaceServices workspaceServices,
        IQueueWorkerService workers,
        IAppSettingsRepository appSettings)
    {
        _workspaceServices = workspaceServices;
        _workers = workers;
        _appSettings = appSettings;
    }

    /// <summary>
    /// Re-reads and clamps the setting on every access instead of caching it.
    /// </summary>
    public int MaxQueuePayloadBytes => GetMaxQueuePayloadBytes();

    /// <summary>
    /// Full listing: no queue filter, and pools that only have a definition are included.
    /// </summary>
    public RemoteOpsWorkerPoolsResult GetWorkerPools()
    {
        return GetWorkerPools(null, runningOnly: false);
    }

    /// <summary>
    /// Merges pool definitions with live status rows into one summary per queue name, compared
    /// case-insensitively. A null queueNames means no filter. With runningOnly and no filter, the
    /// filter becomes the set of queues that have a status row, so definition-only pools drop out.
    /// For example, with statuses for "Orders" and definitions for "Orders" and "Emails",
    /// runningOnly returns only Orders.
    /// </summary>
    private RemoteOpsWorkerPoolsResult GetWorkerPools(IReadOnlySet<string> queueNames, bool runningOnly)
    {
        var statuses = _workers.GetStatus(includeQueueCounts: true);
        // An explicit queueNames always wins over runningOnly, so a single-queue snapshot still
        // shows a pool that is defined but has no status.
        if (runningOnly && queueNames == null)
        {
            queueNames = statuses.Select(status => status.Queue).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        // When several status rows share a name that differs only in case, the last row wins.
        var statusByQueue = statuses
            .Where(status => queueNames == null || queueNames.Contains(status.Queue))
            .GroupBy(status => status.Queue, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        // Null definition collections from the service are treated as empty throughout.
        var definitions = (_workers.Definitions ?? Array.Empty<WorkerPoolDefinition>())
            .Where(definition => queueNames == null || queueNames.Contains(definition.Queue))
            .ToArray();
        var globalDefinitionQueues = (_workers.GlobalDefinitions ?? Array.Empty<WorkerPoolDefinition>())
            .Select(definition => definition.Queue)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var workflowDefinitionQueues = (_workers.WorkflowDefinitions ?? Array.Empty<WorkerPoolDefinition>())
            .Select(definition => definition.Queue)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var items = new List<RemoteOpsWorkerPoolSummary>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in definitions)
        {
            // For repeated queue names, only the first definition is summarized and later ones are
            // skipped.
            if (!seen.Add(definition.Queue))
                continue;
            statusByQueue.TryGetValue(definition.Queue, out var status);
            // The workflow set is checked first, so a queue listed in both the workflow and global
            // sets reports "workflow".
            var scope = workflowDefinitionQueues.Contains(definition.Queue)
                ? "workflow"
                : globalDefinitionQueues.Contains(definition.Queue)
                    ? "global"
                    : "defined";
            items.Add(CreateWorkerPoolSummary(definition, status, scope));
        }

        // Status rows with no definition are appended next, with scope "runtime"; queues already
        // summarized are skipped.
        foreach (var status in statusByQueue.Values)
        {
            if (!seen.Add(status.Queue))
                continue;
            items.Add(CreateWorkerPoolSummary(null, status, scope: "runtime"));
        }

        // A summary's state is "defined" only when it has no status row. RunningCount includes any
        // state starting with "running" plus "waiting". The items are sorted by name, ignoring
        // case.
        return new RemoteOpsWorkerPoolsResult(
            TotalCount: items.Count,
            DefinedCount: items.Count(item => string.Equals(item.State, "defined", StringComparison.OrdinalIgnoreCase)),
            RunningCount: items.Count(item => item.State.StartsWith("running", StringComparison.OrdinalIgnoreCase)
                                             || string.Equals(item.State, "waiting", StringComparison.OrdinalIgnoreCase)),
            PausedCount: items.Count(item => string.Equals(item.State, "paused", StringComparison.OrdinalIgnoreCase)),
            ActiveWorkerCount: items.Sum(item => item.ActiveWorkers),
            ActiveRunOneCount: items.Sum(item => item.ActiveRunOneCount),
            InFlightItemCount: items.Sum(item => item.InFlightItems),
            Items: items.OrderBy(item => item.QueueName, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Checks run in a fixed order: the name is required, only queueName may be present, and the
    /// pool must be declared. Only then is the pool started. The result holds a snapshot of that
    /// one pool.
    /// </summary>
    public RemoteOpsWorkerCommandResult StartWorkerPool(JsonElement? parameters)
    {
        var queueName = GetRequiredQueueName(parameters);
        // A call such as {"queueName":"a","concurrency":4} fails here, because worker commands
        // accept no configuration properties.
        RejectWorkerConfigParams(parameters, "queueName");
        EnsurePredeclaredWorkerPool(queueName);
        _workers.StartPool(queueName);
        return WorkerCommandResult("workers.startPool", queueName, $"Started worker pool '{queueName}'.");
    }

    /// <summary>
    /// Uses the same validation sequence as StartWorkerPool before stopping the named pool.
    /// </summary>
    public RemoteOpsWorkerCommandResult StopWorkerPool(JsonElement? parameters)
    {
        var queueName = GetRequiredQueueName(parameters);
        RejectWorkerConfigParams(parameters, "queueName");
        EnsurePredeclaredWorkerPool(queueName);
        _workers.Stop(queueName);
        return WorkerCommandResult("workers.stopPool", queueName, $"Stopped worker pool '{queueName}'.");
    }

    /// <summary>
    /// Accepts no parameters at all. The returned snapshot covers only queues that have a status
    /// row.
    /// </summary>
    public RemoteOpsWorkerCommandResult PauseWorkers(JsonElement? parameters)
    {
        RejectWorkerConfigParams(parameters);
        _workers.Pause();
        return WorkerCommandResult("workers.pause", null, "Paused worker pools.");
    }

    public RemoteOpsWorkerCommandResult ResumeWorkers(JsonElement? parameters)
    {
        RejectWorkerConfigParams(parameters);
        _workers.Resume();
        return WorkerCommandResult("workers.resume", null, "Resumed worker pools.");
    }

    /// <summary>
    /// The capacity check runs before the service call. A non-null capacity result is returned
    /// as-is and no task is started. Otherwise the service runs one item without user interaction.
    /// </summary>
    public WorkerRunOneResult RunOneWorker(JsonElement? parameters)
    {
        var queueName = GetRequiredQueueName(parameters);
        RejectWorkerConfigParams(parameters, "queueName");
        EnsurePredeclaredWorkerPool(queueName);
        var capacityResult = TryCreateRunOneCapacityResult(queueName);
        return capacityResult ?? _workers.RunOneDetailed(queueName, allowUserInteraction: false);
    }

    /// <summary>
    /// Lists the union of the repository's queue names and the declared pool queues, sorted and
    /// then paged. HasMore example: skip 100, 40 items returned, 150 names in total gives 140 &lt;
    /// 150, so it is true.
    /// </summary>
    public RemoteOpsQueuesListResult GetQueuesList(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, "skip", "take");
        var repo = GetQueueRepository();
        var allowedQueueNames = GetAllowedQueueNames(repo);
        var skip = GetSkipParam(parameters);
        var take = GetTakeParam(parameters, DefaultQueuePageSize, MaxQueuePageSize);
        var queues = allowedQueueNames
            .OrderBy(queueName => queueName, StringComparer.OrdinalIgnoreCase)
            .Skip(skip)
            .Take(take)
            .Select(queueName => CreateQueueSummary(repo, queueName))
            .ToArray();

        return new RemoteOpsQueuesListResult(
            WorkspaceName: _workspaceServices.CurrentWorkspace?.Name,
            WorkspacePath: _workspaceServices.CurrentWorkspace?.RootPath,
            ActiveWorkflowName: _workspaceServices.ActiveWorkflowName,
            TotalCount: allowedQueueNames.Count,
            Skip: skip,
            Take: take,
            HasMore: skip + queues.Length < allowedQueueNames.Count,
            Items: queues);
    }

    /// <summary>
    /// The four named states are pulled from the dictionary with 0 for absent keys. The total sums
    /// every state the repository reports, including any others.
    /// </summary>
    public RemoteOpsQueueCountResult GetQueueCountResult(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, "queueName");
        var repo = GetQueueRepository();
        // The pattern check runs before EnsureAllowedQueue, so a malformed name fails without
        // listing queue names.
        var queueName = GetRequiredStorageQueueName(parameters);
        EnsureAllowedQueue(repo, queueName);
        var counts = GetQueueCountsByState(repo, queueName);
        return new RemoteOpsQueueCountResult(
            queueName,
            counts,
            CountQueueState(counts, "Pending"),
            CountQueueState(counts, "CheckedOut"),
            CountQueueState(counts, "Completed"),
            CountQueueState(counts, "DeadLetter"),
            counts.Values.Sum());
    }

    /// <summary>
    /// Pages one state of a queue, defaulting to Pending. The total comes from a count snapshot
    /// taken before the list call, so HasMore can be off if items change between the two reads.
    /// </summary>
    public RemoteOpsQueueItemsPage GetQueueItems(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, "queueName", "state", "skip", "take");
        var repo = GetQueueRepository();
        var queueName = GetRequiredStorageQueueName(parameters);
        EnsureAllowedQueue(repo, queueName);
        var state = GetQueueStateParam(parameters, "Pending");
        var skip = GetSkipParam(parameters);
        var take = GetTakeParam(parameters, DefaultQueuePageSize, MaxQueuePageSize);
        var total = CountQueueState(GetQueueCountsByState(repo, queueName), state);
        // Take(take) caps the page even if the repository returns more rows than asked for.
        var items = repo.ListByState(queueName, state, skip, take)
            .Take(take)
            .Select(CreateQueueItemSummary)
            .ToArray();

        return new RemoteOpsQueueItemsPage(
            queueName,
            state,
            total,
            skip,
            take,
            skip + items.Length < total,
            items);
    }

    /// <summary>
    /// Read-only first step of a deletion. It returns whether the pending item exists and, if so,
    /// the hash that DeleteQueueItem must receive back.
    /// </summary>
    public RemoteOpsQueueItemDeletePreview PreviewQueueItemDelete(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, "queueName", "itemId", "reason");
        var repo = GetQueueRepository();
        var queueName = GetRequiredStorageQueueName(parameters);
        EnsureAllowedQueue(repo, queueName);
        var itemId = GetRequiredStringParam(parameters, "itemId");
        var reason = GetRequiredQueueDeleteReason(parameters);
        return BuildQueueItemDeletePreview(repo, queueName, itemId, reason);
    }

    /// <summary>
    /// Validates every parameter, requires confirm=true, then rebuilds the preview from current
    /// data. It deletes only when the caller's hash equals the fresh one, and otherwise raises a
    /// conflict.
    /// </summary>
    public RemoteOpsQueueItemDeleteResult DeleteQueueItem(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, "queueName", "itemId", "reason", "previewHash", "confirm");
        var repo = GetQueueRepository();
        var queueName = GetRequiredStorageQueueName(parameters);
        EnsureAllowedQueue(repo, queueName);
        var itemId = GetRequiredStringParam(parameters, "itemId");
        var reason = GetRequiredQueueDeleteReason(parameters);
        var previewHash = GetRequiredStringParam(parameters, "previewHash");
        // Confirm defaults to false, so omitting it fails before any lookup.
        if (!RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false))
        {
            throw InvalidParams("Deleting a pending queue item requires confirm=true.", new { confirm = false });
        }

        // Rebuilt from current data with the caller's reason. Because the reason is part of the
        // hash, a different reason also yields a mismatch.
        var preview = BuildQueueItemDeletePreview(repo, queueName, itemId, reason);
        if (!preview.CanDelete || preview.Item == null || preview.PreviewHash == null)
        {
            throw Conflict(preview.DisabledReason ?? $"Pending queue item '{itemId}' was not found in queue '{queueName}'.", new
            {
                queueName,
                itemId
            });
        }

        // Ordinal comparison against lowercase hex, so an uppercase copy of a valid hash is
        // treated as stale.
        if (!string.Equals(previewHash, preview.PreviewHash, StringComparison.Ordinal))
        {
            throw Conflict("Queue item delete preview is stale. Request a fresh preview before retrying.", new
            {
                queueName,
                itemId
            });
        }

        // The item is looked up again right before deletion. A missing item, or DeletePendingItem
        // returning false, ends in a conflict rather than a silent success.
        var item = FindPendingQueueItem(repo, queueName, itemId);
        if (item == null || !repo.DeletePendingItem(queueName, item))
        {
            throw Conflict($"Pending queue item '{itemId}' changed or was removed before deletion.", new
            {
                queueName,
                itemId
            });
        }

        // Counts are read after deletion, so they reflect the queue without the removed item.
        return new RemoteOpsQueueItemDeleteResult(
            Success: true,
            QueueName: queueName,
            ItemId: itemId,
            Reason: reason,
            PreviewHash: previewHash,
            Counts: CreateQueueCountResult(repo, queueName));
    }

    /// <summary>
    /// Validates the queue and payload, applies the size limit, then enqueues with the given or
    /// default options. The result includes fresh counts for the queue.
    /// </summary>
    public RemoteOpsQueueEnqueueResult EnqueueQueueItem(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, "queueName", "key", "payload", "priority", "maxRetries", "groupKey");
        var repo = GetQueueRepository();
        var queueName = GetRequiredStorageQueueName(parameters);
        EnsureAllowedQueue(repo, queueName);
        var paramsObject = GetParamsObject(parameters);
        // Parameters must resolve to an object that has a "payload" property.
        if (paramsObject is not { } root
            || !root.TryGetProperty("payload", out var payloadElement))
        {
            throw InvalidParams("Parameter 'payload' is required.", new { parameter = "payload" });
        }
        // JSON null is rejected; strings, numbers, booleans, objects and arrays are stored as
        // given.
        if (payloadElement.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            throw InvalidParams("Parameter 'payload' must not be null.", new { parameter = "payload" });
        }

        // The payload is stored and measured as its raw JSON text, whitespace included. The limit
        // counts UTF-8 bytes, not characters: {"a":"é"} is 9 characters but 10 bytes.
        var payloadJson = payloadElement.GetRawText();
        var payloadBytes = Encoding.UTF8.GetByteCount(payloadJson);
        var maxPayloadBytes = GetMaxQueuePayloadBytes();
        // A payload exactly at the limit is accepted. The error data reports both the actual and
        // the allowed size.
        if (payloadBytes > maxPayloadBytes)
        {
            throw new RemoteOpsRpcException(-32009, "Queue payload is too large.", new
            {
                parameter = "payload",
                payloadBytes,
                maxPayloadBytes
            });
        }

        // Priority defaults to 1 within 0 to 2, and maxRetries defaults to 3 within 0 to 100.
        var priority = GetIntParam(parameters, "priority", 1, minValue: 0, maxValue: 2);
        var maxRetries = GetIntParam(parameters, "maxRetries", 3, minValue: 0, maxValue: 100);
        var groupKey = GetStringParam(parameters, "groupKey");
        var key = GetStringParam(parameters, "key");
        repo.Enqueue(queueName, payloadJson, priority, maxRetries, groupKey);
        // Counts are read after Enqueue, so Pending includes the new item as of this read.
        var counts = GetQueueCountsByState(repo, queueName);
        return new RemoteOpsQueueEnqueueResult(
            Success: true,
            QueueName: queueName,
            ClientKey: key,
            ClientKeyPersisted: false,
            Priority: priority,
            MaxRetries: maxRetries,
            GroupKey: groupKey,
            PayloadBytes: payloadBytes,
            Counts: new RemoteOpsQueueCountResult(
                queueName,
                counts,
                CountQueueState(counts, "Pending"),
                CountQueueState(counts, "CheckedOut"),
                CountQueueState(counts, "Completed"),
                CountQueueState(counts, "DeadLetter"),
                counts.Values.Sum()));
    }

    /// <summary>
    /// Pages the queue's dead letters. The total comes from the DeadLetter state count, read before
    /// the list call.
    /// </summary>
    public RemoteOpsQueueDeadLettersPage GetQueueDeadLetters(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, "queueName", "skip", "take");
        var repo = GetQueueRepository();
        var queueName = GetRequiredStorageQueueName(parameters);
        EnsureAllowedQueue(repo, queueName);
        var skip = GetSkipParam(parameters);
        var take = GetTakeParam(parameters, DefaultQueuePageSize, MaxQueuePageSize);
        var total = CountQueueState(GetQueueCountsByState(repo, queueName), "DeadLetter");
        var items = repo.GetDeadLetterItems(queueName, skip, take)
            .Take(take)
            .Select(CreateDeadLetterSummary)
            .ToArray();

        return new RemoteOpsQueueDeadLettersPage(
            queueName,
            total,
            skip,
            take,
            skip + items.Length < total,
            items);
    }

    /// <summary>
    /// Checks that the key belongs to this queue, then retries it. The check covers only the first
    /// MaxQueuePageSize dead letters, so a key beyond them is reported as not found, with
    /// maxPageSize in the error data.
    /// </summary>
    public RemoteOpsQueueDeadLetterRetryResult RetryQueueDeadLetter(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, "queueName", "itemKey");
        var repo = GetQueueRepository();
        var queueName = GetRequiredStorageQueueName(parameters);
        EnsureAllowedQueue(repo, queueName);
        var itemKey = GetRequiredStringParam(parameters, "itemKey");
        // IDs are matched ordinally, so keys that differ only in case do not match.
        var matches = repo.GetDeadLetterItems(queueName, 0, MaxQueuePageSize)
            .Any(item => string.Equals(item.Id, itemKey, StringComparison.Ordinal));
        if (!matches)
        {
            throw InvalidParams($"Dead-letter item '{itemKey}' was not found in queue '{queueName}'.", new
            {
                queueName,
                itemKey,
                maxPageSize = MaxQueuePageSize
            });
        }

        // The repository is called with the key alone; the queue match was established by the
        // check above.
        repo.RetryDeadLetterItem(itemKey);
        var counts = GetQueueCountsByState(repo, queueName);
        return new RemoteOpsQueueDeadLetterRetryResult(
            Success: true,
            QueueName: queueName,
            ItemKey: itemKey,
            Counts: new RemoteOpsQueueCountResult(
                queueName,
                counts,
                CountQueueState(counts, "Pending"),
                CountQueueState(counts, "CheckedOut"),
                CountQueueState(counts, "Completed"),
                CountQueueState(counts, "DeadLetter"),
                counts.Values.Sum()));
    }

    /// <summary>
    /// Queue-wide commands (pause, resume) pass a null name and get a snapshot of queues with a
    /// status row. Pool commands get a snapshot filtered to their one queue.
    /// </summary>
    private RemoteOpsWorkerCommandResult WorkerCommandResult(string action, string queueName, string message)
    {
        var workers = queueName == null
            ? GetWorkerPools(null, runningOnly: true)
            : GetWorkerPools(new HashSet<string>([queueName], StringComparer.OrdinalIgnoreCase), runningOnly: false);
        return new RemoteOpsWorkerCommandResult(true, action, queueName, message, workers);
    }

    /// <summary>
    /// Builds one summary from a definition, a status, or both. Either may be null, but
    /// GetWorkerPools always passes at least one.
    /// </summary>
    private RemoteOpsWorkerPoolSummary CreateWorkerPoolSummary(
        WorkerPoolDefinition definition,
        WorkerPoolStatus status,
        string scope)
    {
        // Falls back to an empty name only if both inputs are null.
        var queueName = definition?.Queue ?? status?.Queue ?? string.Empty;
        // Remaining is null unless RemainingKnown is true, so an unknown count is not shown as
        // zero.
        var queueCount = status?.RemainingKnown == true ? status.Remaining : (int?)null;
        // A pool with no status row is reported as "defined", which the DefinedCount in
        // GetWorkerPools relies on.
        var state = status?.State ?? "defined";
        var script = definition?.Script ?? status?.Script ?? string.Empty;
        // The live status value wins over the declared one. With neither present, concurrency
        // defaults to 1.
        var concurrency = status?.Concurrency ?? definition?.Concurrency ?? 1;
        var throttle = definition?.Throttle;
        var layout = definition?.Layout;
        var clearTabs = definition?.ClearTabs;
        var dequeueDefinition = status?.DequeueStrategy ?? definition?.Dequeue;
        var requiresWorkflowEnvelope = definition?.RequiresWorkflowEnvelope ?? false;
        // The definition wins here, unlike for concurrency. With neither present, the pool is
        // assumed to need a browser.
        var requiresBrowser = definition?.RequiresBrowser ?? status?.RequiresBrowser ?? true;
        var activeWorkers = status?.ActiveWorkers ?? 0;
        var inFlightItems = status?.InFlightItems ?? 0;
        var processed = status?.Processed ?? 0;
        var failed = status?.Failed ?? 0;
        var queueCount2 = queueCount;
        var remainingKnown = status?.RemainingKnown ?? false;
        var eligibleRemaining = status?.RemainingKnown == true ? status.EligibleRemaining : (int?)null;
        var heldItemCount = status?.HeldItemCount ?? 0;
        var heldGroupCount = status?.HeldGroupCount ?? 0;
        var nextEligibleAt = status?.NextEligibleAt;
        var waitingReason = status?.WaitingReason;
        var paused = status?.Paused ?? false;
        var activeRunOneCount = status?.ActiveRunOneCount ?? 0;
        var runOneTaskId = status?.RunOneTaskId;
        return new RemoteOpsWorkerPoolSummary(
            QueueName: queueName,
            Script: script,
            Scope: scope,
            State: state,
            Concurrency: concurrency,
            ThrottleRequestsPerMinute: throttle,
            Layout: layout,
            ClearTabs: clearTabs,
            DequeueStrategy: dequeueDefinition,
            RequiresWorkflowEnvelope: requiresWorkflowEnvelope,
            RequiresBrowser: requiresBrowser,
            ActiveWorkers: activeWorkers,
            InFlightItems: inFlightItems,
            Processed: processed,
            Failed: failed,
            Remaining: queueCount2,
            RemainingKnown: remainingKnown,
            EligibleRemaining: eligibleRemaining,
            HeldItemCount: heldItemCount,
            HeldGroupCount: heldGroupCount,
            NextEligibleAt: nextEligibleAt,
            WaitingReason: waitingReason,
            Paused: paused,
            ActiveRunOneCount: activeRunOneCount,
            RunOneTaskId: runOneTaskId);
    }

    /// <summary>
    /// Both failures use code -32004. The data flags distinguish a closed workspace from an open
    /// workspace without a queue repository.
    /// </summary>
    private IScriptQueueRepository GetQueueRepository()
    {
        if (_workspaceServices.CurrentWorkspace == null)
        {
            throw new RemoteOpsRpcException(-32004, "Workspace is not open.", new
            {
                workspaceOpen = false,
                queueAvailable = false
            });
        }

        if (_workspaceServices.Queue == null)
        {
            throw new RemoteOpsRpcException(-32004, "Queue repository is not open.", new
            {
                workspaceOpen = true,
                queueAvailable = false
            });
        }

        return _workspaceServices.Queue;
    }

    /// <summary>
    /// Issues one CountByState query and derives every count in the summary from it.
    /// </summary>
    private RemoteOpsQueueSummary CreateQueueSummary(IScriptQueueRepository repo, string queueName)
    {
        var counts = GetQueueCountsByState(repo, queueName);
        return new RemoteOpsQueueSummary(
            QueueName: queueName,
            DeclaredWorkerPool: IsDeclaredWorkerQueue(queueName),
            CountsByState: counts,
            PendingCount: CountQueueState(counts, "Pending"),
            CheckedOutCount: CountQueueState(counts, "CheckedOut"),
            CompletedCount: CountQueueState(counts, "Completed"),
            DeadLetterCount: CountQueueState(counts, "DeadLetter"),
            TotalCount: counts.Values.Sum());
    }

    /// <summary>
    /// Builds the union of non-blank repository queue names and non-blank declared pool queues,
    /// deduplicated ignoring case. The first casing seen is kept: repository "Orders" plus
    /// definition "orders" yields one entry, "Orders".
    /// </summary>
    private IReadOnlyList<string> GetAllowedQueueNames(IScriptQueueRepository repo)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in repo.GetQueueNames())
        {
            if (!string.IsNullOrWhiteSpace(name))
                names.Add(name);
        }

        foreach (var definition in _workers.Definitions ?? Array.Empty<WorkerPoolDefinition>())
        {
            if (!string.IsNullOrWhiteSpace(definition.Queue))
                names.Add(definition.Queue);
        }

        return names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Rebuilds the allowed list on every call, which queries the repository's queue names each
    /// time. The match ignores case.
    /// </summary>
    private void EnsureAllowedQueue(IScriptQueueRepository repo, string queueName)
    {
        var allowedQueueNames = GetAllowedQueueNames(repo);
        if (allowedQueueNames.Contains(queueName, StringComparer.OrdinalIgnoreCase))
            return;

        throw InvalidParams($"Queue '{queueName}' is not known in the workspace and is not declared as a worker pool.", new
        {
            queueName
        });
    }

    /// <summary>
    /// Case-insensitive match against the declared definitions only; global and workflow sets are
    /// not consulted.
    /// </summary>
    private bool IsDeclaredWorkerQueue(string queueName)
    {
        return (_workers.Definitions ?? Array.Empty<WorkerPoolDefinition>())
            .Any(definition => string.Equals(definition.Queue, queueName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null when the queue has no definition or is below its run-one capacity, letting
    /// RunOneWorker proceed. Otherwise it returns a not-started result that explains the limit.
    /// </summary>
    private WorkerRunOneResult TryCreateRunOneCapacityResult(string queueName)
    {
        var definition = (_workers.Definitions ?? Array.Empty<WorkerPoolDefinition>())
            .LastOrDefault(candidate => string.Equals(candidate.Queue, queueName, StringComparison.OrdinalIgnoreCase));
        if (definition == null)
            return null;

        // A concurrency of 0 or less still allows one run-one task. For example, with concurrency
        // 2 and 2 active run-one tasks, 2 < 2 fails and the capacity result is returned.
        var capacity = Math.Max(1, definition.Concurrency);
        // Queue counts are not requested here because only run-one counts are needed, and counts for
        // every status row sharing the queue name are summed.
        var activeRunOneCount = _workers.GetStatus(includeQueueCounts: false)
            .Where(status => string.Equals(status.Queue, queueName, StringComparison.OrdinalIgnoreCase))
            .Sum(status => status.ActiveRunOneCount);
        if (activeRunOneCount < capacity)
            return null;

        return new WorkerRunOneResult
        {
            QueueName = queueName,
            Empty = false,
            Started = false,
            Message = $"Run-one capacity reached for '{queueName}' ({activeRunOneCount}/{capacity}). Wait for an active run-one task to finish or start the worker pool."
        };
    }

    /// <summary>
    /// Returns 0 for a blank name, and for any exception thrown by the service.
    /// </summary>
    private int GetQueueCount(string queueName)
    {
        if (string.IsNullOrWhiteSpace(queueName))
            return 0;

        try
        {
            return _workers.GetQueueCount(queueName);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Whether a name counts as declared, including its case rules, is decided by the worker
    /// service's GetDefinition.
    /// </summary>
    private void EnsurePredeclaredWorkerPool(string queueName)
    {
        if (_workers.GetDefinition(queueName) != null)
            return;

        throw InvalidParams($"Worker pool '{queueName}' is not declared in workspace configuration.", new
        {
            queueName
        });
    }

    /// <summary>
    /// The case-insensitive comparer lets lookups such as "Pending" match whatever casing the
    /// repository reports. Two reported states differing only in case would make ToDictionary
    /// throw.
    /// </summary>
    private static IReadOnlyDictionary<string, int> GetQueueCountsByState(IScriptQueueRepository repo, string queueName)
    {
        return repo.CountByState(queueName)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A state the repository did not report counts as 0.
    /// </summary>
    private static int CountQueueState(IReadOnlyDictionary<string, int> counts, string state)
    {
        return counts.TryGetValue(state, out var value) ? value : 0;
    }

    /// <summary>
    /// Both outcomes carry the current counts. A missing item yields CanDelete false, a
    /// DisabledReason and a null hash, which DeleteQueueItem turns into a conflict.
    /// </summary>
    private static RemoteOpsQueueItemDeletePreview BuildQueueItemDeletePreview(
        IScriptQueueRepository repo,
        string queueName,
        string itemId,
        string reason)
    {
        var item = FindPendingQueueItem(repo, queueName, itemId);
        var currentState = CreateQueueCountResult(repo, queueName);
        if (item == null)
        {
            return new RemoteOpsQueueItemDeletePreview(
                QueueName: queueName,
                ItemId: itemId,
                Reason: reason,
                Found: false,
                CanDelete: false,
                DisabledReason: $"Pending queue item '{itemId}' was not found in queue '{queueName}'.",
                PreviewHash: null,
                Item: null,
                Counts: currentState,
                ConfirmationText: null);
        }

        var previewHash = ComputeQueueItemDeletePreviewHash(queueName, item, reason);
        return new RemoteOpsQueueItemDeletePreview(
            QueueName: queueName,
            ItemId: itemId,
            Reason: reason,
            Found: true,
            CanDelete: true,
            DisabledReason: null,
            PreviewHash: previewHash,
            Item: CreateQueueItemSummary(item),
            Counts: currentState,
            ConfirmationText: $"Delete pending queue item '{itemId}' from '{queueName}'.");
    }

    /// <summary>
    /// Scans pending items in pages of MaxQueuePageSize, bounded by the pending count read at the
    /// start. It stops early on a short page. For example, with 2500 pending items it reads at skip
    /// 0, 1000 and 2000; a count of 0 means no list call at all.
    /// </summary>
    private static QueueItem FindPendingQueueItem(IScriptQueueRepository repo, string queueName, string itemId)
    {
        const int previewLookupPageSize = MaxQueuePageSize;
        var pendingCount = CountQueueState(GetQueueCountsByState(repo, queueName), "Pending");
        for (var skip = 0; skip < pendingCount; skip += previewLookupPageSize)
        {
            var items = repo.ListByState(queueName, "Pending", skip, previewLookupPageSize)
                .Take(previewLookupPageSize)
                .ToArray();
            // Ordinal ID match, consistent with the dead-letter lookup.
            var match = items.FirstOrDefault(item => string.Equals(item.Id, itemId, StringComparison.Ordinal));
            if (match != null)
                return match;

            if (items.Length < previewLookupPageSize)
                break;
        }

        return null;
    }

    /// <summary>
    /// Hashes a JSON snapshot of every field that identifies the item's current state, plus the
    /// queue name and the reason. A change to any of them, such as an extra attempt or a new error,
    /// changes the hash. Timestamps are converted to UTC ticks, so the same instant hashes the same
    /// regardless of its DateTime kind.
    /// </summary>
    private static string ComputeQueueItemDeletePreviewHash(string queueName, QueueItem item, string reason)
    {
        // The payload enters the snapshot only as its own SHA-256 digest. A null payload is hashed
        // as an empty string.
        var jsonDataHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item.JsonData ?? string.Empty))).ToLowerInvariant();
        var preview = JsonSerializer.Serialize(new
        {
            version = 1,
            queueName,
            id = item.Id,
            state = item.State,
            priority = item.Priority,
            groupKey = item.GroupKey,
            attempts = item.Attempts,
            maxRetries = item.MaxRetries,
            enqueuedAtTicks = item.EnqueuedAt.ToUniversalTime().Ticks,
            lastAttemptAtTicks = item.LastAttemptAt?.ToUniversalTime().Ticks,
            lastError = item.LastError,
            jsonDataSha256 = jsonDataHash,
            reason
        });
        // Produces a 64-character lowercase hex string, which the ordinal comparison in
        // DeleteQueueItem expects.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(preview))).ToLowerInvariant();
    }

    private static RemoteOpsQueueCountResult CreateQueueCountResult(IScriptQueueRepository repo, string queueName)
    {
        var counts = GetQueueCountsByState(repo, queueName);
        return new RemoteOpsQueueCountResult(
            queueName,
            counts,
            CountQueueState(counts, "Pending"),
            CountQueueState(counts, "CheckedOut"),
            CountQueueState(counts, "Completed"),
            CountQueueState(counts, "DeadLetter"),
            counts.Values.Sum());
    }

    /// <summary>
    /// The payload is returned as parsed JSON when it parses. Otherwise Payload is null and the raw
    /// text goes in PayloadText, so a caller always gets one of them. PayloadBytes counts the UTF-8
    /// bytes of the raw text.
    /// </summary>
    private static RemoteOpsQueueItemSummary CreateQueueItemSummary(QueueItem item)
    {
        var payload = ParseQueuePayload(item.JsonData);
        return new RemoteOpsQueueItemSummary(
            ItemId: item.Id,
            State: item.State,
            Priority: item.Priority,
            GroupKey: item.GroupKey,
            Attempts: item.Attempts,
            MaxRetries: item.MaxRetries,
            EnqueuedAt: item.EnqueuedAt,
            LastAttemptAt: item.LastAttemptAt,
            LastError: item.LastError,
            PayloadBytes: Encoding.UTF8.GetByteCount(item.JsonData ?? string.Empty),
            Payload: payload,
            PayloadText: payload == null ? item.JsonData : null);
    }

    /// <summary>
    /// ItemKey carries the dead-letter entry's own Id, the value RetryQueueDeadLetter expects back.
    /// </summary>
    private static RemoteOpsQueueDeadLetterSummary CreateDeadLetterSummary(DeadLetterItem item)
    {
        return new RemoteOpsQueueDeadLetterSummary(
            ItemKey: item.Id,
            DeadLetteredAt: item.DeadLetteredAt,
            Item: CreateQueueItemSummary(item.Item));
    }

    /// <summary>
    /// Returns null for blank text and for text that fails to parse. Only JsonException is caught.
    /// </summary>
    private static object ParseQueuePayload(string jsonData)
    {
        if (string.IsNullOrWhiteSpace(jsonData))
            return null;

        try
        {
            using var document = JsonDocument.Parse(jsonData);
            // Clone is needed because the document is disposed when the method exits, and the
            // clone must outlive it.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static int GetTakeParam(JsonElement? parameters, int defaultValue, int maxValue)
    {
        return RemoteOpsParameterReader.GetTakeParam(parameters, defaultValue, maxValue);
    }

    /// <summary>
    /// Skip defaults to 0 and is bounded by 0 and MaxQueueSkip.
    /// </summary>
    private static int GetSkipParam(JsonElement? parameters)
    {
        return GetIntParam(parameters, "skip", 0, 0, MaxQueueSkip);
    }

    private static int GetIntParam(JsonElement? parameters, string name, int defaultValue, int minValue, int maxValue)
    {
        return RemoteOpsParameterReader.GetIntParam(parameters, name, defaultValue, minValue, maxValue);
    }

    private static string GetStringParam(JsonElement? parameters, string name)
    {
        return RemoteOpsParameterReader.GetStringParam(parameters, name);
    }

    /// <summary>
    /// Raises invalid params when the reader yields null. No pattern is applied here; storage
    /// methods add it in GetRequiredStorageQueueName.
    /// </summary>
    private static string GetRequiredQueueName(JsonElement? parameters)
    {
        return GetStringParam(parameters, "queueName")
               ?? throw InvalidParams("Parameter 'queueName' is required.", new { parameter = "queueName" });
    }

    private static string GetRequiredStorageQueueName(JsonElement? parameters)
    {
        var queueName = GetRequiredQueueName(parameters);
        if (!ValidQueueNamePattern.IsMatch(queueName))
        {
            throw InvalidParams("Parameter 'queueName' must contain only letters, numbers, or underscores and be 1-100 characters long.", new
            {
                parameter = "queueName",
                queueName
            });
        }

        return queueName;
    }

    /// <summary>
    /// Normalizes the state by removing underscores and hyphens and lowercasing, so "dead_letter",
    /// "Dead-Letter" and "DEADLETTER" all map to "DeadLetter". The error data echoes the value as
    /// the caller sent it.
    /// </summary>
    private static string GetQueueStateParam(JsonElement? parameters, string defaultValue)
    {
        var state = GetStringParam(parameters, "state") ?? defaultValue;
        return state.Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant() switch
        {
            "pending" => "Pending",
            "checkedout" => "CheckedOut",
            "completed" => "Completed",
            "deadletter" => "DeadLetter",
            _ => throw InvalidParams("Parameter 'state' must be one of: pending, checkedOut, completed, deadLetter.", new
            {
                parameter = "state",
                state
            })
        };
    }

    private static string GetRequiredStringParam(JsonElement? parameters, string name)
    {
        return RemoteOpsParameterReader.GetRequiredStringParam(parameters, name);
    }

    /// <summary>
    /// The reason is trimmed before both checks. A whitespace-only reason fails as empty, and the
    /// trimmed text is what gets hashed and returned.
    /// </summary>
    private static string GetRequiredQueueDeleteReason(JsonElement? parameters)
    {
        var reason = GetRequiredStringParam(parameters, "reason").Trim();
        if (reason.Length == 0)
        {
            throw InvalidParams("Parameter 'reason' must not be empty.", new { parameter = "reason" });
        }

        if (reason.Length > MaxQueueDeleteReasonLength)
        {
            throw InvalidParams($"Parameter 'reason' must not exceed {MaxQueueDeleteReasonLength} characters.", new
            {
                parameter = "reason",
                maxLength = MaxQueueDeleteReasonLength
            });
        }

        return reason;
    }

    private static void RejectUnknownParams(JsonElement? parameters, params string[] allowed)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, allowed);
    }

    /// <summary>
    /// Allows only the listed property names, compared with case-sensitive string equality, so
    /// "QueueName" is rejected. When GetParamsObject yields no element, nothing is checked and the
    /// call passes.
    /// </summary>
    private static void RejectWorkerConfigParams(JsonElement? parameters, params string[] allowed)
    {
        var paramsObject = GetParamsObject(parameters);
        if (paramsObject is not { } root)
        {
            return;
        }

        foreach (var property in root.EnumerateObject())
        {
            if (!allowed.Contains(property.Name))
            {
                throw InvalidParams($"Parameter '{property.Name}' is not accepted by this worker command.", new { parameter = property.Name });
            }
        }
    }

    private static JsonElement? GetParamsObject(JsonElement? parameters)
    {
        return RemoteOpsParameterReader.GetParamsObject(parameters);
    }

    /// <summary>
    /// Returns the exception rather than throwing it. Callers write "throw InvalidParams(...)",
    /// which also lets it sit on the right of a null-coalescing throw.
    /// </summary>
    private static RemoteOpsRpcException InvalidParams(string message, object data = null)
    {
        return RemoteOpsParameterReader.InvalidParams(message, data);
    }

    /// <summary>
    /// Code -32008 marks a delete that cannot proceed against the current data: a missing item, a
    /// stale hash, or an item that changed before removal.
    /// </summary>
    private static RemoteOpsRpcException Conflict(string message, object data = null)
    {
        return new RemoteOpsRpcException(-32008, message, data);
    }

    /// <summary>
    /// For example, a setting of 1000 becomes 16384, a setting of 100000000 becomes 16777216, and a
    /// missing setting gives 1048576.
    /// </summary>
    private int GetMaxQueuePayloadBytes()
    {
        var value = _appSettings.Get<int>("RemoteOpsMaxQueuePayloadBytes", DefaultMaxQueuePayloadBytes);
        return Math.Clamp(value, MinResponseBytes, MaxResponseBytes);
    }
}
