namespace Talletix.Services;

/// <summary>
/// Unified queue row used by the Queue Browser. Carries enough identity to drive the
/// Commit/Release/Abort actions regardless of the queue source. Fields holds the
/// top-level properties of the parsed JsonData so column paths read straight off it.
/// </summary>
public class QueueItemRow
{
    /// <summary>
    /// Key used by QueueViewSyncService to diff rows; may be empty for rows built without an id.
    /// </summary>
    public string EntryId { get; set; } = "";
    public string JsonData { get; set; } = "";
    public string State { get; set; } = "";
    public int Priority { get; set; }
    public int Attempts { get; set; }
    public int MaxRetries { get; set; }
    public string? GroupKey { get; set; }
    public DateTime EnqueuedAt { get; set; }
    /// <summary>
    /// Filled by CreateRow; remains empty when JsonData is not a JSON object or fails to parse.
    /// </summary>
    public Dictionary<string, object?> Fields { get; set; } = new();
    public object? Handle { get; set; }
}
