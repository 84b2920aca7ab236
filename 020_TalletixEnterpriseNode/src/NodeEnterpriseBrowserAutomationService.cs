using Talletix.Actions;
using Talletix.Input;
using Talletix.Scripting;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Decorator that forwards every tab-bound call with the tab id passed through ResolveOwnedTabId,
/// so the inner service only ever gets a tab this scope resolves as owned. Every call except
/// CompareVisualProfiles goes through Run, so it executes under the invocation guard when one is
/// set.
/// </summary>
internal sealed class NodeEnterpriseBrowserAutomationService : IBrowserAutomationService
{
    private IBrowserAutomationService _inner;
    private NodeEnterpriseBrowserTabScope _tabs;
    private NodeEnterpriseDiscoveryInvocationGuard? _invocation;

    public NodeEnterpriseBrowserAutomationService(
        IBrowserAutomationService inner,
        NodeEnterpriseBrowserTabScope tabs,
        NodeEnterpriseDiscoveryInvocationGuard? invocation = null)
    {
        _inner = inner;
        _tabs = tabs;
        _invocation = invocation;
    }

    /// <summary>
    /// An ActionStep gives no tab id to resolve, so this always refuses. It returns a faulted task
    /// rather than throwing, so callers see the error when they await.
    /// </summary>
    public Task<StepResult> ExecuteCdpStepAsync(ActionStep step)
        => Task.FromException<StepResult>(MissingExactTabIdentity());

    /// <summary>
    /// Tab resolution runs inside the lambda, so it happens under the guard, not before it.
    /// </summary>
    public Task<(bool success, string error)> ClickAsync(string selector, string selectorType = "css", string? tabId = null, CancellationToken cancellationToken = default, InputClickMode clickMode = InputClickMode.Real)
        => Run(() => _inner.ClickAsync(selector, selectorType, _tabs.ResolveOwnedTabId(tabId), cancellationToken, clickMode));

    public Task<(bool success, string error)> EnterTextAsync(string selector, string value, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.EnterTextAsync(selector, value, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<(bool success, string error)> SelectOptionAsync(string selector, string? value = null, string? label = null, int? index = null, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.SelectOptionAsync(selector, value, label, index, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<(bool success, string error)> PressKeyAsync(string key, string? selector = null, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.PressKeyAsync(key, selector, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<(bool success, string error)> ScrollToAsync(string selector, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.ScrollToAsync(selector, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<(bool success, string error, string content)> ExtractContentAsync(string selector, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.ExtractContentAsync(selector, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<(bool success, string error)> WaitForElementAsync(string selector, int timeoutMs = 10000, bool visible = false, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.WaitForElementAsync(selector, timeoutMs, visible, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<(bool success, string error)> WaitForDomStableAsync(int timeoutMs = 15000, int quietPeriodMs = 500, string? tabId = null)
        => Run(() => _inner.WaitForDomStableAsync(timeoutMs, quietPeriodMs, _tabs.ResolveOwnedTabId(tabId)));

    public Task<(bool success, string error)> WaitForReadyAsync(string selector, int timeoutMs = 15000, int quietPeriodMs = 500, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.WaitForReadyAsync(selector, timeoutMs, quietPeriodMs, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<(bool success, string error)> WaitForShadowReadyAsync(IReadOnlyList<string> shadowPath, int timeoutMs = 15000, int quietPeriodMs = 500, string? tabId = null)
        => Run(() => _inner.WaitForShadowReadyAsync(shadowPath, timeoutMs, quietPeriodMs, _tabs.ResolveOwnedTabId(tabId)));

    public Task<(bool success, string error)> WaitForClickableAsync(string selector, int timeoutMs = 5000, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.WaitForClickableAsync(selector, timeoutMs, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<(bool success, string error)> WaitForTextAsync(string selector, string expectedText, int timeoutMs = 5000, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.WaitForTextAsync(selector, expectedText, timeoutMs, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<NavigationOperationResult> NavigateToUrlAsync(string url, bool waitForLoad = true, string? tabId = null, StealthOptions? stealth = null, bool detectRedirects = false, CancellationToken cancellationToken = default)
        => Run(async () =>
        {
            // The policy check comes before tab resolution and before the inner call, so a refused
            // URL never reaches the browser. The lambda is async, so this exception surfaces
            // through the returned task.
            if (_invocation is not null && !_invocation.IsNavigationAllowed(url))
                throw new InvalidOperationException("Navigation is outside the discovery invocation policy.");
            var result = await _inner.NavigateToUrlAsync(url, waitForLoad, _tabs.ResolveOwnedTabId(tabId), stealth, detectRedirects, cancellationToken).ConfigureAwait(false);
            // Runs only after the inner navigation returns. If it throws, nothing is recorded. The
            // requested URL is passed together with the result.
            _invocation?.ObserveNavigation(url, result);
            return result;
        });

    public Task<int> CountElementsAsync(string selector, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.CountElementsAsync(selector, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<List<string>> GetElementXPathsAsync(string selector, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.GetElementXPathsAsync(selector, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<List<Dictionary<string, string>>> GetElementsAsync(string selector, string selectorType, string[] attributeNames, string? tabId = null)
        => Run(() => _inner.GetElementsAsync(selector, selectorType, attributeNames, _tabs.ResolveOwnedTabId(tabId)));

    public Task<string> GetDomAsync(string? tabId = null)
        => Run(() => _inner.GetDomAsync(_tabs.ResolveOwnedTabId(tabId)));

    public Task<string> GetPageSourceAsync(string? tabId = null)
        => Run(() => _inner.GetPageSourceAsync(_tabs.ResolveOwnedTabId(tabId)));

    public Task<List<Dictionary<string, object?>>> GetPageElementsAsync(string? tabId = null)
        => Run(() => _inner.GetPageElementsAsync(_tabs.ResolveOwnedTabId(tabId)));

    /// <summary>
    /// A fresh options object is built so the tab id can be replaced without mutating the caller's
    /// instance. Only the fields set here carry over; any other property keeps its default.
    /// </summary>
    public Task<DocumentProfileResult> ProfileDocumentAsync(DocumentProfileOptions options, CancellationToken cancellationToken = default)
        => Run(() => _inner.ProfileDocumentAsync(new DocumentProfileOptions
        {
            BrowserTabId = _tabs.ResolveOwnedTabId(options.BrowserTabId),
            MaxNodes = options.MaxNodes,
            MaxDigestMaterialBytes = options.MaxDigestMaterialBytes,
        }, cancellationToken));

    /// <summary>
    /// Same copy pattern: only these five fields reach the inner service, with the tab id swapped
    /// for the resolved one.
    /// </summary>
    public Task<VisualProfileResult> ProfileVisualAsync(VisualProfileOptions options, CancellationToken cancellationToken = default)
        => Run(() => _inner.ProfileVisualAsync(new VisualProfileOptions
        {
            BrowserTabId = _tabs.ResolveOwnedTabId(options.BrowserTabId),
            ExpectedNavigationId = options.ExpectedNavigationId,
            ExpectedViewportWidth = options.ExpectedViewportWidth,
            ExpectedViewportHeight = options.ExpectedViewportHeight,
            IncludeTiles = options.IncludeTiles,
        }, cancellationToken));

    /// <summary>
    /// Compares results that were already captured, with no tab, so it runs synchronously outside
    /// the guard.
    /// </summary>
    public VisualProfileComparisonResult CompareVisualProfiles(VisualProfileResult left, VisualProfileResult right)
        => _inner.CompareVisualProfiles(left, right);

    public Task<string> ExecuteJsAsync(string script, string? tabId = null)
        => Run(() => _inner.ExecuteJsAsync(script, _tabs.ResolveOwnedTabId(tabId)));

    public Task<string> GetUrlAsync(string? tabId = null)
        => Run(() => _inner.GetUrlAsync(_tabs.ResolveOwnedTabId(tabId)));

    public Task HighlightAsync(string selector, int durationMs = 2000, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.HighlightAsync(selector, durationMs, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<string> ScreenshotAsync(string? path = null, string? tabId = null)
        => Run(() => _inner.ScreenshotAsync(path, _tabs.ResolveOwnedTabId(tabId)));

    public Task<string> ScreenshotElementAsync(string selector, string? path = null, string selectorType = "css", string? tabId = null)
        => Run(() => _inner.ScreenshotElementAsync(selector, path, selectorType, _tabs.ResolveOwnedTabId(tabId)));

    public Task<string> ScreenshotFullPageAsync(string? path = null, bool clean = false, string? tabId = null)
        => Run(() => _inner.ScreenshotFullPageAsync(path, clean, _tabs.ResolveOwnedTabId(tabId)));

    /// <summary>
    /// Same copy pattern: the region and language are copied unchanged and the tab id is resolved.
    /// </summary>
    public Task<OcrResult> OcrAsync(OcrOptions options)
        => Run(() => _inner.OcrAsync(new OcrOptions
        {
            X = options.X,
            Y = options.Y,
            Width = options.Width,
            Height = options.Height,
            Lang = options.Lang,
            BrowserTabId = _tabs.ResolveOwnedTabId(options.BrowserTabId),
        }));

    /// <summary>
    /// With no guard the operation is invoked directly on the calling thread. A synchronous throw,
    /// such as from tab resolution in a non-async lambda, then escapes the public method instead of
    /// faulting the task.
    /// </summary>
    private Task<T> Run<T>(Func<Task<T>> operation)
        => _invocation?.RunAsync(operation, true) ?? operation();

    /// <summary>
    /// Overload for result-less operations, used by HighlightAsync. It calls RunAsync without the
    /// extra argument the generic overload passes.
    /// </summary>
    private Task Run(Func<Task> operation)
        => _invocation?.RunAsync(operation) ?? operation();

    private static InvalidOperationException MissingExactTabIdentity()
        => new("CDP action steps without an exact browser tab identity are not available in an Enterprise lease.");
}
