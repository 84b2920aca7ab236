/*
 * Declares a tab-management contract close to the host's tab operations, adding tab reordering,
 * enumeration of tab ids and tabs, and a settable redirect-blocking flag. It raises events as tabs
 * are created, initialized, closing or closed, and when the active tab changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talletix;

public interface IBrowserTabManager
{
    string? ActiveTabId { get; }
    bool RedirectsBlocked { get; set; }
    int Count { get; }
    Task<BrowserTabInfo> CreateTabAsync(string? name = null, TabOrigin origin = TabOrigin.User);
    void CloseTab(string tabId);
    void CloseAllTabsNoCreate();
    void SetActiveTab(string tabId);
    BrowserTabInfo? GetTab(string tabId);
    BrowserTabInfo? GetActiveTab();
    IEnumerable<string> GetAllTabIds();
    IEnumerable<BrowserTabInfo> GetAllTabs();
    bool IsTabReady(string tabId);
    void MoveTab(string tabId, int index);

    void SetViewportByName(string tabId, string presetName);
    void SetViewportByDimensions(string tabId, int width, int height);
    BrowserViewportInfo? GetViewport(string tabId);

    event Action<BrowserTabInfo>? TabCreated;
    event Action<BrowserTabInfo>? TabInitialized;
    event Action<BrowserTabInfo>? TabClosing;
    /// <summary>
    /// TabClosed carries only the tab id, while TabClosing and the creation events carry the full
    /// tab info.
    /// </summary>
    event Action<string>? TabClosed;
    event Action<string?>? ActiveTabChanged;
}
