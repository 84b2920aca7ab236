/*
 * Two immutable records: one holds a module's progress counts and failure details, the other a
 * problem profile with counts grouped under a kind and summary.
 */
namespace Talletix.Services;
public sealed record WorkflowOperationModuleProgress(
    string ModuleName,
    string ModuleGroupText,
    string PipelineText,
    string Status,
    int AttemptedCount,
    int CompletedCount,
    int FetchCount,
    int ParseIndexCount,
    int ProblemCount,
    int RetryReadyCount,
    int RunningCount,
    int LeasedCount,
    int DeadCount,
    string FailureKind,
    string FailureSummary,
    string LastStage,
    string LastState,
    string LastError,
    string RecommendedAction)
{
    /// <summary>
    /// Returns empty only when both parts are null or whitespace; otherwise both are joined even if
    /// one is blank, so stage "fetch" with an empty state gives "fetch / ".
    /// </summary>
    public string LastStateText => string.IsNullOrWhiteSpace(LastStage) && string.IsNullOrWhiteSpace(LastState)
        ? ""
        : $"{LastStage} / {LastState}";
}

public sealed record WorkflowOperationModuleProblemProfile(
    string Kind,
    string Summary,
    int TotalProblemCount,
    int RetryReadyCount,
    int RunningCount,
    int LeasedCount,
    int DeadCount,
    int FailedCount);
