using System.Text.Json;

namespace Talletix.Data;

public sealed record PipelineValidationGateDiagnosticsSummary(int ErrorCount, int WarningCount, bool HasErrors);

/// <summary>
/// Whether queue/ledger handoff of an execution finished, and if it needs reconciliation.
/// </summary>
public sealed record PipelineExecutionHandoffSummary(
    string Status,
    bool Complete,
    bool RequiresReconciliation,
    DateTimeOffset? FinishedAt,
    PipelineExecutionCounts? Counts,
    string? Reason);

/// <summary>
/// One item an execution handed downstream (or failed to).
/// </summary>
public sealed record PipelineExecutionItemSummary(string? ItemKey, string? QueueName, string? LedgerItemId, string Status, string? Reason);

public enum DestinationDiagnosticSeverity
{
    Info = 0,
    Warning,
    Error
}

public sealed record DestinationDiagnostic(
    DestinationDiagnosticSeverity Severity,
    string Message,
    string? DestinationId = null,
    string? Field = null);

/// <summary>
/// The <c>destinations.json</c> document as read: its version and raw destination entries.
/// </summary>
public sealed record DestinationManifest(int Version, IReadOnlyList<JsonElement> Destinations);

public sealed record DestinationAvailability(bool Available, string? Reason);

