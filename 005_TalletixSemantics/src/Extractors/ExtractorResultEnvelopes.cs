namespace Talletix.Semantics.Extractors;

/// <summary>
/// Outcome of an extractor script when executed by Talletix's runtime extractor harness.
/// Empty result is valid data (no rows) and is distinct from blocked/failure outcomes.
/// </summary>
public enum ExtractorResultStatus
{
    Items,
    Empty,
    SourceDataBad,
    SiteChanged,
    Blocked,
    NavigationFailed,
    ScriptBug,
    Timeout,
    Inconclusive,
    NotExtracted,
    NotCertifiable
}

public static class ExtractorResultEnvelopes
{
    /// <summary>
    /// Exact envelope identifier written with each result. Changing it would break readers of
    /// results already persisted.
    /// </summary>
    public const string CanonicalV1 = "talletix.extractorResult.v1";
}
