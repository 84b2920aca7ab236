namespace Talletix.Semantics.Workflows;

/// <summary>
/// Bounds an operation-level overview projected from already-decoded catalog metadata and activated
/// actions. A subordinate <see cref="WorkflowOperationPhaseProjection"/> remains the source of stage
/// progress and precise workloads; a focus area only composes its canonical identity and status.
/// </summary>
public static class WorkflowOperationFocusAreaProjectionLimits
{
    /// <summary>
    /// Each list is capped at 256, and references across all focus areas are capped at 4_096 in
    /// total.
    /// </summary>
    public const int MaximumFocusAreas = 256;
    public const int MaximumPhases = 256;
    public const int MaximumPatternsPerFocusArea = 256;
    public const int MaximumPatternsPerPhase = 256;
    public const int MaximumActionReferencesPerFocusArea = 256;
    public const int MaximumAvailableActions = 256;
    public const int MaximumTotalReferences = 4_096;
    public const int MaximumIdentifierLength = 128;
    public const int MaximumTitleLength = 256;
    public const int MaximumDetailLength = 2_048;
}
