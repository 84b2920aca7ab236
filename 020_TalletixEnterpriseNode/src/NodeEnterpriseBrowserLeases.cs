/*
 * Wraps a shared browser tab manager so that a caller sees, creates, moves and closes only the
 * tabs it created through this wrapper, and pairs it with a navigation policy that limits tabs to
 * one canonical host. Creation can run inside an optional invocation guard, reserves a slot under
 * the lock, registers the new tab through a callback, raises the wrapper's own events, and closes
 * and unregisters the tab if any later step fails. The owned-id set, active id and
 * pending-creation count are shared under one lock, while the disposed flag is read and written
 * atomically. A subscription to the inner TabClosed event keeps the owned set current until
 * Dispose.
 */
using TalletixBrowserNavigationPolicy = Talletix.IBrowserNavigationPolicy;

namespace Talletix.Enterprise.Node;

internal sealed class NodeEnterpriseBrowserTabScope : IBrowserTabManager
{
    private readonly IBrowserTabManager _inner;
    private readonly TalletixBrowserNavigationPolicy _navigationPolicy;
    private readonly NodeEnterpriseDiscoveryInvocationGuard? _invocation;
    private readonly object _sync = new();
    private readonly HashSet<string> _ownedTabIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Can still name a tab the inner manager has already closed; the ActiveTabId getter hides such
    /// a stale id.
    /// </summary>
    private string? _activeTabId;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange in Dispose and read through Volatile.Read in RequireOpen.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Creations that hold a budget slot but have not registered a tab yet, so concurrent calls
    /// cannot together pass MaximumTabs.
    /// </summary>
    private int _creating;

    public NodeEnterpriseBrowserTabScope(
        IBrowserTabManager inner,
        TalletixBrowserNavigationPolicy navigationPolicy,
        NodeEnterpriseDiscoveryInvocationGuard? invocation = null)
    {
        _inner = inner;
        _navigationPolicy = navigationPolicy;
        _invocation = invocation;
        // Tabs closed directly on the inner manager leave the owned set through this handler;
        // Dispose unsubscribes it.
        _inner.TabClosed += HandleInnerTabClosed;
    }

    public string? ActiveTabId
    {
        get
        {
            lock (_sync)
            {
                return IsOwnedAndPresent(_activeTabId)
                    ? _activeTabId
                    : null;
            }
        }
    }

    public bool RedirectsBlocked
    {
        // Reads and writes the redirect setting of the active owned tab only; throws when there is
        // none or the inner manager has no redirect policy.
        get => RedirectPolicy()
            .AreRedirectsBlocked(ResolveOwnedTabId(null));
        set => RedirectPolicy()
            .SetRedirectsBlocked(ResolveOwnedTabId(null), value);
    }

    public int Count
    {
        get
        {
            // Counts only owned tabs that the inner manager still holds, so it can be lower than
            // the set's size.
            lock (_sync)
                return _ownedTabIds.Count(IsOwnedAndPresent);
        }
    }

    public event Action<BrowserTabInfo>? TabCreated;
    public event Action<BrowserTabInfo>? TabInitialized;
    public event Action<BrowserTabInfo>? TabClosing;
    public event Action<string>? TabClosed;
    public event Action<string?>? ActiveTabChanged;

    public Task<BrowserTabInfo> CreateTabAsync(
        string? name = null,
        TabOrigin origin = TabOrigin.User)
    {
        // Without a guard the conditional call yields null and creation runs directly.
        return _invocation?.RunAsync(
            () => CreateOwnedTabAsync(name, origin))
            ?? CreateOwnedTabAsync(name, origin);
    }

    private async Task<BrowserTabInfo> CreateOwnedTabAsync(
        string? name,
        TabOrigin origin)
    {
        if (_invocation is not null)
            await _invocation.RequireAsync().ConfigureAwait(false);

        lock (_sync)
        {
            RequireOpen();
            // Example: MaximumTabs 2 with one owned tab and one creation pending gives 1 + 1 >= 2,
            // so the call throws.
            if (_invocation is not null
                && _ownedTabIds.Count + _creating
                >= _invocation.MaximumTabs)
            {
                throw new InvalidOperationException(
                    "The discovery invocation has reached its concurrent tab budget.");
            }

            // The reservation is released either by OnCreated on registration or by the finally
            // block if no tab was ever registered.
            _creating++;
        }

        BrowserTabInfo? tab = null;
        var registered = false;
        // Rejects a second call, a blank id, a tab object that is not the one the inner manager
        // holds under that id, or an id already owned.
        void OnCreated(BrowserTabInfo created)
        {
            lock (_sync)
            {
                if (registered
                    || string.IsNullOrWhiteSpace(created.Id)
                    || !ReferenceEquals(
                        _inner.GetTab(created.Id),
                        created)
                    || _ownedTabIds.Contains(created.Id))
                {
                    throw new InvalidOperationException(
                        "Browser creation returned invalid ownership.");
                }

                tab = created;
                _ownedTabIds.Add(created.Id);
                registered = true;
                _creating--;
                // Checked after the tab is recorded, so if the lease closed meanwhile the throw
                // reaches the catch block, which closes the new tab.
                RequireOpen();
                _activeTabId = created.Id;
            }
        }
        try
        {
            // The scoped factory gets the policy and the callback so the tab is policed and
            // registered during its own creation; its returned object must be the one registered.
            if (_inner is IBrowserScopedTabFactory scoped)
            {
                var created = await scoped
                    .CreateScopedTabAsync(
                        _navigationPolicy,
                        OnCreated,
                        name,
                        origin,
                        _invocation?.Token
                            ?? CancellationToken.None)
                    .ConfigureAwait(false);
                if (!ReferenceEquals(created, tab))
                    throw new InvalidOperationException(
                        "Browser creation changed its registered tab identity.");
            }
            else
            {
                // The unscoped path is allowed only without a guard, and it sets the navigation
                // policy after the tab already exists.
                if (_invocation is not null)
                    throw new InvalidOperationException(
                        "Browser discovery requires scoped tab creation.");
                var created = await _inner.CreateTabAsync(name, origin)
                    .ConfigureAwait(false);
                tab = created;
                NavigationPolicies().SetNavigationPolicy(
                    tab.Id,
                    _navigationPolicy);
                OnCreated(tab);
            }

            if (tab is null)
            {
                throw new InvalidOperationException(
                    "Browser creation did not register its tab.");
            }
            // The awaits above may span cancellation or disposal, so both are checked again before
            // any event is raised.
            if (_invocation is not null)
                await _invocation.RequireAsync().ConfigureAwait(false);
            RequireOpen();
            TabCreated?.Invoke(tab);
            // TabInitialized fires here only if the tab is already ready.
            if (_inner.IsTabReady(tab.Id))
                TabInitialized?.Invoke(tab);
            ActiveTabChanged?.Invoke(tab.Id);
            return tab;
        }
        catch
        {
            // If the tab cannot be closed, this cleanup exception replaces the original one; the
            // policy and ownership are cleared only once the tab is gone.
            if (tab is not null && _inner.GetTab(tab.Id) is not null)
            {
                _inner.CloseTab(tab.Id);
                if (_inner.GetTab(tab.Id) is not null)
                {
                    throw new InvalidOperationException(
                        "Browser creation cleanup did not close its owned tab.");
                }
            }

            if (tab is not null && _inner.GetTab(tab.Id) is null)
            {
                NavigationPolicies().ClearNavigationPolicy(
                    tab.Id);
                RemoveOwned(tab.Id);
            }

            throw;
        }
        finally
        {
            // Runs on success and failure alike; registered guards against decrementing twice.
            lock (_sync)
            {
                if (!registered)
                    _creating--;
            }
        }
    }

    public void CloseTab(string tabId)
    {
        // Throws for a tab that is unowned or already gone from the inner manager.
        RequireOwned(tabId);
        var tab = _inner.GetTab(tabId);
        if (tab is not null)
            TabClosing?.Invoke(tab);
        _inner.CloseTab(tabId);
        if (_inner.GetTab(tabId) is not null)
        {
            throw new InvalidOperationException(
                "Browser tab cleanup did not close its owned tab.");
        }

        // If the inner TabClosed handler already removed the id, this call returns without raising
        // events a second time.
        RemoveOwned(tabId);
    }

    public void CloseAllTabsNoCreate()
    {
        // Iterates a snapshot because each close removes ids from the set; the first failing close
        // stops the loop.
        foreach (var id in OwnedTabIds())
            CloseTab(id);
    }

    public void SetActiveTab(string? tabId)
    {
        // Rejects null too, so clearing the active tab this way throws.
        RequireOwned(tabId);
        _inner.SetActiveTab(tabId);
        lock (_sync)
            _activeTabId = tabId;
        ActiveTabChanged?.Invoke(tabId);
    }

    public BrowserTabInfo? GetTab(string? tabId)
    {
        RequireOpen();
        // Unowned ids yield null instead of throwing.
        return tabId is not null && IsOwned(tabId)
            ? _inner.GetTab(tabId)
            : null;
    }

    public BrowserTabInfo? GetActiveTab()
    {
        var id = ActiveTabId;
        return id is null ? null : _inner.GetTab(id);
    }

    public IEnumerable<string> GetAllTabIds() => OwnedTabIds();

    public IEnumerable<BrowserTabInfo> GetAllTabs()
    {
        // Materialised so callers get a fixed list, skipping owned ids the inner manager no longer
        // holds.
        return OwnedTabIds()
            .Select(_inner.GetTab)
            .Where(tab => tab is not null)
            .Cast<BrowserTabInfo>()
            .ToArray();
    }

    public bool IsTabReady(string? tabId)
    {
        var id = ResolveOwnedTabId(tabId);
        return _inner.IsTabReady(id);
    }

    public void MoveTab(string tabId, int index)
    {
        RequireOwned(tabId);
        _inner.MoveTab(tabId, index);
    }

    public void SetViewportByName(
        string? tabId,
        string presetName)
    {
        _inner.SetViewportByName(
            ResolveOwnedTabId(tabId),
            presetName);
    }

    public void SetViewportByDimensions(
        string? tabId,
        int width,
        int height)
    {
        _inner.SetViewportByDimensions(
            ResolveOwnedTabId(tabId),
            width,
            height);
    }

    public BrowserViewportInfo GetViewport(string? tabId)
    {
        var id = ResolveOwnedTabId(tabId);
        return _inner.GetViewport(id);
    }

    internal string ResolveOwnedTabId(string? tabId)
    {
        RequireOpen();
        // A null or whitespace id falls back to the active owned tab, for example "" resolves to
        // ActiveTabId.
        var resolved = string.IsNullOrWhiteSpace(tabId)
            ? ActiveTabId
            : tabId;
        if (resolved is null)
        {
            throw new InvalidOperationException(
                "Enterprise browser lease has no active owned tab.");
        }

        RequireOwned(resolved);
        return resolved;
    }

    /// <summary>
    /// Unsubscribes only once, yet every call runs the cleanup loop again, so a later Dispose
    /// retries tabs still open. Each failure is collected and the loop goes on; they are thrown
    /// together at the end.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _inner.TabClosed -= HandleInnerTabClosed;

        List<Exception>? failures = null;
        foreach (var id in OwnedTabIds())
        {
            try
            {
                if (_inner.GetTab(id) is not null)
                {
                    _inner.CloseTab(id);
                    if (_inner.GetTab(id) is not null)
                    {
                        throw new InvalidOperationException(
                            "Browser tab cleanup did not close its owned tab.");
                    }

                    if (_inner.GetTab(id) is null
                        && _inner is IBrowserTabNavigationPolicyRegistry policies)
                    {
                        policies.ClearNavigationPolicy(id);
                    }
                }
            }
            catch (Exception exception)
            {
                (failures ??= []).Add(exception);
            }

            // An id stays owned while its tab exists, so a failed close remains visible for a
            // retry.
            if (_inner.GetTab(id) is null)
                RemoveOwned(id);
        }

        if (failures is not null)
        {
            throw new AggregateException(
                "Enterprise owned-tab cleanup did not finish.",
                failures);
        }
    }

    private void RequireOwned(string? tabId)
    {
        RequireOpen();
        if (string.IsNullOrWhiteSpace(tabId)
            || !IsOwned(tabId)
            || _inner.GetTab(tabId) is null)
        {
            throw new InvalidOperationException(
                "Browser tab is not owned by the Enterprise lease.");
        }
    }

    private void RequireOpen()
    {
        // Also fails when the guard reports that its invocation source is no longer open.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        _invocation?.RequireSourceOpen();
    }

    private IBrowserTabRedirectPolicy RedirectPolicy()
    {
        return _inner as IBrowserTabRedirectPolicy
            ?? throw new InvalidOperationException(
                "The browser host does not support exact-tab redirect policy.");
    }

    private IBrowserTabNavigationPolicyRegistry NavigationPolicies()
    {
        return _inner as IBrowserTabNavigationPolicyRegistry
            ?? throw new InvalidOperationException(
                "The browser host does not support exact-tab navigation policy.");
    }

    private bool IsOwned(string tabId)
    {
        lock (_sync)
            return _ownedTabIds.Contains(tabId);
    }

    private bool IsOwnedAndPresent(string? tabId)
    {
        // Takes no lock itself; callers hold _sync.
        return tabId is not null
            && _ownedTabIds.Contains(tabId)
            && _inner.GetTab(tabId) is not null;
    }

    private string[] OwnedTabIds()
    {
        lock (_sync)
            return [.. _ownedTabIds];
    }

    private void HandleInnerTabClosed(string tabId)
    {
        // Closures of tabs owned by others are ignored.
        if (!IsOwned(tabId))
            return;
        RemoveOwned(tabId);
    }

    private void RemoveOwned(string tabId)
    {
        var activeChanged = false;
        lock (_sync)
        {
            // A repeated removal returns quietly and raises no events.
            if (!_ownedTabIds.Remove(tabId))
                return;
            if (string.Equals(
                _activeTabId,
                tabId,
                StringComparison.Ordinal))
            {
                // The new active tab is the first owned tab still present in set enumeration
                // order, or null when there is none.
                _activeTabId = _ownedTabIds
                    .FirstOrDefault(id => _inner.GetTab(id) is not null);
                activeChanged = true;
            }
        }

        // Events are raised outside the lock, so handlers can call back into the lease.
        TabClosed?.Invoke(tabId);
        if (activeChanged)
            ActiveTabChanged?.Invoke(ActiveTabId);
    }
}

/// <summary>
/// Allows about:blank, plus http and https URLs without user info whose normalised host equals the
/// configured target domain.
/// </summary>
internal sealed class NodeEnterpriseTargetDomainNavigationPolicy(
    string targetDomain) : TalletixBrowserNavigationPolicy
{
    /// <summary>
    /// The argument must already equal its normalised form; any input that TryNormalize rejects or
    /// changes throws.
    /// </summary>
    private readonly string _targetDomain =
        Talletix.Semantics.Execution.CampaignTargetDomain
            .TryNormalize(
                targetDomain,
                out var normalized)
        && string.Equals(
            targetDomain,
            normalized,
            StringComparison.Ordinal)
            ? normalized
            : throw new ArgumentException(
                "Enterprise browser target domain must be canonical.",
                nameof(targetDomain));

    public bool IsNavigationAllowed(string url)
    {
        if (string.Equals(
            url,
            "about:blank",
            StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // IdnHost gives the ASCII form of an internationalised host before normalisation;
        // unparsable URLs, other schemes and URLs carrying credentials are refused.
        if (!Uri.TryCreate(
            url,
            UriKind.Absolute,
            out var uri)
            || uri.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !Talletix.Semantics.Execution.CampaignTargetDomain
                .TryNormalize(
                    uri.IdnHost,
                    out var host))
        {
            return false;
        }

        // Exact ordinal match of normalised hosts.
        return string.Equals(
            host,
            _targetDomain,
            StringComparison.Ordinal);
    }
}
