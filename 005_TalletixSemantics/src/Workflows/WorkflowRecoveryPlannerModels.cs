namespace Talletix.Semantics.Workflows;

/// <summary>Side effects that read recovery or execution facts and start, resume, retry, or stop managed workers.</summary>
public static class WorkflowRecoveryEffects
{
    /// <summary>Reads an authoritative workspace graph or worker binding for recovery facts.</summary>
    public const string ReadsWorkspace = "readsWorkspace";

    /// <summary>Reads one workspace file for worker binding or evidence continuity.</summary>
    public const string ReadsWorkspaceFile = "readsWorkspaceFile";

    /// <summary>Reads a managed worker lifecycle snapshot.</summary>
    public const string ReadsWorkers = "readsWorkers";

    /// <summary>Reads a bounded process-local queue snapshot.</summary>
    public const string ReadsQueue = "readsQueue";

    /// <summary>Reads persisted execution-ledger entries.</summary>
    public const string ReadsLedger = "readsLedger";

    /// <summary>Reads immutable operation results needed to choose a safe continuation.</summary>
    public const string ReadsResults = "readsResults";

    /// <summary>May start one owned worker process. Retry does not imply process restart.</summary>
    public const string StartsWorkers = "startsWorkers";

    /// <summary>May resume a stopped worker and process its recovered queue through one operation.</summary>
    public const string ResumesWorkers = "resumesWorkers";

    /// <summary>May run one Talletix.Worker queue item through an explicit runner.</summary>
    public const string RunsWorkerItem = "runsWorkerItem";

    /// <summary>May request a bounded retry of one dead-lettered worker item.</summary>
    public const string RetriesQueueItem = "retriesQueueItem";

    /// <summary>May mutate the process-local operation queue.</summary>
    public const string WritesQueue = "writesQueue";

    /// <summary>May append an execution ledger entry.</summary>
    public const string WritesLedger = "writesLedger";

    /// <summary>May run, resume, drain, retry, or coordinate a workflow operation.</summary>
    public const string RunsWorkflowOperation = "runsWorkflowOperation";
}

/// <summary>Bounds that keep recovery plans small enough for menus, CLI, and MCP structured content.</summary>
public static class WorkflowRecoveryPlanningLimits
{
    /// <summary>Default maximum runnable recovery actions per planner.</summary>
    public const int DefaultActionLimit = 100;

    /// <summary>Maximum allowed runnable recovery actions requested by callers.</summary>
    public const int MaximumActions = 1000;

    /// <summary>Maximum interrupted facts or actions inspected within one operation.</summary>
    public const int MaximumOperations = DefaultActionLimit;

    /// <summary>Maximum persisted queues inspected for one unfinished operation.</summary>
    public const int MaximumQueuesPerOperation = DefaultActionLimit;

    /// <summary>Maximum model workers inspected for one unfinished operation.</summary>
    public const int MaximumWorkersPerOperation = DefaultActionLimit;

    /// <summary>Maximum module identifiers rendered for one resume target.</summary>
    public const int MaximumModulesPerOperation = 500;

    /// <summary>Maximum operation-specific navigation actions in one recovery model.</summary>
    public const int MaximumNavigationActionsPerOperation = DefaultActionLimit;

    /// <summary>Maximum dead letters rendered per queue or target.</summary>
    public const int MaximumDeadLetterSamples = 50;

    /// <summary>Maximum explanatory recovery hints.</summary>
    public const int MaximumHints = 50;

    /// <summary>Maximum keyed consistency diagnostics.</summary>
    public const int MaximumConsistencyActions = 10;

    /// <summary>Maximum identifier length accepted by a recovery model.</summary>
    public const int MaximumIdentifierLength = 128;

    /// <summary>Maximum operation or action title length.</summary>
    public const int MaximumTitleLength = 240;

    /// <summary>Maximum bounded human-readable detail length.</summary>
    public const int MaximumDetailLength = 600;
}
