namespace Talletix.RemoteOps;

/// <summary>
/// Remote-ready diagnostic row for an extractor.
/// </summary>
public sealed record RemoteOpsExtractorDiagnostic(
    string Severity,
    string Message,
    string ExtractorId,
    int? ExtractorIndex,
    string Field,
    string SourcePath);
