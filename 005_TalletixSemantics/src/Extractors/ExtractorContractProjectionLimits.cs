namespace Talletix.Semantics.Extractors;

/// <summary>Bounded, read-only contract projection from one immutable certification or monitoring evidence view.</summary>
public static class ExtractorContractProjectionLimits
{
    /// <summary>
    /// Diagnostics default to 100 and are capped at 500 per projection.
    /// </summary>
    public const int DefaultDiagnostics = 100;
    public const int MaximumDiagnostics = 500;
    public const int MaximumFacts = 100;
    public const int MaximumTextLength = 2048;
}

public enum ExtractorContractDiagnosticSeverity
{
    Info = 0,
    Warning,
    Error
}

public enum ExtractorCertificationDiagnosticSeverity
{
    Info = 0,
    Warning,
    Error,
    Blocker
}

/// <summary>Certification runtime design states retained in immutable certification evidence.</summary>
public enum ExtractorLinkedCertificationRuntimeAvailability
{
    Available = 0,
    Unavailable,
    NotChecked
}

/// <summary>Closed certification role/step names surfaced as contract runtime actions.</summary>
public static class ExtractorCertificationExecutionFamilies
{
    public const string Api = "api";
    public const string Browser = "browser";
}
