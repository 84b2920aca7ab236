using System.Text.Json;

namespace Talletix.Semantics.Processes;

/// <summary>
/// Immutable, workspace-owned process view designed to replace the desktop ONEmap presentation.
/// </summary>
public sealed record ProcessProjection
{
    /// <summary>
    /// Collections default to empty rather than null, so consumers can enumerate them without null
    /// checks.
    /// </summary>
    public IReadOnlyList<ProcessNode> Nodes { get; init; } = [];

    public IReadOnlyList<ProcessEdge> Edges { get; init; } = [];

    public IReadOnlyList<ProcessWorkUnit> WorkUnits { get; init; } = [];

    public IReadOnlyList<WorkQueueSummary> Queues { get; init; } = [];

    public IReadOnlyList<WorkerSummary> Workers { get; init; } = [];

    public IReadOnlyList<ProcessActionHint> Actions { get; init; } = [];

    /// <summary>Closed-world truthfulness envelope; populated by the projector and the process API.</summary>
    public IReadOnlyList<ProcessDiagnostic> Diagnostics { get; init; } = [];

    /// <summary>Immutable vocabulary carried by this workspace Process.</summary>
    public ProcessResourceVocabulary ResourceVocabulary { get; init; } =
        ProcessResourceVocabulary.Empty;

    /// <summary>Revision-scoped facts that define each workspace node and edge.</summary>
    public IReadOnlyList<ProcessDefinitionFact> DefinitionFacts { get; init; } = [];

    /// <summary>Workflow ledger run that produced the operational overlay.</summary>
    public long RunId { get; init; }

    /// <summary>Ledger status for the selected run.</summary>
    public string RunStatus { get; init; } = ProcessDisplayStates.Unavailable;

    /// <summary>Ledger phase for the selected run.</summary>
    public string CurrentPhase { get; init; } = "unknown";

    /// <summary>Semantic live/final state. Ledger status promises nothing about process liveness.</summary>
    public string LiveState { get; init; } = ProcessLiveStates.Unavailable;

    /// <summary>Run instant observed by this projection.</summary>
    public DateTimeOffset RunObservedAt { get; init; }

    /// <summary>Whether the selected run was the latest run of its workflow when evaluated.</summary>
    public bool IsLatestRunForWorkflow { get; init; }

    /// <summary>Process was asked to display no past run as selected.</summary>
    public bool HistoricalRunUnavailable { get; init; }

    /// <summary>Canonical digest of a completed, normalized, revision-scoped definition fact set.</summary>
    public string? DefinitionFingerprint { get; init; }
}

/// <summary>
/// Strict, complete definition facts accepted by the workspace process projector.
/// One completed per-revision snapshot may be shared by a whole streamed overlay.
/// </summary>
public sealed record ProcessProjectionDefinitionFacts
{
    /// <summary>Exact workspace offset represented by the definition snapshot.</summary>
    public long DefinitionOffset { get; init; }

    /// <summary>Completed, normalized definition facts covering every declared map node and edge.</summary>
    public IReadOnlyList<ProcessDefinitionFact> Facts { get; init; } = [];

    /// <summary>
    /// Canonical digest; validated against the facts before projection so a malformed snapshot
    /// cannot be copied into an overlay envelope.
    /// </summary>
    public string Fingerprint { get; init; } = "";
}
