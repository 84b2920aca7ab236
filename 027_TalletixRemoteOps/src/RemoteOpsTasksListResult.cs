namespace Talletix.RemoteOps;

/// <summary>
/// Outcome of <c>RemoteOpsApi.GetTasks(limit)</c> — a point-in-time snapshot
/// of the running tasks, each as a <see cref="RemoteOpsTaskSnapshot"/>.
/// </summary>
public sealed record RemoteOpsTasksListResult(
      int                            TotalCount       // full count (= Items.Count when not truncated)
    , int                            Limit            // the limit that was applied
    , bool                           Truncated        // TotalCount > Items.Count
    , IReadOnlyList<RemoteOpsTaskSnapshot> Items      // newest-first slice (up to Limit)
);
