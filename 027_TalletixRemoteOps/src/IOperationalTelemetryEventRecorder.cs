namespace Talletix.RemoteOps;

/// <summary>
/// Feeds the telemetry event buffer from dashboard invalidations, operational events and audit
/// records for as long as it lives; hosts resolve it once at startup.
/// </summary>
public interface IOperationalTelemetryEventRecorder
{
}
