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

    /// <summary>The declaration behind each subprocess node, in node order.</summary>
    public IReadOnlyList<ProcessNodeDefinition> Definitions { get; init; } = [];

    /// <summary>Revision-scoped facts that define each workspace node and edge.</summary>
    public IReadOnlyList<ProcessDefinitionFact> DefinitionFacts { get; init; } = [];

    /// <summary>Workflow ledger run that produced the operational overlay.</summary>
    public string? RunId { get; init; }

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
/// Pipeline definition facts handed to the workspace process projector. Unavailable means no
/// pipeline catalogue could be read; PipelineFactsComplete is false when some named pipeline could
/// not be preflighted or a bound was reached, so a missing pipeline is then not proof of absence.
/// </summary>
public sealed record ProcessProjectionDefinitionFacts(
    bool PipelineCatalogAvailable,
    bool PipelineFactsComplete,
    IReadOnlyList<ProcessPipelineDefinitionFacts> Pipelines)
{
    public static ProcessProjectionDefinitionFacts Unavailable { get; } = new(false, false, []);
}

/// <summary>Where a workspace process node was declared: its workflow-map system and pipeline, and the pipelines.json id it names.</summary>
public sealed record ProcessNodeDefinitionSource(string Kind, string SystemId, string PipelineId, string? PipelineDefinitionId);

/// <summary>The declaration behind one subprocess node.</summary>
public sealed record ProcessNodeDefinition(string NodeId, ProcessNodeDefinitionSource Source);
