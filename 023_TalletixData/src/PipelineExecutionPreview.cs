/*
 * Immutable records that hold a pipeline execution preview: queue destination settings, how a
 * workflow run is resolved, and item counts.
 */
namespace Talletix.Data;

/// <summary>
/// Stage and item-key fields default to null, and WorkflowStageSource defaults to "unavailable".
/// </summary>
public sealed record PipelineExecutionQueuePreview(
    string DestinationId,
    string QueueName,
    string WorkflowName,
    bool QueueOpen,
    bool LedgerOpen,
    bool RequiresWorkflowEnvelope,
    string DedupeStrategy,
    string IdempotencyKeyStrategy,
    string? WorkflowStage = null,
    string WorkflowStageSource = "unavailable",
    string? ItemKey = null,
    string? ItemKeyTemplate = null);

/// <summary>
/// Exists is nullable, so an unknown state can be told apart from false.
/// </summary>
public sealed record PipelineExecutionWorkflowRunPreview(
    string Strategy,
    string? WorkflowName,
    string? WorkflowRunId,
    bool CreatesNew,
    bool? Exists,
    string? Status,
    bool Compatible,
    string? Reason,
    string Ownership = "external");

/// <summary>
/// Every count must be supplied, since none has a default.
/// </summary>
public sealed record PipelineExecutionCounts(
    int Extracted,
    int Valid,
    int Mapped,
    int Enqueued,
    int LedgerLinked,
    int DuplicatesSkipped,
    int ValidationRejected,
    int MapperFailed,
    int QueueFailed,
    int LedgerFailed);
