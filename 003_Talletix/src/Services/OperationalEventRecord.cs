/*
 * Timestamped workspace and workflow events, each derived from an abstract base that supplies
 * OccurredAt and the IOperationalEvent contract.
 */
namespace Talletix.Services;

public abstract record OperationalEvent(DateTimeOffset OccurredAt) : IOperationalEvent;

public sealed record WorkspaceOpenedEvent(
    DateTimeOffset OccurredAt,
    string WorkspaceName,
    string WorkspacePath) : OperationalEvent(OccurredAt);

/// <summary>
/// Closing the workspace carries only the timestamp.
/// </summary>
public sealed record WorkspaceClosedEvent(DateTimeOffset OccurredAt) : OperationalEvent(OccurredAt);

public sealed record ActiveWorkflowChangedEvent(
    DateTimeOffset OccurredAt,
    string WorkflowName) : OperationalEvent(OccurredAt);
