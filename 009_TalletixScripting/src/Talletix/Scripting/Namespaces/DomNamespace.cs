/*
 * Implements g.dom by forwarding each call to the context's browser automation and blocking on its
 * task, so script calls are synchronous. Element interactions go through
 * BrowserInteraction.RunAsync with the options trimmed to what each call uses. Calls whose reply
 * is a (success, error) pair throw on failure, using the browser's message or a fallback text.
 * waitForShadowReady checks its whole options table before asking the browser to wait along the
 * composed selector path.
 */
using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// g.dom: elements of the active page by CSS selector. Interactions wait for their element and
/// fail with the browser's error when it does not turn up or the action fails.
/// </summary>
[ScriptNamespace("dom", "Elements of the active page: click, type, select, read, wait for and highlight them.")]
public sealed class DomNamespace(ScriptContext ctx)
{
    /// <summary>Only the element timeout, and the retries where the call takes them, of the given options.</summary>
    private static InteractionOptions ElementWait(InteractionOptions? options, bool retries)
    {
        // A fresh object keeps its defaults for every other setting, so navigation options passed
        // to enterText, for example, are ignored.
        var only = new InteractionOptions();
        if (options == null) return only;
        only.ElementTimeout = options.ElementTimeout;
        if (retries) only.Retries = options.Retries;
        return only;
    }

    private void Interact(string selector, InteractionOptions options, Func<Task<(bool success, string error)>> action, string failure)
    {
        // A null error falls back to the call's own failure text, such as "Click on '#go' failed"
        // for selector #go.
        var (success, error) = BrowserInteraction.RunAsync(ctx.Browser, selector, options, action, ctx.CancellationToken).GetAwaiter().GetResult();
        if (!success) throw new InvalidOperationException(error ?? failure);
    }

    /// <summary>
    /// Only click passes the caller's options whole, so the navigation settings take effect here
    /// and nowhere else.
    /// </summary>
    [Description("Clicks the element; options { waitForNavigation, navigationTimeout, elementTimeout, retries }.")]
    public void click(string selector, InteractionOptions? options = null) =>
        Interact(selector, options ?? new InteractionOptions(), () => ctx.Browser.ClickAsync(selector, cancellationToken: ctx.CancellationToken), $"Click on '{selector}' failed");

    [Description("Types the text into the element; options { elementTimeout, retries }.")]
    public void enterText(string selector, string text, InteractionOptions? options = null) =>
        Interact(selector, ElementWait(options, true), () => ctx.Browser.EnterTextAsync(selector, text), $"Enter text into '{selector}' failed");

    [Description("Selects the option with the given value; options { elementTimeout, retries }.")]
    public void selectOption(string selector, string value, InteractionOptions? options = null) =>
        Interact(selector, ElementWait(options, true), () => ctx.Browser.SelectOptionAsync(selector, value), $"Select option on '{selector}' failed");

    /// <summary>
    /// Missing options mean ContentOptions defaults; the run's cancellation token is passed along.
    /// </summary>
    [Description("The element's text; options { elementTimeout, cleanText, baseUri }.")]
    public string extractContent(string selector, ContentOptions? options = null) =>
        BrowserContentHelper.ExtractContentAsync(ctx.Browser, selector, options ?? new ContentOptions(), ctx.CancellationToken).GetAwaiter().GetResult();

    [Description("Waits for the element to appear; options { elementTimeout }.")]
    public void waitForElement(string selector, InteractionOptions? options = null)
    {
        // Retries are dropped; only elementTimeout reaches the browser, and without options it is
        // InteractionOptions' default.
        var (success, error) = ctx.Browser.WaitForElementAsync(selector, ElementWait(options, false).ElementTimeout).GetAwaiter().GetResult();
        if (!success) throw new TimeoutException(error ?? $"Element '{selector}' not found");
    }

    /// <summary>Passes no cancellation token, so stopping the run does not cut the wait short; only the timeout ends it.</summary>
    [Description("Waits until the DOM stops changing; options { timeout (15000), quietPeriod (500) } in ms.")]
    public void waitForDomStable(Dictionary<string, object?>? options = null)
    {
        // Unlike waitForElement, a failure here raises InvalidOperationException rather than
        // TimeoutException.
        var (success, error) = ctx.Browser.WaitForDomStableAsync(ScriptApi.Number(options, "timeout") ?? 15000, ScriptApi.Number(options, "quietPeriod") ?? 500).GetAwaiter().GetResult();
        if (!success) throw new InvalidOperationException(error ?? "Wait for DOM stable failed");
    }

    [Description("Waits until the page is ready; options { timeout (15000), quietPeriod (500) } in ms.")]
    public void waitForReady(Dictionary<string, object?>? options = null)
    {
        // The first argument is passed as null; only the two timings come from the script.
        var (success, error) = ctx.Browser.WaitForReadyAsync(null!, ScriptApi.Number(options, "timeout") ?? 15000, ScriptApi.Number(options, "quietPeriod") ?? 500).GetAwaiter().GetResult();
        if (!success) throw new InvalidOperationException(error ?? "Wait for ready failed");
    }

    /// <summary>The option under key, which must be present and of type T (typeName in the error).</summary>
    private static T ShadowOption<T>(Dictionary<string, object?> options, string key, string typeName) =>
        options.GetValueOrDefault(key) is T value ? value : throw new InvalidOperationException($"waitForShadowReady option {key} must be {typeName}");

    /// <summary>
    /// Rejects a missing or non-string value through ShadowOption, and also a blank string such as
    /// "  ".
    /// </summary>
    private static string ShadowSelector(Dictionary<string, object?> options, string key)
    {
        var selector = ShadowOption<string>(options, key, "string");
        return string.IsNullOrWhiteSpace(selector) ? throw new InvalidOperationException($"waitForShadowReady option {key} must not be empty") : selector;
    }

    /// <summary>
    /// Options: selector, document { selector, frameUrl }, shadowRootPath (a list), actionable and
    /// timeout (15000 ms). The hops (at least one) come first in the path, then shadowRootPath's
    /// entries, 16 at most; the browser waits along document selector, path, selector. The frame URL
    /// and actionable flag are validated only.
    /// </summary>
    [Description("Waits for an element inside shadow roots: options { selector, document: { selector, frameUrl }, shadowRootPath, actionable, timeout }, hops a list of host selectors.")]
    public void waitForShadowReady(Dictionary<string, object?> options, List<object?>? hops = null)
    {
        // Hops are checked before options are read, so a call with no hops fails with this message
        // even when the options are also wrong.
        if (hops is not { Count: >= 1 })
            throw new InvalidOperationException("waitForShadowReady requires options and at least one shadow hop");
        var selector = ShadowSelector(options, "selector");
        // document must be a dictionary ("table" in the error); its selector is required, and its
        // frameUrl must be present as a string.
        var document = ShadowOption<Dictionary<string, object?>>(options, "document", "table");
        var documentSelector = ShadowSelector(document, "selector");
        ShadowOption<string>(document, "frameUrl", "string");
        // shadowRootPath must be present as a list even when empty; with an empty list the path
        // consists of the hops alone.
        var shadowRootPath = ShadowOption<List<object?>>(options, "shadowRootPath", "tuple or array");

        var shadowPath = new List<string>();
        // Hops come first, then shadowRootPath entries. The check runs before each add, so 10 hops
        // plus 7 path entries fail on the seventeenth entry; an entry's index in the error counts
        // across both lists.
        foreach (var entry in hops.Concat(shadowRootPath))
        {
            if (shadowPath.Count == 16)
                throw new InvalidOperationException("waitForShadowReady accepts at most 16 path entries");
            shadowPath.Add(entry as string ?? throw new InvalidOperationException($"waitForShadowReady path entry {shadowPath.Count} must be a string"));
        }
        // Checked after the path, so a bad path entry is reported before a missing or non-boolean
        // actionable flag.
        ShadowOption<bool>(options, "actionable", "boolean");

        // Document selector "iframe", hops ["x-app"], shadowRootPath ["x-panel"] and selector
        // "button" give the path [iframe, x-app, x-panel, button].
        var (success, error) = ctx.Browser.WaitForShadowReadyAsync([documentSelector, .. shadowPath, selector], ScriptApi.Number(options, "timeout") ?? 15_000).GetAwaiter().GetResult();
        if (!success) throw new InvalidOperationException(error ?? "Wait for shadow-aware readiness failed");
    }

    /// <summary>
    /// Only the element timeout reaches the interaction; retries are not passed for scrolling.
    /// </summary>
    [Description("Scrolls the element into view; options { elementTimeout }.")]
    public void scrollTo(string selector, InteractionOptions? options = null) =>
        Interact(selector, ElementWait(options, false), () => ctx.Browser.ScrollToAsync(selector), $"Scroll to '{selector}' failed");

    /// <summary>
    /// No element wait or retry; the key goes straight to the browser.
    /// </summary>
    [Description("Presses a key (\"Enter\", \"Tab\", ...) in the page.")]
    public void pressKey(string key)
    {
        var (success, error) = ctx.Browser.PressKeyAsync(key).GetAwaiter().GetResult();
        if (!success) throw new InvalidOperationException(error ?? $"Press key '{key}' failed");
    }

    /// <summary>
    /// Returns the browser's count as is, with no wait and no failure check.
    /// </summary>
    [Description("How many elements match the selector.")]
    public int countElements(string selector) => ctx.Browser.CountElementsAsync(selector).GetAwaiter().GetResult();

    [Description("The XPath of each element matching the selector.")]
    public List<string> getElementXPaths(string selector) => ctx.Browser.GetElementXPathsAsync(selector).GetAwaiter().GetResult();

    /// <summary>
    /// Queries with the selector type "css" and an empty third argument.
    /// </summary>
    [Description("The elements matching the selector, each with its attributes.")]
    public List<Dictionary<string, string>> getElements(string selector) => ctx.Browser.GetElementsAsync(selector, "css", []).GetAwaiter().GetResult();

    /// <summary>The browser draws its own highlight colour, so color is accepted but not applied.</summary>
    [Description("Highlights the element for a while; options { duration (2000 ms), color }.")]
    public void highlight(string selector, Dictionary<string, object?>? options = null) =>
        ctx.Browser.HighlightAsync(selector, ScriptApi.Number(options, "duration") ?? 2000).GetAwaiter().GetResult();
}
