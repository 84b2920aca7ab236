using System.Collections.Concurrent;
using Talletix.Data;
using Talletix.Services;
using Talletix.Services.RemoteView;
using Microsoft.Web.WebView2.Core;

namespace Talletix;

/// <summary>
/// Manages multiple browser tabs with concurrent access support.
/// </summary>
public class BrowserTabManager : IBrowserTabManager, IBrowserSurfaceAccessor, IWebView2TabAccessor, IRemoteViewLocalIndicator
{
    /// <summary>
    /// Tab info and surface are stored under the same id; every add and remove path keeps the two
    /// dictionaries in step.
    /// </summary>
    private readonly ConcurrentDictionary<string, BrowserTabInfo> _tabs = new();
    /// <summary>
    /// Made on first use rather than in the constructor: the surface type is a WPF control, so a
    /// host without WPF (the Linux tests) can still build the manager and the services over it.
    /// </summary>
    private ConcurrentDictionary<string, BrowserTabControl>? _surfaceMap;
    private ConcurrentDictionary<string, BrowserTabControl> _surfaces => LazyInitializer.EnsureInitialized(ref _surfaceMap);
    /// <summary>
    /// Only touched from code run through UIDispatcher (ActiveTabId setter, CloseTab), since List
    /// is not thread-safe unlike the two dictionaries above.
    /// </summary>
    private readonly List<string> _mruOrder = new(); // Most-recently-used order (front = most recent)
    private readonly IBrowserSurfaceFactory _surfaceFactory;
    private readonly IViewportRuntimeService _viewportRuntime;
    private Func<Task<CoreWebView2Environment>>? _getEnvironment;
    private int _tabCounter = 0;
    private string? _activeTabId;
	private bool _redirectsBlocked;
	public bool RedirectsBlocked
	{
		get => _redirectsBlocked;
		set
		{
			// The event fires on every assignment, even when the value is unchanged.
			_redirectsBlocked = value;
			RedirectsBlockedChanged?.Invoke(value);
		}
	}
	public event Action<bool>? RedirectsBlockedChanged;

	public event Action<BrowserTabInfo>? TabCreated;
    public event Action<BrowserTabInfo>? TabInitialized;
    public event Action<BrowserTabInfo>? TabClosing;
    public event Action<string>? TabClosed;
    public event Action<string?>? ActiveTabChanged;

    public BrowserTabManager()
        : this(new WpfBrowserSurfaceFactory(new ViewportRuntimeService(), new WebViewViewportEmulationService(new ViewportEmulationService()), BrowserSurfaceFeatureOptions.Node, null, null), new ViewportRuntimeService())
    {
    }

    public BrowserTabManager(IBrowserSurfaceFactory surfaceFactory, IViewportRuntimeService viewportRuntime)
    {
        _surfaceFactory = surfaceFactory;
        _viewportRuntime = viewportRuntime;
    }

    public string? ActiveTabId
    {
        get => _activeTabId;
        private set
        {
            // Reassigning the current id is a no-op, so neither ActiveTabChanged nor an MRU
            // reorder happens.
            if (_activeTabId != value)
            {
                _activeTabId = value;
                ActiveTabChanged?.Invoke(value);
                // Track MRU order
                if (value != null)
                {
                    // Remove-then-insert keeps each id once in the list; a null value (no active
                    // tab) leaves the order as it was.
                    _mruOrder.Remove(value);
                    _mruOrder.Insert(0, value);
                }
            }
        }
    }

    /// <summary>
    /// Initialize the tab manager with WebView2 environment.
    /// </summary>
    public void Initialize(Func<Task<CoreWebView2Environment>> getEnvironment)
    {
        _getEnvironment = getEnvironment;
    }

    private Func<Task<CoreWebView2Environment>> RequireEnvironmentFactory()
        => _getEnvironment ?? throw new InvalidOperationException("BrowserTabManager has not been initialized");

    /// <summary>
    /// Create a new browser tab (async for WebView2 initialization).
    /// </summary>
    public async Task<BrowserTabInfo> CreateTabAsync(string? name = null, TabOrigin origin = TabOrigin.User)
    {
        return await UIDispatcher.RunAsync(async () =>
        {
            // Ids are "tab_" plus the first 8 hex digits of a GUID, e.g. "tab_3f2a9c01"; the name
            // counter is separate from the id.
            var id = "tab_" + Guid.NewGuid().ToString("N")[..8];
            var tabInfo = new BrowserTabInfo
            {
                Id = id,
                Name = name ?? $"Tab #{_tabCounter++}",
                Origin = origin
            };

            // The surface and both dictionary entries exist before TabCreated fires, so handlers
            // can already look the tab up.
            var tabControl = _surfaceFactory.CreateSurface(tabInfo, this);
            _surfaces[id] = tabControl;
            _tabs[id] = tabInfo;
            
            // Set as active if this is the first tab
            if (_tabs.Count == 1)
            {
                ActiveTabId = id;
            }

            TabCreated?.Invoke(tabInfo);

            // Initialize WebView2 asynchronously
            try
            {
	            // Throws InvalidOperationException if Initialize was never called, which the catch
	            // below turns into closing the new tab.
	            var environment = await RequireEnvironmentFactory()();
                await _surfaceFactory.InitializeSurfaceAsync(tabControl, environment, tabInfo);
	            TabInitialized?.Invoke(tabInfo);
                return tabInfo;
            }
            catch
            {
                // Remove the broken tab on init failure
                CloseTab(id);
                throw;
            }
        });
    }

    /// <summary>
    /// Close a tab by ID.
    /// </summary>
    public void CloseTab(string tabId)
    {
        UIDispatcher.Run(() =>
        {
            // An unknown or already-closed id is ignored, which makes repeated closes harmless.
            if (_tabs.TryRemove(tabId, out var tab))
            {
                _mruOrder.Remove(tabId);
                // TabClosing fires while the surface still exists; TabClosed fires only after it
                // has been disposed.
                TabClosing?.Invoke(tab);

                if (_surfaces.TryRemove(tabId, out var tabControl))
                {
                    tabControl.Dispose();
                }

                TabClosed?.Invoke(tabId);

                // Switch to another tab if this was active
                if (ActiveTabId == tabId)
                {
                    // Falls back to the dictionary's first key, not the most recent tab in MRU
                    // order; becomes null once the last tab is gone.
                    ActiveTabId = _tabs.Keys.FirstOrDefault();
                }
            }
        });
    }

    /// <summary>
    /// Set the active tab.
    /// </summary>
    public void SetActiveTab(string tabId)
    {
        UIDispatcher.Run(() =>
        {
            // Unknown ids are ignored without any error.
            if (_tabs.ContainsKey(tabId))
            {
                ActiveTabId = tabId;
            }
        });
    }

    /// <summary>
    /// Get tab info by ID.
    /// </summary>
    public BrowserTabInfo? GetTab(string tabId)
    {
        return _tabs.TryGetValue(tabId, out var tab) ? tab : null;
    }

    /// <summary>
    /// Get the currently active tab.
    /// </summary>
    public BrowserTabInfo? GetActiveTab()
    {
        return ActiveTabId != null ? GetTab(ActiveTabId) : null;
    }

    /// <summary>
    /// Get all tab IDs.
    /// </summary>
    public IEnumerable<string> GetAllTabIds()
    {
        // Returns the live key collection rather than a snapshot; callers that close tabs while
        // iterating take a ToList copy first.
        return _tabs.Keys;
    }

    /// <summary>
    /// Get all tabs.
    /// </summary>
    public IEnumerable<BrowserTabInfo> GetAllTabs()
    {
        return _tabs.Values;
    }

    /// <summary>
    /// Get all tabs ordered by most-recently-used (active tab first, then descending access order).
    /// </summary>
    public IEnumerable<BrowserTabInfo> GetTabsByMru()
    {
        // Copy tabs once, yield them in MRU order, then append remaining
        var remaining = new Dictionary<string, BrowserTabInfo>(_tabs);
        foreach (var id in _mruOrder)
        {
            if (remaining.Remove(id, out var tab)) yield return tab;
        }
        // Append any tabs not tracked in MRU (defensive — shouldn't normally happen)
        foreach (var tab in remaining.Values)
            yield return tab;
    }

    /// <summary>
    /// Get the total number of tabs.
    /// </summary>
    public int Count => _tabs.Count;

    /// <summary>
    /// Get the browser surface for a tab.
    /// </summary>
    public BrowserTabControl? GetSurfaceForTab(string? tabId)
    {
        // A null id means the active tab; null comes back when there is no active tab or no
        // surface for the id.
        var id = tabId ?? ActiveTabId;
        return id != null && _surfaces.TryGetValue(id, out var surface) ? surface : null;
    }

	/// <summary>
	/// Get the active surface as a single abstraction.
	/// Prefer this over separate active WebView / DocumentHost / PopupCoordinator lookups.
	/// </summary>
	public BrowserTabControl? GetActiveSurface()
		=> GetSurfaceForTab(null);
	public void SetRemoteViewIndicator(string tabId, bool visible, bool inputEnabled)
	{
		UIDispatcher.Run(() =>
		{
			if (_surfaces.TryGetValue(tabId, out var surface))
				surface.SetRemoteViewIndicator(visible, inputEnabled);
		});
	}

    public CoreWebView2? GetWebViewForTab(string? tabId)
    {
        return GetSurfaceForTab(tabId)?.WebView?.CoreWebView2;
    }

    /// <summary>
    /// Get the active WebView2.
    /// </summary>
    public CoreWebView2? GetActiveWebView()
    {
        return GetActiveSurface()?.WebView?.CoreWebView2;
    }

    /// <summary>
    /// Check if a tab is ready.
    /// Returns true if the tab exists and has an initialized WebView.
    /// </summary>
    public bool IsTabReady(string tabId)
    {
        // False while WebView2 initialization is still pending, as well as for unknown ids.
        return GetWebViewForTab(tabId) != null;
    }

    /// <summary>
    /// Get the BrowserTabInfo that owns the given CoreWebView2.
    /// </summary>
    public BrowserTabInfo? GetTabForWebView(CoreWebView2 webView)
    {
        // Linear scan over all surfaces; ids whose surface has no CoreWebView2 yet never match.
        foreach (var (id, surface) in _surfaces)
        {
            if (surface.WebView?.CoreWebView2 == webView)
                return GetTab(id);
        }
        return null;
    }

    // === Convenience Methods (aliases for common operations) ===

    /// <summary>
    /// Request to move a tab to a specific index - triggers panel ordering update.
    /// </summary>
    public event Action<string, int>? TabMoved;

    /// <summary>
    /// Move a tab to a specific index in the tab strip via remote API.
    /// </summary>
    public void MoveTab(string tabId, int index)
    {
        UIDispatcher.Run(() =>
        {
            // Thrown inside the dispatcher callback, so whether the caller sees it depends on how
            // UIDispatcher.Run propagates exceptions.
            if (!_tabs.ContainsKey(tabId))
                throw new InvalidOperationException($"Tab '{tabId}' not found");
            // Only raises the event; the manager keeps no strip order of its own, and the index is
            // passed on unchecked.
            TabMoved?.Invoke(tabId, index);
        });
    }

    /// <summary>
    /// Create a new tab (synchronous wrapper for CreateTabAsync).
    /// This is fire-and-forget - the tab creation happens asynchronously.
    /// </summary>
    public bool NewTab()
    {
        // The returned task is discarded, so initialization failures are never observed here.
        _ = CreateTabAsync();
        return true;
    }

    /// <summary>
    /// Close the currently active tab.
    /// If only one tab exists, creates a new tab first.
    /// </summary>
    public bool CloseActiveTab()
    {
        var activeId = ActiveTabId;
        if (activeId != null)
        {
            // If this is the last tab, create a new one first
            if (Count == 1)
            {
                _ = CreateTabAsync();
            }
            CloseTab(activeId);
        }
        return true;
    }

    /// <summary>
    /// Close all tabs.
    /// </summary>
	public bool CloseAllTabs()
	{
		// The id snapshot is taken before the new tab is started, so the new tab is not closed by
		// the loop.
		var ids = GetAllTabIds().ToList();
		// Create a new tab first so we never run with zero tabs (race-safe)
		_ = CreateTabAsync();
		foreach (var id in ids)
		{
			CloseTab(id);
		}
		return true;
	}

    public void CloseAllTabsNoCreate()
    {
        UIDispatcher.Run(() =>
        {
            // The ToList copy is required because CloseTab mutates _tabs during the loop.
            foreach (var id in GetAllTabIds().ToList())
                CloseTab(id);
        });
    }

    /// <summary>
    /// Switch to the next tab.
    /// </summary>
    public bool NextTab()
    {
        // Order follows the dictionary's key enumeration, which is neither creation nor MRU order.
        var ids = GetAllTabIds().ToList();
        if (ids.Count > 0)
        {
            // If no tab is active, IndexOf returns -1, so Next lands on index 0 and Prev on the
            // last index; e.g. with 3 tabs, (-1 - 1 + 3) % 3 = 1.
            var currentIndex = ids.IndexOf(ActiveTabId ?? "");
            var nextIndex = (currentIndex + 1) % ids.Count;
            SetActiveTab(ids[nextIndex]);
        }
        return true;
    }

    /// <summary>
    /// Switch to the previous tab.
    /// </summary>
    public bool PrevTab()
    {
        var ids = GetAllTabIds().ToList();
        if (ids.Count > 0)
        {
            var currentIndex = ids.IndexOf(ActiveTabId ?? "");
            // Adding Count before the modulo keeps the index non-negative; e.g. index 0 of 4 gives
            // (0 - 1 + 4) % 4 = 3.
            var prevIndex = (currentIndex - 1 + ids.Count) % ids.Count;
            SetActiveTab(ids[prevIndex]);
        }
        return true;
    }

    /// <summary>
    /// Focus the address bar of the active tab.
    /// </summary>
    public bool FocusAddressBar()
    {
        UIDispatcher.Run(() =>
        {
            var ctrl = GetActiveSurface();
            ctrl?.FocusAddressBar();
        });
        return true;
    }

    /// <summary>
    /// Set the viewport for a tab by preset name.
    /// </summary>
    public void SetViewportByName(string? tabId, string presetName)
    {
        UIDispatcher.Run(() =>
        {
            // Both lookups fall back to the active tab when tabId is null; an unknown preset name
            // leaves the viewport unchanged.
            var tab = tabId != null ? GetTab(tabId) : GetActiveTab();
            var surface = GetSurfaceForTab(tabId);
            if (tab == null || surface == null) return;
            
            var preset = _viewportRuntime.FindPresetByName(presetName);
            if (preset != null)
            {
                surface.SetViewport(preset);
            }
        });
    }

    /// <summary>
    /// Set the viewport for a tab by dimensions (non-positive dimensions select the native viewport).
    /// </summary>
    public void SetViewportByDimensions(string? tabId, int width, int height)
    {
        UIDispatcher.Run(() =>
        {
            var surface = GetSurfaceForTab(tabId);
            if (surface == null) return;

            if (width <= 0 || height <= 0)
            {
                surface.SetViewport(ViewportPreset.Native);
                return;
            }

            surface.SetViewport(_viewportRuntime.ResolvePresetByDimensions(width, height));
        });
    }

	    /// <summary>
    /// Get the viewport for a tab.
    /// </summary>
    public BrowserViewportInfo? GetViewport(string? tabId)
    {
        var tab = tabId != null ? GetTab(tabId) : GetActiveTab();
        // A null Viewport means no preset was set, and in that case no info object is built.
        return tab?.Viewport == null ? null : _viewportRuntime.CreateInfo(tab);
    }

    /// <summary>
    /// Get all available viewport preset names.
    /// </summary>
    public static string[] GetViewportPresets()
    {
        // A new service is created on each call, so the instance's _viewportRuntime is not used.
        return new ViewportRuntimeService().GetPresetNames();
    }

    /// <summary>
    /// Restores tabs from persisted session data.
    /// Creates tabs with their original IDs, URLs and viewport presets.
    /// </summary>
    public async Task RestoreTabsAsync(List<BrowserTabState> states)
    {
        string? activeRestoreId = null;

        foreach (var state in states)
        {
            try
            {
                // Entries without an id or name are skipped rather than given generated values.
                if (string.IsNullOrEmpty(state.Id) || string.IsNullOrEmpty(state.Name))
                    continue;

                var tabInfo = new BrowserTabInfo
                {
                    Id = state.Id,
                    Name = state.Name,
                    Url = state.Url ?? ""
                };

                // Restore viewport preset by name (before WebView2 init so ResolveEffectiveBounds can use it)
                if (!string.IsNullOrEmpty(state.ViewportName))
                {
                    var preset = ViewportPreset.CommonPresets
                        .FirstOrDefault(p => p.Name == state.ViewportName);
                    if (preset != null)
                    {
                        tabInfo.Viewport = preset;
                    }
                    else if (state.ViewportWidth > 0 && state.ViewportHeight > 0)
                    {
                        tabInfo.Viewport = new ViewportPreset(state.ViewportName, state.ViewportWidth, state.ViewportHeight);
                    }
                }

                var tabControl = _surfaceFactory.CreateSurface(tabInfo, this);
                // A saved id that matches an existing tab overwrites its entries without disposing
                // the old surface.
                _surfaces[state.Id] = tabControl;
                _tabs[state.Id] = tabInfo;

                if (state.IsActive)
                    activeRestoreId = state.Id;

                // Notify subscribers BEFORE async init (so they can subscribe to OnTabCreated in time)
                TabCreated?.Invoke(tabInfo);

                // Must await WebView2 initialization because GetWebViewForTab returns null until it completes.
                try
                {
	                var environment = await RequireEnvironmentFactory()();
                    await _surfaceFactory.InitializeSurfaceAsync(tabControl, environment, tabInfo);
	                TabInitialized?.Invoke(tabInfo);
                }
                catch
                {
                    // If init fails we still want others to restore; surface will show error UI
                }

                // Restore URL after surface is ready (WebView2 may not support navigation otherwise)
                if (!string.IsNullOrEmpty(state.Url))
                {
                    GetWebViewForTab(state.Id)?.Navigate(state.Url);
                }
            }
            catch
            {
                // Skip problematic tab, continue restoring others
            }
        }

        // Prefer the tab that was active before reload; fall back to first tab
        if (activeRestoreId != null && _tabs.ContainsKey(activeRestoreId))
        {
            ActiveTabId = activeRestoreId;
        }
        else if (_tabs.Count > 0)
        {
            ActiveTabId = _tabs.Keys.First();
        }
        // Keep counter in sync with restored IDs to avoid name collisions for new tabs
        _tabCounter = _tabs.Count;
    }
}
