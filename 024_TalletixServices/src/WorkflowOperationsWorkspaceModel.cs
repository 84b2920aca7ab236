/*
 * Two immutable records hold display state for workflow operations: a phase with its scope lists,
 * status and per-state counts, and an action with its target and availability. Computed properties
 * turn these fields into display text.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talletix.Services;

public sealed record WorkflowOperationPhaseState(
    string Id,
    string Title,
    string Description,
    IReadOnlyList<string> Stages,
    IReadOnlyList<string> Queues,
    IReadOnlyList<string> Workers,
    string Status,
    int PendingCount,
    int RunningCount,
    int CompletedCount,
    int FailedCount,
    int RetryReadyCount,
    int DeadLetterCount,
    int ProblemCount,
    string NextAction)
{
    public string ScopeText
    {
        get
        {
            var parts = new List<string>();
            if (Stages.Count > 0)
            {
                parts.Add($"stages: {string.Join(", ", Stages)}");
            }

            if (Queues.Count > 0)
            {
                parts.Add($"queues: {string.Join(", ", Queues)}");
            }

            if (Workers.Count > 0)
            {
                parts.Add($"workers: {string.Join(", ", Workers)}");
            }

            // Only non-empty lists are included, so Stages ["a","b"] with Workers ["w"] gives
            // "stages: a, b; workers: w".
            return parts.Count == 0 ? "" : string.Join("; ", parts);
        }
    }
}

public sealed record WorkflowOperationActionState(
    string Id,
    string Title,
    string Kind,
    string Description,
    string TargetConsole,
    string TargetQueue,
    string TargetStage,
    string TargetState,
    bool Enabled,
    string? DisabledReason,
    bool Recommended)
{
    /// <summary>
    /// Enabled is checked first, so a disabled action reads "Unavailable" even when Recommended.
    /// </summary>
    public string StatusText => Enabled
        ? (Recommended ? "Recommended" : "Available")
        : "Unavailable";

    /// <summary>
    /// Null text falls back to an empty string.
    /// </summary>
    public string DetailText => Enabled ? Description ?? "" : DisabledReason ?? "";
}
