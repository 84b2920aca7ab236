namespace Talletix.Semantics.Processes;

/// <summary>Paging of a process projection's work units.</summary>
public sealed record ProcessProjectionQuery(int Offset = 0, int Take = 100);

public sealed record ProcessNode(string Id, string Kind, string Title, string State);

public sealed record ProcessEdge(string FromId, string ToId, string Kind);

public sealed record ProcessWorkUnit(string Id, string NodeId, string State);

public sealed record WorkQueueSummary(string Name, int PendingCount, int CheckedOutCount, int CompletedCount, int DeadLetterCount);

public sealed record WorkerSummary(string Queue, int ActiveWorkers, int Remaining, int Failed);

public sealed record ProcessActionHint(string Kind, string Title, string TargetId);

/// <summary>One finding about the projection; Code is a ProcessDiagnosticCodes value and Source a ProcessDiagnosticSources value when set.</summary>
public sealed record ProcessDiagnostic(string Severity, string Message, string? NodeId = null, string? Code = null, string? Source = null);

public sealed record ProcessDefinitionFact(string Id, string Role, string Name, string Source);

/// <summary>How far resource names were resolved, and in which scope.</summary>
public sealed record ProcessResourceResolutionFacts
{
    public static ProcessResourceResolutionFacts Empty { get; } = new();
    public string Scope { get; init; } = ProcessResourceResolutionScopes.Runtime;
    public int ResolvedCount { get; init; }
    public int UnresolvedCount { get; init; }
}
