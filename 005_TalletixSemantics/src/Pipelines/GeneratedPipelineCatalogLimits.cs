namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Bounds for a browser-free catalog of pipelines already generated from accepted contracts.
/// The projection is a read model over the persisted generator handoff; it does not execute a
/// pipeline, change a declaration, or invent run health.
/// </summary>
public static class GeneratedPipelineCatalogLimits
{
    public const int DefaultTake = 100;
    public const int MaximumTake = 500;
    public const int MaximumIdLength = 256;
    public const int MaximumStages = 100;
    /// <summary>
    /// The catalogue scans at most 2000 rows per chunk, separate from the 500-item page cap.
    /// </summary>
    public const int MaximumScanChunk = 2_000;
}
