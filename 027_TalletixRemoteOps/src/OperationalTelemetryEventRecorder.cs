/*
 * Turns three live sources into telemetry envelopes and writes them to a shared buffer. Dashboard
 * invalidations and operational bus events are handled on the task pool, while audit tool-call
 * notifications are handled on whatever thread raises the event. The constructor opens all three
 * subscriptions and Dispose closes them, so events are buffered only between those two calls. An
 * audit entry is buffered only when a non-null envelope can be built from it.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.RemoteOps;

public sealed class OperationalTelemetryEventRecorder : IOperationalTelemetryEventRecorder, IDisposable
{
    private readonly IOperationalTelemetryService _telemetry;
    private readonly IOperationalTelemetryEventBuffer _buffer;
    private readonly IRemoteOpsAuditService _audit;
    private readonly IDisposable _dashboardSubscription;
    private readonly IDisposable _operationalSubscription;
    private bool _disposed;

    public OperationalTelemetryEventRecorder(
        IOperationalDashboardSnapshotService dashboard,
        IOperationalEventBus operationalEvents,
        IOperationalTelemetryService telemetry,
        IOperationalTelemetryEventBuffer buffer,
        IRemoteOpsAuditService audit)
    {
        _telemetry = telemetry;
        _buffer = buffer;
        _audit = audit;
        // ObserveOn moves envelope building and buffering off the publishing thread, so a slow
        // buffer does not hold up whoever emits the event.
        _dashboardSubscription = dashboard.ObserveInvalidations()
            .ObserveOn(TaskPoolScheduler.Default)
            .Subscribe(RecordDashboardInvalidation);
        _operationalSubscription = operationalEvents.ObserveAll()
            .ObserveOn(TaskPoolScheduler.Default)
            .Subscribe(RecordOperationalEvent);
        _audit.ToolCallRecorded += OnAuditRecorded;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag turns a second Dispose call into a no-op, so the handler is detached and each
        // subscription disposed only once.
        _disposed = true;
        _audit.ToolCallRecorded -= OnAuditRecorded;
        _dashboardSubscription.Dispose();
        _operationalSubscription.Dispose();
    }

    private void RecordDashboardInvalidation(OperationalDashboardInvalidation invalidation)
    {
        // Exceptions from building or buffering an envelope are swallowed, so one failing event
        // does not escape the observer callback.
        try
        {
            _buffer.Record(_telemetry.CreateDashboardInvalidatedEnvelope(invalidation));
        }
        catch
        {
        }
    }

    private void RecordOperationalEvent(IOperationalEvent evt)
    {
        try
        {
            _buffer.Record(_telemetry.CreateOperationalEventEnvelope(evt));
        }
        catch
        {
        }
    }

    private void OnAuditRecorded(McpAuditEntry entry)
    {
        try
        {
            var envelope = RemoteOpsAuditTelemetry.TryCreateEnvelope(_telemetry, entry);
            if (envelope is not null)
            {
                _buffer.Record(envelope);
            }
        }
        catch
        {
        }
    }
}
