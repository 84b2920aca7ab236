/*
 * An immutable positional record holding one linked certification stage's outcome: its
 * identifiers, state strings, per-outcome sample counts, a truncation flag, and sample results
 * with diagnostics.
 */
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// The record performs no validation, so it never checks that the counts agree with each other or
/// that the lists are non-null.
/// </summary>
public sealed record ExtractorCertificationLinkedStageResult(
    string StageId,
    string ParentExtractorId,
    string Role,
    string TargetExtractorId,
    string State,
    string Status,
    string HealthState,
    int CandidateCount,
    int SelectedCount,
    int CompletedCount,
    int SuccessfulCount,
    int FailedCount,
    int InconclusiveCount,
    int CancelledCount,
    bool Truncated,
    IReadOnlyList<ExtractorCertificationLinkedSampleResult> Samples,
    IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics);
