/*
 * Defines the string vocabularies and enums for pipeline execution: stage kinds, execution phases
 * and statuses, store collection names, workflow lifecycle states, ownership and run strategies,
 * plus issue severities and error kinds. Each string class is a set of compile-time consts, so
 * values are copied into every assembly that uses them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talletix.Data;

/// <summary>
/// String-backed closed vocabularies for the pipeline execution slice.
/// The constants are the persisted/wire values; enums are rejected for this
/// surface so reserved tokens such as "success" remain exactly representable.
/// </summary>
public static class PipelineStageKinds
{
    public const string Source = "source";
    public const string Extractor = "extractor";
    public const string Validator = "validator";
    public const string Mapper = "mapper";
    public const string Queue = "queue";
    public const string Store = "store";
    public const string Export = "export";
    public const string Index = "index";
    public const string Sink = "sink";
}

public static class PipelineExecutionPhases
{
    public const string Extracting = "extracting";
    public const string Handoff = "handoff";
    /// <summary>
    /// Same string as PipelineWorkflowLifecycleStates.AwaitingDownstream, and
    /// ReconciliationRequired below also matches its lifecycle twin, so a bare value does not say
    /// which set it belongs to.
    /// </summary>
    public const string AwaitingDownstream = "awaiting_downstream";
    public const string Downstream = "downstream";
    public const string ReconciliationRequired = "reconciliation_required";
    public const string Terminal = "terminal";
}

public static class PipelineExecutionStatuses
{
    public const string Pending = "pending";
    public const string Running = "running";
    public const string Succeeded = "succeeded";
    public const string Empty = "empty";
    public const string Inconclusive = "inconclusive";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
}

/// <summary>
/// Six collection names, all prefixed pipeline-execution-, kept apart from the
/// extractor-certification- names used for certification runs, results and latest.
/// </summary>
public static class PipelineExecutionStoreCollections
{
    public const string Runs = "pipeline-execution-runs";
    public const string Results = "pipeline-execution-results";
    public const string Latest = "pipeline-execution-latest";
    public const string Starts = "pipeline-execution-starts";
    public const string Handoffs = "pipeline-execution-handoffs";
    public const string Actions = "pipeline-execution-actions";
}

public static class PipelineWorkflowLifecycleStates
{
    public const string AwaitingDownstream = "awaiting_downstream";
    public const string Running = "running";
    public const string Paused = "paused";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string ReconciliationRequired = "reconciliation_required";
    public const string External = "external";
}

public static class PipelineWorkflowOwnerships
{
    public const string Pipeline = "pipeline";
    /// <summary>
    /// Same value as PipelineWorkflowLifecycleStates.External.
    /// </summary>
    public const string External = "external";
}

public static class PipelineExecutionWorkflowRunStrategies
{
    public const string Isolated = "isolated";
    public const string Existing = "existing";
}

/// <summary>
/// No Info member, so the default value 0 is Warning and an unset field of this type reads as a
/// warning; the same holds for WorkflowOperationsManifestIssueSeverity.
/// </summary>
public enum WorkflowMapIssueSeverity
{
    Warning,
    Error
}

public enum WorkflowOperationsManifestIssueSeverity
{
    Warning,
    Error
}

/// <summary>
/// Members have no explicit numbers, so each takes its declaration position from 0 (InvalidRequest)
/// to 9 (Validation); inserting a member shifts the numbers of every member after it.
/// </summary>
public enum PipelineExecutionErrorKind
{
    InvalidRequest,
    Conflict,
    NotFound,
    BadRequest,
    InvalidInput,
    InvalidParams,
    PreviewStale,
    StaleSource,
    UnsupportedState,
    Validation
}
