/*
 * Decides whether URLs used by remote operations and browser features may be reached by matching
 * the URL's host against three pattern sets: session approvals held in memory, patterns from a
 * workspace domains.json, and a comma-separated list persisted in app settings. When a host
 * matches none of them, RequestDomainApprovalAsync asks the injected approval service and records
 * the answer in the matching set. Concurrent requests for one host share a single pending
 * approval, which is cancelled only once every waiting caller has left. Turning off the
 * McpDomainWhitelistEnabled setting allows every URL.
 */
using Talletix.Data;
using Talletix.RemoteOps;
using System.Text.Json;

namespace Talletix.Services;

public class DomainWhitelistService : IDomainWhitelistRuntimeService, Talletix.RemoteOps.IRemoteOpsDomainPolicy, IBrowserDomainPolicy
{
    /// <summary>
    /// Session approvals last only for the process; the set is locked on itself because the
    /// background approval task can add to it while checks run.
    /// </summary>
    private readonly HashSet<string> _sessionDomains = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only by LoadWorkspaceDomains and emptied on every load or unload; unlike the session
    /// set, it is read and written without a lock.
    /// </summary>
    private readonly HashSet<string> _workspaceDomains = new(StringComparer.OrdinalIgnoreCase);
    private readonly IAppSettingsRepository _appSettings;
    private readonly IConsoleLogger _logger;
    private readonly IDomainApprovalService _approvalService;
    private readonly IFileSystem _fileSystem;
    /// <summary>
    /// Guards both the pending dictionary and each entry's waiter count, which change together.
    /// </summary>
    private readonly object _pendingApprovalLock = new();
    /// <summary>
    /// Keyed by host, or by the raw input when no host parses; case-insensitive, so "Example.com"
    /// and "example.com" share one request.
    /// </summary>
    private readonly Dictionary<string, PendingDomainApproval> _pendingDomainApprovals = new(StringComparer.OrdinalIgnoreCase);

    public DomainWhitelistService(IAppSettingsRepository appSettings, IConsoleLogger logger, IDomainApprovalService approvalService, IFileSystem fileSystem)
    {
        _appSettings = appSettings;
        _logger = logger;
        _approvalService = approvalService;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Read from settings on every access, so a toggle takes effect on the next check.
    /// </summary>
    public bool IsEnabled => _appSettings.Get<bool>("McpDomainWhitelistEnabled", true);

    public event Action<string>? DomainBlocked;
    public event Action<string>? SessionDomainChanged;

    public bool IsDomainAllowed(string url)
    {
        // Disabled filtering allows everything here, whereas IsExplicitlyWhitelisted reports false
        // in the same state.
        if (!IsEnabled) return true;

        var domain = ExtractDomain(url);
        if (string.IsNullOrEmpty(domain))
        {
            // Not a URL, allow; a URL without a usable host has no domain to match
            return url is null || !url.Contains("://");
        }

        return IsWhitelistedDomain(domain);
    }

    public bool IsExplicitlyWhitelisted(string url)
    {
        // Only a real pattern match counts here; disabled filtering and input with no parsable
        // host both give false.
        if (!IsEnabled) return false;

        var domain = ExtractDomain(url);
        if (string.IsNullOrEmpty(domain)) return false;

        return IsWhitelistedDomain(domain);
    }

    /// <summary>
    /// Check domain and request approval if not whitelisted.
    /// Returns the approval result so the caller can act accordingly.
    /// </summary>
    public async Task<DomainApprovalResult> RequestDomainApprovalAsync(string url, string toolName, CancellationToken cancellationToken = default)
    {
        // Unparsable input falls back to the raw string as the key, so identical bad inputs still
        // share one request.
        var domain = ExtractDomain(url) ?? url;

        PendingDomainApproval? approval;
        lock (_pendingApprovalLock)
        {
            if (!_pendingDomainApprovals.TryGetValue(domain, out approval))
            {
                approval = CreatePendingDomainApproval(url, toolName, domain);
                _pendingDomainApprovals[domain] = approval;
            }

            // The waiter is counted inside the same lock that found or created the entry, so a
            // concurrent release cannot cancel it between lookup and count.
            approval.AddWaiter();
        }

        try
        {
            // WaitAsync cancels only this caller's wait; the shared request keeps running for the
            // other waiters.
            return await approval.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            // Runs on success, failure and caller cancellation alike, so every waiter that was
            // added is released.
            ReleasePendingDomainApproval(domain, approval);
        }
    }

    private PendingDomainApproval CreatePendingDomainApproval(string url, string toolName, string domain)
    {
        var cancellation = new CancellationTokenSource();
        // RunContinuationsAsynchronously keeps the waiting callers' continuations off the
        // background task's thread while that task completes the source and then takes the lock in
        // its finally block.
        var completion = new TaskCompletionSource<DomainApprovalResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var approval = new PendingDomainApproval(completion.Task, cancellation);

        // The approval runs detached from any one caller so it can be shared and can outlive a
        // cancelled caller; its token source is cancelled only through
        // ReleasePendingDomainApproval.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await RequestDomainApprovalCoreAsync(url, toolName, domain, cancellation.Token);
                completion.TrySetResult(result);
            }
            catch (OperationCanceledException ex)
            {
                // Passing the token keeps the task in the Canceled state, so waiters see
                // OperationCanceledException rather than a fault.
                completion.TrySetCanceled(ex.CancellationToken);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
            finally
            {
                lock (_pendingApprovalLock)
                {
                    // Removes the entry only while it still maps to this very approval instance;
                    // once removed, the next request for the host starts a fresh approval.
                    if (_pendingDomainApprovals.TryGetValue(domain, out var currentApproval) &&
                        ReferenceEquals(currentApproval, approval))
                    {
                        _pendingDomainApprovals.Remove(domain);
                    }
                }

                // Disposal happens after the task has completed, and ReleasePendingDomainApproval
                // cancels only while the task is incomplete, so Cancel never reaches a disposed
                // source.
                cancellation.Dispose();
            }
        });

        return approval;
    }

    private void ReleasePendingDomainApproval(string domain, PendingDomainApproval approval)
    {
        lock (_pendingApprovalLock)
        {
            approval.ReleaseWaiter();
            // Example: two callers wait on "api.example.com". The first cancels and the count
            // drops from 2 to 1, with no other effect; if the second also leaves before an answer,
            // the count reaches 0 and the shared request is cancelled.
            if (approval.WaiterCount == 0 && !approval.Task.IsCompleted)
            {
                approval.Cancel();
            }
        }
    }

    private async Task<DomainApprovalResult> RequestDomainApprovalCoreAsync(string url, string toolName, string domain, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Rechecked in the background because another request may have approved the host in the
        // meantime; an allowed host returns AllowOnce without prompting and stores nothing.
        if (IsDomainAllowed(url))
        {
            return DomainApprovalResult.AllowOnce;
        }

        var playSound = _appSettings.Get<bool>("McpApprovalSound", true);

        // With BlockingDomainApprovalService registered, this returns Block for every host that
        // reaches this point.
        var result = await _approvalService.RequestDomainApprovalAsync(toolName, url, domain, playSound, cancellationToken);

        // The result is stored before waiters receive it, so later checks already see a session or
        // whitelist approval.
        ApplyDomainApprovalResult(domain, result);

        return result;
    }

    private void ApplyDomainApprovalResult(string domain, DomainApprovalResult result)
    {
        switch (result)
        {
            case DomainApprovalResult.AllowForSession:
                lock (_sessionDomains) _sessionDomains.Add(domain);
                SessionDomainChanged?.Invoke(domain);
                break;
            case DomainApprovalResult.AddToWhitelist:
                AddToWhitelist(domain);
                break;
            case DomainApprovalResult.Block:
                DomainBlocked?.Invoke(domain);
                break;
            // AllowOnce and any other value leave no trace, so the next request for the host asks
            // again.
            default:
                break;
        }
    }

    // --- URL / Domain parsing ---

    public static string? ExtractDomain(string url)
    {
        try
        {
            if (!url.Contains("://")) url = "https://" + url;
            var uri = new Uri(url);
            return uri.Host;
        }
        catch { return null; }
    }

    string? Talletix.RemoteOps.IRemoteOpsDomainPolicy.ExtractDomain(string url) => ExtractDomain(url);

    string? IBrowserDomainPolicy.ExtractDomain(string url) => ExtractDomain(url);

    async Task<BrowserDomainApprovalResult> IBrowserDomainPolicy.RequestDomainApprovalAsync(string url, string source, CancellationToken cancellationToken)
    {
        var result = await RequestDomainApprovalAsync(url, source, cancellationToken).ConfigureAwait(false);
        // Any result other than the three named values, including AllowOnce, maps to AllowOnce for
        // browser callers.
        return result switch
        {
            DomainApprovalResult.Block => BrowserDomainApprovalResult.Block,
            DomainApprovalResult.AllowForSession => BrowserDomainApprovalResult.AllowForSession,
            DomainApprovalResult.AddToWhitelist => BrowserDomainApprovalResult.AddToWhitelist,
            _ => BrowserDomainApprovalResult.AllowOnce
        };
    }

    public static bool DomainMatches(string domain, string pattern)
    {
        if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(pattern)) return false;
        if (string.Equals(domain, pattern, StringComparison.OrdinalIgnoreCase)) return true;

        // Wildcard: "*.example.com" matches "sub.example.com"
        if (pattern.StartsWith("*."))
        {
            // The leading dot is kept, so "*.example.com" matches "a.b.example.com" but neither
            // bare "example.com" nor "badexample.com"; the comparison ignores case.
            var baseDomain = pattern[1..]; // ".example.com"
            return domain.EndsWith(baseDomain, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    // --- Whitelist management ---

    public IReadOnlyList<string> GetWhitelist()
    {
        var raw = _appSettings.Get("McpDomainWhitelist");
        if (string.IsNullOrEmpty(raw)) return [];
        // Parsed afresh from settings on each call; for example, "a.com, *.b.org,," gives
        // ["a.com", "*.b.org"].
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private bool IsWhitelistedDomain(string domain)
    {
        // The first match in any set wins; only the session set is read under its lock.
        lock (_sessionDomains)
            foreach (var pattern in _sessionDomains)
                if (DomainMatches(domain, pattern)) return true;
        foreach (var pattern in _workspaceDomains)
            if (DomainMatches(domain, pattern)) return true;
        foreach (var pattern in GetWhitelist())
            if (DomainMatches(domain, pattern)) return true;
        return false;
    }

    public void AddToWhitelist(string domain)
    {
        var list = GetWhitelist().ToList();
        // The duplicate check ignores case, and settings are written only when the domain is new.
        if (!list.Contains(domain, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(domain);
            _appSettings.Set("McpDomainWhitelist", string.Join(',', list));
        }
    }

    public void RemoveFromWhitelist(string domain)
    {
        var list = GetWhitelist().ToList();
        // Removes exact pattern entries in any casing; a wildcard covering the domain stays. The
        // setting is rewritten even when nothing matched.
        list.RemoveAll(d => string.Equals(d, domain, StringComparison.OrdinalIgnoreCase));
        _appSettings.Set("McpDomainWhitelist", string.Join(',', list));
    }

    // Session-only domains (not persisted)
    public void AddSessionDomain(string domain)
    {
        lock (_sessionDomains) _sessionDomains.Add(domain);
        SessionDomainChanged?.Invoke(domain);
    }

    public void ClearSessionDomains()
    {
        lock (_sessionDomains) _sessionDomains.Clear();
        // The empty string signals that all session domains were cleared, rather than that one was
        // added.
        SessionDomainChanged?.Invoke("");
    }

    public IReadOnlyCollection<string> GetSessionDomains()
    {
        // Returns a copy taken under the lock, so callers can enumerate it while approvals keep
        // changing the set.
        lock (_sessionDomains) return _sessionDomains.ToList().AsReadOnly();
    }

    /// <summary>Load domains from the workspace root's domains.json file.</summary>
    public void LoadWorkspaceDomains(string workspaceRootPath)
    {
        // Cleared first, so a missing or unreadable file leaves no domains from a previous
        // workspace.
        _workspaceDomains.Clear();
        var path = Path.Combine(workspaceRootPath, "domains.json");
        if (!_fileSystem.FileExists(path)) { _logger.Log("INFO", "[Domains] No domains.json found in workspace"); return; }

        try
        {
            var json = _fileSystem.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            // Only an "allowedDomains" array is used; a missing property or a non-array value
            // loads nothing, without error.
            if (doc.RootElement.TryGetProperty("allowedDomains", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    // GetString throws for elements that are neither strings nor null; the catch
                    // below then logs the error and keeps the entries added before it.
                    var d = el.GetString();
                    if (!string.IsNullOrWhiteSpace(d)) _workspaceDomains.Add(d);
                }
            }
            _logger.Log("INFO", $"[Domains] Loaded {_workspaceDomains.Count} domain(s) from domains.json");
            foreach (var d in _workspaceDomains)
                _logger.Log("INFO", $"[Domains]   {d}");
        }
        catch (Exception ex)
        {
            _logger.Log("ERROR", "[Domains] Failed to parse domains.json: " + ex.Message);
        }
    }

    /// <summary>Clear workspace-level domains when switching workspaces.</summary>
    public void UnloadWorkspaceDomains() => _workspaceDomains.Clear();

    /// <summary>
    /// Holds the shared state of one in-flight approval: the task every caller awaits, the count of
    /// callers still waiting, and the token source that stops the background request. WaiterCount
    /// changes only under _pendingApprovalLock.
    /// </summary>
    private sealed class PendingDomainApproval
    {
        private readonly CancellationTokenSource _cancellation;

        public PendingDomainApproval(Task<DomainApprovalResult> task, CancellationTokenSource cancellation)
        {
            Task = task;
            _cancellation = cancellation;
        }

        public Task<DomainApprovalResult> Task { get; }

        public int WaiterCount { get; private set; }

        public void AddWaiter() => WaiterCount++;

        public void ReleaseWaiter()
        {
            // The guard keeps the count from going below zero.
            if (WaiterCount > 0)
            {
                WaiterCount--;
            }
        }

        public void Cancel() => _cancellation.Cancel();
    }
}
