/*
 * Holds one workflow map problem: its severity, message, code, and optional system, pipeline,
 * module group and operation identifiers that locate it.
 */
namespace Talletix.Semantics.Processes;

public sealed record WorkflowMapIssue(
    WorkflowMapIssueSeverity Severity,
    string Message,
    string? SystemId = null,
    string? PipelineId = null,
    string? ModuleGroupId = null,
    string? OperationId = null,
    string Code = "workflow-map-issue");
