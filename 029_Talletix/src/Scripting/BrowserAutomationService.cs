/*
 * Turns automation requests into page scripts, CDP input, DevTools calls and WebView2 navigation
 * on a chosen tab. Most element methods build a script body with DomAsync and read back the JSON
 * text the executor returns. TryAsync and PollAsync turn any exception other than cancellation
 * into a success and error pair. Calls that touch a CoreWebView2 or set the input target go
 * through the dispatcher. Tab ids fall back to the active tab at the moment of each call, so a tab
 * switch between calls changes which tab later steps reach.
 */
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using Talletix.Actions;
using Talletix.Browser;
using Talletix.Input;
using Talletix.Services;

namespace Talletix.Scripting;

/// <summary>
/// Browser automation over the WebView2 tabs: element work runs as page JavaScript through the
/// script executor (with the embedded DOM utilities for selector kinds css, xpath, text and
/// text-contains), real input goes through the CDP input service, and captures through the
/// DevTools protocol. A null tab id means the active tab. Element calls report failures in their
/// result instead of throwing.
/// </summary>
public sealed class BrowserAutomationService : IBrowserAutomationService
{
    /// <summary>
    /// The upper bound on waiting for NavigationCompleted; the caller's token can still end the
    /// wait sooner.
    /// </summary>
    private const int NavigationTimeoutMs = 60_000;
    private readonly IScriptExecutor _scriptExecutor;
    /// <summary>
    /// Null when the host has no CDP input. Clicks, typing and key presses then fall back to DOM
    /// events sent by script, and ExecuteCdpStepAsync fails.
    /// </summary>
    private readonly IWebViewInputService? _input;
    private readonly IOcrService _ocr;
    private readonly IDispatcher _dispatcher;
    private readonly IBrowserTabManager _tabs;
    private readonly IWebView2TabAccessor _webViews;
    private readonly IBrowserSurfaceAccessor _surfaces;

    /// <summary>
    /// Only input is declared nullable; every other dependency is used without a null check.
    /// </summary>
    public BrowserAutomationService(
        IScriptExecutor scriptExecutor,
        IWebViewInputService? input,
        IOcrService ocr,
        IDispatcher dispatcher,
        IBrowserTabManager tabs,
        IWebView2TabAccessor webViews,
        IBrowserSurfaceAccessor surfaces)
    {
        _scriptExecutor = scriptExecutor;
        _input = input;
        _ocr = ocr;
        _dispatcher = dispatcher;
        _tabs = tabs;
        _webViews = webViews;
        _surfaces = surfaces;
    }

    public async Task<StepResult> ExecuteCdpStepAsync(ActionStep step)
    {
        // Without CDP input the step fails in its result rather than being emulated, unlike
        // ClickAsync and the other element methods.
        if (_input is null) return new StepResult { Success = false, Error = "CDP input is not available in this host.", StepId = step.Id };
        try
        {
            // The step's tab is set as the input target first, so the step reaches that tab rather
            // than whichever WebView an earlier call targeted.
            await TargetInputAsync(step.BrowserTabId);
            await _input.ExecuteStepAsync(step);
            return new StepResult { Success = true, StepId = step.Id };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates; any other failure becomes the step's error text.
            return new StepResult { Success = false, Error = ex.Message, StepId = step.Id };
        }
    }

    // --- Element interactions ---

    public Task<(bool success, string error)> ClickAsync(string selector, string selectorType = "css", string? tabId = null, CancellationToken cancellationToken = default, InputClickMode clickMode = InputClickMode.Default)
        => TryAsync(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_input is null)
            {
                // Fallback: el.click() fires a synthetic click event only, with no pointer
                // movement or press.
                await RequireElementAsync(tabId, selector, selectorType, "el.click(); return true;");
                return;
            }
            // Scrolls the element to the middle of the viewport and returns its centre in viewport
            // CSS pixels. A box at left 100, top 40, 80 wide and 30 high gives [140, 55]; no match
            // returns null.
            var center = JToken.Parse(await DomAsync(tabId, selector, selectorType,
                "if (!el) return null; el.scrollIntoView({ block: 'center', inline: 'center' }); const r = el.getBoundingClientRect(); return [Math.round(r.left + r.width / 2), Math.round(r.top + r.height / 2)];"));
            // A null result parses to a Null token rather than an array, so a missing element is
            // reported as not found.
            if (center.Type != JTokenType.Array) throw NotFound(selector);
            // The target is set after the scroll so the measured point refers to the scrolled
            // view.
            await TargetInputAsync(tabId);
            cancellationToken.ThrowIfCancellationRequested();
            // One left click is sent at the measured point, in the caller's click mode.
            await _input.ClickAsync(center[0]!.Value<int>(), center[1]!.Value<int>(), MouseButton.Left, 1, clickMode);
        });

    public Task<(bool success, string error)> EnterTextAsync(string selector, string value, string selectorType = "css", string? tabId = null)
        => TryAsync(async () =>
        {
            if (_input is null)
            {
                // Fallback: sets the value directly and fires bubbling input and change events so
                // page listeners see it; no key events are produced. J turns the text into a JS
                // string literal, so quotes inside it stay part of the value.
                await RequireElementAsync(tabId, selector, selectorType,
                    $"el.focus(); el.value = {J(value)}; el.dispatchEvent(new Event('input', {{ bubbles: true }})); el.dispatchEvent(new Event('change', {{ bubbles: true }})); return true;");
                return;
            }
            await TargetInputAsync(tabId);
            // The input service gets the selector inside an EnterText step and finds the element
            // itself.
            await _input.ExecuteStepAsync(new ActionStep { Type = ActionStepType.EnterText, Selector = selector, SelectorType = selectorType, Value = value });
        });

    public Task<(bool success, string error)> SelectOptionAsync(string selector, string? value = null, string? label = null, int? index = null, string selectorType = "css", string? tabId = null)
        => TryAsync(async () =>
        {
            // Criteria are tried in order: value, then trimmed label, then index. The first
            // non-null one decides, even if it finds nothing. With value 'x' and index 0, the call
            // fails when no option has value 'x'. An index out of range gives undefined and so
            // 'no-option'.
            var found = await DomAsync(tabId, selector, selectorType, $$"""
                if (!el || !el.options) return 'missing';
                const options = Array.from(el.options);
                const value = {{J(value)}}, label = {{J(label)}}, index = {{J(index)}};
                const option = value !== null ? options.find(o => o.value === value)
                    : label !== null ? options.find(o => o.text.trim() === label.trim())
                    : index !== null ? options[index] : null;
                if (!option) return 'no-option';
                el.value = option.value;
                el.dispatchEvent(new Event('input', { bubbles: true }));
                el.dispatchEvent(new Event('change', { bubbles: true }));
                return 'ok';
                """);
            // The result is JSON text, so a string result keeps its quotes in these comparisons.
            if (found == "\"missing\"") throw new InvalidOperationException($"No select element matches: {selector}");
            // Any other result, 'no-option' included, reports all three criteria; a null index
            // prints as '-'.
            if (found != "\"ok\"") throw new InvalidOperationException($"No option matches value '{value}', label '{label}' or index {index?.ToString(CultureInfo.InvariantCulture) ?? "-"}.");
        });

    public Task<(bool success, string error)> PressKeyAsync(string key, string? selector = null, string selectorType = "css", string? tabId = null)
        => TryAsync(async () =>
        {
            // A selector only focuses the element first; a missing element stops the call before
            // any key is sent.
            if (!string.IsNullOrEmpty(selector))
                await RequireElementAsync(tabId, selector, selectorType, "el.focus(); return true;");
            if (_input is not null)
            {
                await TargetInputAsync(tabId);
                // Real key input goes to whatever has focus in the target tab.
                await _input.PressKeyAsync(key);
                return;
            }
            // Fallback: sends keydown then keyup to the focused element, or to body. These
            // synthetic events carry only key, so they neither type characters nor trigger default
            // actions.
            await _scriptExecutor.ExecuteScriptOnTabAsync(ResolveTab(tabId), $$"""
                (() => { const t = document.activeElement || document.body;
                  for (const type of ['keydown', 'keyup']) t.dispatchEvent(new KeyboardEvent(type, { key: {{J(key)}}, bubbles: true })); })()
                """);
        });

    /// <summary>
    /// Succeeds only when an element matched and was scrolled to the centre.
    /// </summary>
    public Task<(bool success, string error)> ScrollToAsync(string selector, string selectorType = "css", string? tabId = null)
        => TryAsync(() => RequireElementAsync(tabId, selector, selectorType, "el.scrollIntoView({ block: 'center', inline: 'center' }); return true;"));

    public async Task<(bool success, string error, string content)> ExtractContentAsync(string selector, string selectorType = "css", string? tabId = null)
    {
        // Captured by the lambda so the text outlives TryAsync, which returns only success and
        // error.
        string content = "";
        var (success, error) = await TryAsync(async () =>
        {
            var json = await DomAsync(tabId, selector, selectorType, "return el ? U.getText(el) : null;");
            // A JSON null, meaning no match, becomes a not-found error; an element with empty text
            // yields an empty string and succeeds.
            content = JsonConvert.DeserializeObject<string>(json) ?? throw NotFound(selector);
        });
        return (success, error, content);
    }

    /// <summary>
    /// Polls every 100 ms; visible adds the utilities' visibility test to the presence check.
    /// </summary>
    public Task<(bool success, string error)> WaitForElementAsync(string selector, int timeoutMs = 10000, bool visible = false, string selectorType = "css", string? tabId = null)
        => PollAsync(tabId, selector, selectorType, visible ? "el && U.isVisible(el)" : "el", timeoutMs,
            $"Timed out after {timeoutMs} ms waiting for {(visible ? "visible " : "")}element: {selector}");

    public Task<(bool success, string error)> WaitForDomStableAsync(int timeoutMs = 15000, int quietPeriodMs = 500, string? tabId = null)
        => TryAsync(async () =>
        {
            // The page watches all DOM mutations and checks every 50 ms. It resolves true once no
            // mutation has come for the quiet period, and false when the timeout passes first.
            // With 500 and 15000, a page that changes every 300 ms never gets 500 quiet ms and
            // resolves false after about 15 s. The executor gets 5 s more so the page's own
            // verdict arrives first.
            var stable = await _scriptExecutor.ExecuteAsyncScriptOnTabAsync(ResolveTab(tabId), $$"""
                return await new Promise(resolve => {
                  const start = Date.now(); let last = start;
                  const observer = new MutationObserver(() => { last = Date.now(); });
                  observer.observe(document, { subtree: true, childList: true, attributes: true, characterData: true });
                  const timer = setInterval(() => {
                    const now = Date.now();
                    if (now - last >= {{quietPeriodMs}} || now - start >= {{timeoutMs}}) {
                      clearInterval(timer); observer.disconnect(); resolve(now - last >= {{quietPeriodMs}});
                    }
                  }, 50);
                });
                """, timeoutMs + 5000);
            // Anything other than the JSON true, including false from the page, is reported as a
            // timeout.
            if (stable != "true") throw new TimeoutException($"The DOM did not settle for {quietPeriodMs} ms within {timeoutMs} ms.");
        });

    public async Task<(bool success, string error)> WaitForReadyAsync(string selector, int timeoutMs = 15000, int quietPeriodMs = 500, string selectorType = "css", string? tabId = null)
    {
        // Time spent waiting for stability is subtracted, so both waits share one budget. With
        // 15000 ms and 4200 ms spent, 10800 ms remain for the element wait. At least 1 ms always
        // remains, which still allows one element check.
        var started = DateTime.UtcNow;
        var stable = await WaitForDomStableAsync(timeoutMs, quietPeriodMs, tabId);
        if (!stable.success) return stable;
        var remaining = Math.Max(1, timeoutMs - (int)(DateTime.UtcNow - started).TotalMilliseconds);
        return await WaitForElementAsync(selector, remaining, true, selectorType, tabId);
    }

    public Task<(bool success, string error)> WaitForShadowReadyAsync(IReadOnlyList<string> shadowPath, int timeoutMs = 15000, int quietPeriodMs = 500, string? tabId = null)
        => TryAsync(async () =>
        {
            // An invalid path fails before any script runs, with the normalizer's message.
            if (!ShadowDomReadinessScript.TryNormalizePath(shadowPath, out var path, out var error)) throw new ArgumentException(error);
            var json = await _scriptExecutor.ExecuteAsyncScriptOnTabAsync(ResolveTab(tabId), ShadowDomReadinessScript.Build(path, timeoutMs, quietPeriodMs), timeoutMs + 5000);
            // The page resolves with a JSON string, which arrives JSON-encoded once more.
            var result = JObject.Parse(JsonConvert.DeserializeObject<string>(json) ?? "{}");
            // Only an explicit success of true counts; a missing field, or the empty object used
            // for a null string, goes to the error branch.
            if (result.Value<bool?>("success") != true) throw new InvalidOperationException(result.Value<string>("error") ?? "Shadow DOM path was not ready.");
        });

    /// <summary>
    /// Clickable here means present, visible, not disabled and not set to pointer-events none.
    /// </summary>
    public Task<(bool success, string error)> WaitForClickableAsync(string selector, int timeoutMs = 5000, string selectorType = "css", string? tabId = null)
        => PollAsync(tabId, selector, selectorType, "el && U.isVisible(el) && !el.disabled && getComputedStyle(el).pointerEvents !== 'none'", timeoutMs,
            $"Timed out after {timeoutMs} ms waiting for clickable element: {selector}");

    /// <summary>
    /// A case-sensitive substring match against the utilities' text of the first match.
    /// </summary>
    public Task<(bool success, string error)> WaitForTextAsync(string selector, string expectedText, int timeoutMs = 5000, string selectorType = "css", string? tabId = null)
        => PollAsync(tabId, selector, selectorType, $"el && U.getText(el).includes({J(expectedText)})", timeoutMs,
            $"Timed out after {timeoutMs} ms waiting for '{expectedText}' in: {selector}");

    // --- Navigation ---

    public async Task<NavigationOperationResult> NavigateToUrlAsync(string url, bool waitForLoad = true, string? tabId = null, StealthOptions? stealth = null, bool detectRedirects = false, CancellationToken cancellationToken = default)
    {
        // Only absolute URLs are accepted; any other fails before a tab is touched.
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            return new NavigationOperationResult { Success = false, Error = $"Invalid URL: {url}", RequestedUrl = url };
        CoreWebView2 webView;
        string id;
        try
        {
            // A missing tab, or one without a WebView yet, is returned as a failed result rather
            // than thrown.
            id = ResolveTab(tabId);
            webView = RequireWebView(id);
        }
        catch (InvalidOperationException ex)
        {
            return new NavigationOperationResult { Success = false, Error = ex.Message, RequestedUrl = url };
        }
        // Waits a random whole number of ms from MinDelayMs to MaxDelayMs inclusive; 200 and 800
        // give 200 to 800. A MaxDelayMs below MinDelayMs collapses to MinDelayMs.
        if (stealth is { Enabled: true })
            await Task.Delay(Random.Shared.Next(stealth.MinDelayMs, Math.Max(stealth.MinDelayMs, stealth.MaxDelayMs) + 1), cancellationToken);

        // navigationId ties the events to this call's navigation. RunContinuationsAsynchronously
        // keeps the awaiting code from running inline inside the WebView event handler.
        ulong? navigationId = null;
        var contentLoading = false;
        var completed = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first navigation to start after Navigate is this call's generation.
        void Starting(object? s, CoreWebView2NavigationStartingEventArgs e) => navigationId ??= e.NavigationId;
        // Events from other navigations, or from before an id is captured, fail the id comparison
        // and are ignored.
        void Loading(object? s, CoreWebView2ContentLoadingEventArgs e) { if (e.NavigationId == navigationId) contentLoading = true; }
        void Completed(object? s, CoreWebView2NavigationCompletedEventArgs e) { if (e.NavigationId == navigationId) completed.TrySetResult(e); }

        // The handlers are attached on the UI thread before Navigate, so this navigation's
        // NavigationStarting cannot fire before they are in place.
        _dispatcher.Invoke(() =>
        {
            webView.NavigationStarting += Starting;
            webView.ContentLoading += Loading;
            webView.NavigationCompleted += Completed;
            webView.Navigate(url);
        });
        try
        {
            // Without waiting, the id is whatever Starting has recorded by now and may still be
            // null. The finally block detaches the handlers, so later events are not observed.
            if (!waitForLoad)
                return new NavigationOperationResult { Success = true, Started = true, RequestedUrl = url, NavigationId = navigationId?.ToString(CultureInfo.InvariantCulture) };

            CoreWebView2NavigationCompletedEventArgs done;
            try
            {
                // Cancellation by the caller throws out of the method after the handlers are
                // detached.
                done = await completed.Task.WaitAsync(TimeSpan.FromMilliseconds(NavigationTimeoutMs), cancellationToken);
            }
            catch (TimeoutException)
            {
                // A timeout reports what was seen: whether this navigation started and whether its
                // content began loading.
                return new NavigationOperationResult { Success = false, Error = $"Navigation did not complete within {NavigationTimeoutMs} ms.", RequestedUrl = url, Started = navigationId.HasValue, NavigationId = navigationId?.ToString(CultureInfo.InvariantCulture), ContentLoadingObserved = contentLoading };
            }
            // The WebView's Source after completion, so it reflects redirects the navigation
            // followed.
            var finalUrl = _dispatcher.Invoke(() => webView.Source);
            // The page is asked about a meta refresh tag only when detectRedirects is set and the
            // navigation succeeded.
            var metaRefresh = detectRedirects && done.IsSuccess
                && await _scriptExecutor.ExecuteScriptOnTabAsync(id, "!!document.querySelector('meta[http-equiv=\"refresh\" i]')") == "true";
            return new NavigationOperationResult
            {
                Success = done.IsSuccess,
                Error = done.IsSuccess ? null : $"Navigation failed: {done.WebErrorStatus}",
                RequestedUrl = url,
                FinalUrl = finalUrl,
                NavigationId = navigationId?.ToString(CultureInfo.InvariantCulture),
                Started = true,
                CompletionObserved = true,
                ContentLoadingObserved = contentLoading,
                NavigationSucceeded = done.IsSuccess,
                StatusCode = done.HttpStatusCode > 0 ? done.HttpStatusCode : null,
                StatusSource = done.HttpStatusCode > 0 ? "NavigationCompleted" : null,
                WebErrorStatus = done.WebErrorStatus.ToString(),
                RedirectDetected = detectRedirects && !string.Equals(new Uri(url).AbsoluteUri, finalUrl, StringComparison.Ordinal),
                MetaRefresh = metaRefresh,
            };
        }
        finally
        {
            // Runs on every exit after the handlers were attached, so repeated navigations do not
            // pile up listeners on the WebView.
            _dispatcher.Invoke(() =>
            {
                webView.NavigationStarting -= Starting;
                webView.ContentLoading -= Loading;
                webView.NavigationCompleted -= Completed;
            });
        }
    }

    // --- Element operations ---

    public async Task<int> CountElementsAsync(string selector, string selectorType = "css", string? tabId = null)
        => int.Parse(await DomAsync(tabId, selector, selectorType, "return els.length;"), CultureInfo.InvariantCulture);

    /// <summary>
    /// One XPath per match, in the order the utilities return them; a JSON null gives an empty
    /// list.
    /// </summary>
    public async Task<List<string>> GetElementXPathsAsync(string selector, string selectorType = "css", string? tabId = null)
        => JsonConvert.DeserializeObject<List<string>>(await DomAsync(tabId, selector, selectorType, "return els.map(e => U.getXPath(e));")) ?? [];

    /// <summary>Each element's named attributes ("text" is its visible text); without names its tag, text, id, class, href and XPath.</summary>
    public async Task<List<Dictionary<string, string>>> GetElementsAsync(string selector, string selectorType, string[] attributeNames, string? tabId = null)
    {
        // An empty or null names array uses the default six. Each name is read as text, tag or
        // xpath where it is one of these. Otherwise it is read as an attribute, then as the
        // element property of that name made into a string, and finally as ''. 'value' on an input
        // without a value attribute reads the live value.
        var names = attributeNames is { Length: > 0 } ? attributeNames : ["tag", "text", "id", "class", "href", "xpath"];
        var json = await DomAsync(tabId, selector, selectorType, $$"""
            const read = (e, n) => n === 'text' ? U.getText(e) : n === 'tag' ? e.tagName.toLowerCase() : n === 'xpath' ? U.getXPath(e)
              : (e.getAttribute(n) ?? (e[n] !== undefined && e[n] !== null ? String(e[n]) : ''));
            return els.map(e => Object.fromEntries({{J(names)}}.map(n => [n, read(e, n)])));
            """);
        return JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(json) ?? [];
    }

    public async Task<string> GetDomAsync(string? tabId = null)
    {
        var webView = RequireWebView(ResolveTab(tabId));
        // The DOM task is started on the UI thread and awaited here; a null DOM becomes an empty
        // string.
        return await _dispatcher.Invoke(() => new CdpPageService().GetRenderedDomAsync(webView)) ?? "";
    }

    /// <summary>
    /// outerHTML serializes the current DOM, including script changes, not the bytes the server
    /// sent.
    /// </summary>
    public async Task<string> GetPageSourceAsync(string? tabId = null)
        => JsonConvert.DeserializeObject<string>(await _scriptExecutor.ExecuteScriptOnTabAsync(ResolveTab(tabId), "document.documentElement.outerHTML")) ?? "";

    public async Task<List<Dictionary<string, object>>> GetPageElementsAsync(string? tabId = null)
    {
        var webView = RequireWebView(ResolveTab(tabId));
        // Extraction runs on the UI thread. The 'selector' below is the first alternate: the id
        // selector when the element had an id, else the name selector, else its CSS path.
        var found = await _dispatcher.Invoke(() => new PageNavigationService().ExtractAsync(webView));
        return found.Elements.Select(e => new Dictionary<string, object>
        {
            ["type"] = e.Type.ToString(),
            ["text"] = e.Text ?? "",
            ["href"] = e.Href ?? "",
            ["context"] = e.Context ?? "",
            ["visibility"] = e.Visibility ?? "",
            ["headingLevel"] = e.HeadingLevel,
            ["selector"] = e.AlternateSelectors.FirstOrDefault()?.Value ?? "",
        }).ToList();
    }

    public async Task<DocumentProfileResult> ProfileDocumentAsync(DocumentProfileOptions options, CancellationToken cancellationToken = default)
    {
        var script = DocumentProfileMeasurement.CreateScript(options);
        // Cancellation is checked only before the measuring script runs.
        cancellationToken.ThrowIfCancellationRequested();
        var json = await _scriptExecutor.ExecuteScriptOnTabAsync(ResolveTab(options.BrowserTabId), script);
        return DocumentProfileMeasurement.CreateResult(json, options);
    }

    /// <summary>
    /// Captures the tab's viewport and profiles it, only while the expected navigation is still
    /// the tab's current one and its viewport has the expected size.
    /// </summary>
    public async Task<VisualProfileResult> ProfileVisualAsync(VisualProfileOptions options, CancellationToken cancellationToken = default)
    {
        // Validation comes first, so bad options fail before the tab is touched.
        options.Validate();
        var id = ResolveTab(options.BrowserTabId);
        var surface = _dispatcher.Invoke(() => _surfaces.GetSurfaceForTab(id));
        var webView = RequireWebView(id);
        // Verify runs on the UI thread and returns the current generation's snapshot. It is also
        // handed to the measurement, so a navigation during capture or analysis fails the profile.
        CurrentNavigationGenerationSnapshot Verify() => _dispatcher.Invoke(() => surface.RequireCurrentNavigationGeneration(options.ExpectedNavigationId));
        var generation = Verify();
        // Reads the size in CSS pixels, the device pixel ratio and the pinch-zoom scale; the last
        // two default to 1.
        var viewport = JArray.Parse(await _scriptExecutor.ExecuteScriptOnTabAsync(id,
            "[window.innerWidth, window.innerHeight, window.devicePixelRatio || 1, window.visualViewport ? window.visualViewport.scale : 1]"));
        int width = viewport[0].Value<int>(), height = viewport[1].Value<int>();
        double deviceScale = viewport[2].Value<double>(), visualScale = viewport[3].Value<double>();
        // Sizes must match exactly; an expected 1280x720 fails on 1280x719.
        if (width != options.ExpectedViewportWidth || height != options.ExpectedViewportHeight)
            throw new InvalidOperationException($"The tab's viewport is {width}x{height}, not the expected {options.ExpectedViewportWidth}x{options.ExpectedViewportHeight}.");
        cancellationToken.ThrowIfCancellationRequested();
        var png = await _dispatcher.Invoke(() => new CdpPageService().CaptureViewportAsync(webView));
        var capture = new VisualProfileCapture(generation.NavigationId, generation.ContentLoadingObserved, width, height, 0, 0,
            deviceScale, visualScale, VisualProfileMeasurement.CreateViewportKey(width, height, deviceScale, visualScale));
        // Decoding and measuring run on the thread pool, off the UI thread; Verify still sends its
        // own check back through the dispatcher.
        return await Task.Run(() => VisualProfileMeasurement.CreateResult(png, png.Length, capture, options.IncludeTiles, () => Verify(), cancellationToken), cancellationToken);
    }

    public VisualProfileComparisonResult CompareVisualProfiles(VisualProfileResult left, VisualProfileResult right)
        => VisualProfileMeasurement.Compare(left, right);

    /// <summary>The script's result as WebView2 returns it: JSON text.</summary>
    public Task<string> ExecuteJsAsync(string script, string? tabId = null)
        => _scriptExecutor.ExecuteScriptOnTabAsync(ResolveTab(tabId), script);

    public Task<string> GetUrlAsync(string? tabId = null)
    {
        var webView = RequireWebView(ResolveTab(tabId));
        // The Source is read on the UI thread and null becomes an empty string; the returned task
        // is already complete.
        return Task.FromResult(_dispatcher.Invoke(() => webView.Source) ?? "");
    }

    /// <summary>
    /// Each match gets a red outline, and after durationMs its earlier inline outline value is put
    /// back; the call returns the number of matches.
    /// </summary>
    public Task HighlightAsync(string selector, int durationMs = 2000, string selectorType = "css", string? tabId = null)
        => DomAsync(tabId, selector, selectorType, $$"""
            els.forEach(e => { const before = e.style.outline; e.style.outline = '3px solid red';
              setTimeout(() => { e.style.outline = before; }, {{durationMs}}); });
            return els.length;
            """);

    // --- Screenshot & OCR ---

    /// <summary>The visible viewport as PNG, written to path when given (and the path returned), else returned as base64.</summary>
    public async Task<string?> ScreenshotAsync(string? path = null, string? tabId = null)
    {
        var webView = RequireWebView(ResolveTab(tabId));
        // A viewport capture, written to the path or returned as base64 by Output.
        return Output(await _dispatcher.Invoke(() => new CdpPageService().CaptureViewportAsync(webView)), path);
    }

    public async Task<string?> ScreenshotElementAsync(string selector, string? path = null, string selectorType = "css", string? tabId = null)
    {
        var id = ResolveTab(tabId);
        // Document coordinates: the viewport rect plus scroll. Together with
        // captureBeyondViewport, this captures an element below the fold without scrolling the
        // page.
        var rect = JToken.Parse(await DomAsync(id, selector, selectorType,
            "if (!el) return null; const r = el.getBoundingClientRect(); return { x: r.left + window.scrollX, y: r.top + window.scrollY, width: r.width, height: r.height, scale: 1 };"));
        if (rect.Type != JTokenType.Object) throw NotFound(selector);
        // A zero-width or zero-height box, as for an element that is not rendered, is rejected
        // before capture.
        if (rect.Value<double>("width") <= 0 || rect.Value<double>("height") <= 0) throw new InvalidOperationException($"Element has no size: {selector}");
        var webView = RequireWebView(id);
        // rect is passed as the clip object itself, with its x, y, width, height and scale fields.
        var response = await _dispatcher.Invoke(() => webView.CallDevToolsProtocolMethodAsync("Page.captureScreenshot",
            JsonConvert.SerializeObject(new { format = "png", clip = rect, captureBeyondViewport = true })));
        // The DevTools reply holds the PNG as base64 in data.
        var data = JObject.Parse(response).Value<string>("data") ?? throw new InvalidOperationException("Screenshot capture returned no data");
        return Output(Convert.FromBase64String(data), path);
    }

    /// <summary>The whole page; clean hides fixed and sticky elements so they appear once.</summary>
    public async Task<string?> ScreenshotFullPageAsync(string? path = null, bool clean = false, string? tabId = null)
    {
        var webView = RequireWebView(ResolveTab(tabId));
        // clean chooses the capture service that hides fixed and sticky elements; the other
        // captures the page as it stands.
        var result = await _dispatcher.Invoke(() => clean
            ? new CleanFullPageCaptureService().CaptureFullPageAsync(webView, CancellationToken.None)
            : new FullPageCaptureService().CaptureFullPageAsync(webView));
        // A failed capture, or one without image bytes, raises the service's error or a generic
        // one.
        if (!result.Success || result.ImageData is null) throw new InvalidOperationException(result.Error ?? "Full-page capture failed.");
        return Output(result.ImageData, path);
    }

    /// <summary>Reads the text of the tab's viewport, or of the given region of it.</summary>
    public async Task<OcrResult> OcrAsync(OcrOptions options)
    {
        var webView = RequireWebView(ResolveTab(options.BrowserTabId));
        var png = await _dispatcher.Invoke(() => new CdpPageService().CaptureViewportAsync(webView));
        // Crops only when both sizes are positive; otherwise the whole viewport is read.
        if (options.Width > 0 && options.Height > 0)
        {
            using var image = Cv2.ImDecode(png, ImreadModes.Color);
            // The region is clipped to the image: x 1200 with width 200 on a 1280-wide capture
            // keeps 80 columns. A region entirely outside leaves nothing and throws.
            var region = new Rect(options.X, options.Y, options.Width, options.Height).Intersect(new Rect(0, 0, image.Width, image.Height));
            if (region.Width <= 0 || region.Height <= 0) throw new ArgumentException("The OCR region lies outside the captured viewport.");
            // The Mat over the region shares the decoded pixels; encoding writes them to a new
            // PNG.
            using var cropped = new Mat(image, region);
            png = cropped.ImEncode(".png");
        }
        return await _ocr.RecognizeAsync(png, options.Lang);
    }

    // --- Helpers ---

    private static string J(object? value) => JsonConvert.SerializeObject(value);

    /// <summary>
    /// The common error for a selector that matched nothing.
    /// </summary>
    private static InvalidOperationException NotFound(string selector) => new($"Element not found: {selector}");

    /// <summary>
    /// An empty string counts as no tab id, the same as null.
    /// </summary>
    private string ResolveTab(string? tabId)
        => !string.IsNullOrEmpty(tabId) ? tabId : _tabs.ActiveTabId ?? throw new InvalidOperationException("No browser tab is open.");

    /// <summary>
    /// The lookup runs on the UI thread; a tab that has no WebView yet is reported as not ready.
    /// </summary>
    private CoreWebView2 RequireWebView(string tabId)
        => _dispatcher.Invoke(() => _webViews.GetWebViewForTab(tabId)) ?? throw new InvalidOperationException($"Browser tab '{tabId}' is not ready.");

    private Task TargetInputAsync(string? tabId)
    {
        var webView = RequireWebView(ResolveTab(tabId));
        // _input is asserted non-null because every caller checks it first.
        return _dispatcher.InvokeAsync(() => _input!.SetTarget(webView));
    }

    /// <summary>
    /// Runs body in the tab with the DOM utilities loaded, U bound to them, els to the elements
    /// the selector matches and el to the first (or null); returns the body's result as JSON.
    /// </summary>
    private Task<string> DomAsync(string? tabId, string selector, string selectorType, string body)
        => _scriptExecutor.ExecuteScriptOnTabAsync(ResolveTab(tabId), EmbeddedScriptLoader.GetScriptContent("Talletix.domUtils.js")
            + $"\n;(() => {{ const U = window.__domUtils; const els = U.findElements({J(selector)}, {J(selectorType ?? "css")}); const el = els[0] || null;\n{body}\n}})()");

    private async Task RequireElementAsync(string? tabId, string selector, string selectorType, string bodyWhenFound)
    {
        // Only the literal JSON true passes; false from a missing element, or any other value,
        // becomes not found.
        if (await DomAsync(tabId, selector, selectorType, "if (!el) return false; " + bodyWhenFound) != "true") throw NotFound(selector);
    }

    private async Task<(bool success, string error)> PollAsync(string? tabId, string selector, string selectorType, string condition, int timeoutMs, string timeoutError)
    {
        // The condition is checked before the deadline, so even a 0 ms timeout gets one attempt.
        // Each attempt injects the utilities again, with 100 ms between attempts.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        try
        {
            while (await DomAsync(tabId, selector, selectorType, $"return !!({condition});") != "true")
            {
                if (DateTime.UtcNow >= deadline) return (false, timeoutError);
                await Task.Delay(100);
            }
            return (true, "");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A script error, such as an invalid selector, ends the wait at once instead of
            // retrying.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Shared by the element methods: cancellation escapes, and any other exception becomes false
    /// with its message.
    /// </summary>
    private static async Task<(bool success, string error)> TryAsync(Func<Task> action)
    {
        try
        {
            await action();
            return (true, "");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, ex.Message);
        }
    }

    private static string Output(byte[] png, string? path)
    {
        if (string.IsNullOrEmpty(path)) return Convert.ToBase64String(png);
        // A relative path resolves against the current directory. Missing folders are created, an
        // existing file is overwritten, and the path is returned as given.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllBytes(path, png);
        return path;
    }
}
