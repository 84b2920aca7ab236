/*
 * Supports the lease side of the Enterprise Node. One class sends a lease completion to the
 * control plane, resending it after short, growing delays. The other publishes node health as
 * observable gauges. The retry helper takes a client and request built by the caller and returns
 * the first successful mutation result; otherwise it rethrows the last client failure. The metrics
 * class keeps no counters of its own: it reads a fresh snapshot from the lease runner, telemetry
 * or discovery service each time a gauge is observed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Talletix.Scripting.Contracts;
using Talletix.Semantics;
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.Node;
using NodeClient = Talletix.Enterprise.NodeClient;

    /// <summary>Sends a lease completion with up to three attempts, stopping retries once the lease has expired.</summary>
    public sealed class NodeEnterpriseLeaseCompletionClient
    {
        internal async Task<EnterpriseLeaseMutationResult> CompleteWithRetryAsync(
            NodeClient.IEnterpriseNodeControlPlaneClient client,
            EnterpriseLeaseCompletionRequest request,
            DateTimeOffset expiresAt,
            CancellationToken cancellationToken)
        {
            // Holds the most recent client failure so that, once retries stop, the caller sees
            // that error with its status code rather than a generic one.
            NodeClient.EnterpriseNodeClientException? last = null;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // Expiry is checked only before a retry, not before the first attempt, so the
                // completion is sent at least once even if the lease already looks expired. A
                // retry that would start after expiry ends the loop and rethrows the last failure.
                if (attempt > 0 && DateTimeOffset.UtcNow >= expiresAt)
                {
                    break;
                }
                try
                {
                    // Only EnterpriseNodeClientException is retried; any other exception from the
                    // call propagates at once.
                    return await client.CompleteLeaseAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (NodeClient.EnterpriseNodeClientException exception)
                {
                    last = exception;
                    // The third failure leaves the loop without waiting, so there are at most
                    // three calls in total.
                    if (attempt == 2)
                    {
                        break;
                    }
                    // Backoff grows linearly: 1 s after the first failure, 2 s after the second.
                    // Cancelling the token during the wait makes Task.Delay throw instead of
                    // retrying.
                    await Task.Delay(TimeSpan.FromSeconds(attempt + 1), cancellationToken).ConfigureAwait(false);
                }
            }
            throw last ?? new NodeClient.EnterpriseNodeClientException(
                default(HttpStatusCode?),
                "Enterprise lease completion was unavailable.",
                null);
        }
    }

    /// <summary>Exposes bounded lifecycle health through System.Diagnostics.Metrics gauges.</summary>
    public sealed class EnterpriseNodeOperationalMetrics : IDisposable
    {
        public const string MeterName = "Talletix.Enterprise.Node.Operations";
        private readonly NodeEnterpriseLeaseRunnerService _runner;
        private readonly NodeEnterpriseExecutionTelemetryService _telemetry;
        private readonly NodeEnterpriseDiscoveryRunnerService _discovery;
        /// <summary>
        /// Listeners find these instruments by MeterName; disposing the meter ends all the gauges
        /// below.
        /// </summary>
        private readonly Meter _meter = new(MeterName, "1.0.0");

        public EnterpriseNodeOperationalMetrics(
            NodeEnterpriseLeaseRunnerService runner,
            NodeEnterpriseExecutionTelemetryService telemetry,
            NodeEnterpriseDiscoveryRunnerService discovery)
        {
            _runner = runner; _telemetry = telemetry; _discovery = discovery;
            // Each callback runs on every collection and takes its own snapshot, so gauges read in
            // one collection can reflect different moments. Booleans are reported as 1 or 0.
            _meter.CreateObservableGauge("talletix.enterprise.node.discovery.running", () => _discovery.GetSnapshot().Running ? 1 : 0);
            _meter.CreateObservableGauge("talletix.enterprise.node.discovery.suspended", () => _discovery.GetSnapshot().Suspended ? 1 : 0);
            // Any custody phase other than "empty" or "unread" counts as pending (1), including
            // phase names not listed here.
            _meter.CreateObservableGauge("talletix.enterprise.node.discovery.pending", () => { var phase = _discovery.GetSnapshot().Custody.Phase; return phase is not "empty" and not "unread" ? 1 : 0; });
            // A missing record count is reported as 0.
            _meter.CreateObservableGauge("talletix.enterprise.node.discovery.retained_records", () => _discovery.GetSnapshot().Custody.RecordCount.GetValueOrDefault());
            _meter.CreateObservableGauge(
                "talletix.enterprise.node.lease.active",
                () => _runner.GetSnapshot().ActiveLeaseCount);
            _meter.CreateObservableGauge(
                "talletix.enterprise.node.lease.capacity",
                () => _runner.GetSnapshot().LeaseCapacity);
            _meter.CreateObservableGauge(
                "talletix.enterprise.node.completion.pending",
                () => _runner.GetSnapshot().PendingCompletionCount);
            _meter.CreateObservableGauge(
                "talletix.enterprise.node.completion.recoverable",
                () => _runner.GetSnapshot().RecoverableCompletionCount);
            _meter.CreateObservableGauge(
                "talletix.enterprise.node.posture_outbox.buffered",
                () => _telemetry.GetSnapshot().BufferedBatchCount);
        }

        public void Dispose() => _meter.Dispose();
    }
