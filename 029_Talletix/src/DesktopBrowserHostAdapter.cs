namespace Talletix;

/// <summary>
/// The browser host that Remote Ops and the hosted API see, over the tab manager of the running
/// app: the same tabs, ids and viewports.
/// </summary>
public sealed class DesktopBrowserHostAdapter : IBrowserHost
{
    private readonly IBrowserTabManager _tabs;

    public DesktopBrowserHostAdapter(IBrowserTabManager tabs)
    {
        _tabs = tabs;
    }

    public string? ActiveTabId => _tabs.ActiveTabId;
    public int Count => _tabs.Count;

    public IReadOnlyList<BrowserTabInfo> GetTabs() => _tabs.GetAllTabs().ToList();
    public Task<BrowserTabInfo> CreateTabAsync(string? name = null, TabOrigin origin = TabOrigin.User) => _tabs.CreateTabAsync(name, origin);
    public void CloseTab(string tabId) => _tabs.CloseTab(tabId);
    public void CloseAllTabsNoCreate() => _tabs.CloseAllTabsNoCreate();
    public void ActivateTab(string tabId) => _tabs.SetActiveTab(tabId);
    public BrowserTabInfo? GetTab(string tabId) => _tabs.GetTab(tabId);
    public BrowserTabInfo? GetActiveTab() => _tabs.GetActiveTab();
    public bool IsTabReady(string tabId) => _tabs.IsTabReady(tabId);
    public BrowserViewportInfo? GetViewport(string tabId) => _tabs.GetViewport(tabId);
    public void SetViewportByName(string tabId, string presetName) => _tabs.SetViewportByName(tabId, presetName);
    public void SetViewportByDimensions(string tabId, int width, int height) => _tabs.SetViewportByDimensions(tabId, width, height);
}
