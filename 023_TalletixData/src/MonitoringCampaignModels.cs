/*
 * String constants name the lifecycle states of monitoring campaigns and of their work items, and
 * each set has an IsTerminal test.
 */
namespace Talletix.Data;

public static class MonitoringCampaignStates
{
    public const string Queued = "queued";
    public const string Running = "running";
    public const string Cancelling = "cancelling";
    public const string Completed = "completed";
    public const string CompletedWithFailures = "completed_with_failures";
    public const string Cancelled = "cancelled";
    public const string Failed = "failed";

    /// <summary>
    /// Queued, Running and Cancelling are the non-terminal states; an unknown string also returns
    /// false.
    /// </summary>
    public static bool IsTerminal(string state) => state is Completed or CompletedWithFailures or Cancelled or Failed;
}

public static class MonitoringCampaignWorkItemStates
{
    public const string Queued = "queued";
    public const string Running = "running";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string Blocked = "blocked";

    /// <summary>
    /// Blocked counts as terminal for work items alongside Completed, Failed and Cancelled.
    /// </summary>
    public static bool IsTerminal(string state) => state is Completed or Failed or Cancelled or Blocked;
}
