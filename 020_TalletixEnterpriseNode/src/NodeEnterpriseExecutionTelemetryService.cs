/*
 * Samples the lease runner's state on a timer and keeps it as one durable JSON publication per
 * tenant and node in a file-backed outbox. StartAsync starts a single background loop, and only
 * when API or browser lease execution is enabled; StopAsync cancels that loop and awaits it. Each
 * time the posture changes, or the outbox is found empty, a new publication is saved and the ones
 * listed just before are deleted. The store writes each record through a temporary file and
 * refuses to list a folder that is over the record limit or a file whose content does not match
 * its name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Node;
using Talletix.Semantics.Telemetry;

namespace Talletix.Enterprise.Node;

/// <summary>How often the execution posture is sampled.</summary>
public sealed record NodeEnterpriseExecutionTelemetryTiming(TimeSpan Interval)
{
    public static NodeEnterpriseExecutionTelemetryTiming Default { get; } = new(TimeSpan.FromSeconds(30));
}

/// <summary>Credential-free telemetry state; BufferedBatchCount counts posture publications held in the outbox.</summary>
public sealed record NodeEnterpriseExecutionTelemetrySnapshot(bool Enabled, bool Running, int BufferedBatchCount, string? LastFailureCode);

/// <summary>
/// Samples this host's execution posture (capacity, slots in use and free, and the runner's state)
/// and keeps the current one as a durable publication in the posture outbox. A changed posture
/// replaces the earlier publication, so only the current row is ever waiting.
/// </summary>
public sealed class NodeEnterpriseExecutionTelemetryService : IAsyncDisposable
{
    private readonly EnterpriseNodeLaunchOptions _options;
    private readonly NodeEnterpriseExecutionTelemetryTiming _timing;
    private readonly NodeSettingsService _settings;
    private readonly NodeEnterpriseLeaseRunnerService _runner;
    private readonly INodeExecutionPostureOutbox _outbox;
    private readonly object _sync = new();
    private CancellationTokenSource? _cancellation;
    private Task? _loop;
    /// <summary>
    /// Number of publications found for this key after the last successful sample, exposed as
    /// BufferedBatchCount.
    /// </summary>
    private int _buffered;
    private string? _lastFailureCode;
    /// <summary>
    /// JSON of the last posture this instance saved. It is null until the first save, so the first
    /// sample always writes.
    /// </summary>
    private string? _lastPosture;

    public NodeEnterpriseExecutionTelemetryService(EnterpriseNodeLaunchOptions options, NodeEnterpriseExecutionTelemetryTiming timing,
        NodeSettingsService settings, NodeEnterpriseLeaseRunnerService runner, INodeExecutionPostureOutbox outbox)
    {
        _options = options;
        _timing = timing;
        _settings = settings;
        _runner = runner;
        _outbox = outbox;
    }

    private bool Enabled => _options.EnterpriseApiLeaseExecutionEnabled || _options.EnterpriseBrowserLeaseExecutionEnabled;

    public NodeEnterpriseExecutionTelemetrySnapshot GetSnapshot()
    {
        // Running only shows whether a loop task is stored; StartAsync sets it and StopAsync
        // clears it.
        lock (_sync) return new(Enabled, _loop is not null, _buffered, _lastFailureCode);
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (!Enabled) return Task.CompletedTask;
        // The key is built before the lock, so a repeated StartAsync still loads settings before
        // it finds the loop already running.
        var key = new NodeExecutionPostureOutboxKey(_options.EnterpriseTenantId, _settings.Load().NodeId);
        lock (_sync)
        {
            if (_loop is not null) return Task.CompletedTask;
            _cancellation = new CancellationTokenSource();
            // LoopAsync runs on this thread until its first real await while _sync is still held.
            // Monitor locks are re-entrant, so the locks inside SampleAsync cannot deadlock here.
            _loop = LoopAsync(key, _cancellation.Token);
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cancellation;
        Task? loop;
        lock (_sync)
        {
            (cancellation, loop) = (_cancellation, _loop);
            (_cancellation, _loop) = (null, null);
        }
        // Null means the service was never started, is disabled, or was already stopped, so
        // repeated calls do nothing.
        if (cancellation is null) return;
        cancellation.Cancel();
        // The loop is set together with the token source under the lock. Cancellation shows up as
        // OperationCanceledException and is swallowed; any other error from the loop propagates
        // out of StopAsync.
        try { await loop!.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        cancellation.Dispose();
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private async Task LoopAsync(NodeExecutionPostureOutboxKey key, CancellationToken cancellationToken)
    {
        // The first sample runs at once and later ones follow each interval. The token is only
        // observed by the delay and the awaited outbox calls.
        while (true)
        {
            await SampleAsync(key, cancellationToken).ConfigureAwait(false);
            await Task.Delay(_timing.Interval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Storage failures only set the failure posture; the next sample retries.</summary>
    internal async Task SampleAsync(NodeExecutionPostureOutboxKey key, CancellationToken cancellationToken)
    {
        var runner = _runner.GetSnapshot();
        // Available is clamped at zero, so an active count above capacity never turns negative.
        // State is checked in a fixed order (suspended, accepting, draining), so a suspended
        // runner that is still accepting reports "suspended".
        string posture = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            [NodeExecutionTelemetryEventTypes.Capacity] = runner.LeaseCapacity,
            [NodeExecutionTelemetryEventTypes.InUse] = runner.ActiveLeaseCount,
            [NodeExecutionTelemetryEventTypes.Available] = Math.Max(0, runner.LeaseCapacity - runner.ActiveLeaseCount),
            [NodeExecutionTelemetryEventTypes.State] = runner.Suspended ? "suspended" : runner.Accepting ? "accepting" : runner.Draining ? "draining" : "stopped",
        });
        try
        {
            // Listing on every sample means an outbox that was emptied gets the current posture
            // rewritten even when the posture is unchanged.
            var held = await _outbox.ListAsync(key, cancellationToken).ConfigureAwait(false);
            // An unchanged posture with a record already held writes nothing and only refreshes
            // the buffered count.
            if (posture != _lastPosture || held.Count == 0)
            {
                var observedAt = DateTimeOffset.UtcNow;
                // observedAt is part of the hash, so rewriting an identical posture gives a new
                // file name instead of reusing an id that is about to be deleted.
                string id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key.TenantId + "\n" + key.NodeId + "\n" + observedAt.ToString("O") + "\n" + posture)));
                // Saving happens before deleting, so a failure between the two leaves an extra
                // record rather than none.
                await _outbox.SaveAsync(new NodeExecutionPosturePublication(key, id, observedAt, posture), cancellationToken).ConfigureAwait(false);
                foreach (var replaced in held) await _outbox.DeleteAsync(replaced, cancellationToken).ConfigureAwait(false);
                // This is updated only after the save and every delete succeed, so a storage
                // failure makes the next sample write again.
                _lastPosture = posture;
                held = await _outbox.ListAsync(key, cancellationToken).ConfigureAwait(false);
            }
            lock (_sync) (_buffered, _lastFailureCode) = (held.Count, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only these three exception types are absorbed, and _buffered keeps its last value.
            // Cancellation and any other error end the loop.
            lock (_sync) _lastFailureCode = "posture-outbox-unavailable";
        }
    }
}

/// <summary>
/// Keeps posture publications as JSON files under enterprise/posture-outbox/v1 in Node app data,
/// one folder per tenant and node (named by their SHA-256), at most
/// NodeExecutionPostureOutboxLimits.MaximumRecords each.
/// </summary>
public sealed class NodeEnterpriseExecutionTelemetryOutboxStore(NodeRuntimePaths paths) : INodeExecutionPostureOutbox
{
    /// <summary>
    /// Web defaults use camelCase names and match property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<IReadOnlyList<NodeExecutionPosturePublication>> ListAsync(NodeExecutionPostureOutboxKey key, CancellationToken cancellationToken = default)
    {
        string folder = Folder(key);
        if (!Directory.Exists(folder)) return [];
        // At most one file beyond the limit is taken, so an overfull folder is detected without
        // enumerating all of it. Temporary files end in .tmp and are not matched.
        var files = Directory.EnumerateFiles(folder, "*.json").Take(NodeExecutionPostureOutboxLimits.MaximumRecords + 1).ToArray();
        if (files.Length > NodeExecutionPostureOutboxLimits.MaximumRecords)
            throw new InvalidDataException("The posture outbox exceeded its record limit.");
        List<NodeExecutionPosturePublication> publications = [];
        foreach (string file in files)
        {
            try
            {
                var publication = JsonSerializer.Deserialize<NodeExecutionPosturePublication>(await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false), JsonOptions);
                // A record must carry the key it is filed under and be named after its own id. A
                // null result also fails, because its key compares unequal.
                if (publication?.Key != key || Path.GetFileName(file) != publication.PublicationId + ".json")
                    throw new InvalidDataException("A posture publication does not match its file.");
                publications.Add(publication);
            }
            catch (JsonException exception) { throw new InvalidDataException("A posture publication is unreadable.", exception); }
        }
        // Sorting by time and then by ordinal id makes the order independent of filesystem
        // enumeration.
        return [.. publications.OrderBy(static item => item.ObservedAt).ThenBy(static item => item.PublicationId, StringComparer.Ordinal)];
    }

    /// <summary>Written to a temporary file and moved into place, so a listing never sees a partial record.</summary>
    public async Task SaveAsync(NodeExecutionPosturePublication publication, CancellationToken cancellationToken = default)
    {
        string path = PathOf(publication);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits in the target folder with a random suffix, so the move is a
        // rename within one directory.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(publication, JsonOptions), cancellationToken).ConfigureAwait(false);
        // Overwrite lets a save with an existing id replace that record.
        File.Move(temporary, path, overwrite: true);
    }

    public Task DeleteAsync(NodeExecutionPosturePublication publication, CancellationToken cancellationToken = default)
    {
        // File.Delete does not throw for a missing file, so deleting twice is harmless.
        File.Delete(PathOf(publication));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The folder name is the hex SHA-256 of tenant and node joined by a newline, so neither raw
    /// value appears in the path.
    /// </summary>
    private string Folder(NodeExecutionPostureOutboxKey key) => Path.Combine(Path.GetFullPath(paths.AppDataPath), "enterprise", "posture-outbox", "v1",
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key.TenantId + "\n" + key.NodeId))));

    private string PathOf(NodeExecutionPosturePublication publication)
    {
        // The id must be exactly 64 lower-case hex characters, which matches what SampleAsync
        // produces with ToHexStringLower and keeps it usable as a file name.
        if (publication.PublicationId is not { Length: 64 } id || !id.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new InvalidDataException("A posture publication id must be a lower-case SHA-256.");
        return Path.Combine(Folder(publication.Key), id + ".json");
    }
}
