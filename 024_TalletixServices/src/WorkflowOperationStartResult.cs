/*
 * Reports whether an operation started, its identifiers, a message and any blocking preflight
 * checks.
 */
using System.Collections.Generic;

namespace Talletix.Services;

public sealed record WorkflowOperationStartResult(
    bool Started,
    string? OperationId,
    string? TaskId,
    string Message,
    IReadOnlyList<WorkflowOperationPreflightCheck> BlockingChecks);
