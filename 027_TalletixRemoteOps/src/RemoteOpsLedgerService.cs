/*
 * Immutable records that carry counts between ledger operations: a retention preview, a prune
 * result that repeats its cutoff, flags and preview hash, and the tallies from fetch and
 * parse-index reconciliation.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Talletix.Data;

namespace Talletix.RemoteOps;

/// <summary>
/// As a positional record it compares by value, so two previews are equal only if every count, flag
/// and hash matches.
/// </summary>
public sealed record RemoteOpsLedgerRetentionPreview(
    string WorkflowName,
    DateTime OlderThanUtc,
    bool IncludeStandaloneTerminalItems,
    bool Vacuum,
    int Runs,
    int Items,
    int Events,
    int Artifacts,
    string PreviewHash,
    string ConfirmationText);

public sealed record RemoteOpsLedgerRetentionPruneResult(
    bool Success,
    string WorkflowName,
    DateTime OlderThanUtc,
    bool IncludeStandaloneTerminalItems,
    bool Vacuum,
    int RunsDeleted,
    int ItemsDeleted,
    int EventsDeleted,
    int ArtifactsDeleted,
    bool Vacuumed,
    string PreviewHash);

public sealed record RemoteOpsLedgerFetchReconciliation(int Processed, int Skipped, int Dead, int RetryReady, int Running, int Leased);

public sealed record RemoteOpsLedgerParseIndexReconciliation(int Queued, int Completed);
