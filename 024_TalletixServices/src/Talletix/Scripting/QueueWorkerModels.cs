using System.Text.Json.Serialization;

namespace Talletix.Scripting;

/// <summary>The contents of a queues.json file: worker pools and named dequeue strategy scripts.</summary>
public sealed class WorkersJsonConfig
{
    [JsonPropertyName("pools")]
    public List<WorkerPoolDefinition>? Pools { get; set; }

    /// <summary>Strategy id to script path, relative to the folder holding the queues.json file.</summary>
    [JsonPropertyName("strategies")]
    public Dictionary<string, string>? Strategies { get; set; }
}

/// <summary>One queues.json pool: the script that processes the items of one queue.</summary>
public sealed class WorkerPoolDefinition
{
    [JsonPropertyName("queue")]
    public string Queue { get; set; } = "";

    /// <summary>Script to run per item, relative to the folder holding the queues.json file.</summary>
    [JsonPropertyName("script")]
    public string Script { get; set; } = "";

    /// <summary>Number of worker loops (and browser tabs for a browser-bound pool).</summary>
    [JsonPropertyName("concurrency")]
    public int Concurrency { get; set; } = 1;

    /// <summary>Items started per minute by each worker loop.</summary>
    [JsonPropertyName("throttle")]
    public int Throttle { get; set; } = 60;

    /// <summary>Dequeue strategy name; null for the queue's default order.</summary>
    [JsonPropertyName("dequeue")]
    public string? Dequeue { get; set; }

    /// <summary>Tab layout (horizontal, vertical, quad) applied to the new worker tabs.</summary>
    [JsonPropertyName("layout")]
    public string? Layout { get; set; }

    [JsonPropertyName("clearTabs")]
    public bool ClearTabs { get; set; }

    /// <summary>Items must carry a workflow ledger envelope; items without one are dead-lettered.</summary>
    [JsonPropertyName("requiresWorkflowEnvelope")]
    public bool RequiresWorkflowEnvelope { get; set; }

    [JsonPropertyName("requiresBrowser")]
    public bool RequiresBrowser { get; set; } = true;

    /// <summary>Folder of the queues.json the pool came from; set on load.</summary>
    [JsonIgnore]
    public string? BasePath { get; set; }
}

/// <summary>What Start launches: one or more pools, with tab clearing and layout for the first start.</summary>
public sealed class WorkerStartConfig
{
    public bool ClearTabs { get; set; }
    public string? Layout { get; set; }
    public List<WorkerPoolConfig> Workers { get; set; } = [];
}

/// <summary>One pool to start; Start fills in the preprocessed source and timeout.</summary>
public sealed class WorkerPoolConfig
{
    public string QueueName { get; set; } = "";
    public string ScriptPath { get; set; } = "";
    public int Concurrency { get; set; } = 1;
    public int ThrottleRequestsPerMinute { get; set; } = 60;
    public string? DequeueStrategy { get; set; }
    public bool RequiresWorkflowEnvelope { get; set; }
    public bool RequiresBrowser { get; set; } = true;
    public string PreprocessedSource { get; set; } = "";
    public int? TimeoutMs { get; set; }
}

/// <summary>Live state of a running pool, or of a queue served only by RunOne tasks.</summary>
public sealed class WorkerPoolStatus
{
    public string Queue { get; init; } = "";
    public string Script { get; init; } = "";
    public string? DequeueStrategy { get; init; }
    public int Concurrency { get; init; }
    public int ActiveWorkers { get; init; }
    public int InFlightItems { get; init; }
    public int Processed { get; init; }
    public int Failed { get; init; }
    public int Remaining { get; init; }
    /// <summary>False when queue counts were not requested; Remaining is then 0 and means nothing.</summary>
    public bool RemainingKnown { get; init; }
    public int EligibleRemaining { get; init; }
    public int HeldItemCount { get; init; }
    public int HeldGroupCount { get; init; }
    public DateTimeOffset? NextEligibleAt { get; init; }
    public string? WaitingReason { get; init; }
    public bool Paused { get; init; }
    public bool RequiresBrowser { get; init; } = true;
    public int ActiveRunOneCount { get; init; }
    public string? RunOneTaskId { get; init; }

    /// <summary>
    /// paused, running (items in flight), waiting (pending items all held back by scheduling),
    /// idle (workers up, nothing to do) or stopped.
    /// </summary>
    public string State =>
        Paused ? "paused"
        : InFlightItems > 0 ? "running"
        : RemainingKnown && Remaining > 0 && EligibleRemaining == 0 ? "waiting"
        : ActiveWorkers > 0 || ActiveRunOneCount > 0 ? "idle"
        : "stopped";
}

/// <summary>What RunOne did: started a task for an item, found the queue empty, or refused.</summary>
public sealed class WorkerRunOneResult
{
    public string QueueName { get; init; } = "";
    public string? WorkflowRunId { get; init; }
    public bool Empty { get; init; }
    public bool Started { get; init; }
    public string? QueueItemId { get; init; }
    public string? WorkflowItemId { get; init; }
    public string? WorkflowStage { get; init; }
    public string? TaskId { get; init; }
    public string? TabId { get; init; }
    public string? ScriptPath { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>How an exact workflow-run RunOne task ended: completed, failed or cancelled.</summary>
public sealed record WorkerRunOneCompletion(
    string TaskId,
    string QueueName,
    string? WorkflowRunId,
    string Status,
    string? Error,
    DateTimeOffset CompletedAt);

/// <summary>The queue item a worker script is processing (g.worker / g.queue.current).</summary>
public sealed class WorkerContext
{
    public object? Item { get; set; }
    public string? QueueItemId { get; set; }
    public string? QueueItemJsonData { get; set; }
    public string TabId { get; set; } = "";
    public string? PrefetchTabId { get; set; }
    public string QueueName { get; set; } = "";
}
