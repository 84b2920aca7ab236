/*
 * Immutable record of one operation link, with a flag for whether it exists.
 */
namespace Talletix.Semantics.Processes;

public sealed record WorkflowMapOperationLinkState(
    string OperationId,
    bool Exists,
    string Title,
    string WorkflowName);
