/*
 * Verifies a set of script modules on disk, holds them in memory, and serves them to ClearScript
 * module imports; it also hosts a discovery loop that callers start and stop. CreateAsync checks
 * the directory against the closure, then reads each script-module entry with link, length, hash
 * and strict UTF-8 checks. LoadDocumentAsync resolves each import specifier only against those
 * in-memory sources, under a URI root unique to each loader instance. The runner service runs
 * StartAsync and StopAsync one at a time through a single-slot semaphore. It guards the state that
 * GetSnapshot reads with a lock and reports each change of outcome once.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text;
using Talletix.Enterprise.NodeClient;
using Microsoft.ClearScript;
using Talletix.Node;
using Talletix.Semantics;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.Node;

/// <summary>Materializes one signed manifest closure in-process for exactly one discovery invocation.</summary>
internal sealed class NodeEnterpriseDiscoveryModuleLoader : DocumentLoader
{
    /// <summary>
    /// A new GUID in the root means module URIs from two loader instances never compare equal, so a
    /// parent URI from another invocation cannot resolve here.
    /// </summary>
    private readonly Uri _root = new($"talletix-discovery://invocation-{Guid.NewGuid():N}/");
    private readonly FrozenDictionary<string, string> _modules;
    private readonly FrozenDictionary<string, string> _pathsByUri;
    /// <summary>
    /// A new DocumentInfo is built on each access, but Uri equality compares values, so the parent
    /// == EntryDocument.Uri test below still matches.
    /// </summary>
    public DocumentInfo EntryDocument => new(new Uri(_root, "__invocation__.mjs"))
    { Category = Microsoft.ClearScript.JavaScript.ModuleCategory.Standard };
    private NodeEnterpriseDiscoveryModuleLoader(Dictionary<string, string> modules)
    {
        _modules = modules.ToFrozenDictionary(StringComparer.Ordinal);
        // Maps each module's escaped absolute URI back to its closure path, so an import made from
        // an already loaded module can find that module's own location.
        _pathsByUri = modules.Keys.ToFrozenDictionary(
            path => ModuleUri(path).AbsoluteUri, path => path, StringComparer.Ordinal);
    }
    /// <summary>Re-verifies and decodes only declared files; no additional file or module becomes executable.</summary>
    public static async Task<NodeEnterpriseDiscoveryModuleLoader> CreateAsync(
        string directory, WorkspaceRevisionExactClosure closure, CancellationToken token = default)
    {
        // The entries used below come from the closure as read back from its canonical serialized
        // form, not from the caller's instance.
        WorkspaceRevisionExactClosure frozen = WorkspaceRevisionCanonical.ReadExactClosure(
            WorkspaceRevisionCanonical.WriteExactClosure(closure));
        // The whole directory must verify against the closure before any file is read; if it
        // fails, no loader is created.
        if (!await EnterpriseExactClosureMaterializer.VerifyDirectoryAsync(directory, frozen, token) .ConfigureAwait(false)) throw Invalid();
        var modules = new Dictionary<string, string>(StringComparer.Ordinal);
        // throwOnInvalidBytes makes malformed UTF-8 raise DecoderFallbackException, which the
        // catch below turns into Invalid().
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        // Only entries marked "script-module" become importable; all other closure entries stay
        // unreachable from scripts.
        foreach (WorkspaceRevisionClosureEntry entry in frozen.Entries.Where(value => value.DeployableKind == "script-module"))
        {
            token.ThrowIfCancellationRequested();
            string path = EnterpriseExactClosureMaterializer.ResolveContainedFile(directory, entry.Path);
            // Links are checked before the file is opened and again after it is read, so a link
            // swapped in during the read is still rejected.
            RejectLinks(path);
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // The declared length must equal the on-disk length and be at most 32 MiB (33,554,432
            // bytes), which also keeps the checked int cast below from overflowing.
            if (file.Length != entry.ContentLength || entry.ContentLength > 32L * 1024 * 1024) throw Invalid();
            byte[] bytes = new byte[checked((int)entry.ContentLength)];
            await file.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
            // A non-zero one-byte read after the exact read means the file grew after its length
            // was checked; the SHA-256 of the bytes read must also match the entry.
            if (await file.ReadAsync(new byte[1], token).ConfigureAwait(false) != 0 ||
                WorkspaceRevisionHash.Sha256(bytes) != entry.ContentSha256) throw Invalid();
            RejectLinks(path);
            try { modules.Add(entry.Path, utf8.GetString(bytes)); }
            catch (DecoderFallbackException) { throw Invalid(); }
        }
        return new NodeEnterpriseDiscoveryModuleLoader(modules);
    }
    public override Task<Document> LoadDocumentAsync(DocumentSettings settings,
        DocumentInfo? sourceInfo, string specifier, Microsoft.ClearScript.DocumentCategory category,
        DocumentContextCallback contextCallback)
    {
        // Rejects non-standard module categories, a missing or relative importer URI, and empty or
        // over-long specifiers. It also rejects backslashes, colons (so no schemes), percent
        // escapes, queries, fragments, leading slashes and control characters.
        if (!ReferenceEquals(category, Microsoft.ClearScript.JavaScript.ModuleCategory.Standard) ||
            sourceInfo?.Uri is not { IsAbsoluteUri: true } parent ||
            string.IsNullOrWhiteSpace(specifier) || specifier.Length > 1024 ||
            specifier.IndexOfAny(['\\', ':', '%', '?', '#']) >= 0 || specifier.StartsWith('/') ||
            specifier.Any(char.IsControl)) throw Invalid();
        // Relative specifiers resolve against the importing module's path; others resolve from the closure root.
        string basePath = parent == EntryDocument.Uri ? "" : _pathsByUri.TryGetValue(parent.AbsoluteUri, out string? value) ? value : throw Invalid();
        // Example: importer "lib/a/x.mjs" with "../b.mjs" starts from [lib, a], ".." pops to
        // [lib], and then gives "lib/b.mjs". A bare "lib/b.mjs" starts empty and reaches the same
        // root-relative path.
        List<string> segments = specifier.StartsWith("./", StringComparison.Ordinal) || specifier.StartsWith("../", StringComparison.Ordinal) ?
            basePath.Split('/').SkipLast(1).ToList() : [];
        foreach (string part in specifier.Split('/'))
        {
            if (part == ".") continue;
            // ".." may not climb above the root; from the entry document, "../x.mjs" starts with
            // no segments and throws.
            if (part == "..") { if (segments.Count == 0) throw Invalid(); segments.RemoveAt(segments.Count - 1); }
            else { if (part.Length == 0) throw Invalid(); segments.Add(part); }
        }
        string path = string.Join('/', segments);
        WorkspaceRevisionPortablePath.RequireCanonical(path);
        // Only paths present in the verified module map can load; anything else throws.
        if (!_modules.TryGetValue(path, out string? source)) throw Invalid();
        // The document URI is built with ModuleUri, the same form used for the keys of
        // _pathsByUri, so imports nested inside this module resolve relative to it.
        return Task.FromResult<Document>(new StringDocument(
            new DocumentInfo(ModuleUri(path)) { Category = Microsoft.ClearScript.JavaScript.ModuleCategory.Standard }, source));
    }
    /// <summary>
    /// Each segment is escaped on its own so slashes stay separators; for example "a b/c.mjs"
    /// becomes modules/a%20b/c.mjs under the root.
    /// </summary>
    private Uri ModuleUri(string path) => new(_root, "modules/" + string.Join('/', path.Split('/').Select(Uri.EscapeDataString)));
    internal static void RejectLinks(string path)
    {
        // Walks from the file up through every ancestor directory to the volume root and throws if
        // any level is a link or reparse point.
        FileSystemInfo? node = new FileInfo(Path.GetFullPath(path));
        while (node is not null)
        {
            if (node.LinkTarget is not null || node.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw Invalid();
            node = node is FileInfo file ? file.Directory : ((DirectoryInfo)node).Parent;
        }
    }
    /// <summary>
    /// Every rejection uses the same exception type and message, so callers cannot tell which check
    /// failed.
    /// </summary>
    private static InvalidDataException Invalid() => new ("The discovery module is not part of the exact verified source.");
}
public sealed record NodeDiscoveryRunnerSnapshot(
    bool Enabled,
    bool Running,
    bool Stopping,
    bool Suspended,
    string Outcome,
    string? FailureCode,
    DateTimeOffset? LastAttemptAt,
    DateTimeOffset? LastCompletedPassAt,
    NodeDiscoveryCustodySnapshot Custody);

public sealed partial class NodeEnterpriseDiscoveryRunnerService : IAsyncDisposable, IDisposable
{
    private static readonly HashSet<string> KnownOutcomes = new(StringComparer.Ordinal)
    {
        "waiting-for-storage",
        "admission-disabled",
        "idle",
        "lease-rejected",
        "delivery-pending",
        "awaiting-handoff",
        "completion-awaiting-reconciliation",
        "retained-failure-awaiting-reconciliation",
        "accepted-awaiting-reconciliation",
        "completed",
        "cancelled",
        "failed",
        "resolved-failed",
        "failure-awaiting-reconciliation",
        "unsealed-awaiting-reconciliation",
        "sealed-awaiting-reconciliation",
        "recovery-awaiting-review",
        "recovery-delivery-pending",
        "recovery-waiting-for-storage"
    };

    private readonly bool _enabled;
    private readonly Func<INodeDiscoveryHostedWorker> _open;
    private readonly Func<TimeSpan, CancellationToken, Task> _wait;
    private readonly Action<string> _report;
    /// <summary>
    /// Allows one start or stop command at a time; _sync separately guards the fields that
    /// GetSnapshot and Report read.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    private readonly object _sync = new();
    private Task? _loop;
    private CancellationTokenSource? _cancellation;
    private INodeDiscoveryHostedWorker? _worker;
    private bool _stopping;
    private bool _suspended;
    private bool _shutdown;
    private string? _failure;
    private string _outcome = "stopped";
    private DateTimeOffset? _lastAttempt;
    private DateTimeOffset? _lastCompletedPass;
    /// <summary>
    /// Used only when no live worker exists; GetSnapshot prefers _worker.Custody when a worker is
    /// present.
    /// </summary>
    private NodeDiscoveryCustodySnapshot _custody = NodeDiscoveryCustodySnapshot.Unread;

    /// <summary>
    /// Builds workers through Open and sends each outcome to the activity log with an "Enterprise
    /// browser discovery" prefix.
    /// </summary>
    public NodeEnterpriseDiscoveryRunnerService(
        EnterpriseNodeLaunchOptions options,
        NodeSettingsService settings,
        NodeRuntimePaths paths,
        NodeEnterpriseCredentialProvider credentials,
        INodeEnterpriseHttpClientFactory http,
        IBrowserTabManager tabs,
        Talletix.Scripting.IBrowserAutomationService browser,
        NodeActivityLogService activity)
        : this(options, () => Open(options, settings, paths, credentials, http, tabs, browser), outcome =>
        activity.Info("Enterprise browser discovery: " + outcome + ".", "Enterprise"))
    {
    }

    internal NodeEnterpriseDiscoveryRunnerService(
        EnterpriseNodeLaunchOptions options,
        Func<INodeDiscoveryHostedWorker> open,
        Action<string> report,
        Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        // The discovery profile is validated even when discovery is disabled.
        options.ValidateDiscoveryProfile();
        _enabled = options.EnterpriseBrowserDiscoveryEnabled;
        _open = open;
        _report = report;
        // Delays default to Task.Delay when no wait function is supplied.
        _wait = wait ?? Task.Delay;
    }

    public NodeDiscoveryRunnerSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            return new NodeDiscoveryRunnerSnapshot(
                _enabled,
                _loop is { IsCompleted: false },
                _stopping,
                _suspended,
                _outcome,
                _failure,
                _lastAttempt,
                _lastCompletedPass,
                _worker?.Custody ?? _custody);
        }
    }

    public async Task StartAsync(CancellationToken token = default)
    {
        await _commands.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A disabled runner returns before the shutdown check, so starting it never throws.
            if (!_enabled) return;
            if (_shutdown) throw new InvalidOperationException("The discovery host is shutting down.");
            CancellationToken runToken;
            lock (_sync)
            {
                // Starting an already running loop does nothing and keeps its existing token.
                if (_loop is { IsCompleted: false }) return;
                // Disposes the source left behind by a loop that ended on its own, before a new
                // one replaces it.
                _cancellation?.Dispose();
                // Linked to the caller's token, so cancelling the start token later also cancels
                // the loop.
                _cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
                runToken = _cancellation.Token;
                _stopping = false;
                _suspended = false;
                _failure = null;
                _outcome = "starting";
                // _loop is assigned inside the lock, so a concurrent GetSnapshot never sees the
                // new state without the running task.
                _loop = Task.Run(() => RunAsync(runToken));
            }
        }
        finally { _commands.Release(); }
    }

    /// <summary>Cancels the discovery loop and waits for it to end; the runner can be started again.</summary>
    public Task StopAsync() => StopAsync(false);
    /// <summary>
    /// Shutdown marks the runner permanently, so any later StartAsync throws.
    /// </summary>
    internal Task ShutdownAsync() => StopAsync(true);

    private async Task StopAsync(bool shutdown)
    {
        // Takes no token, so a stop waits for any start in progress to finish first.
        await _commands.WaitAsync().ConfigureAwait(false);
        try
        {
            Task? loop;
            CancellationTokenSource? cancellation;
            lock (_sync)
            {
                // |= means a plain stop never clears an earlier shutdown.
                _shutdown |= shutdown;
                _stopping = _loop is { IsCompleted: false };
                loop = _loop;
                cancellation = _cancellation;
            }
            // The cancel and the await happen outside _sync, so the loop can still take the lock
            // (for example through Report) while it winds down.
            cancellation?.Cancel();
            if (loop is not null) await loop.ConfigureAwait(false);
            lock (_sync)
            {
                _stopping = false;
                _cancellation?.Dispose();
                _cancellation = null;
            }
        }
        finally { _commands.Release(); }
    }

    private void Report(string outcome)
    {
        // Repeated outcomes are dropped, so "idle" reported twice in a row is logged once; the
        // callback runs after the lock is released.
        lock (_sync) { if (_outcome == outcome) return; _outcome = outcome; }
        try { _report(outcome); } catch { /* Activity is diagnostic only and never authorizes execution. */ }
    }

    // Cancellation, 401, 408, 429, 5xx and connection failures other than TLS are retryable; other responses are not.
    private static bool IsTransient(Exception error) =>
        error is OperationCanceledException ||
        error is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests } ||
        error is HttpRequestException { StatusCode: var status } && (int?)status >= 500 ||
        error is HttpRequestException { StatusCode: null } transport &&
            transport is not EnterpriseNodeClientException &&
            transport.HttpRequestError != HttpRequestError.SecureConnectionError;

    /// <summary>
    /// Arms are checked top to bottom; an HttpRequestException with any status other than 403 falls
    /// through to "runtime-unavailable".
    /// </summary>
    private static string Failure(Exception error) => error switch
    {
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.Forbidden } => "permission-denied",
        EnterpriseNodeProtocolException => "protocol-rejected",
        EnterpriseNodeWorkspaceRevisionIntegrityException => "signed-source-unavailable",
        InvalidDataException => "custody-or-policy",
        IOException => "storage-unavailable",
        UnauthorizedAccessException => "storage-permission",
        _ => "runtime-unavailable"
    };

    private static INodeDiscoveryHostedWorker Open(
        EnterpriseNodeLaunchOptions options,
        NodeSettingsService settings,
        NodeRuntimePaths paths,
        NodeEnterpriseCredentialProvider credentials,
        INodeEnterpriseHttpClientFactory factory,
        IBrowserTabManager tabs,
        Talletix.Scripting.IBrowserAutomationService browser)
    {
        // The node id is read from settings each time a worker is opened.
        string nodeId = settings.Load().NodeId;
        var http = factory.CreateClient();
        try
        {
            var client = new EnterpriseNodeControlPlaneClient(http, credentials,
                new EnterpriseNodeControlPlaneOptions(new Uri(options.EnterpriseBaseUrl, UriKind.Absolute), options.EnterpriseTenantId, nodeId));
            EnterpriseNodeDiscoveryOptions discovery = options.Discovery;
            return new HostedWorker(new WindowsDiscoveryWorkerService(client,
                Path.Combine(paths.AppDataPath, "discovery"), options.EnterpriseTenantId, nodeId,
                options.EnterpriseWorkspaceRevisionTrustFile, tabs, browser, discovery.Runtime(),
                discovery.SpoolMaximumBytes, discovery.AuditMaximumBytes, discovery.RejectedMaximumBytes,
                discovery.CacheMaximumBytes, discovery.CompletedMaximumBytes), http);
        }
        catch { http.Dispose(); throw; }
    }

    public ValueTask DisposeAsync() => new(ShutdownAsync());
    /// <summary>
    /// Blocks the calling thread until shutdown, including the wait for the loop to end.
    /// </summary>
    public void Dispose() => ShutdownAsync().GetAwaiter().GetResult();
    private sealed class HostedWorker : INodeDiscoveryHostedWorker, IDisposable
    {
        private readonly WindowsDiscoveryWorkerService _worker; private readonly HttpClient _http;
        public HostedWorker(WindowsDiscoveryWorkerService worker, HttpClient http) { _worker = worker; _http = http; }
        public NodeDiscoveryCustodySnapshot Custody => _worker.Custody;
        public Task<string> RunOnceAsync(CancellationToken token) => _worker.RunOnceAsync(token);
        /// <summary>
        /// The worker is disposed first, and the HTTP client is disposed even if disposing the
        /// worker throws.
        /// </summary>
        public void Dispose() { try { _worker.Dispose(); } finally { _http.Dispose(); } }
    }

}
