namespace Talletix.Enterprise.Node;

/// <summary>
/// What local discovery custody held at its last verified read: "unread" before any read in this
/// process, "empty" with no pending attempt, or the stage of the retained attempt ("acquired",
/// "invoking", "staged", "accepted", "failure-pending", "resolved-failed", "reconciled"), with the
/// sealed record count once a result is retained. No lease token or content is carried.
/// </summary>
public sealed record NodeDiscoveryCustodySnapshot(string Phase, long? RecordCount, DateTimeOffset? VerifiedAt)
{
    public static NodeDiscoveryCustodySnapshot Unread { get; } = new("unread", null, null);
}
