/*
 * Two immutable records hold the result of an extractor health check on a workspace: open flags,
 * descriptor and record counts, diagnostics, issues, and an optional per-source provenance
 * breakdown.
 */
using System.Collections.Generic;

namespace Talletix.RemoteOps;

/// <summary>
/// Provenance defaults to null when omitted, so readers must handle null apart from an empty list.
/// </summary>
public sealed record RemoteOpsExtractorHealthValidationResult(
	string WorkspaceName,
	string WorkspacePath,
	bool WorkspaceOpen,
	bool StoreOpen,
	int DescriptorCount,
	int RunRecordCount,
	int ResultRecordCount,
	int LatestRecordCount,
	int OrphanRecordCount,
	RemoteOpsExtractorDiagnosticsSummary Diagnostics,
	IReadOnlyList<Talletix.Data.ExtractorCertificationDiagnostic> Issues,
	IReadOnlyList<RemoteOpsExtractorCertificationProvenanceSummary>? Provenance = null);

/// <summary>
/// Each instance counts run, result and latest records for one source kind and origin.
/// </summary>
public sealed record RemoteOpsExtractorCertificationProvenanceSummary(
	string SourceKind,
	string Origin,
	bool EligibleForExtractorLatest,
	int RunRecordCount,
	int ResultRecordCount,
	int LatestRecordCount);
