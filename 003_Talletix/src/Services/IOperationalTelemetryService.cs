/*
 * Declares construction of telemetry envelopes for status changes, dashboard invalidations,
 * operational events and custom events. It also exposes metrics both as a snapshot object and as
 * text named for Prometheus.
 */
namespace Talletix.Services;

public interface IOperationalTelemetryService
{
    OperationalTelemetryEnvelope CreateStatusEnvelope(string status);
    OperationalTelemetryEnvelope CreateDashboardInvalidatedEnvelope(OperationalDashboardInvalidation invalidation);
    OperationalTelemetryEnvelope CreateOperationalEventEnvelope(IOperationalEvent evt);
    OperationalTelemetryEnvelope CreateCustomEnvelope(
        DateTimeOffset occurredAt,
        string eventType,
        string category,
        string severity,
        string source,
        string message,
        IReadOnlyDictionary<string, object?> data,
        OperationalTelemetryContext? context = null);
    OperationalTelemetryMetricsSnapshot GetMetricsSnapshot();
    string GetPrometheusMetricsText();
}
