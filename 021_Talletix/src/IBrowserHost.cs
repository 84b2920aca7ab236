/*
 * Declares a tab-hosting contract: listing, creating, closing and activating tabs, checking
 * whether a tab is ready, and reading a tab's viewport or setting it by preset name or by pixel
 * dimensions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talletix;

public interface IBrowserHost
{
    string? ActiveTabId { get; }
    int Count { get; }

    IReadOnlyList<BrowserTabInfo> GetTabs();
    Task<BrowserTabInfo> CreateTabAsync(string? name = null, TabOrigin origin = TabOrigin.User);
    void CloseTab(string tabId);
    void CloseAllTabsNoCreate();
    void ActivateTab(string tabId);
    BrowserTabInfo? GetTab(string tabId);
    BrowserTabInfo? GetActiveTab();
    bool IsTabReady(string tabId);
    BrowserViewportInfo? GetViewport(string tabId);
    void SetViewportByName(string tabId, string presetName);
    void SetViewportByDimensions(string tabId, int width, int height);
}
