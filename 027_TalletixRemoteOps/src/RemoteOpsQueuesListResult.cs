/*
 * An immutable record holds one page of queue summaries, plus workspace context and paging fields.
 */
using System.Text.Json;

namespace Talletix.RemoteOps;

public sealed record RemoteOpsQueuesListResult(
	string WorkspaceName,
	string WorkspacePath,
	string ActiveWorkflowName,
	int TotalCount,
	int Skip,
	int Take,
	bool HasMore,
	IReadOnlyList<RemoteOpsQueueSummary> Items);
