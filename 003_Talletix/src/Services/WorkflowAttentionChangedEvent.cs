/*
 * Declares an operational event identifying a workflow run and its time.
 */
namespace Talletix.Services;

/// <summary>
/// Adds no members; all three values pass to the base record.
/// </summary>
public sealed record WorkflowAttentionChangedEvent(DateTimeOffset OccurredAt, string WorkflowName, string RunId) : WorkflowLedgerOperationalEvent(OccurredAt, WorkflowName, RunId);
