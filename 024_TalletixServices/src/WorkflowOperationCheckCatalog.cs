/*
 * For WorkflowOperationStatus the default value is Unknown; for WorkflowOperationCheckStatus it is
 * Ok.
 */
namespace Talletix.Services;

public enum WorkflowOperationCheckStatus
{
    Ok,
    Warning,
    Error,
    Unknown,
}

public enum WorkflowOperationStatus
{
    Unknown,
    Ready,
    Running,
    Paused,
    Resumable,
    NeedsAttention,
    Blocked,
    Complete,
}
