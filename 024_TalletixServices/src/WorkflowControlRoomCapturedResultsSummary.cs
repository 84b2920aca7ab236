namespace Talletix.Services;

/// <summary>
/// Small read model for captured Stratus results shown beside the workflow control room ledger.
/// </summary>
public sealed record WorkflowControlRoomCapturedResultsSummary(
    bool Available,
    int TotalCount,
    int CompletedCount,
    int FailedCount,
    int CancelledCount,
    int PayloadTooLargeCount,
    IReadOnlyList<WorkflowControlRoomCount> CountsByStatus,
    IReadOnlyList<WorkflowControlRoomCount> CountsBySourceKind,
    IReadOnlyList<WorkflowControlRoomCount> CountsByQueue,
    IReadOnlyList<WorkflowControlRoomCapturedResultSample> FailedSamples,
    string? Error)
{
    /// <summary>
    /// Every count is zero and every list empty, so callers can render this like a real summary;
    /// only Available and Error tell it apart.
    /// </summary>
    public static WorkflowControlRoomCapturedResultsSummary Unavailable(string error)
        => new(
            false,
            0,
            0,
            0,
            0,
            0,
            Array.Empty<WorkflowControlRoomCount>(),
            Array.Empty<WorkflowControlRoomCount>(),
            Array.Empty<WorkflowControlRoomCount>(),
            Array.Empty<WorkflowControlRoomCapturedResultSample>(),
            error);

    public string SummaryText
    {
        get
        {
            if (!Available)
            {
                // A null Error concatenates as an empty string, leaving just the prefix.
                return "Captured results unavailable: " + Error;
            }

            // For example, 5 total, 3 completed, 1 failed, 1 cancelled and 0 large gives "5
            // captured result(s): 3 completed, 1 failed, 1 cancelled, 0 large payload(s)."
            return $"{TotalCount} captured result(s): " +
                $"{CompletedCount} completed, {FailedCount} failed, {CancelledCount} cancelled, " +
                $"{PayloadTooLargeCount} large payload(s).";
        }
    }
}

/// <summary>
/// A small group-by count for captured-result browser chips.
/// </summary>
/// <param name="Name">Display label for the group.</param>
/// <param name="Count">Number of captured results in the group.</param>
public sealed record WorkflowControlRoomCount(string Name, int Count);

/// <summary>
/// A compact captured-result record for the workflow control room.
/// </summary>
public sealed record WorkflowControlRoomCapturedResultSample(
    string ResultId,
    DateTime CreatedAt,
    string Status,
    string SourceKind,
    string? QueueName,
    string? TaskId,
    string? Error)
{
    /// <summary>
    /// An Unspecified Kind is treated as UTC before conversion; "g" is the current culture's short
    /// date and time.
    /// </summary>
    public string CreatedAtText => CreatedAt.ToLocalTime().ToString("g");

    /// <summary>
    /// A blank or whitespace-only queue name falls back to the source kind.
    /// </summary>
    public string SourceText
        => string.IsNullOrWhiteSpace(QueueName)
            ? SourceKind
            : QueueName!;
}
