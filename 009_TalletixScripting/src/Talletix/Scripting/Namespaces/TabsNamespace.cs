using System.ComponentModel;
using System.Text.RegularExpressions;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.tabs: opening, listing, finding and switching browser tabs.</summary>
[ScriptNamespace("tabs", "Browser tabs: open, close, list, find and switch.")]
public sealed class TabsNamespace(ScriptContext ctx)
{
    private IBrowserTabManager Tabs => ctx.TabManager!;

    /// <summary>
    /// The first tab (in enumeration order) whose field matches the pattern, tried as a
    /// case-insensitive regex; a pattern that does not compile falls back to a plain
    /// case-insensitive substring match.
    /// </summary>
    internal static BrowserTabInfo? FindTab(IBrowserTabManager tabs, string pattern, Func<BrowserTabInfo, string> fieldSelector)
    {
        Regex? regex = null;
        try { regex = new Regex(pattern, RegexOptions.IgnoreCase); } catch { }

        foreach (var tab in tabs.GetAllTabs())
        {
            var value = fieldSelector(tab);
            bool match = regex != null
                ? regex.IsMatch(value)
                : value.Contains(pattern, StringComparison.OrdinalIgnoreCase);
            if (match) return tab;
        }
        return null;
    }

    private static Dictionary<string, object?> ToDictionary(BrowserTabInfo tab, string? activeId) => new()
    {
        ["id"] = tab.Id,
        ["name"] = tab.Name ?? "",
        ["url"] = tab.Url ?? "",
        ["pageTitle"] = tab.PageTitle ?? "",
        ["isActive"] = tab.Id == activeId
    };

    /// <summary>Takes a name or an object with name; tabs opened by MCP-origin scripts are tagged as such.</summary>
    [Description("Opens a new browser tab, named by a string or { name }; returns its id.")]
    public string newBrowserTab(object? nameOrOptions = null)
    {
        var name = nameOrOptions as string ?? (nameOrOptions as Dictionary<string, object?>)?.GetValueOrDefault("name") as string;
        var tabOrigin = ctx.Origin == ScriptTaskOrigin.Mcp ? TabOrigin.Mcp : TabOrigin.UserScript;
        return Tabs.CreateTabAsync(name, tabOrigin).GetAwaiter().GetResult().Id;
    }

    /// <summary>The close is started but not awaited, so the tab may still be listed right after.</summary>
    [Description("Starts closing the tab with the given id.")]
    public void closeTab(string tabId) => Tabs.CloseTab(tabId);

    [Description("Every tab as { id, name, url, pageTitle, isActive }.")]
    public List<Dictionary<string, object?>> getTabs()
    {
        var activeId = Tabs.ActiveTabId;
        return Tabs.GetAllTabs().Select(t => ToDictionary(t, activeId)).ToList();
    }

    [Description("Makes the tab with the given id the active one; returns true.")]
    public bool setActiveBrowserTab(string tabId)
    {
        Tabs.SetActiveTab(tabId);
        return true;
    }

    [Description("The active tab's id, or null when no tab is open.")]
    public string? getActiveBrowserTab() => Tabs.ActiveTabId;

    [Description("The first tab whose URL matches the pattern (case-insensitive regex, else substring), or null.")]
    public Dictionary<string, object?>? findTabByUrl(string pattern) =>
        FindTab(Tabs, pattern, t => t.Url ?? "") is { } tab ? ToDictionary(tab, Tabs.ActiveTabId) : null;

    /// <summary>Title search falls back to the tab name when the page has no title.</summary>
    [Description("The first tab whose title (or name) matches the pattern (case-insensitive regex, else substring), or null.")]
    public Dictionary<string, object?>? findTabByTitle(string pattern) =>
        FindTab(Tabs, pattern, t => t.PageTitle ?? t.Name ?? "") is { } tab ? ToDictionary(tab, Tabs.ActiveTabId) : null;
}
