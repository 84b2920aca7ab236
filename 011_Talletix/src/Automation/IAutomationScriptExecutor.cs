namespace Talletix.Automation;

/// <summary>
/// Interface for executing JavaScript in the browser.
/// Abstracts over different implementations (CDP host, Native WebView2).
/// </summary>
public interface IAutomationScriptExecutor
{
    /// <summary>
    /// Executes a synchronous script and returns its result.
    /// </summary>
    /// <param name="script">The JavaScript code to execute.</param>
    /// <returns>The result of the script as a string.</returns>
    Task<string> ExecuteScriptAsync(string script);

    /// <summary>
    /// Executes an async script (wrapped in a Promise) and returns its result.
    /// </summary>
    /// <param name="asyncScript">The async JavaScript code to execute.</param>
    /// <param name="timeoutMs">Timeout in milliseconds.</param>
    /// <returns>The result of the script as a string.</returns>
    Task<string> ExecuteAsyncScriptAsync(string asyncScript, int timeoutMs = 30000);

    /// <summary>
    /// Executes an embedded JavaScript resource by name.
    /// </summary>
    /// <param name="resourceName">The name of the embedded resource (e.g. "Talletix.actionRecorder.js").</param>
    Task ExecuteEmbeddedScriptAsync(string resourceName);

    /// <summary>
    /// Gets the current page URL.
    /// </summary>
    string GetCurrentUrl();

    /// <summary>
    /// Gets the browser tab manager for multi-tab support.
    /// Null if the host doesn't support multiple tabs.
    /// </summary>
    IBrowserTabManager? GetBrowserTabManager();

    /// <summary>
    /// Gets the document layout service for coordinate transformation.
    /// Null if the host doesn't support layout queries.
    /// </summary>
    IDocumentLayoutService? GetLayoutService();
}
