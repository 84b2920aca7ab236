namespace Talletix.Data;

/// <summary>
/// Blank filters are ignored. RetryReadyAt keeps items whose retry time is unset or not later.
/// </summary>
public sealed record WorkflowItemQuery
{
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public string? Stage { get; init; }
    public string? State { get; init; }
    public DateTime? RetryReadyAt { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; } = 100;
}

/// <summary>
/// The operational flags (Problems, RetryReady, Running, Leased, Terminal) are ORed together.
/// </summary>
public sealed record WorkflowItemPageQuery
{
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public string? Stage { get; init; }
    public string? State { get; init; }
    public string? SearchText { get; init; }
    public bool Problems { get; init; }
    public bool RetryReady { get; init; }
    public bool Running { get; init; }
    public bool Leased { get; init; }
    public bool Terminal { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; } = 250;
}

/// <summary>
/// TotalCount ignores the stage, state, search and flag filters; FilteredCount applies them.
/// </summary>
public sealed record WorkflowItemPageResult(
    IReadOnlyList<WorkflowItem> Items,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore);

public sealed record WorkflowStageStateCountQuery
{
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
}

/// <summary>
/// Module names are matched as text anywhere in an item's key, id, type, stage, state, errors,
/// lease owner or metadata.
/// </summary>
public sealed record WorkflowModuleProgressQuery
{
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public IReadOnlyList<string> ModuleNames { get; init; } = Array.Empty<string>();
    public int ProblemSampleTake { get; init; } = 5;
}

public sealed record WorkflowModuleProgressCount(
    string ModuleName,
    int AttemptedCount,
    int CompletedCount,
    int FetchCount,
    int ParseIndexCount,
    int ProblemCount,
    int RetryReadyCount,
    int RunningCount,
    int LeasedCount,
    int DeadCount,
    int FailedCount,
    WorkflowItem? LatestItem,
    IReadOnlyList<WorkflowItem> ProblemItems);

/// <summary>
/// ReasonPaths and CohortPaths name item columns (stage, state, itemType, lastErrorType) or
/// metadata paths ("metadata.a.b") whose first non-blank value groups the run's outcomes.
/// </summary>
public sealed record WorkflowRunReconciliationQuery
{
    public string? RunId { get; init; }
    public int MaxOutcomeGroups { get; init; } = 50;
    public IReadOnlyList<string> ReasonPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CohortPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Takes the outcome paths from the workflow's display configuration, when it has a valid one.
    /// </summary>
    public static WorkflowRunReconciliationQuery Create(
        string runId,
        string? workflowName,
        IWorkflowLedgerDisplayConfigProvider? displayConfigProvider,
        int maxOutcomeGroups)
    {
        WorkflowLedgerDisplayConfiguration? config = null;
        if (workflowName is not null)
            displayConfigProvider?.TryGetConfig(workflowName, out config);
        return new WorkflowRunReconciliationQuery
        {
            RunId = runId,
            MaxOutcomeGroups = maxOutcomeGroups,
            ReasonPaths = config?.OutcomeReasonPaths ?? Array.Empty<string>(),
            CohortPaths = config?.OutcomeCohortPaths ?? Array.Empty<string>()
        };
    }
}

/// <summary>
/// The fetch and parse_index counts cover the two stages a crawl workflow moves items through.
/// </summary>
public sealed record WorkflowRunReconciliation(
    string RunId,
    string WorkflowName,
    int TotalItems,
    IReadOnlyList<WorkflowStageStateCount> StageStateCounts,
    int FetchProcessedCount,
    int FetchSkippedCount,
    int FetchDeadCount,
    int FetchRetryReadyCount,
    int FetchRunningCount,
    int FetchLeasedCount,
    int ParseIndexQueuedCount,
    int ParseIndexCompletedCount)
{
    public WorkflowRunOutcomeSummary OutcomeSummary { get; init; } = WorkflowRunOutcomeSummary.Empty;
    public IReadOnlyList<WorkflowRunOutcomeGroup> OutcomeGroups { get; init; } = Array.Empty<WorkflowRunOutcomeGroup>();
}

/// <summary>
/// Ledger state counts folded into outcome buckets that always add up to the total.
/// </summary>
public sealed record WorkflowRunOutcomeSummary(
    int PendingCount,
    int InFlightCount,
    int SucceededCount,
    int SkippedCount,
    int RetryReadyCount,
    int FailedCount,
    int OtherCount)
{
    public static WorkflowRunOutcomeSummary Empty { get; } = new(0, 0, 0, 0, 0, 0, 0);
}

public sealed record WorkflowRunOutcomeGroup(string Stage, string State, string? Reason, string? Cohort, int Count);

public sealed record WorkflowBulkMutationRequest
{
    public IReadOnlyList<string>? ItemIds { get; init; }
    public WorkflowItemQuery? Query { get; init; }
    public int MaxItems { get; init; } = 1000;
    public DateTime? NextRetryAt { get; init; }
    public string? Reason { get; init; }
    public string? MetadataJson { get; init; }
}

/// <summary>
/// Requested counts the distinct ids asked for (or the rows a query returned); Matched the items
/// found; Errors hold both lookup misses and per-item failures.
/// </summary>
public sealed record WorkflowBulkMutationResult(
    int Requested,
    int Matched,
    int Succeeded,
    int Failed,
    IReadOnlyList<WorkflowItem> Items,
    IReadOnlyList<WorkflowBulkMutationError> Errors);

public sealed record WorkflowBulkMutationError(string ItemId, string? ItemKey, string? WorkflowName, string Error);

public sealed record WorkflowLedgerRetentionOptions
{
    public string? WorkflowName { get; init; }
    public DateTime OlderThanUtc { get; init; }
    public bool IncludeStandaloneTerminalItems { get; init; }
    public bool Vacuum { get; init; }
}

/// <summary>
/// On a dry run the counts are what a prune with the same options would delete.
/// </summary>
public sealed record WorkflowLedgerRetentionResult(
    int RunsDeleted,
    int ItemsDeleted,
    int EventsDeleted,
    int ArtifactsDeleted,
    bool Vacuumed,
    bool DryRun);

public sealed record WorkflowLedgerExportOptions
{
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public IReadOnlyList<string>? ItemIds { get; init; }
    public bool IncludeEvents { get; init; }
    public bool IncludeArtifacts { get; init; }
    public int Take { get; init; } = 1000;
}

public sealed record WorkflowLedgerExport
{
    public int SchemaVersion { get; init; }
    public DateTime ExportedAt { get; init; }
    public IReadOnlyList<WorkflowRun> Runs { get; init; } = Array.Empty<WorkflowRun>();
    public IReadOnlyList<WorkflowItem> Items { get; init; } = Array.Empty<WorkflowItem>();
    public IReadOnlyList<WorkflowEvent> Events { get; init; } = Array.Empty<WorkflowEvent>();
    public IReadOnlyList<WorkflowArtifact> Artifacts { get; init; } = Array.Empty<WorkflowArtifact>();
}

public sealed record WorkflowLedgerImportResult(
    int RunsInserted,
    int RunsSkipped,
    int ItemsInserted,
    int ItemsSkipped,
    int EventsInserted,
    int EventsSkipped,
    int ArtifactsInserted,
    int ArtifactsSkipped,
    int FailedCount,
    IReadOnlyList<string> Errors);

public sealed record WorkflowLedgerOverviewQuery
{
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public DateTime? NowUtc { get; init; }
    public int AttentionTake { get; init; } = 50;
}

public sealed record WorkflowLedgerOverview(
    int TotalRuns,
    int TotalItems,
    IReadOnlyDictionary<string, int> RunCountsByStatus,
    IReadOnlyDictionary<string, int> ItemCountsByState,
    IReadOnlyDictionary<string, int> ItemCountsByStage,
    int RetryReadyCount,
    int ActiveLeaseCount,
    int ExpiredLeaseCount,
    int AttentionCount,
    IReadOnlyList<WorkflowLedgerAttentionItem> AttentionItems);

/// <summary>
/// Kind is expired_lease, dead_item, failed_item, retry_ready or failed_run; a failed run has no
/// item, key or stage.
/// </summary>
public sealed record WorkflowLedgerAttentionItem(
    string Kind,
    string Severity,
    string WorkflowName,
    string? RunId,
    string? ItemId,
    string? ItemKey,
    string? Stage,
    string State,
    string Message,
    DateTime Timestamp,
    string? LastError);

public sealed record WorkflowLedgerPrioritizedAttentionItem(int Priority, WorkflowLedgerAttentionItem Item);

public sealed record WorkflowTransitionGraphQuery
{
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public int Take { get; init; } = 1000;
}

public sealed record WorkflowTransitionGraph(
    int TotalItems,
    int TotalTransitions,
    IReadOnlyList<WorkflowTransitionNode> Nodes,
    IReadOnlyList<WorkflowTransitionEdge> Edges,
    string SchemaStatus,
    string? SchemaMessage,
    int AllowedTransitionCount,
    int UnexpectedTransitionCount,
    int SchemaOnlyTransitionCount);

public sealed record WorkflowTransitionNode(
    string Id,
    string Stage,
    string State,
    int CurrentItemCount,
    int EventCount,
    int ErrorCount,
    string SchemaStatus);

public sealed record WorkflowTransitionEdge(
    string FromId,
    string ToId,
    string FromStage,
    string FromState,
    string ToStage,
    string ToState,
    int Count,
    int ErrorCount,
    int RetryCount,
    int DeadLetterCount,
    DateTime? LastSeenAt,
    string? SampleItemId,
    string SchemaStatus);

public sealed record WorkflowTransitionSchemaOverlay(
    string Status,
    string? Message,
    int AllowedTransitionCount,
    int UnexpectedTransitionCount,
    int SchemaOnlyTransitionCount);

public sealed record WorkflowTransitionGraphItem(string Id, string Stage, string State);

public sealed record WorkflowTransitionGraphEvent(
    string ItemId,
    string EventType,
    string Stage,
    string State,
    string? Error,
    DateTime CreatedAt);

public sealed record WorkflowFlowEvidenceQuery
{
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public int Take { get; init; } = 1000;
}

public sealed record WorkflowFlowEvidenceEvent(
    string ItemId,
    string State,
    string? LastError,
    DateTime CreatedAt,
    string MetadataJson);
