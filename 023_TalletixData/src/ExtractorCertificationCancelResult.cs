namespace Talletix.Data;

/// <summary>
/// Cancellation response for an extractor or linked discovery-stage certification run.
/// </summary>
public sealed record ExtractorCertificationCancelResult(
    string RunId,
    string ExtractorId,
    bool Found,
    bool CancellationRequested,
    bool TaskCancellationRequested,
    ExtractorCertificationRunStatusResult Status);
