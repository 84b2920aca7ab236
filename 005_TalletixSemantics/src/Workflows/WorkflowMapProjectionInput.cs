namespace Talletix.Semantics.Workflows;

/// <summary>
/// Current granular state for one workflow unit. Values are publisher-supplied facts, not inferred from presentation.
/// </summary>
public static class WorkflowOutcomeCategories
{
    public const string Pending = "pending";
    public const string InFlight = "inFlight";
    public const string Succeeded = "succeeded";
    public const string Skipped = "skipped";
    public const string RetryReady = "retryReady";
    public const string Failed = "failed";
    public const string Other = "other";
}

public static class WorkflowOutcomeLimits
{
    /// <summary>
    /// At most 10_000 outcome facts per projection; stage and state names are capped at 256
    /// characters.
    /// </summary>
    public const int MaximumFactCount = 10_000;
    public const int MaximumStageLength = 256;
    public const int MaximumStateLength = 256;
}
