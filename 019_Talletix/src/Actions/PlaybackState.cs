using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Talletix.Actions;

/// <summary>
/// Represents the current state of playback.
/// </summary>
public enum PlaybackStatus
{
    /// <summary>
    /// Not playing, no sequence loaded.
    /// </summary>
    Idle,

    /// <summary>
    /// Sequence loaded, ready to play.
    /// </summary>
    Ready,

    /// <summary>
    /// Currently executing a step.
    /// </summary>
    Running,

    /// <summary>
    /// Currently waiting for an element or condition.
    /// </summary>
    Waiting,

    /// <summary>
    /// Waiting for user action (continue button).
    /// </summary>
    WaitingUser,

    /// <summary>
    /// Sequence completed successfully.
    /// </summary>
    Completed,

    /// <summary>
    /// Sequence failed with error.
    /// </summary>
    Failed,
    // Names the player uses for the states above.
    Playing = Running,
    Paused = WaitingUser,
    Error = Failed
}

/// <summary>
/// Result of executing a step.
/// </summary>
public class StepResult
{
    /// <summary>
    /// StepId, StepIndex and ExecutedAt have no JsonProperty, so Newtonsoft writes them under their
    /// C# names.
    /// </summary>
    public string? StepId { get; set; }
    public int StepIndex { get; set; }

    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }

    /// <summary>
    /// The JSON key is "content" while the property is ExtractedContent, so both sides must keep
    /// this mapping.
    /// </summary>
    [JsonProperty("content")]
    public string? ExtractedContent { get; set; }

    public DateTime ExecutedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Final URL after navigation.
    /// </summary>
    public string? FinalUrl { get; set; }

    /// <summary>
    /// Whether a redirect was detected during navigation.
    /// </summary>
    public bool? RedirectDetected { get; set; }

    /// <summary>
    /// Meta refresh meta tag value if found.
    /// </summary>
    public string? MetaRefresh { get; set; }

    /// <summary>
    /// Time taken for navigation in milliseconds.
    /// </summary>
    public long ElapsedMs { get; set; }
}

/// <summary>
/// Represents the current wait progress.
/// </summary>
public class WaitProgress
{
    public string StepId { get; set; } = "";
    public string Condition { get; set; } = "";
    public long ElapsedMs { get; set; }
    public int TimeoutMs { get; set; }
    public bool Found { get; set; }
    /// <summary>
    /// ConditionMet is an alias for Found; setting either changes both.
    /// </summary>
    public bool ConditionMet { get => Found; set => Found = value; }

    /// <summary>
    /// A zero or negative timeout yields 0%, and elapsed time past the timeout is capped at 100%,
    /// e.g. 7500 of 5000 ms gives 100.
    /// </summary>
    public double ProgressPercent => TimeoutMs > 0
        ? Math.Min(100, (ElapsedMs * 100.0 / TimeoutMs))
        : 0;

    /// <summary>
    /// Human-readable status text with elapsed time.
    /// </summary>
    public string StatusText => $"{Condition}... ({ElapsedMs / 1000.0:F1}s / {TimeoutMs / 1000.0:F1}s)";
}

/// <summary>
/// Holds the state of the current playback session.
/// </summary>
public class PlaybackState
{
    public ActionSequence? Sequence { get; set; }
    /// <summary>
    /// -1 means no step has started, so NextStep at this point is the first step.
    /// </summary>
    public int CurrentStepIndex { get; set; } = -1;
    public PlaybackStatus Status { get; set; } = PlaybackStatus.Idle;
    public List<StepResult> StepResults { get; set; } = new();
    public string? LastError { get; set; }

    public ActionStep? CurrentStep =>
        Sequence != null && CurrentStepIndex >= 0 && CurrentStepIndex < Sequence.Steps.Count
            ? Sequence.Steps[CurrentStepIndex]
            : null;

    /// <summary>
    /// At -1 this reads Steps[0], so it still works before playback begins.
    /// </summary>
    public ActionStep? NextStep =>
        Sequence != null && CurrentStepIndex + 1 < Sequence.Steps.Count
            ? Sequence.Steps[CurrentStepIndex + 1]
            : null;

    /// <summary>
    /// With no sequence loaded the count is 0, so this is false for any index of -1 or more.
    /// </summary>
    public bool HasMoreSteps =>
        CurrentStepIndex + 1 < (Sequence?.Steps.Count ?? 0);

    public int TotalSteps =>
        Sequence?.Steps.Count ?? 0;

    // ===== Iteration status =====

    /// <summary>
    /// Current iteration index if inside a ForEach loop, null otherwise.
    /// </summary>
    public int? CurrentIterationIndex { get; set; }

    /// <summary>
    /// Total iterations in current ForEach loop, null if not iterating.
    /// </summary>
    public int? TotalIterations { get; set; }

    /// <summary>
    /// Current iteration context ID if inside a ForEach loop.
    /// </summary>
    public string? IterationContextId { get; set; }

    /// <summary>
    /// Whether we are currently inside a ForEach loop.
    /// </summary>
    public bool IsIterating => CurrentIterationIndex.HasValue;

    /// <summary>
    /// Human-readable iteration status for display.
    /// </summary>
    public string? IterationStatus => IsIterating
        ? $"Iteration {CurrentIterationIndex + 1}/{TotalIterations}"
        : null;
}
