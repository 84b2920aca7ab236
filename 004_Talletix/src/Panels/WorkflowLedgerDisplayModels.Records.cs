/*
 * Immutable positional records that carry precomputed text and counts to the ledger panels. They
 * hold no logic of their own and compare by value over all their fields.
 */
namespace Talletix.Panels;

public sealed record WorkflowLedgerOverviewTileDisplay(
    string Label,
    string Value);

public sealed record WorkflowLedgerStageStateDisplay(
    string Stage,
    string State,
    int Count,
    int ProblemCount);

public sealed record WorkflowLedgerItemDiagnosisDisplay(
    string StatusText,
    string OperationalText,
    string ErrorText);

public sealed record WorkflowTransitionGraphDisplay(
    string SummaryText,
    string SchemaText);

public sealed record WorkflowLedgerTransitionAnomalyDisplay(
    string Severity,
    string Issue,
    int Count,
    string SampleItemId);
