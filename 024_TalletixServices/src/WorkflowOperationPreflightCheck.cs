/*
 * Holds one preflight check's status, label, detail and optional suggested action.
 */
namespace Talletix.Services;
public sealed record WorkflowOperationPreflightCheck(
    WorkflowOperationCheckStatus Status,
    string Label,
    string Detail,
    string? SuggestedAction = null);
