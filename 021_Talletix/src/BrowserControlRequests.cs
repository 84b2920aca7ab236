/*
 * Keeps per-tab browser navigation and redirect rules in concurrent maps keyed by exact tab id.
 * Navigation checks look up the tab's registered policy. A tab with no policy is allowed, and a
 * null URL or a policy that throws is denied. Redirect blocking combines one global switch with a
 * per-tab set, so either one can block a tab. Clear methods ignore blank ids instead of throwing.
 */
namespace Talletix;

/// <summary>
/// Attaches navigation authorization to an existing browser tab.
/// </summary>
public interface IBrowserTabNavigationPolicyRegistry
{
    bool HasNavigationPolicy(string tabId);

    /// <summary>
    /// Evaluates the protected-tab policy. Tabs without a registered policy allow navigation.
    /// </summary>
    bool IsNavigationAllowed(string tabId, string url);

    void SetNavigationPolicy(string tabId, IBrowserNavigationPolicy policy);

    void ClearNavigationPolicy(string tabId);
}

/// <summary>
/// Controls same-document redirect blocking per browser tab.
/// </summary>
public interface IBrowserTabRedirectPolicy
{
    bool AreRedirectsBlocked(string tabId);

    void SetRedirectsBlocked(string tabId, bool blocked);
}

/// <summary>
/// Thread-safe ownership of navigation policies keyed by browser tab id.
/// </summary>
internal sealed class BrowserTabNavigationPolicyRegistryState
{
    /// <summary>
    /// Ordinal comparison makes ids that differ only in case separate tabs, and SetPolicy replaces
    /// any earlier policy for the same id.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IBrowserNavigationPolicy> _policies =
        new(StringComparer.Ordinal);

    public bool HasPolicy(string tabId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tabId);
        return _policies.ContainsKey(tabId);
    }

    public bool IsNavigationAllowed(string tabId, string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tabId);
        if (url is null)
            return false;
        // A tab with no registered policy counts as unprotected, so an unregistered "tab-1" may
        // navigate to any non-null URL.
        if (!_policies.TryGetValue(tabId, out var policy))
            return true;
        // Any exception from the policy counts as a denial, so the error never reaches the caller.
        try
        {
            return policy.IsNavigationAllowed(url);
        }
        catch
        {
            return false;
        }
    }

    public void SetPolicy(string tabId, IBrowserNavigationPolicy policy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tabId);
        ArgumentNullException.ThrowIfNull(policy);
        _policies[tabId] = policy;
    }

    public void ClearPolicy(string tabId)
    {
        // Blank ids are silently ignored here, unlike in the other members, so cleanup calls never
        // throw.
        if (!string.IsNullOrWhiteSpace(tabId))
            _policies.TryRemove(tabId, out _);
    }
}

/// <summary>
/// Thread-safe mutable blocking state for same-document redirect policy.
/// </summary>
internal sealed class BrowserTabRedirectPolicyState
{
    /// <summary>
    /// Only key presence matters and the stored byte is never read, so this dictionary acts as a
    /// concurrent set.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _blockedTabIds =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Kept as an int holding 0 or 1 because Interlocked.Exchange and Volatile.Read operate on int,
    /// not bool.
    /// </summary>
    private int _globalBlocked;

    public bool GlobalBlocked => System.Threading.Volatile.Read(ref _globalBlocked) != 0;

    public void SetGlobalBlocked(bool blocked) =>
        System.Threading.Interlocked.Exchange(ref _globalBlocked, blocked ? 1 : 0);

    public bool AreRedirectsBlocked(string tabId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tabId);
        // While the global flag is set, every tab reports blocked, and clearing one tab's entry
        // does not unblock it.
        return GlobalBlocked || _blockedTabIds.ContainsKey(tabId);
    }

    public void SetTabBlocked(string tabId, bool blocked)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tabId);
        if (blocked)
            _blockedTabIds[tabId] = 0;
        else
            _blockedTabIds.TryRemove(tabId, out _);
    }

    public void ClearTab(string tabId)
    {
        if (!string.IsNullOrWhiteSpace(tabId))
            _blockedTabIds.TryRemove(tabId, out _);
    }
}
