/*
 * Bounds, failure-kind labels and observation states for a per-operation module progress view.
 */
namespace Talletix.Semantics.Workflows;

/// <summary>Bounds for a per-operation, read-only module progress view.</summary>
public static class WorkflowOperationModuleProgressProjectionLimits
{
    public const int MaximumModules = 512;
    public const int MaximumModuleNameLength = 128;
    public const int MaximumFailureTextScanLength = 4_096;
}

public static class WorkflowOperationModuleFailureKinds
{
    /// <summary>
    /// Failure kinds are title-case display strings with spaces and a slash, unlike the lower-case
    /// hyphenated observation states below. NoRun appears in both forms, as No Run and as no-run.
    /// </summary>
    public const string None = "None";
    public const string NoRun = "No Run";
    public const string Unknown = "Unknown";
    public const string RetryReady = "Retry Ready";
    public const string StuckOrRunning = "Stuck Or Running";
    public const string DeadLettered = "Dead Lettered";
    public const string LikelyCodeOrInput = "Likely Code/Input";
    public const string Failed = "Failed";
    public const string NeedsInspection = "Needs Inspection";
}

public static class WorkflowOperationModuleObservationStates
{
    public const string Available = "available";
    public const string NoRun = "no-run";
    public const string Unavailable = "unavailable";
}
