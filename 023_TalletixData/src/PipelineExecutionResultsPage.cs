/*
 * Immutable record holding one page of execution result summaries plus workspace, store and paging
 * details.
 */
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// All values, including HasMore and both counts, are stored as passed; none is computed from
/// Items.
/// </summary>
public sealed record PipelineExecutionResultsPage(
	string WorkspaceName,
	string WorkspacePath,
	bool StoreOpen,
	int TotalCount,
	int FilteredCount,
	int Skip,
	int Take,
	bool HasMore,
	IReadOnlyList<PipelineExecutionResultSummary> Items);
