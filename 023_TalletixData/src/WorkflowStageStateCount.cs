namespace Talletix.Data;

/// <summary>
/// Ledger items of one stage in one state; ProblemCount counts those with an error or failure.
/// </summary>
public sealed record WorkflowStageStateCount(string Stage, string State, int Count, int ProblemCount);
