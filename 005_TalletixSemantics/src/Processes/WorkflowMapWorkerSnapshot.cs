/*
 * Immutable worker counts per queue and script; in-flight items default to zero.
 */
namespace Talletix.Semantics.Processes;

public sealed record WorkflowMapWorkerSnapshot(
    string Queue,
    string Script,
    int ActiveWorkers,
    int Remaining,
    int Failed,
    int ActiveRunOneCount,
    int InFlightItems = 0,
    string? RuntimeState = null);
