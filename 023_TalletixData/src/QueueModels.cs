namespace Talletix.Data;

/// <summary>
/// A work queue item as scripts and panes see it. Id may be null when the queue library does not
/// expose one; State is the library state name (Pending, CheckedOut, DeadLetter, Completed).
/// </summary>
public sealed class QueueItem
{
    public string? Id { get; set; }
    public string JsonData { get; set; } = string.Empty;
    public string State { get; set; } = "Pending";
    public int Priority { get; set; }
    public string? GroupKey { get; set; }
    public int Attempts { get; set; }
    public int MaxRetries { get; set; }
    public DateTime EnqueuedAt { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    public string? LastError { get; set; }
}

/// <summary>
/// An item that ran out of retries; Id is what RetryDeadLetterItem takes.
/// </summary>
public sealed class DeadLetterItem
{
    public string Id { get; set; } = string.Empty;
    public QueueItem Item { get; set; } = new();
    public DateTime DeadLetteredAt { get; set; }
}
