/*
 * Bounds and schema version for one linked-certification planning snapshot. They cover its whole
 * byte size, JSON nesting, link count, input binding shape, contract fields, samples, navigation
 * retries and timing, selectors and readiness issues.
 */
namespace Talletix.Semantics.Extractors;

public static class ExtractorLinkedCertificationPlanningSnapshotLimits
{
    public const int CurrentSchemaVersion = 1;

    public const int MaximumSnapshotBytes = 512 * 1024;

    // Outer envelope, requirement, proof plan, binding, contract, and readiness levels.
    public const int MaximumJsonDepth = 32;
    public const int MaximumLinks = 32;
    public const int MaximumRoleLength = 64;
    public const int MaximumTextLength = 2048;
    public const int MaximumBindingNameLength = 256;
    public const int MaximumBindingTextLength = 2048;
    public const int MaximumInputBindings = 64;
    public const int MaximumBindingDepth = 16;
    public const int MaximumBindingValues = 1024;
    public const int MaximumBindingObjectProperties = 128;
    public const int MaximumBindingArrayItems = 128;
    public const int MaximumContractFields = 100;
    public const int MaximumSamples = 10;
    /// <summary>
    /// The value is in milliseconds: 300000 ms is five minutes.
    /// </summary>
    public const int MaximumNavigationTimeoutMs = 300000;
    public const int MaximumNavigationAttempts = 5;
    /// <summary>
    /// The value is in milliseconds: 30000 ms is thirty seconds.
    /// </summary>
    public const int MaximumNavigationBackoffMs = 30000;
    public const int MaximumSelectorLength = 512;
    public const int MaximumShadowPathEntries = 16;
    public const int MaximumReadinessIssues = 16;
    /// <summary>
    /// 8192 * 1024 is 8 MiB, sixteen times the 512 KiB of MaximumSnapshotBytes.
    /// </summary>
    public const int MaximumRenderedDomBytes = 8192 * 1024;
}
