/*
 * Adapts an inner script host so that every script runs on a tab id passed through the tab scope's
 * ResolveOwnedTabId. Calls without a tab id pass null to that resolver. Pane control and embedded
 * scripts fail with InvalidOperationException, console logging is dropped and the layout service
 * is null.
 */
using Talletix.Scripting;

namespace Talletix.Enterprise.Node;

internal sealed class NodeEnterpriseBrowserScriptHost : IScriptHost
{
    private IScriptHost _inner;
    private NodeEnterpriseBrowserTabScope _tabs;

    public NodeEnterpriseBrowserScriptHost(IScriptHost inner, NodeEnterpriseBrowserTabScope tabs)
    {
        _inner = inner;
        _tabs = tabs;
    }

    public global::System.Threading.Tasks.Task<string> ExecuteScriptAsync(string script)
    {
        // Uses the inner host's tab-specific call, with null as the requested tab, so the tab
        // scope chooses the target.
        return _inner.ExecuteScriptOnTabAsync(_tabs.ResolveOwnedTabId(null), script);
    }

    public global::System.Threading.Tasks.Task<string> ExecuteScriptOnTabAsync(string tabId, string script)
    {
        return _inner.ExecuteScriptOnTabAsync(_tabs.ResolveOwnedTabId(tabId), script);
    }

    /// <summary>
    /// The timeout, 30000 ms unless a caller gives one, is forwarded to the inner host unchanged.
    /// </summary>
    public global::System.Threading.Tasks.Task<string> ExecuteAsyncScriptAsync(string asyncScript, int timeoutMs = 30000)
    {
        return _inner.ExecuteAsyncScriptOnTabAsync(_tabs.ResolveOwnedTabId(null), asyncScript, timeoutMs);
    }

    public global::System.Threading.Tasks.Task<string> ExecuteAsyncScriptOnTabAsync(string tabId, string asyncScript, int timeoutMs = 30000)
    {
        return _inner.ExecuteAsyncScriptOnTabAsync(_tabs.ResolveOwnedTabId(tabId), asyncScript, timeoutMs);
    }

    public global::System.Threading.Tasks.Task ExecuteEmbeddedScriptAsync(string resourceName)
    {
        // Returns a faulted task instead of throwing, so the error surfaces when the caller awaits
        // the task.
        return global::System.Threading.Tasks.Task.FromException(Unavailable());
    }

    public string GetCurrentUrl()
    {
        // Yields an empty string when there is no active tab or its Url is null.
        return _tabs.GetActiveTab()?.Url ?? string.Empty;
    }

    public IBrowserTabManager GetBrowserTabManager()
    {
        return _tabs;
    }

    public IDocumentLayoutService GetLayoutService()
    {
        return null;
    }

    /// <summary>
    /// These pane methods throw at once, unlike ExecuteEmbeddedScriptAsync, which fails through its
    /// task.
    /// </summary>
    public void ShowPane(string paneName) { throw Unavailable(); }

    public void HidePane(string paneName) { throw Unavailable(); }

    public void TogglePane(string paneName) { throw Unavailable(); }

    public void FocusPane(string paneName) { throw Unavailable(); }

    /// <summary>
    /// Both logging overloads discard their input.
    /// </summary>
    public void LogToConsole(string level, string message)
    {
    }

    public void LogToConsole(string level, string message, string taskId)
    {
    }

    private static global::System.InvalidOperationException Unavailable()
    {
        return new global::System.InvalidOperationException(
            "Interactive host control is not available in an Enterprise browser lease runtime.");
    }
}
