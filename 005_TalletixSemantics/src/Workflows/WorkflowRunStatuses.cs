/*
 * String values for a workflow run's status and for its coarser category.
 */
namespace Talletix.Semantics.Workflows;

public static class WorkflowRunStatuses
{
    public const string Running = "running";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
}

/// <summary>
/// Shares "failed" and "cancelled" with WorkflowRunStatuses but uses "active" and "succeeded" where
/// the statuses use "running" and "completed", and adds "other".
/// </summary>
public static class WorkflowRunStatusCategories
{
    public const string Active = "active";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string Other = "other";
}
