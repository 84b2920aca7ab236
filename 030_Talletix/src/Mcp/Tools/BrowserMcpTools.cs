/*
 * Two MCP tools forward their arguments to the browser and automation services. Each returns the
 * service result as JSON using web serializer defaults.
 */
using System.ComponentModel;
using System.Text.Json;
using Talletix.Scripting;
using Talletix.Services;
using ModelContextProtocol.Server;

namespace Talletix.Mcp.Tools;

/// <summary>
/// Browser tools over the services the Remote Ops browser methods use. The MCP domain filter checks
/// their "url" argument against the whitelist before they run.
/// </summary>
[McpServerToolType]
public static class BrowserMcpTools
{
    /// <summary>
    /// Web defaults give camelCase property names in the returned JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [McpServerTool(Name = "Navigate"), Description("Navigate a browser tab (the active one by default) to a URL and report how the navigation ended.")]
    public static async Task<string> Navigate(
        IBrowserAutomationService browser,
        [Description("Absolute URL to open.")] string url,
        [Description("Tab id; the active tab when omitted.")] string? tabId = null,
        [Description("Wait until the page has loaded.")] bool waitForLoad = true,
        [Description("Report HTTP and meta-refresh redirects.")] bool detectRedirects = false,
        CancellationToken cancellationToken = default)
    {
        // The service takes url, waitForLoad, tabId, a null argument and then detectRedirects, so
        // the arguments must stay in this order.
        var result = await browser.NavigateToUrlAsync(url, waitForLoad, tabId!, null!, detectRedirects, cancellationToken);
        return JsonSerializer.Serialize(result, JsonOptions);
    }

    [McpServerTool(Name = "CreateTab"), Description("Open a new browser tab, optionally at a URL.")]
    public static async Task<string> CreateTab(
        IAutomationControlService automation,
        [Description("URL to open in the new tab.")] string? url = null,
        [Description("Tab name.")] string? name = null,
        [Description("Make the new tab active.")] bool activate = true,
        [Description("Wait until the page has loaded.")] bool waitForLoad = true,
        CancellationToken cancellationToken = default)
    {
        // WaitAsync ends only the wait when the token is cancelled; it does not pass the token to
        // CreateTabAsync.
        var result = await automation.CreateTabAsync(name, url!, activate, waitForLoad).WaitAsync(cancellationToken);
        // The result is flattened into {success, error, tab}, with the created tab under "tab".
        return JsonSerializer.Serialize(new { success = result.Success, error = result.Error, tab = result.Value }, JsonOptions);
    }
}
