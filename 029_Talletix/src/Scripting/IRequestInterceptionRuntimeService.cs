using Microsoft.Web.WebView2.Core;
using Talletix.Data;

namespace Talletix.Scripting;

/// <summary>
/// Interception as the host runtime wires it: the tabs it watches, the script services its
/// intercept scripts run on, and the workspace their relative paths resolve against.
/// </summary>
public interface IRequestInterceptionRuntimeService
{
    void AttachToTab(CoreWebView2 webView, string tabId);
    void DetachFromTab(CoreWebView2 webView);
    void SetScriptServices(ScriptTaskManager taskManager, IScriptContextFactory contextFactory);
    void SetWorkspace(Workspace workspace);
}
