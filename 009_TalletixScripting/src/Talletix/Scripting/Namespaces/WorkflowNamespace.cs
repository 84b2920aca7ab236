/*
 * Exposes the workspace's workflow ledger and workflow list to scripts as g.workflow.runs,
 * g.workflow.items, g.worker.workflow and g.workflows. Each script-facing method reads its options
 * from a script table through WorkflowScriptValues, calls the ledger repository or a helper built
 * over it, and converts the returned record into a dictionary with camelCase keys and round-trip
 * ("o") timestamps. The ledger is read from ctx.WorkflowLedger on every call, and a missing one
 * throws. Items are named by an itemRef that is resolved to an id before the ledger call, except
 * in g.worker.workflow, where the id is looked up from the running worker's task id. No namespace
 * caches state between calls.
 */
using System.ComponentModel;
using Talletix.Data;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.workflow.runs: runs of a workflow in the workspace's workflow ledger.</summary>
[ScriptNamespace("workflow.runs", "Runs of a workflow in the workspace's workflow ledger.")]
public sealed class WorkflowRunsNamespace(ScriptContext ctx)
{
    /// <summary>
    /// A missing workflowName reaches StartRun as null, and a value that is not a string arrives as
    /// its JSON text.
    /// </summary>
    [Description("Starts a run of options.workflowName and returns it.")]
    public Dictionary<string, object?> start(Dictionary<string, object?>? options = null) =>
        WorkflowScriptValues.Run(WorkflowScriptValues.Ledger(ctx).StartRun(WorkflowScriptValues.String(options, "workflowName")));

    /// <summary>
    /// The property pattern turns a null from GetRun into a null result instead of passing it to
    /// Run.
    /// </summary>
    [Description("The run with this id, or null.")]
    public Dictionary<string, object?>? get(string runId) =>
        WorkflowScriptValues.Ledger(ctx).GetRun(runId) is { } run ? WorkflowScriptValues.Run(run) : null;

    /// <summary>
    /// Absent filters pass as null. Int truncates numbers, so a take of 2.9 pages by 2, and missing
    /// skip and take default to 0 and 100.
    /// </summary>
    [Description("Runs filtered by options.workflowName and options.status, paged by skip and take (100).")]
    public List<Dictionary<string, object?>> list(Dictionary<string, object?>? options = null) =>
        WorkflowScriptValues.Ledger(ctx).ListRuns(
            WorkflowScriptValues.String(options, "workflowName"),
            WorkflowScriptValues.String(options, "status"),
            WorkflowScriptValues.Int(options, "skip") ?? 0,
            WorkflowScriptValues.Int(options, "take") ?? 100).Select(WorkflowScriptValues.Run).ToList();

    /// <summary>
    /// Status, lastError and metadata are passed through unchecked.
    /// WorkflowLedgerScriptHelper.FinishRun decides how the status text maps to a closed run.
    /// </summary>
    [Description("Closes a run: options.status \"failed\" or \"cancelled\" keeps options.lastError, anything else completes it; options.metadata is kept.")]
    public Dictionary<string, object?> finish(string runId, Dictionary<string, object?>? options = null) =>
        WorkflowScriptValues.Run(WorkflowLedgerScriptHelper.FinishRun(WorkflowScriptValues.Ledger(ctx), runId,
            WorkflowScriptValues.String(options, "status"), WorkflowScriptValues.String(options, "lastError"), WorkflowScriptValues.MetadataJson(options)));

    /// <summary>
    /// Here lastError is optional and reaches FailRun as null when missing. By contrast, items.fail
    /// rejects a missing error.
    /// </summary>
    [Description("Fails a run with options.lastError and options.metadata.")]
    public Dictionary<string, object?> fail(string runId, Dictionary<string, object?>? options = null) =>
        WorkflowScriptValues.Run(WorkflowScriptValues.Ledger(ctx).FailRun(runId,
            WorkflowScriptValues.String(options, "lastError"), WorkflowScriptValues.MetadataJson(options)));
}

/// <summary>
/// g.workflow.items: items of the workflow ledger. An itemRef is an item id, { id }, or
/// { workflowName, itemKey }.
/// </summary>
[ScriptNamespace("workflow.items", "Items of the workspace's workflow ledger: state, events, artifacts, leases and queue work.")]
public sealed class WorkflowItemsNamespace(ScriptContext ctx)
{
    /// <summary>
    /// This is recomputed on each access, so a call made after the workspace closes throws instead
    /// of using an earlier repository.
    /// </summary>
    private IWorkflowLedgerRepository Ledger => WorkflowScriptValues.Ledger(ctx);

    /// <summary>
    /// Accepts a string id or a table. For a table, the ledger is passed as a factory, so it is
    /// only fetched if WorkflowLedgerScriptHelper.ResolveItemId invokes it.
    /// </summary>
    private string ItemId(object itemRef) => WorkflowScriptValues.ResolveItemId(ctx, itemRef);

    /// <summary>
    /// Priority becomes 0 when absent, while maxAttempts and nextRetryAt stay null. The aliases key
    /// and type are accepted for itemKey and itemType.
    /// </summary>
    [Description("Creates or updates the item under input.workflowName and input.itemKey (stage, state, priority, maxAttempts, nextRetryAt, metadata).")]
    public Dictionary<string, object?> upsert(Dictionary<string, object?> input) =>
        WorkflowScriptValues.Item(Ledger.UpsertItem(WorkflowScriptValues.ItemUpsert(input)));

    /// <summary>
    /// A null from GetItem is returned as null rather than converted.
    /// </summary>
    [Description("The item under workflowName and itemKey, or null.")]
    public Dictionary<string, object?>? get(string workflowName, string itemKey) =>
        Ledger.GetItem(workflowName, itemKey) is { } item ? WorkflowScriptValues.Item(item) : null;

    /// <summary>
    /// A null from GetItemById is returned as null rather than converted.
    /// </summary>
    [Description("The item with this id, or null.")]
    public Dictionary<string, object?>? getById(string itemId) =>
        Ledger.GetItemById(itemId) is { } item ? WorkflowScriptValues.Item(item) : null;

    /// <summary>
    /// An unparseable retryReadyAt reads as null, so that filter is dropped without an error.
    /// </summary>
    [Description("Items filtered by workflowName, runId, stage, state and retryReadyAt, paged by skip and take (100).")]
    public List<Dictionary<string, object?>> query(Dictionary<string, object?>? filter = null) =>
        Ledger.QueryItems(WorkflowScriptValues.Query(filter)).Select(WorkflowScriptValues.Item).ToList();

    /// <summary>
    /// The itemRef may be an id string or a table; any other type throws ArgumentException.
    /// </summary>
    [Description("Moves an item to input.state (and input.stage), keeping input.metadata.")]
    public Dictionary<string, object?> setState(object itemRef, Dictionary<string, object?>? input = null)
    {
        // Resolving first means a bad itemRef throws before the state update is built.
        var itemId = ItemId(itemRef);
        // A missing state is sent as an empty string rather than null, while a missing stage stays
        // null.
        return WorkflowScriptValues.Item(Ledger.SetItemState(itemId, new WorkflowStateUpdate
        {
            State = WorkflowScriptValues.String(input, "state") ?? "",
            Stage = WorkflowScriptValues.String(input, "stage"),
            MetadataJson = WorkflowScriptValues.MetadataJson(input)
        }));
    }

    /// <summary>
    /// eventType may also be given as type. Every field is optional here, so nulls are passed to
    /// AppendEvent as they are.
    /// </summary>
    [Description("Records an event on an item (eventType, stage, state, message, error, idempotencyKey, metadata).")]
    public Dictionary<string, object?> appendEvent(object itemRef, Dictionary<string, object?>? input = null)
    {
        // The item is resolved before the event is built, so an unknown reference fails before
        // AppendEvent is called.
        var itemId = ItemId(itemRef);
        // Non-string values, such as a boolean message, arrive as JSON text, for example true
        // becomes "true".
        return WorkflowScriptValues.Event(Ledger.AppendEvent(itemId, new WorkflowEventAppend
        {
            EventType = WorkflowScriptValues.String(input, "eventType", "type"),
            Stage = WorkflowScriptValues.String(input, "stage"),
            State = WorkflowScriptValues.String(input, "state"),
            Message = WorkflowScriptValues.String(input, "message"),
            Error = WorkflowScriptValues.String(input, "error"),
            IdempotencyKey = WorkflowScriptValues.String(input, "idempotencyKey"),
            MetadataJson = WorkflowScriptValues.MetadataJson(input)
        }));
    }

    /// <summary>
    /// The itemRef is resolved the same way as in setState.
    /// </summary>
    [Description("The item's events.")]
    public List<Dictionary<string, object?>> getEvents(object itemRef)
    {
        var itemId = ItemId(itemRef);
        // Each event record is converted with WorkflowScriptValues.Event, so its metadata is
        // parsed back from JSON.
        return Ledger.GetEventsForItem(itemId).Select(WorkflowScriptValues.Event).ToList();
    }

    /// <summary>
    /// The aliases kind and ref are accepted for artifactKind and artifactRef.
    /// </summary>
    [Description("Attaches an artifact to an item (artifactKind, artifactRef, role, eventId, metadata).")]
    public Dictionary<string, object?> attachArtifact(object itemRef, Dictionary<string, object?>? input = null)
    {
        // The item is resolved before the artifact is built.
        var itemId = ItemId(itemRef);
        return WorkflowScriptValues.Artifact(Ledger.AttachArtifact(itemId, new WorkflowArtifactAttach
        {
            ArtifactKind = WorkflowScriptValues.String(input, "artifactKind", "kind"),
            ArtifactRef = WorkflowScriptValues.String(input, "artifactRef", "ref"),
            Role = WorkflowScriptValues.String(input, "role"),
            EventId = WorkflowScriptValues.String(input, "eventId"),
            MetadataJson = WorkflowScriptValues.MetadataJson(input)
        }));
    }

    /// <summary>
    /// The input holds item, queueName, payload, and optional queue and event sub-tables.
    /// </summary>
    [Description("Upserts input.item, records its queued event and enqueues input.payload on input.queueName linked to the item; the item keeps its queue work for recovery.")]
    public Dictionary<string, object?> enqueue(Dictionary<string, object?> input)
    {
        // Only a missing or null item is rejected here. A non-table value passes this check and
        // becomes null at the cast below.
        if (input.GetValueOrDefault("item") is not { } itemInput)
            throw new ArgumentException("item is required.");
        // queue and event are optional; when absent they read as null, and every field drawn from
        // them is null too.
        var queueOptions = input.GetValueOrDefault("queue") as Dictionary<string, object?>;
        var eventInput = input.GetValueOrDefault("event") as Dictionary<string, object?>;
        // The queue service is checked before the helper runs. The payload is always serialised,
        // so a missing payload is sent as the JSON text null.
        var result = WorkflowQueueEnqueueHelper.Enqueue(
            Ledger,
            ctx.Queue ?? throw new InvalidOperationException("g.queue requires an open workspace"),
            new WorkflowQueueEnqueueRequest
            {
                QueueName = WorkflowScriptValues.String(input, "queueName"),
                PayloadJson = System.Text.Json.JsonSerializer.Serialize(input.GetValueOrDefault("payload")),
                Item = WorkflowScriptValues.ItemUpsert(itemInput as Dictionary<string, object?>),
                QueuePriority = WorkflowScriptValues.Int(queueOptions, "priority"),
                QueueMaxRetries = WorkflowScriptValues.Int(queueOptions, "maxRetries"),
                QueueGroup = WorkflowScriptValues.String(queueOptions, "group"),
                EventType = WorkflowScriptValues.String(eventInput, "eventType", "type"),
                EventMessage = WorkflowScriptValues.String(eventInput, "message"),
                EventIdempotencyKey = WorkflowScriptValues.String(eventInput, "idempotencyKey"),
                EventMetadataJson = WorkflowScriptValues.MetadataJson(eventInput)
            });
        // enqueued and idempotentReplay are copied unchanged from the helper's result, so the
        // script can tell what the helper did.
        return new Dictionary<string, object?>
        {
            ["queueName"] = result.QueueName,
            ["item"] = WorkflowScriptValues.Item(result.Item),
            ["event"] = WorkflowScriptValues.Event(result.Event),
            ["enqueued"] = result.Enqueued,
            ["idempotentReplay"] = result.IdempotentReplay
        };
    }

    /// <summary>
    /// The itemRef is resolved the same way as in setState.
    /// </summary>
    [Description("The item's artifacts.")]
    public List<Dictionary<string, object?>> getArtifacts(object itemRef)
    {
        var itemId = ItemId(itemRef);
        return Ledger.GetArtifactsForItem(itemId).Select(WorkflowScriptValues.Artifact).ToList();
    }

    /// <summary>
    /// The filter is read exactly like query's, including its skip and take defaults.
    /// </summary>
    [Description("Leases the next items matching filter (as query) to options.leaseOwner for options.leaseDurationMs (5 minutes); options.take (1).")]
    public List<Dictionary<string, object?>> claimNext(Dictionary<string, object?>? filter = null, Dictionary<string, object?>? options = null)
    {
        var ledger = Ledger;
        // The duration is in milliseconds; for example, 30000 gives a 30-second lease, and a
        // missing value gives 5 minutes.
        var duration = WorkflowScriptValues.Int(options, "leaseDurationMs");
        // The lease owner falls back to the task id, then to "script". nowUtc is an optional clock
        // override parsed to UTC, and take defaults to 1.
        return ledger.ClaimNext(WorkflowScriptValues.Query(filter), new WorkflowClaimOptions
        {
            LeaseOwner = WorkflowScriptValues.String(options, "leaseOwner") ?? ctx.TaskId ?? "script",
            LeaseDuration = duration.HasValue ? TimeSpan.FromMilliseconds(duration.Value) : TimeSpan.FromMinutes(5),
            NowUtc = WorkflowScriptValues.DateTime(options, "nowUtc"),
            Take = WorkflowScriptValues.Int(options, "take") ?? 1
        }).Select(WorkflowScriptValues.Item).ToList();
    }

    /// <summary>
    /// Unlike release, leaseOwner has no fallback here, so a missing one reaches CompleteItem as
    /// null.
    /// </summary>
    [Description("Completes an item held by options.leaseOwner, keeping options.metadata.")]
    public Dictionary<string, object?> complete(object itemRef, Dictionary<string, object?>? options = null) =>
        WorkflowScriptValues.Item(Ledger.CompleteItem(ItemId(itemRef),
            WorkflowScriptValues.String(options, "leaseOwner"), WorkflowScriptValues.MetadataJson(options)));

    /// <summary>
    /// errorOrOptions may be a bare error string or an options table.
    /// </summary>
    [Description("Fails an item with an error string, or options { error, errorType, leaseOwner, nextRetryAt, metadata }.")]
    public Dictionary<string, object?> fail(object itemRef, object errorOrOptions)
    {
        // The failure is parsed before the item is resolved, so a missing error throws before any
        // ledger lookup.
        var failure = WorkflowScriptValues.Failure(errorOrOptions);
        return WorkflowScriptValues.Item(Ledger.FailItem(ItemId(itemRef), failure));
    }

    /// <summary>
    /// The lease owner falls back to the task id, then to "script", the same chain as claimNext.
    /// </summary>
    [Description("Hands back an item's lease held by options.leaseOwner.")]
    public Dictionary<string, object?> release(object itemRef, Dictionary<string, object?>? options = null) =>
        WorkflowScriptValues.Item(Ledger.ReleaseItem(ItemId(itemRef),
            WorkflowScriptValues.String(options, "leaseOwner") ?? ctx.TaskId ?? "script"));

    /// <summary>
    /// A missing or unparseable nextRetryAt is passed as null, so the two cases cannot be told
    /// apart.
    /// </summary>
    [Description("Makes an item due for retry at options.nextRetryAt, or at once.")]
    public Dictionary<string, object?> retry(object itemRef, Dictionary<string, object?>? options = null) =>
        WorkflowScriptValues.Item(Ledger.RetryItem(ItemId(itemRef), WorkflowScriptValues.DateTime(options, "nextRetryAt")));

    /// <summary>
    /// reasonOrOptions may be a bare reason string or an options table.
    /// </summary>
    [Description("Dead-letters an item with a reason string, or options { reason }.")]
    public Dictionary<string, object?> deadLetter(object itemRef, object reasonOrOptions)
    {
        // The reason is checked before the item is resolved, so a blank reason throws first.
        var reason = WorkflowScriptValues.Reason(reasonOrOptions);
        return WorkflowScriptValues.Item(Ledger.DeadLetterItem(ItemId(itemRef), reason));
    }
}

/// <summary>g.worker.workflow: the ledger item a worker's queue item links to.</summary>
[ScriptNamespace("worker.workflow", "The workflow ledger item linked to the running worker's queue item.")]
public sealed class WorkerWorkflowNamespace(ScriptContext ctx)
{
    /// <summary>
    /// Throws when the host gives the script no worker service.
    /// </summary>
    private IQueueWorkerService Workers => ctx.Workers ?? throw new InvalidOperationException("Worker service not available");

    /// <summary>
    /// Each read looks up the worker context again by ctx.TaskId; the result is not cached.
    /// </summary>
    private string ItemId => WorkerWorkflowHelper.GetContext(Workers, ctx.TaskId).ItemId;

    /// <summary>
    /// Returns the helper's context as a dictionary, looked up by the current task id.
    /// </summary>
    [Description("The worker's task id, queue name, queue item id and linked ledger item id.")]
    public Dictionary<string, object?> getContext() => WorkerWorkflowHelper.ToDictionary(WorkerWorkflowHelper.GetContext(Workers, ctx.TaskId));

    /// <summary>
    /// The helper receives both the ledger and the worker service and finds the linked item by the
    /// task id.
    /// </summary>
    [Description("The linked ledger item.")]
    public Dictionary<string, object?> getItem() => WorkflowScriptValues.Item(WorkerWorkflowHelper.GetItem(WorkflowScriptValues.Ledger(ctx), Workers, ctx.TaskId));

    /// <summary>
    /// Unlike g.workflow.items, the default lease owner here is "worker", not "script".
    /// </summary>
    [Description("Leases the linked item to options.leaseOwner (the task) for options.leaseDurationMs (5 minutes).")]
    public Dictionary<string, object?> claim(Dictionary<string, object?>? options = null)
    {
        // A missing duration gives a 5-minute lease; for example, 60000 gives one minute.
        var duration = WorkflowScriptValues.Int(options, "leaseDurationMs");
        // ctx.TaskId is used twice: as the default lease owner, and as the last argument
        // WorkerWorkflowHelper.Claim receives alongside Workers, as in GetContext.
        return WorkflowScriptValues.Item(WorkerWorkflowHelper.Claim(
            WorkflowScriptValues.Ledger(ctx),
            Workers,
            WorkflowScriptValues.String(options, "leaseOwner") ?? ctx.TaskId ?? "worker",
            duration.HasValue ? TimeSpan.FromMilliseconds(duration.Value) : TimeSpan.FromMinutes(5),
            WorkflowScriptValues.DateTime(options, "nowUtc"),
            ctx.TaskId));
    }

    /// <summary>
    /// leaseOwner has no fallback, matching items.complete.
    /// </summary>
    [Description("Completes the linked item held by options.leaseOwner, keeping options.metadata.")]
    public Dictionary<string, object?> complete(Dictionary<string, object?>? options = null)
    {
        // Reading ItemId performs the worker-context lookup before the ledger call.
        var itemId = ItemId;
        return WorkflowScriptValues.Item(WorkflowScriptValues.Ledger(ctx).CompleteItem(itemId,
            WorkflowScriptValues.String(options, "leaseOwner"), WorkflowScriptValues.MetadataJson(options)));
    }

    /// <summary>
    /// errorOrOptions may be a bare error string or an options table.
    /// </summary>
    [Description("Fails the linked item with an error string, or options { error, errorType, leaseOwner, nextRetryAt, metadata }.")]
    public Dictionary<string, object?> fail(object errorOrOptions)
    {
        // Parsed before the worker lookup, so a missing error is reported even when no worker
        // context exists.
        var failure = WorkflowScriptValues.Failure(errorOrOptions);
        var itemId = ItemId;
        return WorkflowScriptValues.Item(WorkflowScriptValues.Ledger(ctx).FailItem(itemId, failure));
    }

    /// <summary>
    /// The lease owner falls back to the task id, then to "worker".
    /// </summary>
    [Description("Hands back the linked item's lease held by options.leaseOwner (the task).")]
    public Dictionary<string, object?> release(Dictionary<string, object?>? options = null)
    {
        // Reading ItemId performs the worker-context lookup before the ledger call.
        var itemId = ItemId;
        return WorkflowScriptValues.Item(WorkflowScriptValues.Ledger(ctx).ReleaseItem(itemId,
            WorkflowScriptValues.String(options, "leaseOwner") ?? ctx.TaskId ?? "worker"));
    }

    /// <summary>
    /// A missing or unparseable nextRetryAt is passed as null.
    /// </summary>
    [Description("Makes the linked item due for retry at options.nextRetryAt, or at once.")]
    public Dictionary<string, object?> retry(Dictionary<string, object?>? options = null)
    {
        // Reading ItemId performs the worker-context lookup before the ledger call.
        var itemId = ItemId;
        return WorkflowScriptValues.Item(WorkflowScriptValues.Ledger(ctx).RetryItem(itemId, WorkflowScriptValues.DateTime(options, "nextRetryAt")));
    }

    /// <summary>
    /// reasonOrOptions may be a bare reason string or an options table.
    /// </summary>
    [Description("Dead-letters the linked item with a reason string, or options { reason }.")]
    public Dictionary<string, object?> deadLetter(object reasonOrOptions)
    {
        // A blank reason throws before the worker lookup.
        var reason = WorkflowScriptValues.Reason(reasonOrOptions);
        // Reading ItemId performs the worker-context lookup before the ledger call.
        var itemId = ItemId;
        return WorkflowScriptValues.Item(WorkflowScriptValues.Ledger(ctx).DeadLetterItem(itemId, reason));
    }
}

/// <summary>g.workflows: the workspace's workflows and the one the script runs for.</summary>
[ScriptNamespace("workflows", "The workspace's workflows: the active one, the list, and switching.")]
public sealed class WorkflowsNamespace(ScriptContext ctx)
{
    /// <summary>
    /// This needs no open workspace and never throws.
    /// </summary>
    [Description("The active workflow's name and path, or null when none is active.")]
    public Dictionary<string, object?>? getActive()
    {
        // The script's own workflow name wins over the workspace manager's active one; if both are
        // null or empty, the result is null.
        var name = ctx.WorkflowName ?? ctx.WorkspaceManager?.ActiveWorkflowName;
        if (string.IsNullOrEmpty(name)) return null;
        // The path always comes from ctx.WorkflowPath, even when the name came from the workspace
        // manager, and is "" when unknown.
        return new Dictionary<string, object?> { ["name"] = name, ["path"] = ctx.WorkflowPath ?? "" };
    }

    [Description("The open workspace's workflows: name, enabled, hasEvents, hasWorkers, hasTools, hasViews, scriptCount.")]
    public List<Dictionary<string, object?>> list()
    {
        // Throws when there is no workspace manager or no open workspace.
        var workspace = ctx.WorkspaceManager?.CurrentWorkspace
            ?? throw new InvalidOperationException("No workspace open");
        // ScriptCount is converted to double, while the flags pass through as booleans.
        return workspace.GetWorkflows().Select(wf => new Dictionary<string, object?>
        {
            ["name"] = wf.Name,
            ["enabled"] = wf.Enabled,
            ["hasEvents"] = wf.HasEvents,
            ["hasWorkers"] = wf.HasWorkers,
            ["hasTools"] = wf.HasTools,
            ["hasViews"] = wf.HasViews,
            ["scriptCount"] = (double)wf.ScriptCount
        }).ToList();
    }

    /// <summary>Goes through the workflow broker; hosts without one fail instead of doing nothing.</summary>
    [Description("Switches the app to the named workflow and returns its name and path.")]
    public Dictionary<string, object?> @switch(string name)
    {
        // Switching needs a broker; without one the call throws rather than returning.
        if (ctx.WorkflowBroker == null) throw new InvalidOperationException("Browser operations are not available within the MCP Server or in CLI mode.");
        // Blocks on the async switch, and GetAwaiter().GetResult() rethrows its exception
        // unwrapped rather than as an AggregateException.
        var workflow = ctx.WorkflowBroker.SwitchWorkflowAsync(name).GetAwaiter().GetResult();
        // Returns the name and path the broker reports, not the name the script passed in.
        return new Dictionary<string, object?> { ["name"] = workflow.WorkflowName, ["path"] = workflow.WorkflowPath };
    }
}

/// <summary>
/// Reads workflow options the way Janet's g.workflow reads its tables, and gives ledger records
/// back with Janet's keys.
/// </summary>
internal static class WorkflowScriptValues
{
    /// <summary>
    /// Every namespace in this file uses this, so a missing ledger always reports g.workflow in its
    /// message.
    /// </summary>
    public static IWorkflowLedgerRepository Ledger(ScriptContext ctx) => ctx.WorkflowLedger
        ?? throw new InvalidOperationException("g.workflow requires an open workspace");

    /// <summary>An item id string, { id }, or { workflowName, itemKey (or key) }.</summary>
    public static string ResolveItemId(ScriptContext ctx, object itemRef) => itemRef switch
    {
        string id => id,
        Dictionary<string, object?> table => WorkflowLedgerScriptHelper.ResolveItemId(() => Ledger(ctx), String(table, "id"),
            String(table, "workflowName"), String(table, "itemKey", "key")),
        _ => throw new ArgumentException("itemRef must be an item ID, { id }, or { workflowName, itemKey }.")
    };

    /// <summary>The first key present wins; values that are not strings are given as their JSON text.</summary>
    public static string? String(Dictionary<string, object?>? options, string key, params string[] alternateKeys)
    {
        // The main key is tried first, then the aliases in order, so String(t, "itemKey", "key")
        // returns itemKey when both are set. A key whose value is null is skipped.
        foreach (var name in alternateKeys.Prepend(key))
            if (options?.GetValueOrDefault(name) is { } value)
                return value as string ?? System.Text.Json.JsonSerializer.Serialize(value);
        // Returned when the table is null or none of the keys holds a value.
        return null;
    }

    /// <summary>Numbers are truncated; strings are parsed, and unparseable text reads as null.</summary>
    public static int? Int(Dictionary<string, object?>? options, string key) => options?.GetValueOrDefault(key) switch
    {
        null => null,
        double number => (int)number,
        var value => int.TryParse(value as string ?? value.ToString(), out var parsed) ? parsed : null
    };

    /// <summary>Parsed like Janet's (invariant culture, round-trip styles, then UTC); text that does not parse reads as null.</summary>
    public static DateTime? DateTime(Dictionary<string, object?>? options, string key) =>
        String(options, key) is { } text && System.DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime()
            : null;

    /// <summary>A string is taken as JSON already; any other value is serialised.</summary>
    public static string? MetadataJson(Dictionary<string, object?>? options) => options?.GetValueOrDefault("metadata") switch
    {
        null => null,
        string json => json,
        var value => System.Text.Json.JsonSerializer.Serialize(value)
    };

    /// <summary>
    /// input may be null, as with a non-table item in enqueue. Every field then reads as null, and
    /// Priority as 0.
    /// </summary>
    public static WorkflowItemUpsert ItemUpsert(Dictionary<string, object?>? input) => new()
    {
        WorkflowName = String(input, "workflowName"),
        ItemKey = String(input, "itemKey", "key"),
        ItemType = String(input, "itemType", "type"),
        RunId = String(input, "runId"),
        Stage = String(input, "stage"),
        State = String(input, "state"),
        Priority = Int(input, "priority") ?? 0,
        MaxAttempts = Int(input, "maxAttempts"),
        NextRetryAt = DateTime(input, "nextRetryAt"),
        MetadataJson = MetadataJson(input)
    };

    /// <summary>
    /// Defaults are skip 0 and take 100, the same as runs.list.
    /// </summary>
    public static WorkflowItemQuery Query(Dictionary<string, object?>? filter) => new()
    {
        WorkflowName = String(filter, "workflowName"),
        RunId = String(filter, "runId"),
        Stage = String(filter, "stage"),
        State = String(filter, "state"),
        RetryReadyAt = DateTime(filter, "retryReadyAt"),
        Skip = Int(filter, "skip") ?? 0,
        Take = Int(filter, "take") ?? 100
    };

    /// <summary>A bare error string, or options with error; with a bare string every other option is null.</summary>
    public static WorkflowFailureOptions Failure(object errorOrOptions)
    {
        // A bare string leaves options null, and String then returns null for every other field.
        var options = errorOrOptions as Dictionary<string, object?>;
        // A bare string wins; a table without error yields null.
        var error = errorOrOptions as string ?? String(options, "error");
        // Empty or whitespace-only errors are rejected, as is an argument that is neither a string
        // nor a table.
        if (string.IsNullOrWhiteSpace(error)) throw new ArgumentException("error is required.");
        // With a bare string, errorType, leaseOwner, nextRetryAt and metadata are all null.
        return new WorkflowFailureOptions
        {
            Error = error,
            ErrorType = String(options, "errorType"),
            LeaseOwner = String(options, "leaseOwner"),
            NextRetryAt = DateTime(options, "nextRetryAt"),
            MetadataJson = MetadataJson(options)
        };
    }

    /// <summary>A bare reason string, or options with reason.</summary>
    public static string Reason(object reasonOrOptions)
    {
        // An argument that is neither a string nor a table reads as null.
        var reason = reasonOrOptions as string ?? String(reasonOrOptions as Dictionary<string, object?>, "reason");
        // A null, empty or whitespace-only reason throws ArgumentException.
        return string.IsNullOrWhiteSpace(reason) ? throw new ArgumentException("reason is required.") : reason;
    }

    /// <summary>
    /// Timestamps use the round-trip "o" format; a null finishedAt stays null.
    /// </summary>
    public static Dictionary<string, object?> Run(WorkflowRun run) => new()
    {
        ["id"] = run.Id,
        ["workflowName"] = run.WorkflowName,
        ["status"] = run.Status,
        ["source"] = run.Source,
        ["startedAt"] = run.StartedAt.ToString("o"),
        ["finishedAt"] = run.FinishedAt?.ToString("o"),
        ["lastError"] = run.LastError,
        ["metadata"] = Metadata(run.MetadataJson)
    };

    /// <summary>
    /// Integer fields such as priority and attemptCount are returned as int, unlike ScriptCount in
    /// workflows.list.
    /// </summary>
    public static Dictionary<string, object?> Item(WorkflowItem item) => new()
    {
        ["id"] = item.Id,
        ["workflowName"] = item.WorkflowName,
        ["itemKey"] = item.ItemKey,
        ["itemType"] = item.ItemType,
        ["runId"] = item.RunId,
        ["stage"] = item.Stage,
        ["state"] = item.State,
        ["priority"] = item.Priority,
        ["attemptCount"] = item.AttemptCount,
        ["maxAttempts"] = item.MaxAttempts,
        ["nextRetryAt"] = item.NextRetryAt?.ToString("o"),
        ["leaseOwner"] = item.LeaseOwner,
        ["leaseExpiresAt"] = item.LeaseExpiresAt?.ToString("o"),
        ["lastError"] = item.LastError,
        ["lastErrorType"] = item.LastErrorType,
        ["createdAt"] = item.CreatedAt.ToString("o"),
        ["updatedAt"] = item.UpdatedAt.ToString("o"),
        ["metadata"] = Metadata(item.MetadataJson)
    };

    /// <summary>
    /// Metadata is parsed back through Metadata, so invalid JSON appears as raw text.
    /// </summary>
    public static Dictionary<string, object?> Event(WorkflowEvent evt) => new()
    {
        ["id"] = evt.Id,
        ["runId"] = evt.RunId,
        ["itemId"] = evt.ItemId,
        ["eventType"] = evt.EventType,
        ["stage"] = evt.Stage,
        ["state"] = evt.State,
        ["message"] = evt.Message,
        ["error"] = evt.Error,
        ["idempotencyKey"] = evt.IdempotencyKey,
        ["createdAt"] = evt.CreatedAt.ToString("o"),
        ["metadata"] = Metadata(evt.MetadataJson)
    };

    /// <summary>
    /// Metadata is parsed back through Metadata, so invalid JSON appears as raw text.
    /// </summary>
    public static Dictionary<string, object?> Artifact(WorkflowArtifact artifact) => new()
    {
        ["id"] = artifact.Id,
        ["itemId"] = artifact.ItemId,
        ["eventId"] = artifact.EventId,
        ["artifactKind"] = artifact.ArtifactKind,
        ["artifactRef"] = artifact.ArtifactRef,
        ["role"] = artifact.Role,
        ["createdAt"] = artifact.CreatedAt.ToString("o"),
        ["metadata"] = Metadata(artifact.MetadataJson)
    };

    /// <summary>Metadata that is not valid JSON is given as the raw string instead of failing the whole call.</summary>
    private static object? Metadata(string? metadataJson)
    {
        // Blank or whitespace-only metadata gives null rather than an empty table.
        if (string.IsNullOrWhiteSpace(metadataJson))
            return null;
        // Only JsonException is caught; any other exception from FromJson propagates to the
        // script.
        try { return ScriptApi.FromJson(metadataJson); }
        catch (System.Text.Json.JsonException) { return metadataJson; }
    }
}
