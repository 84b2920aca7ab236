namespace Talletix.Data;

/// <summary>
/// Compact visibility for one downstream queue that may consume pipeline output.
/// </summary>
public sealed record PipelineDownstreamQueueSummary(
    string QueueName,
    string Stage,
    int EligibleItems,
    int PendingQueueItems,
    bool WorkerAvailable,
    string DependencyState,
    string Reason);
