/*
 * Routes the visual host interface to two services: layout syncing and pane lookup go to the tab
 * sync service, and tab activation goes to the browser host.
 */
namespace Talletix;

/// <summary>
/// Desktop implementation of IBrowserVisualHost.
/// Wraps BrowserTabSyncService and IBrowserHost.
/// </summary>
public sealed class DesktopBrowserVisualHost : IBrowserVisualHost
{
    private readonly BrowserTabSyncService _sync;
    private readonly IBrowserHost _browserHost;

    public DesktopBrowserVisualHost(BrowserTabSyncService sync, IBrowserHost browserHost)
    {
        _sync = sync;
        _browserHost = browserHost;
    }

    public void SyncToLayout() => _sync.SyncToLayout();
    /// <summary>
    /// Yields -1 when the tab has no layout document or sits in no pane.
    /// </summary>
    public int GetCurrentPaneIndexForTab(string tabId) => _sync.GetCurrentPaneIndexForTab(tabId);
    public void Activate(string tabId) => _browserHost.ActivateTab(tabId);
}
