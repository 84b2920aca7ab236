namespace Talletix.Semantics.Pipelines;

public static class DataProductPipelinePlanConstants
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// The kind string and schema version together identify the artifact, so either change makes
    /// existing plans unreadable.
    /// </summary>
    public const string ArtifactKind = "data-product-pipeline-plan";
}

public static class DataProductPipelinePlanLimits
{
    public const int MaximumArtifactBytes = 256 * 1024;

    // A revision (one immutable contract IR) maps to exactly one pipeline plan, so these are the
    // absolute ceilings a single plan's artifact and semantics may grow to.
    public const int MaximumRules = 256;
    public const int MaximumFields = 256;
}
