/*
 * Holds an immutable result of a certification plan, with workspace and store state, limits,
 * counts, a paged slice of items and diagnostics.
 */
namespace Talletix.Data;

/// <summary>
/// Record equality compares the Items, Diagnostics and ExpectedWrites lists by reference, not by
/// content.
/// </summary>
public sealed record ExtractorCertificationPlanResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool StoreOpen,
    DateTimeOffset GeneratedAt,
    string Mode,
    ExtractorCertificationRunLimits Limits,
    int RequestedCount,
    int PlannedCount,
    int RunnableCount,
    int BlockedCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<ExtractorCertificationPlanItem> Items,
    IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics,
    string PlanHash = "",
    IReadOnlyList<string>? ExpectedWrites = null);
