/*
 * Immutable positional record pairing a Found flag and result id with one execution result
 * summary.
 */
namespace Talletix.Data;

public sealed record PipelineExecutionResultDetail(
	bool Found,
	string ResultId,
	PipelineExecutionResultSummary Item);
