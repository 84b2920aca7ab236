namespace Talletix.Semantics.Workflows;

/// <summary>
/// Immutable facts for assembling a workflow operation preflight projection.
/// </summary>
public sealed record WorkflowOperationPreflightProjectionInput(
    bool FactsComplete,
    IReadOnlyList<string> RequestedCheckIds,
    bool WorkspaceAvailable,
    bool ManifestExists,
    int ManifestErrorCount,
    int ManifestWarningCount,
    bool WorkflowKnown,
    bool ActiveWorkflowKnown,
    bool ActiveWorkflowMatches,
    bool EntryScriptSpecified,
    bool EntryScriptLocationSafe,
    bool EntryScriptExists,
    bool LedgerRequired,
    bool LedgerAvailable,
    int ExpectedQueuePatternCount,
    int MatchedQueueCount,
    int MissingQueuePatternCount,
    int ExpectedWorkerPatternCount,
    int MatchedWorkerCount,
    int MissingWorkerPatternCount,
    int StartedWorkerCount,
    bool LedgerStateAvailable,
    int LedgerRetryReadyCount,
    int LedgerExpiredLeaseCount,
    int LedgerAttentionCount);

/// <summary>
/// One derived preflight check for durable operator surfaces.
/// </summary>
public sealed record WorkflowOperationPreflightCheckProjection(
    string CheckId,
    string Status,
    string Label,
    string Detail,
    string? SuggestedAction = null);
