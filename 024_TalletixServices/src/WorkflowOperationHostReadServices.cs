namespace Talletix.Services;

/// <summary>
/// Observed queue state from the shared operation queue contract.
/// </summary>
/// <param name="Pattern">Queue pattern.</param>
/// <param name="Name">Resolved queue name.</param>
/// <param name="Exists">Whether a queue table exists for this pattern.</param>
/// <param name="PendingCount">Pending item count.</param>
/// <param name="CheckedOutCount">Checked-out item count.</param>
/// <param name="CompletedCount">Completed item count.</param>
/// <param name="DeadLetterCount">Dead-letter item count.</param>
/// <param name="CountsByState">State counts keyed by queue state.</param>
/// <param name="Error">Observation error when the queue could not be read.</param>
public sealed record WorkflowOperationQueueState(
	string Pattern,
	string Name,
	bool Exists,
	int PendingCount,
	int CheckedOutCount,
	int CompletedCount,
	int DeadLetterCount,
	IReadOnlyDictionary<string, int> CountsByState,
	string? Error = null)
{
	/// <summary>
	/// Gets concise count text for display surfaces.
	/// </summary>
	public string CountsText =>
		Error is null
			? string.Join(", ", CountsByState.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}: {pair.Value}"))
			: "Error: " + Error;
}

/// <summary>
/// Observed worker state for queue-backed operation runtimes.
/// </summary>
/// <param name="Pattern">Queue pattern.</param>
/// <param name="Queue">Resolved queue name.</param>
/// <param name="Exists">Whether worker state exists for this queue.</param>
/// <param name="Script">Configured worker script path.</param>
/// <param name="DequeueStrategy">Configured dequeue strategy.</param>
/// <param name="Concurrency">Configured worker concurrency.</param>
/// <param name="ActiveWorkers">Currently running worker loop count.</param>
/// <param name="Processed">Processed item count.</param>
/// <param name="Failed">Failed item count.</param>
/// <param name="Remaining">Remaining item count.</param>
/// <param name="Paused">Whether queue operations are paused.</param>
/// <param name="ActiveRunOneCount">Active queue run count.</param>
/// <param name="Scope">Worker scope text when available.</param>
public sealed record WorkflowOperationWorkerState(
	string Pattern,
	string Queue,
	bool Exists,
	string Script,
	string DequeueStrategy,
	int Concurrency,
	int ActiveWorkers,
	int Processed,
	int Failed,
	int Remaining,
	bool Paused,
	int ActiveRunOneCount,
	string Scope)
{
	/// <summary>
	/// Gets the current in-flight item count.
	/// </summary>
	public int InFlightItems { get; init; }

	/// <summary>
	/// Gets the remaining count that can be dequeued now.
	/// </summary>
	public int EligibleRemaining { get; init; }

	/// <summary>
	/// Gets the remaining count delayed, errored, retried, or group-gated.
	/// </summary>
	public int HeldItemCount { get; init; }

	/// <summary>
	/// Gets the distinct capacity-limited group count.
	/// </summary>
	public int HeldGroupCount { get; init; }

	/// <summary>
	/// Gets the earliest future eligibility time when known.
	/// </summary>
	public DateTimeOffset? NextEligibleAt { get; init; }

	/// <summary>
	/// Gets the delay or retry wait reason when known.
	/// </summary>
	public string? WaitingReason { get; init; }

	/// <summary>
	/// Gets a concise display status for Settings and CLI-adjacent displays.
	/// </summary>
	public string StatusText =>
		!Exists ? "missing" :
		Paused ? "paused" :
		InFlightItems > 0 ? "running" :
		Remaining > 0 && EligibleRemaining == 0 && HeldItemCount > 0 ? "waiting" :
		ActiveWorkers <= 0 && ActiveRunOneCount <= 0 ? "stopped" :
		"running-idle";
}
