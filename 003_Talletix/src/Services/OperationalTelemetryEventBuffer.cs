/*
 * Sets the default capacity and page sizes for a bounded telemetry event buffer. The buffer
 * records envelopes, pages recent events and summarizes its contents.
 */
namespace Talletix.Services;

public static class OperationalTelemetryEventBufferDefaults
{
    public const int DefaultCapacity = 1000;
    public const int DefaultPageSize = 100;
    public const int MaxPageSize = 1000;
}

public interface IOperationalTelemetryEventBuffer
{
    int Capacity { get; }
    int MaxPageSize { get; }
    OperationalTelemetryBufferedEvent Record(OperationalTelemetryEnvelope envelope);
    OperationalTelemetryRecentEventsPage GetRecent(OperationalTelemetryEventQuery query);
    OperationalTelemetryEventBufferSummary GetSummary();
}
