namespace Talletix.Semantics.Workflows;

/// <summary>
/// Caller-supplied selector limitation. The empty selection is valid and means every known check.
/// </summary>
public static class WorkflowOperationPreflightProjectionLimits
{
    public const int MaximumRequestedChecks = 32;
    public const int MaximumCheckIdLength = 64;
}

/// <summary>Current production preflight interpretation status; unsupported IDs are not guessed.</summary>
public static class WorkflowOperationPreflightStatuses
{
    public const string Ok = "Ok";
    public const string Warning = "Warning";
    public const string Error = "Error";
    public const string Unknown = "Unknown";
}

/// <summary>
/// Aggregates already-collected preflight check observations per immutable operation definition.
/// This type is deliberately about preflight; stage DAG internals are not optional checks.
/// </summary>
public interface IWorkflowOperationPreflightProjector
{
    WorkflowOperationPreflightPlanProjection Project(WorkflowOperationPreflightProjectionInput input);
}
