/*
 * Immutable record of one human task, linked to a stage through StageId.
 */
namespace Talletix.Semantics.Processes;

public sealed record WorkflowMapHumanTaskState(
    string Id,
    string Title,
    string Kind,
    string Role,
    string StageId);
