/*
 * Runs this node's Enterprise lease execution in the background. StartAsync builds a control-plane
 * client from the launch options and saved settings, then hands the supervisor a request made of
 * callbacks, and the run continues until StopAsync or a suspension cancels it. The callbacks
 * report claims, worker outcomes and failures back into counters guarded by _sync, and GetSnapshot
 * reports those together with execution-control and heartbeat state. A recovery callback resends
 * completions held by the pending-completion coordinator, and storage errors there suspend the
 * runner. Dispose and DisposeAsync both go through StopAsync.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Talletix.Enterprise.NodeClient;
using Talletix.Node;
using Talletix.Services;
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.Node;

public sealed class NodeEnterpriseLeaseRunnerService : IAsyncDisposable, IDisposable
{
    private readonly EnterpriseNodeLaunchOptions _launchOptions;
    private readonly NodeEnterpriseLeaseRunnerTiming _timing;
    private readonly NodeSettingsService _settings;
    private readonly NodeEnterpriseCredentialProvider _credentials;
    private readonly INodeEnterpriseHttpClientFactory _httpClientFactory;
    private readonly NodeEnterpriseHeartbeatService _heartbeat;
    private readonly NodeEnterpriseWorkspaceRevisionCacheService _workspaceRevisionCache;
    private readonly NodeEnterpriseLeaseWorkspaceService _leaseWorkspaces;
    private readonly NodeEnterprisePendingCompletionCoordinator _pendingCompletions;
    private readonly NodeEnterpriseLeaseExecutionControl _executionControl;
    private readonly NodeEnterpriseLeaseSupervisor _supervisor;
    private readonly NodeEnterpriseLeaseCompletionClient _completionClient;
    private readonly NodeEnterpriseLeaseWorker _worker;
    private readonly IWorkspaceRuntimeController _workspaceRuntime;
    private readonly NodeActivityLogService _activity;
    /// <summary>
    /// Guards the counters, the last claim and completion times, and the last failure code, which
    /// supervisor callbacks write and GetSnapshot reads.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// These three fields are set by StartAsync and cleared by StopAsync, so a null _cancellation
    /// means no run is active.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private Task? _loop;
    private HttpClient? _httpClient;
    private int _completedCount;
    private int _failedCount;
    private DateTimeOffset? _lastClaimAt;
    private DateTimeOffset? _lastCompletionAt;
    private string? _lastFailureCode;
    /// <summary>
    /// Holds 1 from a successful StartAsync until StopAsync finishes, and 0 otherwise; it is only
    /// touched through Interlocked and Volatile.
    /// </summary>
    private int _started;

    public NodeEnterpriseLeaseRunnerService(
        EnterpriseNodeLaunchOptions launchOptions, NodeEnterpriseLeaseRunnerTiming timing,
        NodeSettingsService settings, NodeEnterpriseCredentialProvider credentials,
        INodeEnterpriseHttpClientFactory httpClientFactory, NodeEnterpriseHeartbeatService heartbeat,
        NodeEnterpriseWorkspaceRevisionCacheService workspaceRevisionCache,
        NodeEnterpriseLeaseWorkspaceService leaseWorkspaces,
        NodeEnterprisePendingCompletionCoordinator pendingCompletions,
        NodeEnterpriseLeaseExecutionControl executionControl,
        NodeEnterpriseLeaseSupervisor supervisor, NodeEnterpriseLeaseCompletionClient completionClient,
        NodeEnterpriseLeaseWorker worker, IWorkspaceRuntimeController workspaceRuntime,
        NodeActivityLogService activity)
    {
        // Invalid timing is rejected here, so the supervisor never receives it.
        if (!timing.IsValid)
        {
            throw new ArgumentException("The Enterprise lease runner timing is invalid.", nameof(timing));
        }
        _launchOptions = launchOptions;
        _timing = timing;
        _settings = settings;
        _credentials = credentials;
        _httpClientFactory = httpClientFactory;
        _heartbeat = heartbeat;
        _workspaceRevisionCache = workspaceRevisionCache;
        _leaseWorkspaces = leaseWorkspaces;
        _pendingCompletions = pendingCompletions;
        _executionControl = executionControl;
        _supervisor = supervisor;
        _completionClient = completionClient;
        _worker = worker;
        _workspaceRuntime = workspaceRuntime;
        _activity = activity;
    }

    /// <summary>
    /// Claims count as blocked when the heartbeat is connected but its recorded state is not
    /// "online". For example, connected with state "draining" reports Accepting false and Draining
    /// true, whatever execution control says. A disconnected heartbeat does not block claims here,
    /// although ControlPlaneAllowsClaims still refuses them.
    /// </summary>
    public NodeEnterpriseLeaseRunnerSnapshot GetSnapshot()
    {
        var control = _executionControl.GetSnapshot();
        var heartbeat = _heartbeat.GetSnapshot();
        var heartbeatBlocksClaims = heartbeat.Connected
            && !string.Equals(heartbeat.RecordedState, "online", StringComparison.Ordinal);
        // The control and heartbeat snapshots are taken outside the lock, which only keeps the
        // runner's own counters consistent with each other.
        lock (_sync)
            return new NodeEnterpriseLeaseRunnerSnapshot(
                LeaseExecutionEnabled,
                LeaseExecutionEnabled ? LeaseExecutionFamily : null,
                heartbeat.RecordedState,
                Volatile.Read(ref _started) == 1, control.Suspended,
                control.Accepting && !heartbeatBlocksClaims,
                control.Draining || heartbeatBlocksClaims,
                control.ActiveCount > 0,
                LeaseExecutionEnabled ? LeaseExecutionCapacity : 0, control.ActiveCount,
                _completedCount, _failedCount,
                _pendingCompletions.PendingCount, _pendingCompletions.RecoverableCount,
                _lastClaimAt, _lastCompletionAt,
                _lastFailureCode);
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // With neither family enabled, this is a no-op: _started stays 0 and StopAsync later
        // returns at once.
        if (!LeaseExecutionEnabled)
            return Task.CompletedTask;
        cancellationToken.ThrowIfCancellationRequested();
        // A second call while a run exists returns without doing anything, so at most one loop is
        // started.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
            return Task.CompletedTask;
        try
        {
            var settings = _settings.Load();
            _httpClient = _httpClientFactory.CreateClient();
            var client = new EnterpriseNodeControlPlaneClient(
                _httpClient, _credentials,
                new EnterpriseNodeControlPlaneOptions(new Uri(_launchOptions.EnterpriseBaseUrl, UriKind.Absolute),
                    _launchOptions.EnterpriseTenantId, settings.NodeId));
            // If anything in this block throws, the catch begins a drain, disposes the client and
            // resets _started so that a later StartAsync can try again.
            _executionControl.StartRun();
            // Linking the tokens lets either the caller's token, StopAsync or Suspend cancel the
            // loop.
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The loop is not awaited here. StopAsync awaits the stored task, and any fault other
            // than cancellation surfaces there.
            _loop = RunAsync(client, settings, _cancellation.Token);
            _activity.Info($"Enterprise {LeaseExecutionFamily} lease execution enabled for {LeaseExecutionCapacity} explicitly capability-gated slot(s).", "Enterprise");
            return Task.CompletedTask;
        }
        catch
        {
            _executionControl.BeginDrain();
            _httpClient?.Dispose(); _httpClient = null;
            Volatile.Write(ref _started, 0);
            throw;
        }
    }

    public async Task StopAsync()
    {
        // A second StopAsync, or one called without a start, finds null and returns.
        var cancellation = _cancellation;
        if (cancellation is null)
            return;
        // The drain starts before the cancellation. Its task is awaited only after the loop has
        // ended and the client has been disposed.
        var drained = _executionControl.BeginDrain();
        cancellation.Cancel();
        try
        {
            if (_loop is not null)
            {
                // Cancellation is the expected way for the loop to end. Any other exception still
                // passes through the finally block and then reaches the caller.
                try { await _loop.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
        }
        finally
        {
            cancellation.Dispose();
            _httpClient?.Dispose(); _cancellation = null; _loop = null; _httpClient = null;
            await drained.ConfigureAwait(false);
            // _started is cleared last, so a new StartAsync cannot begin until the drain has
            // finished.
            Volatile.Write(ref _started, 0);
        }
    }


    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
    /// <summary>
    /// Blocks the calling thread until StopAsync completes.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Recovery only needs a connected heartbeat. Claiming also needs a ready workspace revision
    /// cache, no workspace open in the runtime and an "online" control plane. Both failure
    /// callbacks just record the code; a suspension code in the supervisor's result is applied
    /// after it returns.
    /// </summary>
    private async Task RunAsync(IEnterpriseNodeControlPlaneClient client, NodeSettingsSnapshot settings, CancellationToken cancellationToken)
    {
        var result = await _supervisor.RunAsync(new NodeEnterpriseLeaseSupervisorRequest(
            client, _launchOptions.EnterpriseTenantId, settings.NodeId,
            LeaseExecutionFamily, LeaseExecutionCapacity, _timing,
            () => _heartbeat.GetSnapshot().Connected,
            token => RecoverPendingCompletionAsync(client, token),
            () => _workspaceRevisionCache.GetSnapshot().Ready && _workspaceRuntime.CurrentWorkspace is null
                && ControlPlaneAllowsClaims(),
            (lease, token) => _worker.ExecuteAsync(client, _launchOptions.EnterpriseTenantId, settings.NodeId, lease, token),
            ObserveClaim,
            ApplyWorkerOutcome,
            SetFailure,
            SetFailure), cancellationToken).ConfigureAwait(false);
        // Suspension suspends execution control, records the code, cancels the run and logs an
        // error.
        if (result.SuspensionCode is not null)
            Suspend(result.SuspensionCode);
    }

    /// <summary>
    /// A fresh claim clears the previous failure code.
    /// </summary>
    private void ObserveClaim()
    {
        lock (_sync)
        {
            _lastClaimAt = DateTimeOffset.UtcNow;
            _lastFailureCode = null;
        }
    }

    /// <summary>
    /// Returns false only when there is nothing to recover, meaning there are no pending records or
    /// none could be owned. Every attempt, whether it succeeds, is rejected or fails, returns true.
    /// </summary>
    private async Task<bool> RecoverPendingCompletionAsync(
        IEnterpriseNodeControlPlaneClient client, CancellationToken cancellationToken)
    {
        NodeEnterprisePendingCompletionProbe probe;
        try
        {
            probe = await _pendingCompletions.TryOwnNextRecoverableAsync(
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or InvalidDataException
            or System.Security.Cryptography.CryptographicException)
        {
            // Failing to read the pending store suspends the runner rather than letting claims
            // continue.
            Suspend("pending-completion-unavailable");
            return true;
        }
        if (probe.PendingCount == 0)
            return false;
        var pending = probe.Record;
        // A nonzero pending count with no record means entries exist but none was owned this time.
        if (pending is null)
            return false;
        // The finally block releases ownership unless the record was deleted, so a later pass can
        // pick the record up again.
        var deleted = false;
        try
        {
            EnterpriseLeaseMutationResult result;
            try
            {
                result = await _completionClient.CompleteWithRetryAsync(
                    client, pending.Request, pending.LeaseExpiresAt, cancellationToken).ConfigureAwait(false);
            }
            catch (EnterpriseNodeClientException exception)
            {
                // A transport or authentication failure keeps the record for a later retry and
                // records a code from NodeFailureCode.
                SetFailure(NodeFailureCode(exception));
                return true;
            }
            // After a rejection the record is deleted without cleaning the retained workspace or
            // changing any counters.
            if (!result.Accepted)
            {
                if (!await DeletePendingCompletionOrSuspendAsync(pending).ConfigureAwait(false))
                    return true;
                deleted = true;
                SetFailure("completion-recovery-rejected");
                _activity.Warn("Enterprise pending completion was rejected; the lease workspace was retained.", "Enterprise");
                return true;
            }
            if (!await DeletePendingCompletionOrSuspendAsync(pending).ConfigureAwait(false))
                return true;
            deleted = true;
            // Cleanup runs only after a successful delete, and it uses CancellationToken.None so a
            // stop does not interrupt it.
            if (pending.LeaseWorkspaceIdentityHash is not null)
                await _leaseWorkspaces.CleanupRetainedAsync(
                    pending.LeaseWorkspaceIdentityHash, CancellationToken.None).ConfigureAwait(false);
            lock (_sync)
            {
                _lastCompletionAt = DateTimeOffset.UtcNow;
                _lastFailureCode = null;
                // The count follows the persisted request's own success flag, not this call's
                // result.
                if (pending.Request.Succeeded) _completedCount++;
                else _failedCount++;
            }
            _activity.Info("Enterprise pending completion recovered before claiming new work.", "Enterprise");
            return true;
        }
        finally
        {
            if (!deleted)
                _pendingCompletions.ReleaseOwnership(pending);
        }
    }

    /// <summary>
    /// Returns false after suspending when the owned record cannot be deleted. Callers then return
    /// true without marking the record deleted.
    /// </summary>
    private async Task<bool> DeletePendingCompletionOrSuspendAsync(NodeEnterprisePendingCompletion pending)
    {
        try
        {
            await _pendingCompletions.DeleteOwnedAsync(pending, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Suspend("pending-completion-unavailable");
            return false;
        }
    }

    /// <summary>
    /// An executed lease replaces the failure code, possibly with null. An unexecuted lease that
    /// has a failure code counts as failed without updating the completion time. Any other outcome
    /// changes nothing.
    /// </summary>
    private void ApplyWorkerOutcome(NodeEnterpriseLeaseWorkerOutcome outcome)
    {
        lock (_sync)
        {
            if (outcome.Executed)
            {
                _lastCompletionAt = DateTimeOffset.UtcNow;
                _lastFailureCode = outcome.FailureCode;
                if (outcome.ExecutionSucceeded) _completedCount++;
                else _failedCount++;
            }
            else if (outcome.FailureCode is not null)
            {
                _lastFailureCode = outcome.FailureCode;
                _failedCount++;
            }
        }
    }

    /// <summary>
    /// The catch covers a cancellation source that StopAsync has already disposed.
    /// </summary>
    private void Suspend(string code)
    {
        _executionControl.Suspend();
        lock (_sync) _lastFailureCode = code;
        try { _cancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
        _activity.Error($"Enterprise {LeaseExecutionFamily} lease runner suspended ({code}).", "Enterprise");
    }
    private bool LeaseExecutionEnabled => _launchOptions.EnterpriseApiLeaseExecutionEnabled
        || _launchOptions.EnterpriseBrowserLeaseExecutionEnabled;
    /// <summary>
    /// Browser wins when both flags are set, giving family "browser" with EnterpriseBrowserSlots as
    /// the capacity.
    /// </summary>
    private string LeaseExecutionFamily => _launchOptions.EnterpriseBrowserLeaseExecutionEnabled ? "browser" : "api";
    private int LeaseExecutionCapacity => _launchOptions.EnterpriseBrowserLeaseExecutionEnabled
        ? _launchOptions.EnterpriseBrowserSlots : _launchOptions.EnterpriseApiSlots;

    /// <summary>
    /// This is stricter than GetSnapshot's check because it also requires the heartbeat to be
    /// connected.
    /// </summary>
    private bool ControlPlaneAllowsClaims()
    {
        var heartbeat = _heartbeat.GetSnapshot();
        return heartbeat.Connected
            && string.Equals(heartbeat.RecordedState, "online", StringComparison.Ordinal);
    }

    private void SetFailure(string code)
    {
        lock (_sync) _lastFailureCode = code;
    }

    /// <summary>
    /// The authentication type is checked first. Status 403 maps to "forbidden", 429 to
    /// "rate-limited" and 503 to "server-unavailable"; any other status, or none at all, maps to
    /// "transport".
    /// </summary>
    private static string NodeFailureCode(EnterpriseNodeClientException exception)
        => exception is EnterpriseNodeClientAuthenticationException ? "authentication"
            : exception is System.Net.Http.HttpRequestException { StatusCode: { } status } ? status switch
            {
                System.Net.HttpStatusCode.Forbidden => "forbidden",
                System.Net.HttpStatusCode.TooManyRequests => "rate-limited",
                System.Net.HttpStatusCode.ServiceUnavailable => "server-unavailable",
                _ => "transport"
            } : "transport";
}
