/*
 * Runs the enterprise node's background services through one start and one stop. StartAsync starts
 * only the discovery runner when browser discovery is enabled. Otherwise it starts the workspace
 * revision cache, heartbeat, lease runner and execution telemetry, in that order. StopAsync shuts
 * discovery down and then stops the other four in reverse start order, and a failed start runs it
 * before rethrowing. Two interlocked flags let each method's body run at most once per instance,
 * so a stopped or failed instance is never started again.
 */
using Talletix.Semantics.Telemetry;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Starts and stops the enterprise execution services as one documented sequence.
/// </summary>
public sealed class EnterpriseNodeRuntimeLifecycleService
{
    private readonly NodeEnterpriseWorkspaceRevisionCacheService _workspaceRevisionCache;
    private readonly NodeEnterpriseHeartbeatService _heartbeat;
    private readonly NodeEnterpriseLeaseRunnerService _leaseRunner;
    private readonly NodeEnterpriseExecutionTelemetryService _executionTelemetry;
    private readonly EnterpriseNodeOperationalMetrics _metrics;
    private readonly EnterpriseNodeLaunchOptions _options;
    private readonly NodeEnterpriseDiscoveryRunnerService _discovery;
    /// <summary>
    /// Set to 1 by the first StartAsync call and never reset, so every later call returns at once.
    /// </summary>
    private int _started;
    /// <summary>
    /// Set to 1 by the first StopAsync call, including the one made after a failed start, and never
    /// reset.
    /// </summary>
    private int _stopped;

    public EnterpriseNodeRuntimeLifecycleService(
        NodeEnterpriseWorkspaceRevisionCacheService workspaceRevisionCache,
        NodeEnterpriseHeartbeatService heartbeat,
        NodeEnterpriseLeaseRunnerService leaseRunner,
        NodeEnterpriseExecutionTelemetryService executionTelemetry,
        EnterpriseNodeOperationalMetrics metrics,
        EnterpriseNodeLaunchOptions options,
        NodeEnterpriseDiscoveryRunnerService discovery)
    {
        _workspaceRevisionCache = workspaceRevisionCache;
        _heartbeat = heartbeat;
        _leaseRunner = leaseRunner;
        _executionTelemetry = executionTelemetry;
        _metrics = metrics;
        _options = options;
        _discovery = discovery;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // CompareExchange checks and sets the flag in one atomic step, so two concurrent callers
        // cannot both start the services.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // Discovery mode runs the discovery runner alone, and the lease-execution services
            // stay unstarted.
            if (_options.EnterpriseBrowserDiscoveryEnabled)
            {
                await _discovery.StartAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            await _workspaceRevisionCache.StartAsync(cancellationToken).ConfigureAwait(false);
            await _heartbeat.StartAsync(cancellationToken).ConfigureAwait(false);
            await _leaseRunner.StartAsync(cancellationToken).ConfigureAwait(false);
            await _executionTelemetry.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Stops every service, started or not, before the original exception is rethrown. This
            // also sets _stopped, so a later StopAsync returns immediately.
            await StopAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task StopAsync()
    {
        if (Interlocked.Exchange(ref _stopped, 1) != 0)
        {
            return;
        }

        // Every service is stopped, whichever path StartAsync took, including services it never
        // started.
        await TryStopAsync(_discovery.ShutdownAsync).ConfigureAwait(false);
        await TryStopAsync(_executionTelemetry.StopAsync).ConfigureAwait(false);
        await TryStopAsync(_leaseRunner.StopAsync).ConfigureAwait(false);
        await TryStopAsync(_heartbeat.StopAsync).ConfigureAwait(false);
        await TryStopAsync(_workspaceRevisionCache.StopAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// Swallows any exception from one stop so the remaining services are still stopped. StopAsync
    /// therefore never reports a failure from these calls.
    /// </summary>
    private static async Task TryStopAsync(Func<Task> stop)
    {
        try
        {
            await stop().ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
