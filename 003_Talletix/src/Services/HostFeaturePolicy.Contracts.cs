/*
 * Names each host feature by a fixed dotted string ID, covering runtimes, scripting, workers,
 * browser, remote operations, desktop layout, local speech and clipboard, page analysis and secret
 * dialogs. The policy interface reports availability for all features or for one of them, answers
 * a yes/no check, and offers Require for callers that need a feature present.
 */
namespace Talletix.Services;

public static class HostFeatureIds
{
    public const string WorkspaceRuntime = "workspace.runtime";
    public const string WorkflowRuntime = "workflow.runtime";
    public const string Scripting = "scripting";
    public const string Workers = "workers";
    public const string BrowserWebView2 = "browser.webview2";
    public const string BrowserAutomation = "browser.automation";
    public const string RemoteOps = "remoteOps";
    public const string Mcp = "mcp";
    public const string DesktopPanes = "desktop.panes";
    public const string DesktopLayout = "desktop.layout";
    public const string LayoutHints = "layout.hints";
    public const string LocalClipboard = "local.clipboard";
    public const string LocalTts = "local.tts";
    public const string LocalStt = "local.stt";
    public const string PageDocumentProfile = "page.documentProfile";
    public const string PageVisualProfile = "page.visualProfile";
    public const string PageOcr = "page.ocr";
    public const string SecretsDialogs = "secrets.dialogs";
}

/// <summary>
/// Callers should pass HostFeatureIds constants as the id argument so that the strings match.
/// </summary>
public interface IHostFeaturePolicy
{
    IReadOnlyList<HostFeatureAvailability> GetFeatures();
    HostFeatureAvailability GetFeature(string id);
    bool IsAvailable(string id);
    void Require(string id);
}
