/*
 * Immutable records describe worker pools and the outcome of a worker command, and a command
 * result embeds a pools result next to its success flag and message.
 */
namespace Talletix.RemoteOps;

/// <summary>
/// Remaining is nullable and is paired with a separate RemainingKnown flag, so read the two
/// together.
/// </summary>
public sealed record RemoteOpsWorkerPoolSummary(
    string QueueName,
    string Script,
    string Scope,
    string State,
    int Concurrency,
    int? ThrottleRequestsPerMinute,
    string Layout,
    bool? ClearTabs,
    string DequeueStrategy,
    bool RequiresWorkflowEnvelope,
    bool RequiresBrowser,
    int ActiveWorkers,
    int InFlightItems,
    int Processed,
    int Failed,
    int? Remaining,
    bool RemainingKnown,
    int? EligibleRemaining,
    int HeldItemCount,
    int HeldGroupCount,
    DateTimeOffset? NextEligibleAt,
    string WaitingReason,
    bool Paused,
    int ActiveRunOneCount,
    string RunOneTaskId);

/// <summary>
/// Workers returns a pools result together with this command's outcome.
/// </summary>
public sealed record RemoteOpsWorkerCommandResult(
    bool Success,
    string Action,
    string QueueName,
    string Message,
    RemoteOpsWorkerPoolsResult Workers)
{
}
