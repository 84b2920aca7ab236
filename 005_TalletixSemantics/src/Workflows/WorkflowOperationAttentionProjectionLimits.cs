namespace Talletix.Semantics.Workflows;

/// <summary>
/// Bounded workload for explaining an operation from existing read-model facts.
/// The final failure aggregate deliberately is never an input; only non-negative underlying facts
/// (stage problems, dead letters, and stale claims) contribute to its interpretation.
/// </summary>
public static class WorkflowOperationAttentionProjectionLimits
{
    /// <summary>
    /// Groups are capped at 16 so the explanation stays short, while there may be up to 10_000
    /// stage-problem facts.
    /// </summary>
    public const int MaximumQueues = 1_000;
    public const int MaximumWorkers = 1_000;
    public const int MaximumStageProblemFacts = 10_000;
    public const int MaximumGroups = 16;
    public const int MaximumIdentifierLength = 128;
}
