/*
 * Immutable records for a downstream run: its preview, a start request that carries the preview's
 * RunId and PreviewHash back, and the start outcome.
 */
namespace Talletix.Data;

public sealed record PipelineDownstreamPreview(
    string RunId,
    string PreviewHash,
    bool Ready,
    string Status,
    PipelineWorkflowLifecycleSummary Lifecycle,
    int MaxItems,
    int Concurrency,
    IReadOnlyList<PipelineDownstreamQueueSummary> Queues,
    IReadOnlyList<string> ExpectedMutations,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> Warnings,
    string ConfirmationText);

/// <summary>
/// When a caller omits them, MaxItems defaults to 10 and Concurrency to 1.
/// </summary>
public sealed record PipelineDownstreamStartRequest(
    string RunId,
    string PreviewHash,
    string IdempotencyKey,
    bool Confirm,
    int MaxItems = 10,
    int Concurrency = 1);

public sealed record PipelineDownstreamStartResult(
    string ActionId,
    string RunId,
    bool Created,
    bool Reused,
    string Status,
    DateTimeOffset StartedAt,
    PipelineWorkflowLifecycleSummary Lifecycle);
