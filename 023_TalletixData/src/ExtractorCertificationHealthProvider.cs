/*
 * Declares immutable records for extractor certification health: a read snapshot of workspace and
 * store state with counts and record lists, and a paged, filtered run-history query.
 */
using System.Text.Json;

namespace Talletix.Data;

/// <summary>
/// The counts are separate ints; the record does not check them against the list lengths.
/// </summary>
public sealed record ExtractorCertificationHealthReadResult(
	string? WorkspaceName,
	string? WorkspacePath,
	bool WorkspaceOpen,
	bool StoreOpen,
	DateTimeOffset GeneratedAt,
	TimeSpan StaleAfter,
	int DescriptorCount,
	int RunRecordCount,
	int ResultRecordCount,
	int LatestRecordCount,
	int OrphanRecordCount,
	IReadOnlyList<ExtractorCertificationHealthRecord> Items,
	IReadOnlyList<ExtractorCertificationRunRecord> Runs,
	IReadOnlyList<ExtractorCertificationResultRecord> Results,
	IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics);

/// <summary>
/// The defaults ask for the first 100 entries, with all filters null.
/// </summary>
public sealed record ExtractorCertificationRunHistoryQuery(
	int Skip = 0,
	int Take = 100,
	string? ExtractorId = null,
	string? RunId = null,
	string? SourceKind = null,
	string? Origin = null,
	string? PipelineRunId = null,
	string? PipelineId = null,
	string? Search = null,
	bool IncludeDiagnostics = false,
	ExtractorCertificationHealthReadOptions? ReadOptions = null);
