/*
 * Immutable records describe a captured result: a summary of its identifiers, status and payload
 * flags, and a detail record that builds on it.
 */
using System.Text.Json;

namespace Talletix.RemoteOps;

public sealed record RemoteOpsCapturedResultSummary(
	string ResultId,
	string IdempotencyKey,
	DateTime CreatedAt,
	DateTime UpdatedAt,
	string Status,
	string SourceKind,
	string TaskId,
	string ToolName,
	string ScriptPath,
	string QueueName,
	string QueueItemKey,
	string WorkflowName,
	string RunId,
	string LedgerItemId,
	string Stage,
	string State,
	int? Attempt,
	bool PayloadTooLarge,
	int PayloadBytes,
	string PayloadRef,
	bool HasPayload,
	bool HasError);

/// <summary>
/// Payload, Error and SourceMetadata are typed as object, so each can hold a value of any shape.
/// </summary>
public sealed record RemoteOpsCapturedResultDetail(
	RemoteOpsCapturedResultSummary Result,
	object Payload,
	object Error,
	object SourceMetadata);
