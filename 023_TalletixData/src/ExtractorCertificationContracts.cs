using System.Text.Json;
using Talletix.Semantics.Extractors;

namespace Talletix.Data;

/// <summary>
/// One certification finding; the optional fields locate it (extractor, run, stored record,
/// collection and field path).
/// </summary>
public sealed record ExtractorCertificationDiagnostic(
    ExtractorCertificationDiagnosticSeverity Severity,
    string Message,
    string? ExtractorId = null,
    string? RunId = null,
    string? RecordKey = null,
    string? Collection = null,
    string? Field = null);

/// <summary>
/// A stored JSON fragment as read back from a certification record: the value (null when absent or
/// dropped), its UTF-8 size and whether it was cut to the read bound.
/// </summary>
public sealed record ExtractorCertificationJsonPayload(JsonElement? Value, int Bytes, bool Truncated)
{
    public static ExtractorCertificationJsonPayload Empty { get; } = new(null, 0, false);
}

/// <summary>
/// Bounds one certification run applies to every extractor it executes.
/// </summary>
public sealed record ExtractorCertificationRunLimits(
    int TimeoutMs,
    int MaxItems,
    int MaxSamples,
    int MaxSampleBytes,
    int MaxEvidenceBytes,
    int MaxDiagnostics,
    int MaxPages,
    int MaxSections,
    bool RequireTraversalComplete,
    int MaxApiConcurrency,
    int MaxBrowserConcurrency);

