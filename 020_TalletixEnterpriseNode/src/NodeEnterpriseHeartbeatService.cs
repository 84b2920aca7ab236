/*
 * Sends periodic heartbeats to the enterprise control plane and records whether the last one was
 * answered. StartAsync creates the HTTP client, sends one beat inline, then stores a loop that
 * waits the configured seconds before each later beat; StopAsync cancels, awaits and disposes.
 * Each beat reports options fixed at launch plus the current accepting flag from the lease
 * execution control. Client failures become short failure codes, and activity is logged only when
 * the connection or the recorded state changes.
 */
using Talletix.Enterprise.NodeClient;
using Talletix.Node;
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Credential-free heartbeat state. Connected is true after the last heartbeat was answered;
/// RecordedState is the node state the control plane recorded then.
/// </summary>
public sealed record NodeEnterpriseHeartbeatSnapshot(
    bool Enabled,
    bool Running,
    bool Connected,
    string? RecordedState,
    DateTimeOffset? LastHeartbeatAt,
    string? LastFailureCode);

/// <summary>
/// Reports this certification host to its control plane every --enterprise-heartbeat-seconds: its
/// execution family, capabilities, slots and whether it accepts work. The lease runner claims only
/// while the last heartbeat was answered with "online". Discovery hosts report through their own
/// worker and never start this service.
/// </summary>
public sealed class NodeEnterpriseHeartbeatService : IAsyncDisposable
{
    /// <summary>The node protocol this host speaks.</summary>
    public const int ProtocolVersion = 3;
    private readonly EnterpriseNodeLaunchOptions _options;
    private readonly NodeSettingsService _settings;
    private readonly NodeEnterpriseCredentialProvider _credentials;
    private readonly INodeEnterpriseHttpClientFactory _httpClientFactory;
    private readonly NodeEnterpriseLeaseExecutionControl _executionControl;
    private readonly NodeActivityLogService _activity;
    private readonly object _sync = new();
    private CancellationTokenSource? _cancellation;
    private HttpClient? _httpClient;
    private Task? _loop;
    /// <summary>
    /// True only after an answered heartbeat. A failed beat or StopAsync resets it.
    /// </summary>
    private bool _connected;
    private string? _recordedState;
    private DateTimeOffset? _lastHeartbeatAt;
    private string? _lastFailureCode;

    public NodeEnterpriseHeartbeatService(EnterpriseNodeLaunchOptions options, NodeSettingsService settings,
        NodeEnterpriseCredentialProvider credentials, INodeEnterpriseHttpClientFactory httpClientFactory,
        NodeEnterpriseLeaseExecutionControl executionControl, NodeActivityLogService activity)
    {
        _options = options;
        _settings = settings;
        _credentials = credentials;
        _httpClientFactory = httpClientFactory;
        _executionControl = executionControl;
        _activity = activity;
    }

    private bool Enabled => _options.EnterpriseControlPlaneEnabled && !_options.EnterpriseBrowserDiscoveryEnabled;

    public NodeEnterpriseHeartbeatSnapshot GetSnapshot()
    {
        // Running turns true only after the first beat has returned, because _loop is assigned
        // after BeatAsync.
        lock (_sync)
            return new(Enabled, _loop is not null, _connected, _recordedState, _lastHeartbeatAt, _lastFailureCode);
    }

    /// <summary>Sends the first heartbeat before returning, so the runner started next already sees the connection.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (!Enabled) return;
        lock (_sync)
        {
            if (_loop is not null) return;
            _httpClient = _httpClientFactory.CreateClient();
            _cancellation = new CancellationTokenSource();
        }
        // The node id is loaded once and used by every beat.
        string nodeId = _settings.Load().NodeId;
        var client = new EnterpriseNodeControlPlaneClient(_httpClient, _credentials,
            new EnterpriseNodeControlPlaneOptions(new Uri(_options.EnterpriseBaseUrl, UriKind.Absolute), _options.EnterpriseTenantId, nodeId));
        // BeatAsync absorbs client failures, so an unreachable control plane does not fail
        // startup; it leaves Connected false with a failure code.
        await BeatAsync(client, nodeId, cancellationToken).ConfigureAwait(false);
        // The loop uses the service's own token, so StopAsync ends it, not the caller's token.
        lock (_sync) _loop = LoopAsync(client, nodeId, _cancellation.Token);
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cancellation;
        Task? loop;
        lock (_sync)
        {
            (cancellation, loop) = (_cancellation, _loop);
            _cancellation = null;
            _loop = null;
        }
        if (cancellation is null) return;
        cancellation.Cancel();
        // The loop can still be null when StopAsync runs during the first beat, after the token
        // source exists but before the loop is stored.
        if (loop is not null)
            try { await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        cancellation.Dispose();
        _httpClient?.Dispose();
        _httpClient = null;
        // Only Connected is reset. The recorded state, last heartbeat time and failure code stay
        // visible after stopping.
        lock (_sync) _connected = false;
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private async Task LoopAsync(IEnterpriseNodeControlPlaneClient client, string nodeId, CancellationToken cancellationToken)
    {
        while (true)
        {
            // The delay comes first because StartAsync already sent a beat; with 30 seconds
            // configured, the second beat goes out about 30 seconds after StartAsync returns.
            await Task.Delay(TimeSpan.FromSeconds(_options.EnterpriseHeartbeatSeconds), cancellationToken).ConfigureAwait(false);
            await BeatAsync(client, nodeId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>A failed heartbeat marks the host disconnected with a failure code; it never throws except on cancellation.</summary>
    private async Task BeatAsync(IEnterpriseNodeControlPlaneClient client, string nodeId, CancellationToken cancellationToken)
    {
        // Family falls back to API whenever browser lease execution is off, even when neither
        // family executes. With neither, the families list is empty and the mode is still
        // "api-leases".
        var family = _options.EnterpriseBrowserLeaseExecutionEnabled ? EnterpriseExecutionFamilies.Browser : EnterpriseExecutionFamilies.Api;
        bool executes = _options.EnterpriseApiLeaseExecutionEnabled || _options.EnterpriseBrowserLeaseExecutionEnabled;
        try
        {
            var record = await client.RecordHeartbeatAsync(new EnterpriseNodeHeartbeat(
                _options.EnterpriseTenantId, nodeId, "talletix-enterprise-node/" + typeof(NodeEnterpriseHeartbeatService).Assembly.GetName().Version,
                "node", executes ? [family] : [], _options.EnterpriseCapabilities, _options.EnterpriseApiSlots, _options.EnterpriseBrowserSlots,
                DateTimeOffset.UtcNow, ProtocolVersion, family + "-leases", _executionControl.GetSnapshot().Accepting, true), cancellationToken).ConfigureAwait(false);
            lock (_sync)
            {
                // Computed before the fields are overwritten, so a reconnect, or a different state
                // from the control plane, logs one line.
                bool changed = !_connected || _recordedState != record.State;
                (_connected, _recordedState, _lastHeartbeatAt, _lastFailureCode) = (true, record.State, DateTimeOffset.UtcNow, null);
                if (changed) _activity.Info("Enterprise control plane recorded this node as " + record.State + ".", "Enterprise");
            }
        }
        catch (EnterpriseNodeClientException exception)
        {
            // Subtype checks come first, so an authentication exception gets "authentication"
            // whatever its status code. Otherwise 403 and 429 get their own codes and everything
            // else is "transport".
            string code = exception switch
            {
                EnterpriseNodeClientAuthenticationException => "authentication",
                EnterpriseNodeProtocolException => "protocol",
                { StatusCode: System.Net.HttpStatusCode.Forbidden } => "forbidden",
                { StatusCode: System.Net.HttpStatusCode.TooManyRequests } => "rate-limited",
                _ => "transport"
            };
            lock (_sync)
            {
                // Only the first failure after a connected beat is logged, so repeated failures do
                // not flood the activity log.
                if (_connected) _activity.Warn("Enterprise heartbeat failed (" + code + ").", "Enterprise");
                (_connected, _lastFailureCode) = (false, code);
            }
        }
    }
}
