namespace Talletix.Data;

/// <summary>
/// What an execution plan is asked for: the pipeline, the run limits a caller means to use (null
/// leaves the default) and which parts of the plan to include.
/// </summary>
public sealed record PipelineExecutionPlanRequest(
    string? PipelineId,
    int? MaxItems = null,
    int? MaxConcurrency = null,
    int? StopAfterFailures = null,
    bool IncludeDiagnostics = true,
    bool IncludeStageDetails = true,
    bool IncludeHealth = false);
