/*
 * Holds the resource reference record and the closed string vocabularies a process projection
 * uses: resource kinds, action capabilities and destinations, diagnostic codes and sources,
 * display states, edge kinds, lanes, node kinds and node metric codes. Every value is a
 * lower-case, hyphenated wire string. Some names repeat across classes with identical strings,
 * such as Workers, Queue, Failed and Completed. A bare value therefore does not tell which
 * vocabulary it came from.
 */
namespace Talletix.Semantics.Processes;

/// <summary>
/// Immutable relationship between a workspace declaration and the operational entity that resolved it.
/// Keeping the join explicit lets the projection refuse ambiguous names without hiding the fact.
/// </summary>
public sealed record ProcessResourceReference
{
    /// <summary>
    /// Kind, Role and Name default to empty strings, not null, so two unset references are equal
    /// under record value equality.
    /// </summary>
    public string Kind { get; init; } = "";

    public string Role { get; init; } = "";

    public string Name { get; init; } = "";
}

public static class ProcessResourceKinds
{
    public const string Contract = "contract";
    public const string Destination = "destination";
    public const string Extractor = "extractor";
    public const string HumanTask = "human-task";
    public const string Mapper = "mapper";
    public const string ModuleGroup = "module-group";
    public const string Pipeline = "pipeline";
    public const string PipelineGenerator = "pipeline-generator";
    public const string PipelineTemplate = "pipeline-template";
    public const string ValidationGate = "validation-gate";
    public const string Workflow = "workflow";
    public const string WorkflowOperation = "workflow-operation";
}

public static class ProcessActionCapabilities
{
    public const string WorkflowLedger = "workflow-ledger";
    public const string WorkspaceRuntime = "workspace-runtime";
    public const string Workers = "workers";
}

public static class ProcessActionDestinations
{
    public const string ProcessDetails = "process-details";
    public const string Queue = "queue";
    public const string Workers = "workers";
    public const string WorkflowOperations = "workflow-operations";
    public const string WorkflowRecovery = "workflow-recovery";
}

public static class ProcessDiagnosticCodes
{
    /// <summary>
    /// The name GraphTruncated differs from its value, projection-truncated, so search on the
    /// string when tracing where this code is emitted.
    /// </summary>
    public const string GraphTruncated = "projection-truncated";
    public const string DiagnosticsTruncated = "diagnostics-truncated";
    public const string ReconciliationIssue = "run-reconciliation-issue";
    public const string ResourcesTruncated = "resources-truncated";
    public const string ResourceFactsUnavailable = "resource-facts-unavailable";
    public const string ResourceFactsIncomplete = "resource-facts-incomplete";
    public const string PipelineDefinitionMissing = "pipeline-definition-missing";
}

public static class ProcessDiagnosticSources
{
    public const string Definition = "definition";
    public const string Projection = "projection";
    public const string Run = "run";
}

public static class ProcessDisplayStates
{
    public const string NotStarted = "not-started";
    public const string Ready = "ready";
    public const string Running = "running";
    public const string Waiting = "waiting";
    public const string Completed = "completed";
    public const string CompletedWithExceptions = "completed-with-exceptions";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    /// <summary>
    /// Unavailable is also the default ProcessProjection.RunStatus, so a projection with no
    /// selected run reports this display state.
    /// </summary>
    public const string Unavailable = "unavailable";
}

public static class ProcessEdgeKinds
{
    public const string Sequence = "sequence";
    public const string Handoff = "handoff";
    public const string Consumes = "consumes";
}

public static class ProcessLanes
{
    /// <summary>
    /// Lane values are "workspace-owned" and "talletix-runtime". The constant names differ from the
    /// strings, so match on the values.
    /// </summary>
    public const string Workspace = "workspace-owned";
    public const string TalletixRuntime = "talletix-runtime";
}

public static class ProcessNodeKinds
{
    public const string Subprocess = "subprocess";
    public const string Queue = "queue";
    public const string Worker = "worker";
}

public static class ProcessNodeMetricCodes
{
    /// <summary>
    /// These metric codes are hyphenated, while the matching WorkflowOutcomeCategories values are
    /// camel case. InFlight is in-flight here but inFlight there, and RetryReady is retry-ready
    /// against retryReady. Translate between them rather than comparing the strings directly.
    /// </summary>
    public const string Pending = "pending";
    public const string CheckedOut = "checked-out";
    public const string InFlight = "in-flight";
    public const string Remaining = "remaining";
    public const string Succeeded = "succeeded";
    public const string Skipped = "skipped";
    public const string RetryReady = "retry-ready";
    public const string Failed = "failed";
    public const string Other = "other";
    public const string Completed = "completed";
    public const string DeadLetters = "dead-letters";
    public const string ActiveWorkers = "active-workers";
}
