/*
 * Gathers the integer timeout, size, page-size and telemetry caps for remote operations into one
 * immutable value.
 */
namespace Talletix.RemoteOps
{
    /// <summary>
    /// The record checks no ranges, so zero or negative values are stored as given; instances
    /// compare by value, and a with-expression copies one with chosen limits changed.
    /// </summary>
    public sealed record RemoteOpsLimits(
        int DefaultTimeoutMs,
        int MaxResponseBytes,
        int MaxRequestBytes,
        int MaxQueuePayloadBytes,
        int MaxQueuePageSize,
        int MaxLedgerItemPageSize,
        int MaxStorePageSize,
        int MaxSearchPageSize,
        int MaxCollectionPageSize,
        int MaxPageElementPageSize,
        int MaxPageContentChars,
        int MaxWorkspaceFileBytes,
        int MaxWorkspaceFileTreeEntries,
        int MaxWorkspaceFileSearchResults,
        int MaxWorkspaceFileSearchScannedFiles,
        int MaxCapturedResultPageSize,
        int MaxCapturedResultInlinePayloadBytes,
        int TelemetrySchemaVersion,
        int MaxTelemetryDataFields,
        int MaxPrometheusMetricSeries,
        int MaxTelemetryEventBufferSize,
        int MaxTelemetryEventPageSize);
}
