/*
 * Error kinds reported by workflow recovery operations.
 */
namespace Talletix.Services;

public enum WorkflowRecoveryErrorKind
{
    InvalidRequest,
    Conflict,
    WorkspaceUnavailable,
}
